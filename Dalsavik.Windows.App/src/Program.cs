using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public static class Program
{
    /// <summary>
    /// Crashes are kept in the journal and sent by the model on the next start. A start with a
    /// dalsavik:// link while the app runs hands the link over and leaves.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Any(LinkHandoff.IsLink) && LinkHandoff.Send(args.Where(LinkHandoff.IsLink))) return;
        DesktopModel.Crashes = new CrashJournal(OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "crashes.json")
            : null);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error) DesktopModel.Crashes.Capture(error, DesktopModel.AppVersion, DateTimeOffset.UtcNow);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            DesktopModel.Crashes.Capture(e.Exception, DesktopModel.AppVersion, DateTimeOffset.UtcNow);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}

public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        AtlasTheme.Apply(this);
    }

    /// <summary>
    /// Creates the model and its window. The autostart launch keeps the window hidden once it has
    /// started the model; dalsavik:// arguments, and those of later starts, are handed to the window
    /// once it is open.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DesktopModel.KillSwitchAvailable = OperatingSystem.IsWindows();
            var model = new DesktopModel();
            Autostart.Apply(model.StartWithWindows);
            var window = new MainWindow(model);
            var args = desktop.Args ?? [];
            var background = Autostart.Requested(args);
            void FirstOpened(object? sender, EventArgs e)
            {
                window.Opened -= FirstOpened;
                if (background) window.Hide();
                foreach (var link in args.Where(LinkHandoff.IsLink))
                    window.OpenedByLink(link);
                _ = Task.Run(() => LinkHandoff.Listen(link => Dispatcher.UIThread.Post(() => window.OpenedByLink(link))));
            }
            window.Opened += FirstOpened;
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
