/*
 * Decides connection policy for a fixed set of restricted countries: which policy country applies,
 * whether restricted queues or probes are used, which profile to prefer, and which SNI names to
 * try for a relay. Country codes are trimmed and upper-cased before comparison, and JSON fields
 * are read through JsonFields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public static class RestrictedNetwork {
    /// <summary>
    /// The comparer ignores case, and IsRestricted trims its input, so " ru " counts as restricted.
    /// </summary>
    public static readonly HashSet<string> Countries = new(StringComparer.OrdinalIgnoreCase) { "RU", "IR", "CN" };
    private static readonly string[] RussianSnis = ["go.yandex", "ozon.ru", "ads.x5.ru"];
    private static readonly string[] GlobalSnis = ["cdn.jsdelivr.net", "google.com"];
    public static bool IsRestricted(string? country) => country is not null && Countries.Contains(country.Trim());

    /// <summary>
    /// Null becomes an empty string, which fails every two-letter length check below.
    /// </summary>
    private static string Normalize(string? value) => value?.Trim().ToUpperInvariant() ?? "";

    /// <summary>
    /// Rules apply in order: the restricted profile always gives RU, then a two-letter server code,
    /// then the chosen country. For example, server "de" with profile "standard" gives "DE".
    /// </summary>
    public static string? PolicyCountry(string? serverCountry, string? requestedProfile, string? chosenCountry = null) {
        string server = Normalize(serverCountry);
        string profile = requestedProfile?.Trim().ToLowerInvariant() ?? "";
        if (profile == "standard" && server == "UA") return "UA";
        if (profile == "restricted") return "RU";
        if (server.Length == 2) return server;
        string chosen = Normalize(chosenCountry);
        return chosen.Length == 2 ? chosen : null;
    }

    public static string? FallbackPolicyCountry(string? lastSuccessPolicyCountry, string? serverCountry, string? timeZoneId) {
        foreach (var candidate in new[] { lastSuccessPolicyCountry, serverCountry }) {
            var normalized = Normalize(candidate);
            if (normalized.Length == 2) return normalized;
        }
        // When neither candidate is a two-letter code, a time zone listed in
        // ConnectionPolicyStore.ChinaTimeZones yields CN.
        return timeZoneId is not null && ConnectionPolicyStore.ChinaTimeZones.Contains(timeZoneId) ? "CN" : null;
    }

    public static bool UsesRestrictedQueue(string? policyCountry, JsonNode? recommendation)
        => IsRestricted(policyCountry)
            || string.Equals(JsonFields.String(recommendation?["connect_plan"], "strategy_profile")?.Trim(), "relay_edge_v1", StringComparison.OrdinalIgnoreCase);

    public static bool PrefersIngressQueue(bool restricted, string? selectedTransport)
        => restricted && selectedTransport is null or "vless_reality" or "vless_reality_xhttp";

    public static bool IsCn3Route(JsonNode? config) {
        string ingress = JsonFields.String(config, "ingress_id")?.Trim().ToLowerInvariant() ?? "";
        string profile = JsonFields.String(config, "desktop_strategy_profile")?.Trim().ToLowerInvariant() ?? "";
        return config?["cn3"] is JsonObject || ingress == "cn3-gateway" || ingress.StartsWith("cn3", StringComparison.Ordinal) || profile.StartsWith("cn3", StringComparison.Ordinal);
    }

    /// <summary>
    /// Unrestricted connections always pass. Restricted ones need an ingress_id, or a cn3.direct
    /// value that is JSON true; the string "true" does not count.
    /// </summary>
    public static bool Allows(bool restricted, JsonNode? config) => !restricted
        || JsonFields.String(config, "ingress_id") is not null
        || config?["cn3"]?["direct"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;

    public static IReadOnlyList<string?> RelaySnis(string? policyCountry, JsonArray? sniPool, string entryHost) {
        var mapped = (sniPool ?? []).Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "")
            .Where(s => s.Length > 0).ToList();
        // For RU, the fixed Russian names come first, then the global names, the pool, and the
        // entry host. Elsewhere, the pool and the entry host come first, with the global names
        // added only when the pool is empty.
        var candidates = Normalize(policyCountry) == "RU"
            ? RussianSnis.Concat(GlobalSnis).Concat(mapped).Append(entryHost)
            : mapped.Append(entryHost).Concat(mapped.Count == 0 ? GlobalSnis : []);
        var result = candidates.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim().ToLowerInvariant()).Distinct().Take(8).ToList();
        // If every candidate is blank, the result is a one-element list holding null rather than
        // an empty list.
        return result.Count == 0 ? [null] : result;
    }

    public static string PreferredProfile(string? lastProfile, bool sameNetwork, string? lastPathKind, bool lastWasCn3 = false, string? lastServerCountry = null, string? currentServerCountry = null) {
        if (!sameNetwork || lastProfile != "restricted") return "standard";
        if (string.Equals(lastPathKind?.Trim(), "direct", StringComparison.OrdinalIgnoreCase)) return "standard";
        if (lastWasCn3) return "standard";
        // Only a restricted profile on the same network can stay restricted. For example, last RU
        // and current DE gives standard, while last DE and current RU stays restricted.
        string lastServer = Normalize(lastServerCountry);
        string currentServer = Normalize(currentServerCountry);
        if (lastServer == "CN" || currentServer == "CN") return "standard";
        if (currentServer.Length > 0 && currentServer != "RU" && currentServer != lastServer) return "standard";
        return "restricted";
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the last case needs a non-blank sni that differs
    /// from host, ignoring case.
    /// </summary>
    public static bool UsesRestrictedProbes(string? policyCountry, JsonNode? config)
        => IsRestricted(policyCountry)
           || JsonFields.String(config, "transport") is "vless_reality" or "vless_reality_xhttp"
           || !string.IsNullOrWhiteSpace(JsonFields.String(config?["server"], "sni"))
           && !string.Equals(JsonFields.String(config?["server"], "sni"), JsonFields.String(config?["server"], "host"), StringComparison.OrdinalIgnoreCase);
}
