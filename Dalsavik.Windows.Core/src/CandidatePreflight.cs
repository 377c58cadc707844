using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

/// <summary>The pure half of the reachability probe: who gets checked, and what the caller may
/// conclude.</summary>
public static class CandidatePreflightPolicy
{
    /// <summary>Targets checked per pass.</summary>
    public const int MaxTargets = 8;

    /// <summary>Whether a transport's target host:port is a meaningful TCP reachability
    /// question. Hysteria, WireGuard-shaped dialects and unknown shapes have no TCP oracle, so
    /// a failed dial would prove nothing.</summary>
    public static bool IsCheckable(string? transport)
    {
        // Exclusions are tested first, so a name matching both lists is never checkable. "ss" must
        // match exactly.
        var t = transport?.Trim().ToLowerInvariant() ?? "";
        if (t.Contains("hysteria") || t.Contains("hy2") || t.Contains("wireguard") || t.Contains("amnezia"))
        {
            return false;
        }

        return t.Contains("vless") || t.Contains("shadowsocks") || t.Contains("trojan") || t == "ss";
    }

    /// <summary>host:port (host trimmed and lowercased). Null when the transport has no
    /// TCP oracle, or either half is missing/invalid.</summary>
    public static string? TargetKey(string? host, int? port, string? transport)
    {
        if (!IsCheckable(transport))
        {
            return null;
        }

        var h = host?.Trim().ToLowerInvariant() ?? "";
        // Trimming and lowercasing make "Host.Example " and "host.example" one key. Ports outside
        // 1..65535 give null.
        return h.Length == 0 || port is null or <1 or >65535 ? null : $"{h}:{port}";
    }

    /// <summary>The target a ready client-profile would dial: server.host plus the port of its
    /// protocol-specific first endpoint (vnext for vless, servers otherwise), taken from the
    /// outbound tagged "proxy", else the first one. Null for profiles no TCP oracle applies to,
    /// missing parts, or unparsable config.</summary>
    public static string? TargetKey(JsonNode? config)
    {
        try
        {
            var host = config is null ? null : JsonFields.String(config["server"], "host");
            var xray = JsonFields.String(config, "xray_json");
            // Oversized xray_json (over 1 MiB) is refused before parsing.
            if (host is null || xray is null || xray.Length > 1_048_576)
            {
                return null;
            }

            var outbounds = JsonFields.Array(JsonNode.Parse(xray), "outbounds").OfType<JsonObject>().ToArray();
            var pick = outbounds.FirstOrDefault(x => JsonFields.String(x, "tag") == "proxy") ?? outbounds.FirstOrDefault();
            var proto = JsonFields.String(pick, "protocol");
            var settings = pick?["settings"];
            var first = (proto == "vless" ? JsonFields.Array(settings, "vnext") : JsonFields.Array(settings, "servers"))
                .OfType<JsonObject>().FirstOrDefault();
            if (first is null || !IsCheckable(proto))
            {
                return null;
            }

            var transport = JsonFields.String(config, "transport");
            // A present but uncheckable transport field overrides the protocol. An absent one
            // defers to the protocol.
            return transport is not null && !IsCheckable(transport) ? null : TargetKey(host, (int)JsonFields.Long(first, "port"), proto);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            // Parse and shape errors yield null rather than propagating to the caller.
            return null;
        }
    }

    /// <summary>Stable partition: unverified-alive keep their order up front, Fail targets go
    /// last.</summary>
    public static List<T> Ordered<T>(IEnumerable<T> items, Func<T, CandidateReachability> state)
    {
        var alive = new List<T>();
        var dead = new List<T>();
        foreach (var c in items)
        {
            (state(c) == CandidateReachability.Fail ? dead : alive).Add(c);
        }

        alive.AddRange(dead);
        return alive;
    }

    /// <summary>Every door that would dial goes through this gate together, so no new door can
    /// bypass the check.</summary>
    public static bool MayCheck(bool enabled, bool tunnelUp, string? targetKey)
        => enabled && !tunnelUp && targetKey is not null;

    /// <summary>One extension per target: only a Fail target that has not been postponed yet.</summary>
    public static bool ShouldPostpone(CandidateReachability state, bool alreadyPostponed) =>
        state == CandidateReachability.Fail && !alreadyPostponed;
}

/// <summary>Before-connect probe: a TCP dial that is abandoned at its deadline without waiting for
/// the kernel, disposed when it settles, with DNS resolution and socket construction kept inside a
/// Task.Run body.</summary>
public sealed class CandidatePreflight : IDisposable
{
    /// <summary>
    /// Volatile because Run continuations read it on other threads after Freeze writes it.
    /// </summary>
    volatile bool frozen;

    public IReadOnlyList<string> Keys { get; }
    public bool Frozen => frozen;

    readonly ConcurrentDictionary<string, CandidateReachability> states = new();
    readonly ConcurrentDictionary<string, long> elapsed = new(); // along the clock the window closes on
    /// <summary>
    /// Written only in the constructor, so later reads see a fixed set.
    /// </summary>
    readonly Dictionary<string, Task> done = [];
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Started at construction, so recorded elapsed values count from here. For example, 120 means
    /// the probe settled 120 ms after construction.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();

