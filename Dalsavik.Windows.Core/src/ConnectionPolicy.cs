/*
 * Holds the timing and probe settings for connecting to entry candidates, starting from one of two
 * built-in profiles. Apply chooses a baseline, either the one passed in or the one named by the
 * JSON "profile" field. It then overlays any numeric, boolean or array fields found in a settings
 * object under snake_case or camelCase keys, and passes the result through Clamped. Clamped bounds
 * every numeric field and filters the probe lists. Derived properties turn the second-valued
 * fields into TimeSpans for probe passes and connect requests.
 */
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

/// <summary>Adaptive entry-connection timing policy. Immutable value.</summary>
public sealed record ConnectionPolicy
{
    /// <summary>
    /// Apply never reads a profile into this property, so it always keeps the baseline's value,
    /// even when the JSON "profile" field chose that baseline.
    /// </summary>
    public string Profile { get; init; } = "standard";
    /// <summary>
    /// The fast pair feeds FirstProbeTimeout and the plain pair feeds ProbeTimeout; all four are in
    /// seconds.
    /// </summary>
    public double FastProbeRequestTimeout { get; init; }
    public double FastProbeResourceTimeout { get; init; }
    public double ProbeRequestTimeout { get; init; }
    public double ProbeResourceTimeout { get; init; }
    public int RequiredProbeSuccesses { get; init; }
    public bool FastFailoverEnabled { get; init; } = true;
    public double RecoveryPassDelay { get; init; }
    public bool LastResortRevalidation { get; init; } = true;
    public double HealthCheckInterval { get; init; }
    public int HealthFailuresBeforeRecovery { get; init; }
    /// <summary>
    /// After Clamped, each probe list is either null or a fresh copy of two to twelve valid probes,
    /// at least one of them marked "global".
    /// </summary>
    public JsonArray? RestrictedProbes { get; init; }
    public JsonArray? StandardProbes { get; init; }
    /// <summary>
    /// Clamped drops null or empty labels and keeps at most the first six.
    /// </summary>
    public string[]? FastProbeLabels { get; init; }
    /// <summary>
    /// A value of zero or less survives Clamped as 0, while any positive value is held to 2..40.
    /// </summary>
    public int MaxCandidates { get; init; }
    public double AttemptBudgetSeconds { get; init; }
    public double CandidateBudgetSeconds { get; init; }
    public bool AdaptiveRestrictedFallback { get; init; } = true;
    public bool RefreshAfterExhaustion { get; init; } = true;
    public double RecommendDeadlineSeconds { get; init; }
    public bool PreflightEnabled { get; init; } = true;
    /// <summary>
    /// Clamped holds this value to 1..5 seconds and caps PreflightFirstWaitSeconds at it.
    /// </summary>
    public double PreflightTimeoutSeconds { get; init; } = 2.5;
    public double PreflightFirstWaitSeconds { get; init; } = 1.0;
    /// <summary>Exit country the client asks for; no built-in or observed setting names one.</summary>
    public string? PreferredExitCountryCode { get; init; }

    /// <summary>
    /// Leaves MaxCandidates, AttemptBudgetSeconds and RecommendDeadlineSeconds at 0 and sets no
    /// probe lists. ProbeTimeout is max(4,6) = 6 s, and the 45 s candidate budget gives
    /// ConnectRequestTimeout = 45 s. FinalCandidateTimeout is max(45, FullPassSeconds 45) = 45 s.
    /// </summary>
    public static readonly ConnectionPolicy Standard = new()
    {
        Profile = "standard",
        FastProbeRequestTimeout = 2,
        FastProbeResourceTimeout = 3,
        ProbeRequestTimeout = 4,
        ProbeResourceTimeout = 6,
        RequiredProbeSuccesses = 2,
        FastFailoverEnabled = true,
        RecoveryPassDelay = 3,
        LastResortRevalidation = true,
        HealthCheckInterval = 10,
        HealthFailuresBeforeRecovery = 2,
        CandidateBudgetSeconds = 45,
    };

