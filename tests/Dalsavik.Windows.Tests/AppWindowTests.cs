/*
 * Opens the real MainWindow headlessly and checks that the region rows it draws all appear in the
 * catalog read from StubServer.Api(). The assembly attribute points Avalonia's headless runner at
 * BuildAvaloniaApp, so AvaloniaFact tests in this assembly start from that builder.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Dalsavik.Windows.App;
using Dalsavik.Windows.Core;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Dalsavik.Windows.Tests.AppWindowTests))]

namespace Dalsavik.Windows.Tests;

/// <summary>
/// The real window and its model, headless, against the control-plane stand-in.
/// </summary>
public class AppWindowTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).With(SupportJobTests.Picker);

    [AvaloniaFact]
    public async Task ConnectionPageListsTheStandInsRegions()
    {
        var catalog = await StubServer.Api().Get("regions/catalog", CancellationToken.None);
        // Expected ids join code and tier group, so code "de" with tier "Free" gives
        // "region_DE:free".
        var offered = JsonFields.Array(catalog!, "regions").Select(region =>
            "region_" + JsonFields.String(region!, "region_code")!.ToUpperInvariant() + ":" + JsonFields.String(region!, "tier_group")!.ToLowerInvariant()).ToHashSet();
        var model = new DesktopModel();
        var window = new MainWindow(model);
        window.Show();
        // Polls until at least one row id is in the catalog set; "region_auto" has no colon, so it
        // could never match and is dropped.
        var rows = await WindowDriver.Until(() => window.GetVisualDescendants().OfType<AtlasButton>().Select(AutomationProperties.GetAutomationId)
            .OfType<string>().Where(id => id.StartsWith("region_") && id != "region_auto").ToArray() is var ids && ids.Any(offered.Contains) ? ids : null);
        // Disposed before the asserts so that a failing assert cannot skip it.
        model.Dispose();
        Assert.NotEmpty(rows);
        Assert.All(rows, id => Assert.Contains(id, offered));
    }
}