    /// <param name="connect">Overridable seam for hermetic tests; production dials the real
    /// socket.</param>
    public CandidatePreflight(
        IEnumerable<string> keys, TimeSpan timeout,
        Func<string, int, CancellationToken, Task>? connect = null)
    {
        // Distinct runs before Take, so duplicates never use one of the 8 slots.
        Keys = [.. keys.Distinct().Take(CandidatePreflightPolicy.MaxTargets)];
        connect ??= Connect;
        foreach (var key in Keys)
        {
            // The last colon separates the port, so an IPv6 literal such as "::1:443" keeps "::1"
            // as its host. colon > 0 rejects an empty host.
            var colon = key.LastIndexOf(':');
            if (colon > 0 && int.TryParse(key[(colon + 1)..], out var port))
            {
                states[key] = CandidateReachability.Pending;
                // A key whose port does not parse stays in Keys but is untracked, so State reports
                // NotApplicable.
                done[key] = Run(key, key[..colon], port, timeout, connect);
            }
        }
    }

    async Task Run(string key, string host, int port, TimeSpan timeout, Func<string, int, CancellationToken, Task> connect)
    {
        var outcome = false;
        try
        {
            // Linking to stop lets Freeze and Dispose cancel the dial.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            limit.CancelAfter(timeout);
            // Task.Run keeps connect's synchronous part out of the constructor. WaitAsync ends the
            // wait at the timeout even if connect ignores the token.
            await Task.Run(() => connect(host, port, limit.Token), limit.Token).WaitAsync(timeout, limit.Token);
            // Reached only when the dial completed within the timeout.
            outcome = true;
        }
        catch (Exception)
        {
            // abandon or die: a normal non-answer either way
        }

        // a settle after Freeze is not this preflight's observation; the check and the store hold
        // the lock Freeze takes, so no verdict lands once it has returned
        lock (states)
        {
            if (frozen || stop.IsCancellationRequested)
            {
                return;
            }

            // before the state flips, so a waiter woken by the flip reads the elapsed value
            elapsed[key] = clock.ElapsedMilliseconds;
            states[key] = outcome ? CandidateReachability.Ok : CandidateReachability.Fail;
        }
    }

    static async Task Connect(string host, int port, CancellationToken ct)
    {
        IPAddress address = IPAddress.TryParse(host, out var literal) ? literal
            : (await Dns.GetHostAddressesAsync(host, ct)).OrderBy(x => x.AddressFamily != AddressFamily.InterNetwork).FirstOrDefault()
                ?? throw new SocketException((int)SocketError.HostNotFound);
        // Disposed once the dial settles, including on cancellation.
        using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        await socket.ConnectAsync(new IPEndPoint(address, port), ct);
    }

    /// <summary>Whether this preflight tracks the key.</summary>
    public bool Knows(string? key) => key is not null && states.ContainsKey(key);

    /// <summary>An untracked key is NotApplicable, so no target ever outranks an unverified one
    /// unless its probe already failed.</summary>
    public CandidateReachability State(string? key) =>
        key is null || !states.TryGetValue(key, out var s) ? CandidateReachability.NotApplicable : s;

    /// <summary>When the target's probe settled, on this preflight's clock. Null until the dial
    /// settles.</summary>
    public long? ElapsedMilliseconds(string? key) =>
        key is not null && elapsed.TryGetValue(key, out var ms) ? ms : null;

    /// <summary>Returns at the deadline whether or not every probe settled, so the caller's
    /// state() reads decide the partition: a target still Pending at the deadline keeps its
    /// pre-order rank.</summary>
    public async Task Wait(IEnumerable<string> keys, TimeSpan deadline, CancellationToken ct = default)
    {
        // Untracked keys are skipped.
        var pending = keys.Where(done.ContainsKey).Select(k => done[k]).ToArray();
        // An empty set, a non-positive deadline or a frozen preflight returns at once.
        if (pending.Length == 0 || deadline <= TimeSpan.Zero || frozen)
        {
            return;
        }

        try
        {
            // Run catches everything, so WhenAll never faults. Cancellation of ct is not caught
            // and reaches the caller.
            await Task.WhenAll(pending).WaitAsync(deadline, ct);
        }
        catch (TimeoutException)
        {
            // the window elapsed with probes still pending; their settle callbacks still land
        }
    }

    /// <summary>Settle callbacks after this must not land: verdicts frozen at the cancel the
    /// product made, so a late dial failure cannot flip a target Fail after the pick.</summary>
    public void Freeze()
    {
        // Set before cancelling, so a Run woken by the cancel already sees frozen.
        lock (states) frozen = true;
        try
        {
            stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // raced Dispose: nothing left to abandon
        }
    }

    public void Dispose()
    {
        // abandon the in-flight dials too: without it the CancellationTokenSource is disposed
        // while Run tasks still hold its token and every unfinished dial runs out on its own timers
        Freeze();
        // A second Dispose is harmless: Freeze catches the disposed source, and disposing it again
        // does nothing.
        stop.Dispose();
    }
}
