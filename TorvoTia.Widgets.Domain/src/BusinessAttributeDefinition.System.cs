namespace TorvoTia.Widgets.Domain;

public sealed partial record BusinessAttributeDefinition
{
    /// <summary>
    /// A system attribute is one that has a SystemKind.
    /// </summary>
    public bool IsSystem => SystemKind is not null;
}
