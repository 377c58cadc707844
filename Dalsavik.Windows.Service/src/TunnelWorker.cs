/*
 * Runs as a service that answers one newline-terminated JSON request per named-pipe connection
 * with a JSON status line, and starts or stops a tunnel made of sing-box and, when the runtime
 * plan includes it, a local Xray SOCKS proxy. Connect writes per-run config files, has each
 * runtime check them, starts the processes, waits for the TUN address and then proves traffic with
 * HTTPS probes bound to that address. A background watchdog works on the same fields and takes
 * turns with state-changing pipe commands through a one-slot semaphore. It rebinds Xray after
 * network changes, enforces the offline deadline and the client heartbeat, and runs periodic
 * health probes that end the tunnel after repeated failures. A WFP kill switch can stay engaged
 * while the tunnel is stopped, and Stop runs once more when the service shuts down.
 */
using System.Diagnostics;
using System.Threading.Channels;
using System.ComponentModel;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.Service;

/// <summary>Installable LocalSystem service for the Windows-native data plane.</summary>
public sealed class TunnelWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// SID given read/write access to the pipe next to LocalSystem; when null, LocalSystem gets the
    /// only access rule.
    /// </summary>
    private SecurityIdentifier? owner;
    /// <summary>
    /// One-slot lock. Connect, Disconnect and Applying hold it for their whole pipe connection, and
    /// each watchdog tick holds it, so the status, process and plan fields are never changed by
    /// both at once.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Root for the per-run config folders and the optional kill-switch allow list.
    /// </summary>
    private readonly string stateDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalsavikWindowsTunnel");
    /// <summary>
    /// Process handles are null when no runtime is running; Stop kills, disposes and nulls both.
    /// </summary>
    private Process? singBox;
    private Process? xray;
    /// <summary>
    /// Keeps recent sing-box output lines so a failed Connect can report them; Stop drops it.
    /// </summary>
    private RuntimeLogTail? singTail;
    /// <summary>
    /// The run-&lt;guid&gt; folder with this attempt's generated configs; Stop deletes it.
    /// </summary>
    private string? runDirectory;
    /// <summary>
    /// Deadline taken from the Connect request; once it passes, the watchdog stops an active
    /// tunnel. Stop clears it.
    /// </summary>
    private DateTimeOffset? offlineValidUntil;
    /// <summary>
    /// Kill-switch choice from the last Connect or Applying request; it decides whether a lost
    /// tunnel keeps traffic blocked.
    /// </summary>
    private bool killSwitch;
    /// <summary>
    /// The local-networks flag the current shield was built with, so Shield can skip an identical
    /// rebuild.
    /// </summary>
    private bool shieldLocalDirect;
    private WfpKillSwitch? shield;
    /// <summary>
    /// Time of the last request or successful connect. The watchdog treats a gap of more than 35 s
    /// as a vanished client.
    /// </summary>
    private DateTimeOffset lastClient = DateTimeOffset.UtcNow;
    /// <summary>
    /// Last state reported to clients. It is always replaced by a new record and never edited in
    /// place.
    /// </summary>
    private TunnelStatus status = new(ConnectionState.Stopped, null);
    /// <summary>
    /// Loopback port where Xray must accept SOCKS connections; it is passed to RuntimePlan.Build
    /// and polled by WaitSocks.
    /// </summary>
    private const int SocksPort = 27991;
    /// <summary>
    /// Consecutive failed health probes; a success or a new Connect resets it to zero.
    /// </summary>
    private int failedProbes;
    /// <summary>
    /// Clamped policy from the last Connect. It supplies probe timeouts, the health interval and
    /// the failure limit.
    /// </summary>
    private ConnectionPolicy policy = ConnectionPolicy.Standard;
    private DateTimeOffset lastHealthProbe = DateTimeOffset.MinValue;
    /// <summary>
    /// IPv4 address of the TUN adapter. It is used to detect adapter readiness and as the local
    /// bind address for every probe.
    /// </summary>
    private static readonly System.Net.IPAddress TunAddress = System.Net.IPAddress.Parse(KillSwitchRules.TunnelV4);
    /// <summary>
    /// Advanced step by step inside Connect, so an error reports the last step that was reached.
    /// </summary>
    private TunnelFailurePhase? failurePhase;
    /// <summary>
    /// Last probe exception that was not caused by cancellation; it feeds the detail of a timeout.
    /// </summary>
    private Exception? lastProbeFailure;
    /// <summary>
    /// Probe list from the last Connect; health probes reuse its global entries.
    /// </summary>
    private IReadOnlyList<ProbeTarget> probeTargets = Array.Empty<ProbeTarget>();
    private bool restrictedProbes;
    private string? lastProbes;
    /// <summary>
    /// Either "xray" or "sing-box", depending on whether the last plan had an Xray part.
    /// </summary>
    private string runtimeKind = "sing-box";
    /// <summary>
    /// The four active fields are set only at the end of a successful Connect, and
    /// RebindXrayIfNeeded acts only when all four are present.
    /// </summary>
    private RuntimePlan? activePlan;
    private System.Net.IPAddress? activeEndpoint;
    private string? activeXrayPath;
    private string? boundInterface;
    /// <summary>
    /// Coalescing signal with a maximum count of 1. Any number of address-change events leaves at
    /// most one pending wake-up for the watchdog.
    /// </summary>
    private readonly SemaphoreSlim networkChanged = new(0, 1);
    /// <summary>
    /// Runs on a system thread. Two events can both pass the count check, and the loser's
    /// SemaphoreFullException is ignored.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs args)
    {
        try { if (networkChanged.CurrentCount == 0) networkChanged.Release(); }
        catch (SemaphoreFullException) { }
    }

    public TunnelWorker(SecurityIdentifier? owner) => this.owner = owner;

    /// <summary>Publishes named-pipe requests from Local Service shell without granting it direct tunnel control.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Throws when the install location fails its checks, so the service ends before any pipe
        // is opened.
        if (OperatingSystem.IsWindows()) ValidateInstallDirectory();
        // Started without await, so it runs beside the pipe loop; it is awaited only after the
        // loop ends.
        var watchdog = Watchdog(stoppingToken);
        // Other systems have no pipe ACL: the same pipe stands there without one.
        NamedPipeServerStream Listen() => OperatingSystem.IsWindows() ? NamedPipeServerStreamAcl.Create(
                TunnelIpc.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, PipeAccess())
                : new NamedPipeServerStream(TunnelIpc.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0);
        var pipe = Listen();
        while (!stoppingToken.IsCancellationRequested)
        {
            // Each connection serves a single request and then gets a new server instance, made
            // before the used one closes so a client already waiting is kept.
            string? stateOperation = null;
            // Set by the watcher callback on another thread and read with Volatile.Read.
            var clientGone = false;
            try
            {
                // Cancelled by a client hang-up, by StopWatching or by service shutdown; it bounds
                // every wait for this connection.
                using var watch = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // On a client hang-up, the callback flags clientGone and cancels the linked token,
                // so a pending wait, read or command is abandoned. It starts once the request line is
                // read, so it neither reads an unconnected pipe nor takes the request's first byte.
                Task? watcher = null;
                await pipe.WaitForConnectionAsync(watch.Token);
                // The watcher is still null here, so StopWatching returns at once. The continue
                // still runs the finally, which replaces the pipe instance.
                if (!pipe.IsConnected || Volatile.Read(ref clientGone)) { await StopWatching(watch, watcher); watch.Dispose(); continue; }
                // Throws EndOfStreamException if the client closes before a newline. The outer
                // catch then ignores it, because no state command is held yet.
                var line = await ReadBoundedLine(pipe, watch.Token);
                watcher = WatchClient(pipe, watch.Token, () => { clientGone = true; try { watch.Cancel(); } catch (ObjectDisposedException) { } });
                if (!pipe.IsConnected || Volatile.Read(ref clientGone)) { await StopWatching(watch, watcher); watch.Dispose(); continue; }
                // Malformed JSON throws and only ends this connection. A literal null request
                // matches no case and just gets the current status back.
                var request = JsonSerializer.Deserialize<TunnelRequest>(line);
                // Any request shows the client is alive. Status and the AwaitClient heartbeat leave the
                // reported state untouched; Connect, Disconnect and Applying are recorded as the
                // running operation before dispatch.
                if (request != null) lastClient = DateTimeOffset.UtcNow;
                // Only these three commands change state and so take the gate; Status and
                // AwaitClient run without it.
                var command = request?.Command is TunnelCommand.Connect or TunnelCommand.Disconnect or TunnelCommand.Applying ? request.Command : null;
                // These commands hold the watchdog's gate until their connection ends, so a tick and
                // a command never overlap; stateOperation is set only once the gate is held.
                if (command != null) await gate.WaitAsync(watch.Token);
                stateOperation = command;
                if (stateOperation != null) status = new TunnelStatus(ConnectionState.Starting, null, Operation: stateOperation);
                try
                {
                    switch (request?.Command)
                    {
                        case TunnelCommand.Connect:
                            try
                            {
                                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(watch.Token);
                                // The limit is the policy's connect timeout plus 2000 ms, so 20000
                                // ms gives 22 s. The policy here is the one held before this
                                // request, because Connect replaces it later.
                                connectTimeout.CancelAfter(TimeSpan.FromMilliseconds(policy.ConnectTimeoutMs + 2000));
                                await Connect(request, connectTimeout.Token);
                            }
                            catch (OperationCanceledException) when (!watch.Token.IsCancellationRequested && !Volatile.Read(ref clientGone))
                            {
                                throw new TimeoutException("connect_timeout");
                            }
                            break;
                        // A true KillSwitch flag passes unblock=true to Stop and removes the
                        // shield, and false keeps it. Blocked then reports whether a shield is
                        // still engaged.
                        case TunnelCommand.Disconnect: await Stop(request.KillSwitch); status = new TunnelStatus(ConnectionState.Stopped, null, Blocked: shield != null); break;
                        // The kill switch is engaged or rebuilt for the given local-network
                        // setting, or removed with the state reported as Stopped. No runtime
                        // process is started here.
                        case TunnelCommand.Applying:
                            status = new TunnelStatus(ConnectionState.Degraded, null, Operation: stateOperation);
                            killSwitch = request.KillSwitch;
                            if (killSwitch) Shield(request.LocalNetworksDirect);
                            else { Unshield(); status = new TunnelStatus(ConnectionState.Stopped, null); }
                            break;
                        case TunnelCommand.Status: break;
                        // Holds the connection open until the client hangs up or the service
                        // stops; each arrival also counts as a heartbeat.
                        case TunnelCommand.AwaitClient:
                            lastClient = DateTimeOffset.UtcNow;
                            try { await Task.Delay(Timeout.Infinite, watch.Token); } catch (OperationCanceledException) { }
                            break;
                    }
                    // No reply is written once the client is gone or the service is stopping, and
                    // the connection is simply recycled.
                    if (stoppingToken.IsCancellationRequested || Volatile.Read(ref clientGone) || !pipe.IsConnected)
                    {
                        await StopWatching(watch, watcher);
                        watch.Dispose();
                        continue;
                    }
                    await WriteStatus(pipe, status, watch.Token);
                    await StopWatching(watch, watcher);
                }
                catch (Exception error) when (request?.Command == TunnelCommand.Connect)
                {
                    // The exit code can only be read after the process has ended, so a live or
                    // absent sing-box gives null.
                    int? runtimeExit = singBox is { HasExited: true } ended ? ended.ExitCode : null;
                    // Adapter state and the log tail are captured before Stop disposes the
                    // processes and drops singTail.
                    var adapter = AdapterState(); var runtimeLog = singTail?.Text();
                    // Stop with its default also removes any kill-switch shield that this attempt
                    // engaged.
                    await Stop();
                    // failurePhase holds the last step Connect reached, so the phase names where
                    // the attempt stopped, a timeout included.
                    var phase = failurePhase;
                    // An InvalidDataException keeps its own code, such as endpoint_missing or
                    // runtime_integrity_failed; other errors map to fixed codes.
                    var message = error switch
                    {
                        TunnelVerificationFailedException => "traffic_verification_failed",
                        InvalidDataException invalidData => invalidData.Message,
                        FileNotFoundException => "runtime_missing",
                        Win32Exception => "adapter_missing",
                        TimeoutException => "connect_timeout",
                        _ => "connect_failed"
                    };
                    status = new TunnelStatus(ConnectionState.Error, message, FailurePhase: phase, Detail: error is TimeoutException ? TunnelFailureDetail.Timeout(phase, lastProbeFailure) : TunnelFailureDetail.Describe(error), RestrictedNetworkMode: restrictedProbes, PreferredExit: policy.PreferredExitCountryCode, Probes: lastProbes, Runtime: runtimeKind, RuntimeExit: runtimeExit, RuntimeLog: runtimeLog, Adapter: adapter, TechnicalCode: message);
                    // The error is written only if the client is still connected; otherwise it is
                    // kept as status for the next Status request.
                    if (!Volatile.Read(ref clientGone)) await WriteStatus(pipe, status, watch.Token);
                    await StopWatching(watch, watcher);
                }
                watch.Dispose();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (stateOperation != null)
                {
                    await Stop();
                    var phase = failurePhase;
                    var message = error switch
                    {
                        TunnelVerificationFailedException => "traffic_verification_failed",
                        InvalidDataException invalidData => invalidData.Message,
                        FileNotFoundException => "runtime_missing",
                        Win32Exception => "adapter_missing",
                        TimeoutException => "connect_timeout",
                        _ => "connect_failed"
                    };
                    // Unlike the Connect handler above, this status has no runtime exit code, log
                    // tail or adapter state.
                    status = new TunnelStatus(ConnectionState.Error, message, FailurePhase: phase, Detail: error is TimeoutException ? TunnelFailureDetail.Timeout(phase, lastProbeFailure) : TunnelFailureDetail.Describe(error), RestrictedNetworkMode: restrictedProbes, PreferredExit: policy.PreferredExitCountryCode, Probes: lastProbes, Runtime: runtimeKind, TechnicalCode: message);
                }
            }
            finally { if (stateOperation != null) gate.Release(); try { if (!Volatile.Read(ref clientGone)) pipe.Disconnect(); } catch (IOException) { } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } var used = pipe; pipe = Listen(); used.Dispose(); }
        }
        // After the loop only the last, unconnected instance is left to close.
        pipe.Dispose();
        // Once the pipe loop and the watchdog have ended, the tunnel is torn down as a disconnect does.
        try { await watchdog; }
        finally { await Stop(); }
    }

    /// <summary>
    /// Windows-only, because pipe ACLs exist only there.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private PipeSecurity PipeAccess()
    {
        var security = new PipeSecurity();
        // Only these two allow entries are added, so other accounts get no access from this
        // descriptor.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        if (owner != null) security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Called with the gate held. A throw is turned into an Error status by the caller, which then
    /// calls Stop.
    /// </summary>
    private async Task Connect(TunnelRequest request, CancellationToken ct)
    {
        // When the new request wants the kill switch, the existing shield stays in place through
        // the restart, so there is no unblocked gap; otherwise it is removed.
        await Stop(!request.KillSwitch);
        // The last attempt's diagnostics are cleared first, so an early failure never reports them.
        failedProbes = 0;
        status = new TunnelStatus(ConnectionState.Starting, null);
        lastProbes = null;
        lastProbeFailure = null;
        restrictedProbes = false;
        failurePhase = null;
        activePlan = null;
        activeEndpoint = null;
        activeXrayPath = null;
        boundInterface = null;
        killSwitch = request.KillSwitch;
        if (killSwitch) Shield(request.LocalNetworksDirect);
        // The deadline must lie in the future and no further ahead than OfflineRoute.Lifetime plus
        // 5 minutes. If the lifetime were 24 h, a deadline 24 h 10 min away would be rejected.
        if (request.OfflineValidUntil is { } requestedDeadline && (requestedDeadline <= DateTimeOffset.UtcNow || requestedDeadline > DateTimeOffset.UtcNow + OfflineRoute.Lifetime + TimeSpan.FromMinutes(5)))
            throw new InvalidDataException("offline_access_expired");
        offlineValidUntil = request.OfflineValidUntil;
        policy = (request.Policy ?? ConnectionPolicy.Standard).Clamped();
        failurePhase = TunnelFailurePhase.Configuration;
        var issued = request.Config ?? throw new InvalidDataException("configuration_missing");
        var host = JsonFields.String(issued["server"], "host") ?? throw new InvalidDataException("endpoint_missing");
        // Only the first IPv4 address that is not loopback is used, so a host with only IPv6
        // addresses fails as endpoint_unresolved.
        var endpoint = (await System.Net.Dns.GetHostAddressesAsync(host, ct))
            .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(x))
            ?? throw new InvalidDataException("endpoint_unresolved");
        failurePhase = TunnelFailurePhase.Runtime;
        var plan = RuntimePlan.Build(issued, endpoint, SocksPort, request.LocalNetworksDirect, request.RussianSitesDirect, request.ChinaServicesDirect);
        if (plan.Xray != null)
        {
            // Only Xray plans are pinned to the physical interface chosen by the kernel for the
            // server endpoint.
            boundInterface = FindOutboundInterface(endpoint, plan.Port);
            plan.BindXrayToInterface(boundInterface);
        }
        runtimeKind = plan.Xray != null ? "xray" : "sing-box";
        // Each attempt gets a fresh folder named with 32 hex digits, so configs from different
        // attempts never mix.
        runDirectory = Path.Combine(stateDirectory, "run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runDirectory);
        var singPath = Path.Combine(runDirectory, "sing-box.json");
        await File.WriteAllTextAsync(singPath, plan.SingBox.ToJsonString(), ct);
        failurePhase = TunnelFailurePhase.RuntimeCheck;
        // The config is validated by the runtime itself before anything is launched; a non-zero
        // exit becomes runtime_check_failed.
        await Check("sing-box.exe", new[] { "check", "-c", singPath }, ct);
        string? xrayConfigPath = null;
        if (plan.Xray != null)
        {
            xrayConfigPath = Path.Combine(runDirectory, "xray.json");
            await File.WriteAllTextAsync(xrayConfigPath, plan.Xray.ToJsonString(), ct);
            await Check("xray.exe", new[] { "run", "-test", "-config", xrayConfigPath }, ct);
            failurePhase = TunnelFailurePhase.ProxyStart;
            // Xray starts before sing-box and must accept connections on the SOCKS port before the
            // TUN comes up.
            xray = StartRuntime("xray.exe", new[] { "run", "-config", xrayConfigPath });
            await WaitSocks(xray, ct);
        }
        failurePhase = TunnelFailurePhase.TunStart;
        // Keeps at most 4 recent output lines for error reports.
        singTail = new RuntimeLogTail(4);
        singBox = StartRuntime("sing-box.exe", new[] { "run", "-c", singPath }, singTail);
        // The lambda captures this local process instance, not the field, which Stop can null
        // while the wait is running.
        var started = singBox;
        // Waits until an up interface carries the tunnel address, and gives up if sing-box exits
        // first.
        await TunReadiness.Wait(static () => AdapterReady(), () => started.HasExited, (time, token) => Task.Delay(time, token), ct);
        singTail.Close();
        failurePhase = TunnelFailurePhase.TrafficProbe;
        restrictedProbes = RestrictedNetwork.UsesRestrictedProbes(request.PolicyCountry, issued);
        probeTargets = TrafficReadiness.Targets(policy, restrictedProbes, request.PolicyCountry);
        // Settle pause before probing: 500 ms on restricted networks and 1000 ms otherwise.
        await Task.Delay(restrictedProbes ? 500 : 1000, ct);
        IReadOnlyList<ProbeOutcome> probeResults;
        try
        {
            // Fast failover is used only when both the request and the policy enable it.
            probeResults = await TrafficReadiness.Verify(probeTargets, restrictedProbes, request.FastFailover && policy.FastFailoverEnabled, policy,
                async (target, timeout, token) =>
                {
                    // Each probe first checks that both runtimes are still alive, so a crashed
                    // runtime fails fast instead of waiting for the probe to time out.
                    if (singBox.HasExited || xray?.HasExited == true) throw new IOException("runtime_exited");
                    try { return await Probe(target, timeout, token); }
                    catch (Exception error) when (!token.IsCancellationRequested) { lastProbeFailure = error; throw; }
                }, (time, token) => Task.Delay(time, token), ct);
        }
        catch (TrafficNotReady failed)
        {
            lastProbes = TrafficReadiness.Summary(failed.Results);
            throw new TunnelVerificationFailedException("traffic_verification_failed", failed);
        }
        lastProbes = TrafficReadiness.Summary(probeResults);
        // Checked again after probing, because a runtime could exit after its last probe
        // succeeded.
        if (singBox.HasExited || xray?.HasExited == true) throw new IOException("runtime_exited");
        // The reported exit comes from the first probe result that carried one, or is null if none
        // did.
        status = new TunnelStatus(ConnectionState.Connected, null, probeResults.FirstOrDefault(r => r.Exit != null)?.Exit, Probes: lastProbes, Runtime: runtimeKind);
        lastClient = DateTimeOffset.UtcNow;
        lastHealthProbe = DateTimeOffset.UtcNow;
        // Set last, so the watchdog never tries to rebind a tunnel that failed partway through.
        activePlan = plan;
        activeEndpoint = endpoint;
        activeXrayPath = xrayConfigPath;
    }

    /// <summary>Finds the real adapter that the kernel uses to reach the server endpoint.</summary>
    private static string FindOutboundInterface(System.Net.IPAddress endpoint, int port)
    {
        // Connecting a UDP socket sends no packet; it only makes the OS choose a route and a local
        // address for the endpoint.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(new System.Net.IPEndPoint(endpoint, port));
        var local = (socket.LocalEndPoint as System.Net.IPEndPoint)?.Address
            ?? throw new IOException("outbound_route_missing");
        // The match is by that local address. The tunnel adapter named Dalsavik and loopback
        // interfaces are excluded, so the chosen adapter is a physical one.
        return NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.Name != "Dalsavik"
                && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(local)))?.Name
            ?? throw new IOException("outbound_interface_missing");
    }

    /// <summary>Waits until Xray accepts connections on the local SOCKS port.</summary>
    private static async Task WaitSocks(Process xray, CancellationToken ct)
    {
        // Polls for up to 15 s, with each attempt capped at 1 s and a 100 ms pause between
        // attempts.
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(15))
        {
            if (xray.HasExited) throw new IOException("proxy_runtime_exited");
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attempt.CancelAfter(TimeSpan.FromSeconds(1));
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(System.Net.IPAddress.Loopback, SocksPort, attempt.Token);
                return;
            }
            catch (SocketException) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            await Task.Delay(100, ct);
        }
        // Separates a crashed proxy from one that never opened its port.
        if (xray.HasExited) throw new IOException("proxy_runtime_exited");
        throw new IOException("proxy_start_timeout");
    }

    /// <summary>
    /// Reading IP properties can fail for an interface that disappears during enumeration, and such
    /// an interface counts as not matching.
    /// </summary>
    private static bool HasTunAddress(NetworkInterface n)
    {
        try { return n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(TunAddress)); }
        catch (NetworkInformationException) { return false; }
    }
    /// <summary>
    /// Polled by TunReadiness.Wait and checked again at the start of every probe.
    /// </summary>
    private static bool AdapterReady()
    {
        // Matching the tunnel address, rather than any Dalsavik-prefixed up interface, prevents stale adapters from becoming false positives.
        try { return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && HasTunAddress(n)); }
        catch (NetworkInformationException) { return false; }
    }

    /// <summary>Bounded diagnostics only; never leaks request headers or proxy material.</summary>
    private static string AdapterState()
    {
        try
        {
            var all = NetworkInterface.GetAllNetworkInterfaces();
            var named = all.Where(n => n.Name.StartsWith("Dalsavik", StringComparison.Ordinal)).ToList();
            var exact = all.FirstOrDefault(HasTunAddress);
            if (exact != null) return exact.OperationalStatus != OperationalStatus.Up ? "down" : exact.Name == "Dalsavik" ? "up" : "renamed";
            if (named.Count == 0) return "absent";
            return named.Any(n => n.OperationalStatus == OperationalStatus.Up) ? "no_address" : "down";
        }
        catch (NetworkInformationException) { return "unknown"; }
    }

    /// <summary>Requires positive EOF. A timeout, protocol error, or vanished pipe is never success.</summary>
    private static async Task WatchClient(Stream pipe, CancellationToken ct, Action gone)
    {
        try
        {
            var one = new byte[1];
            if (await pipe.ReadAsync(one, ct) == 0) gone();
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // A broken pipe counts as a hang-up, but cancellation and disposal do not.
            if (error is IOException) gone();
        }
    }

    /// <summary>
    /// Cancelling the linked token ends the pending one-byte read, and awaiting the watcher ensures
    /// it has finished before the token source is disposed.
    /// </summary>
    private static async Task StopWatching(CancellationTokenSource watch, Task? watcher)
    {
        if (watcher == null) return;
        try { watch.Cancel(); } catch (ObjectDisposedException) { }
        try { await watcher; } catch (Exception) { }
    }

    /// <summary>
    /// Throws on any failure. On success it returns the exit reported by TrafficProbe.Accept, or
    /// null.
    /// </summary>
    private static async Task<string?> Probe(ProbeTarget target, TimeSpan timeout, CancellationToken ct)
    {
        if (!AdapterReady()) throw new IOException("tun_not_ready");
        // Loopback to the SOCKS port would be answered by a host-local process and
        // would falsely prove that a virtual adapter has traffic. Start the TCP
        // connection on the Dalsavik adapter; the kernel rejects it unless the packet
        // really enters the full-route TUN. TLS and the HTTP status remain mandatory.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectCallback = async (context, token) =>
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    // Port 0 lets the OS pick the source port, while the source address stays
                    // fixed to the tunnel.
                    socket.Bind(new System.Net.IPEndPoint(TunAddress, 0));
                    // A literal IP is used as is. Otherwise the first IPv4 result is taken, and
                    // First throws if DNS returns none.
                    var address = System.Net.IPAddress.TryParse(context.DnsEndPoint.Host, out var literal)
                        ? literal
                        : (await System.Net.Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, token)).First(x => x.AddressFamily == AddressFamily.InterNetwork);
                    await socket.ConnectAsync(new System.Net.IPEndPoint(address, context.DnsEndPoint.Port), token);
                    // The stream owns the socket, so disposing the client closes it; on failure
                    // the catch disposes it.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch { socket.Dispose(); throw; }
            },
        };
        // HttpClient.Timeout caps the whole request at the policy's per-probe timeout, while ct
        // still cancels early.
        using var client = new HttpClient(handler) { Timeout = timeout };
        // Headers are read first so that the body can be read with a size limit.
        using var response = await client.GetAsync(target.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        using var body = await response.Content.ReadAsStreamAsync(ct);
        var text = await ReadAtMost(body, 64 * 1024, ct);
        if (!TrafficReadiness.Accepts(target, (int)response.StatusCode, text))
        {
            // An accepted status code with a rejected body gives traffic_probe_invalid; an
            // unexpected status code gives traffic_probe_status.
            throw new IOException(target.Accepted.Contains((int)response.StatusCode) ? "traffic_probe_invalid" : "traffic_probe_status");
        }
        return TrafficProbe.Accept(target.Url, text, out var exit) ? exit : null;
    }

    /// <summary>
    /// Reads until the limit or end of stream, whichever comes first; for example, a 100 KiB body
    /// with a 64 KiB limit is cut at 65536 bytes.
    /// </summary>
    private static async Task<string> ReadAtMost(Stream stream, int limit, CancellationToken ct)
    {
        var buffer = new byte[limit];
        var total = 0;
        while (total < limit)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(total, limit - total), ct);
            if (n <= 0) break;
            total += n;
        }
        return System.Text.Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// The first probe to succeed decides the result and the others are cancelled. If all fail, the
    /// last error is thrown.
    /// </summary>
    private async Task<string?> HealthProbe(CancellationToken ct)
    {
        // Race a couple of real endpoints instead of failing closed on one transient third-party outage.
        var probes = probeTargets.Where(t => t.Global).Take(3).ToArray();
        // With fewer than two global targets, for example after restricted probing, up to three
        // standard unrestricted targets are used instead.
        if (probes.Length < 2) probes = TrafficReadiness.Targets(ConnectionPolicy.Standard, false).Take(3).ToArray();
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var running = probes.Select(t => Probe(t, policy.ProbeTimeout, race.Token)).ToList();
        Exception? last = null;
        try
        {
            while (running.Count > 0)
            {
                var done = await Task.WhenAny(running);
                running.Remove(done);
                // Only a cancellation of the watchdog's token ends the race early; every other
                // failure just waits for the remaining probes.
                try { return await done; } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception x) { last = x; }
            }
        }
        finally { race.Cancel(); try { await Task.WhenAll(running); } catch (Exception) { } }
        // The fallback error is reached only when there was no probe to run.
        throw last ?? new IOException("traffic_probe_invalid");
    }

    /// <summary>
    /// The runtime binary and wintun.dll are hash-checked on every launch. A missing file throws
    /// FileNotFoundException, which Connect reports as runtime_missing.
    /// </summary>
    private Process StartRuntime(string name, string[] args, RuntimeLogTail? tail = null)
    {
        var root = Path.Combine(AppContext.BaseDirectory, "runtime");
        var path = Path.Combine(root, name);
        VerifyRuntime(root, name);
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = new Process { StartInfo = info };
        if (!process.Start()) throw new IOException("runtime_start_failed");
        // Handlers attach before the async reads begin, so no line is lost. Without a tail, output
        // is still drained but discarded.
        process.OutputDataReceived += (_, e) => tail?.Add(e.Data);
        process.ErrorDataReceived += (_, e) => tail?.Add(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Runs a runtime's config check to completion. A non-zero exit code means the config was
    /// rejected.
    /// </summary>
    private async Task Check(string name, string[] args, CancellationToken ct)
    {
        using var process = StartRuntime(name, args);
        try
        {
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0) throw new InvalidDataException("runtime_check_failed");
        }
        finally
        {
            // Reached after a cancellation; the check and its children are killed and awaited so
            // nothing keeps running.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
            }
        }
    }

    /// <summary>Compares the runtime and the TUN driver against the shipped SHA-256 manifest before each start.</summary>
    private static void VerifyRuntime(string root, string name)
    {
        // The manifest maps file names to hex SHA-256 digests and must list both the runtime and
        // wintun.dll.
        var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, "sha256.json")))
            ?? throw new InvalidDataException("runtime_manifest_missing");
        foreach (var file in new[] { name, "wintun.dll" })
        {
            using var stream = File.OpenRead(Path.Combine(root, file));
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            // ToHexString returns uppercase, so the comparison ignores case to accept a manifest
            // written in either case.
            if (!manifest.TryGetValue(file, out var expected) || !hash.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("runtime_integrity_failed");
        }
    }

    /// <summary>
    /// A true block leaves the shield engaged. The active fields are cleared so that no later
    /// rebind acts on the ended tunnel.
    /// </summary>
    private async Task Lost(string error, bool block)
    {
        await Stop(!block);
        // Positional arguments: the error doubles as the technical code, and Blocked reflects
        // whether the shield survived Stop.
        status = new TunnelStatus(ConnectionState.Stopped, error, null, null, shield != null, null, null, runtimeKind, error);
        activePlan = null;
        activeEndpoint = null;
        activeXrayPath = null;
        boundInterface = null;
    }

    /// <summary>
    /// These are the service itself, both runtimes and the desktop app one folder up; Shield passes
    /// only the paths that exist.
    /// </summary>
    internal static string[] ShieldPrograms()
    {
        var root = AppContext.BaseDirectory;
        return new[] { Environment.ProcessPath ?? Path.Combine(root, "Dalsavik.Windows.Service.exe"), Path.Combine(root, "runtime", "xray.exe"), Path.Combine(root, "runtime", "sing-box.exe"), Path.GetFullPath(Path.Combine(root, "..", "app", "Dalsavik.Windows.exe")) };
    }

    /// <summary>Reads the optional kill-switch host allow list.</summary>
    internal static string[] ShieldExtraHosts(string stateDirectory)
    {
        try
        {
            var path = Path.Combine(stateDirectory, "killswitch-allow.txt");
            return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>Native fail-closed policy outside the VPN adapter.</summary>
    private void Shield(bool localDirect)
    {
        if (shield != null && shieldLocalDirect == localDirect) return;
        // Apply the replacement before disposing the current session; a crash between these steps must remain blocked, never fail open.
        var replacement = WfpKillSwitch.Engage(KillSwitchRules.Build(ShieldPrograms().Where(File.Exists), localDirect, ShieldExtraHosts(stateDirectory)));
        shield?.Dispose();
        shield = replacement;
        shieldLocalDirect = localDirect;
    }

    private void Unshield() { shield?.Dispose(); shield = null; }
    /// <summary>
    /// Kills both runtimes, waits up to 10 s for each, then resets the process fields and deletes
    /// the run folder. It never changes status; callers set it afterwards.
    /// </summary>
    private async Task Stop(bool unblock = true)
    {
        // Even if disposal fails, the shield reference is dropped, so a later Shield call builds a
        // fresh one.
        if (unblock) try { Unshield(); } catch (Exception error) when (error is not OutOfMemoryException) { shield = null; }
        foreach (var process in new[] { singBox, xray }.Where(p => p != null))
        {
            try
            {
                if (!process!.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await process.WaitForExitAsync(wait.Token);
                }
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException or OperationCanceledException) { }
            finally { try { process!.Dispose(); } catch (Exception) { } }
        }
        singBox = null;
        xray = null;
        offlineValidUntil = null;
        singTail = null;
        if (runDirectory != null)
        {
            var directory = runDirectory;
            runDirectory = null;
            // A folder that cannot be deleted is left behind; its path has already been forgotten.
            try { Directory.Delete(directory, recursive: true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// For example, with the service in C:\Program Files\Dalsavik\service, reparse points are
    /// checked for every folder up to C:\. Ownership is checked only for service and Dalsavik,
    /// because C:\Program Files itself lacks the trailing separator of protectedRoot.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ValidateInstallDirectory()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The trailing separator keeps a sibling path such as C:\Program FilesX from passing the
        // prefix test.
        var protectedRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) + Path.DirectorySeparatorChar;
        if (!directory.FullName.StartsWith(protectedRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("protected_install_required");
        // Every parent must be reparse-free, and LocalSystem must own each
        // segment from the service directory up to the protected root.
        for (var item = directory; item != null; item = item.Parent)
        {
            if (item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidOperationException("reparse_install_not_allowed");
        }
        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        for (var item = directory; item != null && item.FullName.StartsWith(protectedRoot, StringComparison.OrdinalIgnoreCase); item = item.Parent)
            if (!localSystem.Equals(item.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
                throw new InvalidOperationException("protected_install_owner_required");
    }

    /// <summary>
    /// Reads one byte at a time so nothing after the newline is consumed; the longest accepted line
    /// is 2097152 bytes, without the newline.
    /// </summary>
    private static async Task<string> ReadBoundedLine(Stream stream, CancellationToken ct)
    {
        using var output = new MemoryStream();
        var one = new byte[1];
        while (output.Length <= 2097152)
        {
            if (await stream.ReadAsync(one, ct) == 0) throw new EndOfStreamException();
            if (one[0] == '\n') return System.Text.Encoding.UTF8.GetString(output.ToArray());
            output.WriteByte(one[0]);
        }
        throw new InvalidDataException("request_too_large");
    }

    /// <summary>
    /// Newline framing mirrors the request, so the client can read the reply with a single line
    /// read.
    /// </summary>
    private static async Task WriteStatus(Stream stream, TunnelStatus value, CancellationToken ct)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value) + "\n");
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>Watches sing-box native TUN and routes. Network changes are coalesced into bounded checks.</summary>
    private async Task Watchdog(CancellationToken ct)
    {
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (await networkChanged.WaitAsync(TimeSpan.FromSeconds(5), ct))
                    await Task.Delay(750, ct);
                // A zero timeout means a tick is skipped whenever a pipe command holds the gate.
                if (!await gate.WaitAsync(0, ct)) continue;
                try
                {
                    // A rebind that acted, whether it recovered or gave up, ends this tick.
                    if ((status.State == ConnectionState.Connected || status.State == ConnectionState.Degraded) && xray != null && await RebindXrayIfNeeded(ct)) continue;
                    if ((status.State == ConnectionState.Connected || status.State == ConnectionState.Degraded) && offlineValidUntil is { } deadline && DateTimeOffset.UtcNow >= deadline) { await Stop(unblock: true); status = new(ConnectionState.Stopped, "offline_access_expired"); continue; }
                    // lastClient is refreshed by every request and a successful connect, so the app
                    // must send a request (status or AwaitClient) within 35 s or a kill switch left
                    // on while stopped is lifted.
                    if (shield != null && status.State == ConnectionState.Stopped && DateTimeOffset.UtcNow - lastClient > TimeSpan.FromSeconds(35))
                    { killSwitch = false; Unshield(); status = new(ConnectionState.Stopped, status.Error); continue; }
                    // singBox?.HasExited != false is also true when singBox is null, so an active
                    // state with no sing-box process counts as lost.
                    if ((status.State == ConnectionState.Connected || status.State == ConnectionState.Degraded)
                        && (singBox?.HasExited != false || xray?.HasExited == true || DateTimeOffset.UtcNow - lastClient > TimeSpan.FromSeconds(35)))
                    {
                        var staleClient = DateTimeOffset.UtcNow - lastClient > TimeSpan.FromSeconds(35);
                        // With a stale client, the shield is removed even if the kill switch was
                        // requested.
                        await Lost("tunnel_lost", killSwitch && !staleClient); continue;
                    }
                    // The 250 ms slack lets a tick landing just short of the interval still probe;
                    // with a 30 s interval, a tick at 29.8 s probes.
                    if ((status.State == ConnectionState.Connected || status.State == ConnectionState.Degraded)
                        && (DateTimeOffset.UtcNow - lastHealthProbe) >= TimeSpan.FromSeconds(policy.HealthCheckInterval) - TimeSpan.FromMilliseconds(250))
                    {
                        lastHealthProbe = DateTimeOffset.UtcNow;
                        // A success clears the failure count and restores Connected, even from
                        // Degraded.
                        try { var exit = await HealthProbe(ct); failedProbes = 0; status = new TunnelStatus(ConnectionState.Connected, null, exit, Probes: lastProbes, Runtime: runtimeKind); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch { if (++failedProbes >= policy.HealthFailuresBeforeRecovery) await Lost("traffic_verification_failed", killSwitch); else status = new TunnelStatus(ConnectionState.Degraded, null, Probes: lastProbes, Runtime: runtimeKind); continue; }
                    }
                }
                finally { gate.Release(); }
            }
        }
        finally { NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged; }
    }

    /// <summary>On a physical network change, revalidate the real outbound route before probing through a potentially stale proxy.</summary>
    private async Task<bool> RebindXrayIfNeeded(CancellationToken ct)
    {
        if (activePlan?.Xray == null || activeEndpoint == null || activeXrayPath == null || boundInterface == null) return false;
        // Dalsavik's own adapter is never a candidate for the physical route.
        var next = InterfaceChoice.Pick(PhysicalInterfaces(), boundInterface);
        if (next == boundInterface) return false;
        // No usable physical interface is left, so the tunnel is ended.
        if (next == null) { await Lost("network_lost", killSwitch); return true; }
        try
        {
            activePlan.BindXrayToInterface(next);
            boundInterface = next;
            await File.WriteAllTextAsync(activeXrayPath, activePlan.Xray.ToJsonString(), ct);
            var old = xray;
            // Cleared before the old process is killed, so a failed restart leaves no disposed
            // handle for Stop to touch.
            xray = null;
            try { if (old is { HasExited: false }) { old.Kill(entireProcessTree: true); await old.WaitForExitAsync(ct); } } catch (InvalidOperationException) { } finally { old?.Dispose(); }
            xray = StartRuntime("xray.exe", new[] { "run", "-config", activeXrayPath });
            await WaitSocks(xray, ct);
            // Success requires real traffic through the new binding, not just an open SOCKS port.
            var exit = await HealthProbe(ct);
            failedProbes = 0;
            lastHealthProbe = DateTimeOffset.UtcNow;
            status = new TunnelStatus(ConnectionState.Connected, null, exit, Probes: lastProbes, Runtime: runtimeKind);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { await Lost("network_changed", killSwitch); }
        return true;
    }

    /// <summary>
    /// Each candidate records its name, a type value (0 for Ethernet, 1 for Wi-Fi, 2 otherwise),
    /// whether it is up, whether it has a usable IPv4 address that is not loopback or 169.254.x.x,
    /// and whether it has an IPv4 gateway other than 0.0.0.0.
    /// </summary>
    private static IReadOnlyList<InterfaceChoice.Candidate> PhysicalInterfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) && n.Name != "Dalsavik")
        .Select(n =>
        {
            var p = n.GetIPProperties();
            return new InterfaceChoice.Candidate(n.Name,
                n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 2,
                n.OperationalStatus == OperationalStatus.Up,
                p.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a.Address) && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal)),
                p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(System.Net.IPAddress.Any)));
        }).ToList();
}
