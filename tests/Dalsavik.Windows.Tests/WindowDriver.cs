using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace Dalsavik.Windows.Tests;

/// <summary>Waits on, finds and clicks the parts of a headless window; each wait first runs the window's queued jobs.</summary>
static class WindowDriver
{
    static readonly Action RunJobs = () => Dispatcher.UIThread.RunJobs();

    public static Task Until(Func<bool> done, int tenths = 150) => StubServer.Until(() => Task.FromResult(done()), tenths, RunJobs);

    public static Task Until(Func<Task<bool>> done) => StubServer.Until(done, step: RunJobs);

    /// <summary>The probe's first answer that is not null.</summary>
    public static async Task<T> Until<T>(Func<Task<T?>> probe) where T : class
    {
        T? found = null;
        await Until(async () => (found = await probe()) is not null);
        return found!;
    }

    public static Task<T> Until<T>(Func<T?> probe) where T : class => Until(() => Task.FromResult(probe()));

    /// <summary>A button of the window by its automation id, accessible name or label; null when there is none.</summary>
    public static Button? ButtonOf(Window window, string key) => window.GetLogicalDescendants().OfType<Button>().FirstOrDefault(x =>
        AutomationProperties.GetAutomationId(x) == key || AutomationProperties.GetName(x) == key || (x.Content as TextBlock)?.Text == key);

    /// <summary>The button once it is there and enabled.</summary>
    public static Task<Button> Find(Window window, string key) => Until(() => ButtonOf(window, key) is { IsEnabled: true } button ? button : null);

    public static async Task Click(Window window, string key) => (await Find(window, key)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
