using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Dalsavik.Windows.App;
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

/// <summary>
/// The control-plane stand-in that stubs/with-stubs.sh starts, found through the client's own
/// setting (DALSAVIK_CONTROL_PLANE) and trusted through SSL_CERT_FILE.
/// </summary>
static class StubServer
{
    public static Uri Base => new EndpointBook(null, null).Ordered().FirstOrDefault()
        ?? throw new InvalidOperationException("DALSAVIK_CONTROL_PLANE is not set: run the tests through stubs/with-stubs.sh");

    public static ControlPlane Api() => new(null, null, new EndpointBook(null, null));

    public static string Email() => $"u{Guid.NewGuid():N}@example.test";

    /// <summary>The latest code the stand-in "mailed" to this address for this purpose.</summary>
    public static async Task<string> MailedCode(string email, string purpose)
    {
        var mailbox = Environment.GetEnvironmentVariable("DALSAVIK_STUB_MAILBOX")!;
        for (var i = 0; i < 50; i++)
        {
            var code = File.ReadAllLines(mailbox).Select(x => x.Split(' ')).LastOrDefault(x => x.Length == 3 && x[0] == email && x[1] == purpose)?[2];
            if (code != null) return code;
            await Task.Delay(100);
        }
        throw new TimeoutException("no code mailed to " + email);
    }

    /// <summary>A signed-up account's token, through the same calls the app makes.</summary>
    public static async Task<string> SignedUp(ControlPlane api, string email, string password = "correct horse 1")
    {
        var pending = await api.Post("auth/register", new { email, password }, CancellationToken.None);
        var verified = await api.Post("auth/verify", new { preauth_id = JsonFields.String(pending!, "preauth_id"), code = await MailedCode(email, "signup") }, CancellationToken.None);
        return JsonFields.String(verified!, "token") ?? throw new Xunit.Sdk.XunitException("no token");
    }

    /// <summary>The model signed in to a new account, as the app takes a sign-in's answer.</summary>
    public static async Task<DesktopModel> SignIn(DesktopModel model)
    {
        await model.Accept(new JsonObject { ["token"] = await SignedUp(model.Api, Email()) });
        return model;
    }

    /// <summary>A port on this machine that nothing listens on.</summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A control-plane address on this machine that nothing answers.</summary>
    public static Uri DeadEndpoint() => new($"https://127.0.0.1:{FreePort()}/");

    /// <summary>
    /// Looks every 100 ms, up to the given tenths of a second, until <paramref name="done"/> holds; a TimeoutException
    /// past that. <paramref name="step"/> runs before each look: WindowDriver runs the window's queued jobs there.
    /// </summary>
    public static async Task Until(Func<Task<bool>> done, int tenths = 150, Action? step = null)
    {
        for (var i = 0; i < tenths; i++)
        {
            step?.Invoke();
            if (await done()) return;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }
}
