using System;
using System.IO;

namespace Dalsavik.Windows.App;

/// <summary>
/// Tiny file logger for the lab. No-op unless `DALSAVIK_LAB_LOG=1`. Writes to
/// `%LOCALAPPDATA%\Dalsavik\lab.log` — easy to share when reporting a bug.
/// </summary>
public static class LabLog
{
    /// <summary>
    /// Read once when the class is first used, so changing the variable later has no effect; only
    /// exactly "1" enables logging.
    /// </summary>
    private static readonly bool On =
        Environment.GetEnvironmentVariable("DALSAVIK_LAB_LOG") == "1";

    public static void Write(string line)
    {
        if (!On) return;
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dalsavik", "lab.log");
            // The folder is not created here; if it is missing, the write fails silently.
            // Timestamps are UTC with no date.
            File.AppendAllText(path, $"{DateTime.UtcNow:HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
