/*
 * Immutable settings for a widget list: row count, selection mode, an optional sort attribute with
 * its direction, and the ordered columns.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record WidgetListConfiguration
{
    public int RowCount { get; init; } = 5;

    public bool Latest { get; init; } = true;

    public string SelectionMode { get; init; } = string.Empty;

    public int? SortAttributeId { get; init; }

    public bool SortDescending { get; init; } = true;

    public IReadOnlyList<WidgetListColumn> Columns { get; init; } = [];
}
