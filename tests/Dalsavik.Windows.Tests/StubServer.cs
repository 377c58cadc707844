using System.Text.Json.Nodes;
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
}
