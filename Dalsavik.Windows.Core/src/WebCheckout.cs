using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalsavik.Windows.Core;

public sealed record CheckoutSession(string Id, string Status, string? LastError)
{
    public bool Paid => Status == "paid";
    public bool Failed => Status == "failed";
    public bool Expired => Status == "expired";
}

public sealed class CheckoutTicket(Uri page, string token, CheckoutSession session)
{
    public Uri Page { get; } = page;
    public string Token { get; } = token;
    public CheckoutSession Session { get; } = session;
}

// The desktop checkout contract as data: the token and its URL must arrive
// together or not at all, and the exact host is compared case-sensitively.
// IO stays with the caller.
public static partial class WebCheckout
{
    public const string Host = "checkout.example";
    public const string Platform = "windows";
    public const string SessionsPath = "billing/checkout/sessions";
    public const string StatusPath = "billing/checkout/session/status";
    public const string TokenHeader = "X-Checkout-Session";

    public static readonly string[] Statuses =
        ["created", "opened", "redirected", "pending", "processing", "paid", "failed", "expired"];

    [GeneratedRegex(@"\Acs_[A-Za-z0-9_-]{43}\z")] private static partial Regex TokenShape();
    [GeneratedRegex(@"\ACS-[A-Z0-9]{10}\z")] private static partial Regex IdShape();

    /// <summary>
    /// A null token is rejected here, which PaymentPage and Created rely on.
    /// </summary>
    public static bool IsToken(string token) => token != null && TokenShape().IsMatch(token);
    public static bool IsSessionId(string id) => id != null && IdShape().IsMatch(id);

    public static Uri? PaymentPage(string url, string token)
    {
        if (!IsToken(token) || string.IsNullOrEmpty(url) || url.Length > 2048 ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        // IsDefaultPort alone accepts an explicit ":443". The exact-string check below rejects it.
        if (uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.IdnHost, Host, StringComparison.Ordinal) ||
            !uri.IsDefaultPort || uri.UserInfo.Length > 0) return null;
        // Path under /pay/, credential in the fragment only.
        if (!uri.AbsolutePath.StartsWith("/pay/", StringComparison.Ordinal) ||
            uri.Fragment != "#s=" + token) return null;
        // The token must appear only in the fragment. A copy in the path or query would be sent to
        // the server.
        if (uri.AbsolutePath.Contains(token, StringComparison.Ordinal) ||
            uri.Query.Contains(token, StringComparison.Ordinal)) return null;
        // Any input that Uri normalizes fails, e.g. an explicit default port, dot segments or a
        // percent-encoding change. The accepted string is the one that gets opened.
        return uri.AbsoluteUri == url ? uri : null;
    }

    public static CheckoutSession? Session(JsonNode? session)
    {
        if (session is not JsonObject) return null;
        var id = JsonFields.String(session, "id");
        var status = JsonFields.String(session, "status");
        // An unknown status rejects the whole session instead of mapping it to a default.
        if (!IsSessionId(id) || !Statuses.Contains(status)) return null;
        var error = JsonFields.String(session, "last_error");
        // An empty or over-200-character last_error becomes null rather than being truncated.
        return new CheckoutSession(id!, status!, error is { Length: > 0 and <= 200 } ? error : null);
    }

    public static CheckoutTicket? Created(JsonNode? response)
    {
        if (response is not JsonObject || !JsonFields.Bool(response, "ok")) return null;
        var token = JsonFields.String(response, "token");
        // A missing token fails IsToken inside PaymentPage, so a token without a URL, or a URL
        // without a token, yields no ticket.
        var page = PaymentPage(JsonFields.String(response, "url"), token!);
        if (page == null) return null;
        // Each part must validate. One bad field rejects the whole ticket.
        var session = Session(response!["session"]);
        return session == null ? null : new CheckoutTicket(page, token!, session);
    }

    /// <summary>A checkout step that cannot go on; Reason is a short code such as "session_ended".</summary>
    public sealed class FlowException(string reason) : Exception(reason)
    {
        public string Reason { get; } = reason;
    }

    // An ended or expired session has its own text; any other reason reads as a failed purchase.
    public static string FailureKey(string reason) => reason is "session_ended" or "expired"
        ? "checkout.session_ended" : "plans.purchase.failed";

    // Maps a session status to a localization key.
    public static string StatusKey(string status) => status switch
    {
        "processing" or "paid" => "checkout.status.activating",
        "redirected" or "pending" => "checkout.status.waiting",
        // created/expired/failed/unknown routes: nothing concrete to promise.
        _ => "checkout.status.opened",
    };

    // Exactly "dalsavik://checkout?session=<id>" with no userinfo, port, path,
    // fragment, extra query, or control or non-ASCII characters.
    public static string? ReturnedSession(string argument)
    {
        if (string.IsNullOrEmpty(argument) || argument.Length > 64 ||
            argument.Any(c => c <= ' ' || c > '~') ||
            !Uri.TryCreate(argument, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != "dalsavik" || !string.Equals(uri.Host, "checkout", StringComparison.Ordinal) ||
            uri.UserInfo.Length > 0 || !uri.IsDefaultPort) return null;
        // Uri may report an empty path as "/", so both forms are accepted.
        if (uri.AbsolutePath is not ("" or "/") || uri.Fragment.Length > 0 ||
            !uri.Query.StartsWith("?session=", StringComparison.Ordinal)) return null;
        // The remainder must be the id alone. Anything like "&x=1" fails IsSessionId.
        var id = uri.Query["?session=".Length..];
        return IsSessionId(id) ? id : null;
    }
}
