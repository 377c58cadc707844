/*
 * Builds two overlay dialogs on the main window: a privacy dialog that stores the
 * diagnostics-sharing choice, and a sign-in dialog whose form is rebuilt in place as the user
 * moves between sign-in, registration, code entry and password reset. All dialog state lives in
 * local variables captured by closures. Form fields, or the result of a browser-based Google or
 * Apple sign-in, go to the model. When a session comes back, the response is accepted, the dialog
 * closes and the window navigates to the connection section. Closing the sign-in dialog cancels
 * its pending requests and, if a guest became signed in, runs the completion callback.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Saving runs two handlers: the action given to Atlas.Action closes the dialog and, when
    /// firstLaunch is set, records the current disclosure version; the Click handler copies the
    /// switch state into the model.
    /// </summary>
    private void ShowPrivacy(bool firstLaunch)
    {
        // Declared before it is assigned so the save closure can refer to it; the null-conditional
        // call covers a click that comes before the assignment.
        OverlayDialog? dialog = null;
        // The switch starts from the stored preference and reaches the model only on save, so
        // closing without saving keeps the old choice.
        AtlasSwitch diagnostics = new() { IsChecked = model.ShareDiagnostics };
        AtlasButton save = Atlas.Action("privacy.save", () => {
            if (firstLaunch) {
                model.DataDisclosureVersion = VpnDataConsentPolicy.CurrentDisclosureVersion;
                model.SavePreferences();
            }
            dialog?.Close();
        });
        save.Click += (_, _) => {
            model.ShareDiagnostics = diagnostics.IsChecked == true;
            model.SavePreferences();
            // When the settings section is current, lastSection is emptied before the Render that
            // is posted on close runs.
            if (model.Section == "settings") {
                lastSection = "";
            }
        };
        var content = new StackPanel { Spacing = 14, Children = {
            Atlas.Text(LocalText.T("privacy.body"), 14, Atlas.SoftText),
            Atlas.Row("", LocalText.T("privacy.share"), "", diagnostics, null),
            Row("doc", LocalText.T("privacy.open_privacy"), LocalText.T("privacy.view"), "external", () => Open(PrivacyUrl)),
            Row("doc", LocalText.T("privacy.open_terms"), LocalText.T("privacy.view"), "external", () => Open(TermsUrl)),
            save
        } };
        dialog = new OverlayDialog(this, LocalText.T("privacy.title"), content, false);
        // Render is posted after every close, whether or not the user saved.
        dialog.Closed += (_, _) => Dispatcher.UIThread.Post(Render);
    }

    /// <summary>
    /// A non-empty message opens the register form with the email and password fields empty; with
    /// awaitingCode it is also used as the preauth id, and the password field is hidden for that code.
    /// </summary>
    private void ShowLogin(bool awaitingCode, string message = "")
    {
        OverlayDialog? dialog = null;
        // One token source serves every request from this dialog; it is cancelled once on close
        // and never replaced.
        var authCancellation = new CancellationTokenSource();
        // Captured at open, so the completion callback fires only when a guest turns into a
        // signed-in user.
        bool wasGuest = model.User == null;
        Action? signedIn = AuthenticationCompleted;
        var failure = Atlas.Text(message, 13, Atlas.Muted); failure.Foreground = Atlas.Danger;
        var failureCard = new Border { IsVisible = message.Length > 0, Background = Atlas.FailureSurface, BorderBrush = AlphaColor(Atlas.Danger, 0.27), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 8), Child = failure };
        // The card follows the text: it is hidden whenever the message is empty or whitespace.
        failure.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) { failureCard.IsVisible = !string.IsNullOrWhiteSpace(failure.Text); } };
        // A non-empty message opens the register form, so the stored sign-in email is not
        // prefilled there.
        var email = new TextBox { Text = message == "" ? model.SignInEmail : "", Watermark = LocalText.T("login.email"), AcceptsReturn = false };
        var password = new TextBox { Watermark = LocalText.T("login.password"), PasswordChar = '•', IsVisible = message.Length == 0, AcceptsReturn = false };
        var repeated = new TextBox { Watermark = LocalText.T("login.password_repeat"), PasswordChar = '•', AcceptsReturn = false };
        var code = new TextBox { Watermark = LocalText.T("login.code"), AcceptsReturn = false };
        var agree = new CheckBox { Content = LocalText.T("login.agree") };
        // For example, ShowLogin(true, id) gives mode "register" and preauth id, so Rebuild shows
        // a disabled email field, the hidden password field, the repeat and code fields, no
        // agreement box, and a confirm button with a resend link.
        string? preauth = awaitingCode ? message : null;
        bool sentReset = false;
        string mode = message.Length == 0 ? "login" : "register";
        bool authBusy = false;
        StackPanel? content = null;
        Button? cancel = null;
        // Any edit clears the message, which hides the card through the handler above.
        email.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) { failure.Text = ""; } };
        password.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) { failure.Text = ""; } };
        repeated.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) { failure.Text = ""; } };
        code.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) { failure.Text = ""; } };
        // While busy, every child except the current cancel button is disabled. On release, all
        // are re-enabled, then email is disabled again under the same rule that Rebuild applies.
        void SetAuthBusy(bool value)
        {
            authBusy = value;
            foreach (var child in content!.Children)
            {
                child.IsEnabled = !value || child == cancel;
            }
            if (!value)
            {
                email.IsEnabled = preauth == null && !sentReset;
            }
        }
        // The authBusy guard drops a second submit while one is running.
        async Task Submit()
        {
            if (authBusy) {
                return;
            }
            SetAuthBusy(true);
            failure.Text = "";
            try
            {
                // The same call serves every step; mode, preauth and the visible fields decide
                // what the model sends.
                var accepted = await model.AuthenticateAsync(mode, email.Text ?? "", password.Text ?? "", repeated.Text ?? "", code.Text ?? "", agree.IsChecked == true, preauth, authCancellation.Token);
                // Without a session the flow advances instead of finishing. The returned preauth
                // id moves a registration to the code step, and a reset that returns no session
                // sets sentReset so the next form asks for the new password, its repeat and the
                // code.
                if (accepted.Session)
                {
                    // If the dialog closed during the request, the session is not accepted and the
                    // catch below clears the message.
                    authCancellation.Token.ThrowIfCancellationRequested();
                    await model.Accept(accepted.Json!, authCancellation.Token);
                    dialog!.Close(); Navigate("connection");
                }
                else { preauth = accepted.PreauthId; sentReset = mode == "reset"; Rebuild(); }
            }
            catch (OperationCanceledException) { failure.Text = ""; }
            catch (Exception exception) { failure.Text = LocalText.Error(exception); }
            finally { if (!authCancellation.IsCancellationRequested) { SetAuthBusy(false); } }
        }
        async Task SubmitApple()
        {
            if (authBusy) { return; }
            SetAuthBusy(true); failure.Text = "";
            try
            {
                // The sign-in page opens in the default browser through the shell.
                var response = await new AppleDesktopSignIn(model.Api).SignIn(uri => { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); return Task.CompletedTask; }, authCancellation.Token);
                authCancellation.Token.ThrowIfCancellationRequested();
                await model.Accept(response, authCancellation.Token);
                dialog!.Close(); Navigate("connection");
            }
            catch (OperationCanceledException) { failure.Text = ""; }
            catch (Exception exception) { failure.Text = LocalText.Error(exception); }
            finally { if (!authCancellation.IsCancellationRequested) { SetAuthBusy(false); } }
        }
        // The resend link is added only when preauth is set, so preauth is non-null here.
        void ResendCode() => Run(() => model.Api.Post("auth/verify/resend", new AuthVerifyBody(preauth!), authCancellation.Token));
        void ForgotPassword()
        {
            if (authBusy) { return; }
            // The typed email is kept, so the first reset step only needs the submit click.
            mode = "reset";
            preauth = null;
            Rebuild();
        }
        void SwitchMode()
        {
            if (authBusy) { return; }
            // Only "login" maps to "register"; both register and reset return to login.
            mode = mode == "login" ? "register" : "login";
            preauth = null;
            sentReset = false;
            password.Text = "";
            repeated.Text = "";
            code.Text = "";
            failure.Text = "";
            Rebuild();
        }
        // Clears and refills the panel on every step. The text boxes are reused, so typed text
        // survives, while submit, the sign-in providers and cancel are recreated, which keeps the
        // cancel reference that SetAuthBusy compares current.
        void Rebuild()
        {
            content!.Children.Clear();
            content.Children.Add(Atlas.Text(LocalText.T(preauth != null ? "login.subtitle.signup_code" : mode == "register" ? "login.subtitle.signup_form" : mode == "reset" ? "login.subtitle.forgot_email" : "login.subtitle.signin"), 13, Atlas.Muted));
            content.Children.Add(email);
            email.IsEnabled = preauth == null && !sentReset;
            // A reset asks only for the email until the code has been sent. The password hidden
            // while an opening code is awaited shows once the form leaves that step.
            password.IsVisible |= preauth == null;
            if (mode != "reset" || sentReset) {
                content.Children.Add(password);
            }
            if (mode == "register" || sentReset) {
                content.Children.Add(repeated);
            }
            if (preauth != null || sentReset) {
                content.Children.Add(code);
            }
            if (mode == "register" && preauth == null) {
                content.Children.Add(agree); content.Children.Add(Legal(false));
            }
            content.Children.Add(failureCard);
            // The action callback is empty; the Click handler below performs the submit.
            var submit = Atlas.Action(preauth != null ? "login.primary.signup_confirm" : mode == "reset" ? (sentReset ? "login.primary.forgot_reset" : "login.primary.forgot_get_code") : mode == "register" ? "login.primary.signup_get_code" : "login.primary.signin", () => { }, true); submit.HorizontalAlignment = HorizontalAlignment.Stretch; submit.MinHeight = 44;
            submit.Click += async (_, _) => await Submit();
            content.Children.Add(submit);
            if (mode == "login" && preauth == null) {
                GoogleDesktopClient? googleConfig = null;
                // A missing or unreadable Google client file leaves googleConfig null, and the
                // Google button is then not added.
                try { googleConfig = GoogleDesktopClient.Read(AppContext.BaseDirectory); }
                catch (Exception exception) when (exception is IOException or JsonException) { }
                var google = Atlas.GoogleSignIn(LocalText.T("login.continue_google")); google.HorizontalAlignment = HorizontalAlignment.Stretch;
                google.IsEnabled = googleConfig != null;
                google.Click += async (_, _) => {
                    if (authBusy) { return; }
                    SetAuthBusy(true); failure.Text = "";
                    try
                    {
                        // The id token from the browser flow is posted as id_token, and the server
                        // response is accepted like a password sign-in.
                        var response = await model.Api.Post("auth/google", new { id_token = await new GoogleDesktopSignIn(googleConfig!, new HttpClient()).SignIn(uri =>
                        {
                            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                            return Task.CompletedTask;
                        }, authCancellation.Token) }, authCancellation.Token);
                        authCancellation.Token.ThrowIfCancellationRequested();
                        await model.Accept(response, authCancellation.Token);
                        dialog!.Close();
                        Navigate("connection");
                    }
                    catch (OperationCanceledException) { failure.Text = ""; }
                    catch (Exception exception) { failure.Text = LocalText.Error(exception); }
                    finally { if (!authCancellation.IsCancellationRequested) { SetAuthBusy(false); } }
                };
                if (googleConfig != null) {
                    content.Children.Add(google);
                }
                bool appleConfigured = false;
                // Read or parse errors count as Apple sign-in not being configured.
                try { appleConfigured = AppleDesktopSignIn.IsConfigured(AppContext.BaseDirectory); }
                catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException) { }
                if (appleConfigured) {
                    var apple = Atlas.AppleSignIn(LocalText.T("login.continue_apple"));
                    apple.HorizontalAlignment = HorizontalAlignment.Stretch;
                    apple.Click += async (_, _) => await SubmitApple();
                    content.Children.Add(apple);
                }
            }
            if (preauth != null) {
                content.Children.Add(QuietAction("login.resend_code", ResendCode, null));
            }
            if (mode == "login") {
                content.Children.Add(QuietAction("login.forgot_password", ForgotPassword, null));
            }
            // Shows "no account" in login mode and "have account" in register and reset modes,
            // both of which switch modes through SwitchMode.
            content.Children.Add(QuietAction(mode == "login" ? "login.no_account" : "login.have_account", SwitchMode, Atlas.Mint));
            // Closing through cancel also cancels any running request through the Closed handler.
            cancel = Atlas.Quiet(LocalText.T("common.cancel"), () => dialog!.Close()); cancel.MinHeight = 38;
            content.Children.Add(cancel);
        }
        // The panel must exist before Rebuild, because Rebuild and SetAuthBusy dereference it.
        content = new StackPanel { Spacing = 12 }; Rebuild();
        dialog = new OverlayDialog(this, LocalText.T("login.title"), ScrollHost(content), true) { MinWidth = 440, MaxWidth = WindowMaximumWidth, Padding = new Thickness(16, 24) };
        dialog.Closed += (_, _) => {
            authCancellation.Cancel();
            // The callback is skipped while the window's closing flag is set.
            if (wasGuest && model.User != null && !closing) {
                signedIn?.Invoke();
            }
        };
    }
}
