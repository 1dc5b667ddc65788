/*
 * A table widget row that pairs a long object id with a string value.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record WidgetTableRow(
    long ObjectId,
    string Value);
