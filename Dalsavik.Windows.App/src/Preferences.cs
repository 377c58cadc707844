using System.IO;
using System.Text.Json;

namespace Dalsavik.Windows.App;

/// <summary>
/// The user's settings, kept as JSON in the app's data folder. A missing or unreadable file gives
/// the defaults the model starts with.
/// </summary>
public sealed record Preferences(
    string Language = "system", string? Transport = null, bool AutoReconnect = true, bool LocalNetworksDirect = false,
    bool ShareDiagnostics = false, bool RussianSitesDirect = false, bool ChinaServicesDirect = false, int DataDisclosureVersion = 0,
    bool StartWithWindows = true, bool TrayNoticeShown = false, bool KillSwitch = false)
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "preferences.json");

    public static Preferences Read()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Written to a temporary file and moved over the old one, so a cut write leaves the previous settings whole.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LabLog.Write("preferences not saved: " + ex.Message); }
    }
}
