/*
 * Covers three client checks. An update feed must carry a signature from a key in
 * AppUpdate.TrustedKeys. A Google OAuth attempt must accept its own state only once and only
 * tokens bound to its nonce and client. A diagnostic payload must keep an ISO UTC time under any
 * culture and stay in its spool file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

public class CoreChecksTests
{
    /// <summary>
    /// The feed carries no signature field, so Offered must refuse it as built.
    /// </summary>
    internal static JsonObject Feed(string version) => new()
    {
        ["version"] = version,
        ["downloadUrl"] = "https://updates.example/downloads/windows/DalsavikVPN-Setup.exe",
        ["sha256"] = new string('a', 64),
        ["sizeBytes"] = 1024,
        ["mandatory"] = false,
        ["minimumVersion"] = "",
    };

    /// <summary>
    /// Signs the UTF-8 bytes of AppUpdate.SignedText(feed) with ECDSA over SHA-256 in DER form and
    /// returns the result in base64.
    /// </summary>
    internal static string Sign(ECDsa signer, JsonNode feed) => Convert.ToBase64String(signer.SignData(
        Encoding.UTF8.GetBytes(AppUpdate.SignedText(feed)), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    [Fact]
    public void UpdateFeedIsOfferedOnlyWithAValidSignatureFromATrustedKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var shipped = AppUpdate.TrustedKeys;
        // TrustedKeys is static, so it is restored in finally to keep the test key from reaching
        // other tests.
        AppUpdate.TrustedKeys = [Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())];
        try
        {
            var feed = Feed("2.0.0");
            Assert.Null(AppUpdate.Offered(feed, "1.0.0"));
            feed["signature"] = Sign(other, feed);
            // A feed signed by a key that is not in the trusted list is still refused.
            Assert.Null(AppUpdate.Offered(feed, "1.0.0"));
            feed["signature"] = Sign(key, feed);
            Assert.Equal("2.0.0", AppUpdate.Offered(feed, "1.0.0")?.Version);
            // A field changed after signing breaks the signature.
            feed["sizeBytes"] = 2048;
            Assert.Null(AppUpdate.Offered(feed, "1.0.0"));
        }
        finally { AppUpdate.TrustedKeys = shipped; }
    }

    [Fact]
    public void GoogleCallbackNeedsTheAttemptsStateOnceAndTheTokenItsNonce()
    {
        var attempt = new GoogleOAuthAttempt("client-1", 50123);
        // Splits on the first '=' only and unescapes each value.
        var query = attempt.AuthorizationUri.Query.TrimStart('?').Split('&').Select(x => x.Split('=', 2))
            .ToDictionary(x => x[0], x => Uri.UnescapeDataString(x[1]));
        // The challenge must be the SHA-256 of the verifier in base64url without padding.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(attempt.Verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            query["code_challenge"]);
        Assert.Equal(attempt.RedirectUri.AbsoluteUri, query["redirect_uri"]);
        var back = attempt.RedirectUri.AbsoluteUri;
        Assert.Throws<InvalidDataException>(() => attempt.AcceptCallback(new Uri(back + "?code=c1&state=forged")));
        Assert.Equal("c1", attempt.AcceptCallback(new Uri(back + "?code=c1&state=" + query["state"])));
        // The same state a second time is refused, so a callback counts only once.
        Assert.Throws<InvalidDataException>(() => attempt.AcceptCallback(new Uri(back + "?code=c1&state=" + query["state"])));

        // Builds a dot-separated token whose middle part holds the claims in base64url; the test
        // expects ValidateTokenBinding to reject a wrong nonce or audience.
        string Token(object claims) => "e30." + Convert.ToBase64String(JsonSerializer(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
        attempt.ValidateTokenBinding(Token(new { iss = "https://accounts.google.com", aud = "client-1", nonce = query["nonce"] }));
        Assert.Throws<InvalidDataException>(() => attempt.ValidateTokenBinding(Token(new { iss = "https://accounts.google.com", aud = "client-1", nonce = "replayed" })));
        Assert.Throws<InvalidDataException>(() => attempt.ValidateTokenBinding(Token(new { iss = "https://accounts.google.com", aud = "other", nonce = query["nonce"] })));
    }

    [Fact]
    public void GoogleRefusalWithTheRightStateCancelsTheSignIn()
    {
        var attempt = new GoogleOAuthAttempt("client-1", 50124);
        var state = attempt.AuthorizationUri.Query.Split('&').Single(x => x.StartsWith("state=")).Split('=')[1];
        // A refusal that carries the right state ends in cancellation rather than
        // InvalidDataException.
        Assert.Throws<OperationCanceledException>(() => attempt.AcceptCallback(new Uri(attempt.RedirectUri + "?error=access_denied&state=" + state)));
    }

    static byte[] JsonSerializer(object value) => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value);

    [Fact]
    public void ConnectDiagnosticKeepsAnIsoUtcTimeUnderAnyCultureAndSpoolsBesideABareFileName()
    {
        var culture = CultureInfo.CurrentCulture;
        var spool = $"outbox-{Guid.NewGuid():N}.json";
        try
        {
            // th-TH counts years on the Buddhist calendar.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            // Under th-TH a culture-formatted year for 2026 would read 2569, so occurred_at must
            // be written on the Gregorian calendar.
            var body = ClientDiagnostic.Payload("connect_attempt_started", "attempt-1", null, null, null, null, "DE", false, "1.0.0", "device-1", null, false, false,
                new DateTimeOffset(2026, 12, 14, 5, 30, 0, TimeSpan.Zero));
            Assert.Equal("2026-12-14T05:30:00Z", JsonFields.String(body, "occurred_at"));
            // The spool name is a bare file name made unique per run, and a second outbox on the
            // same name must find the one entry that the first enqueued.
            Assert.True(new DiagnosticOutbox(spool).Enqueue(body));
            Assert.Single(new DiagnosticOutbox(spool).Pending());
        }
        finally { CultureInfo.CurrentCulture = culture; File.Delete(spool); }
    }
}
