/*
 * Probes network path quality against a public speed endpoint and keeps the probe settings in
 * shared static state. Parse builds Settings from JSON, using baseline fallbacks, interval floors
 * and a byte cap, and Remember stores the result as Current. Measure takes its download choice and
 * size from the caller, not from Current. It returns the best ping time and an optional
 * throughput, with null wherever a measurement failed.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;
/// Periodic path probing after connection: a tiny HTTPS ping gives the RTT, and an optional
/// download of a configured size gives the throughput.
public static class PathQuality
{
    public const double FirstDelaySeconds = 20;
    private static Settings current = new();

    public static Settings Current => current;
    private static readonly Uri Ping = new("https://speed.cloudflare.com/__down?bytes=0");
    public sealed record Settings(bool Enabled = true, int PingIntervalSeconds = 600, int DownloadIntervalSeconds = 1800, int DownloadBytes = 2_000_000);
    public sealed record Sample(int? RttMs, int? DownKbps);

    public static Settings Parse(JsonNode? node, Settings? baseline = null)
    {
        // A node that is not an object, including null, returns the baseline as is, without the
        // interval floors applied.
        baseline ??= new Settings();
        if (node is not JsonObject value)
            return baseline;
        bool enabled = flag("enabled") ?? baseline.Enabled;
        // A ping interval below 120 s is raised to 120.
        // Fractional numbers are truncated toward zero, so 150.9 becomes 150.
        var ping = Math.Max(120, number("ping_interval_s") ?? baseline.PingIntervalSeconds);
        // A key that is missing, non-numeric or not finite falls back to the baseline. The
        // download interval is raised to at least 600 s, and download_bytes is clamped to
        // 0..10,000,000, so 20,000,000 becomes 10,000,000.
        var download = Math.Max(600, number("download_interval_s") ?? baseline.DownloadIntervalSeconds);
        return new(enabled, ping, download, Math.Clamp(number("download_bytes") ?? baseline.DownloadBytes, 0, 10_000_000));

        int? number(string key)
            => value[key] is not JsonValue v || !v.TryGetValue<double>(out var parsed) || !double.IsFinite(parsed)
                ? null
                : (int)parsed;
        // Only JSON true or false count; a string such as "true" yields null, so the baseline flag
        // is kept.
        bool? flag(string key)
            => value[key]?.GetValueKind() switch
            {
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                _ => null
            };
    }

    public static void Remember(JsonNode? recommendation)
    {
        // No baseline is passed, so keys missing from the new object take Settings defaults rather
        // than the previous Current values.
        if (recommendation?["path_quality_probe"] is JsonObject node)
            current = Parse(node);
    }

    public static async Task<Sample> Measure(bool download, int downloadBytes, CancellationToken ct)
    {
        using HttpClient client = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(1) })
            { Timeout = TimeSpan.FromSeconds(10) };

        try
        {
            // Warm connection/DNS outside RTT. Three later fetches collapse local queueing.
            using (await client.GetAsync(Ping, ct))
            {}
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // If the warm-up request fails, the whole probe ends with both values null. Its status
            // code is not checked.
            return new(null, null);
        }

        double? best = null;
        foreach (var _ in Enumerable.Range(0, 3))
        {
            var clock = Stopwatch.StartNew();
            try
            {
                using var response = await client.GetAsync(Ping, ct);
                // Only successful responses count, and the lowest of the three times is kept, so
                // one slow or failed attempt does not spoil the RTT.
                if (response.IsSuccessStatusCode)
                    best = Math.Min(best ?? double.MaxValue, clock.Elapsed.TotalMilliseconds);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) {}
        }

        int? down = null;
        if (download && downloadBytes >= 250_000)
        {
            var clock = Stopwatch.StartNew();
            try
            {
                var bytes = await client.GetByteArrayAsync(new Uri($"https://speed.cloudflare.com/__down?bytes={downloadBytes}"), ct);
                // A body shorter than half the requested size is discarded. Otherwise 2,000,000
                // bytes in 1.6 s gives 16,000 kbit / 1.6 = 10,000 kbps, and times under 0.05 s
                // count as 0.05 s. Sizes under 250,000 bytes skip the download entirely.
                if (bytes.Length >= downloadBytes / 2)
                    down = (int)(bytes.Length * 8.0 / 1000 / Math.Max(0.05, clock.Elapsed.TotalSeconds));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) {}
        }

        return new(best is null ? null : (int)Math.Round(best.Value), down);
    }
}
