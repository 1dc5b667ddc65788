/*
 * Immutable record for one widget-list column: the attribute shown, a character limit and text
 * styling, mostly with defaults.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record WidgetListColumn(
    int AttributeId,
    int MaxCharacters,
    string FontFamily = "Segoe UI",
    double FontSize = 18,
    bool IsBold = false,
    string? ForegroundColor = null,
    WidgetTextAlignment Alignment = WidgetTextAlignment.Left,
    int? ReferenceAttributeId = null,
    string? ExcludedWords = null)
{
    /// <summary>
    /// Not a positional parameter, so it can be set only through an object initializer or
    /// with-expression; it is true unless overridden.
    /// </summary>
    public bool CompactNumber { get; init; } = true;
}
