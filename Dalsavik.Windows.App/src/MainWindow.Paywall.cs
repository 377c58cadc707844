/*
 * Builds the window's premium upsell surfaces: the paywall overlay, the in-page subscription
 * section, the active-premium card and locked feature rows, plus the notifications page and
 * handlers for activation links and app activation. Checkout either starts a web purchase for the
 * chosen period or, for a guest, closes the paywall and routes through sign-in before reopening
 * it. ShowPaywall stores the open dialog in paywall and its Compose closure in paywallRefresh.
 * Both are cleared when the dialog closes, so other code can redraw the paywall's footer and plans
 * in place only while it is shown. The paywallAutomatic flag marks a paywall raised by
 * EvaluateAutomaticPaywall and is cleared once the user acts on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Returns at once while a checkout is already in flight or when ChosenPeriod yields no period.
    /// A guest is sent to sign-in first, with the period captured so it survives the round trip.
    /// </summary>
    private async Task Checkout() {
        if (checkoutBusy || ChosenPeriod is not { } period) return;
        if (model.User == null) {
            // The paywall is being closed by the user's own action, so it no longer counts as
            // automatically shown.
            paywallAutomatic = false;
            paywall?.Close();
            ShowAuth(
                "login",
                signedIn: () => {
                    // Restores the period captured before sign-in, so the reopened paywall has the
                    // same plan selected when BeginCheckout runs.
                    selectedPeriod = period;
                    ShowPaywall();
                    // ShowPaywall does nothing while another dialog is open, so BeginCheckout runs only if
                    // the paywall really reopened.
                    if (paywall != null) BeginCheckout();
                }
            );
            return;
        }
        // Set before the await so that a second click during StartCheckout hits the guard at the
        // top. The finally block resets it even when starting or opening the checkout throws.
        checkoutBusy = true;
        try {
            Uri checkoutUrl = await model.StartCheckout(period);
            paywallAutomatic = false;
            // If the browser cannot be opened, the checkout just started is cancelled and the
            // error rethrown. WatchCheckout is then never reached for a session the user never
            // saw.
            try { OpenExternal(checkoutUrl); } catch { model.CancelCheckout(); throw; }
            model.WatchCheckout();
        } finally {
            checkoutBusy = false;
        }
    }

    /// <summary>
    /// A two-column row with a fixed 18-pixel icon column and a star column for the text, so
    /// wrapped benefit text stays beside the check mark. The tint defaults to Mint.
    /// </summary>
    private static Control Benefit(string text, IBrush? tint = null) {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*"), ColumnSpacing = 10 };
        // The 2-pixel top margin lines the 14-pixel icon up with the first line of 13-point text,
        // because the icon is top-aligned.
        grid.Children.Add(new AtlasIcon("check", tint ?? Atlas.Mint) { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
        TextBlock label = Atlas.Text(text, 13);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    private void ShowPaywall(bool automatic = false) {
        // Does nothing while a paywall or any other dialog is open. Callers such as the sign-in
        // callback in Checkout must check paywall afterwards.
        if (paywall != null || HasOpenDialog) return;
        // Clears the previous checkout error so a reopened paywall starts without a stale failure
        // message.
        checkoutFailure = null;
        // Records the moment the upsell was shown, in Unix seconds, in the upsell state.
        model.Upsell.Update(state => state.Shown(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        paywallAutomatic = automatic;
        var copy = new StackPanel { Spacing = 16 };
        TextBlock title = Atlas.Text(LocalText.T("plans.premium.title"), 24, weight: FontWeight.Bold);
        TextBlock subtitle = Atlas.Text(LocalText.T("plans.premium.full_access"), 12.5, Atlas.Muted);
        subtitle.MaxLines = 2;
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        var lede = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        lede.Children.Add(new Border { Width = 50, Height = 50,
            CornerRadius = new CornerRadius(13), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center,
            Child = Atlas.BrandMark(50) });
        var heading = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        heading.Children.Add(title);
        heading.Children.Add(subtitle);
        Grid.SetColumn(heading, 1);
        lede.Children.Add(heading);
        copy.Children.Add(lede);
        copy.Children.Add(new StackPanel { Spacing = 7, Children = {
            Benefit(LocalText.T("plans.feature.all_regions")),
            Benefit(LocalText.T("paywall.speed")),
            Benefit(LocalText.T("plans.feature.priority"))
        } });
        var plans = new ContentControl();
        copy.Children.Add(plans);
        TextBlock note = Atlas.Text(LocalText.T("paywall.network_note"), 11, Atlas.Muted);
        note.TextAlignment = TextAlignment.Center;
        note.VerticalAlignment = VerticalAlignment.Center;
        TextBlock failure = Atlas.Text("", 11.5, Atlas.Gold);
        failure.TextAlignment = TextAlignment.Center;
        failure.VerticalAlignment = VerticalAlignment.Center;
        failure.IsVisible = false;
        // Assigned further down. The null-forgiving placeholder lets the handler and Compose
        // capture it, and neither dereferences it until after that assignment.
        StackPanel footer = null!;
        // The failure text shares a grid cell with a 30-pixel minimum height. Re-measuring the
        // footer when the text changes lets the cell grow for a message that wraps.
        failure.PropertyChanged += (_, change) => {
            if (change.Property.Name == nameof(TextBlock.Text))
                footer.InvalidateMeasure();
        };
        var checkout = new ContentControl();
        OverlayDialog? dialog = null;
        // Rebuilds the status text, plan picker and checkout panel from current model state. It
        // runs once now and again through paywallRefresh. The note and the failure line share one
        // cell, and at most one of them has text. For example, with no failure and CheckoutWaiting
        // true, the note shows the waiting text and the failure line is hidden.
        void Compose() {
            note.Text = checkoutFailure == null
                ? model.CheckoutWaiting ? LocalText.T("paywall.row.waiting") : LocalText.T("paywall.network_note")
                : string.Empty;
            failure.Text = checkoutFailure == null ? string.Empty : LocalText.F("checkout.subscribe_failed_fmt", checkoutFailure);
            failure.IsVisible = checkoutFailure != null;
            footer.InvalidateMeasure();
            plans.Content = PlanPicker();
            checkout.Content = CheckoutPanel();
            // dialog is still null on the first call below, because Modal runs after it. Only
            // later refreshes resize the dialog.
            dialog?.RefreshWidth();
        }
        // The label is chosen once, when the dialog is built: close for Premium users,
        // continue-free otherwise. Dismissing abandons any checkout still waiting before the
        // paywall closes.
        AtlasButton dismiss = Atlas.Quiet(LocalText.T(model.Premium ? "common.close" : "paywall.continue_free"), () => {
            paywallAutomatic = false;
            if (model.CheckoutWaiting)
                model.AbandonCheckout();
            paywall?.Close();
        });
        dismiss.MinHeight = 38;
        dismiss.Padding = new Thickness(16, 8);
        footer = new StackPanel { Spacing = 5, Children = {
            new Grid { MinHeight = 30, Children = { note, failure } },
            checkout,
            dismiss,
            Legal(true)
        } };
        Compose();
        // Publishes Compose so code outside this method can refresh the open paywall. It is
        // cleared again in the Closed handler.
        paywallRefresh = Compose;
        dialog = paywall = Modal(
            LocalText.T("plans.premium.title"),
            new ScrollViewer { Content = copy, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
            width: 460, height: 640, icon: "crown", tint: Atlas.Gold,
            footer: footer,
            showHeader: false, margin: 20, closable: !model.CheckoutWaiting);
        AutomationProperties.SetAutomationId(dialog, "paywall");
        // Clearing both fields lets the next ShowPaywall pass its guard and stops later refreshes
        // from touching a closed dialog.
        dialog.Closed += (_, _) => {
            paywall = null;
            paywallRefresh = null;
        };
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Ignored while the window is closing. The show link only brings the window forward. Any link
    /// that WebCheckout recognises as a returned session also resets wentToBackground and passes
    /// the session to the model.
    /// </summary>
    public void OpenedByLink(string link) {
        if (!closing && link == "dalsavik://show") {
            BringForward();
            return;
        }
        if (!closing && WebCheckout.ReturnedSession(link) is { } session) {
            wentToBackground = false;
            BringForward();
            model.CheckoutReturned(session);
        }
    }

    public void AppActivated() {
        // Stamps the activation time before evaluation, so the model's offer check can use it.
        model.OpenedAt = DateTimeOffset.UtcNow;
        EvaluateAutomaticPaywall();
    }

    public void EvaluateAutomaticPaywall() {
        // The window itself allows an automatic paywall only when it is not closing, is on the
        // connection section, has no dialog open and needs no data disclosure. The model then
        // makes the final decision.
        bool eligible = !closing && model.Section == "connection" && !HasOpenDialog
            && !VpnDataConsentPolicy.RequiresDisclosure(model.DataDisclosureVersion);
        if (model.MayOfferPaywall(eligible))
            ShowPaywall(automatic: true);
    }

    public void PresentFirstLaunch() {
        // The first-launch disclosure appears only when the policy still requires it and no other
        // dialog is in the way.
        if (closing || HasOpenDialog || !VpnDataConsentPolicy.RequiresDisclosure(model.DataDisclosureVersion)) return;
        ShowDataDisclosure(firstLaunch: true);
    }

    /// <summary>
    /// Builds the plans page: an optional promo card, then either the active-premium card or the
    /// offer card plus a free-account card, followed by the promo section and the legal text.
    /// </summary>
    private Control Subscription() {
        var content = new List<Control>();
        SaveOffer? promo = model.Promo;
        if (promo != null && !model.PromoCardHidden)
            content.Add(PromoCard(promo, false));
        if (model.Premium) {
            content.Add(PremiumStateCard());
        } else {
        var premiumOffer = new StackPanel { Spacing = 16 };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        Border badge = Atlas.IconTile("crown", Atlas.Gold, 44);
        badge.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(badge);
        var title = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Children = { Atlas.Text(LocalText.T("plans.premium.title"), 19, weight: FontWeight.SemiBold), Atlas.Text(LocalText.T("plans.premium.full_access"), 12.5, Atlas.Muted) } };
        Grid.SetColumn(title, 1);
        head.Children.Add(title);
        premiumOffer.Children.Add(head);
        premiumOffer.Children.Add(PremiumBenefits());
        // Shown when the billing catalog has loaded but yields no selectable period. Before the
        // catalog arrives, no unavailable note appears.
        if (ChosenPeriod == null && model.BillingCatalog != null)
            premiumOffer.Children.Add(Atlas.Text(LocalText.T("plans.premium.temporarily_unavailable"), 12, Atlas.Muted));
        var chooser = PlanPicker();
        // The plans are read-only while the purchase is in flight.
        if (model.CheckoutWaiting) {
            chooser.IsHitTestVisible = false;
            chooser.Opacity = 0.6;
        }
        var premiumCheckoutProblem = Atlas.Text(string.Empty, 11.5, Atlas.Gold);
        premiumCheckoutProblem.TextAlignment = TextAlignment.Center;
        AutomationProperties.SetAutomationId(premiumCheckoutProblem, "checkout_problem");
        premiumOffer.Children.Add(chooser);
        // The problem text block is handed to CheckoutPanel, and its text is read after the call.
        // A non-empty text replaces the network note below.
        premiumOffer.Children.Add(CheckoutPanel(premiumCheckoutProblem));
        if (!string.IsNullOrEmpty(premiumCheckoutProblem.Text))
            premiumOffer.Children.Add(premiumCheckoutProblem);
        else {
            TextBlock note = Atlas.Text(LocalText.T("paywall.network_note"), 11, Atlas.Muted);
            note.TextAlignment = TextAlignment.Center;
            premiumOffer.Children.Add(note);
        }
        content.Add(Atlas.Glass(premiumOffer, 14, new Thickness(20)));
        var freeAccount = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
            Children = { Atlas.Text(LocalText.T("plans.free_guest.title"), 14.5, weight: FontWeight.SemiBold),
                Atlas.Text(LocalText.T("plans.free_guest.subtitle"), 12, Atlas.Muted),
                Atlas.Text(LocalText.T("plans.free_guest.speed"), 12, Atlas.Muted) } };
        var freeCard = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14 };
        Border freeAvatar = Atlas.IconTile("account", Atlas.Mint, 40);
        freeAvatar.VerticalAlignment = VerticalAlignment.Center;
        freeCard.Children.Add(freeAvatar);
        Grid.SetColumn(freeAccount, 1);
        freeCard.Children.Add(freeAccount);
        if (model.User != null) {
            AtlasButton restore = Atlas.Button(LocalText.T("plans.restore.title"), () =>
                Run(async () => { await model.Refresh(); lastSection = ""; Render(); }), false);
            restore.Padding = new Avalonia.Thickness(14, 8);
            restore.VerticalAlignment = VerticalAlignment.Center;
            var card = new StackPanel { Spacing = 12, Children = { freeCard, restore } };
            restore.HorizontalAlignment = HorizontalAlignment.Left;
            content.Add(Atlas.Glass(card, 14, new Thickness(16, 14)));
        } else {
            content.Add(Atlas.Glass(freeCard, 14, new Thickness(16, 14)));
        }
        }
        content.Add(PromoSection());
        content.Add(Legal(false));
        return Page("plans.premium.title", "✦", [.. content]);
    }

    private Control PremiumStateCard() {
        var copy = new StackPanel { Spacing = 14 };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        Border badge = Atlas.IconTile("crown", Atlas.Gold, 44);
        badge.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(badge);
        var title = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = {
            Atlas.Flow(10, Atlas.Text(LocalText.T("plans.premium.active_title"), 18, Atlas.Gold, FontWeight.SemiBold), Atlas.Badge(LocalText.T("plans.badge.active"), Atlas.Mint)),
            Atlas.Text(LocalText.T("plans.premium.full_access"), 12, Atlas.Muted) } };
        Grid.SetColumn(title, 1);
        head.Children.Add(title);
        copy.Children.Add(head);

        // Remaining time and expiry date in one line.
        DateTimeOffset? until = PremiumPlans.Until(JsonFields.String(model.User, "premium_until"));
        if (PremiumPlans.Remaining(until, DateTimeOffset.UtcNow) is { } left) {
            // The localized duration from left.Key and left.Args is placed inside the
            // remaining-time format. The expiry date follows, in local time, formatted as day,
            // full month name and year in the app's culture.
            TextBlock expires = Atlas.Text(LocalText.F("plans.remaining_fmt", LocalText.F(left.Key, left.Args)) + "  ·  " + until!.Value.ToLocalTime().ToString("d MMMM yyyy", Culture()), 13, weight: FontWeight.Medium);
            AutomationProperties.SetAutomationId(expires, "premium_remaining");
            copy.Children.Add(expires);
        }

        copy.Children.Add(PremiumBenefits());

        // While a purchase is waiting, the checkout panel takes the renew button's place so the
        // user cannot start a second one.
        if (model.CheckoutWaiting) {
            copy.Children.Add(CheckoutPanel());
        } else {
            var renew = Atlas.Button(LocalText.T("plans.button.renew_premium"), () => {
                ShowPaywall();
            }, prominent: true);
            renew.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetAutomationId(renew, "renew_premium");
            copy.Children.Add(renew);
        }
        return Atlas.Glass(copy, 14);
    }

    // A Premium-only feature row; tapping it opens the paywall.
    private AtlasButton LockedRow(string icon, string title, string subtitle, string reason) {
        TextBlock lockLabel = Atlas.Text(reason, 11.5, Atlas.Muted, FontWeight.Medium);
        lockLabel.TextAlignment = TextAlignment.Right;
        lockLabel.MaxWidth = 130;
        var tail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = {
            lockLabel,
            new AtlasIcon("lock", Atlas.Muted) { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center }
        } };
        AtlasButton row = Atlas.RowButton(Atlas.Row(icon, title, subtitle, tail, Atlas.Muted));
        // The accessible name joins the title and the lock reason, so screen readers announce why
        // the row is locked.
        AutomationProperties.SetName(row, title + ", " + reason);
        row.Click += (_, _) => ShowPaywall();
        return row;
    }

    /// <summary>
    /// Builds an overlay dialog with the defaults listed here. A null theme becomes
    /// PopupTheme.Default.
    /// </summary>
    private OverlayDialog Modal(string title, Control content, double width = 560, double height = 590, string icon = "connection", IBrush? tint = null, Control? footer = null, PopupTheme? theme = null, bool showHeader = true, double margin = 28, bool closable = true)
        => new(title, content, width, height, icon, tint, footer, theme ?? PopupTheme.Default, showHeader, margin, closable);

    /// <summary>
    /// Any kind not listed falls back to the generic notifications icon in Mint.
    /// </summary>
    private static (string Icon, IBrush Tint) KindIcon(string kind) => kind switch {
        "update" => ("update", Atlas.Mint),
        "promo" => ("gift", Atlas.Gold),
        "premium" => ("crown", Atlas.Gold),
        "support" => ("chat", Atlas.Info),
        "warning" => ("warning", Atlas.Gold),
        "news" => ("news", Atlas.Info),
        _ => ("notifications", Atlas.Mint)
    };

    private static System.Globalization.CultureInfo Culture() {
        // LocalText.Effective is used as a culture name. A name .NET does not recognise falls back
        // to the invariant culture rather than throwing.
        try { return System.Globalization.CultureInfo.GetCultureInfo(LocalText.Effective); }
        catch (System.Globalization.CultureNotFoundException) { return System.Globalization.CultureInfo.InvariantCulture; }
    }

    private Control Notifications() {
        var copy = new StackPanel { Spacing = 10 };
        copy.Children.Add(Atlas.Text(LocalText.T("notifications.subtitle"), 13, Atlas.Muted));
        // A guest with an empty inbox gets a login prompt. A guest whose inbox has items still
        // sees them in the branch below.
        if (model.User == null && model.Inbox.Count == 0) {
            copy.Children.Add(Atlas.Text(LocalText.T("notifications.empty_body"), 13, Atlas.Muted));
            copy.Children.Add(Atlas.Action("common.login", () => ShowAuth("login", null), true));
        } else {
            // Only JSON object entries are rendered. Any other inbox node is skipped.
            var all = model.Inbox.OfType<JsonObject>().ToArray();
            if (all.Length == 0) {
                copy.Children.Add(Atlas.Text(LocalText.T("notifications.empty_body"), 13, Atlas.Muted));
            } else {
                // The read-all action appears only when at least one notification counts as
                // unread. Afterwards the page is rebuilt through the same lastSection reset as
                // restore.
                if (all.Any(NotificationStyle.Unread)) {
                    AtlasButton readAll = Atlas.Action("notifications.read_all", () =>
                        Run(async () => { await model.MarkAllNotificationsRead(); lastSection = ""; Render(); }), false);
                    readAll.HorizontalAlignment = HorizontalAlignment.Left;
                    copy.Children.Add(readAll);
                }
                foreach (JsonObject item in all)
                    copy.Children.Add(NotificationRow(item));
            }
        }
        return Page("notifications.title", "♧", Atlas.Glass(copy, 14));
    }
}