    /// <summary>
    /// ProbeTimeout is 12 s, so FullPassSeconds is 12*3+20 = 56. The 20 s candidate budget gives
    /// ConnectRequestTimeout = 20 s, while the last candidate gets max(20, 56) = 56 s.
    /// </summary>
    public static readonly ConnectionPolicy LongHaul = new()
    {
        Profile = "long_haul",
        FastProbeRequestTimeout = 6,
        FastProbeResourceTimeout = 8,
        ProbeRequestTimeout = 8,
        ProbeResourceTimeout = 12,
        RequiredProbeSuccesses = 1,
        FastFailoverEnabled = true,
        RecoveryPassDelay = 2,
        LastResortRevalidation = false,
        HealthCheckInterval = 20,
        HealthFailuresBeforeRecovery = 3,
        RecommendDeadlineSeconds = 6,
        CandidateBudgetSeconds = 20,
    };

    /// <summary>
    /// Any other string, including null or an empty string, selects Standard.
    /// </summary>
    public static ConnectionPolicy BuiltIn(string profile) =>
        profile == "long_haul" ? LongHaul : Standard;

    /// <summary>Combined budget for one full probe pass.</summary>
    public TimeSpan ProbeTimeout =>
        TimeSpan.FromSeconds(Math.Max(ProbeRequestTimeout, ProbeResourceTimeout));

    /// <summary>Quick first-failover pass.</summary>
    public TimeSpan FirstProbeTimeout =>
        TimeSpan.FromSeconds(Math.Max(FastProbeRequestTimeout, FastProbeResourceTimeout));

    /// <summary>HTTP request timeout for the connect command.</summary>
    public TimeSpan ConnectRequestTimeout =>
        TimeSpan.FromSeconds(
            CandidateBudgetSeconds > 0 && double.IsFinite(CandidateBudgetSeconds)
                ? Math.Clamp(CandidateBudgetSeconds, 15, 120)
                : FullPassSeconds);

    /// <summary>The service's connect budget in milliseconds, before its own 2 s margin.</summary>
    public int ConnectTimeoutMs => (int)ConnectRequestTimeout.TotalMilliseconds;

    /// <summary>Request timeout for the last candidate in the list.</summary>
    public TimeSpan FinalCandidateTimeout =>
        TimeSpan.FromSeconds(Math.Max(ConnectRequestTimeout.TotalSeconds, FullPassSeconds));

    /// <summary>
    /// Three full probe passes plus 20 s, kept within 45..120. A 6 s pass gives 38, which is raised
    /// to 45, and a 40 s pass gives 140, which is cut to 120. It is used whenever
    /// CandidateBudgetSeconds is zero or not finite.
    /// </summary>
    private double FullPassSeconds =>
        Math.Min(120.0, Math.Max(45.0, ProbeTimeout.TotalSeconds * 3 + 20));

    /// <summary>Default connect request timeout; largest for the final candidate.</summary>
    public TimeSpan RequestTimeout(bool finalCandidate) =>
        finalCandidate ? FinalCandidateTimeout : ConnectRequestTimeout;

