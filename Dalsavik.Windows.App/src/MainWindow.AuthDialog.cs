/*
 * Builds several parts of the main window and the modal dialogs opened from them: the premium
 * benefits grid, the kill-switch toggle and its confirmation, account deletion, promo-code
 * redemption, the settings page, the sign-in and registration dialog, the plan picker and the
 * checkout panel. Each builder creates fresh controls and reads the shared `model`. Changes to
 * preferences are written to `model` and saved at once with `SavePreferences`. Pages are rebuilt
 * rather than patched: clearing `lastSection` and then calling `Render` or `QueueRender` makes the
 * current section render again. The plan picker stores its choice in `selectedPeriod`, and
 * `ChosenPeriod` and `CheckoutPanel` read it back.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Places the four benefit rows in a two-column grid by index: entry i goes to column i % 2 and
    /// row i / 2. Entries 0 and 1 fill the first row and entries 2 and 3 fill the second, which
    /// matches the two Auto rows defined below. Each tuple pairs an icon name with a localization
    /// key, and the key is translated when the grid is built.
    /// </summary>
    private StackPanel PremiumBenefits()
    {
        (string, string)[] rows =
        [
            ("infinity", "mac.traffic_unlimited"),
            ("globe", "plans.feature.all_regions"),
            ("bolt", "plans.feature.unlimited_speed"),
            ("connection", "plans.feature.priority"),
        ];
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 16, RowSpacing = 12,
        };
        for (var i = 0; i < rows.Length; i++)
        {
            // Each cell is its own small grid: a fixed 20-pixel column for the icon and the rest
            // of the width for the text.
            var entry = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*"), ColumnSpacing = 10 };
            // The icon is top-aligned with a 1-pixel top offset, so it stays beside the first line
            // when the text beside it wraps.
            entry.Children.Add(new AtlasIcon(rows[i].Item1, Atlas.Mint) { Width = 17, Height = 17, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) });
            var text = Atlas.Text(LocalText.T(rows[i].Item2));
            Grid.SetColumn(text, 1);
            entry.Children.Add(text);
            Grid.SetColumn(entry, i % 2);
            Grid.SetRow(entry, i / 2);
            grid.Children.Add(entry);
        }
        // The grid is wrapped in a spaced StackPanel, so callers receive a StackPanel.
        return new StackPanel { Spacing = 16, Children = { grid } };
    }

    /// <summary>
    /// Returns a switch bound to `model.KillSwitch`. Turning it off saves at once. Turning it on
    /// saves only after the user confirms in `ConfirmKillSwitch`; if they decline, the switch is
    /// flipped back off.
    /// </summary>
    private AtlasSwitch KillSwitchToggle()
    {
        var label = LocalText.T("settings.killswitch");
        var toggle = new AtlasSwitch { IsChecked = model.KillSwitch };
        AutomationProperties.SetName(toggle, label);
        // Set only while the handler itself unchecks the switch, so the change event raised by
        // that step is ignored.
        var reverting = false;
        toggle.IsCheckedChanged += async (_, _) =>
        {
            // Without this guard, the programmatic uncheck below would reach the off branch and
            // write and save the preference a second time.
            if (reverting)
            {
                return;
            }
            // Both false and null count as off, and turning off needs no confirmation.
            if (toggle.IsChecked != true)
            {
                model.KillSwitch = false;
                model.SavePreferences();
                return;
            }
            // If the model already records the kill switch as on, no dialog is shown and nothing
            // is saved.
            if (model.KillSwitch)
            {
                return;
            }
            // The handler is suspended here until the modal closes. The model changes only when
            // the dialog returns true.
            if (await ConfirmKillSwitch())
            {
                model.KillSwitch = true;
                model.SavePreferences();
            }
            else
            {
                // On decline the switch is put back under the `reverting` guard, so the model
                // keeps its previous false value.
                reverting = true;
                toggle.IsChecked = false;
                reverting = false;
            }
        };
        return toggle;
    }

    /// <summary>
    /// Shows a warning modal owned by this window and resolves once it closes. The result is true
    /// only when the enable action closed it. The cancel action, or any other way of closing,
    /// leaves `enabled` false.
    /// </summary>
    internal async Task<bool> ConfirmKillSwitch()
    {
        var body = new StackPanel { Spacing = 16 };
        var dialog = Modal(LocalText.T("settings.killswitch_confirm.title"), body, 480, 380,
            "warning", Atlas.Gold, null, null, true, 28, true);
        // This local is captured by the enable callback and read only after `ShowDialog`
        // completes, so it holds the user's final choice.
        var enabled = false;
        body.Children.Add(Atlas.Text(LocalText.T("settings.killswitch_confirm.message")));
        body.Children.Add(Atlas.Action("settings.killswitch_confirm.enable", () =>
        {
            enabled = true;
            dialog.Close();
        }, false));
        body.Children.Add(Atlas.Action("settings.killswitch_confirm.cancel", () => dialog.Close(), false));
        await dialog.ShowDialog(this);
        return enabled;
    }

    /// <summary>
    /// Opens a confirmation modal with cancel and delete actions. The delete work runs through
    /// `Run`, and the dialog closes only after `DeleteAccount` has finished without throwing.
    /// </summary>
    private async void ConfirmDelete()
    {
        var stack = new StackPanel { Spacing = 16 };
        var dialog = Modal(LocalText.T("settings.delete_account"), stack, 480, 320,
            "warning", Atlas.Gold, null, null, true, 28, true);
        stack.Children.Add(Atlas.Text(LocalText.T("settings.delete_account_confirm_body")));
        stack.Children.Add(Atlas.Action("common.cancel", () => dialog.Close(), false));
        // The `deleting` flag and the disabled button together stop a second click from starting
        // another `DeleteAccount` while the first is still running.
        var deleting = false;
        // The action is created with an empty callback, and the real handler is attached through
        // `Click`. The handler has to refer to `remove` itself, which a lambda inside the
        // variable's own initializer cannot do.
        var remove = Atlas.Action("settings.delete_account", () => { }, false);
        remove.Click += (_, _) => Run(async () =>
        {
            if (deleting)
            {
                return;
            }
            deleting = true;
            remove.IsEnabled = false;
            try
            {
                // If `DeleteAccount` throws, the dialog stays open, no navigation happens, and the
                // exception passes on to `Run`.
                await model.DeleteAccount();
                dialog.Close();
                Navigate("account");
            }
            finally
            {
                // The flag and the button are restored on both success and failure, so the user
                // can try again after an error.
                deleting = false;
                remove.IsEnabled = true;
            }
        });
        stack.Children.Add(remove);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Chooses the status label in order: premium tier if `model.Premium`; otherwise the guest
    /// title when there is no signed-in user; otherwise the free tier.
    /// </summary>
    private Control Promo()
    {
        var status = model.Premium ? LocalText.T("tier.premium") :
            model.User == null ? LocalText.T("plans.free_guest.title") : LocalText.T("tier.free");
        return Page("promo.title", "◇", PromoSection(), Atlas.Glass(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Atlas.Text(LocalText.T("promo.status_title"), 15, weight: FontWeight.SemiBold),
                Atlas.Text(LocalText.F("promo.status_fmt", status), 12.5, Atlas.Muted),
            },
        }));
    }

    /// <summary>
    /// Runs the redemption flow. A guest gets the sign-in dialog instead. A blank or
    /// whitespace-only code does nothing. Otherwise the trimmed code is posted, the field is
    /// cleared, the model is refreshed and a success line appears.
    /// </summary>
    private Control PromoSection()
    {
        var code = Atlas.Field("promo.placeholder");
        // The success line starts empty and hidden. It is shown only after a redemption completes
        // without an exception.
        var status = Atlas.Text("", 12, Atlas.Mint);
        status.IsVisible = false;
        var redeem = Atlas.Action("promo.activate", () => Run(async () =>
        {
            // `ShowAuth` is called without a `signedIn` callback, so the code the user typed stays
            // in the field but is not submitted after sign-in.
            if (model.User == null)
            {
                ShowAuth("login");
                return;
            }
            if (string.IsNullOrWhiteSpace(code.Text))
            {
                return;
            }
            // The anonymous object is sent with a single `code` property. If `Post` throws, the
            // steps after it are skipped, so the field keeps its text and no success line appears.
            await model.Api.Post("promos/redeem", new { code = code.Text.Trim() });
            code.Text = "";
            // The model is reloaded before the success text appears, so any other view that reads
            // `model` afterwards sees the state after redemption.
            await model.Refresh();
            status.Text = LocalText.T("promo.activated");
            status.IsVisible = true;
        }), true);
        // The button is aligned left and keeps its natural width instead of stretching across the
        // card.
        redeem.HorizontalAlignment = HorizontalAlignment.Left;
        return Atlas.Glass(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                Atlas.Text(LocalText.T(model.User == null ? "promo.login_hint" : "promo.logged_hint"), 12, Atlas.Muted),
                code, redeem, status,
            },
        });
    }

    /// <summary>
    /// Builds the settings page as a flat list of section titles and row groups. Every switch
    /// writes its value to `model` and calls `SavePreferences` immediately, so there is no separate
    /// apply step.
    /// </summary>
    private Control Settings()
    {
        // `idle` is true only when the connection is Disconnected. It enables the protocol picker
        // and controls the split-tunnel reconnect note.
        var idle = model.State == ConnectionState.Disconnected;
        var premium = model.Premium;
        var panels = new List<Control>();

        // General.
        var languages = LocalText.Choices();
        // Selects the choice whose `Code` equals the current language and otherwise falls back to
        // the first entry. This fallback needs `Choices()` to return at least one item.
        var language = new ComboBox
        {
            ItemsSource = languages,
            SelectedItem = languages.FirstOrDefault(c => c.Code == LocalText.Language) ?? languages[0],
            MinWidth = 168, MaxWidth = 220, MaxDropDownHeight = 320,
        };
        AutomationProperties.SetName(language, LocalText.T("settings.language"));
        AutomationProperties.SetAutomationId(language, "settings_language");
        // After a language change, `lastSection` is cleared, the same step `RepaintCheckout` takes
        // before re-rendering. A render is then queued so the page is rebuilt with strings in the
        // new language.
        language.SelectionChanged += (_, _) =>
        {
            if (language.SelectedItem is LocalText.Choice c)
            {
                LocalText.Language = c.Code;
                model.SavePreferences();
                lastSection = "";
                QueueRender();
            }
        };
        // The autostart switch applies the setting to the system through `Autostart.Apply` before
        // saving the preference.
        var startup = Atlas.Row("refresh", LocalText.T("settings.autostart"),
            LocalText.T("settings.autostart_hint"),
            Switch(LocalText.T("settings.autostart"), model.StartWithWindows, value =>
            {
                model.StartWithWindows = value;
                Autostart.Apply(value);
                model.SavePreferences();
            }));
        // A badge appears only when there are unread items. Counts above 99 are capped, so 7 shows
        // "7" and 150 shows "99+". The invariant culture keeps the digits independent of locale.
        var unreadBadge = model.UnreadCount > 0
            ? Atlas.Badge(model.UnreadCount > 99 ? "99+" : model.UnreadCount.ToString(System.Globalization.CultureInfo.InvariantCulture), Atlas.Mint)
            : null;
        panels.Add(Atlas.SectionTitle(LocalText.T("settings.preferences_section")));
        // The subtitle of the language row depends on whether the app follows the system language.
        // For "system" it formats the native name of the language actually in effect; otherwise it
        // shows the sheet title text.
        panels.Add(Atlas.Group(Atlas.Row("globe", LocalText.T("settings.language"),
                LocalText.Language == "system" ? LocalText.F("settings.language_value_fmt", AppLanguage.NativeName(LocalText.Effective)) : LocalText.T("settings.language.sheet_title"),
                language),
            startup,
            Row("notifications", LocalText.T("settings.notifications"), LocalText.T("settings.notifications_hint"),
                "chevron", () => Navigate("notifications"), "settings_inbox", unreadBadge)));

        // Connection.
        Control protocol;
        // Premium users get a working transport picker. Everyone else sees a locked row with the
        // pro-required hint instead.
        if (premium)
        {
            // The choices are "auto" followed by five fixed protocol codes, each shown under its
            // localized protocol name.
            var wire = new[] { new LocalText.Choice("auto", LocalText.T("common.auto")) }
                .Concat(new[] { "vless_reality", "vless_reality_xhttp", "hysteria2", "vless_ws_tls", "shadowsocks" }
                .Select(code => new LocalText.Choice(code, LocalText.ProtocolName(code)))).ToArray();
            // Selects the choice matching `model.Transport` and falls back to "auto". A null
            // `Transport` matches no code, so null also shows as "auto".
            var box = new ComboBox
            {
                ItemsSource = wire,
                SelectedItem = wire.FirstOrDefault(c => c.Code == model.Transport) ?? wire[0],
                IsEnabled = idle,
                MinWidth = 180, MaxWidth = 220,
            };
            AutomationProperties.SetName(box, LocalText.T("home.protocol"));
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedItem is LocalText.Choice c)
                {
                    // "auto" is stored as null, so a null `Transport` means automatic selection
                    // throughout the model.
                    model.Transport = c.Code == "auto" ? null : c.Code;
                    model.SavePreferences();
                }
            };
            protocol = Atlas.Row("bolt", LocalText.T("home.protocol"), LocalText.T("home.auto_optimal"), box);
        }
        else
        {
            protocol = LockedRow("bolt", LocalText.T("home.protocol"), LocalText.T("home.auto_optimal"), LocalText.T("home.pro_required"));
        }
        panels.Add(Atlas.SectionTitle(LocalText.T("mac.connection")));
        var reconnect = Atlas.Row("refresh", LocalText.T("mac.reconnect"), LocalText.T("mac.reconnect_hint"),
            Switch(LocalText.T("mac.reconnect"), model.AutoReconnect, value =>
            {
                model.AutoReconnect = value;
                model.SavePreferences();
            }));
        // The kill-switch row is added only when `DesktopModel.KillSwitchAvailable` is true.
        // Otherwise the group has just the protocol and reconnect rows.
        panels.Add(DesktopModel.KillSwitchAvailable
            ? Atlas.Group(protocol, reconnect, Atlas.Row("shield", LocalText.T("settings.killswitch"),
                LocalText.T("settings.killswitch_hint"), KillSwitchToggle()))
            : Atlas.Group(protocol, reconnect));

        // Split tunneling.
        var rows = new List<Control>(new (string, string, string, Func<bool> get, Action<bool> set)[]
            {
                ("home", "split.local_networks_title", "split.local_networks_body",
                    () => model.LocalNetworksDirect, value => model.LocalNetworksDirect = value),
                ("globe", "split.china_services_title", "split.china_services_body",
                    () => model.ChinaServicesDirect, value => model.ChinaServicesDirect = value),
            }.Select(item => Atlas.Row(item.Item1, LocalText.T(item.Item2), LocalText.T(item.Item3),
                Switch(LocalText.T(item.Item2), item.get(), value =>
                {
                    item.set(value);
                    model.SavePreferences();
                }))));
        // For a premium user who is not disconnected, a gold informational row is appended to the
        // split-tunnel group.
        if (premium && !idle)
        {
            rows.Add(Atlas.Row("info", LocalText.T("split.reconnect_title"), LocalText.T("split.reconnect_body"), null, Atlas.Gold));
        }
        panels.Add(Atlas.SectionTitle(LocalText.T("split.title")));
        // The note text depends on premium status. Its negative bottom margin pulls the group
        // below it closer.
        var note = Atlas.Text(LocalText.T(premium ? "split.subtitle" : "split.premium_required_body_generic"), 12, Atlas.Muted);
        note.Margin = new Thickness(6, 0, 6, -10);
        panels.Add(note);
        panels.Add(Atlas.Group(rows.ToArray()));

        // Privacy.
        panels.Add(Atlas.SectionTitle(LocalText.T("settings.privacy_section")));
        // The privacy group links to the in-app privacy page, holds the diagnostics-sharing switch
        // and opens `PrivacyUrl` and `TermsUrl` externally.
        panels.Add(Atlas.Group(Row("lock", LocalText.T("privacy.vpn_data.settings_title"),
            LocalText.T("privacy.vpn_data.use_title"), "chevron", () => Navigate("privacy"), "settings_privacy", null),
            Atlas.Row("pulse", LocalText.T("privacy.vpn_data.diagnostics_title"), LocalText.T("privacy.vpn_data.diagnostics_body"),
                Switch(LocalText.T("privacy.vpn_data.diagnostics_title"), model.ShareDiagnostics, value =>
                {
                    model.ShareDiagnostics = value;
                    model.SavePreferences();
                })),
            Row("doc", LocalText.T("plans.legal.privacy"), "vpn.provider.example", "external", () => Open(PrivacyUrl), null, null),
            Row("doc", LocalText.T("plans.legal.terms"), "vpn.provider.example", "external", () => Open(TermsUrl), null, null)));

        // About.
        panels.Add(Atlas.SectionTitle(LocalText.T("settings.about")));
        // The About group shows the product name and the version formatted from
        // `DesktopModel.AppVersion`, plus an external partnership link.
        panels.Add(Atlas.Group(Atlas.Row("connection", "Dalsavik VPN", LocalText.F("settings.version_fmt", DesktopModel.AppVersion)),
            Row("partners", LocalText.T("menu.partnership"), "provider.example", "external", () => Open(PartnersUrl), "settings_partners", null)));
        return Page("settings.title", "☷", panels.ToArray());
    }

    /// <summary>
    /// Opens the sign-in and registration dialog unless another dialog is already open. The dialog
    /// is a small state machine over `mode`: login, register, verifySignup, resetPassword and
    /// resetConfirm. `Render` rebuilds the content for the current mode. The same field controls
    /// are reused on every render, so typed text survives mode changes until it is cleared on
    /// purpose.
    /// </summary>
    private async void ShowAuth(string start = "login", Action? signedIn = null)
    {
        if (HasOpenDialog)
        {
            return;
        }
        // The token source is disposed when this method finishes after the dialog closes. The
        // Closed handler cancels it first, so Google, Apple and other token-aware work still in
        // flight sees cancellation.
        using var authCancellation = new CancellationTokenSource();
        var authToken = authCancellation.Token;
        var content = new StackPanel { Spacing = 14 };
        // Only a `start` of "register" gives the sign-up title; every other value gives the
        // sign-in title.
        var dialog = Modal(LocalText.T(start == "register" ? "login.title.signup" : "login.title.signin"),
            new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
            480, 620,
            "account", null, null, null, true, 28, true);
        AutomationProperties.SetAutomationId(dialog, "auth");
        // Records whether the user was a guest before the dialog opened. On close, a guest who is
        // now signed in is sent home, and a user-data sync starts without being awaited and with
        // no cancellation token, so it can outlive the dialog. `signedIn` is invoked on every
        // close, whether or not a sign-in happened.
        var wasGuest = model.User == null;
        dialog.Closed += (_, _) =>
        {
            authCancellation.Cancel();
            if (wasGuest && model.User != null)
            {
                Navigate("home");
                _ = model.SyncUserData(CancellationToken.None);
            }
            signedIn?.Invoke();
        };

        var email = Atlas.Field("login.field.email");
        var password = Atlas.Field("login.field.password", true);
        var repeated = Atlas.Field("login.field.repeat_password", true);
        var code = Atlas.Field("login.field.code");
        var agree = new CheckBox { Content = LocalText.T("login.privacy_agree") };
        // The failure line is the single place for error and status messages. Its card shows and
        // hides by itself through the handler below.
        var failure = Atlas.Text("", 13, Avalonia.Media.Brushes.IndianRed);
        var failureRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        failureRow.Children.Add(new TextBlock { Text = "⚠", FontSize = 15, Foreground = Avalonia.Media.Brushes.IndianRed, Margin = new Thickness(0, 0, 8, 0) });
        Grid.SetColumn(failure, 1);
        failureRow.Children.Add(failure);
        var failureCard = new Border
        {
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#18FF453A"), 1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12), IsVisible = false, Child = failureRow,
        };
        AutomationProperties.SetName(failureCard, LocalText.T("common.error"));
        // The card's visibility follows the text: it is visible exactly when `failure.Text` has
        // non-whitespace content. Code elsewhere only needs to set or clear the text.
        failure.PropertyChanged += (_, change) =>
        {
            if (change.Property == TextBlock.TextProperty)
            {
                failureCard.IsVisible = !string.IsNullOrWhiteSpace(failure.Text);
            }
        };
        // Typing non-empty text into any of the four fields clears the message. Clearing a field
        // to empty leaves the message in place.
        foreach (var field in new TextBox[] { email, password, repeated, code })
        {
            field.PropertyChanged += (_, change) =>
            {
                if (change.Property == TextBox.TextProperty && !string.IsNullOrEmpty(field.Text))
                {
                    failureCard.IsVisible = false;
                    failure.Text = "";
                }
            };
        }

        // Any `start` value other than "register" begins in login mode.
        var mode = start == "register" ? "register" : "login";
        // `preauth` holds a password the user typed for signup or password reset, kept for the
        // verify, resend and poll steps that need it again. Null means no such password is held
        // yet.
        string? preauth = null;
        // Set after a reset code has been sent. It selects the reset subtitle and decides where
        // Back leads.
        var sentReset = false;
        // Shared by `Blocking` and `External`, so only one auth request from this dialog runs at a
        // time.
        var authBusy = false;

        Action? cancel = null;

        // Clears and rebuilds the dialog for the current `mode`. For example, resetConfirm shows
        // the password, repeat and code fields, while verifySignup shows only the code. Hidden
        // fields keep their text, so a hidden email field still supplies the address in later
        // steps.
        void Render()
        {
            content.Children.Clear();
            email.IsVisible = mode is "login" or "resetPassword" or "register";
            password.IsVisible = mode is "login" or "resetConfirm" or "register";
            repeated.IsVisible = mode is "resetConfirm" or "register";
            code.IsVisible = mode is "resetConfirm" or "verifySignup";
            // The code field's placeholder names a reset code in resetConfirm and a verification
            // code in the other modes.
            code.Watermark = LocalText.T(mode == "resetConfirm" ? "login.field.reset_code" : "login.field.code");
            agree.IsVisible = mode == "register";
            var title = mode switch
            {
                "login" => LocalText.T("login.title.signin"),
                "register" => LocalText.T("login.title.signup"),
                "verifySignup" => LocalText.T("login.verify_prompt"),
                "resetPassword" => LocalText.T("login.title.reset_password"),
                _ => LocalText.T("login.title.update_password"),
            };
            // In resetPassword the subtitle changes once a reset mail has been sent with no stored
            // password. In the default case the consent checkbox is read only at render time, and
            // ticking it does not trigger a re-render.
            var subtitle = mode switch
            {
                "register" => LocalText.T("login.register_prompt"),
                "resetPassword" when sentReset && preauth == null => LocalText.T("login.reset_prompt"),
                "resetPassword" => LocalText.T("login.reset_choose_prompt"),
                "resetConfirm" => LocalText.T("login.reset_code_prompt"),
                "verifySignup" => LocalText.T("login.verify_hint"),
                _ => agree.IsChecked == true ? LocalText.T("login.updates_hint") : LocalText.T("login.consent_prompt"),
            };
            cancel ??= () =>
            {
                mode = start == "register" ? "register" : "login";
                preauth = null;
                sentReset = false;
                Render();
            };
            var buttons = new StackPanel { Spacing = 10 };
            // The primary button reads `mode` when clicked, not when built, so one handler serves
            // every step. Its label is sign-in for login and register and continue for the other
            // modes.
            buttons.Children.Add(Atlas.Primary(LocalText.T(mode is "login" or "register" ? "login.sign_in" : "login.continue"), async () =>
            {
                // A click while any auth request from this dialog is running is ignored.
                if (authBusy)
                {
                    return;
                }
                // Blocking sets authBusy for the length of the work and turns exceptions into text
                // in the failure card. It then writes one auth_submit log entry with the failure
                // key. A cancellation after the dialog has closed is
                // swallowed and logged with no failure key.
                async Task Blocking(Func<Task> work, string? failureKey = null)
                {
                    authBusy = true;
                    try
                    {
                        await work();
                    }
                    catch (TaskCanceledException) when (authToken.IsCancellationRequested)
                    {
                        failureKey = null;
                    }
                    catch (AuthenticationFailure authFailure)
                    {
                        failure.Text = LocalText.T(authFailure.Key);
                        failureKey = authFailure.Key;
                    }
                    catch (WebCheckout.FlowException error)
                    {
                        // The checkout flow's failure reason is mapped to one localization key,
                        // which is shown in the dialog and also recorded in the log entry.
                        failure.Text = LocalText.T(WebCheckout.FailureKey(error.Reason));
                        failureKey = WebCheckout.FailureKey(error.Reason);
                    }
                    catch (Exception error)
                    {
                        // Only the exception's type name and the current mode are logged, not its
                        // message.
                        DebugLog.Write("error", "auth_flow", new { method = mode, error = error.GetType().Name });
                        failure.Text = LocalText.T("login.error.generic");
                        failureKey = "login.error.generic";
                    }
                    finally
                    {
                        authBusy = false;
                    }
                    DebugLog.Write(
                        failureKey == null ? "info" : "error",
                        "auth_submit",
                        new { mode, failure = failureKey ?? "success" });
                }

                string CleanEmail()
                {
                    var value = email.Text?.Trim() ?? "";
                    if (!value.Contains('@') || value.StartsWith('@') || value.EndsWith('@') || value.Contains(' '))
                    {
                        throw new AuthenticationFailure("login.error.invalid_email");
                    }
                    return value;
                }

                switch (mode)
                {
                    case "login":
                    case "register":
                    {
                        // Consent matters only for registration. Without it the error is set
                        // directly, outside `Blocking`, so no request is sent and no `auth_submit`
                        // entry is written.
                        var privacyAccepted = agree.IsChecked == true;
                        if (mode == "register" && !privacyAccepted)
                        {
                            failure.Text = LocalText.T("login.error.privacy_required");
                        }
                        else
                        {
                            await Blocking(async () =>
                            {
                                var address = CleanEmail();
                                var typedPassword = password.Text ?? "";
                                // The password and its repeat are compared before any network
                                // call, so a mismatch never reaches the server.
                                if (mode == "register" && typedPassword != (repeated.Text ?? ""))
                                {
                                    throw new AuthenticationFailure("login.error.passwords_mismatch");
                                }
                                // Consent is recorded before the signup request, so it stays
                                // recorded even if `BeginEmailSignup` fails afterwards.
                                if (mode == "register" && privacyAccepted)
                                {
                                    model.RecordPrivacyConsent();
                                }
                                if (mode == "login")
                                {
                                    // After a successful login the close is posted to the UI
                                    // dispatcher rather than called inline. Because the user was a
                                    // guest, the Closed handler then navigates home and starts the
                                    // sync.
                                    await model.Login(address, typedPassword);
                                    Dispatcher.UIThread.Post(() => dialog.Close());
                                    return;
                                }
                                // `BeginEmailSignup` reports whether email verification is needed.
                                // If not, the dialog closes. If so, the typed password is kept in
                                // `preauth` and the dialog moves to the code step.
                                var verificationRequired = await model.BeginEmailSignup(address, typedPassword);
                                DebugLog.Write("info", "auth_step", new { step = verificationRequired ? "verification_required" : "checkout_required" });
                                if (!verificationRequired)
                                {
                                    Dispatcher.UIThread.Post(() => dialog.Close());
                                    return;
                                }
                                preauth = typedPassword;
                                mode = "verifySignup";
                                code.Text = "";
                                Render();
                            });
                        }
                        break;
                    }
                    case "verifySignup":
                        // The verify step runs only when a signup password is held. Without one,
                        // the button does nothing.
                        if (preauth == null)
                        {
                            break;
                        }
                        await Blocking(async () =>
                        {
                            // Verification sends the hidden email field's trimmed address, the
                            // stored signup password and the trimmed code.
                            await model.VerifyEmailSignup(email.Text?.Trim() ?? "", preauth, code.Text?.Trim() ?? "");
                            DebugLog.Write("info", "auth_step", new { step = "checkout_required" });
                            Dispatcher.UIThread.Post(() => dialog.Close());
                        });
                        break;
                    case "resetPassword":
                        await Blocking(async () =>
                        {
                            // The email field is replaced with its cleaned value. When a signup
                            // password is held, this step resends the signup code instead of
                            // starting a reset, and the confirmation appears in the failure card.
                            email.Text = CleanEmail();
                            if (preauth != null)
                            {
                                await model.ResendSignupVerificationCode(email.Text, preauth, requireFreshAccount: false);
                                failure.Text = LocalText.T("login.verification_code_sent");
                                return;
                            }
                            // After the reset mail is requested, the dialog moves to resetConfirm
                            // with an empty code field and `sentReset` set.
                            await model.BeginPasswordReset(email.Text);
                            sentReset = true;
                            mode = "resetConfirm";
                            code.Text = "";
                            Render();
                        });
                        break;
                    case "resetConfirm":
                        await Blocking(async () =>
                        {
                            // The first attempt completes the reset with the code and then keeps
                            // the new password in `preauth`. If `PollPasswordReset` then throws, a
                            // second click skips `CompletePasswordReset` and only polls again with
                            // the same password.
                            var newPassword = password.Text ?? "";
                            if (newPassword != (repeated.Text ?? ""))
                            {
                                throw new AuthenticationFailure("login.error.passwords_mismatch");
                            }
                            if (preauth == null)
                            {
                                await model.CompletePasswordReset(email.Text?.Trim() ?? "", code.Text?.Trim() ?? "", newPassword);
                                preauth = newPassword;
                            }
                            await model.PollPasswordReset(email.Text?.Trim() ?? "", preauth, autostart: true);
                            Dispatcher.UIThread.Post(() => dialog.Close());
                        });
                        break;
                }
            }));
            // Login and register offer "forgot password", and verifySignup offers "resend code".
            // The resend goes through `Run` rather than `Blocking`, so `authBusy` does not guard
            // it and no `auth_submit` entry is written.
            if (mode is "login" or "register" or "verifySignup")
            {
                buttons.Children.Add(Atlas.Action(LocalText.T(mode == "verifySignup" ? "login.resend_code" : "login.forgot_password"), () =>
                {
                    failure.Text = "";
                    if (mode == "verifySignup")
                    {
                        if (preauth != null)
                        {
                            Run(async () => await model.ResendSignupVerificationCode(email.Text?.Trim() ?? "", preauth, requireFreshAccount: false));
                        }
                        return;
                    }
                    // Entering the reset flow discards any held password and any earlier reset
                    // progress.
                    mode = "resetPassword";
                    sentReset = false;
                    preauth = null;
                    code.Text = "";
                    Render();
                }));
            }
            // Back depends on the current state. From verifySignup it returns to register and
            // keeps the password. With a held password it returns to resetPassword. Otherwise it
            // goes to resetPassword if a mail was sent, or else to the mode the dialog started in.
            // For example: login, then forgot password, then send, then Back gives resetPassword;
            // pressing Back again gives login.
            if (mode is "resetPassword" or "resetConfirm" or "verifySignup")
            {
                buttons.Children.Add(Atlas.Action(LocalText.T("operation.back"), () =>
                {
                    failure.Text = "";
                    if (mode == "verifySignup")
                    {
                        mode = "register";
                    }
                    else if (preauth != null)
                    {
                        preauth = null;
                        mode = "resetPassword";
                    }
                    else
                    {
                        mode = sentReset ? "resetPassword" : start == "register" ? "register" : "login";
                        sentReset = false;
                    }
                    // Going back clears the password, repeat and code fields and the message. The
                    // email is kept.
                    password.Text = "";
                    repeated.Text = "";
                    code.Text = "";
                    failureCard.IsVisible = false;
                    failure.Text = "";
                    Render();
                }));
            }
            if (mode is "login" or "register")
            {
                // As in ShowLogin: the legal links beside the consent, and a switch between sign-in
                // and registration.
                if (mode == "register") buttons.Children.Add(Legal(false));
                // Switching between sign-in and registration keeps whatever has been typed and
                // clears only the message.
                buttons.Children.Add(QuietAction(mode == "login" ? "login.no_account" : "login.have_account", () =>
                {
                    mode = mode == "login" ? "register" : "login";
                    failure.Text = "";
                    Render();
                }, Atlas.Mint));
            }
            if (mode == "login")
            {
                // The Google and Apple sign-ins ShowLogin offers, each only when it is configured.
                async Task External(Func<Task<System.Text.Json.Nodes.JsonNode?>> signIn)
                {
                    if (authBusy) return;
                    authBusy = true;
                    failure.Text = "";
                    try
                    {
                        var response = await signIn();
                        // If the dialog closed while the browser sign-in was still pending, this
                        // throws before `Accept`, so the late response is never applied. All
                        // `OperationCanceledException`s are dropped silently, and these sign-ins
                        // write no `auth_submit` log entry.
                        authToken.ThrowIfCancellationRequested();
                        await model.Accept(response!, authToken);
                        dialog.Close();
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception error) { failure.Text = LocalText.Error(error); }
                    finally { authBusy = false; }
                }
                // Opens the URI in the external browser and completes at once. The sign-in clients
                // use it to show their pages.
                static Task Browse(Uri uri) { OpenExternal(uri); return Task.CompletedTask; }
                GoogleDesktopClient? googleConfig = null;
                // The Google configuration is read from the application directory. IO and JSON
                // errors simply leave the Google button out; other exceptions are not caught here.
                try { googleConfig = GoogleDesktopClient.Read(AppContext.BaseDirectory); }
                catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException) { }
                if (googleConfig is { } config)
                {
                    var google = Atlas.GoogleSignIn(LocalText.T("login.continue_google"));
                    google.HorizontalAlignment = HorizontalAlignment.Stretch;
                    // Each click creates a new `HttpClient` and sign-in client. The ID token
                    // obtained is posted to `auth/google` with the dialog's token, and the
                    // server's reply goes to `model.Accept` through `External`.
                    google.Click += async (_, _) => await External(async () => await model.Api.Post("auth/google",
                        new { id_token = await new GoogleDesktopSignIn(config, new HttpClient()).SignIn(Browse, authToken) }, authToken));
                    buttons.Children.Add(google);
                }
                var appleConfigured = false;
                // The Apple button appears only when `IsConfigured` reports true. IO, JSON and
                // `InvalidOperationException` errors hide the button instead of failing the
                // dialog.
                try { appleConfigured = AppleDesktopSignIn.IsConfigured(AppContext.BaseDirectory); }
                catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or InvalidOperationException) { }
                if (appleConfigured)
                {
                    var apple = Atlas.AppleSignIn(LocalText.T("login.continue_apple"));
                    apple.HorizontalAlignment = HorizontalAlignment.Stretch;
                    apple.Click += async (_, _) => await External(() => new AppleDesktopSignIn(model.Api).SignIn(Browse, authToken));
                    buttons.Children.Add(apple);
                }
            }
            // Cancel is present in every mode and only closes the dialog. Closing still runs the
            // Closed handler.
            buttons.Children.Add(Atlas.Action("common.cancel", () => dialog.Close(), false));

            // Children are added in a fixed order on every render. Fields hidden for the current
            // mode stay in the panel with `IsVisible` false.
            content.Children.Add(Atlas.Text(title, 24, weight: FontWeight.SemiBold));
            content.Children.Add(Atlas.Text(subtitle, 13, Atlas.Muted));
            content.Children.Add(email);
            content.Children.Add(password);
            content.Children.Add(repeated);
            content.Children.Add(code);
            content.Children.Add(agree);
            content.Children.Add(failureCard);
            content.Children.Add(buttons);
        }
        Render();
        await dialog.ShowDialog(this);
        // Empty the secret fields in the normal path.
        password.Text = "";
        repeated.Text = "";
        code.Text = "";
    }


    /// <summary>
    /// Resolves the plan period to buy from the billing catalog and `selectedPeriod`. A null result
    /// disables the buy button in `CheckoutPanel`.
    /// </summary>
    private string? ChosenPeriod => PremiumPlans.Selected(model.BillingCatalog, selectedPeriod);

    /// <summary>
    /// Returns a panel of plan buttons. `Build` clears and recreates all of them whenever a plan is
    /// picked, so the selected and enabled flags always come fresh from `PremiumPlans.Choices`.
    /// </summary>
    private StackPanel PlanPicker()
    {
        var list = new StackPanel { Spacing = 8 };

        void Build()
        {
            list.Children.Clear();
            var choices = PremiumPlans.Choices(model.BillingCatalog, ChosenPeriod, model.CheckoutBusy)
                .Select(choice => choice with { Title = LocalText.T(choice.Code) })
                .ToArray();
            var portrait = IsPortrait;
            // Portrait keeps the catalog order and landscape reverses it. The first entry of that
            // order gets the badge, and the last is passed as `saving`. For choices [A, B, C],
            // portrait badges A with C as `saving`, while landscape badges C with A as `saving`.
            var cheaper = portrait ? choices : System.Linq.Enumerable.Reverse(choices);
            var bestPerDay = cheaper.FirstOrDefault()?.Code;
            var saving = cheaper.LastOrDefault()?.Code;
            foreach (var choice in choices)
            {
                var pill = Atlas.Text(choice.Label, 15, weight: FontWeight.Bold);
                var caption = Atlas.Text(choice.Title, 14.5, weight: FontWeight.SemiBold);
                Button? planButton = null;
                Border? tag = null;
                if (choice.Code == bestPerDay)
                {
                    var badge = RecommendedTag();
                    // With a single choice, the badged entry and `saving` are the same code, so
                    // the badge's accessible name uses the "best" text instead of "recommended".
                    badge.SetValue(AutomationProperties.NameProperty, LocalText.T(bestPerDay == saving ? "plans.best_tag" : "plans.recommended_tag"));
                    // In portrait the badge sits centred above the price text, and the caption
                    // gets more top margin when the plan is selected (12 instead of 8).
                    if (portrait)
                    {
                        AutomationProperties.SetLabeledBy(pill, badge);
                        pill.HorizontalAlignment = HorizontalAlignment.Center;
                        var stack = new StackPanel { Spacing = 2 };
                        stack.Children.Add(badge);
                        stack.Children.Add(pill);
                        badge.HorizontalAlignment = HorizontalAlignment.Center;
                        caption.TextAlignment = TextAlignment.Center;
                        pill = new TextBlock { Text = "" };
                        caption.Margin = choice.IsSelected ? new Thickness(0, 12, 0, 0) : new Thickness(0, 8, 0, 0);
                        var captionButton = Atlas.PlanButton(new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            ColumnSpacing = 16,
                            Children = { WithSelectedCheck(stack, saving != null, saving, choice.IsSelected), caption, PlanSavingTag(saving, choice.Code) },
                        }, () =>
                        {
                            // A click stores the code and rebuilds the whole list, so every
                            // button's selected state is recalculated.
                            selectedPeriod = choice.Code;
                            Build();
                        }, enabled: choice.IsEnabled, selected: choice.IsSelected, height: PaywallLayout.PlanRowHeight, padding: PaywallLayout.PlanRowPadding);
                        captionButton.Padding = PaywallLayout.PlanRowPadding;
                        AutomationProperties.SetLabeledBy(captionButton, caption);
                        planButton = captionButton;
                    }
                    else
                    {
                        // In landscape the badge alone goes into the check wrapper beside the
                        // caption, and the price text is not placed in this row.
                        pill.Margin = caption.Margin = default;
                        caption.TextAlignment = TextAlignment.Left;
                        pill = new TextBlock { Text = "" };
                        var badgeButton = Atlas.PlanButton(new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            ColumnSpacing = 16,
                            Children = { WithSelectedCheck(badge, saving != null, saving, choice.IsSelected), caption, PlanSavingTag(saving, choice.Code) },
                        }, () =>
                        {
                            selectedPeriod = choice.Code;
                            Build();
                        }, enabled: choice.IsEnabled, selected: choice.IsSelected, height: PaywallLayout.PlanRowHeight, padding: PaywallLayout.PlanRowPadding);
                        badgeButton.Padding = PaywallLayout.PlanRowPadding;
                        planButton = badgeButton;
                    }
                }
                // Every choice that is not badged stacks the price text over the centred caption.
                if (planButton == null)
                {
                    pill.HorizontalAlignment = HorizontalAlignment.Center;
                    var stack = new StackPanel { Spacing = 2 };
                    stack.Children.Add(pill);
                    stack.Children.Add(caption);
                    caption.TextAlignment = TextAlignment.Center;
                    var stackButton = Atlas.PlanButton(new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 16,
                        Children = { WithSelectedCheck(stack, saving != null, saving, choice.IsSelected), PlanSavingTag(saving, choice.Code) },
                    }, () =>
                    {
                        selectedPeriod = choice.Code;
                        Build();
                    }, enabled: choice.IsEnabled, selected: choice.IsSelected, height: PaywallLayout.PlanRowHeight, padding: PaywallLayout.PlanRowPadding);
                    stackButton.Padding = PaywallLayout.PlanRowPadding;
                    stackButton.SetValue(Border.TagProperty, tag);
                    planButton = stackButton;
                }
                AutomationProperties.SetLabeledBy(planButton, pill);
                AutomationProperties.SetHelpText(planButton, LocalText.T(choice.Code));
                AutomationProperties.SetAutomationId(planButton, $"plan_{choice.Code.Replace('1', 'm').Replace('3', 'q').Replace("12", "y")}");
                list.Children.Add(planButton);
            }
        }
        Build();
        return list;
    }

    /// <summary>
    /// Returns either the waiting banner or the buy button. The failure text is suppressed while
    /// waiting. Otherwise it is `checkoutFailure`, then the localized `CheckoutNotice`, then
    /// nothing. When an error block is passed in, it receives that text, or an empty string.
    /// </summary>
    private Control CheckoutPanel(TextBlock? error = null)
    {
        var failure = model.CheckoutWaiting ? null : checkoutFailure ?? (model.CheckoutNotice is { } notice ? LocalText.T(notice) : null);
        if (error != null)
        {
            error.Text = failure ?? "";
        }
        if (model.CheckoutWaiting)
        {
            // The status is kept to one line with an ellipsis, and its full text is available in
            // the tooltip.
            var status = LocalText.T(WebCheckout.StatusKey(model.CheckoutStatus));
            var text = Atlas.Text(status, 12.5, Atlas.Mint, FontWeight.SemiBold);
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(text, status);
            AutomationProperties.SetAutomationId(text, "checkout_status");
            // The session ID can be selected so it can be copied. It is forced left-to-right so it
            // reads the same in right-to-left layouts.
            var session = new SelectableTextBlock
            {
                Text = model.CheckoutSessionId ?? "", FontSize = 11, Foreground = Atlas.Muted,
                TextWrapping = TextWrapping.NoWrap, FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            AutomationProperties.SetAutomationId(session, "checkout_session");
            var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { text, session } };
            var cancel = Atlas.Button(LocalText.T("common.cancel"), model.CancelCheckout, false);
            cancel.Padding = new Thickness(14, 8);
            cancel.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(cancel, "checkout_cancel");
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            grid.Children.Add(labels);
            Grid.SetColumn(cancel, 1);
            grid.Children.Add(cancel);
            // The banner has the same `CheckoutHeight` as the buy button, so switching between the
            // two does not change the layout height.
            var view = new Border
            {
                Height = CheckoutHeight, Padding = new Thickness(14, 0, 8, 0),
                CornerRadius = new CornerRadius(12),
                Background = Avalonia.Media.Brush.Parse("#142EE6D6"),
                BorderBrush = Avalonia.Media.Brush.Parse("#592EE6D6"), BorderThickness = new Thickness(1),
                Child = grid,
            };
            AutomationProperties.SetAutomationId(view, "checkout_waiting");
            return view;
        }
        // The label becomes "retry" after a checkout failure or when the notice is the
        // failed-purchase key. The empty callback is replaced in effect by the `Click` handler,
        // which starts `BeginCheckout`.
        var button = Atlas.Primary(LocalText.T(checkoutFailure != null || model.CheckoutNotice == "plans.purchase.failed" ? "common.retry" : "plans.button.get_premium"), () => { });
        button.Height = CheckoutHeight;
        ((TextBlock)button.Content!).FontSize = 14.5;
        button.IsEnabled = ChosenPeriod != null;
        AutomationProperties.SetAutomationId(button, "buy_premium");
        button.Click += (_, _) => BeginCheckout();
        return button;
    }

    /// <summary>
    /// Calls the paywall's refresh hook if one is set. When the subscription section is showing, it
    /// clears `lastSection` and renders immediately instead of queueing, so the checkout state
    /// shows at once.
    /// </summary>
    private void RepaintCheckout()
    {
        paywallRefresh?.Invoke();
        if (model.Section == "subscription")
        {
            lastSection = "";
            Render();
        }
    }
}
