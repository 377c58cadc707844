/*
 * Builds the main window's promotional offer popup and card, the invite dialog with link copying
 * and code entry, and the support page with its FAQ, ticket list and live ticket chat. Promo and
 * invite views read a SaveOffer or InviteInfo and send button actions to the model (DismissPromo,
 * AcceptInvite, RefreshInvite, OpenPromo) or to Navigate. Many actions then reset lastSection to
 * empty and call Render to rebuild the current page. The support code keeps shared window state
 * (faq, faqLanguage, tickets, ticketId, ticket, messages, composing, chatTimer, chatPolling),
 * which background loaders fill and Support reads to choose what to show. Each async loader
 * captures the language or API token it started with and drops its result if that value has
 * changed by the time it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows the offer as a modal: a gift offer gets a 64px gift icon and the gift tag, and any
    /// other offer gets a large title and a letter-spaced subtitle. The dialog is 500 high for
    /// gifts and 520 otherwise.
    /// </summary>
    private void ShowPromoPopup(SaveOffer offer)
    {
        var theme = PopupTheme.Of(offer);
        var text = PromoText(offer);
        // Declared before the button callbacks so their closures capture the variable, which Modal
        // assigns further down; the null-conditional Close covers any call made before that
        // assignment.
        OverlayDialog? dialog = null;
        var content = new StackPanel { Spacing = 10 };

        var visual = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 4, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        if (offer.IsGift)
        {
            visual.Children.Add(new AtlasIcon("gift", theme.Accent) { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center });
            var tag = Atlas.Text(text.GiftTag, 34, theme.Accent, FontWeight.Black);
            tag.HorizontalAlignment = HorizontalAlignment.Center;
            visual.Children.Add(tag);
        }
        else
        {
            var title = Atlas.Text(text.HeroTitle, 44, theme.Accent, FontWeight.Black);
            title.TextAlignment = TextAlignment.Center;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.LineHeight = 46;
            visual.Children.Add(title);
            var subtitle = Atlas.Text(text.HeroSubtitle, 13, theme.Accent, FontWeight.SemiBold);
            subtitle.LetterSpacing = 6;
            subtitle.HorizontalAlignment = HorizontalAlignment.Center;
            visual.Children.Add(subtitle);
        }
        content.Children.Add(visual);

        // The eyebrow is optional and is upper-cased with the UI culture, so language-specific
        // casing rules apply.
        if (text.Eyebrow is not null)
            content.Children.Add(Atlas.Text(text.Eyebrow.ToUpper(Culture()), 12, theme.Accent, FontWeight.Bold));
        content.Children.Add(Atlas.Text(text.Title, 22, theme.Ink, FontWeight.Bold));
        content.Children.Add(Atlas.Text(text.Sub, 13, theme.Muted));

        var actions = new StackPanel { Spacing = 8 };
        // The call to action only closes the popup and opens the subscription page; it does not
        // dismiss the promo in the model.
        var cta = Atlas.Primary(text.Cta, () => { dialog?.Close(); Navigate("subscription"); });
        cta.Background = theme.Accent;
        actions.Children.Add(cta);
        // Dismisses with false here, while the card's close mark passes true. The next statement
        // casts the button content to TextBlock, so Quiet must build its content as a TextBlock.
        var later = Atlas.Quiet(LocalText.T("save_offer.later"), () => { model.DismissPromo(false); dialog?.Close(); });
        ((TextBlock)later.Content!).Foreground = theme.Muted;
        actions.Children.Add(later);
        if (text.Fine is not null)
        {
            var fine = Atlas.Text(text.Fine, 11, theme.Muted);
            fine.TextAlignment = TextAlignment.Center;
            actions.Children.Add(fine);
        }

        var iconA11y = LocalText.T("save_offer.promo.icon_a11y");
        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        dialog = Modal(iconA11y, scroll, 460, offer.IsGift ? 500 : 520, "gift", theme.Accent, actions, theme, true, 28, true);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Lays the card out in four columns: gift badge, title and detail text, an optional
    /// call-to-action button, and a close mark. When withAction is false, column 2 stays empty and
    /// its Auto width collapses.
    /// </summary>
    private Control PromoCard(SaveOffer offer, bool withAction)
    {
        var theme = PopupTheme.Of(offer);
        var text = PromoText(offer);
        var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto,Auto"), ColumnSpacing = 14 };
        var badge = Atlas.IconTile("gift", theme.Accent, 40);
        badge.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(badge);
        var info = new StackPanel { Spacing = 3 };
        info.VerticalAlignment = VerticalAlignment.Center;
        info.Children.Add(Atlas.Text(text.Title, 14, theme.Ink, FontWeight.SemiBold));
        // When there is no eyebrow, the subtitle fills this line instead.
        info.Children.Add(Atlas.Text(text.Eyebrow ?? text.Sub, 11, theme.Accent));
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);
        if (withAction)
        {
            var cta = Atlas.Button(text.Cta, () => Navigate("subscription"), true);
            cta.Background = theme.Accent;
            cta.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cta, 2);
            grid.Children.Add(cta);
        }
        // Closing dismisses with true, then clears lastSection and re-renders so the page is
        // rebuilt after the dismissal.
        var close = CloseMark(() => { model.DismissPromo(true); lastSection = ""; Render(); });
        Grid.SetColumn(close, 3);
        grid.Children.Add(close);
        var card = new Border { Child = grid, CornerRadius = new(14), Padding = new(14), Background = theme.Surface, BorderBrush = theme.Edge, BorderThickness = new(1) };
        AutomationProperties.SetAutomationId(card, "promo_card");
        return card;
    }

    /// <summary>
    /// Refreshes invite data first, passing true. The dialog opens only if the refresh left an
    /// enabled invite and no other dialog was opened while it was awaited.
    /// </summary>
    private void OpenInvite()
    {
        Run(async () =>
        {
            await model.RefreshInvite(true);
            var info = model.Invite;
            if (info is not null && info.Enabled && !HasOpenDialog)
                ShowInvite(info, reminder: false);
        });
    }

    /// <summary>
    /// Reminder mode offers only Copy and Later. Otherwise the code entry appears when the invite
    /// allows codes and the reminder state has not yet recorded an accepted code.
    /// </summary>
    private void ShowInvite(InviteInfo info, bool reminder)
    {
        OverlayDialog? dialog = null;
        var content = new StackPanel { Spacing = 14 };
        var visual = Atlas.IconTile(info.RewardActive ? "gift" : "share", Atlas.Mint, 64);
        visual.Background = Brush.Parse("#1F2EE6D6");
        visual.BorderBrush = Brush.Parse("#402EE6D6");
        visual.BorderThickness = new Thickness(1);
        visual.HorizontalAlignment = HorizontalAlignment.Center;
        visual.Margin = new Thickness(0, 4, 0, 2);
        content.Children.Add(visual);
        var title = Atlas.Text(LocalText.T(info.RewardActive ? "invite.reward_title" : "invite.title"), 21, Atlas.Ink, FontWeight.SemiBold);
        title.TextAlignment = TextAlignment.Center;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(title);
        // With an active reward, the body is formatted from RewardDays and MonthlyCap; otherwise
        // it is a fixed text.
        var body = Atlas.Text(info.RewardActive
            ? LocalText.F("invite.reward_body_fmt", info.RewardDays, info.MonthlyCap)
            : LocalText.T("invite.plain_body"), 13, Atlas.Muted);
        body.TextAlignment = TextAlignment.Center;
        body.HorizontalAlignment = HorizontalAlignment.Center;
        body.MaxWidth = 360;
        AutomationProperties.SetAutomationId(body, "invite_terms");
        content.Children.Add(body);
        // Stats show only for a signed-in user with at least one counted or waiting invite, but
        // the text itself reports only Counted and DaysEarned.
        if (info.SignedIn && info.Counted + info.Waiting > 0)
        {
            var stats = Atlas.Text(LocalText.F("invite.stats_fmt", info.Counted, info.DaysEarned), 12, Atlas.Mint, FontWeight.Medium);
            stats.TextAlignment = TextAlignment.Center;
            AutomationProperties.SetAutomationId(stats, "invite_stats");
            content.Children.Add(new Border
            {
                Child = stats, CornerRadius = new(14), Padding = new(14, 7),
                Background = Brush.Parse("#142EE6D6"), HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        // A selectable block lets the user copy the link by hand as well as with the copy button.
        var link = new SelectableTextBlock
        {
            Text = info.Link,
            FontSize = 13,
            Foreground = Atlas.Ink,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        AutomationProperties.SetAutomationId(link, "invite_link");
        content.Children.Add(new Border
        {
            Child = link, CornerRadius = new(12), Padding = new(14, 13),
            Margin = new Thickness(0, 4, 0, 0),
            Background = Brush.Parse("#A607111B"),
            BorderBrush = Brush.Parse("#332EE6D6"),
            BorderThickness = new Thickness(1)
        });

        // Signed-out users see a sign-in prompt only when a reward is on offer. The login link
        // closes this dialog before it opens the auth view.
        if (!info.SignedIn && info.RewardActive)
        {
            var hint = Atlas.Text(LocalText.T("invite.signin_hint"), 12, Atlas.Muted);
            hint.VerticalAlignment = VerticalAlignment.Center;
            var login = Atlas.Link(LocalText.T("common.login"), () =>
            {
                dialog?.Close();
                ShowAuth("login");
            }, Atlas.Mint, 12);
            AutomationProperties.SetAutomationId(login, "invite_signin");
            var row = Atlas.Flow(8, hint, login);
            row.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(row);
        }

        var actions = new StackPanel { Spacing = 8 };
        AtlasButton? copy = null;
        // copy is assigned before its callback can run, so the callback can refer to the button
        // itself. The clipboard receives the share text, a space and the link.
        copy = Atlas.Primary(LocalText.T("invite.copy_link"), () => Run(async () =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync($"{LocalText.T("invite.share_text")} {info.Link}");
            // Relabels the button to confirm the copy, but only when its content is a TextBlock.
            if (copy!.Content is TextBlock text) text.Text = LocalText.T("invite.link_copied");
        }));
        AutomationProperties.SetAutomationId(copy, "invite_copy");
        actions.Children.Add(copy);
        if (reminder)
        {
            actions.Children.Add(Atlas.Quiet(LocalText.T("save_offer.later"), () => dialog?.Close()));
        }
        else if (info.CanEnterCode && !model.InviteReminder.CodeAccepted)
        {
            var entry = Atlas.Field("invite.code_placeholder");
            entry.MaxLength = 64;
            AutomationProperties.SetAutomationId(entry, "invite_code");
            var result = Atlas.Text("", 12, Atlas.Muted);
            result.IsVisible = false;
            result.HorizontalAlignment = HorizontalAlignment.Center;
            AutomationProperties.SetAutomationId(result, "invite_code_result");
            AtlasButton? apply = null;
            apply = Atlas.Action("invite.code_apply", () => Run(async () =>
            {
                // CleanCode returning null counts as "invalid" without any network call. Otherwise
                // AcceptInvite returns null on success or a failure key.
                var code = InviteInfo.CleanCode(entry.Text);
                var failure = code is null ? "invalid" : await model.AcceptInvite(code);
                result.IsVisible = true;
                // Maps the result to a message: null gives the success text, "network" gives the
                // network error, and any other key, such as "invalid", gives the bad-code text.
                result.Text = LocalText.T(failure is null ? "invite.code_ok" :
                    failure == "network" ? "desktop.error.network" : "invite.code_bad");
                result.Foreground = failure is null ? Atlas.Mint : Atlas.Muted;
                // After a code is accepted, the field and the button are disabled so the same code
                // cannot be sent again.
                if (failure is null)
                {
                    entry.IsEnabled = false;
                    apply!.IsEnabled = false;
                }
            }), false);
            AutomationProperties.SetAutomationId(apply, "invite_code_apply");
            // The entry row starts hidden. The "have a code" link reveals it, hides itself and
            // moves focus to the field.
            var entryRow = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 10, IsVisible = false };
            entryRow.Children.Add(entry);
            Grid.SetColumn(apply, 1);
            entryRow.Children.Add(apply);

            AtlasButton? have = null;
            have = Atlas.Link(LocalText.T("invite.have_code"), () =>
            {
                entryRow.IsVisible = true;
                have!.IsVisible = false;
                entry.Focus();
            }, null, 12);
            have.HorizontalAlignment = HorizontalAlignment.Center;
            AutomationProperties.SetAutomationId(have, "invite_have_code");
            actions.Children.Add(have);
            actions.Children.Add(entryRow);
            actions.Children.Add(result);
        }

        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // The dialog title is always the plain invite title, even when the body shows the reward
        // text.
        dialog = Modal(LocalText.T("invite.title"), scroll, 440, 520, "share",
            Atlas.Mint, actions, null, false, 28, true);
        // Re-render after close so a claim made just now is reflected on the page.
        dialog.Closed += (_, _) => Dispatcher.UIThread.Post(() => { lastSection = ""; Render(); });
        dialog.ShowDialog(this);
    }

    private AtlasButton PromoIcon()
    {
        // Opening goes through model.OpenPromo inside Run rather than building the popup directly.
        var gold = Atlas.IconButton("gift", LocalText.T("save_offer.promo.icon_a11y"), () => Run(model.OpenPromo), 36, Atlas.Gold);
        gold.Background = Brush.Parse("#1FE8C782");
        gold.BorderBrush = Brush.Parse("#55E8C782");
        return gold;
    }

    /// <summary>
    /// One cache file per language under local app data; for example, language "de" maps to
    /// Dalsavik\faq-de.json.
    /// </summary>
    private static string FaqCachePath(string language) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalsavik", "faq-" + language + ".json");

    /// <summary>
    /// Reads the on-disk cache synchronously only when the effective language has changed, then
    /// always starts a background fetch for the same language.
    /// </summary>
    private void LoadFaq()
    {
        var language = LocalText.Effective;
        if (faqLanguage != language)
        {
            faqLanguage = language;
            // Cleared before the read, so a missing or unreadable cache leaves an empty list
            // rather than the previous language's questions.
            faq = Array.Empty<(string, string)>();
            try
            {
                // The cache is used only on Windows. IO, JSON and access errors are ignored, which
                // leaves the list empty until the fetch completes.
                if (OperatingSystem.IsWindows() && File.Exists(FaqCachePath(language)))
                    faq = SupportChat.FaqItems(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(FaqCachePath(language))), true);
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        }
        // The fetch runs on the thread pool, and all state changes are posted back to the UI
        // thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var node = await model.Api.Get(SupportChat.FaqPath(language));
                var items = SupportChat.FaqItems(node, true);
                // An empty answer changes nothing, so it neither overwrites the cache nor clears
                // questions already shown.
                if (items.Count == 0) return;
                if (OperatingSystem.IsWindows())
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FaqCachePath(language))!);
                    // Stores the raw response, which a later cache load parses with the same
                    // FaqItems call.
                    File.WriteAllText(FaqCachePath(language), node.ToJsonString());
                }
                Dispatcher.UIThread.Post(() =>
                {
                    // A language switch can land while this fetch is in flight;
                    // one locale's questions must never replace another's.
                    if (faqLanguage != language) return;
                    // Re-renders only on the support list view (no open ticket and not composing)
                    // and only when the questions differ. In every other case the new items are
                    // stored without a rebuild.
                    if (model.Section == "support" && !ticketId.HasValue && !composing && !SameFaq(faq, items))
                    {
                        faq = items;
                        lastSection = "";
                        Render();
                    }
                    else faq = items;
                });
            }
            catch (Exception e) when (e is HttpRequestException or ApiFailure or TaskCanceledException or IOException or UnauthorizedAccessException) { }
        });
    }

    /// <summary>
    /// Fetches the signed-in user's tickets. It exits at once without a user or an API token, and
    /// the token it captures is used to drop responses that arrive after the session changes.
    /// </summary>
    private async void LoadTickets()
    {
        if (model.User is null || model.Api.Token is not { } token) return;
        // Shows a loading state only when no tickets are held yet, so a refresh keeps the existing
        // list on screen.
        ticketsLoading = tickets.Count == 0;
        ticketsFailed = false;
        if (ticketsLoading && model.Section == "support" && !ticketId.HasValue)
        {
            lastSection = "";
            Render();
        }
        try
        {
            var node = await model.Api.Get("support/tickets");
            if (token != model.Api.Token) return;
            // Accepts the array under "tickets" or under "data", and falls back to an empty array
            // when neither is present.
            tickets = node["tickets"] as System.Text.Json.Nodes.JsonArray ?? node["data"] as System.Text.Json.Nodes.JsonArray ?? new();
        }
        catch (Exception e) when (e is HttpRequestException or ApiFailure or TaskCanceledException or InvalidDataException)
        {
            if (token != model.Api.Token) return;
            ticketsFailed = true;
        }
        ticketsLoading = false;
        if (model.Section == "support" && !ticketId.HasValue && !composing)
        {
            lastSection = "";
            Render();
        }
    }

    /// <summary>
    /// Clears every piece of chat state and stops polling before navigating. Presence is synced
    /// last, once no ticket is open.
    /// </summary>
    private void LeaveTicket()
    {
        ticketId = null;
        ticket = null;
        messages = new();
        pendingImage = null;
        composing = false;
        chatDraft = "";
        chatTimer.Stop();
        Navigate("support");
        SyncChatPresence();
    }

    private void WatchChat()
    {
        // A running timer already has its handler attached, so there is nothing to do.
        if (chatTimer.IsEnabled) return;
        // One subscription per window: starting is re-entered on every
        // ticket open, and a doubled tick would double every poll and
        // every re-render for the rest of the process.
        chatTimer.Tick -= ChatTick;
        chatTimer.Tick += ChatTick;
        chatTimer.Start();
    }

    /// <summary>
    /// Polls the open ticket on each timer tick and re-renders when the ticket has changed.
    /// </summary>
    private async void ChatTick(object? sender, EventArgs e)
    {
        // chatPolling skips ticks that fire while a request is still awaited, so polls never
        // overlap.
        if (chatPolling || closing) return;
        // Stops polling when no ticket is open, the user has left support, or there is no token.
        if (ticketId is not { } id || model.Section != "support" || model.Api.Token is not { } token)
        {
            chatTimer.Stop();
            SyncChatPresence();
            return;
        }
        // Reset in the finally block, so a failed or stale poll never blocks later ticks.
        chatPolling = true;
        try
        {
            var node = await model.Api.Get($"support/tickets/{id}");
            // Drops the response if the session or the open ticket changed during the request.
            if (model.Api.Token != token || ticketId != id) return;
            var fetched = JsonFields.Array(node, "messages");
            // Change detection uses only the message count and the ticket status. For example, 5
            // messages before and after with the status still the same returns without rendering.
            if (fetched.Count == messages.Count
                && JsonFields.String(node["ticket"], "status") == JsonFields.String(ticket, "status")) return;
            // DeepClone keeps a detached copy instead of a node still owned by the response tree.
            ticket = node["ticket"]?.DeepClone() as System.Text.Json.Nodes.JsonObject;
            messages = fetched;
            lastSection = "";
            Render();
        }
        catch (Exception f) when (f is HttpRequestException or ApiFailure or TaskCanceledException or InvalidDataException) { }
        finally { chatPolling = false; }
    }

    /// <summary>
    /// Compares question and answer pairs in order, so a reordered list counts as different.
    /// </summary>
    private static bool SameFaq(IReadOnlyList<(string Q, string A)> a, IReadOnlyList<(string Q, string A)> b) => a.SequenceEqual(b);

    /// <summary>
    /// An open ticket shows the chat, and composing shows the new-request form. Otherwise the
    /// header comes first, then the ticket history above the FAQ when tickets exist, or below it
    /// when the list is empty.
    /// </summary>
    private Control Support()
    {
        if (model.User is not null && ticketId.HasValue) return TicketChat();
        if (model.User is not null && composing) return NewRequest();
        var children = new List<Control> { SupportHeader() };
        var history = model.User is null ? null : TicketList();
        if (history is not null && tickets.Count > 0) children.AddRange(history);
        children.AddRange(FaqSection());
        if (history is not null && tickets.Count == 0) children.AddRange(history);
        return Page("settings.help_section", "♬", children.ToArray());
    }
}
