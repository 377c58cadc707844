/*
 * Builds the inbox and announcement UI: clickable notification rows, the notification detail
 * dialog, the live announcement path, a timed in-window banner, the region fallback banner and the
 * promo text set. A row click goes straight to ShowNotification. A streamed item goes to
 * AnnounceMessage, which either hands it to the Windows desktop notifier or shows a banner.
 * Choosing either of those leads to OpenAnnounced, which raises the window and then navigates or
 * opens ShowNotification. The methods share the model, bannerHost, bannerTimer, the closing flag
 * and HasOpenDialog, and ShowNotification also resets lastSection so the inbox redraws.
 */
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dalsavik.Windows.Core;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    // ============================================================== INBOX
    private AtlasButton NotificationRow(JsonObject item)
    {
        // Unread state is read once and drives the title weight, the mint dot and the tinted row
        // background.
        var unread = NotificationStyle.Unread(item);
        var style = KindIcon(NotificationStyle.Kind(item));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14 };
        grid.Children.Add(Atlas.IconTile(style.Icon, style.Tint, 40));
        var title = Atlas.Text(JsonFields.String(item, "title") ?? "", 14, weight: unread ? FontWeight.SemiBold : FontWeight.Medium);
        var body = Atlas.Text(JsonFields.String(item, "body") ?? "", 12, Atlas.Muted);
        // The row caps the body at two lines with an ellipsis; the detail dialog shows the full
        // body as selectable text.
        body.MaxLines = 2;
        body.TextTrimming = TextTrimming.CharacterEllipsis;
        var copy = new StackPanel { Spacing = 4, Children = { title, body } };
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);

        var meta = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // When RelativeTime returns null, the time label is left out and only the unread dot, if
        // any, stays in the right column.
        var when = NotificationStyle.RelativeTime(JsonFields.String(item, "created_at"), DateTimeOffset.Now, Culture());
        if (when is not null) meta.Children.Add(Atlas.Text(when, 11, Atlas.Muted));
        // The dot has an automation name, so assistive tools can report the unread state, not just
        // show a colour.
        if (unread) meta.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Atlas.Mint, HorizontalAlignment = HorizontalAlignment.Right, [AutomationProperties.NameProperty] = "unread" });
        Grid.SetColumn(meta, 2);
        grid.Children.Add(meta);

        var row = Atlas.RowButton(grid, new Thickness(12));
        row.Background = unread ? Brush.Parse("#122EE6D6") : Brushes.Transparent;
        // If the item has no title, the accessible name falls back to the generic notifications
        // title.
        AutomationProperties.SetName(row, JsonFields.String(item, "title") ?? LocalText.T("notifications.title"));
        row.Click += (_, _) => ShowNotification(item);
        return row;
    }

    private void ShowNotification(JsonObject item)
    {
        // Only one overlay is shown at a time, so a click while any dialog is open does nothing.
        if (HasOpenDialog) return;
        var kind = KindIcon(NotificationStyle.Kind(item));
        // The target is resolved once, with LinkAllowed passed in, and it decides both the buttons
        // built below and the branch the primary action takes.
        var target = NotificationStyle.Target(item, LinkAllowed);
        var stack = new StackPanel { Spacing = 12 };
        // An image is added only when NotificationFields.Image returns one for this item and
        // model.Api.TrustedUrl; it is loaded from its absolute URI.
        if (NotificationFields.Image(item, model.Api.TrustedUrl) is { } image)
        {
            var picture = AttachmentImage(image.AbsoluteUri);
            // The width cap is lifted so the picture can use the dialog width, while its height
            // stays capped at 180.
            picture.MaxWidth = double.PositiveInfinity;
            picture.MaxHeight = 180;
            picture.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(new Border { CornerRadius = new CornerRadius(14), ClipToBounds = true, Child = picture });
        }
        if (NotificationFields.FullDate(JsonFields.String(item, "created_at"), Culture()) is { } when)
            stack.Children.Add(Atlas.Text(when, 11, Atlas.Muted));
        stack.Children.Add(new SelectableTextBlock { Text = JsonFields.String(item, "body") ?? "", FontSize = 13, Foreground = Atlas.Ink, TextWrapping = TextWrapping.Wrap });

        // The dialog is declared before the button callbacks so they can capture it; the
        // null-conditional Close covers any call made before Modal assigns it.
        OverlayDialog? dialog = null;
        var actions = new StackPanel { Spacing = 8 };
        // With no target there is a single OK button; otherwise there is a primary action plus a
        // quiet Close.
        if (target == NotificationTarget.None)
            actions.Children.Add(Atlas.Primary(LocalText.T("common.ok"), () => dialog?.Close()));
        else
        {
            // A server action_label is used only when it is non-empty, so an empty string falls
            // back to the localized open label.
            actions.Children.Add(Atlas.Primary(JsonFields.String(item, "action_label") is { Length: > 0 } label
                ? label : LocalText.T("notifications.open_action"),
                () =>
                {
                    // The dialog closes before any branch runs, so each navigation happens with
                    // this overlay already dismissed.
                    dialog?.Close();
                    switch (target)
                    {
                        case NotificationTarget.Promo:
                            // After OpenPromo finishes, a null model.Promo sends the user to
                            // subscription; otherwise they go to connection.
                            Run(async () => { await model.OpenPromo(); Navigate(model.Promo is null ? "subscription" : "connection"); });
                            break;
                        case NotificationTarget.Plans:
                            Navigate("subscription");
                            break;
                        case NotificationTarget.Support:
                            Navigate("support");
                            // The support section always opens, but a specific ticket opens only
                            // for a signed-in user when the item carries a ticket id.
                            if (model.User is not null && NotificationFields.TicketId(item) is { } id)
                                Run(() => OpenTicket(id));
                            break;
                        case NotificationTarget.Link:
                            // Open is synchronous, so it is wrapped to return a completed Task and
                            // fit Run.
                            Run(() => { Open(JsonFields.String(item, "action_url")); return Task.CompletedTask; });
                            break;
                    }
                }));
            actions.Children.Add(Atlas.Quiet(LocalText.T("common.close"), () => dialog?.Close()));
        }
        // Disabling horizontal scrolling makes the body wrap to the dialog width instead of
        // extending sideways.
        var scroll = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        dialog = Modal(JsonFields.String(item, "title") ?? LocalText.T("notifications.title"), scroll, 480, 620, kind.Icon, kind.Tint, actions);
        // Render is posted to the UI thread, so it runs after the close has finished rather than
        // inside the Closed event.
        dialog.Closed += (_, _) => Dispatcher.UIThread.Post(Render);

        // The item is marked read before the dialog is shown. When the inbox is the current
        // section, lastSection is cleared and Render is called, so the list picks up the new
        // state.
        if (NotificationStyle.Unread(item))
        {
            model.MarkNotificationRead(item);
            if (model.Section == "notifications") { lastSection = ""; Render(); }
        }
        dialog.ShowDialog(this);
    }

    // ================================================= LIVE ANNOUNCEMENT (stream)
    private void AnnounceMessage(JsonObject item)
    {
        // Announcements that arrive while the window is closing are dropped.
        if (closing) return;
        var title = JsonFields.String(item, "title") ?? LocalText.T("notifications.title");
        var body = JsonFields.String(item, "body") ?? "";
        LabLog.Write($"announce active={IsActive} visible={IsVisible} state={WindowState} support={JsonFields.Bool(item, "support_reply")}");
        // Only a window that is inactive, hidden or minimized tries the corner notification, and
        // only on Windows. If DesktopNotifier.Show returns false, the code falls through to the
        // banner.
        if (!IsActive || !IsVisible || WindowState == WindowState.Minimized)
        {
            // The click callback is posted to the UI thread before OpenAnnounced touches any
            // window state.
            if (OperatingSystem.IsWindows() && DesktopNotifier.Show(this, title, body, () =>
                Dispatcher.UIThread.Post(() => OpenAnnounced(item))))
            {
                LabLog.Write("announce -> corner notification");
                return;
            }
            // Elsewhere there is no system corner tile, so the note lands as a banner on the
            // next screen the customer returns to — never raising the window on its own here.
        }
        LabLog.Write("announce -> banner");
        ShowBanner(item);
    }

    /// <summary>Chosen means shown: unread alone never moves the window.</summary>
    private void OpenAnnounced(JsonObject item)
    {
        if (closing) return;
        wentToBackground = false;
        BringForward();
        HideBanner();
        // Each special case returns early so it never also opens the detail dialog. The window is
        // still raised even when an open dialog blocks the navigation.
        if (JsonFields.Bool(item, "killswitch"))
        {
            if (!HasOpenDialog) Navigate("connection");
            return;
        }
        // A support reply without a ticket id is not caught here; it falls through to the ordinary
        // detail dialog.
        if (JsonFields.Bool(item, "support_reply") && NotificationFields.TicketId(item) is { } replyTicket)
        {
            if (!HasOpenDialog) { Navigate("support"); Run(() => OpenTicket(replyTicket)); }
            return;
        }
        if (!HasOpenDialog) ShowNotification(item);
    }

    /// <summary>
    /// A new banner replaces whatever banner bannerHost was showing.
    /// </summary>
    private void ShowBanner(JsonObject item)
    {
        var kind = KindIcon(NotificationStyle.Kind(item));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        var tile = Atlas.IconTile(kind.Icon, kind.Tint, 36);
        tile.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(tile);
        var title = Atlas.Text(JsonFields.String(item, "title") ?? LocalText.T("notifications.title"), 13.5, weight: FontWeight.SemiBold);
        title.MaxLines = 1;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var body = Atlas.Text(JsonFields.String(item, "body") ?? "", 12, Atlas.Muted);
        body.MaxLines = 2;
        body.TextTrimming = TextTrimming.CharacterEllipsis;
        var copy = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { title, body } };
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);

        // The whole row opens the message, same as the inbox row; the close mark is the
        // only control kept out of that hit area.
        var open = Atlas.RowButton(grid, new Thickness(12, 10));
        open.Background = Brushes.Transparent;
        open.BorderThickness = new Thickness(0);
        AutomationProperties.SetName(open, JsonFields.String(item, "title") ?? LocalText.T("notifications.title"));
        open.Click += (_, _) => OpenAnnounced(item);

        // The close mark sits in its own column outside the open button, so clicking it dismisses
        // without opening.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(open);
        var close = CloseMark(HideBanner);
        close.Margin = new Thickness(0, 0, 6, 0);
        Grid.SetColumn(close, 1);
        row.Children.Add(close);

        var banner = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = Brush.Parse("#172B36"),
            BorderBrush = Brush.Parse("#732EE6D6"),
            BorderThickness = new Thickness(1),
            MinWidth = 320,
            BoxShadow = BoxShadows.Parse("0 8 24 0 #99000000"),
            Child = row
        };
        AutomationProperties.SetAutomationId(banner, "inbox_banner");
        bannerHost.Content = banner;
        // Stop followed by Start restarts the countdown, so each new banner gets the full display
        // time even if an earlier one was still up.
        bannerTimer.Stop();
        bannerTimer.Start();
    }

    private void BringForward()
    {
        if (closing) return;
        // A minimized window is restored first, since Show and Activate alone are not relied on to
        // un-minimize it.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    private void HideBanner()
    {
        // The timer is stopped so it cannot fire later against a host that is already empty.
        bannerTimer.Stop();
        bannerHost.Content = null;
    }

    // ===================================================== REGION FALLBACK
    private Control RegionFallbackBanner(RegionFallback fallback)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 14 };
        // The country as its flag; an unknown code reverts to the globe tile.
        var icon = AtlasFlag.Knows(fallback.RequestedCountry)
            ? new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(12), Background = Brush.Parse("#14FFFFFF"),
                Child = new AtlasFlag(fallback.RequestedCountry) { Width = 24, Height = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            }
            : Atlas.IconTile("globe", null, 40);
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        // The message is formatted with the localized name of the requested country.
        var text = Atlas.Text(LocalText.F("region.fallback.message", LocalText.CountryName(fallback.RequestedCountry)), 13, weight: FontWeight.Medium);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // Choosing a plan dismisses the notice and then navigates to subscription.
        var select = Atlas.Button(LocalText.T("region.fallback.action"), () =>
        {
            model.RegionNotice.Dismiss();
            Navigate("subscription");
        }, true);
        select.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(select, 2);
        grid.Children.Add(select);
        // The close mark dismisses the notice and calls Render itself, because it navigates
        // nowhere.
        var dismiss = CloseMark(() => { model.RegionNotice.Dismiss(); Render(); });
        Grid.SetColumn(dismiss, 3);
        grid.Children.Add(dismiss);
        var host = Atlas.Glass(grid, 14, new Thickness(14));
        host.Margin = new Thickness(20, 8, 20, 0);
        AutomationProperties.SetAutomationId(host, "region_fallback");
        return host;
    }

    private static AtlasButton CloseMark(Action action) =>
        Atlas.IconButton("close", LocalText.T("common.close"), action);

    private PromoTexts PromoText(SaveOffer offer)
    {
        // The percent flag picks the headline form and the tag: a 30 percent campaign gets the tag
        // "−30%" and a headline formatted with "30"; otherwise the plain headline and plain gift
        // tag are used.
        var percentCampaign = model.PromoShowsPercent;
        var lastDay = PromoCampaignPolicy.LastDay(offer, Culture());
        // The regular price is looked up in the billing catalog under the offer period, defaulting
        // to "1m"; it is null if the catalog or that plan is missing.
        var regular = model.BillingCatalog?["plans"]?[offer.Period ?? "1m"] is { } plan
            ? JsonFields.String(plan, "usd_amount")
            : null;
        var regularPrice = regular is null ? null : "$" + regular;
        var prefix = offer.IsGift ? "save_offer.gift" : "save_offer.promo";
        // Copy asks ServerText for a server-provided field, passing the regular price as USD and
        // the offer end time, and yields null when there is none.
        string? Copy(string field) => ServerText(field, offer, Money.Usd(regular), offer.EndsAt);
        // Each slot prefers server copy and then falls back to localized text. The eyebrow is null
        // when there is neither server text nor a last day, and the fine print has no fallback at
        // all.
        return new PromoTexts(
            Copy("eyebrow") ?? (lastDay is null ? null : LocalText.F(offer.IsGift ? "save_offer.gift.eyebrow_fmt" : "save_offer.promo.until_fmt", lastDay)),
            percentCampaign
                ? Copy("title") ?? LocalText.F(prefix + ".headline", offer.DiscountPercent.ToString())
                : Copy("title_eu") ?? LocalText.T(prefix + ".headline_plain"),
            Copy("sub") ?? LocalText.T(prefix + ".sub"),
            Copy("cta") ?? LocalText.T(prefix + ".action"),
            Copy("fine"),
            PlainText(offer.HeroTitle) ?? "BLACK\nFRIDAY",
            PlainText(offer.HeroSubtitle) ?? "DALSAVIK",
            percentCampaign ? "−" + offer.DiscountPercent + "%" : LocalText.T("save_offer.gift.tag_plain"));
    }
}
