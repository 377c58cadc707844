using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

/// <summary>
/// Configuration last accepted from the backend. It lets an already connected
/// route survive a backend outage for a limited time; it never outlives seven
/// days or the entitlement it was saved under.
/// </summary>
public sealed record OfflineRoute(
    string Identity,
    string? Region,
    string? RegionTier,
    string Transport,
    DateTimeOffset SavedAt,
    DateTimeOffset PremiumUntil,
    string? Network,
    string? Profile,
    JsonObject Config,
    bool Free = false,
    string? ServerCountry = null,
    string Source = OfflineRoute.Verified)
{
    /// <summary>
    /// Rows count as alive for seven days from SavedAt. For a paid row, ValidUntil is the earlier
    /// of that and PremiumUntil: a row saved with three days of premium left is valid for three
    /// days, not seven.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// The cap applies to each identity and source pair separately, not to the whole list.
    /// </summary>
    public const int Keep = 12;
    public const string Verified = "verified";
    public const string Manifest = "manifest";

    /// <summary>
    /// Evidence lifetime never outlives the entitlement which produced it.
    /// </summary>
    public DateTimeOffset ValidUntil => !Free && PremiumUntil < SavedAt + Lifetime
        ? PremiumUntil
        : SavedAt + Lifetime;

    /// <summary>
    /// Free rows ignore PremiumUntil. A paid row stops at the exact PremiumUntil instant because
    /// the comparison is strict.
    /// </summary>
    private bool Entitled(DateTimeOffset now) => Free || PremiumUntil > now;

    /// <summary>
    /// Every stored Identity is compared with this value, so changing the input format or the
    /// separator strands all saved rows. A null token hashes as "guest".
    /// </summary>
    public static string Bind(string? token, string deviceId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            (token ?? "guest") + "\n" + deviceId)));

    /// <summary>A route is only usable for the given region when both its
    /// country and its tier match.</summary>
    public bool MayUse(string? token, string deviceId, Region? region,
                       string? transport, DateTimeOffset now) =>
        Identity == Bind(token, deviceId)
        && string.Equals(Region, region?.Country, StringComparison.OrdinalIgnoreCase)
        && string.Equals(RegionTier, region?.Tier, StringComparison.OrdinalIgnoreCase)
        && (transport == null || Transport == transport) && SavedAt <= now
        && now - SavedAt < Lifetime && Entitled(now) && JsonFields.Bool(Config, "ok")
        && Config["server"] is JsonObject;

    /// <summary>
    /// Same checks as MayUse except region. Choose applies the region preference afterwards.
    /// </summary>
    public bool Usable(string? token, string deviceId, string? transport,
                       DateTimeOffset now) =>
        Identity == Bind(token, deviceId)
        && (transport == null || Transport == transport) && SavedAt <= now
        && now - SavedAt < Lifetime && Entitled(now) && JsonFields.Bool(Config, "ok")
        && Config["server"] is JsonObject;

    /// <summary>Applies the per-ingress revocation list. Evidence without an
    /// ingress id is not affected by it.</summary>
    public static IReadOnlyList<OfflineRoute> Choose(IEnumerable<OfflineRoute> routes,
                                                     string? token,
                                                     string deviceId,
                                                     Region? selected,
                                                     string? transport,
                                                     DateTimeOffset now,
                                                     IReadOnlyCollection<string>? revokedIngress = null)
    {
        var candidates = routes.Where(r => {
            if (!r.Usable(token, deviceId, transport, now)) return false;
            if (revokedIngress is null) return true;
            string? ingress = JsonFields.String(r.Config, "ingress_id");
            // A missing or empty ingress id is never matched against the revocation list.
            return ingress is not { Length: > 0 } || !revokedIngress.Contains(ingress);
        }).ToList();
        // Candidates for the selected country only replace the others when at
        // least one of them exists; otherwise every valid fallback is kept.
        if (selected is not null && candidates.Any(r => SameCountry(r, selected)))
            candidates = candidates.Where(r => SameCountry(r, selected)).ToList();
        // Order is an exact country and tier match first, then non-manifest rows before manifest
        // rows, then newest first.
        return candidates.OrderByDescending(
            r => selected is not null && SameCountry(r, selected)
                 && string.Equals(r.RegionTier, selected.Tier, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(r => r.Source != Manifest)
            .ThenByDescending(r => r.SavedAt).ToList();
    }

    /// <summary>
    /// Country codes compare case-insensitively, matching the upper-cased regions stored from
    /// manifests.
    /// </summary>
    private static bool SameCountry(OfflineRoute route, Region selected) =>
        string.Equals(route.Region, selected.Country, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The new route replaces any alive row of the same identity and source that matches on region,
    /// tier, transport, node id, ingress id and profile. Then only the newest keep rows of that
    /// pair survive. With twelve distinct rows already present, adding a thirteenth distinct route
    /// drops the oldest.
    /// </summary>
    public static List<OfflineRoute> Remember(
        IEnumerable<OfflineRoute> routes,
        OfflineRoute route,
        DateTimeOffset now,
        int keep = Keep)
    {
        // Expired or unentitled rows are pruned here using the same rules as Usable.
        var alive = routes.Where(r => now - r.SavedAt < Lifetime && r.Entitled(now)).ToList();
        var others = alive.Where(r => r.Identity == route.Identity && r.Source == route.Source)
            .Where(r => !(string.Equals(r.Region, route.Region,
                        StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.RegionTier, route.RegionTier,
                        StringComparison.OrdinalIgnoreCase) && r.Transport == route.Transport
                && JsonFields.Long(r.Config, "node_id") == JsonFields.Long(route.Config, "node_id")
                && string.Equals(JsonFields.String(r.Config, "ingress_id") ?? "",
                        JsonFields.String(route.Config, "ingress_id") ?? "",
                        StringComparison.OrdinalIgnoreCase)
                && r.Profile == route.Profile))
            .Append(route).OrderByDescending(r => r.SavedAt).Take(keep);
        // Rows of other identities or sources are only pruned for expiry, never capped.
        return alive.Where(r => r.Identity != route.Identity || r.Source != route.Source)
            .Concat(others).OrderByDescending(r => r.SavedAt).ToList();
    }

    /// <summary>Replaces every manifest row of the identity with the freshly
    /// accepted ones, keeping at most <see cref="Keep"/> of them; rows of other
    /// sources and identities stay while they are still alive.</summary>
    public static List<OfflineRoute> ReplaceManifest(IEnumerable<OfflineRoute> routes,
                                                     string identity,
                                                     IEnumerable<OfflineRoute> fresh,
                                                     DateTimeOffset now)
    {
        // Fresh rows of another identity or source are discarded. The first Keep fresh rows in
        // input order are kept, not the newest.
        return routes.Where(r => now - r.SavedAt < Lifetime && r.Entitled(now)
                && (r.Identity != identity || r.Source != Manifest))
            .Concat(fresh.Where(r => r.Identity == identity
                && r.Source == Manifest).Take(Keep))
            .OrderByDescending(r => r.SavedAt).ToList();
    }

    /// <summary>Switching accounts drops every row bound to the previous
    /// session.</summary>
    public static List<OfflineRoute> AfterSessionChange(IEnumerable<OfflineRoute> routes,
                                                        string? previousToken,
                                                        string? token, string deviceId) =>
        previousToken is not null && previousToken != token
            ? routes.Where(r => r.Identity != Bind(previousToken, deviceId)).ToList()
            : routes.ToList();

    /// <summary>Drops the paid rows of the given session; free rows
    /// survive.</summary>
    public static List<OfflineRoute> WithoutPaid(
        IEnumerable<OfflineRoute> routes,
        string? token,
        string deviceId) =>
        routes.Where(r => r.Identity != Bind(token, deviceId) || r.Free).ToList();

    /// <summary>
    /// Builds a route from a manifest entry once its tier, node, ingress,
    /// transport and route id agree with each other and with its configuration.
    /// </summary>
    public static OfflineRoute? FromManifest(
        JsonNode? entry,
        string effectiveTier,
        string identity,
        DateTimeOffset now,
        DateTimeOffset? premiumUntil,
        string? network)
    {
        if (entry is not JsonObject o || o["config"] is not JsonObject c) return null;
        // "boost" is treated as the premium lane.
        string premiumLane = effectiveTier is "premium" or "boost" ? "premium" : "free";
        string? routeId = JsonFields.String(o, "route_id");
        string? ingressId = JsonFields.String(o, "ingress_id");
        long nodeId = JsonFields.Long(o, "node_id");
        string? transport = JsonFields.String(o, "transport");
        string? tier = JsonFields.String(o, "tier");
        // The route id must be built from the entry's own fields. For example, ingress "a", node
        // 42, tier "free" and transport "vless_reality" require route id
        // "a:42:free:vless_reality".
        if (tier != premiumLane || nodeId <= 0 || string.IsNullOrWhiteSpace(ingressId) ||
            transport is not ("vless_reality" or "vless_reality_xhttp") ||
            routeId != $"{ingressId}:{nodeId}:{tier}:{transport}" ||
            !JsonFields.Bool(c, "ok") || JsonFields.Long(c, "node_id") != nodeId ||
            JsonFields.String(c, "transport") != transport ||
            string.IsNullOrWhiteSpace(JsonFields.String(c, "xray_json")) ||
            c["server"] is not JsonObject) return null;
        // A premium row needs an end date so that its lifetime stays bounded by the entitlement.
        if (premiumLane == "premium" && premiumUntil is null) return null;
        // The stored copy records its ingress, route id and manifest origin.
        var stored = (JsonObject)c.DeepClone();
        stored["ingress_id"] = ingressId;
        stored["route_id"] = routeId;
        stored["desktop_path_kind"] = "relay";
        stored["desktop_route_source"] = "manifest_offline";
        // Free rows get now plus Lifetime as PremiumUntil, so ValidUntil is the plain seven days.
        // The tier is left null.
        return new OfflineRoute(identity,
            JsonFields.String(o, "region")?.ToUpperInvariant(), null, transport, now,
            premiumLane == "premium" ? premiumUntil!.Value : now + Lifetime, network,
            "standard", stored, premiumLane == "free", null, Manifest);
    }

    /// <summary>
    /// Server errors and transport failures may reflect the control plane, but
    /// authentication and policy answers are authoritative and must not extend
    /// or grant a saved route.
    /// </summary>
    public static bool BackendUnavailable(Exception ex) =>
        ex is HttpRequestException ||
        (ex is ApiFailure f && (int)f.Status is >= 500 and < 600);
}
