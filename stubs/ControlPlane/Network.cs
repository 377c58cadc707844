// Stand-in for the Dalsavik backend control plane (not the real service): regions, nodes, quota,
// config issuance, restricted-core routes, the route manifest and the route recommendation.
using System.Buffers.Text;
using System.Text.Json.Nodes;

namespace Dalsavik.ControlPlaneStub;

public sealed partial class Stub
{
    sealed class Session { public long Id; public long? Account; public bool Stopped; }

    static readonly Region[] Regions =
    [
        new("NL", "free", "Netherlands", "Нидерланды", "🇳🇱"), new("DE", "free", "Germany", "Германия", "🇩🇪"),
        new("DE", "premium", "Germany", "Германия", "🇩🇪"), new("US", "premium", "United States", "США", "🇺🇸"),
        new("GB", "premium", "United Kingdom", "Великобритания", "🇬🇧"), new("JP", "premium", "Japan", "Япония", "🇯🇵"),
        new("SE", "boost", "Sweden", "Швеция", "🇸🇪")
    ];
    static readonly Node[] Nodes = [new(1, "NL", "free"), new(2, "DE", "free"), new(3, "DE", "premium"), new(4, "US", "premium"), new(5, "GB", "premium"), new(6, "JP", "premium"), new(7, "SE", "boost")];
    static readonly Ingress[] Ingresses = [new("edge-a", 1, false), new("edge-b", 2, false), new("edge-retired", 9, true)];
    static readonly Dictionary<string, int> Ports = new() { ["vless_reality"] = 443, ["vless_reality_xhttp"] = 8443, ["vless_ws_tls"] = 2083, ["shadowsocks"] = 8388, ["hysteria2"] = 4443 };
    static readonly string[] Restricted = ["RU", "IR", "CN"];
    static readonly long FreeLimit = long.TryParse(Environment.GetEnvironmentVariable("DALSAVIK_STUB_FREE_LIMIT_BYTES"), out var l) ? l : 5L << 30;
    readonly Dictionary<string, long> usage = [];
    readonly Dictionary<string, Session> sessions = [];

    // Node and relay-entry hosts: DALSAVIK_STUB_NODE_HOST with "{name}" replaced by node1…/edge-a…
    // (default "{name}.test"); a value without "{name}" points every node at that one host.
    static string Host(string name) => Env("DALSAVIK_STUB_NODE_HOST", "{name}.test").Replace("{name}", name);
    /// <summary>
    /// Cover names always end in .test, a name reserved for testing that the public DNS does not
    /// resolve. Unlike Host, they ignore DALSAVIK_STUB_NODE_HOST. They serve as the REALITY
    /// serverName, the relay sni_pool and resolved_sni.
    /// </summary>
    static string Cover(string name) => name + "-cover.test";
    static IEnumerable<Ingress> Live => Ingresses.Where(i => !i.Revoked).OrderBy(i => i.Priority);
    static string Canonical(string? t) => t switch { "ss" => "shadowsocks", "hy2" => "hysteria2", _ => t ?? "" };
    static string Month(DateTimeOffset at) => at.ToString("yyyy-MM");

    // The same choice the client makes (NodeSelection): premium takes a boost/premium node, then
    // falls back to a free one; other tiers need an exact match.
    static Node? Pick(string? country, string tier)
    {
        var same = Nodes.Where(n => n.Country.Equals(country, StringComparison.OrdinalIgnoreCase)).ToList();
        return same.FirstOrDefault(n => tier == "premium" ? n.MinTier is "premium" or "boost" : n.MinTier == tier)
               ?? (tier == "premium" ? same.FirstOrDefault(n => n.MinTier == "free") : null);
    }

    string Plan(Account? a) => a?.Premium == true ? "premium" : "free";
    long Used(string device, string plan) => usage.GetValueOrDefault($"{device}:{plan}:{Month(DateTimeOffset.UtcNow)}");

