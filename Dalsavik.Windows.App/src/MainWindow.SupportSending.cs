/*
 * Handles sending support messages with an optional attached image, downloading and installing app
 * updates, starting checkout, first-open startup and the data-disclosure dialog. Attaching an
 * image and sending a message share the pendingImage field: attaching reads the picked file into
 * it and redraws the preview strip, and sending passes the text and that image to a
 * caller-supplied delegate and clears both once it succeeds. Sending and downloading each guard
 * against repeated clicks with a StrongBox<bool> busy flag that the caller keeps. The Opened
 * handler runs startup on the first open only and offers an update on every open.
 */
using Dalsavik.Windows.Core;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net;
using System.IO.Pipes;
using Microsoft.Win32;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Generators;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Automation;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    private async Task CloseSupportTicket(long closeId)
    {
        // Posts an empty JSON object as the body, then reloads the same ticket through OpenTicket.
        await model.Api.Post($"support/tickets/{closeId}/close", new { });
        await OpenTicket(closeId);
    }

    /// <summary>
    /// A null Text is stored as an empty string, so chatDraft is never set to null here.
    /// </summary>
    private void SaveSupportDraft(TextBox body) => chatDraft = body.Text ?? "";

    private async Task SendSupport(TextBox body, StackPanel preview, Func<string, byte[]?, Task> send, StrongBox<bool> sending, AtlasButton sendButton, bool wide)
    {
        // A second click while a send is still awaiting returns at once, because the flag lives in
        // a box shared with the caller.
        if (sending.Value) return;
        sending.Value = true;
        sendButton.IsEnabled = false;
        // The original content is kept so the finally block can restore it whether the send
        // succeeds or throws.
        var label = sendButton.Content;
        sendButton.Content = Atlas.Text(LocalText.T("support.new_ticket.sending"), 13, Atlas.Base, FontWeight.SemiBold);
        try
        {
            var submitted = body.Text ?? "";
            // In the narrow layout the saved draft is cleared before awaiting, but if send throws,
            // the box text and pendingImage are left as they were so the user can retry.
            if (!wide) chatDraft = "";
            await send(submitted, pendingImage);
            body.Text = "";
            pendingImage = null;
            RefreshSupportPreview(preview);
        }
        finally
        {
            // Runs on failure too; the exception still reaches the caller after the button is
            // restored.
            sending.Value = false;
            sendButton.IsEnabled = true;
            sendButton.Content = label;
        }
    }

    private async Task AttachSupportImage(StackPanel preview)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = LocalText.T("support.attach.image"),
            FileTypeFilter = [new FilePickerFileType(LocalText.T("support.attach.image")) { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"], MimeTypes = ["image/png", "image/jpeg", "image/webp"] }]
        });
        // A cancelled picker returns an empty list, and nothing changes.
        if (files.Count == 0) return;
        await using var stream = await files[0].OpenReadAsync();
        var data = new MemoryStream();
        try
        {
            var buffer = new byte[65536];
            int count;
            // Reads in 65,536-byte chunks and checks the limit before each write, so a file one
            // byte over MaxImageBytes throws on the chunk that crosses it without holding more
            // than the limit.
            while ((count = await stream.ReadAsync(buffer)) > 0)
            {
                if (data.Length + count > SupportChat.MaxImageBytes) throw new InvalidDataException("support_image_too_large");
                data.Write(buffer, 0, count);
            }
            var bytes = data.ToArray();
            // Assignment follows the check, so if RequireImage throws, any earlier pendingImage is
            // kept.
            SupportChat.RequireImage(bytes);
            pendingImage = bytes;
            RefreshSupportPreview(preview);
        }
        finally { data.Dispose(); }
    }

    private void RefreshSupportPreview(StackPanel preview)
    {
        // The strip is rebuilt from scratch each time and hidden when there is no image.
        preview.Children.Clear();
        preview.IsVisible = pendingImage != null;
        if (pendingImage == null) return;
        using var stream = new MemoryStream(pendingImage);
        // Decodes straight to a 64-pixel-high thumbnail; the stream over pendingImage is disposed
        // when the method returns.
        preview.Children.Add(new Border { CornerRadius = new(8), ClipToBounds = true, Child = new Image { Source = Bitmap.DecodeToHeight(stream, 64, BitmapInterpolationMode.HighQuality), Height = 64, Stretch = Stretch.Uniform } });
        // The remove button clears the image and calls this method again on the same panel, which
        // hides it.
        preview.Children.Add(Atlas.IconButton("close", LocalText.T("support.attach.remove"), () => { pendingImage = null; RefreshSupportPreview(preview); }, 30));
    }

    private async Task DownloadUpdate(AppUpdate latest, AtlasButton go, AtlasButton later, OverlayDialog? dialog, TextBlock status, ProgressBar bar, StrongBox<bool> busy)
    {
        if (busy.Value) return;
        busy.Value = true;
        go.IsEnabled = false;
        later.IsEnabled = false;
        try
        {
            // Progress is marshalled onto the UI thread with Post; p is a fraction, so 0.375 shows
            // "37 %" because the cast truncates.
            var installer = await AppUpdates.Download(latest, p => Dispatcher.UIThread.Post(() =>
            {
                bar.Value = p;
                status.Text = LocalText.F("app_update.downloading", ((int)(p * 100)) + " %");
            }));
            status.Text = LocalText.T("app_update.installing");
            AppUpdates.InstallAndExit(installer);
            return;
        }
        catch
        {
            // Any failure closes the progress dialog and shows an error dialog whose action opens
            // the update through AppUpdates.Open; the go and later buttons stay disabled.
            dialog?.Close();
            await Dialog(LocalText.T("app_update.title"), LocalText.T("common.error"), () => _ = AppUpdates.Open(latest));
        }
        finally { busy.Value = false; }
    }

    private async void BeginCheckout()
    {
        // Each new attempt clears the previous failure message.
        if (checkoutBusy) return;
        checkoutFailure = null;
        try
        {
            await Checkout();
        }
        catch (OperationCanceledException) { }
        catch (ApiFailure error) when (error.Status == HttpStatusCode.Unauthorized) { if (model.User != null) model.Fail(error, false); paywallAutomatic = false; paywall?.Close(); }
        catch (Exception error) { checkoutFailure = error is ApiFailure ? LocalText.T("plans.purchase.failed") : LocalText.Error(error); }
        // Reached after success, cancellation and every caught error, so the checkout view always
        // reflects the outcome.
        RepaintCheckout();
    }

    private void CloseAndConnect(OverlayDialog? dialog)
    {
        dialog?.Close();
        // Toggles only from Disconnected, so a connecting or connected session is not switched
        // off.
        if (model.State == ConnectionState.Disconnected) Run(model.Toggle);
    }

    private void ObserveOpened()
    {
        // Captured by the handler, so the first Opened runs startup and later ones only offer an
        // update.
        bool started = false;
        Opened += async (_, _) =>
        {
            if (started) { OfferUpdate(); return; }
            started = true;
            StartBackgroundPresence();
            // Start begins without awaiting so the first-launch screen appears while it runs; the
            // update offer and paywall check wait for it.
            var starting = model.Start();
            PresentFirstLaunch();
            await starting;
            OfferUpdate();
            EvaluateAutomaticPaywall();
        };
    }

    private async void ShowDataDisclosure(bool firstLaunch)
    {
        var content = new StackPanel { Spacing = 14, Margin = new Thickness(0, 0, 14, 0) };
        content.Children.Add(Atlas.Text(LocalText.T("privacy.vpn_data.intro"), 13, null, null));
        // Each key forms a title and body key pair, for example "privacy.vpn_data.required_title"
        // and "privacy.vpn_data.required_body".
        foreach (var section in new[] { "required", "collect", "not_collect", "use" })
        {
            content.Children.Add(Atlas.Text(LocalText.T("privacy.vpn_data." + section + "_title"), 16, null, FontWeight.SemiBold));
            content.Children.Add(Atlas.Text(LocalText.T("privacy.vpn_data." + section + "_body"), 13, null, null));
        }
        var diagnostics = new AtlasSwitch { IsChecked = model.ShareDiagnostics };
        AutomationProperties.SetName(diagnostics, LocalText.T("privacy.vpn_data.diagnostics_title"));
        diagnostics.IsCheckedChanged += (_, _) =>
        {
            // The switch saves preferences on every change, independent of the confirm button.
            model.ShareDiagnostics = diagnostics.IsChecked.GetValueOrDefault();
            model.SavePreferences();
            if (model.Section == "settings") lastSection = "";
        };
        var diagnosticsRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
        var diagnosticsText = new StackPanel { Spacing = 4 };
        diagnosticsText.Children.Add(Atlas.Text(LocalText.T("privacy.vpn_data.diagnostics_title"), 14, null, FontWeight.Medium));
        diagnosticsText.Children.Add(Atlas.Text(LocalText.T("privacy.vpn_data.diagnostics_body"), 12, Atlas.Muted, null));
        diagnosticsRow.Children.Add(diagnosticsText);
        Grid.SetColumn(diagnostics, 1);
        diagnosticsRow.Children.Add(diagnostics);
        content.Children.Add(Atlas.Glass(diagnosticsRow, 12, new Thickness(14)));
        content.Children.Add(Atlas.Text(LocalText.T("privacy.connection_log_body"), 12, Atlas.Muted, null));
        content.Children.Add(Legal(false));
        // Declared before the confirm action so that action can close the dialog once Modal
        // assigns it.
        OverlayDialog? dialog = null;
        var confirm = Atlas.Primary(LocalText.T(firstLaunch ? "privacy.vpn_data.continue" : "common.ok"), () =>
        {
            if (firstLaunch)
            {
                // Only the first-launch dialog records the current disclosure version; opened from
                // settings, confirm just closes it.
                model.DataDisclosureVersion = VpnDataConsentPolicy.CurrentDisclosureVersion;
                model.SavePreferences();
            }
            dialog?.Close();
        });
        var scroller = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        dialog = Modal(LocalText.T(firstLaunch ? "privacy.vpn_data.title" : "privacy.vpn_data.settings_title"), scroller, 640, 640, "lock", null, confirm, null, true, 28, !firstLaunch);
        // Scrolls to the top once at Loaded priority and again 300 ms later.
        Dispatcher.UIThread.Post(scroller.ScrollToHome, DispatcherPriority.Loaded);
        DispatcherTimer.RunOnce(scroller.ScrollToHome, TimeSpan.FromMilliseconds(300));
        if (firstLaunch) AutomationProperties.SetAutomationId(dialog, "data_disclosure");
        // Posts a full Render after the dialog closes.
        dialog.Closed += (_, _) => Dispatcher.UIThread.Post(Render);
        await dialog.ShowDialog(this);
    }
}
