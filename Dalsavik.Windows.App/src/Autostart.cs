using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Dalsavik.Windows.App;

/// <summary>
/// Starting together with Windows through a per-user Run registry value.
/// Only the packaged executable registers itself, and the autostart launch
/// carries the background switch.
/// </summary>
public static class Autostart
{
    /// <summary>
    /// The switch that starts the app in the background without a window.
    /// </summary>
    public const string Argument = "--background";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DalsavikVPN";

    /// <summary>The autostart launch from the registry value <see cref="Apply"/> writes.</summary>
    public static bool Requested(string[] args) => args.Any(argument =>
        string.Equals(argument, Argument, StringComparison.OrdinalIgnoreCase));

    /// <summary>The registered command: the executable's path in quotes, the background switch after.</summary>
    public static string Command(string executable) => $"\"{executable}\" {Argument}";

    /// <summary>Writes or removes the Run value under HKCU; access and I/O
    /// failures are ignored.</summary>
    public static void Apply(bool enabled)
    {
        // Returning here before Write also satisfies the platform check that Write's windows-only
        // attribute asks for.
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            Write(enabled);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
            or System.Security.SecurityException or IOException)
        {
        }
    }

    [SupportedOSPlatform("windows")]
    private static void Write(bool enabled)
    {
        // Opens the Run key for writing, creating it if it is absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        var executable = Environment.ProcessPath;
        // If enabled but the process is not the packaged executable, e.g. an app launched through
        // the dotnet host, neither branch runs and any existing value is left as it is. Command
        // quotes the path so that spaces in it survive.
        if (enabled && !string.IsNullOrEmpty(executable) &&
            executable.EndsWith("Dalsavik.Windows.exe",
                StringComparison.OrdinalIgnoreCase))
            key.SetValue(ValueName, Command(executable));
        else if (!enabled)
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
