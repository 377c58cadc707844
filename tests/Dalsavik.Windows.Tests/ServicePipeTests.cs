/*
 * Starts the built tunnel service as a child process in a temp work folder and talks to it over
 * its named pipe, one JSON line per request. StandIns installs the stub runtimes once per test
 * run. An openssl s_server serves trace files for the traffic probes. The tests check status
 * replies, failure phases, the kill-switch rules written to the WFP log and, under RootFact, real
 * connects with a TUN adapter. Dispose kills every started process tree and deletes the work
 * folder.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;
using Dalsavik.Windows.Service;
using Xunit;

namespace Dalsavik.Windows.Tests;

/// <summary>The stand-in sing-box makes a real TUN adapter, which needs root and /dev/net/tun.</summary>
public sealed class RootFactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip makes xunit report the test as skipped instead of running it when the user is
    /// not root or /dev/net/tun is missing.
    /// </summary>
    public RootFactAttribute() { if (Environment.UserName != "root" || !File.Exists("/dev/net/tun")) Skip = "needs root and /dev/net/tun"; }
}

// The pipe name is fixed, so every test of the service lives in this class and runs in turn. The
// service built beside the tests runs as its own process, so SSL_CERT_FILE reaches its TLS.
public sealed class ServicePipeTests : IDisposable
{
    static readonly string Bin = AppContext.BaseDirectory;
    /// <summary>
    /// Walks up from the test binaries to the first folder holding stubs/runtime/install.sh and
    /// runs that script once into Bin. Lazy makes later Start calls reuse the result.
    /// </summary>
    static readonly Lazy<bool> StandIns = new(() =>
    {
        var root = new DirectoryInfo(Bin);
        while (!File.Exists(Path.Combine(root.FullName, "stubs/runtime/install.sh"))) root = root.Parent!;
        Run("sh", root.FullName + "/stubs/runtime/install.sh", Bin);
        return true;
    });
    /// <summary>
    /// xunit builds a new class instance for each test, so every test gets its own work folder and
    /// started list.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("dalsavik-service").FullName;
    readonly List<Process> started = new();

    /// <summary>
    /// Waits for the process to exit and fails the test, with the process's stderr as the message,
    /// on any exit code other than 0.
    /// </summary>
    static void Run(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
    }

    void Start()
    {
        // Reading StandIns.Value installs the runtimes before the first service start.
        _ = StandIns.Value;
        var info = new ProcessStartInfo(Path.Combine(Bin, "Dalsavik.Windows.Service")) { WorkingDirectory = work };
        // SSL_CERT_FILE points at the self-signed cert that Https writes into work.
        // DALSAVIK_WFP_LOG is the file the kill-switch test reads the filter calls from.
        info.Environment["SSL_CERT_FILE"] = Path.Combine(work, "cert.pem");
        info.Environment["DALSAVIK_WFP_LOG"] = Path.Combine(work, "wfp.log");
        started.Add(Process.Start(info)!);
    }

    // An https server on this machine for the connect probes; both paths report the exit address.
    int Https() => Https(out _);

    int Https(out Process server)
    {
        if (!File.Exists(Path.Combine(work, "cert.pem"))) Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1",
            "-keyout", Path.Combine(work, "key.pem"), "-out", Path.Combine(work, "cert.pem"));
        // Writes a/cdn-cgi/trace and b/cdn-cgi/trace to match the two probe URLs that Probes
        // builds.
        foreach (var label in new[] { "a", "b" })
        {
            Directory.CreateDirectory(Path.Combine(work, label, "cdn-cgi"));
            File.WriteAllText(Path.Combine(work, label, "cdn-cgi", "trace"), "ip=198.51.100.7\n");
        }
        var port = StubServer.FreePort();
        // s_server -WWW serves files relative to its working directory, so cert.pem, key.pem and
        // the a and b folders are found in work. Each call starts a new server on its own port and
        // adds it to started for cleanup.
        started.Add(server = Process.Start(new ProcessStartInfo("openssl", ["s_server", "-quiet", "-accept", $"127.0.0.1:{port}", "-cert", "cert.pem", "-key", "key.pem", "-WWW"]) { WorkingDirectory = work })!);
        return port;
    }

    /// <summary>
    /// Two probes, a and b, against the local server, each accepting only status 200 and marked
    /// global.
    /// </summary>
    static ConnectionPolicy Probes(int port) => new()
    {
        StandardProbes = new JsonArray(new[] { "a", "b" }.Select(label => (JsonNode)new JsonObject
        { ["label"] = label, ["url"] = $"https://127.0.0.1:{port}/{label}/cdn-cgi/trace", ["accepted_status_codes"] = new JsonArray(200), ["global"] = true }).ToArray()),
    };

    // The server host is only written into the runtime config; the stand-ins never dial it.
    static TunnelRequest Connect(int probePort, bool killSwitch = false) => new("connect", JsonNode.Parse("""
        {"ok":true,"server":{"host":"198.51.100.1"},"xray_json":"{\"outbounds\":[{\"protocol\":\"shadowsocks\",\"settings\":{\"servers\":[{\"address\":\"198.51.100.1\",\"port\":8388,\"method\":\"aes-256-gcm\",\"password\":\"p\"}]}}]}"}
        """), Policy: Probes(probePort), KillSwitch: killSwitch);

    // One line out and, unless the request is a heartbeat, one line back, as TunnelClient does.
    static async Task<string?> Exchange(string line, bool reply = true)
    {
        // Waits up to 15 s for the pipe, since the service may still be starting.
        await using var pipe = new NamedPipeClientStream(".", TunnelClient.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(15000);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        if (!reply) return null;
        using var reader = new StreamReader(pipe);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // A read waits at most 60 s. A pipe that fails with IOException yields null, the same as
        // the end of the stream.
        try { return await reader.ReadLineAsync(timeout.Token); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// One exchange per request. A missing reply line makes deserialisation throw here, so use
    /// Exchange for requests that may get none.
    /// </summary>
    static async Task<TunnelStatus> Send(TunnelRequest request) =>
        JsonSerializer.Deserialize<TunnelStatus>((await Exchange(JsonSerializer.Serialize(request)))!)!;

    [Fact]
    public async Task StatusAndDisconnectAnswerStoppedAfterAMalformedLineAndAHeartbeat()
    {
        Start();
        var status = await Send(new TunnelRequest(TunnelCommand.Status));
        // A fresh service answers Stopped with no operation.
        Assert.Equal((ConnectionState.Stopped, null), (status.State, status.Operation));
        // A line that is not JSON gets no reply line back.
        Assert.Null(await Exchange("not json"));
        await Exchange(JsonSerializer.Serialize(new TunnelRequest(TunnelCommand.AwaitClient)), reply: false);
        // A Disconnect that releases the kill switch reports not blocked.
        var stopped = await Send(new TunnelRequest(TunnelCommand.Disconnect, KillSwitch: true));
        Assert.Equal((ConnectionState.Stopped, false), (stopped.State, stopped.Blocked));
    }

    [Fact]
    public async Task AFailedStartReportsOnlyItsOwnPhase()
    {
        Start();
        var missing = await Send(new TunnelRequest(TunnelCommand.Connect));
        // A connect without configuration fails in the Configuration phase.
        Assert.Equal(("configuration_missing", TunnelFailurePhase.Configuration), (missing.Error, missing.FailurePhase));
        var expired = await Send(new TunnelRequest(TunnelCommand.Connect, OfflineValidUntil: DateTimeOffset.UtcNow.AddMinutes(-1)));
        // An OfflineValidUntil one minute in the past fails with offline_access_expired and no
        // phase at all.
        Assert.Equal(("offline_access_expired", (TunnelFailurePhase?)null), (expired.Error, expired.FailurePhase));
    }

    [Fact]
    public async Task ApplyingEngagesTheKillSwitchRulesAndOnlyAReleasingDisconnectLiftsThem()
    {
        Start();
        Assert.Equal(ConnectionState.Degraded, (await Send(new TunnelRequest(TunnelCommand.Applying, KillSwitch: true))).State);
        var log = Path.Combine(work, "wfp.log");
        // Builds the expected rules the way the worker does, from the shield programs present on
        // disk and the extra hosts under the state folder, so the log can be compared rule by
        // rule.
        var rules = KillSwitchRules.Build(TunnelWorker.ShieldPrograms().Where(File.Exists), false, TunnelWorker.ShieldExtraHosts(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalsavikWindowsTunnel")));
        // Each filter_add line is cut after "kill switch: " (13 characters), leaving "permit kind"
        // or "block kind" to compare in order with the built rules.
        Assert.Equal(rules.Select(r => (r.Permit ? "permit " : "block ") + r.Kind),
            File.ReadLines(log).Where(l => l.StartsWith("filter_add")).Select(l => l[(l.IndexOf("kill switch: ") + 13)..]));
        Assert.Contains("transaction_commit", File.ReadAllText(log));
        // A Disconnect without KillSwitch keeps blocking, and the WFP engine stays open.
        Assert.True((await Send(new TunnelRequest(TunnelCommand.Disconnect))).Blocked);
        Assert.DoesNotContain("engine_close", File.ReadAllText(log));
        // Only a Disconnect with KillSwitch true lifts the block and closes the engine.
        Assert.False((await Send(new TunnelRequest(TunnelCommand.Disconnect, KillSwitch: true))).Blocked);
        Assert.Contains("engine_close", File.ReadAllText(log));
    }

    [RootFact]
    public async Task ConnectReachesConnectedAndStatusPollsKeepItPastTheClientDeadline()
    {
        var port = Https();
        Start();
        var connected = await Send(Connect(port));
        Assert.Equal((ConnectionState.Connected, "198.51.100.7", "sing-box"), (connected.State, connected.ExitAddress, connected.Runtime));
        // Eight status polls 5 s apart keep checking the tunnel for about 40 s.
        for (var i = 0; i < 8; i++)
        {
            await Task.Delay(5000);
            Assert.Equal(ConnectionState.Connected, (await Send(new TunnelRequest(TunnelCommand.Status))).State);
        }
        Assert.Equal(ConnectionState.Stopped, (await Send(new TunnelRequest(TunnelCommand.Disconnect, KillSwitch: true))).State);
        // After the disconnect no adapter named Dalsavik is left.
        Assert.DoesNotContain(NetworkInterface.GetAllNetworkInterfaces(), n => n.Name == "Dalsavik");
    }

    [RootFact]
    public async Task StoppingTheServiceTearsTheTunnelDownSoAConnectAfterARestartSucceeds()
    {
        var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalsavikWindowsTunnel");
        // Lists the run-* folders in the state directory. Comparing them before and after shows
        // that the service removed the one its connect made.
        string[] RunFolders() => Directory.Exists(state) ? Directory.GetDirectories(state, "run-*") : [];
        var before = RunFolders();
        var port = Https();
        Start();
        Assert.Equal(ConnectionState.Connected, (await Send(Connect(port))).State);
        // SIGTERM goes to the last started service, which has to exit within 30 s.
        Run("kill", "-TERM", started[^1].Id.ToString());
        Assert.True(started[^1].WaitForExit(30000));
        Assert.DoesNotContain(NetworkInterface.GetAllNetworkInterfaces(), n => n.Name == "Dalsavik");
        Assert.Equal(before, RunFolders());
        // A second service start then has to connect again on the same port.
        Start();
        Assert.Equal(ConnectionState.Connected, (await Send(Connect(port))).State);
        Assert.Equal(ConnectionState.Stopped, (await Send(new TunnelRequest(TunnelCommand.Disconnect, KillSwitch: true))).State);
    }

    // The first health probe starts 4.75 to 10.5 s after a connect; against a stopped server it hangs
    // for the 15 s probe timeout, and its verdict must not fall on the tunnel that replaced it.
    [RootFact]
    public async Task AConnectMadeWhileTheLastTunnelsHealthProbeHangsStaysConnected()
    {
        // The first server will be frozen, and the second serves the tunnel that replaces the
        // first.
        var first = Https(out var hung);
        var second = Https();
        // Slow sets a 15 s probe timeout on both probes.
        TunnelRequest Slow(int port) => Connect(port) with { Policy = Probes(port) with { ProbeResourceTimeout = 15 } };
        Start();
        Assert.Equal(ConnectionState.Connected, (await Send(Slow(first))).State);
        var clock = Stopwatch.StartNew();
        // SIGSTOP freezes the first server, so probes against it hang instead of failing.
        Run("kill", "-STOP", hung.Id.ToString());
        // The 11 s wait passes the latest 10.5 s start of the first probe, so it is hanging when
        // the second connect arrives.
        await Task.Delay(11000);
        Assert.Equal(ConnectionState.Connected, (await Send(Slow(second))).State);
        do
        {
            await Task.Delay(2000);
            Assert.Equal(ConnectionState.Connected, (await Send(new TunnelRequest(TunnelCommand.Status))).State);
        } while (clock.Elapsed < TimeSpan.FromSeconds(27));
        Assert.Equal(ConnectionState.Stopped, (await Send(new TunnelRequest(TunnelCommand.Disconnect, KillSwitch: true))).State);
    }

    [RootFact]
    public async Task ConnectWhoseProbesFailReportsTrafficVerificationFailed()
    {
        Start();
        // With nothing listening on a free port, every probe fails.
        var failed = await Send(Connect(StubServer.FreePort()));
        Assert.Equal(("traffic_verification_failed", TunnelFailurePhase.TrafficProbe), (failed.Error, failed.FailurePhase));
        // The probe report includes the result of probe a.
        Assert.Contains("a:", failed.Probes);
    }

    [RootFact]
    public async Task ARuntimeThatFailsItsCheckIsNotStarted()
    {
        Start();
        // Changes the sing-box.exe entry in the runtime's sha256.json from its shipped value. The
        // finally writes the shipped text back even when the assertion fails.
        var manifest = Path.Combine(Bin, "runtime", "sha256.json");
        var shipped = File.ReadAllText(manifest);
        var altered = JsonNode.Parse(shipped)!;
        altered["sing-box.exe"] = new string('0', 64);
        File.WriteAllText(manifest, altered.ToJsonString());
        try
        {
            var failed = await Send(Connect(StubServer.FreePort()));
            Assert.Equal(("runtime_integrity_failed", TunnelFailurePhase.RuntimeCheck), (failed.Error, failed.FailurePhase));
        }
        finally { File.WriteAllText(manifest, shipped); }
    }

    public void Dispose()
    {
        // An InvalidOperationException from Kill is ignored so that the remaining processes are
        // still killed and disposed.
        foreach (var process in started) { try { process.Kill(entireProcessTree: true); process.WaitForExit(); } catch (InvalidOperationException) { } process.Dispose(); }
        Directory.Delete(work, recursive: true);
    }
}
