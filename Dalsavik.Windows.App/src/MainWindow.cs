/*
 * Builds the home screen's connection view from the current state of `model`. The top row holds a
 * stack of cards: the plan card, a region fallback banner while connected, and a promo card unless
 * it is hidden. Below it is a centred hero area with the power button, status text, timers and
 * server details. Each call reads `model` once and returns a new control tree, so the tree shows
 * the state at the moment it was built. `Connection` also sets the `duration`, `stageText` and
 * `slowHint` fields. `PlanCard` chooses between premium, boost, exhausted, metered and guest
 * layouts, and attaches `SizeChanged` handlers that hide secondary stats as the card narrows.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Automation;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    Control Connection()
    {
        // Row 0 sizes to the card stack and row 1 takes the remaining height, where the hero is
        // placed further down.
        Grid root = new() { RowDefinitions = new("Auto,*") };
        StackPanel cards = new();
        cards.Children.Add(PlanCard());
        // The fallback banner is added only while connected, even when a notice is pending in
        // other states.
        if (model.RegionNotice.Current is { } fallback && model.State == ConnectionState.Connected)
        {
            cards.Children.Add(RegionFallbackBanner(fallback));
        }
        if (model.Promo is { } promo && !model.PromoCardHidden)
        {
            Control promoCard = PromoCard(promo, true);
            promoCard.Margin = new(20, 8, 20, 0);
            cards.Children.Add(promoCard);
        }
        root.Children.Add(cards);
        // Progress labels need a recorded start time as well as a connecting or reconnecting
        // state. Without `ConnectStartedAt`, no stage or slow hint is shown.
        bool showProgress = model.State is ConnectionState.Connecting or ConnectionState.Reconnecting
            && model.ConnectStartedAt.HasValue;
        StackPanel hero = new()
        {
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(24, 0, 24, 12)
        };
        // The hero shrinks when the cards leave too little height. Each card beyond the plan card
        // raises the threshold by 78. With only the plan card the threshold is 740; with a banner
        // and a promo (three cards) it is 896. A 800-high window with three cards therefore gets
        // size 172.
        int size = Height < 740 + (cards.Children.Count - 1) * 78 ? 172 : 252;
        // While a connection attempt is in progress, a click asks for confirmation to stop rather
        // than calling `Toggle` directly.
        AtlasButton power = Atlas.Button("", () =>
        {
            if (model.State is ConnectionState.Connecting or ConnectionState.Reconnecting)
            {
                ConfirmStopConnecting();
                return;
            }
            Run(model.Toggle);
        }, false);
        // The hero graphic is scaled by 292/252 relative to the button size: 252 gives 292, and
        // 172 gives about 199.3.
        power.Content = new AtlasHero
        {
            Width = size * 292 / 252d,
            Height = size * 292 / 252d,
            Connected = model.State == ConnectionState.Connected
        };
        power.Background = Brushes.Transparent;
        power.BorderThickness = new(0);
        power.Padding = new(0);
        // A corner radius equal to the button size fully rounds the button at either size.
        power.CornerRadius = new(size);
        power.HoverOverlay = Brush.Parse("#0AFFFFFF");
        power.PressedOverlay = Brush.Parse("#12000000");
        power.Margin = new(0, 8, 0, 4);
        power.HorizontalAlignment = HorizontalAlignment.Center;
        hero.Children.Add(TierPill());
        // The accessible name follows the state: Idle gives connect, Connected gives disconnect,
        // and every other state (connecting, reconnecting, disconnecting) gives cancel.
        AutomationProperties.SetName(power, LocalText.T(model.State == ConnectionState.Idle
            ? "mac.connect"
            : model.State == ConnectionState.Connected ? "mac.disconnect" : "common.cancel"));
        hero.Children.Add(power);
        // The default branch covers Idle and any other unlisted state. It reports the kill switch
        // text instead of plain disconnected when `InternetBlocked` is set.
        string statusKey = model.State switch
        {
            ConnectionState.Connected => "conn.protected",
            ConnectionState.Disconnecting => "conn.disconnecting",
            ConnectionState.Connecting or ConnectionState.Reconnecting => "conn.connecting",
            _ => model.InternetBlocked ? "conn.killswitch_blocking" : "conn.disconnected"
        };
        TextBlock status = Atlas.Text(LocalText.T(statusKey), 28, null, FontWeight.Medium);
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.TextAlignment = TextAlignment.Center;
        hero.Children.Add(status);
        // The release button appears only when idle with the internet still blocked. It calls
        // `Disconnect`, because the power button in that state would start a new connection.
        if (model.State == ConnectionState.Idle && model.InternetBlocked)
        {
            AtlasButton release = Atlas.Action("mac.disconnect", () => Run(model.Disconnect));
            release.HorizontalAlignment = HorizontalAlignment.Center;
            AutomationProperties.SetAutomationId(release, "killswitch_release");
            hero.Children.Add(release);
        }
        if (model.State == ConnectionState.Connected)
        {
            // The elapsed-time label is kept in a field. It falls back to "00:00" when
            // `ConnectedAt` is missing.
            duration = Atlas.Text(model.ConnectedAt is { } connectedAt
                ? ConnectionDuration.Format(DateTimeOffset.UtcNow - connectedAt)
                : "00:00", 18, Atlas.Mint);
            duration.FontWeight = FontWeight.Medium;
            duration.HorizontalAlignment = HorizontalAlignment.Center;
            hero.Children.Add(duration);
        }
        else
        {
            // Clearing the field when not connected means it only ever refers to a label in the
            // current layout.
            duration = null;
        }
        if (showProgress)
        {
            // The stage and slow-hint labels start empty or hidden.
            stageText = Atlas.Text("", 12, Atlas.Muted);
            stageText.HorizontalAlignment = HorizontalAlignment.Center;
            stageText.TextAlignment = TextAlignment.Center;
            hero.Children.Add(stageText);
            slowHint = Atlas.Text(LocalText.T("connect.slow_hint"), 11, Atlas.Muted);
            slowHint.HorizontalAlignment = HorizontalAlignment.Center;
            slowHint.TextAlignment = TextAlignment.Center;
            slowHint.MaxWidth = 420;
            slowHint.IsVisible = false;
            hero.Children.Add(slowHint);
            // `UpdateConnectProgress` runs only after both fields point at the newly created
            // labels.
            UpdateConnectProgress();
        }
        else
        {
            // Both fields are cleared together so neither refers to a label from an earlier
            // layout.
            stageText = slowHint = null;
        }
        // Outside Idle, the transport actually in use is preferred, falling back to the configured
        // one when `ActiveTransport` is null. When idle, only the configured transport is shown.
        string transport = model.State != ConnectionState.Idle
            ? model.ActiveTransport ?? model.Transport
            : model.Transport;
        TextBlock detail = Atlas.Text(
            LocalText.CountryName(model.HeroCountry, model.Selected?.Name) + " · " + LocalText.T("home.protocol") + ": " + LocalText.ProtocolName(transport),
            11, Atlas.Muted);
        detail.HorizontalAlignment = HorizontalAlignment.Center;
        detail.TextAlignment = TextAlignment.Center;
        hero.Children.Add(detail);
        // The hero goes in the star row, so it is centred in the space left below the cards.
        Grid.SetRow(hero, 1);
        root.Children.Add(hero);
        return root;
    }
    Control PlanCard()
    {
        bool premium = model.Premium;
        Grid grid = new()
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        StackPanel meter = new()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(meter, 2);
        grid.Children.Add(meter);
        // Quota is ignored for premium users and for a quota whose plan is "premium". In both
        // cases every quota-derived value below is null or false.
        Quota quota = premium ? null : model.Quota is { } usageQuota && usageQuota.Plan != "premium" ? usageQuota : null;
        var boostVisual = quota?.BoostActiveUntil(DateTimeOffset.UtcNow);
        // Exhaustion is shown only when no boost is active, so an active boost overrides an
        // exhausted quota in the icon, colours and hint.
        var exhaustedVisual = quota?.Exhausted == true && boostVisual is null;
        var warningColor = Atlas.Danger;
        // Icon priority is premium, then boost, then exhausted, then the default chart.
        var planIcon = premium
            ? "crown"
            : boostVisual is not null
                ? "bolt"
                : exhaustedVisual
                    ? "warning"
                    : "chart";
        var planColor = exhaustedVisual ? warningColor : Atlas.Mint;
        if (premium)
        {
            planIcon = "crown";
            planColor = Atlas.Mint;
        }
        Border tile = Atlas.IconTile(planIcon, planColor, 36);
        tile.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(tile);
        // The title priority is premium, then the boost end time in the short "t" format of the UI
        // culture, then guest when there is no user, otherwise free.
        TextBlock title = Atlas.Text(
            premium
                ? LocalText.T("tier.premium")
                : boostVisual is DateTimeOffset boostEnds
                    ? LocalText.F("home.boost_until_fmt", boostEnds.ToLocalTime().ToString("t", Culture()))
                    : model.User is null ? LocalText.T("tier.guest") : LocalText.T("tier.free"), 15, Atlas.Ink, FontWeight.SemiBold);
        // The hint uses the same priority. An active boost reports that traffic is not counted,
        // and exhausted quota takes the warning colour.
        TextBlock hint = Atlas.Text(LocalText.T(
            premium
                ? "home.plan_premium_hint"
                : boostVisual is null
                    ? exhaustedVisual
                        ? "home.traffic_exhausted"
                        : "home.plan_guest_hint"
                    : "home.boost_not_counted"), 11,
            exhaustedVisual ? warningColor : Atlas.Muted);
        // The hint is held to one line with an ellipsis so the card keeps its height.
        hint.MaxLines = 1;
        hint.TextTrimming = TextTrimming.CharacterEllipsis;
        StackPanel column = new() { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(title);
        column.Children.Add(hint);
        Grid.SetColumn(column, 1);
        grid.Children.Add(column);
        if (premium)
        {
            StackPanel trafficStat = PlanStat("infinity", LocalText.T("home.traffic_label"), LocalText.T("home.speed_unlimited"));
            StackPanel speedStat = PlanStat("bolt", LocalText.T("home.speed_label"), LocalText.T("home.speed_unlimited"));
            AutomationProperties.SetAutomationId(trafficStat, "plan_traffic");
            AutomationProperties.SetAutomationId(speedStat, "plan_speed");
            var trafficRule = PlanRule();
            meter.Spacing = 16;
            meter.Children.Add(trafficStat); meter.Children.Add(trafficRule); meter.Children.Add(speedStat);
            Control? untilStat = null;
            Control? untilRule = null;
            // The expiry stat and its separator are added only when `premium_until` yields a date.
            if (PremiumPlans.Until(JsonFields.String(model.User, "premium_until")) is { } until)
            {
                untilRule = PlanRule(); meter.Children.Add(untilRule);
                untilStat = PlanStat("calendar", LocalText.T("home.active_until_label"), until.ToLocalTime().ToString("d MMM yyyy", Culture()));
                AutomationProperties.SetAutomationId(untilStat, "plan_until");
                meter.Children.Add(untilStat);
            }
            // The stats drop out as the card narrows: the expiry pair hides below width 640, and
            // the traffic pair hides below 470. The speed stat stays visible at any width.
            grid.SizeChanged += (_, e) =>
            {
                if (untilStat is not null) untilRule!.IsVisible = untilStat.IsVisible = e.NewSize.Width >= 640;
                trafficRule.IsVisible = trafficStat.IsVisible = e.NewSize.Width >= 470;
            };
        }
        else
        {
            meter.Spacing = 14;
            Control? planTraffic = null;
            // A boost shows unlimited traffic. Without a boost, a traffic stat is built only when
            // `LimitBytes` is greater than zero; a null or zero limit gets no traffic stat at all.
            if (boostVisual is not null)
            {
                planTraffic = PlanStat("infinity", LocalText.T("home.traffic_label"), LocalText.T("home.speed_unlimited"));
            }
            else if (quota is { LimitBytes: > 0 })
            {
                // `ResetsAt` is parsed with the invariant culture and read as UTC when it has no
                // offset. An unparsable or missing value gives null, and no reset hint is shown.
                var resetText = DateTimeOffset.TryParse(quota.ResetsAt,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var resetAt) is true
                    ? LocalText.F("home.traffic_reset_fmt", resetAt.ToLocalTime().ToString("d MMM", Culture()))
                    : null;
                // When exhausted, no meter is drawn. Only the reset date appears, and nothing
                // appears if that date was unavailable.
                if (exhaustedVisual)
                {
                    if (resetText is not null)
                    {
                        var resetHint = Atlas.Text(resetText, 10, Atlas.Muted);
                        resetHint.VerticalAlignment = VerticalAlignment.Center;
                        planTraffic = resetHint;
                    }
                }
                else
                {
                // At 20% or less remaining the icon and bar switch to the warning colour. For
                // example, a fraction of 0.15 is near the limit, while 0.25 is not.
                var nearLimit = quota.RemainingFraction <= 0.2;
                var liveColor = nearLimit ? warningColor : Atlas.Mint;
                // A null `RemainingBytes` is shown as zero. `LimitBytes` is known to be positive
                // here because of the pattern above.
                TextBlock remaining = new()
                {
                    Inlines =
                    {
                        new Avalonia.Controls.Documents.Run(Bytes(quota.RemainingBytes.GetValueOrDefault())) { FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Atlas.Ink },
                        new Avalonia.Controls.Documents.Run(" / " + Bytes(quota.LimitBytes!.Value)) { FontSize = 10.5, Foreground = Atlas.Muted }
                    },
                    TextWrapping = TextWrapping.NoWrap
                };
                TextBlock remainingTitle = Atlas.Text(LocalText.T("home.traffic_remaining"), 10, Atlas.Muted);
                remainingTitle.TextWrapping = TextWrapping.NoWrap;
                StackPanel host = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
                host.Children.Add(new AtlasIcon("traffic", liveColor) { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
                // The inner column is added first and then reached by index 1 to fill it with the
                // title and the amount.
                host.Children.Add(new StackPanel
                {
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center
                });
                ((StackPanel)host.Children[1]).Children.Add(remainingTitle);
                ((StackPanel)host.Children[1]).Children.Add(remaining);
                Border track = new()
                {
                    Width = 120,
                    Height = 4,
                    CornerRadius = new(2),
                    Background = Brush.Parse("#1AFFFFFF"),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // The fill width is the remaining fraction of the 120-wide track, with a minimum
                // of 4. A fraction of 0.5 gives 60, and 0.01 gives 1.2, which is raised to 4 so a
                // small remainder stays visible.
                Border fill = new()
                {
                    Width = Math.Max(4, 120 * quota.RemainingFraction),
                    Height = 4,
                    CornerRadius = new(2),
                    Background = liveColor,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                track.Child = fill;
                StackPanel meterColumn = new() { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
                meterColumn.Children.Add(track);
                if (resetText is not null)
                {
                    var resetHint = Atlas.Text(resetText, 10, Atlas.Muted);
                    resetHint.HorizontalAlignment = HorizontalAlignment.Right;
                    meterColumn.Children.Add(resetHint);
                }
                AutomationProperties.SetAutomationId(meterColumn, "plan_meter");
                StackPanel container = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
                container.Children.Add(host);
                container.Children.Add(meterColumn);
                planTraffic = container;
                // Keep the standard two-column card usable when width is constrained.
                grid.SizeChanged += (_, e) => meterColumn.IsVisible = e.NewSize.Width >= 600;
            }
            }
            // Each traffic stat is followed by a separator before the retry or upgrade button that
            // may come next.
            if (planTraffic is not null)
            {
                AutomationProperties.SetAutomationId(planTraffic, "plan_traffic");
                meter.Children.Add(planTraffic);
                meter.Children.Add(PlanRule());
            }
        }
        // Without quota, entitlement or regions, offer a direct retry instead of
        // showing an upgrade button.
        if (OperatingSystem.IsWindows() && model.Quota is null && !model.EntitlementResolved && model.Regions.Count == 0)
        {
            // On Windows, when there is no quota, no resolved entitlement and no regions, this
            // retry button replaces the upgrade button; otherwise the upgrade button is shown to
            // non-premium users.
            AtlasButton retry = Atlas.Action("common.retry", () => Run(model.Refresh));
            retry.VerticalAlignment = VerticalAlignment.Center;
            meter.Children.Add(retry);
        }
        else if (!premium)
        {
            AtlasButton cta = Atlas.Button(
                LocalText.T("tier.premium"),
                () => ShowPaywall(false),
                exhaustedVisual);
            cta.VerticalAlignment = VerticalAlignment.Center;
            cta.CornerRadius = new(16);
            cta.Padding = new(12, 0);
            cta.Height = 32;
            // The upgrade button's icon and label share one colour, chosen by whether the quota is
            // exhausted.
            var ctaColor = exhaustedVisual ? Brush.Parse("#D9000000") : Atlas.Mint;
            var ctaRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            ctaRow.Children.Add(new AtlasIcon("crown", ctaColor) { Width = 13, Height = 13, VerticalAlignment = VerticalAlignment.Center });
            ctaRow.Children.Add(new TextBlock { Text = LocalText.T("tier.premium"), FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = ctaColor, VerticalAlignment = VerticalAlignment.Center });
            cta.Content = ctaRow;
            // The tinted background and border are applied only outside the exhausted state, which
            // keeps the button's own styling.
            if (!exhaustedVisual)
            {
                cta.Background = Brush.Parse("#1F2EE6D6");
                cta.BorderBrush = Brush.Parse("#522EE6D6");
            }
            AutomationProperties.SetAutomationId(cta, "plan_upgrade");
            meter.Children.Add(cta);
        }
        Border card = Atlas.Glass(grid, 14, new Thickness(14, 8));
        card.MinHeight = 56;
        card.Margin = new Thickness(20, 8, 20, 0);
        // The exhausted state cannot occur together with premium, because quota is null for
        // premium users. So at most one of the two styling branches below changes the card border.
        if (exhaustedVisual)
        {
            card.BorderBrush = Brush.Parse("#4DFF857A");
            tile.Background = Brush.Parse("#1FFF857A");
            tile.BorderBrush = Brush.Parse("#40FF857A");
            tile.BorderThickness = new(1);
        }
        else if (!premium)
        {
            tile.Background = Brush.Parse("#1F2EE6D6");
            tile.BorderBrush = Brush.Parse("#402EE6D6");
            tile.BorderThickness = new(1);
        }

        // Premium styling runs last, after the exhausted and free branches above have been skipped
        // for premium users.
        if (premium)
        {
            card.BorderBrush = Brush.Parse("#472EE6D6");
            tile.Background = Brush.Parse("#1F2EE6D6");
            tile.BorderBrush = Brush.Parse("#402EE6D6");
            tile.BorderThickness = new(1);
        }

        AutomationProperties.SetAutomationId(card, "plan_card");
        return card;
    }
}
