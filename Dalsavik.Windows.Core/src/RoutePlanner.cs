/*
 * Builds the ordered list of connection attempts for one connect from control-plane answers. Plan
 * first reads a recommendation, which sets the client and policy countries and whether the
 * restricted queue applies. When relay entries exist or the network prefers an ingress queue, it
 * fetches a restricted core route through two checked requests: the route plan, then the runtime
 * config. It then appends the issued config and its alternates, labelling every attempt with
 * desktop_* fields. LastError, ClientCountry, PolicyCountry and RestrictedQueue are overwritten by
 * each Plan call and can be read after it returns.
 */
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Dalsavik.Windows.Core;

/// <summary>Client route decision: relay entries, attempt labels and restricted core routes.</summary>
public sealed class RoutePlanner(ControlPlane api, ConnectionPolicyStore? policies = null,
    RegionFallbackNotice? regionNotice = null, string tier = "premium")
{
    /// <summary>
    /// Caps on the final attempt list: the restricted limit applies when RestrictedQueue is set by
    /// Plan, otherwise QueueLimit.
    /// </summary>
    public const int RestrictedQueueLimit = 24, QueueLimit = 48;
    /// <summary>
    /// The fourth part of a core route id must be one of these names, or CoreRoute throws
    /// route_mismatch.
    /// </summary>
    static readonly string[] Supported = ["vless_reality", "vless_reality_xhttp", "hysteria2", "vless_ws_tls", "shadowsocks"];
    public bool PrepareAlternates { get; init; }
    /// <summary>
    /// Holds RecentFailedRoutes keys; Plan sorts matching attempts after the others but does not
    /// remove them.
    /// </summary>
    public IReadOnlySet<string> Exclude { get; init; } = new HashSet<string>();
    public bool AdaptiveFallback { get; init; } = true;
    public string? SavedServerCountry { get; init; }
    /// <summary>
    /// Keeps the latest ApiFailure that Plan absorbed instead of throwing; it is not cleared when a
    /// later call succeeds.
    /// </summary>
    public ApiFailure? LastError { get; private set; }
    public string? ClientCountry { get; private set; }
    public string? PolicyCountry { get; private set; }
    public bool RestrictedQueue { get; private set; }
    /// <summary>
    /// Called with the core route's ingress id as soon as CoreRoute succeeds, before any attempt is
    /// labelled.
    /// </summary>
    public Action<string>? RelayIssued { get; init; }
    sealed record Context(string Profile, string? PolicyCountry, string? ClientCountry, bool Restricted);
    sealed record RelayEntry(string Ingress, long Exit, string Transport, IReadOnlyList<string> Snis, string? Strategy);

    /// <summary>
    /// An explicit non-empty desktop_path_kind wins; otherwise a non-blank ingress_id means
    /// "relay". For example, {"ingress_id":"a"} gives "relay".
    /// </summary>
    public static string PathKind(JsonNode config) => JsonFields.String(config, "desktop_path_kind") is { Length: > 0 } path
        ? path
        : string.IsNullOrWhiteSpace(JsonFields.String(config, "ingress_id")) ? "direct" : "relay";

    public static string PreferredProfile(string? lastProfile, bool sameNetwork, string? lastPathKind)
        => RestrictedNetwork.PreferredProfile(lastProfile, sameNetwork, lastPathKind, false);

    /// <summary>
    /// Adds a lowercased SNI to the route key: the server sni, else the requested sni, else empty.
    /// Plan deduplicates with this key, so one route tried with two SNIs stays as two attempts.
    /// </summary>
    public static string AttemptKey(JsonNode config)
        => RecentFailedRoutes.Key(JsonFields.Long(config, "node_id"), JsonFields.String(config, "transport"),
            JsonFields.String(config, "ingress_id"), JsonFields.String(config["server"], "host"))
           + "|" + (JsonFields.String(config["server"], "sni") ?? JsonFields.String(config, "desktop_requested_sni") ?? "").ToLowerInvariant();

    /// <summary>
    /// Maps the short aliases to full transport names and leaves every other name as it is.
    /// </summary>
    static string Canonical(string name) => name switch { "ss" => "shadowsocks", "hy2" => "hysteria2", _ => name };
    /// <summary>
    /// 401 and 403 count as refusals; Plan rethrows these instead of falling back.
    /// </summary>
    static bool Refused(ApiFailure ex) => ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    /// <summary>
    /// Returns nothing unless reuse is allowed, the plan's exit node id is positive, the plan
    /// transport is a REALITY variant, and the plan either uses strategy relay_edge_v1 or names an
    /// entry id.
    /// </summary>
    static IReadOnlyList<RelayEntry> RelayEntries(JsonNode recommendation, string? selectedTransport, string? policyCountry, bool mayReuse)
    {
        var plan = recommendation["connect_plan"];
        var exit = mayReuse && plan is JsonObject objectPlan ? JsonFields.Long(objectPlan["exit"], "node_id") : 0;
        if (exit <= 0) return [];
        var planTransport = Canonical(JsonFields.String(plan, "transport") ?? "");
        if (planTransport is not ("vless_reality" or "vless_reality_xhttp")) return [];
        if (!string.Equals(JsonFields.String(plan, "strategy_profile")?.Trim(), "relay_edge_v1", StringComparison.OrdinalIgnoreCase)
            && JsonFields.String(plan!["entry"], "id") is not { Length: > 0 }) return [];
        var strategy = JsonFields.String(plan, "strategy_profile");
        // Keeps candidates that have an id and a REALITY transport, ordered by integer priority. A
        // missing or non-integer priority sorts last, and ties keep source order. For example,
        // priorities [5, none, 1] give the order third, first, second.
        var entries = JsonFields.Array(recommendation, "ingress_candidates").OfType<JsonObject>()
            .Where(x => !string.IsNullOrWhiteSpace(JsonFields.String(x, "id"))
                        && Canonical(JsonFields.String(x, "transport") ?? "") is "vless_reality" or "vless_reality_xhttp")
            .Select((x, i) => (Node: x, Priority: x["priority"] is JsonValue value && value.TryGetValue(out int priority) ? priority : int.MaxValue, Index: i))
            .OrderBy(x => x.Priority).ThenBy(x => x.Index).Select(x => x.Node).ToList();
        // With no usable candidate, a copy of the plan's own entry is used, stamped with the plan
        // transport.
        if (entries.Count == 0 && plan!["entry"] is JsonObject entry && JsonFields.String(entry, "id") is { Length: > 0 })
        {
            var clone = (JsonObject)entry.DeepClone();
            clone["transport"] = planTransport;
            entries.Add(clone);
        }
        // Only plain vless_reality entries get a relay SNI list; the xhttp variant gets an empty
        // one. Entries are then filtered to the selected transport, if one is given.
        return entries.Select(x => new RelayEntry(
            JsonFields.String(x, "id")!.Trim(),
            exit,
            Canonical(JsonFields.String(x, "transport") ?? planTransport),
            Canonical(JsonFields.String(x, "transport") ?? planTransport) == "vless_reality"
                ? RestrictedNetwork.RelaySnis(policyCountry, x["sni_pool"] as JsonArray, JsonFields.String(x, "host"))
                : Array.Empty<string>(),
            strategy))
            .Where(x => selectedTransport == null || x.Transport == selectedTransport)
            .ToList();
    }

    /// <summary>
    /// Lazy sequence. The primary is the config without its alternates list. Each alternate is a
    /// fresh copy of the primary with up to five keys overridden and desktop_alternate set.
    /// </summary>
    public static IEnumerable<JsonObject> Attempts(JsonObject config)
    {
        var alternates = config["alternates"] as JsonArray;
        var primary = (JsonObject)config.DeepClone();
        primary.Remove("alternates");
        yield return primary;
        foreach (var alternate in (alternates ?? new()).OfType<JsonObject>())
        {
            var clone = (JsonObject)primary.DeepClone();
            foreach (var key in new[] { "server", "contract", "variant", "xray_json", "node_id" })
                if (alternate[key] is { } value) clone[key] = value.DeepClone();
            clone["desktop_alternate"] = true;
            yield return clone;
        }
    }

    /// <summary>
    /// Sets path kind from ingress_id. A direct config whose cn3.direct is JSON true gets strategy
    /// cn3_direct in place of the given one. An existing requested SNI is never overwritten.
    /// </summary>
    static void Label(JsonObject config, Context context, string source, string? strategy, string? sni)
    {
        config["desktop_profile"] = context.Profile;
        config["desktop_path_kind"] = string.IsNullOrWhiteSpace(JsonFields.String(config, "ingress_id")) ? "direct" : "relay";
        config["desktop_route_source"] = source;
        if (context.PolicyCountry != null) config["desktop_policy_country"] = context.PolicyCountry;
        if (context.ClientCountry != null) config["desktop_client_country"] = context.ClientCountry;
        if (string.IsNullOrWhiteSpace(JsonFields.String(config, "ingress_id"))
            && config["cn3"] is { } cascade && cascade["direct"]?.GetValueKind() is JsonValueKind.True)
            strategy = "cn3_direct";
        if (strategy != null) config["desktop_strategy_profile"] = strategy;
        if (sni != null && JsonFields.String(config, "desktop_requested_sni") == null) config["desktop_requested_sni"] = sni;
    }

    /// <summary>
    /// Route ids have the form ingress:node:tier:transport. For example, "in1:42:premium:hysteria2"
    /// passes only if node 42 matches any selected node and the exit filter, and the transport
    /// matches any selected one.
    /// </summary>
    async Task<JsonObject> CoreRoute(Region? region, long? selected, string? selectedTransport, string profile,
        Func<long, bool>? exitAllowed, CancellationToken ct)
    {
        var common = new Dictionary<string, string?>
        {
            ["platform"] = "windows", ["tier"] = tier, ["country"] = region?.Country, ["region"] = region?.Country,
            ["ua_profile"] = profile, ["routing_capabilities"] = "ua_dual_profile_v1", ["transport"] = selectedTransport
        };
        var wrapper = await api.Get(Query("restricted-core/route-plan", common), ct);
        var route = wrapper["route_plan"] ?? throw new InvalidDataException("route_missing");
        var id = JsonFields.String(route, "route_id") ?? throw new InvalidDataException("route_missing");
        // The split stops at four parts, so extra colons stay in the transport part, which then
        // fails the Supported check.
        var parts = id.Split(':', 4);
        if (parts.Length != 4 || parts[0].Length == 0 || !long.TryParse(parts[1], out var node) || node <= 0
            || (selected is not null && selected != node) || exitAllowed?.Invoke(node) == false
            || Array.IndexOf(["free", "boost", "premium"], parts[2]) < 0 || Array.IndexOf(Supported, parts[3]) < 0
            || (selectedTransport is not null && selectedTransport != parts[3]))
            throw new InvalidDataException("route_mismatch");
        // The runtime-config query repeats the parsed route fields so the contract returned for
        // them can be checked below.
        common["route_id"] = id;
        common["ingress_id"] = parts[0];
        common["node_id"] = node.ToString();
        common["tier"] = parts[2];
        common["transport"] = parts[3];
        common["profile_source"] = JsonFields.String(route, "profile_source");
        // A new attempt id is created on every CoreRoute call.
        common["connect_attempt_id"] = Guid.NewGuid().ToString();
        var config = await api.Get(Query("restricted-core/runtime-config", common), ct);
        var contract = config["contract"] ?? throw new InvalidDataException("contract_missing");
        // The contract must repeat each route field exactly, and a revoked, blocked, invalid or
        // unavailable validation state is rejected.
        if (JsonFields.String(contract, "route_id") != id || JsonFields.String(contract, "ingress_id") != parts[0]
            || JsonFields.Long(contract, "exit_node_id") != node || JsonFields.String(contract, "tier") != parts[2]
            || Canonical(JsonFields.String(contract, "transport") ?? "") != parts[3]
            || Array.IndexOf(["revoked", "blocked", "invalid", "unavailable"], JsonFields.String(contract, "validation_state")) >= 0)
            throw new InvalidDataException("runtime_contract_mismatch");
        // The payload is copied before it is stamped with desktop_* labels and the route fields.
        var payload = config["runtime_payload"]?.DeepClone() as JsonObject ?? throw new InvalidDataException("runtime_missing");
        payload["desktop_profile"] = profile; payload["desktop_path_kind"] = "relay";
        payload["desktop_route_source"] = "restricted_core";
        payload["desktop_strategy_profile"] = JsonFields.String(route, "route_mode") is { Length: > 0 } mode ? mode : "restricted_core_v2";
        payload["ok"] = true; payload["node_id"] = node; payload["transport"] = parts[3]; payload["ingress_id"] = parts[0]; payload["route_id"] = id;
        return payload;
    }

    /// <summary>
    /// The ordered attempts for one connect. The recommendation names the client's network and
    /// policy; a relay plan or a restricted network puts the restricted core route first, one
    /// attempt per relay SNI, and the issued config with its alternates follows. Recently failed
    /// routes go last, and the queue is cut to its limit. A failed core route falls back to the
    /// issued config only while AdaptiveFallback holds.
    /// </summary>
    public async Task<IReadOnlyList<JsonObject>> Plan(Region? region, long? selected, string? selectedTransport, string profile,
        Func<CancellationToken, Task<JsonNode?>> issue, Func<long, bool>? exitAllowed, CancellationToken ct)
    {
        // Starts as an empty object, so a failed or null recommendation still leads to planning.
        // Only refusals escape; other API failures are recorded.
        JsonNode recommendation = new JsonObject();
        try
        {
            recommendation = await api.Get(Query("restricted-core/recommendation", new Dictionary<string, string?>
            {
                ["platform"] = "windows", ["tier"] = tier, ["country"] = region?.Country, ["region"] = region?.Country
            }), ct) ?? recommendation;
        }
        catch (ApiFailure ex) when (!Refused(ex)) { LastError = ex; }
        policies?.Remember(recommendation);
        // With no client country in the recommendation, the saved server country is used.
        ClientCountry = JsonFields.String(recommendation, "client_country") ?? SavedServerCountry;
        PolicyCountry = RestrictedNetwork.PolicyCountry(ClientCountry, profile, region?.Country);
        RestrictedQueue = RestrictedNetwork.UsesRestrictedQueue(PolicyCountry, recommendation);
        var context = new Context(profile, PolicyCountry, ClientCountry, RestrictedQueue);
        var planned = new List<JsonObject>();
        var plannedExit = JsonFields.Long(recommendation["connect_plan"]?["exit"], "node_id");
        // The recommended relay plan is reused only when no node is selected or the selected node
        // is the plan's exit.
        var entries = RelayEntries(recommendation, selectedTransport, PolicyCountry, selected is null || selected == plannedExit);
        if (entries.Count > 0 || RestrictedNetwork.PrefersIngressQueue(RestrictedQueue, selectedTransport))
        {
            try
            {
                var core = await CoreRoute(region, selected, selectedTransport, profile, exitAllowed, ct);
                var ingress = JsonFields.String(core, "ingress_id")!;
                RelayIssued?.Invoke(ingress);
                // One attempt per SNI of the relay entry matching the core ingress. With no
                // matching entry, [null] yields one attempt that has no requested SNI.
                var snis = entries.FirstOrDefault(e => e.Ingress == ingress)?.Snis ?? [null];
                foreach (var sni in snis)
                {
                    var labelled = (JsonObject)core.DeepClone();
                    Label(labelled, context, "restricted_core", JsonFields.String(core, "desktop_strategy_profile"), sni);
                    planned.Add(labelled);
                }
            }
            catch (Exception ex) when (ex is ApiFailure or InvalidDataException && AdaptiveFallback)
            {
                if (ex is ApiFailure failure) LastError = failure;
                if (ex is ApiFailure refused && Refused(refused)) throw;
            }
        }
        try
        {
            // The issued config is used only when it reports ok and the restricted queue rules
            // allow it; without PrepareAlternates only the primary is kept.
            if (await issue(ct) is JsonObject config && JsonFields.Bool(config, "ok") && RestrictedNetwork.Allows(RestrictedQueue, config))
                foreach (var attempt in PrepareAlternates ? Attempts(config) : Attempts(config).Take(1))
                {
                    Label(attempt, context, "recommend", null, null);
                    planned.Add(attempt);
                }
        }
        catch (ApiFailure ex) when (planned.Count > 0 && !Refused(ex)) { LastError = ex; }
        // A route that failed lately is tried only after every fresh one.
        return planned.Where(x => JsonFields.String(x["server"], "host") != null)
            .OrderBy(x => Exclude.Contains(RecentFailedRoutes.Key(JsonFields.Long(x, "node_id"), JsonFields.String(x, "transport"),
                JsonFields.String(x, "ingress_id"), JsonFields.String(x["server"], "host"))))
            .DistinctBy(AttemptKey).Take(RestrictedQueue ? RestrictedQueueLimit : QueueLimit).ToList();
    }

    /// <summary>
    /// Drops null or empty values and escapes keys and values. For example, {"a":"x y","b":null} on
    /// "p" gives "p?a=x%20y".
    /// </summary>
    public static string Query(string path, IReadOnlyDictionary<string, string?> values)
        => path + "?" + string.Join("&", values.Where(x => !string.IsNullOrEmpty(x.Value))
            .Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value!)));
}
