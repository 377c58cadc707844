/*
 * Builds the support ticket chat view: a header with a reopen or close action, a scrolling thread
 * of message bubbles, and a composer for replies. It also offers app updates in a modal dialog
 * that downloads and launches an installer, and it handles window events. Attachment images load
 * in the background into imageCache, keyed by URL, so rebuilt pages reuse them. The compact
 * composer keeps its text in chatDraft across rebuilds. Window visibility, activation and closing
 * update windowShown, wentToBackground and closing, which drive chat presence and the quit
 * sequence.
 */
using System.Text.Json;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Automation;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A settable static shared by every window; the default hands the absolute URI to the shell,
    /// so the system's registered handler opens it.
    /// </summary>
    public static Action<Uri> OpenExternal { get; set; } =
        uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    public static TimeSpan DialogAnimation { get; set; } = TimeSpan.FromMilliseconds(150);
    public static double DialogBlur { get; set; } = 6;
    /// <summary>
    /// OfferUpdate calls this with the downloaded file path and then exits the process at once. The
    /// arguments passed to the file are fixed.
    /// </summary>
    public static Action<string> StartInstaller { get; set; } = file =>
        Process.Start(new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1")
        { UseShellExecute = true });

    /// <summary>
    /// Lays out three grid rows: row 0 is the header, row 1 is the scrolling thread (the only row
    /// that stretches) and row 2 is the composer card.
    /// </summary>
    private Control TicketChat()
    {
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 14,
            Margin = new Thickness(28, 28, 28, 8), MaxWidth = 684
        };
        // With no ticket loaded yet, only a header and a loading card in row 1 are shown, and no
        // composer is added.
        if (ticket is null)
        {
            panel.Children.Add(ViewHeader(LocalText.T("support.ticket_fallback"), null, null));
            var loading = StateCard("refresh", LocalText.T("support.loading"), null, null);
            loading.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(loading, 1); panel.Children.Add(loading); return panel;
        }
        var (status, tone) = Status(ticket);
        Control? headerAction = null;
        // Reopen is offered only when three things hold together: the ticket is closed, the
        // server's can_reopen flag is true, and a ticket id is known.
        if (SupportChat.IsClosed(ticket) && JsonFields.Bool(ticket, "can_reopen") && ticketId is { } myReopenId)
        {
            var reopen = Atlas.Action(
                "support.reopen_ticket",
                () => Run(async () =>
                {
                    await new TicketVisit { window = this, reopenId = myReopenId }.ReopenTicket();
                    // The await can finish after the window can no longer show UI, so the page is
                    // rebuilt only if the model still allows it.
                    if (model.CanPresentUi) RebuildPage();
                }),
                true);
            reopen.Padding = new Thickness(14, 8);
            headerAction = reopen;
        }
        else if (!SupportChat.IsClosed(ticket) && ticketId is { } myCloseId)
        {
            // Close passes the TicketCloseVisit method group directly instead of wrapping it in
            // Run as the reopen action does.
            var close = Atlas.Action(
                "support.close_ticket", new TicketCloseVisit { closeId = myCloseId, ticket = new TicketVisit { window = this } }.Close, false);
            close.Padding = new Thickness(14, 8);
            headerAction = close;
        }
        // A missing subject falls back to the same localized title used while loading.
        panel.Children.Add(ViewHeader(
            JsonFields.String(ticket, "subject") ?? LocalText.T("support.ticket_fallback"),
            Atlas.Badge(status, tone), headerAction));
        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 10, 0) };
        // An empty message list shows a placeholder card. Entries that are not JSON objects are
        // skipped silently by OfType.
        if (messages.Count == 0) stack.Children.Add(StateCard(
            "chat", LocalText.T("support.message.none_title"),
            LocalText.T("support.message.none_subtitle"), null));
        foreach (var item in messages.OfType<JsonObject>()) stack.Children.Add(Bubble(item));
        var scroll = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        AutomationProperties.SetAutomationId(scroll, "chat_thread");
        scroll.AttachedToVisualTree += (_, _) =>
        {
            // ScrollToEnd runs before the bubbles are measured. The Background-priority post runs
            // after pending layout work, so the thread still lands at the bottom once its real
            // height is known.
            scroll!.ScrollToEnd();
            Dispatcher.UIThread.Post(() => { scroll!.Offset = new Vector(0, double.MaxValue); }, DispatcherPriority.Background);
        };
        Grid.SetRow(scroll, 1); panel.Children.Add(scroll);
        Control composer;
        // A closed ticket that still allows replies gets the reopen placeholder. Without a reply
        // permission or an id, a muted notice replaces the composer.
        if (SupportChat.CanReply(ticket) && ticketId is { } ticketIdValue)
        {
            // Passing false selects the compact composer, which reads and writes chatDraft.
            composer = Composer(
                SupportChat.IsClosed(ticket) ? "support.input.reopen_placeholder" : "support.input.placeholder",
                "support.send",
                false,
                async (text, image) =>
                {
                    await new TicketVisit { window = this, id = ticketIdValue }.SendReply(text, image);
                });
        }
        else
        {
            composer = Atlas.Text(LocalText.T("support.input.closed_placeholder"), 12.5,
                Atlas.Muted);
            composer.HorizontalAlignment = HorizontalAlignment.Center;
        }
        var card = Atlas.Glass(composer, 14, new Thickness(10));
        AutomationProperties.SetAutomationId(card, "chat_composer");
        Grid.SetRow(card, 2); panel.Children.Add(card); return panel;
    }
    private Control Bubble(JsonObject message)
    {
        // Only direction "user" counts as the user's own message. Any other value, or none,
        // renders left-aligned with the glass style.
        var mine = JsonFields.String(message, "direction") == "user";
        var content = new StackPanel { Spacing = 8 };
        // A blank or whitespace-only body adds no text block, so an attachment-only message shows
        // just its images.
        if (!string.IsNullOrWhiteSpace(JsonFields.String(message, "body")))
            content.Children.Add(new SelectableTextBlock
            {
                Text = JsonFields.String(message, "body"), FontSize = 13.5, LineHeight = 19,
                Foreground = Atlas.Ink, TextWrapping = TextWrapping.Wrap
            });
        foreach (var attachment in JsonFields.Array(message, "attachments").OfType<JsonObject>())
        {
            // Attachments without a url string are skipped rather than shown as empty images.
            if (JsonFields.String(attachment, "url") is not { } url) continue;
            content.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10), ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = AttachmentImage(url)
            });
        }
        // AssumeUniversal treats a timestamp without an offset as UTC. A missing or unparseable
        // value adds no time stamp at all.
        if (DateTimeOffset.TryParse(JsonFields.String(message, "created_at"),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment))
        {
            var local = moment.ToLocalTime();
            // Messages from today show only the short time ("t"). Older ones show the short date
            // and time ("g") in the app culture.
            var stamp = Atlas.Text(
                local.ToString(local.Date == DateTimeOffset.Now.Date ? "t" : "g", Culture()), 10.5,
                mine ? Brush.Parse("#B3E8F2F7") : Atlas.Muted);
            stamp.HorizontalAlignment = HorizontalAlignment.Right;
            content.Children.Add(stamp);
        }
        return new Border
        {
            Child = content, Padding = new Thickness(14, 10), MaxWidth = 460,
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            CornerRadius = mine ? new CornerRadius(16, 16, 4, 16) : new CornerRadius(16, 16, 16, 4),
            Background = mine ? Brush.Parse("#332EE6D6") : Atlas.GlassFill,
            BorderBrush = mine ? Brush.Parse("#4D2EE6D6") : Atlas.Edge,
            BorderThickness = new Thickness(1)
        };
    }
    private Image AttachmentImage(string url)
    {
        var image = new Image
        {
            MaxWidth = 360, MaxHeight = 360, Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // A cache hit sets the source synchronously, and no request is made.
        if (imageCache.TryGetValue(url, out var cached)) { image.Source = cached; return image; }
        // Relative URLs and URLs the API does not accept return an empty image without any network
        // request.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !model.Api.TrustedUrl(uri)) return image;
        Run(async () =>
        {
            byte[] bytes;
            // 10_485_760 is 10 × 1024 × 1024 bytes, a 10 MiB cap. HTTP, API and cancellation
            // failures leave the image empty. Any other exception, including one from Bitmap
            // decoding, reaches Run.
            try { bytes = await model.Api.GetImage(uri, default, 10_485_760L); }
            catch (Exception caught) when (caught is HttpRequestException or ApiFailure or TaskCanceledException)
            { return; }
            using var stream = new MemoryStream(bytes);
            var bitmap = new Bitmap(stream);
            // The bitmap is cached before it is shown, so a page rebuilt while the download runs
            // picks it up from the cache next time.
            imageCache[url] = bitmap;
            image.Source = bitmap;
        });
        return image;
    }
    private Control Composer(string placeholderKey, string sendKey, bool wide,
        Func<string, byte[]?, Task> send)
    {
        var body = Atlas.Field(placeholderKey);
        body.AcceptsReturn = true;
        body.TextWrapping = TextWrapping.Wrap;
        // The wide layout gets a taller field (120–220) with top-aligned text. The compact one
        // grows from 42 to 120.
        body.MinHeight = wide ? 120 : 42;
        body.MaxHeight = wide ? 220 : 120;
        body.Padding = new Thickness(12, 10);
        if (wide) body.VerticalContentAlignment = VerticalAlignment.Top;
        else
        {
            // Only the compact composer restores chatDraft, puts the caret at its end, and mirrors
            // every edit back into it. A null Text is stored as "".
            body.Text = chatDraft;
            body.CaretIndex = chatDraft.Length;
            body.TextChanged += (_, _) => chatDraft = body.Text ?? "";
        }
        var preview = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };
        // One picked image waits in pendingImage; images viewed in the thread stay in their own
        // cache and are never sent.
        RefreshSupportPreview(preview);
        var attach = Atlas.IconButton(
            "attach", LocalText.T("support.attach.image"), () => _ = Task.CompletedTask, 42, Atlas.Ink);
        attach.VerticalAlignment = VerticalAlignment.Bottom;
        attach.Click += async (_, _) =>
        {
            try { await AttachSupportImage(preview); }
            catch (Exception caught) { Report(caught); }
        };
        var sendButton = Atlas.Action(sendKey, () => _ = Task.CompletedTask, true);
        sendButton.VerticalAlignment = VerticalAlignment.Bottom;
        sendButton.MinHeight = 42; sendButton.Padding = new Thickness(18, 8);
        // A StrongBox lets SendSupport set and read one in-flight flag shared by every click on
        // this button.
        var sending = new System.Runtime.CompilerServices.StrongBox<bool>();
        sendButton.Click += async (_, _) =>
        {
            // SendSupport drops a second click while one is in flight, and clears the text and
            // image only after a successful send. On failure both stay for a retry.
            try
            {
                await SendSupport(body, preview, send, sending, sendButton, wide);
                // If SendSupport throws, RebuildPage is skipped and the exception goes to Report.
                RebuildPage();
            }
            catch (Exception caught) { Report(caught); }
        };
        var composer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8
        };
        composer.Children.Add(attach);
        Grid.SetColumn(body, 1); composer.Children.Add(body);
        Grid.SetColumn(sendButton, 2); composer.Children.Add(sendButton);
        return new StackPanel { Spacing = 8, Children = { preview, composer } };
    }
    public void OfferUpdate()
    {
        // The offer is shown at most once per window. It is skipped while closing, while another
        // dialog is open, or when no update is available.
        if (closing || updateOffered || HasOpenDialog || model.Update is not { } update) return;
        // A pending data disclosure returns before updateOffered is set, so a later call can still
        // offer the update.
        if (VpnDataConsentPolicy.RequiresDisclosure(model.DataDisclosureVersion)) return;
        updateOffered = true;
        var body = Atlas.Text(LocalText.F("app_update.body", update.Version), 13, Atlas.Ink);
        body.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var status = Atlas.Text("", 12, Atlas.Muted); status.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        status.IsVisible = false;
        var bar = new ProgressBar
        {
            Minimum = 0, Maximum = 1, Height = 4, Foreground = Atlas.Mint,
            IsVisible = false
        };
        // The closures below capture these locals. The dialog is only assigned after Modal
        // returns, so the handler ignores clicks until it exists.
        OverlayDialog? dialog = null; var busy = false; Control? go = null; Control? later = null;
        go = Atlas.Primary(LocalText.T("app_update.action"), async () =>
        {
            if (busy || dialog is null) return;
            busy = true;
            if (later is not null) later.IsVisible = false;
            go!.IsEnabled = false; status.Text = LocalText.T("app_update.downloading"); status.IsVisible = true;
            bar.IsVisible = true;
            try
            {
                // Progress reports are posted to the UI thread. A value of 0.427 shows 42, because
                // the cast truncates.
                var installer = await model.DownloadUpdate(update, value => Dispatcher.UIThread.Post(
                    () =>
                    {
                        bar.IsIndeterminate = false; bar.Value = value;
                        status.Text = LocalText.F("app_update.progress", (int)(value * 100));
                    }));
                // The process exits right after the installer starts, so the dialog is never
                // closed normally on success.
                StartInstaller(installer); Environment.Exit(0);
            }
            catch (Exception caught)
            {
                Report(caught);
                // A failed download restores the button and shows the failure text. Later
                // reappears only for optional updates.
                busy = false; go.IsEnabled = true; bar.IsVisible = false;
                status.Text = LocalText.T("app_update.failed"); status.IsVisible = true;
                if (later is not null) later.IsVisible = !update.Mandatory;
            }
        });
        AutomationProperties.SetAutomationId(go, "update_now");
        var buttons = new StackPanel { Spacing = 8, Children = { go } };
        if (!update.Mandatory)
        {
            // Later closes the dialog and also removes the Windows toast.
            later = Atlas.Quiet(LocalText.T("app_update.later"), () => { dialog?.Close(); WindowsToast.Remove(); });
            AutomationProperties.SetAutomationId(later, "update_later");
            buttons.Children.Add(later);
        }
        dialog = Modal(LocalText.T("app_update.title"),
            new StackPanel { Spacing = 12, Children = { body, bar, status } }, 440, 300, "update",
            Atlas.Mint, buttons, null, true, 28, !update.Mandatory);
        AutomationProperties.SetAutomationId(dialog, "app_update");
        dialog.ShowDialog(this);
    }
    /// <summary>
    /// Returns null when the text needs a value that cannot be filled in. {price} always counts,
    /// because the price argument is always null, and {regular} or {until} count when their values
    /// are missing. A missing field becomes "" and is passed on.
    /// </summary>
    private static string? ServerText(string field, PromoOffer offer,
        Money? regular, DateTimeOffset? lastDay)
    {
        var text = offer.Texts.GetValueOrDefault(field) ?? "";
        if (text.Contains("{price}")
            || (text.Contains("{regular}") && regular is null)
            || (text.Contains("{until}") && lastDay is null)) return null;
        return PromoCampaignPolicy.ServerText(offer, field, null, regular, lastDay);
    }
    /// <summary>
    /// For example, "  Alex " gives "Alex", while null, "" or "   " gives the fallback.
    /// </summary>
    internal static string TrimmedOr(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    internal static Control MutedIcon(string icon) => new AtlasIcon(icon, Atlas.Muted)
    { Width = 13, Height = 13 };
    internal static AtlasButton Row(string icon, string title, string subtitle, string trailing,
        Action action, string? id = null, Control? extra = null)
    {
        // With an extra control, it sits left of the trailing icon in a horizontal stack.
        // Otherwise only the icon is shown.
        var button = Atlas.RowButton(Atlas.Row(icon, title, subtitle,
            extra is null
                ? MutedIcon(trailing)
                : new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10,
                    Children = { extra, MutedIcon(trailing) }
                }));
        // The title becomes the accessible name. The automation id is set only when one is given.
        AutomationProperties.SetName(button, title);
        if (id is not null) AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => action();
        return button;
    }
    internal static AtlasButton QuietAction(string key, Action action,
        IBrush? color = null)
    {
        var button = Atlas.Link(LocalText.T(key), action, color);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        return button;
    }
    private sealed partial record PromoTexts(
        string Eyebrow, string Title, string Sub, string Cta, string Fine,
        string HeroTitle, string HeroSubtitle, string GiftTag);
    private void OnConnectionClick(object? sender, RoutedEventArgs e) => Navigate("connection");
    private void OnRegionFilterChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e) => RenderRegions();
    private void QueueRender() => Dispatcher.UIThread.Post(Render);
    private bool IsWindowShown() => windowShown;
    private void QueueAnnounce(JsonObject item) => Dispatcher.UIThread.Post(() => AnnounceMessage(item));
    private void OnBannerTimeout(object? sender, EventArgs e) => HideBanner();
    private void OnChatPresenceTrigger(object? sender, EventArgs e) => SyncChatPresence();
    private void OnChatPresenceRecheck(object? sender, EventArgs e) => SyncChatPresence();
    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == IsVisibleProperty || e.Property == WindowStateProperty)
        {
            // The window counts as shown only when it is visible and not minimized. Presence is
            // resynced whenever either property changes.
            windowShown = IsVisible && WindowState != WindowState.Minimized;
            SyncChatPresence();
        }
    }
    /// <summary>
    /// Losing focus while a dialog is open does not count as going to the background.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e) => wentToBackground = !HasOpenDialog;
    /// <summary>
    /// AppActivated runs once for each return from the background, because the flag is cleared
    /// first.
    /// </summary>
    private void OnWindowActivated(object? sender, EventArgs e) { if (wentToBackground) { wentToBackground = false; AppActivated(); } }
    /// <summary>
    /// The first close request is always cancelled. The window may hide instead; otherwise it
    /// disconnects, flushes for up to two seconds, sets closing and calls Close again, which passes
    /// the guard at the top.
    /// </summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (closing) return;
        e.Cancel = true;
        if (HideInsteadOfClosing()) return;
        // If disconnecting fails, the failure is reported and the quit stops with the window still
        // open.
        try { await model.Disconnect(); }
        catch (Exception caught) { model.Fail(caught, false); return; }
        await model.FlushBeforeQuit(TimeSpan.FromSeconds(2));
        closing = true; clock.Stop(); bannerTimer.Stop();
        // Toasts and desktop notifications are cleared only on Windows.
        if (OperatingSystem.IsWindows()) { WindowsToast.Remove(); DesktopNotifier.CloseAll(); }
        model.Dispose();
        Close();
    }
    private void OnClockTick(object? sender, EventArgs e)
    {
        // The duration label updates only when it exists and a connection start time is known.
        // Connect progress updates on every tick.
        if (duration is not null && model.ConnectedAt is { } connectedAt)
            duration.Text = ConnectionDuration.Format(DateTimeOffset.UtcNow - connectedAt);
        UpdateConnectProgress();
    }
    /// <summary>
    /// Only the connection section re-renders on resize.
    /// </summary>
    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e) { if (model.Section == "connection") Render(); }
    private void OnRenderRequested(object? sender, EventArgs e) => Dispatcher.UIThread.Post(Render);
}
