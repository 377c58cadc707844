using System.Net;

namespace Dalsavik.Windows.Core;

/// An exit that answers is proof enough: no baseline comparison or browser.
public static class TrafficProbe
{
    public static readonly Uri[] Endpoints =
    [
        new("https://1.1.1.1/cdn-cgi/trace"),
        new("https://api.ipify.org"),
        new("https://www.apple.com/library/test/success.html")
    ];

    public static bool Accept(Uri endpoint, string body, out string? exit)
    {
        exit = null;
        // The trace body holds an "ip=" line; ipify returns the bare address.
        var raw = endpoint.AbsolutePath.EndsWith("/cdn-cgi/trace", StringComparison.Ordinal)
            ? body.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("ip=", StringComparison.Ordinal))?[3..]
            : endpoint.Host == "api.ipify.org" ? body.Trim() : null;
        // This endpoint reports no address, so its success marker is accepted with a null exit.
        if (raw is null)
            return endpoint.Host == "www.apple.com" && body.Contains("Success", StringComparison.Ordinal);
        _ = IPAddress.TryParse(raw, out var address);
        // Only a parsed, non-loopback IPv4 address counts as an exit.
        if (address is null || IPAddress.IsLoopback(address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;
        exit = address.ToString();
        return true;
    }
}

public sealed record ProbeTarget(
    string Label, Uri Url, int[] Accepted, bool Global);

public sealed record ProbeOutcome(
    ProbeTarget Target, bool Success, string? Error = null,
    string? Exit = null);
