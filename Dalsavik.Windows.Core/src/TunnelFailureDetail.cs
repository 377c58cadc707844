using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Dalsavik.Windows.Core;

// Stable machine code for a diagnostic line. Chains walk up to four wrappers
// and collapse repeated codes.
public static partial class TunnelFailureDetail
{
    public const int MaxLength = 120;

    public static string Describe(Exception ex)
    {
        var parts = new List<string>();
        // The limit counts kept codes, not exceptions. Repeats are collapsed, so the loop can walk
        // past four wrappers.
        for (Exception? e = ex; e != null && parts.Count < 4; e = e.InnerException)
        {
            var code = One(e);
            if (parts.Count == 0 || parts[^1] != code) parts.Add(code);
            // Nothing below a probe timeout is reported.
            if (code == ProbeTimeout) break;
        }
        var chain = parts.Count == 0 ? "unknown" : string.Join("/", parts);
        // The cut is by character count and can split a code.
        return chain.Length <= MaxLength ? chain : chain[..MaxLength];
    }

    public const string ProbeTimeout = "probe_timeout";

    // The token that names why the start had no answer. Probe-phase timeouts
    // carry the last probe failure.
    public static string Timeout(TunnelFailurePhase? phase, Exception? lastProbeFailure)
    {
        // Gives "probe_timeout" or "probe_timeout/<chain>" for the probe phase, and
        // "request_timeout" with no phase. Other phases become snake case, e.g. RuntimeCheck gives
        // "runtime_check_timeout".
        var raw = phase is { } p
            ? p == TunnelFailurePhase.TrafficProbe
                ? lastProbeFailure is null ? ProbeTimeout : ProbeTimeout + "/" + Describe(lastProbeFailure)
                : string.Concat(p.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString())) + "_timeout"
            : "request_timeout";
        return raw.Length <= MaxLength ? raw : raw[..MaxLength];
    }

    public static string Head(string detail)
    {
        // Returns the first chain element, e.g. "probe_timeout/socket_TimedOut" gives
        // "probe_timeout".
        var token = detail.Split('/')[0];
        return token.Length <= 64 ? token : token[..64];
    }

    public static bool IsCode(string message) => message != null && CodePattern().IsMatch(message);

    /// <summary>
    /// Order matters. SocketException derives from Win32Exception, and TaskCanceledException from
    /// OperationCanceledException, so the narrower cases come first. IsCode precedes IOException so
    /// coded messages like "service_closed" survive.
    /// </summary>
    static string One(Exception e) => e switch
    {
        // Error names are stable; free-form messages are not.
        SocketException s => "socket_" + s.SocketErrorCode,
        HttpRequestException h => "http_" + h.HttpRequestError,
        Win32Exception w => "win32_" + w.NativeErrorCode,
        TimeoutException => "timeout",
        TaskCanceledException c when c.InnerException is TimeoutException => ProbeTimeout,
        OperationCanceledException => "cancelled",
        // File/pipe errors localize and embed a full path: never forward the text.
        UnauthorizedAccessException => "access_denied",
        // A message that is already a bare code token is kept exactly.
        _ when IsCode(e.Message) => e.Message,
        IOException io => "io_0x" + io.HResult.ToString("x8"),
        _ => e.GetType().Name,
    };

    /// <summary>
    /// Allows 3–64 characters, which matches the 64-character cap in Head.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]{2,63}$")] private static partial Regex CodePattern();
}

// A failed connect reported by the service as a typed status.
public sealed class TunnelConnectFailure(TunnelStatus status) : IOException(status.Error ?? "connect_failed")
{
    public TunnelStatus Status { get; } = status;

    // Falls back to the failure stage, then to the message.
    public string Detail => Status.Detail ?? (Status.FailurePhase is { } phase ? "phase_" + phase : Message);
}
