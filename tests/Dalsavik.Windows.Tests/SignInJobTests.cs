/*
 * Runs DesktopModel's sign-up, sign-in, password reset and deletion calls against StubServer,
 * reading the mailed codes through StubServer.MailedCode. The Google and Apple sign-ins run their
 * desktop flows for real. Browse acts as the browser without following redirects, and
 * GoogleTokenToStandIn sends Google's token request to StubServer. Each flow ends in model.Accept
 * taking the control plane's answer.
 */
using System.Net;
using System.Text.Json.Nodes;
using Dalsavik.Windows.App;
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

/// <summary>
/// Sign-up, sign-in, password reset, Google and Apple sign-in, sign-out and account deletion
/// through DesktopModel against the control-plane stand-in.
/// </summary>
public class SignInJobTests
{
    [Fact]
    public async Task EmailAccountSignsUpOutAndInResetsItsPasswordAndIsDeleted()
    {
        using var model = new DesktopModel(StubServer.Api());
        var email = StubServer.Email();
        model.RecordPrivacyConsent();
        Assert.True(await model.BeginEmailSignup(email, "first password 1"));
        // MailedCode takes the latest code mailed for signup, so the verify below uses the code
        // from this resend.
        await model.ResendSignupVerificationCode(email, "first password 1", requireFreshAccount: true);
        await model.VerifyEmailSignup(email, "first password 1", await StubServer.MailedCode(email, "signup"));
        Assert.Equal(email, JsonFields.String(model.User, "email"));

        await model.Logout();
        Assert.Null(model.User);
        Assert.Null(model.Api.Token);
        // A wrong password surfaces as an ApiFailure with 401 and leaves User null.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiFailure>(() => model.Login(email, "wrong password 1"))).Status);
        Assert.Null(model.User);
        await model.Login(email, "first password 1");
        Assert.Equal(email, JsonFields.String(model.User, "email"));

        await model.BeginPasswordReset(email);
        await model.CompletePasswordReset(email, await StubServer.MailedCode(email, "reset"), "second password 2");
        // Once the reset is complete, polling with the new password signs in, and the old password
        // is refused after that.
        await model.PollPasswordReset(email, "second password 2", autostart: true);
        await Assert.ThrowsAsync<ApiFailure>(() => model.Login(email, "first password 1"));

        // Deleting clears the user and the token, and the account can then no longer sign in with
        // its latest password.
        await model.DeleteAccount();
        Assert.Null(model.User);
        Assert.Null(model.Api.Token);
        await Assert.ThrowsAsync<ApiFailure>(() => model.Login(email, "second password 2"));
    }

    [Fact]
    public async Task GoogleAndAppleSignInsEndInTheControlPlanesSession()
    {
        using var model = new DesktopModel(StubServer.Api());
        var email = StubServer.Email();
        // This client's handler reroutes the token exchange to StubServer.
        using var google = new HttpClient(new GoogleTokenToStandIn());
        // The browser step swaps the authorize address for StubServer's google/authorize and keeps
        // the flow's query.
        var idToken = await new GoogleDesktopSignIn(new GoogleDesktopClient("dalsavik-stub-google", null), google)
            .SignIn(uri => Browse(new Uri(StubServer.Base, "google/authorize" + uri.Query), email), CancellationToken.None);
        await model.Accept((await model.Api.Post("auth/google", new { id_token = idToken }))!);
        Assert.Equal(email, JsonFields.String(model.User, "email"));
        await model.Logout();

        // Apple's config file is written beside the binaries only for this sign-in, with
        // authorize_url on StubServer, and deleted in the finally.
        var config = Path.Combine(AppContext.BaseDirectory, AppleDesktopSignIn.FileName);
        File.WriteAllText(config, new JsonObject { ["client_id"] = "dalsavik-stub-apple", ["authorize_url"] = new Uri(StubServer.Base, "apple/authorize").AbsoluteUri }.ToJsonString());
        try { await model.Accept(await new AppleDesktopSignIn(model.Api).SignIn(uri => Browse(uri, email), CancellationToken.None)); }
        finally { File.Delete(config); }
        Assert.Equal(email, JsonFields.String(model.User, "email"));
    }

    /// <summary>The browser's part: the provider's page sends the user straight back to the loopback address.</summary>
    private static async Task Browse(Uri authorize, string email)
    {
        // With redirects off, the provider's Location is followed by hand, and the second GET
        // reaches the loopback listener.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // login_hint is added with "&", so the authorize URI must already carry a query.
        using var provider = await browser.GetAsync(authorize.AbsoluteUri + "&login_hint=" + Uri.EscapeDataString(email));
        using var back = await browser.GetAsync(provider.Headers.Location);
        back.EnsureSuccessStatusCode();
        Assert.Contains("Return to Dalsavik.", await back.Content.ReadAsStringAsync());
    }

    /// <summary>Google's token address, which the flow names itself, answered by the stand-in's google/token.</summary>
    private sealed class GoogleTokenToStandIn() : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only requests to Google's token URL are redirected; all others pass through
            // unchanged.
            if (request.RequestUri == new Uri("https://oauth2.googleapis.com/token")) request.RequestUri = new Uri(StubServer.Base, "google/token");
            return base.SendAsync(request, ct);
        }
    }
}
