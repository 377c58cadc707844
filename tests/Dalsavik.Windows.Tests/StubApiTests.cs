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
    public async Task AccountSignsUpWithTheMailedCodeSignsInAndIsDeleted()
    {
        using var api = StubServer.Api();
        var email = StubServer.Email();
        api.Token = await StubServer.SignedUp(api, email);
        Assert.Equal(email, JsonFields.String((await api.Get("auth/me", None))!["user"]!, "email"));
        var wrong = await Assert.ThrowsAsync<ApiFailure>(() => api.Post("auth/login", new { email, password = "wrong one" }, None));
        Assert.Equal("invalid_credentials", wrong.Code);
        Assert.NotNull(JsonFields.String((await api.Post("auth/login", new { email, password = "correct horse 1" }, None))!, "token"));
        await api.DeleteAccount(None);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiFailure>(() => api.Get("auth/me", None))).Status);
    }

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
        var plan = RuntimePlan.Build(config!, IPAddress.Parse("192.0.2.10"), 27991, localDirect: true);
        Assert.Equal("proxy", JsonFields.String(plan.SingBox["outbounds"]![0]!, "tag"));
        var stolen = device with { DeviceSecret = DeviceIdentity.Create().DeviceSecret };
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiFailure>(() => api.DesktopQuota(stolen, None))).Status);
    }

    [Fact]
    public async Task CheckoutIsCreatedAndStaysUnpaid()
    {
        using var api = StubServer.Api();
        api.Token = await StubServer.SignedUp(api, StubServer.Email());
        var ticket = WebCheckout.Created(await api.Post("billing/checkout/sessions",
            new { period_kind = "1m", simulator_platform = "windows", app_version = "1.0.0", locale = "en" }, None));
        Assert.NotNull(ticket);
        var status = WebCheckout.Session((await api.CheckoutStatus(ticket!.Token, None))!["session"]);
        Assert.NotEqual("paid", status!.Status);
        Assert.Equal("free", JsonFields.String((await api.Get("auth/me", None))!["user"]!, "plan"));
    }

    [Fact]
    public async Task TicketReplyWithAnImageIsAnsweredAndTheImageComesBackFromATrustedHost()
    {
        using var api = StubServer.Api();
        api.Token = await StubServer.SignedUp(api, StubServer.Email());
        var created = await api.Post("support/tickets", new { subject = "Slow", topic = "connection", body = "It is slow" }, None);
        var id = JsonFields.Long(created!["ticket"]!, "id");
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];
        await api.PostMultipart($"support/tickets/{id}/message", SupportChat.MessageForm("see this", png), None);
        var messages = JsonFields.Array((await api.Get($"support/tickets/{id}", None))!, "messages");
        Assert.Equal("support", JsonFields.String(messages[^1]!, "direction") ?? JsonFields.String(messages[^1]!, "sender"));
        var url = new Uri(JsonFields.String(messages.SelectMany(x => JsonFields.Array(x!, "attachments")).First()!, "url")!);
        Assert.True(api.TrustedUrl(url));
        Assert.Equal(png, await api.GetImage(url, None));
    }
}
