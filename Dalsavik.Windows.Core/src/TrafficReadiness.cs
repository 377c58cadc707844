/*
 * Chooses HTTPS probe targets and decides whether traffic through a connection actually flows.
 * Targets come from the policy's JSON probe lists when at least two entries are valid, otherwise
 * from built-in sets. Verify runs probes concurrently in batches through the caller's probe
 * delegate: a fast batch in restricted mode, then the targets not yet successful, then, in
 * restricted mode only, a delayed recovery pass over every target. Each batch stops early once
 * Ready is satisfied, and failure ends in TrafficNotReady carrying every outcome.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public static class TrafficReadiness
{
    /// <summary>
    /// Accepted codes for generate_204 endpoints, which also allow 200 and the two common
    /// redirects.
    /// </summary>
    static readonly int[] Redirect204 = [204, 200, 301, 302];

    /// <summary>
    /// Inclusive on both ends, so Range(200, 399) yields the 200 values 200 through 399.
    /// </summary>
    static int[] Range(int from, int to) => Enumerable.Range(from, to - from + 1).ToArray();

    /// <summary>
    /// The boolean marks global targets, of which Ready needs at least one success in restricted
    /// mode; the four non-global labels are exactly those in RussianLabels.
    /// </summary>
    static readonly ProbeTarget[] RestrictedBuiltIn =
    [
        new("cloudflareIP", new("https://1.1.1.1/cdn-cgi/trace"), [200], true), new("mail", new("https://mail.ru"), Range(200, 399), false),
        new("ok", new("https://ok.ru"), Range(200, 399), false), new("apple", new("https://www.apple.com/library/test/success.html"), Range(200, 399), true),
        new("cloudflare204", new("https://cp.cloudflare.com/generate_204"), Redirect204, true), new("gstatic204", new("https://connectivitycheck.gstatic.com/generate_204"), Redirect204, true),
        new("telegram", new("https://api.telegram.org"), Range(200, 499), true), new("youtube", new("https://www.youtube.com"), Range(200, 399), true),
        new("ya", new("https://ya.ru"), Range(200, 399), false), new("ozon", new("https://www.ozon.ru"), Range(200, 399), false),
    ];

    static readonly ProbeTarget[] StandardBuiltIn =
    [
        new("cloudflare204", new("https://cp.cloudflare.com/generate_204"), Redirect204, true), new("gstatic204", new("https://connectivitycheck.gstatic.com/generate_204"), Redirect204, true),
        new("apple", new("https://www.apple.com/library/test/success.html"), Range(200, 399), true), new("ipify", new("https://api.ipify.org"), Range(200, 399), true),
    ];

    public static readonly HashSet<string> RussianLabels = ["mail", "ok", "ya", "ozon"];
    public static readonly string[] FastLabels = ["cloudflareIP", "cloudflare204", "apple"];

    public static IReadOnlyList<ProbeTarget> Targets(ConnectionPolicy policy, bool restricted, string? policyCountry = null)
    {
        var from = Parse(restricted ? policy.RestrictedProbes : policy.StandardProbes);
        // With fewer than two valid policy entries the built-ins are used instead, so a single
        // configured probe is ignored.
        if (from.Count >= 2) return from;
        if (!restricted) return StandardBuiltIn;
        // The country matches after trimming and ignoring case, so " ru " counts; a null country
        // leaves the Russian targets out.
        var russian = string.Equals(policyCountry?.Trim(), "RU", StringComparison.OrdinalIgnoreCase);
        return RestrictedBuiltIn.Where(t => russian || !RussianLabels.Contains(t.Label)).ToArray();
    }

    public static IReadOnlyList<ProbeTarget> Parse(JsonArray? list) => (list ?? []).OfType<JsonObject>().Select(x =>
    {
        // The snake_case key wins over camelCase; non-integer entries become 0 and are then
        // dropped by the 100–599 filter.
        var codes = ((x["accepted_status_codes"] ?? x["acceptedStatusCodes"]) as JsonArray ?? []).Select(c => c is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0).Where(n => n is >= 100 and <= 599)
            .ToArray();
        var label = JsonFields.String(x, "label"); var url = JsonFields.String(x, "url");
        // Entries with an empty label, a relative or non-HTTPS URL, or no valid codes become null
        // and are removed by OfType.
        return label is { Length: > 0 } && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && codes.Length > 0
            ? new ProbeTarget(label, u, codes, JsonFields.Bool(x, "global")) : null;
    }).OfType<ProbeTarget>().ToArray();

    public static bool Ready(IEnumerable<ProbeOutcome> results, int required, bool restricted)
    {
        // Counts distinct labels, so two successes for apple count once. Example: required 2 with
        // successes ya and mail gives two labels, but in restricted mode it fails because neither
        // target is global.
        var distinct = results.Where(r => r.Success).GroupBy(r => r.Target.Label).Select(g => g.First()).ToList();
        return distinct.Count >= Math.Max(1, required) && (!restricted || distinct.Any(r => r.Target.Global));
    }

    /// <summary>
    /// A 204 or 205 may have an empty body; any other accepted status needs a non-empty body.
    /// </summary>
    public static bool Accepts(ProbeTarget target, int status, string body) => target.Accepted.Contains(status) &&
        ((status is 204 or 205) || body.Length > 0);

    /// <summary>
    /// Only the first ten outcomes appear, as label:ok or label:error, using fail when no error
    /// text exists.
    /// </summary>
    public static string Summary(IEnumerable<ProbeOutcome> results) => string.Join(",", results.Take(10).Select(r => r.Target.Label + ":" + (r.Success ? "ok" : r.Error ?? "fail")));

    public static async Task<IReadOnlyList<ProbeOutcome>> Verify(IReadOnlyList<ProbeTarget> targets, bool restricted, bool fastFailover, ConnectionPolicy policy, Func<ProbeTarget, TimeSpan, CancellationToken, Task<string>> probe, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        var required = Math.Max(1, policy.RequiredProbeSuccesses);
        var all = new List<ProbeOutcome>();
        // Fast targets follow the order of the policy list or FastLabels; labels missing from
        // targets are skipped, and outside restricted mode there is no fast batch.
        var fast = restricted ? (policy.FastProbeLabels is { Length: > 0 } labels ? labels : FastLabels).Select(l => targets.FirstOrDefault(t => t.Label == l)).OfType<ProbeTarget>().ToArray() : [];
        // Only the opening batch uses the shorter fast timeout, and only when fastFailover is set;
        // later passes use the full timeout.
        var first = TimeSpan.FromSeconds(fastFailover ? policy.FastProbeResourceTimeout : policy.ProbeResourceTimeout);
        var fullBudget = TimeSpan.FromSeconds(policy.ProbeResourceTimeout);
        if (fast.Length > 0)
        {
            var opening = await Batch(fast, first, required, restricted, probe, ct);
            all.AddRange(opening);
            if (Ready(all, required, restricted)) return all;
            // Gives up early when at least three fast probes ran and none succeeded, skipping the
            // remaining phases.
            if (restricted && fastFailover && opening.Count >= 3 && !opening.Any(r => r.Success)) throw new TrafficNotReady("fast_probes_silent", all);
        }

        var succeeded = all.Where(r => r.Success).Select(r => r.Target.Label).ToHashSet();
        // Failed fast targets are retried here, while successful labels are skipped; their
        // outcomes are passed as prior so this batch can stop once the combined successes suffice.
        var rest = targets.Where(t => !succeeded.Contains(t.Label)).ToArray();
        var phaseTwo = await Batch(rest, fullBudget, required, restricted, probe, ct, all.Where(r => r.Success));
        all.AddRange(phaseTwo);
        if (Ready(all, required, restricted)) return all;
        if (!restricted) throw new TrafficNotReady("traffic_verification_failed", all);

        // Only restricted mode reaches the recovery pass, which waits through the caller's delay
        // and then probes every target again.
        await delay(TimeSpan.FromSeconds(policy.RecoveryPassDelay), ct);
        var recovery = await Batch(targets, fullBudget, required, restricted, probe, ct);
        all.AddRange(recovery);
        // Readiness here is judged on the recovery outcomes alone, though the returned or thrown
        // list includes every pass.
        if (Ready(recovery, required, restricted)) return all;
        throw new TrafficNotReady("traffic_verification_failed", all);
    }

    /// <summary>
    /// Starts every probe at once and collects outcomes in completion order, stopping once prior
    /// plus new successes satisfy Ready.
    /// </summary>
    static async Task<List<ProbeOutcome>> Batch(IReadOnlyList<ProbeTarget> targets, TimeSpan budget, int required, bool restricted, Func<ProbeTarget, TimeSpan, CancellationToken, Task<string>> probe, CancellationToken ct, IEnumerable<ProbeOutcome>? prior = null)
    {
        var results = new List<ProbeOutcome>();
        if (targets.Count == 0) return results;
        // The linked token lets the batch cancel its own leftover probes while still honoring the
        // caller's cancellation.
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var running = targets.Select(async target =>
        {
            // Only caller cancellation propagates; any other exception, including cancellation by
            // the batch's race token, becomes a failed outcome marked cancelled or carrying a
            // shortened description.
            try { return new ProbeOutcome(target, true, null, await probe(target, budget, race.Token)); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { return new ProbeOutcome(target, false, race.IsCancellationRequested ? "cancelled" : TunnelFailureDetail.Head(TunnelFailureDetail.Describe(ex)), null); }
        }).ToList();
        var earlier = (prior ?? []).ToList();
        try
        {
            while (running.Count > 0)
            {
                var done = await Task.WhenAny(running); running.Remove(done); results.Add(await done);
                // Outcomes of probes still running when the loop breaks are never added to
                // results.
                if (Ready(earlier.Concat(results), required, restricted)) break;
            }
        }
        finally
        {
            // Cancels leftover probes both on early exit and when an exception escapes the loop.
            race.Cancel();
            // Waits for the cancelled probes to settle and discards their errors, so none still
            // use the race token after it is disposed.
            try { await Task.WhenAll(running); } catch (Exception) { }
        }
        return results;
    }
}
