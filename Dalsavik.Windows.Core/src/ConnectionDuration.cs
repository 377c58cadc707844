/*
 * Formats elapsed time as mm:ss, or h:mm:ss from one hour on, e.g. 3725 seconds gives "1:02:05";
 * negative intervals give "00:00".
 */
namespace Dalsavik.Windows.Core;

public static class ConnectionDuration
{
    public static string Format(TimeSpan interval)
    {
        var total = (long)Math.Floor(Math.Max(0, interval.TotalSeconds));
        var minutes = (total / 60) % 60;
        var seconds = total % 60;
        return total < 3600 ? $"{minutes:00}:{seconds:00}" : $"{total / 3600}:{minutes:00}:{seconds:00}";
    }
}
