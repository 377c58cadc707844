/*
 * Builds JSON objects that report connection attempts. Payload builds a detailed record. Its
 * top-level fields describe the attempt, the tier, the platform and the timing. Its nested meta
 * object gathers route details read from config, plus caller-supplied extra values. Failure-only
 * fields are added only when the attempt counts as failed. ConnectEvent builds a smaller status
 * event from the same kind of inputs. Both shorten strings with Cut and keep only connect times
 * within 0 to 600000 ms and only two-letter country codes.
 */
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public static class ClientDiagnostic
{
    public static JsonObject Payload(
        string stage,
        string attemptId,
        JsonObject? config,
        string? outcome,
        string? code,
        long? ms,
        string? region,
        bool premium,
        string appVersion,
        string installationId,
        string? country,
        bool offlineRoute,
        bool reconnect,
        DateTimeOffset at,
        string? exceptionClass = null,
        string? detail = null,
        IReadOnlyDictionary<string, string>? extra = null)
    {
        // Either condition alone marks a failure, so a "connect_failed" stage with a null outcome
        // still counts. This flag sets failure_stage and gates failure_code, exception_class and
        // meta error_code.
        var failStage = stage == "connect_failed" || outcome == "fail";
        var meta = new JsonObject { ["offline_route"] = offlineRoute };
        if (outcome != null)
        {
            meta["attempt_outcome"] = outcome;
        }

        // The top-level desktop_path_kind wins, and server.path_kind is used only when it is null.
        // The server value is also stored on its own below as server_path_kind, cut to 32
        // characters, while path_kind is stored uncut.
        var pathKind = JsonFields.String(config, "desktop_path_kind")
            ?? (config != null ? JsonFields.String(config["server"], "path_kind") : null);
        if (pathKind is { Length: > 0 })
        {
            meta["path_kind"] = pathKind;
        }

        var serverPathKind = config != null ? JsonFields.String(config["server"], "path_kind") : null;
        if (serverPathKind is { Length: > 0 })
        {
            meta["server_path_kind"] = Cut(serverPathKind, 32);
        }

        var resolvedHost = config != null ? JsonFields.String(config["server"], "host") : null;
        if (resolvedHost is { Length: > 0 })
        {
            meta["resolved_host"] = Cut(resolvedHost, 191);
        }

        // The first non-null value wins, in this order: server.sni, then contract.resolved_sni,
        // then desktop_requested_sni. A non-null empty server.sni still wins and then fails the
        // length check, so no SNI is written at all.
        var sni = (config != null ? JsonFields.String(config["server"], "sni") : null)
            ?? (config != null ? JsonFields.String(config["contract"], "resolved_sni") : null)
            ?? JsonFields.String(config, "desktop_requested_sni");
        if (sni is { Length: > 0 })
        {
            meta["selected_sni_host"] = Cut(sni, 191);
        }

        long? port = config != null ? JsonFields.Long(config["server"], "port") : null;
        if (port is > 0)
        {
            // The port is written as a string, not as a number, and only when it is positive.
            meta["server_port"] = port.Value.ToString();
        }

        var variant = config != null ? JsonFields.String(config["variant"], "label") : null;
        if (variant is { Length: > 0 })
        {
            meta["variant_label"] = Cut(variant, 64);
        }

        var profile = JsonFields.String(config, "desktop_strategy_profile");
        if (profile is { Length: > 0 })
        {
            meta["strategy_profile"] = Cut(profile, 64);
        }

        var policyCountry = JsonFields.String(config, "desktop_policy_country");
        // Only two-character values are kept, stored as given without case change or cutting.
        if (policyCountry is { Length: 2 })
        {
            meta["effective_policy_country"] = policyCountry;
        }

        var uaProfile = JsonFields.String(config, "desktop_profile");
        if (uaProfile is { Length: > 0 })
        {
            meta["ua_profile"] = uaProfile;
        }

        // Only a JSON true adds the key; false, any other kind or a missing value leaves it out
        // entirely.
        if (config?["desktop_alternate"]?.GetValueKind() == System.Text.Json.JsonValueKind.True)
        {
            meta["alternate"] = true;
        }

        // Extra entries are written after the config-derived keys, so a matching key replaces
        // them. A later failure detail can still overwrite an extra "error_code".
        foreach (var (key, value) in extra ?? new Dictionary<string, string>())
        {
            if (value != null)
            {
                meta[key] = Cut(value, 191);
            }
        }

        // A null config reports "none"; otherwise the runtime is derived from its transport.
        var runtimeKind = config == null ? "none" : RuntimeKind(config);
        var transport = (config != null ? JsonFields.String(config, "transport") : null) ?? "auto";

        // installation_id is lowercased before cutting. occurred_at is UTC to the second in
        // invariant culture, e.g. 2:05:09 pm at +02:00 becomes "...T12:05:09Z".
        var payload = new JsonObject
        {
            ["transport"] = Cut(transport, 32),
            ["connect_attempt_id"] = Cut(attemptId, 128),
            ["runtime_kind"] = runtimeKind,
            ["stage"] = Cut(stage, 32),
            ["failure_stage"] = failStage ? "connect" : "info",
            ["effective_tier"] = premium ? "premium" : "free",
            ["is_reconnect"] = reconnect,
            ["app_platform"] = "windows",
            ["app_version"] = Cut(appVersion, 32),
            ["installation_id"] = Cut(installationId.ToLowerInvariant(), 128),
            ["occurred_at"] = at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            ["meta"] = meta,
        };
        // On non-failure stages a supplied code, exceptionClass or detail is dropped silently.
        if (failStage && !string.IsNullOrEmpty(code))
        {
            payload["failure_code"] = Cut(code, 64);
        }
        if (failStage && !string.IsNullOrEmpty(exceptionClass))
        {
            payload["exception_class"] = Cut(exceptionClass, 64);
        }
        if (failStage && !string.IsNullOrEmpty(detail))
        {
            // The detail goes into meta as error_code, cut to 120 characters, not onto the top
            // level.
            meta["error_code"] = Cut(detail, 120);
        }

        long? nodeId = config != null ? JsonFields.Long(config, "node_id") : null;
        if (nodeId is > 0)
        {
            // A positive node id is reported twice, under node_id and exit_node_id.
            payload["node_id"] = nodeId.Value;
            payload["exit_node_id"] = nodeId.Value;
        }

        var routeId = config != null ? JsonFields.String(config, "route_id") : null;
        if (routeId is { Length: > 0 })
        {
            payload["route_id"] = Cut(routeId, 191);
        }

        var ingressId = config != null ? JsonFields.String(config, "ingress_id") : null;
        if (ingressId is { Length: > 0 })
        {
            payload["ingress_id"] = Cut(ingressId, 191);
        }

        if (!string.IsNullOrEmpty(region))
        {
            payload["selected_region"] = Cut(region, 32);
        }

        // Values outside 0 to 600000 ms are omitted rather than clamped, e.g. 700000 or -1 give no
        // connect_time_ms.
        if (ms is >= 0 and <= 600_000)
        {
            payload["connect_time_ms"] = ms;
        }

        if (country is { Length: 2 })
        {
            // For example, "no" becomes "NO"; any other length, including null, is omitted.
            payload["client_country"] = country.ToUpperInvariant();
        }

        var candidateSource = JsonFields.String(config, "desktop_route_source");
        if (candidateSource is { Length: > 0 })
        {
            payload["candidate_source"] = Cut(candidateSource, 64);
        }

        // For the probe_succeeded stage, the same in-range ms is copied into two extra timing keys
        // besides connect_time_ms.
        if (stage == "probe_succeeded" && ms is >= 0 and <= 600_000)
        {
            payload["tap_to_probe_success_ms"] = ms;
            payload["tap_to_connected_ms"] = ms;
        }

        return payload;
    }

    /// <summary>
    /// Only "hysteria2" and "shadowsocks" map to "sing-box". Any other transport, including a
    /// missing one, maps to "xray".
    /// </summary>
    public static string RuntimeKind(JsonNode? config)
    {
        var transport = JsonFields.String(config, "transport");
        return transport is "hysteria2" or "shadowsocks" ? "sing-box" : "xray";
    }

    /// <summary>
    /// appVersion appears twice, as app_version and as meta.app_build. Here SNI falls back only to
    /// desktop_requested_sni and skips contract.resolved_sni. errorCode is added whenever
    /// non-empty, with no failure check.
    /// </summary>
    public static JsonObject ConnectEvent(
        string status,
        JsonObject? config,
        long? ms,
        string? errorCode,
        string? country,
        string appVersion,
        string attemptId)
    {
        var payload = new JsonObject
        {
            ["transport"] = Cut((config != null ? JsonFields.String(config, "transport") : null) ?? "auto", 32),
            ["status"] = status,
            ["app_platform"] = "windows",
            ["app_version"] = Cut(appVersion, 32),
            ["meta"] = new JsonObject
            {
                ["connect_attempt_id"] = Cut(attemptId, 128),
                ["app_build"] = Cut(appVersion, 32),
            },
        };
        long? nodeId = config != null ? JsonFields.Long(config, "node_id") : null;
        if (nodeId is > 0)
        {
            payload["node_id"] = nodeId.Value;
        }

        if (!string.IsNullOrEmpty(errorCode))
        {
            payload["error_code"] = Cut(errorCode, 64);
        }

        if (ms is >= 0 and <= 600_000)
        {
            payload["connect_time_ms"] = ms;
        }

        if (country is { Length: 2 })
        {
            payload["client_country"] = country.ToUpperInvariant();
        }

        var sni = (config != null ? JsonFields.String(config["server"], "sni") : null) ?? JsonFields.String(config, "desktop_requested_sni");
        if (sni is { Length: > 0 })
        {
            payload["sni_hostname"] = Cut(sni, 191);
        }

        return payload;
    }

    /// <summary>
    /// Keeps the first max characters, e.g. Cut("abcdef", 4) gives "abcd"; shorter text is returned
    /// unchanged.
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];
}
