/*
 * Turns an error code from the API or the operating system, plus an optional HTTP status and
 * request path, into a key for the text catalogue. The code is normalized and looked up in the
 * table first, then checked for a provider prefix, and only when both fail does the status decide.
 * When neither input is recognised, the result is a generic request-failed key.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Dalsavik.Windows.Core;

/// <summary>
/// Maps API and operating-system failures to catalogue keys. No remote string is displayed
/// directly; this preserves every macOS desktop translation and keeps unknown values safe.
/// </summary>
public static class DesktopErrorText
{
    /// <summary>
    /// Many server codes share one catalogue key. Entries must be written lowercase with
    /// underscores, because lookup uses the normalized form with the default case-sensitive
    /// comparer, so a key spelled any other way can never match.
    /// </summary>
    private static readonly Dictionary<string, string> Codes = new()
    {
        ["invalid_credentials"] = "desktop.error.credentials",
        ["invalid_password"] = "desktop.error.credentials",
        ["unauthorized"] = "desktop.error.session",
        ["invalid_token"] = "desktop.error.session",
        ["token_expired"] = "desktop.error.session",
        ["unauthenticated"] = "desktop.error.session",
        ["invalid_code"] = "desktop.error.code",
        ["invalid_otp"] = "desktop.error.code",
        ["code_expired"] = "desktop.error.expired_code",
        ["otp_expired"] = "desktop.error.expired_code",
        ["email_already_exists"] = "desktop.error.email",
        ["email_taken"] = "desktop.error.email",
        ["email_already_registered"] = "desktop.error.email",
        ["too_many_requests"] = "desktop.error.rate",
        ["throttled"] = "desktop.error.rate",
        ["rate_limit_exceeded"] = "desktop.error.rate",
        ["connection_unavailable"] = "desktop.error.network",
        ["control_plane_unavailable"] = "desktop.error.network",
        ["region_unavailable"] = "desktop.error.vpn",
        ["no_configurations"] = "desktop.error.vpn",
        ["traffic_verification_failed"] = "desktop.error.vpn",
        ["desktop_quota_not_ready"] = "desktop.error.vpn",
        ["tunnel_start_failed"] = "desktop.error.vpn",
        ["attempt_timeout"] = "desktop.error.vpn",
        ["connect_budget_exhausted"] = "desktop.error.vpn",
        ["connect_candidate_limit"] = "desktop.error.vpn",
        ["network_lost"] = "desktop.error.network",
        ["network_changed"] = "desktop.error.vpn",
        ["service_response_timeout"] = "desktop.error.vpn",
        ["tunnel_service_unavailable"] = "desktop.error.service",
        ["tunnel_service_busy"] = "desktop.error.vpn",
        ["transaction_ownership_mismatch"] = "desktop.error.ownership",
        ["original_transaction_ownership_mismatch"] = "desktop.error.ownership",
        ["invalid_apple_token"] = "desktop.error.provider",
        ["invalid_google_token"] = "desktop.error.provider",
        ["google_token_invalid"] = "desktop.error.provider",
        ["account_disabled"] = "desktop.error.denied",
        ["device_integrity_required"] = "desktop.error.denied",
        ["purchase_failed"] = "desktop.error.payment",
        ["verify_failed"] = "desktop.error.payment",
        ["otp_invalid"] = "desktop.error.code",
        ["verification_code_invalid"] = "desktop.error.code",
        ["verification_code_expired"] = "desktop.error.expired_code",
        ["authentication_incomplete"] = "desktop.error.session",
        ["desktop_quota_exhausted"] = "mac.traffic_exhausted",
        ["traffic_exhausted"] = "mac.traffic_exhausted",
        ["code_not_found_or_expired"] = "desktop.error.expired_code",
        ["preauth_invalid"] = "desktop.error.session",
        ["rate_limited"] = "desktop.error.rate",
        ["account_not_found"] = "desktop.error.credentials",
        ["user_not_found"] = "desktop.error.credentials",
        ["google_audience_mismatch"] = "desktop.error.provider",
        ["google_email_not_verified"] = "desktop.error.provider",
        ["google_issuer_invalid"] = "desktop.error.provider",
        ["google_token_expired"] = "desktop.error.provider",
        ["google_token_missing_email"] = "desktop.error.provider",
        ["google_token_missing_sub"] = "desktop.error.provider",
        ["google_unavailable"] = "desktop.error.network",
        ["apple_email_invalid"] = "desktop.error.provider",
        ["apple_subject_missing"] = "desktop.error.provider",
        ["apple_identities_table_missing"] = "desktop.error.provider",
        ["offline_access_expired"] = "desktop.error.session",
        ["support_image_too_large"] = "support.attach.too_large",
        ["support_image_unsupported"] = "support.attach.unsupported"
    };

    /// <summary>
    /// Every argument is optional. A recognised code wins over any status, so a 500 response that
    /// carries "invalid_otp" still yields the code key.
    /// </summary>
    public static string Key(string? code = null, HttpStatusCode? status = null, string? path = null)
    {
        // Lowercases, then turns each run of spaces, dots or hyphens into one underscore and
        // strips outer underscores. For example, " Token-Expired " becomes "token_expired", and
        // "-invalid.code-" becomes "invalid_code". A null code becomes an empty string, which
        // matches no entry.
        var normalized = Regex.Replace((code ?? "").Trim().ToLowerInvariant(), "[ .-]+", "_").Trim('_');
        if (Codes.TryGetValue(normalized, out var key)) return key;
        // Covers Google sign-in codes that are not in the table. An ordinal comparison is enough
        // because the text is already lowercase.
        if (normalized.StartsWith("login_google_", StringComparison.Ordinal)) return "desktop.error.provider";

        // A null status falls to the generic key, as does any status not listed, such as 400 or
        // 404. For 401, the path must equal "auth/login", "auth/google" or "auth/apple" exactly,
        // with no leading slash; any other path, including null, is treated as an expired session.
        // Every status from 500 to 599 maps to the network key.
        return (int?)status switch
        {
            401 => path == "auth/login" ? "desktop.error.credentials" :
                path is "auth/google" or "auth/apple" ? "desktop.error.provider" : "desktop.error.session",
            403 => "desktop.error.denied",
            402 => "mac.traffic_exhausted",
            429 => "desktop.error.rate",
            >= 500 and <= 599 => "desktop.error.network",
            _ => "api.error.request_failed"
        };
    }
}
