/*
 * One named argument for a SQL function, its value held as text.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record WidgetSqlFunctionParameter(string Name, string Value);
