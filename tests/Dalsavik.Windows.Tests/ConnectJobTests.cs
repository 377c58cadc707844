/*
 * Each test builds a DesktopModel over StubServer.Api() and a UserVault(null), loads regions with
 * Refresh or Start, toggles a connect and reads the connection log back. Since keeps only
 * "connect" entries stamped at or after a time taken just before Toggle, so entries written while
 * loading are not counted. The last test runs two models on one vault: the first saves routes
 * while online, and the second must connect from them with no backend answering.
 */
using Avalonia.Headless.XUnit;
using Dalsavik.Windows.App;
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

/// <summary>
/// Connect and region choice through DesktopModel against the control-plane stand-in. Off Windows
/// the tunnel client refuses, so each connect ends there, after its route was planned and logged.
/// Headless, since a failure is shown in the app's own text.
/// </summary>
public class ConnectJobTests
{
    static IEnumerable<ConnectionLogStore.Entry> Since(DesktopModel model, DateTimeOffset start) =>
        model.ConnectionLog.Snapshot().Where(e => DateTimeOffset.Parse(e.At) >= start && e.Stage == "connect");

    [AvaloniaFact]
    public async Task ConnectPlansARouteForTheChosenRegionAndLogsTheAttempt()
    {
        using var model = new DesktopModel(StubServer.Api(), new UserVault(null));
        await model.Refresh();
        // model.Premium fills this argument further down, so false picks the first region open
        // without Premium.
        var region = model.Regions.First(r => r.CanSelect(false));
        model.Select(region);
        var start = DateTimeOffset.UtcNow;
        await model.Toggle();
        var attempt = Assert.Single(Since(model, start));
        // The logged node must be the one that NodeSelection.ForRegion plans for this region from
        // the model's node list.
        Assert.Equal(NodeSelection.ForRegion(region, model.Nodes).ToString(), attempt.Node);
        Assert.Equal((region.Country, region.Key, "fail"), (attempt.Country, attempt.Region, attempt.Outcome));
        Assert.Equal(ConnectionState.Disconnected, model.State);
        Assert.NotNull(model.Error);
    }

    [AvaloniaFact]
    public async Task AutomaticChoiceConnectsThroughAnAllowedRegionAndStaysAutomatic()
    {
        using var model = new DesktopModel(StubServer.Api(), new UserVault(null));
        await model.Refresh();
        model.Select(null);
        var start = DateTimeOffset.UtcNow;
        await model.Toggle();
        var attempt = Assert.Single(Since(model, start));
        // With no region chosen, the test expects the same node as choosing the first region open
        // without Premium.
        Assert.Equal(NodeSelection.ForRegion(model.Regions.First(r => r.CanSelect(false)), model.Nodes).ToString(), attempt.Node);
        Assert.Null(model.Selected);
    }

    [AvaloniaFact]
    public async Task RegionNotAllowedOnThePlanIsRefusedForTheSubscriptionPage()
    {
        using var model = new DesktopModel(StubServer.Api(), new UserVault(null));
        await model.Refresh();
        // Picking a region the plan does not allow must leave nothing selected and move to the
        // subscription section.
        model.Select(model.Regions.First(r => !r.CanSelect(model.Premium)));
        Assert.Null(model.Selected);
        Assert.Equal("subscription", model.Section);
    }

    [AvaloniaFact]
    public async Task UnansweringBackendFallsBackToASavedOfflineRoute()
    {
        var vault = new UserVault(null);
        using (var online = new DesktopModel(StubServer.Api(), vault))
        {
            await online.Start();
            await online.RefreshEndpoints();
        }
        var saved = vault.ReadRoutes().Select(r => JsonFields.String(r.Config, "ingress_id")).ToHashSet();
        Assert.NotEmpty(saved);
        // With only the dead endpoint nothing can answer, so every logged attempt must use an
        // ingress id that the first model saved.
        using var model = new DesktopModel(new ControlPlane(null, [StubServer.DeadEndpoint()]), vault);
        await model.Start();
        var start = DateTimeOffset.UtcNow;
        await model.Toggle();
        var attempts = Since(model, start).ToList();
        Assert.NotEmpty(attempts);
        Assert.All(attempts, a => Assert.Contains(a.Ingress, saved));
    }
}
