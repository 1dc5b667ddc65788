/*
 * Names a SQL function and its ordered parameters, empty by default.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record WidgetSqlFunctionDefinition
{
    public required string Name { get; init; }
    public IReadOnlyList<WidgetSqlFunctionParameter> Parameters { get; init; } = [];
}
