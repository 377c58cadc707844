/*
 * Drives MainWindow and its DesktopModel on Avalonia's headless platform through the WindowDriver
 * helpers to check the inbox, the data disclosure, a kept setting, signed update offers, a
 * checkout link and the German texts. Tests that build a second model to act as a restart run
 * inside WithPreferences. WithPreferences saves preferences with the disclosure unseen and
 * reconnect on, and puts the user's file back afterwards. Tests that replace static hooks such as
 * AppUpdate.TrustedKeys, DesktopModel.UpdateFeed or LocalText.Language restore them in finally
 * blocks. LanguageJobTests sits in its own collection with parallelization disabled.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dalsavik.Windows.App;
using Dalsavik.Windows.Core;
using Xunit;
using static Dalsavik.Windows.Tests.WindowDriver;

namespace Dalsavik.Windows.Tests;

/// <summary>
/// The inbox, settings, data disclosure, app updates and links, through the window and its model
/// against the control-plane stand-in.
/// </summary>
public class NoticesSettingsJobTests
{
    /// <summary>Runs on preferences of its own and puts the user's file back after.</summary>
    internal static async Task WithPreferences(Func<Task> test)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "preferences.json");
        // Keeps the user's own file in memory. Null means there was none, so the finally deletes
        // whatever the test wrote instead of restoring it.
        var kept = File.Exists(file) ? File.ReadAllBytes(file) : null;
        (Preferences.Read() with { DataDisclosureVersion = 0, AutoReconnect = true }).Save();
        // The finally runs even when the test throws, so a failing test still leaves the original
        // preferences, or no file, behind.
        try { await test(); }
        finally { if (kept is null) File.Delete(file); else File.WriteAllBytes(file, kept); }
    }

    [AvaloniaFact]
    public async Task InboxListsTheStandInsNotificationsAndMarksOneThenAllRead()
    {
        // Unlike the disclosure test, the tests that set DataDisclosureVersion to 2 never click
        // the disclosure's continue button.
        using var model = await StubServer.SignIn(new DesktopModel { DataDisclosureVersion = 2 });
        var window = new MainWindow(model);
        window.Show();
        // Waits until the model has loaded the two notifications that the new account has.
        await Until(() => model.Inbox.Count == 2);
        // A fresh account is offered a discount first.
        await Click(window, LocalText.T("save_offer.later"));
        await Click(window, "nav_notifications");
        // Counts read notifications as the server holds them: it fetches notifications with the
        // model's token and counts the items whose read_at is set, so the check does not rest on
        // the window alone.
        async Task<int> Read() => JsonFields.Array((await model.Api.GetAuthenticated("notifications", model.Api.Token!, default))!, "items")
            .Count(n => n!["read_at"] is not null);
        // Opening one notification must mark it read on the server, which the count of 1 then
        // confirms.
        await Click(window, "Your account is ready");
        await Until(async () => await Read() == 1);
        await Click(window, LocalText.T("common.ok"));
        // Marking all read brings the server's count to 2, after which the read-all button has to
        // leave the page.
        await Click(window, LocalText.T("notifications.read_all"));
        await Until(async () => await Read() == 2);
        await Until(() => ButtonOf(window, LocalText.T("notifications.read_all")) is null);
        // A notification that arrives while the page is open joins its list.
        await model.Api.Post("promos/redeem", new { code = "welcome7" });
        await model.RefreshInbox();
        await Find(window, LocalText.T("notifications.read_all"));
    }

    [AvaloniaFact]
    public Task DisclosureShowsOnFirstStartOnlyAndTheChoiceIsKept() => WithPreferences(async () =>
    {
        // The inner using block ends the first model before a second DesktopModel is built from
        // the saved preferences, which acts as the restart.
        using (var model = new DesktopModel())
        {
            var window = new MainWindow(model);
            window.Show();
            await Click(window, LocalText.T("privacy.vpn_data.continue"));
        }
        using var restarted = new DesktopModel();
        // Clicking continue on the disclosure is what turned StatisticsAllowed on, and the value
        // carries into the new model.
        Assert.True(restarted.StatisticsAllowed);
        var again = new MainWindow(restarted);
        again.Show();
        // Half a second and a run of queued UI jobs give a disclosure that was going to appear
        // time to reach the tree before the check for its button.
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        Assert.Null(ButtonOf(again, LocalText.T("privacy.vpn_data.continue")));
    });

    [AvaloniaFact]
    public Task SettingIsKeptAcrossARestart() => WithPreferences(async () =>
    {
        using (var model = new DesktopModel { DataDisclosureVersion = 2 })
        {
            var window = new MainWindow(model);
            window.Show();
            await Click(window, "nav_settings");
            // Finds the reconnect switch by its automation name in the current language. Until
            // retries the lookup until the switch is there.
            AtlasSwitch? Reconnect() => window.GetVisualDescendants().OfType<AtlasSwitch>().FirstOrDefault(s => AutomationProperties.GetName(s) == LocalText.T("mac.reconnect"));
            (await Until(Reconnect)).IsChecked = false;
        }
        // The test calls no save: flipping the switch alone has to write AutoReconnect where the
        // restarted model reads it.
        using var restarted = new DesktopModel();
        Assert.False(restarted.AutoReconnect);
    });

    [AvaloniaFact]
    public async Task SignedFeedThatArrivesAfterStartIsOfferedOnlyWhenNewer()
    {
        // A fresh P-256 key becomes the only trusted update key, so feeds signed below verify
        // during this test.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Keeps the static trust keys and feed hook so that the finally can restore them for other
        // tests.
        var (keys, feed) = (AppUpdate.TrustedKeys, DesktopModel.UpdateFeed);
        AppUpdate.TrustedKeys = [Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())];
        // Builds a feed for the given version with CoreChecksTests.Feed and adds a signature over
        // it made with the test key.
        JsonNode? Signed(string version)
        {
            var latest = CoreChecksTests.Feed(version);
            latest["signature"] = CoreChecksTests.Sign(key, latest);
            return latest;
        }
        try
        {
            using var model = new DesktopModel { DataDisclosureVersion = 2 };
            var window = new MainWindow(model);
            window.Show();
            // The feed arrives after the start and the window's offer that follows it.
            await Until(() => model.Regions.Count > 0);
            await Task.Delay(500);
            Dispatcher.UIThread.RunJobs();
            // A feed whose version equals AppVersion must not be offered, so Update stays null.
            DesktopModel.UpdateFeed = _ => Task.FromResult(Signed(DesktopModel.AppVersion));
            await model.CheckForUpdate();
            Assert.Null(model.Update);
            // 99.0.0 is newer, so Update takes that version and the window shows its update_now
            // button.
            DesktopModel.UpdateFeed = _ => Task.FromResult(Signed("99.0.0"));
            await model.CheckForUpdate();
            Assert.Equal("99.0.0", model.Update?.Version);
            await Find(window, "update_now");
        }
        finally { (AppUpdate.TrustedKeys, DesktopModel.UpdateFeed) = (keys, feed); }
    }

    [AvaloniaFact]
    public async Task CheckoutLinkOfASecondStartReachesTheModel()
    {
        using var model = await StubServer.SignIn(new DesktopModel { DataDisclosureVersion = 2 });
        var window = new MainWindow(model);
        window.Show();
        // Listens for handed-off links in the background and posts each one to the UI thread,
        // where OpenedByLink gives it to the window.
        _ = Task.Run(() => LinkHandoff.Listen(link => Dispatcher.UIThread.Post(() => window.OpenedByLink(link))));
        await model.StartCheckout("1m");
        model.WatchCheckout();
        // The session is paid on the server before the link is sent, so the wakened watcher finds
        // it paid.
        await StubServer.Api().Post($"stub/checkout/{model.CheckoutSessionId}/paid", new { });
        // Send returns true when the listener took the link, as a second start of the app would
        // pass its argument on.
        Assert.True(LinkHandoff.Send(["dalsavik://checkout?session=" + model.CheckoutSessionId]));
        // Without the link the watcher would look again only after its 5 s poll.
        await Until(() => model.PurchaseArrived, 30);
        Assert.True(model.PurchaseArrived);
    }
}

/// <summary>Changes the app's language, so it runs apart from the tests that read texts in English.</summary>
[CollectionDefinition(nameof(LanguageJobTests), DisableParallelization = true)]
[Collection(nameof(LanguageJobTests))]
public class LanguageJobTests
{
    [AvaloniaFact]
    public Task ChoosingDeutschShowsGermanTextsOnEveryPage() => NoticesSettingsJobTests.WithPreferences(async () =>
    {
        // Takes every key from the English locale asset, so both tables below cover the same keys
        // in the same order.
        var keys = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(AssetLoader.Open(new Uri("avares://Dalsavik.Windows/Assets/Locales/en.json")))!.Keys;
        // Table switches LocalText.Language and translates each key. The switch is global, which
        // is why the finally resets it.
        string[] Table(string code) { LocalText.Language = code; return keys.Select(LocalText.T).ToArray(); }
        var (english, german) = (Table("en"), Table("de"));
        // englishOnly keeps only the English texts that differ from their German entry, so a text
        // that is the same in both languages cannot fail the check.
        var englishOnly = english.Where((text, i) => text != german[i]).ToHashSet();
        using var model = new DesktopModel { DataDisclosureVersion = 2 };
        var window = new MainWindow(model);
        window.Show();
        try
        {
            await Click(window, "nav_settings");
            // Picks German in the settings language combo box by the Code of its Choice item.
            var picker = await Until(() => window.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "settings_language"));
            picker.SelectedItem = picker.Items.OfType<LocalText.Choice>().Single(c => c.Code == "de");
            // Each page gets 300 ms and a run of UI jobs before its TextBlocks are read.
            foreach (var page in new[] { "connection", "subscription", "promo", "notifications", "support", "settings", "account" })
            {
                await Click(window, "nav_" + page);
                await Task.Delay(300);
                Dispatcher.UIThread.RunJobs();
                var shown = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
                // Every page must show at least one German text that English lacks and no text
                // that only English has.
                Assert.Contains(shown, german.Except(english).Contains);
                Assert.DoesNotContain(shown, englishOnly.Contains);
            }
        }
        finally { LocalText.Language = "system"; }
    });
}
