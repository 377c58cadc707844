/*
 * Checks which endpoints ControlPlane tries and how EndpointBook filters, orders and stores them.
 */
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

public class ControlPlaneTests
{
    [Fact]
    public async Task SafeRequestFailsOverAndTheEndpointThatAnsweredLeadsAfterwards()
    {
        var dead = StubServer.DeadEndpoint();
        var book = new EndpointBook([dead, StubServer.Base], null);
        using var api = new ControlPlane(null, null, book);
        var catalog = await api.Get("regions/catalog", CancellationToken.None);
        Assert.NotEmpty(JsonFields.Array(catalog!, "regions"));
        // After the dead endpoint fails, the endpoint that answered moves to the front.
        Assert.Equal([StubServer.Base, dead], book.Ordered());
    }

    [Fact]
    public async Task UnsafeRequestGoesOnlyToTheFirstEndpoint()
    {
        using var api = new ControlPlane(null, null, new EndpointBook([StubServer.DeadEndpoint(), StubServer.Base], null));
        // The login Post is expected to fail on the dead first endpoint and not be retried on the
        // live one.
        await Assert.ThrowsAnyAsync<Exception>(() => api.Post("auth/login", new { email = "a@example.test", password = "x" }, CancellationToken.None));
    }

    [Fact]
    public void EndpointBookKeepsOnlyHttpsAndRemembersTheLeaderInItsFile()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var a = new Uri("https://a.example/api/");
        var b = new Uri("https://b.example/");
        var book = new EndpointBook([a, new Uri("http://plain.example/"), new Uri("https://user@c.example/")], file);
        book.Apply(System.Text.Json.Nodes.JsonNode.Parse("""{"api_endpoints":["https://b.example","http://d.example/"],"refresh_after_s":60}""")!, DateTimeOffset.UtcNow);
        Assert.Equal([a, b], book.Ordered());
        Assert.True(book.RefreshIn(DateTimeOffset.UtcNow) > TimeSpan.Zero);
        book.Succeeded(b);
        // A new book given only a reads the file and puts the remembered leader b first.
        Assert.Equal([b, a], new EndpointBook([a], file).Ordered());
        File.Delete(file);
    }
}
