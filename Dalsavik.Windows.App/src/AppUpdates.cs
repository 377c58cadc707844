using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

/// <summary>Fetching, starting and, as a fallback, opening an offered update.</summary>
public static class AppUpdates
{
    /// <summary>The checked installer's path; progress is a fraction from 0 to 1 on a worker thread.</summary>
    public static Task<string> Download(AppUpdate update, Action<double> progress, CancellationToken ct = default)
        => DesktopModel.FetchUpdate(update, progress, ct);

    /// <summary>The installer relaunches the app when it is done, so this process leaves at once.</summary>
    public static void InstallAndExit(string installer)
    {
        MainWindow.StartInstaller(installer);
        Environment.Exit(0);
    }

    /// <summary>When the download fails, the trusted installer address opens in the browser instead.</summary>
    public static Task Open(AppUpdate update)
    {
        if (AppUpdate.Trusted(update.Download)) MainWindow.OpenExternal(update.Download);
        return Task.CompletedTask;
    }
}
