/*
 * Display helpers for widget values: trimming text to a short preview and classifying and
 * captioning the change between two numbers.
 */
namespace TorvoTia.Widgets.Domain;

public static class WidgetRuntimePresentation
{
    public static string NormalizeText(string? value)
    {
        // Null, empty or whitespace-only input shows the placeholder text instead of an empty
        // widget.
        if (string.IsNullOrWhiteSpace(value)) return "Нет данных";
        // Converts all line endings to \n, keeps at most three lines and trims trailing spaces; "a
        // \r\nb\rc\nd" becomes a, b, c joined by Environment.NewLine.
        return string.Join(Environment.NewLine, value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Take(3)
            .Select(line => line.TrimEnd()));
    }

    /// <summary>
    /// Example: previous 10 and current 12 give Up; previous null gives NoBaseline whatever current
    /// is.
    /// </summary>
    public static WidgetDynamicsState GetDynamicsState(decimal? previous, decimal current) => previous is null
        ? WidgetDynamicsState.NoBaseline
        : current > previous.Value ? WidgetDynamicsState.Up
        : current < previous.Value ? WidgetDynamicsState.Down
        : WidgetDynamicsState.Stable;

    /// <summary>
    /// NoBaseline and any undefined state share the default caption.
    /// </summary>
    public static string GetDynamicsCaption(WidgetDynamicsState state) => state switch
    {
        WidgetDynamicsState.Up => "↗ рост",
        WidgetDynamicsState.Down => "↘ снижение",
        WidgetDynamicsState.Stable => "→ без изменений",
        _ => "→ нет базы сравнения"
    };
}
