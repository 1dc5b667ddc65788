/*
 * Limits widget refresh intervals to a fixed set of second values.
 */
namespace TorvoTia.Widgets.Domain;

public static class WidgetRefreshIntervals
{
    public static readonly int[] AllowedSeconds =
    {
        10, 30, 60, 600, 1800, 3600
    };

    public static int Normalize(int seconds)
    {
        // Any unlisted value becomes 30, so 45 yields 30 while 600 stays 600.
        return AllowedSeconds.Contains(seconds) ? seconds : 30;
    }
}
