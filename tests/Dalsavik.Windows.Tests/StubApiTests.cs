/*
 * Walks the free-tier path with a new device identity. It picks an unlocked free region, checks
 * that nodes exist, passes the quota check, fetches the config and builds a runtime plan. It then
 * shows that the same device with another secret is refused with 403.
 */
using System.Net;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

/// <summary>The calls each job rests on, through the Core's ControlPlane against the control-plane stand-in.</summary>
public class StubApiTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task RegionQuotaAndConfigGiveARuntimePlanForTheDevice()
    {
        using var api = StubServer.Api();
        var device = DeviceIdentity.Create();
        var region = JsonFields.Array((await api.Get("regions/catalog", None))!, "regions").OfType<JsonObject>()
            .First(x => JsonFields.String(x, "tier_group") == "free" && !JsonFields.Bool(x, "locked"));
        Assert.NotEmpty(JsonFields.Array((await api.Get("nodes/list?active=1", None))!, "nodes"));
        Quota.Parse((await api.DesktopQuota(device, None))!).RequireConnection();
        var config = await api.DesktopConfig(device, JsonFields.String(region, "region_code")!, None);
        // The address and port here are only inputs to the plan. The check is that the first
        // sing-box outbound is tagged proxy.
        var plan = RuntimePlan.Build(config!, IPAddress.Parse("192.0.2.10"), 27991, localDirect: true);
        Assert.Equal("proxy", JsonFields.String(plan.SingBox["outbounds"]![0]!, "tag"));
        var stolen = device with { DeviceSecret = DeviceIdentity.Create().DeviceSecret };
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiFailure>(() => api.DesktopQuota(stolen, None))).Status);
    }
}