    /// <summary>Returns a copy with every field clamped to a safe range.</summary>
    public ConnectionPolicy Clamped()
    {
        // Inside Clamped this local function takes the place of the static Bound. It follows the
        // same rule: NaN and both infinities map to the lower bound, not the upper.
        double Bound(double value, double low, double high)
        {
            if (!double.IsFinite(value)) return low;
            return Math.Min(high, Math.Max(low, value));
        }

        // The request timeout is bounded first so the resource timeout can be raised to at least
        // it. For example, a fast request of 12 and a fast resource of 5 become 12 and 12.
        var fastRequest = Bound(FastProbeRequestTimeout, 1.5, 15);
        var probeRequest = Bound(ProbeRequestTimeout, 3, 20);
        // The preflight timeout is bounded first because it caps the first wait. A timeout of 1.5
        // with a wait of 3 leaves the wait at 1.5.
        var preflight = Bound(PreflightTimeoutSeconds, 1, 5);
        // The copy leaves Profile, PreferredExitCountryCode and every boolean untouched.
        return this with
        {
            FastProbeRequestTimeout = fastRequest,
            FastProbeResourceTimeout = Math.Max(fastRequest, Bound(FastProbeResourceTimeout, 2, 20)),
            ProbeRequestTimeout = probeRequest,
            ProbeResourceTimeout = Math.Max(probeRequest, Bound(ProbeResourceTimeout, 4, 30)),
            RequiredProbeSuccesses = Math.Clamp(RequiredProbeSuccesses, 1, 3),
            RecoveryPassDelay = Bound(RecoveryPassDelay, 0, 10),
            HealthCheckInterval = Bound(HealthCheckInterval, 5, 120),
            HealthFailuresBeforeRecovery = Math.Clamp(HealthFailuresBeforeRecovery, 1, 10),
            RestrictedProbes = UsableProbes(RestrictedProbes),
            StandardProbes = UsableProbes(StandardProbes),
            FastProbeLabels = FastProbeLabels?.Where(x => !string.IsNullOrEmpty(x)).Take(6).ToArray(),
            MaxCandidates = MaxCandidates <= 0 ? 0 : Math.Clamp(MaxCandidates, 2, 40),
            AttemptBudgetSeconds = AttemptBudgetSeconds <= 0 || !double.IsFinite(AttemptBudgetSeconds)
                ? 0 : Math.Clamp(AttemptBudgetSeconds, 20, 300),
            CandidateBudgetSeconds = CandidateBudgetSeconds <= 0 || !double.IsFinite(CandidateBudgetSeconds)
                ? 0 : Math.Clamp(CandidateBudgetSeconds, 15, 120),
            RecommendDeadlineSeconds = RecommendDeadlineSeconds <= 0 || !double.IsFinite(RecommendDeadlineSeconds)
                ? 0 : Math.Clamp(RecommendDeadlineSeconds, 3, 20),
            PreflightTimeoutSeconds = preflight,
            PreflightFirstWaitSeconds = Math.Min(preflight, Bound(PreflightFirstWaitSeconds, 0, 3)),
        };
    }

    /// <summary>
    /// The nodes are cloned because a System.Text.Json node can belong to only one parent. Putting
    /// the originals into a new JsonArray would throw while the source array still owns them.
    /// </summary>
    private static JsonArray? UsableProbes(JsonArray? list)
    {
        if (list == null) return null;
        // Elements that are not objects are dropped silently. Take runs after Where, so it keeps
        // the first twelve valid probes, not the first twelve entries.
        var normalised = list.OfType<JsonObject>().Where(ProbeIsValid).Take(12).ToArray();
        // A list that fails here becomes null rather than falling back to the baseline list.
        if (normalised.Length < 2) return null;
        if (!normalised.Any(x => JsonFields.Bool(x, "global"))) return null;
        return new JsonArray(normalised.Select(x => x.DeepClone()).ToArray());
    }

    /// <summary>
    /// Status codes must be JSON integers in 100..599. [200, 204] passes, but [200, "204"] and
    /// [200.0] fail, because the string is not a Number kind and int.TryParse rejects "200.0".
    /// </summary>
    private static bool ProbeIsValid(JsonObject probe)
    {
        var label = JsonFields.String(probe, "label");
        if (string.IsNullOrEmpty(label) || label.Length > 32) return false;
        // TryCreate rejects a null or relative string, so a missing "url" fails here.
        if (!Uri.TryCreate(JsonFields.String(probe, "url"), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host)) return false;
        // The camelCase key is read only when the snake key is absent. A snake key holding a
        // non-array value still makes the probe invalid.
        var codes = (probe["accepted_status_codes"] ?? probe["acceptedStatusCodes"]) as JsonArray;
        if (codes is not { Count: > 0 }) return false;
        return codes.All(node => node is JsonValue v
                             && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                             && int.TryParse(v.ToJsonString(), out var value)
                             && value is >= 100 and <= 599);
    }

