/*
 * Drives the real main window headless through the support centre, using WindowDriver to click
 * buttons by automation id, accessible name or label, and to poll until controls or text appear.
 * Each test builds a fresh model and window with Open and, where an account is needed, signs in
 * through StubServer. Tests check both what the chat shows and what the server recorded. Reply and
 * Said wrap the chat input and the message lookup, and Fake answers the file-picker interfaces by
 * member name so the attach button receives an image.
 */
using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Dalsavik.Windows.App;
using Dalsavik.Windows.Core;
using Xunit;
using static Dalsavik.Windows.Tests.WindowDriver;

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
        // Language is shared static state, so the finally block sets it back to "system" even when
        // a wait fails, keeping later tests out of Russian.
        LocalText.Language = "ru";
        try
        {
            await Click(window, "nav_support");
            // The FAQ entry is matched by its Russian label, so this click only succeeds if the
            // list loaded in the app language.
            await Click(window, "Не подключается");
            await Until(() => window.GetLogicalDescendants().OfType<SelectableTextBlock>().FirstOrDefault(x => x.Text!.StartsWith("Смените регион")));
        }
        finally { LocalText.Language = "system"; model.Dispose(); }
    }

    [AvaloniaFact]
    public async Task NewTicketIsAnsweredAndOffersTheConnectionLog()
    {
        var (model, window) = Open();
        await StubServer.SignIn(model);
        // A failed connect entry gives the connection log something to offer once the ticket
        // exists.
        model.ConnectionLog.Record(new(DateTimeOffset.UtcNow.ToString("O"), "connect", Guid.NewGuid().ToString("N"), "failed"));
        await Click(window, "nav_support");
        await Click(window, "support_new");
        (await Until(() => window.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault(x => x.Watermark == LocalText.T("support.new_ticket.message_placeholder")))).Text = "It does not connect";
        await Click(window, LocalText.T("support.new_ticket.create"));
        await Click(window, LocalText.T("connection_log.send"));
        // The model holds the id of the ticket just created; Value throws if creation never set
        // it.
        var id = model.OpenTicketId!.Value;
        await Said(window, $"Got your message #1 on ticket #{id}");
        using var api = StubServer.Api();
        // Polls the server's received logs until one carries this ticket id, which proves the log
        // was sent for this ticket.
        await Until(async () => JsonFields.Array((await api.Get("stub/received/connection-logs"))!, "items").FirstOrDefault(x => JsonFields.Long(x!, "ticket_id") == id));
        await Said(window, "Connection log CL-");
        // Back from the chat, the list holds the new ticket.
        await Click(window, LocalText.T("common.back"));
        await Find(window, "ticket_" + id);
        model.Dispose();
    }

    [AvaloniaFact]
    public async Task ReplyCarriesThePickedImageOnlyAndTheTicketClosesAndReopens()
    {
        var (model, window) = Open();
        await StubServer.SignIn(model);
        // The ticket is created through the API rather than the form, so the test opens its thread
        // directly; its body counts as message #1.
        var id = JsonFields.Long((await model.Api.Post("support/tickets", new { subject = "Slow", topic = "connection", body = "It is slow" }))!["ticket"]!, "id");
        await Click(window, "nav_support");
        await Click(window, "ticket_" + id);
        await Click(window, LocalText.T("support.attach.image"));
        await Reply(window, "see this");
        // "see this" is 8 characters, and it is message #2 after the ticket body.
        await Said(window, "Got your message #2 on ticket #" + id + ": 8 characters, 1 image(s)");
        // The image is shown in the thread, and the next message goes out without it.
        await Until(() => window.GetLogicalDescendants().OfType<Image>().FirstOrDefault(x => x.Source != null && x.GetLogicalAncestors().OfType<ScrollViewer>().Any(a => AutomationProperties.GetAutomationId(a) == "chat_thread")));
        await Reply(window, "thanks");
        // Zero images shows the attachment was cleared after the previous send.
        await Said(window, "Got your message #3 on ticket #" + id + ": 6 characters, 0 image(s)");
        await Click(window, LocalText.T("support.close_ticket"));
        await Click(window, LocalText.T("support.reopen_ticket"));
        await Find(window, LocalText.T("support.close_ticket"));
        // Reopening is checked on the server too, not just by the button label flipping back.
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

    static async Task Reply(Window window, string text)
    {
        (await Until(() => window.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault(x => x.Watermark == LocalText.T("support.input.placeholder")))).Text = text;
        await Click(window, LocalText.T("support.send"));
    }

    static Task<SelectableTextBlock> Said(Window window, string text) =>
        Until(() => window.GetLogicalDescendants().OfType<SelectableTextBlock>().FirstOrDefault(x => x.Text?.StartsWith(text) == true));

    /// <summary>An interface answered by one function of the member's name, for the file picker.</summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// Until Of sets it, every member returns null.
        /// </summary>
        Func<string, object?> answer = _ => null;
        /// <summary>
        /// Only the member name is passed on; arguments are ignored, so overloads sharing a name
        /// get the same answer.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => answer(method!.Name);
        public static T Of<T>(Func<string, object?> answer) where T : class
        {
            // Create needs T to be an interface; the cast through object reaches the Fake instance
            // behind the proxy to set its answer.
            var fake = DispatchProxy.Create<T, Fake>();
            ((Fake)(object)fake).answer = answer;
            return fake;
        }
    }
}
