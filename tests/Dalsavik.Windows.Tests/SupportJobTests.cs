using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dalsavik.Windows.App;
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

/// <summary>
/// The support centre of the real window, headless, against the control-plane stand-in: FAQ, tickets, the chat with an
/// image, and the connection log.
/// </summary>
public class SupportJobTests
{
    [AvaloniaFact]
    public async Task FaqComesInTheAppLanguage()
    {
        var (model, window) = Open();
        LocalText.Language = "ru";
        try
        {
            Click(await Find(window, "nav_support"));
            Click(await Find(window, "Не подключается"));
            await Until(() => window.GetLogicalDescendants().OfType<SelectableTextBlock>().FirstOrDefault(x => x.Text!.StartsWith("Смените регион")));
        }
        finally { LocalText.Language = "system"; model.Dispose(); }
    }

    [AvaloniaFact]
    public async Task NewTicketIsAnsweredAndOffersTheConnectionLog()
    {
        var (model, window) = Open();
        await SignIn(model);
        model.ConnectionLog.Record(new(DateTimeOffset.UtcNow.ToString("O"), "connect", Guid.NewGuid().ToString("N"), "failed"));
        Click(await Find(window, "nav_support"));
        Click(await Find(window, "support_new"));
        (await Until(() => window.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault(x => x.Watermark == LocalText.T("support.new_ticket.message_placeholder")))).Text = "It does not connect";
        Click(await Find(window, LocalText.T("support.new_ticket.create")));
        Click(await Find(window, LocalText.T("connection_log.send")));
        var id = model.OpenTicketId!.Value;
        await Said(window, $"Got your message #1 on ticket #{id}");
        using var api = StubServer.Api();
        await Until(async () => JsonFields.Array((await api.Get("stub/received/connection-logs"))!, "items").FirstOrDefault(x => JsonFields.Long(x!, "ticket_id") == id));
        await Said(window, "Connection log CL-");
        // Back from the chat, the list holds the new ticket.
        Click(await Find(window, LocalText.T("common.back")));
        await Find(window, "ticket_" + id);
        model.Dispose();
    }

    [AvaloniaFact]
    public async Task ReplyCarriesThePickedImageOnlyAndTheTicketClosesAndReopens()
    {
        var (model, window) = Open();
        await SignIn(model);
        var id = JsonFields.Long((await model.Api.Post("support/tickets", new { subject = "Slow", topic = "connection", body = "It is slow" }))!["ticket"]!, "id");
        Click(await Find(window, "nav_support"));
        Click(await Find(window, "ticket_" + id));
        Click(await Find(window, LocalText.T("support.attach.image")));
        await Reply(window, "see this");
        await Said(window, "Got your message #2 on ticket #" + id + ": 8 characters, 1 image(s)");
        // The image is shown in the thread, and the next message goes out without it.
        await Until(() => window.GetLogicalDescendants().OfType<Image>().FirstOrDefault(x => x.Source != null && x.GetLogicalAncestors().OfType<ScrollViewer>().Any(a => AutomationProperties.GetAutomationId(a) == "chat_thread")));
        await Reply(window, "thanks");
        await Said(window, "Got your message #3 on ticket #" + id + ": 6 characters, 0 image(s)");
        Click(await Find(window, LocalText.T("support.close_ticket")));
        Click(await Find(window, LocalText.T("support.reopen_ticket")));
        await Find(window, LocalText.T("support.close_ticket"));
        Assert.Equal("open", JsonFields.String((await model.Api.Get($"support/tickets/{id}"))!["ticket"]!, "status"));
        model.Dispose();
    }

    /// <summary>
    /// The headless platform has no file picker; this one, registered in AppWindowTests.BuildAvaloniaApp, picks a 1×1 PNG.
    /// </summary>
    public static readonly IStorageProviderFactory Picker = Fake.Of<IStorageProviderFactory>(_ => Fake.Of<IStorageProvider>(_ =>
        Task.FromResult<IReadOnlyList<IStorageFile>>([Fake.Of<IStorageFile>(name => name == "OpenReadAsync" ? Task.FromResult<Stream>(new MemoryStream(
            Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="))) : null)])));

    static (DesktopModel, MainWindow) Open()
    {
        var model = new DesktopModel { DataDisclosureVersion = 2 };
        var window = new MainWindow(model);
        window.Show();
        return (model, window);
    }

    static async Task SignIn(DesktopModel model) =>
        await model.Accept(new JsonObject { ["token"] = await StubServer.SignedUp(model.Api, StubServer.Email()) });

    static async Task Reply(Window window, string text)
    {
        (await Until(() => window.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault(x => x.Watermark == LocalText.T("support.input.placeholder")))).Text = text;
        Click(await Find(window, LocalText.T("support.send")));
    }

    static Task<SelectableTextBlock> Said(Window window, string text) =>
        Until(() => window.GetLogicalDescendants().OfType<SelectableTextBlock>().FirstOrDefault(x => x.Text?.StartsWith(text) == true));

    /// <summary>A button by its automation id, accessible name or label.</summary>
    static Task<Button> Find(Window window, string name) => Until(() => window.GetLogicalDescendants().OfType<Button>().FirstOrDefault(x =>
        x.IsEnabled && (AutomationProperties.GetAutomationId(x) == name || AutomationProperties.GetName(x) == name || (x.Content as TextBlock)?.Text == name)));

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static Task<T> Until<T>(Func<T?> probe) where T : class => Until(() => Task.FromResult(probe()));

    static async Task<T> Until<T>(Func<Task<T?>> probe) where T : class
    {
        for (var i = 0; i < 150; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (await probe() is { } found) return found;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    /// <summary>An interface answered by one function of the member's name, for the file picker.</summary>
    public class Fake : DispatchProxy
    {
        Func<string, object?> answer = _ => null;
        protected override object? Invoke(MethodInfo? method, object?[]? args) => answer(method!.Name);
        public static T Of<T>(Func<string, object?> answer) where T : class
        {
            var fake = DispatchProxy.Create<T, Fake>();
            ((Fake)(object)fake).answer = answer;
            return fake;
        }
    }
}