    /// <summary>Folds an observed-settings object over a baseline.</summary>
    public static ConnectionPolicy Apply(JsonObject? entry, ConnectionPolicy? baseline = null)
    {
        // The entry's profile string is consulted only when no baseline is given.
        var policy = baseline ?? BuiltIn(entry == null ? null : JsonFields.String(entry, "profile"));
        // A null entry returns the baseline unchanged and does not pass through Clamped.
        if (entry == null) return policy;
        // Out-of-range JSON numbers are bounded by Clamped instead of being rejected. Label
        // elements that are not strings become "", which Clamped then drops.
        return (policy with
        {
            FastProbeRequestTimeout = Num("fast_probe_request_timeout") ?? policy.FastProbeRequestTimeout,
            FastProbeResourceTimeout = Num("fast_probe_resource_timeout") ?? policy.FastProbeResourceTimeout,
            ProbeRequestTimeout = Num("probe_request_timeout") ?? policy.ProbeRequestTimeout,
            ProbeResourceTimeout = Num("probe_resource_timeout") ?? policy.ProbeResourceTimeout,
            RequiredProbeSuccesses = Int("required_probe_successes") ?? policy.RequiredProbeSuccesses,
            FastFailoverEnabled = Bool("fast_failover_enabled") ?? policy.FastFailoverEnabled,
            RecoveryPassDelay = Num("recovery_pass_delay") ?? policy.RecoveryPassDelay,
            LastResortRevalidation = Bool("last_resort_revalidation") ?? policy.LastResortRevalidation,
            HealthCheckInterval = Num("health_check_interval") ?? policy.HealthCheckInterval,
            HealthFailuresBeforeRecovery = Int("health_failures_before_recovery") ?? policy.HealthFailuresBeforeRecovery,
            RestrictedProbes = Node("restricted_probes") as JsonArray ?? policy.RestrictedProbes,
            StandardProbes = Node("standard_probes") as JsonArray ?? policy.StandardProbes,
            FastProbeLabels = Node("fast_probe_labels") is JsonArray labels
                ? labels.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToArray()
                : policy.FastProbeLabels,
            MaxCandidates = Int("max_candidates") ?? policy.MaxCandidates,
            AttemptBudgetSeconds = Num("attempt_budget_seconds") ?? policy.AttemptBudgetSeconds,
            CandidateBudgetSeconds = Num("candidate_budget_seconds") ?? policy.CandidateBudgetSeconds,
            AdaptiveRestrictedFallback = Bool("adaptive_restricted_fallback") ?? policy.AdaptiveRestrictedFallback,
            RefreshAfterExhaustion = Bool("refresh_after_exhaustion") ?? policy.RefreshAfterExhaustion,
            RecommendDeadlineSeconds = Num("recommend_deadline_seconds") ?? policy.RecommendDeadlineSeconds,
            PreflightEnabled = Bool("preflight_enabled") ?? policy.PreflightEnabled,
            PreflightTimeoutSeconds = Num("preflight_timeout_seconds") ?? policy.PreflightTimeoutSeconds,
            PreflightFirstWaitSeconds = Num("preflight_first_wait_seconds") ?? policy.PreflightFirstWaitSeconds,
        }).Clamped();

        // Snake-case lookup with a camelCase fallback (keys come off the wire).
        JsonNode? Node(string snake)
        {
            // A key holding JSON null counts as absent. It then falls through to the camelCase
            // form, built by upper-casing each later segment's first letter: "max_candidates"
            // becomes "maxCandidates".
            if (entry[snake] is { } node) return node;
            var parts = snake.Split('_');
            return entry[parts[0] + string.Concat(parts.Skip(1).Select(x => char.ToUpperInvariant(x[0]) + x[1..]))];
        }

        // Only JSON numbers count, so a string such as "5" yields null and the baseline value
        // stays.
        double? Num(string key) =>
            Node(key) is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

        // Math.Round defaults to round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
        int? Int(string key) =>
            Num(key) is { } d ? (int)Math.Round(d) : null;

        // Only JSON true and false count; "true" or 1 yields null and keeps the baseline flag.
        bool? Bool(string key) =>
            Node(key)?.GetValueKind() switch
            {
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                _ => null,
            };
    }

    /// <summary>
    /// Same clamping rule as the local function in Clamped, with non-finite values mapped to the
    /// lower bound. Code elsewhere in the assembly can reach it.
    /// </summary>
    internal static double Bound(double value, double low, double high)
    {
        if (!double.IsFinite(value)) return low;
        return Math.Min(high, Math.Max(low, value));
    }
}
