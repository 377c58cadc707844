using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

/// <summary>One verified update, already parsed from the open feed. Existing now means trusted: a
/// feed that fails any check is simply absent, so a caller holding one needs no re-validation.</summary>
public sealed partial record AppUpdate(string Version, Uri Download, string Sha256, long Size, bool Mandatory)
{
    /// <summary>The feed lives with the files.</summary>
    public const string FeedUrl = "https://updates.example/downloads/windows/latest.json";

    /// <summary>Bytes. A feed that advertised more is no longer trustworthy, and a download needs a
    /// hard ceiling before there is a file on disk at all.</summary>
    public const long MaxSize = 300L * 1024 * 1024;

    /// <summary>
    /// Both slashes make the prefix check match whole path segments, so "/downloads/windowsX/..."
    /// is rejected.
    /// </summary>
    private const string Host = "updates.example";
    private const string Folder = "/downloads/windows/";

    /// <summary>Trusted signing keys.</summary>
    public static string[] TrustedKeys
    {
        get; set;
    } = [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoqP6LQAtD+hB4eQzCoJNpc+BC8i2qnvSz+flPxvYv8uobNNO+lIu3A8wZYbtpdsU2l/RcvFn//wy8YwgKXibUw==",
    ];

    /// <summary>dalsavik-windows-update-v1, version, download URL, sha256 (trimmed, lowercased),
    /// size, mandatory, minimum version (trimmed), joined by LF.</summary>
    public static string SignedText(JsonNode feed) =>
        string.Join('\n',
            "dalsavik-windows-update-v1",
            (JsonFields.String(feed, "version") ?? "").Trim(),
            JsonFields.String(feed, "downloadUrl") ?? "",
            (JsonFields.String(feed, "sha256") ?? "").Trim().ToLowerInvariant(),
            JsonFields.Long(feed, "sizeBytes").ToString(CultureInfo.InvariantCulture),
            JsonFields.Bool(feed, "mandatory") ? "true" : "false",
            (JsonFields.String(feed, "minimumVersion") ?? "").Trim());

    /// <summary>Decides whether a parsed feed offers anything. Every field is checked here rather
    /// than trusting that the feed was produced correctly: a bad feed must never prompt, and more
    /// importantly must never reach the file system.</summary>
    public static AppUpdate? Offered(JsonNode? feed, string currentVersion)
    {
        // A non-object feed, or either version failing to parse after its suffix is cut, offers
        // nothing.
        if (feed is not JsonObject
            || !System.Version.TryParse(Core(JsonFields.String(feed, "version")), out var available)
            || !System.Version.TryParse(Core(currentVersion), out var installed))
        {
            return null;
        }

        // A rollback, or the user's own version, is not an update: pushing an older build is an
        // upgrade you cannot reverse.
        if (Normal(available) <= Normal(installed))
        {
            return null;
        }

        if (!Signed(feed))
        {
            return null;
        }

        if (!Uri.TryCreate(JsonFields.String(feed, "downloadUrl"), UriKind.Absolute, out var link)
            || !Trusted(link))
        {
            return null;
        }

        // Normalized the same way SignedText normalizes it, so the stored digest is always 64
        // lowercase hex characters.
        var digest = (JsonFields.String(feed, "sha256") ?? "").Trim().ToLowerInvariant();
        if (digest.Length != 64 || !digest.All(Uri.IsHexDigit))
        {
            return null;
        }

        var bytes = JsonFields.Long(feed, "sizeBytes");
        // Accepts 1 to 314,572,800 bytes (MaxSize). Zero, negative and oversized values are all
        // rejected.
        if (bytes <= 0 || bytes > MaxSize)
        {
            return null;
        }

        return new AppUpdate(Normal(available).ToString(3), link, digest, bytes,
            JsonFields.Bool(feed, "mandatory")
            || System.Version.TryParse(Core(JsonFields.String(feed, "minimumVersion")), out var minimum)
            && Normal(installed) < Normal(minimum));
    }

    /// <summary>Only the project's own release files, over HTTPS.</summary>
    public static bool Trusted(Uri url) =>
        url.IsAbsoluteUri
        && url.Scheme == Uri.UriSchemeHttps
        && url.IsDefaultPort
        && string.IsNullOrEmpty(url.UserInfo)
        && string.Equals(url.Host, Host, StringComparison.OrdinalIgnoreCase)
        && string.IsNullOrEmpty(url.Query)
        && string.IsNullOrEmpty(url.Fragment)
        && url.AbsolutePath.StartsWith(Folder, StringComparison.Ordinal)
        && url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)

        // The feed is signed, but the installer launches with the same standing as a user
        // downloading it by hand, so the URL is also matched against what you would type rather
        // than accepted as anything under the folder.
        && !url.AbsolutePath.Contains("..", StringComparison.Ordinal)
        && !url.AbsolutePath.Contains('%');

    /// <summary>Exact size and digest, checked together: a different file of the right name is not
    /// this update, and nothing is ever launched on the strength of a name alone.</summary>
    public bool Matches(string file)
    {
        var info = new FileInfo(file);
        // The cheap length check runs first, so a wrong-sized file is never hashed.
        if (!info.Exists || info.Length != Size)
        {
            return false;
        }

        using var stream = info.OpenRead();
        // Convert.ToHexString yields uppercase while Sha256 is lowercase, hence the
        // case-insensitive compare.
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>What the file is called once downloaded. The version comes from the (now trusted)
    /// feed, never from the URL's path.</summary>
    public string FileName => $"DalsavikVPN-Setup-{Version}.exe";

    /// <summary>"1.0.14-mobile" → "1.0.14": a prerelease core can never outrank the release it
    /// precedes, which is exactly right when it is a genuinely earlier build.</summary>
    private static string Core(string? version)
    {
        var trimmed = (version ?? "").Trim();
        // Cuts at the first '-', '+' or space: "1.0.14+abc" → "1.0.14", and " 2.1 beta" → "2.1".
        var suffix = trimmed.IndexOfAny(['-', '+', ' ']);
        return suffix < 0 ? trimmed : trimmed[..suffix];
    }

    /// <summary>`System.Version` treats unspecified build or revision as less than specified, so
    /// "1.0.10" would otherwise be seen as older than "1.0.10.0". Missing counts as zero here, so
    /// comparisons agree with the feed writer.</summary>
    private static Version Normal(Version version) =>
        new(version.Major, Math.Max(version.Minor, 0), Math.Max(version.Build, 0));
}
