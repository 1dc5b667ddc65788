/*
 * Bounds a relative period offset to the inclusive range from -5 to 5.
 */
namespace TorvoTia.Widgets.Domain;

public static class WidgetRelativePeriodOffset
{
    public const int Minimum = -5;
    public const int Maximum = 5;

    public static bool IsValid(int value) =>
        value >= Minimum && value <= Maximum;
}
