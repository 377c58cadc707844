/*
 * Sends one JSON request line to the local tunnel service over a named pipe and reads back one
 * JSON status line. ResponseTimeout sets a deadline that Send links to the caller's token. Send
 * turns a connect timeout, a response timeout, a closed pipe or an empty reply into an IOException
 * whose message is a short code.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsavik.Windows.Core;

public sealed record TunnelStatus(ConnectionState State,
    string? Error = null,
    string? ExitAddress = null,
    TunnelFailurePhase? FailurePhase = null,
    bool Blocked = false,
    string? Detail = null,
    string? Probes = null,
    string? Runtime = null,
    string? Interrupt = null,
    int? RuntimeExit = null,
    string? RuntimeLog = null,
    string? Adapter = null,
    string? Operation = null,
    bool RestrictedNetworkMode = false,
    string? PreferredExit = null,
    string? TechnicalCode = null);

// Named-pipe client for the tunnel service. One exchange per connection.
public sealed class TunnelClient
{
    public const string PipeName = "Dalsavik.Windows.Tunnel.v1";
    public const string ServiceUnavailable = "tunnel_service_unavailable";
    public const string ServiceBusy = "tunnel_service_busy";

    public const string ResponseTimeoutCode = "service_response_timeout";

    /// <summary>
    /// The request's clamped policy, or the standard policy when it has none, gives the per-request
    /// timeout, and 15 seconds are added on top.
    /// </summary>
    public static TimeSpan ResponseTimeout(TunnelRequest request) =>
        (request.Policy?.Clamped() ?? ConnectionPolicy.Standard)
        .RequestTimeout(request.FinalCandidate) + TimeSpan.FromSeconds(15);

    public async Task<TunnelStatus> Send(TunnelRequest request, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows service is available on Windows only");
        // Caller cancellation still reaches every await, and the deadline cancels them as well.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ResponseTimeout(request));
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // If the connect does not succeed within 3000 ms, the TimeoutException is reported as
        // ServiceUnavailable.
        try { await pipe.ConnectAsync(3000, timeout.Token); }
        catch (TimeoutException) { throw new IOException(ServiceUnavailable); }
        // UTF8Encoding(false) writes no byte order mark, and AutoFlush sends the line at once.
        // leaveOpen leaves disposing the pipe to its own using.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), timeout.Token);
        string? line;
        try { line = await reader.ReadLineAsync(timeout.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new IOException(ResponseTimeoutCode); }
        // A null line means the service closed the pipe without answering.
        if (line == null) throw new IOException("service_closed");
        return JsonSerializer.Deserialize<TunnelStatus>(line) ?? throw new IOException("invalid_service_response");
    }
}
