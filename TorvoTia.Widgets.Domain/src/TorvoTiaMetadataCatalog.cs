/*
 * Holds class and attribute definition lists together so attributes can be selected per class.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record TorvoTiaMetadataCatalog
{
    public required IReadOnlyList<TorvoTiaClassDefinition> Classes { get; init; }
    public required IReadOnlyList<TorvoTiaAttributeDefinition> Attributes { get; init; }

    /// <summary>
    /// A linear scan copied into a new array; a class id with no attributes gives an empty list.
    /// </summary>
    public IReadOnlyList<TorvoTiaAttributeDefinition> GetAttributes(int classId) =>
        Attributes.Where(attribute => attribute.ClassId == classId).ToArray();
}