    // Issues an Xray outbound tagged "proxy" plus the config object around it. Credentials are
    // derived from the owner and node with this process's key, so a repeated request gets the same.
    JsonObject Config(Node node, string tier, string transport, Ingress? via, string owner, long? session)
    {
        var name = via?.Id ?? "node" + node.Id;
        var host = Host(name);
        var port = Ports[transport];
        var sni = transport.StartsWith("vless_reality") ? Cover(name) : host;
        var secret = Mac($"{owner}:{node.Id}");
        var uuid = new Guid(secret.AsSpan(0, 16)).ToString();
        var password = Convert.ToBase64String(secret.AsSpan(16, 16));
        var reality = new JsonObject { ["serverName"] = sni, ["fingerprint"] = "chrome", ["publicKey"] = Base64Url.EncodeToString(Mac("reality:" + name)), ["shortId"] = Convert.ToHexString(Mac("sid:" + name).AsSpan(0, 8)).ToLowerInvariant() };
        var server = new JsonObject { ["address"] = host, ["port"] = port };
        var protocol = transport.StartsWith("vless") ? "vless" : transport;
        if (protocol == "vless") server["users"] = new JsonArray(transport == "vless_reality" ? new JsonObject { ["id"] = uuid, ["flow"] = "xtls-rprx-vision", ["encryption"] = "none" } : new JsonObject { ["id"] = uuid, ["encryption"] = "none" });
        else server["password"] = password;
        if (protocol == "shadowsocks") server["method"] = "chacha20-ietf-poly1305";
        if (protocol == "hysteria2") server["obfs"] = new JsonObject { ["type"] = "salamander", ["password"] = Convert.ToHexString(secret.AsSpan(0, 8)) };
        JsonObject stream = transport switch
        {
            "vless_reality" => new() { ["network"] = "tcp", ["security"] = "reality", ["realitySettings"] = reality },
            "vless_reality_xhttp" => new() { ["network"] = "xhttp", ["security"] = "reality", ["realitySettings"] = reality, ["xhttpSettings"] = new JsonObject { ["path"] = "/x", ["mode"] = "auto" } },
            "vless_ws_tls" => new() { ["network"] = "ws", ["security"] = "tls", ["tlsSettings"] = new JsonObject { ["serverName"] = sni }, ["wsSettings"] = new JsonObject { ["path"] = "/ws", ["headers"] = new JsonObject { ["Host"] = sni } } },
            "shadowsocks" => new() { ["network"] = "tcp" },
            _ => new() { ["tlsSettings"] = new JsonObject { ["serverName"] = sni } }
        };
        var outbound = new JsonObject { ["tag"] = "proxy", ["protocol"] = protocol, ["settings"] = new JsonObject { [protocol == "vless" ? "vnext" : "servers"] = new JsonArray(server) }, ["streamSettings"] = stream };
        var xray = new JsonObject { ["outbounds"] = new JsonArray(outbound, new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }) };
        var config = new JsonObject
        {
            ["ok"] = true, ["server"] = new JsonObject { ["host"] = host, ["port"] = port, ["sni"] = sni, ["path_kind"] = via is null ? "direct" : "relay" },
            ["transport"] = transport, ["node_id"] = node.Id, ["ingress_id"] = via?.Id ?? "", ["route_id"] = $"{via?.Id ?? "direct"}:{node.Id}:{tier}:{transport}",
            ["variant"] = new JsonObject { ["label"] = $"{name}/{transport}" }, ["xray_json"] = xray.ToJsonString()
        };
        if (session is { } id) config["session_id"] = id;
        return config;
    }

    // Hedged requests can arrive twice: an open session with the same key is handed out again.
    long Open(string key, long? account)
    {
        if (sessions.TryGetValue(key, out var s) && !s.Stopped) return s.Id;
        sessions[key] = s = new Session { Id = NextId(), Account = account };
        return s.Id;
    }

    // Tier asked for, lowered to free when the caller has no premium; node as the client picks it.
    (string Tier, Node? Node, IResult? Error) Route(HttpContext c, Account? a)
    {
        var tier = Q(c, "tier") ?? "free";
        if (tier is not ("free" or "premium" or "boost")) return (tier, null, Fail(422, "invalid_tier"));
        if (tier != "free" && a?.Premium != true) tier = "free";
        var country = Q(c, "region") ?? Q(c, "country");
        return Pick(country, tier) is { } node ? (node.MinTier, node, null) : (tier, null, NoNode(country));
    }

    static IResult NoNode(string? country) => Nodes.Any(n => n.Country.Equals(country, StringComparison.OrdinalIgnoreCase)) ? Fail(403, "premium_required") : Fail(404, "region_unavailable");

    public void MapNetwork()
    {
        On("GET", "regions/catalog", 1, (c, b, a) => Ok(new
        {
            ok = true,
            regions = Regions.Select(r => new { region_code = r.Code, tier_group = r.Tier, country_name = new { en = r.En, ru = r.Ru }, flag_emoji = r.Flag, locked = r.Tier != "free" && a?.Premium != true, visible = true, available = true })
        }));
        On("GET", "nodes/list", 1, (c, b, a) => Ok(new { ok = true, nodes = Nodes.Select(n => new { id = n.Id, country = n.Country, min_tier = n.MinTier, active = true }) }));
        On("POST", "desktop/quota", 1, (c, b, a) =>
        {
            if (Identify(b, out var device) is { } error) return error;
            var plan = Plan(a);
            var used = Used(device.Id, plan);
            long? limit = plan == "premium" ? null : FreeLimit;
            var now = DateTimeOffset.UtcNow;
            return Ok(new
            {
                ok = true, plan, used_bytes = used, limit_bytes = limit, remaining_bytes = limit is null ? (long?)null : Math.Max(0, limit.Value - used),
                exhausted = limit is not null && used >= limit, enforced = true, resets_at = Iso(new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1)), boost_until = (string?)null
            });
        });
        On("POST", "desktop/config", 1, (c, b, a) =>
        {
            if (Identify(b, out var device) is { } error) return error;
            if (Pick(Str(b, "region")?.Trim(), Plan(a)) is not { } node) return NoNode(Str(b, "region")?.Trim());
            if (a?.Premium != true && Used(device.Id, "free") >= FreeLimit) return Fail(402, "traffic_exhausted");
            var transport = Canonical(Str(b, "transport")) is { } t && Ports.ContainsKey(t) ? t : "vless_reality";
            var owner = a is null ? "device:" + device.Id : "account:" + a.Id;
            return Ok(Config(node, node.MinTier, transport, null, owner, Open($"{owner}|{device.Id}|{node.Id}|{transport}", a?.Id)));
        });
        On("GET", "restricted-core/route-plan", 1, (c, b, a) =>
        {
            var (tier, node, error) = Route(c, a);
            if (error is not null) return error;
            var transport = Canonical(Q(c, "transport") ?? "vless_reality");
            if (!Ports.ContainsKey(transport)) return Fail(422, "unsupported_transport");
            var restricted = Q(c, "ua_profile") == "restricted";
            return Ok(new
            {
                ok = true,
                route_plan = new { route_id = $"{Live.First().Id}:{node!.Id}:{tier}:{transport}", profile_source = restricted ? "restricted" : "standard", route_mode = restricted ? "restricted_core_v2" : "relay_edge_v1" }
            });
        });
        // Re-checks the route against the query and the caller; a revoked entry comes back with
        // validation_state "revoked" and no payload.
        On("GET", "restricted-core/runtime-config", 1, (c, b, a) =>
        {
            var parts = (Q(c, "route_id") ?? "").Split(':');
            if (parts.Length != 4 || parts[0] != Q(c, "ingress_id") || parts[1] != Q(c, "node_id") || parts[2] != Q(c, "tier") || parts[3] != Canonical(Q(c, "transport"))
                || Ingresses.FirstOrDefault(i => i.Id == parts[0]) is not { } ingress || Nodes.FirstOrDefault(n => n.Id.ToString() == parts[1]) is not { } node
                || node.MinTier != parts[2] || !Ports.ContainsKey(parts[3]))
                return Fail(422, "route_invalid");
            if (node.MinTier != "free" && a?.Premium != true) return Fail(403, "premium_required");
            var contract = new JsonObject { ["route_id"] = Q(c, "route_id"), ["ingress_id"] = ingress.Id, ["exit_node_id"] = node.Id, ["tier"] = node.MinTier, ["transport"] = parts[3], ["validation_state"] = ingress.Revoked ? "revoked" : "valid", ["resolved_sni"] = Cover(ingress.Id) };
            if (ingress.Revoked) return Ok(new { ok = true, contract, runtime_payload = (object?)null });
            var owner = a is null ? "guest" : "account:" + a.Id;
            var config = Config(node, node.MinTier, parts[3], ingress, owner, Open($"{owner}|{Q(c, "connect_attempt_id")}|{Q(c, "route_id")}", a?.Id));
            config["contract"] = contract.DeepClone();
            return Ok(new { ok = true, contract, runtime_payload = new { config } });
        });
        On("GET", "restricted-core/recommendation", 1, (c, b, a) =>
        {
            var (tier, node, error) = Route(c, a);
            if (error is not null) return error;
            var client = Env("DALSAVIK_STUB_CLIENT_COUNTRY", "US").ToUpperInvariant();
            var relay = Restricted.Contains(client);
            JsonObject entry(Ingress i) => new() { ["id"] = i.Id, ["transport"] = "vless_reality", ["priority"] = i.Priority, ["host"] = Host(i.Id), ["sni_pool"] = new JsonArray(Cover(i.Id)) };
            var plan = new JsonObject { ["exit"] = new JsonObject { ["node_id"] = node!.Id }, ["transport"] = "vless_reality", ["tier"] = tier, ["strategy_profile"] = relay ? "relay_edge_v1" : "direct_v1" };
            if (relay) plan["entry"] = entry(Live.First());
            return Ok(new
            {
                ok = true, client_country = client, connect_plan = plan,
                ingress_candidates = relay ? new JsonArray(Live.Select(i => (JsonNode)entry(i)).ToArray()) : [],
                connection_policies = new JsonObject
                {
                    ["default"] = new JsonObject { ["profile"] = "standard", ["candidate_budget_seconds"] = 45, ["preflight_enabled"] = true },
                    ["RU"] = new JsonObject { ["profile"] = "long_haul", ["adaptive_restricted_fallback"] = true, ["max_candidates"] = 12 },
                    ["CN"] = new JsonObject { ["profile"] = "long_haul", ["candidate_budget_seconds"] = 20, ["recommend_deadline_seconds"] = 6 }
                },
                path_quality_probe = new { enabled = true, ping_interval_s = 600, download_interval_s = 1800, download_bytes = 2_000_000 }
            });
        });
        On("GET", "restricted-routes/manifest", 1, (c, b, a) =>
        {
            var lane = a?.Premium == true ? "premium" : "free";
            var owner = a is null ? "guest" : "account:" + a.Id;
            var offline = new JsonArray();
            if (Q(c, "include_offline_configs") == "1")
                foreach (var node in Nodes.Where(n => n.MinTier == lane))
                    foreach (var transport in new[] { "vless_reality", "vless_reality_xhttp" })
                    {
                        var via = Live.First();
                        var config = Config(node, lane, transport, via, owner, null);
                        if (offline.Count < 12)
                            offline.Add(new JsonObject { ["route_id"] = Str(config, "route_id"), ["ingress_id"] = via.Id, ["node_id"] = node.Id, ["transport"] = transport, ["tier"] = lane, ["region"] = node.Country, ["config"] = config });
                    }
            return Ok(new
            {
                ok = true, effective_tier = a is null ? "guest" : lane, revoked_ingress_ids = Ingresses.Where(i => i.Revoked).Select(i => i.Id),
                offline_configs = offline, api_endpoints = new[] { Base.AbsoluteUri }, refresh_after_s = 21600, emergency_refresh_s = 900
            });
        });
        On("POST", "sessions/stop", 2, (c, b, a) =>
        {
            var session = sessions.Values.FirstOrDefault(s => s.Id == Num(b, "session_id") && s.Account == a!.Id);
            if (session is null) return Fail(404, "session_not_found");
            session.Stopped = true;
            return Ok(new { ok = true });
        });
        if (Hooks)
            On("POST", "stub/usage", 0, (c, b, _) =>
            {
                var key = $"{(Str(b, "device_id") ?? "").Trim().ToLowerInvariant()}:{Str(b, "plan") ?? "free"}:{Month(DateTimeOffset.UtcNow)}";
                usage[key] = usage.GetValueOrDefault(key) + Num(b, "bytes");
                return Ok(new { ok = true, used_bytes = usage[key] });
            });
    }
}
