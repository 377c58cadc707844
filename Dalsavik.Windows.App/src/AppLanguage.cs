using System.Text.Json;

namespace Dalsavik.Windows.App;

/// <summary>
/// The interface languages: their codes, how a system culture maps onto one of them, their native
/// names and their reading direction.
/// </summary>
public static class AppLanguage
{
    public static readonly string[] Supported = ["en", "ru", "de", "uk"];

    /// <summary>
    /// "de-AT" gives "de"; a culture whose language is not supported gives "en".
    /// </summary>
    public static string Resolve(string culture)
    {
        var language = culture.Split('-', '_')[0].ToLowerInvariant();
        return Supported.Contains(language) ? language : "en";
    }

    public static bool RightToLeft(string code) => code is "ar" or "fa" or "he" or "ur";

    public static string NativeName(string code) => code switch
    {
        "en" => "English",
        "ru" => "Русский",
        "de" => "Deutsch",
        "uk" => "Українська",
        _ => code
    };
}

/// <summary>
/// The topics a new support request can be filed under; connection problems count as technical.
/// </summary>
public static class SupportTopics
{
    public static readonly string[] All = ["connection", "payment", "account", "other"];

    public static string TitleKey(string topic) => "support.topic." + topic;

    public static bool IsTechnical(string? topic) => topic == "connection";
}

/// <summary>
/// Structured lines for the lab log: level, event name and its fields as JSON.
/// </summary>
public static class DebugLog
{
    public static void Write(string level, string evt, object fields) =>
        LabLog.Write($"{level} {evt} {JsonSerializer.Serialize(fields)}");
}

/// <summary>
/// System toasts of the app. Notices are shown by <see cref="DesktopNotifier"/> in windows of
/// their own, so removing the app's toasts closes those.
/// </summary>
public static class WindowsToast
{
    public static void Remove() => DesktopNotifier.CloseAll();
}
