/*
 * Holds the desktop client's live state (account token, region catalog, quota, connection state,
 * promo, invite, inbox, support and checkout) and keeps it current for a UI that listens to the
 * Changed event raised by Notify. Start restores the saved session, runs Refresh, reads the tunnel
 * service's status, then launches timer loops that all end when Dispose cancels the lifetime
 * token. Most backend calls capture Api.Token before awaiting and drop their result if the token
 * changed meanwhile, so a sign-in or sign-out mid-request does not mix two accounts' data.
 * Connection events go both to a local connection log and, with consent, to an on-disk outbox that
 * is flushed to metrics endpoints.
 */
using System.Net.Http;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class DesktopModel : IDisposable
{
	/// <summary>
	/// Backend client; its Token is the signed-in account, or null for a guest, and is compared
	/// before and after awaits throughout.
	/// </summary>
	public ControlPlane Api { get; }
	/// <summary>
	/// Holds the saved session (device plus token) and the cached offline routes.
	/// </summary>
	private readonly UserVault vault;
	/// <summary>
	/// Channel to the tunnel service: each TunnelRequest is answered with a TunnelStatus.
	/// </summary>
	private readonly TunnelClient tunnel = new();
	/// <summary>
	/// Source for the connect attempt in progress, null when none runs; MonitorTunnel and
	/// MonitorDiagnostics skip their work while it is set, and Disconnect cancels it.
	/// </summary>
	private CancellationTokenSource? attempt;
	/// <summary>
	/// One-slot gate; Disconnect holds it for the whole teardown.
	/// </summary>
	private readonly SemaphoreSlim connectionGate = new(1, 1);
	/// <summary>
	/// Cancelled by Dispose; every background loop and most requests use its token, so one cancel
	/// stops them all.
	/// </summary>
	private readonly CancellationTokenSource lifetime = new();
	/// <summary>
	/// Per-user local application data folder; every JSON store below is a file in it.
	/// </summary>
	private static readonly string LocalDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik");
	/// <summary>
	/// Configuration of the tunnel that is up; MonitorPathQuality compares it by reference to know
	/// its session is still current, and it is cleared on disconnect.
	/// </summary>
	private JsonObject? connectedConfig;
	private string? connectedRuntime;
	/// <summary>
	/// Replaced in Start by the device read from the vault.
	/// </summary>
	public DeviceIdentity Device { get; private set; } = DeviceIdentity.Create();
	public List<Region> Regions { get; } = new();
	public JsonArray Nodes { get; private set; } = new();
	/// <summary>
	/// Name of the UI section; Select and SwitchRegion move it to "subscription" when a locked
	/// region is picked.
	/// </summary>
	public string Section { get; set; } = "connection";
	/// <summary>
	/// LogAttempt records into this log whether or not statistics consent was given.
	/// </summary>
	public readonly ConnectionLogStore ConnectionLog = new(Path.Combine(LocalDir, "connection-log.json"));
	public readonly ConnectionLogOfferPolicy LogOffer = new(Path.Combine(LocalDir, "connection-log-offer.json"));
	private readonly RecentFailedRoutes failedRoutes = new(Path.Combine(LocalDir, "recent-failed-routes.json"));
	/// <summary>
	/// On platforms other than Windows this store, like the other stores built the same way, gets a
	/// null path.
	/// </summary>
	public DiagnosticOutbox Outbox { get; } = new(OperatingSystem.IsWindows() ? Path.Combine(LocalDir, "diagnostic-outbox.json") : null);
	public RegionFallbackNotice RegionNotice { get; } = new();
	/// <summary>
	/// Replaceable source of the two-letter region used by PromoShowsPercent; defaults to the
	/// system region.
	/// </summary>
	public Func<string?> PromoRegion { get; set; } = RegionCode;
	public InviteReminderStore InviteReminder { get; } = new(OperatingSystem.IsWindows() ? Path.Combine(LocalDir, "invite.json") : null);
	public bool AutoReconnect { get; set; } = true;
	public bool StartWithWindows { get; set; } = true;
	public Func<string> TimeZoneId { get; set; } = () => TimeZoneInfo.Local.Id;
	private IReadOnlyList<JsonObject>? announcedBatch;
	private SaveOffer? lastOffer;
	private string? promoAccount;
	/// <summary>
	/// Offer id last reported as "shown", so each offer is reported once per account; cleared when
	/// the account changes.
	/// </summary>
	private string? promoShownReported;
	private DateTimeOffset? promoFetchedAt;
	/// <summary>
	/// Once set, RefreshPromo does not auto-pop an offer again; an account change does not reset
	/// it.
	/// </summary>
	private bool promoPopupShown;
	private DateTimeOffset? inviteFetchedAt;
	private string? inviteAccount;
	private bool killSwitch;
	private bool internetBlocked;
	/// <summary>
	/// Set false by Disconnect; MonitorTunnel reports an interruption and reconnects only while it
	/// is true.
	/// </summary>
	private bool wantsConnection;
	private bool attemptCancelledByUser;
	/// <summary>
	/// When set, PollQuota disconnects the tunnel as soon as the plan stops being premium.
	/// </summary>
	private bool activeRequiresPremium;
	private bool offlineRouteUsed;
	private DateTimeOffset? offlineValidUntil;
	private bool offlineRouteFree;
	/// <summary>
	/// Automatic reconnects made by MonitorTunnel since the last Disconnect, capped at 3; any value
	/// above zero marks attempts as health recovery in diagnostics.
	/// </summary>
	private int recoveryAttempts;
	private string? currentAttemptId;
	private string? reportedError;
	/// <summary>
	/// Backend session of the current connection; StopSession reports its end.
	/// </summary>
	private long? sessionId;
	private RoutePlanner? planner;
	/// <summary>
	/// Only its null-ness is read here: AttemptMeta reports "reachable" or "unreachable" from it.
	/// </summary>
	private Exception? quotaFailure;
	private string routeSource = "recommend";
	/// <summary>
	/// Missing collaborators are built with defaults, the ControlPlane keeping its endpoint book in
	/// endpoints.json on Windows; then every user preference is copied into its property.
	/// KillSwitch keeps the stored choice, but its getter also needs KillSwitchAvailable.
	/// </summary>
	public DesktopModel(ControlPlane? controlPlane = null, UserVault? userVault = null)
	{
		vault = userVault ?? new UserVault(null);
		Api = controlPlane ?? new ControlPlane(null, null, new EndpointBook(null, OperatingSystem.IsWindows() ? Path.Combine(LocalDir, "endpoints.json") : null));
		Preferences preferences = Preferences.Read();
		LocalText.Language = preferences.Language;
		StartWithWindows = preferences.StartWithWindows;
		KillSwitch = preferences.KillSwitch;
		TrayNoticeShown = preferences.TrayNoticeShown;
		Transport = preferences.Transport;
		AutoReconnect = preferences.AutoReconnect;
		LocalNetworksDirect = preferences.LocalNetworksDirect;
		ShareDiagnostics = preferences.ShareDiagnostics;
		ChinaServicesDirect = preferences.ChinaServicesDirect;
		DataDisclosureVersion = preferences.DataDisclosureVersion;
		// Assigned after the preferences, so nothing above may read Policies.
		Policies = new ConnectionPolicyStore(OperatingSystem.IsWindows() ? Path.Combine(LocalDir, "connection-policy.json") : null);
	}
	public ConnectionPolicyStore Policies { get; }
	/// <summary>
	/// Identifies a route by node id, transport, ingress id and server host together.
	/// </summary>
	private static string RouteKey(JsonObject config) => RecentFailedRoutes.Key(JsonFields.Long(config, "node_id"), JsonFields.String(config, "transport"), JsonFields.String(config, "ingress_id"), config["server"]?["host"]?.GetValue<string>());
	/// <summary>
	/// Turns an exception into a code, a detail and a class name for LogAttempt. An ApiFailure uses
	/// its server code for both code and detail; a TunnelConnectFailure keeps its own detail, takes
	/// the head of it as code and names the class "phase_" plus its failure phase when the status
	/// has one (phase "dns" gives "phase_dns"); anything else is described by TunnelFailureDetail
	/// and named by its runtime type.
	/// </summary>
	private void LogFailure(string attemptId, string stage, JsonObject? config, string outcome, Exception ex, long? ms = null, Dictionary<string, string>? meta = null)
	{
		string detail;
		string code;
		string exceptionClass;
		if (ex is ApiFailure api)
		{
			code = api.Code;
			detail = api.Code;
			exceptionClass = nameof(ApiFailure);
		}
		else if (ex is TunnelConnectFailure connect)
		{
			detail = connect.Detail;
			code = TunnelFailureDetail.Head(detail);
			exceptionClass = connect.Status.FailurePhase is { } phase ? "phase_" + phase : nameof(TunnelConnectFailure);
		}
		else
		{
			detail = TunnelFailureDetail.Describe(ex);
			code = TunnelFailureDetail.Head(detail);
			exceptionClass = ex.GetType().Name;
		}
		LogAttempt(attemptId, stage, config, outcome, code, ms, exceptionClass, detail, meta);
	}
	/// <summary>
	/// Writes one attempt event to two sinks. The diagnostic outbox gets it only when statistics
	/// are allowed and the platform is Windows or DiagnosticsEverywhere is set; the local
	/// connection log gets it in every case, with the timestamp in round-trip "O" format and the
	/// plan as "premium" or "free".
	/// </summary>
	private void LogAttempt(string attemptId, string stage, JsonObject? config, string? outcome = null, string? code = null, long? ms = null, string? exceptionClass = null, string? detail = null, Dictionary<string, string>? meta = null)
	{
		if (StatisticsAllowed && (OperatingSystem.IsWindows() || DiagnosticsEverywhere))
		{
			// The payload also carries the selected country, the device id, the network country,
			// whether an offline route was used and whether this is a recovery attempt.
			Outbox.Enqueue(ClientDiagnostic.Payload(stage, attemptId, config, outcome, code, ms, Selected?.Country, Premium, AppVersion, Device.DeviceId, Policies.NetworkCountryNow(), offlineRouteUsed, recoveryAttempts > 0, DateTimeOffset.UtcNow, exceptionClass, detail, meta));
		}
		// A node id is written only when the config has one above zero; a missing config leaves
		// node, ingress and transport empty.
		ConnectionLog.Record(new ConnectionLogStore.Entry(
			DateTimeOffset.UtcNow.ToString("O"),
			stage,
			attemptId,
			outcome,
			code,
			config != null && JsonFields.Long(config, "node_id") is long nodeId && nodeId > 0 ? nodeId.ToString() : null,
			config != null ? JsonFields.String(config, "ingress_id") : null,
			config != null ? JsonFields.String(config, "transport") : null,
			Selected?.Country,
			Premium ? "premium" : "free",
			ms?.ToString(),
			Selected?.Key,
			typeof(DesktopModel).Assembly.GetName().Version?.ToString()
		));
	}
	/// <summary>
	/// Builds the string map attached to connect events. Route source, connection source
	/// ("health_recovery" once any automatic reconnect has happened, else "manual"), backend
	/// reachability and the count of manifest routes in the vault are always present; preflight
	/// fields appear only when a preflight state is given, and each tunnel status field only when
	/// it is non-empty or, for the exit code, non-null.
	/// </summary>
	private Dictionary<string, string> AttemptMeta(JsonObject config, string? preflightState, long? preflightMs, TunnelStatus? status = null)
	{
		Dictionary<string, string> meta = new() { ["route_source"] = routeSource };
		meta["connection_source"] = recoveryAttempts > 0 ? "health_recovery" : "manual";
		meta["api_state"] = quotaFailure == null ? "reachable" : "unreachable";
		meta["offline_configs"] = vault.ReadRoutes().Count(r => r.Source == "manifest").ToString();
		if (preflightState != null)
		{
			meta["preflight"] = preflightState;
			meta["preflight_ms"] = preflightMs?.ToString(CultureInfo.InvariantCulture);
		}
		if (status?.Probes is { Length: > 0 } probes) meta["probe_summary"] = probes;
		if (status?.Runtime is { Length: > 0 } runtime) meta["runtime_reported"] = runtime;
		if (status?.RuntimeExit is { } exit) meta["runtime_exit"] = exit.ToString(CultureInfo.InvariantCulture);
		if (status?.RuntimeLog is { Length: > 0 } log) meta["runtime_log"] = log;
		if (status?.Adapter is { Length: > 0 } adapter) meta["adapter_state"] = adapter;
		return meta;
	}
	/// <summary>
	/// Sends a connect event only with consent, with ShareDiagnostics on, while signed in, and on
	/// Windows unless DiagnosticsEverywhere is set; any failure is swallowed so reporting never
	/// affects the connection.
	/// </summary>
	private async Task ReportConnectEvent(string status, JsonObject config, long? ms, string? errorCode, string attemptId)
	{
		if (!StatisticsAllowed || !ShareDiagnostics || Api.Token == null || (!OperatingSystem.IsWindows() && !DiagnosticsEverywhere)) return;
		try { await Api.Post("metrics/connect-event", ClientDiagnostic.ConnectEvent(status, config, ms, errorCode, Policies.NetworkCountryNow(), AppVersion, attemptId), lifetime.Token); }
		catch (Exception) { }
	}
	/// <summary>
	/// Samples the live path every PingIntervalSeconds after a 20-second settle, for as long as the
	/// same config object stays connected. Settings are re-read on each pass, so disabling them or
	/// withdrawing consent ends the loop at the next pass. A download is measured only once
	/// DownloadIntervalSeconds have passed since the last successful one; lastDownload starts at
	/// MinValue, so the first sample includes it. Cancellation and errors end the loop silently.
	/// </summary>
	private async Task MonitorPathQuality(JsonObject config, string attemptId)
	{
		if (!OperatingSystem.IsWindows() && !DiagnosticsEverywhere) return;
		try
		{
			DateTimeOffset lastDownload = DateTimeOffset.MinValue;
			await Task.Delay(TimeSpan.FromSeconds(20), lifetime.Token);
			while (State == ConnectionState.Connected && ReferenceEquals(connectedConfig, config))
			{
				PathQuality.Settings settings = PathQuality.Current;
				if (!settings.Enabled || !StatisticsAllowed) return;
				PathQuality.Sample sample = await PathQuality.Measure(DateTimeOffset.UtcNow - lastDownload >= TimeSpan.FromSeconds(settings.DownloadIntervalSeconds), settings.DownloadBytes, lifetime.Token);
				// Measuring takes time, so the connection is checked again before anything is
				// logged against it.
				if (!ReferenceEquals(connectedConfig, config) || State != ConnectionState.Connected) return;
				if (sample.DownKbps != null) lastDownload = DateTimeOffset.UtcNow;
				// A sample with neither round-trip time nor throughput is not logged.
				if (sample.RttMs != null || sample.DownKbps != null)
				{
					LogAttempt(attemptId, "path_quality", config, meta: new Dictionary<string, string>
					{
						["event_type"] = "event", ["rtt_ms"] = sample.RttMs?.ToString(CultureInfo.InvariantCulture), ["down_kbps"] = sample.DownKbps?.ToString(CultureInfo.InvariantCulture)
					});
					_ = FlushDiagnostics();
				}
				await Task.Delay(TimeSpan.FromSeconds(settings.PingIntervalSeconds), lifetime.Token);
			}
		}
		catch (Exception) { }
	}
	/// <summary>
	/// Logs a dropped tunnel under a fresh attempt id with the app's visibility, the reason and
	/// whether the kill switch blocked traffic. The reason falls back from Interrupt to Error to
	/// "unknown". app_state is "background" only when WindowVisible exists and returns false.
	/// </summary>
	private void ReportInterruption(TunnelStatus status)
	{
		JsonObject? config = connectedConfig;
		DateTimeOffset? started = ConnectedAt;
		Dictionary<string, string> meta = new()
		{
			["event_type"] = "event", ["app_state"] = WindowVisible?.Invoke() == false ? "background" : "foreground",
			["disconnect_reason"] = status.Interrupt ?? status.Error ?? "unknown", ["kill_switch_blocked"] = status.Blocked ? "1" : "0"
		};
		// Connected time is clamped to 0 through 604800 seconds: a tunnel up ten days reports
		// 604800, and a clock that ran backwards reports 0.
		if (started != null) meta["connected_s"] = Math.Min(604800, Math.Max(0, (long)(DateTimeOffset.UtcNow - started.Value).TotalSeconds)).ToString(CultureInfo.InvariantCulture);
		LogAttempt(Guid.NewGuid().ToString(), "tunnel_interrupted", config, meta: meta);
		_ = FlushDiagnostics();
	}
	public Func<bool>? WindowVisible { get; set; }
	public static CrashJournal? Crashes { get; set; }
	/// <summary>
	/// False while the stored disclosure version still requires the data disclosure; every upload
	/// path checks it.
	/// </summary>
	public bool StatisticsAllowed => !VpnDataConsentPolicy.RequiresDisclosure(DataDisclosureVersion);
	/// <summary>
	/// With ShareDiagnostics on, uploads go under the account; otherwise the same body is posted
	/// anonymously.
	/// </summary>
	private Task<JsonNode> Statistics(string path, object body, CancellationToken? ct = null)
		=> ShareDiagnostics ? Api.Post(path, body, ct ?? lifetime.Token) : Api.PostAnonymous(path, body, ct ?? lifetime.Token);
	/// <summary>
	/// Drains the outbox through a sender that returns true when an item may leave the queue. A 4xx
	/// reply other than 408 or 429 also returns true, so a payload the server rejects is not resent
	/// forever, while 408, 429, 5xx and network errors propagate to Outbox.Flush. The linked token
	/// stops the flush on either the caller's cancel or the lifetime's.
	/// </summary>
	public async Task FlushDiagnostics(CancellationToken ct = default)
	{
		if (!StatisticsAllowed || (!OperatingSystem.IsWindows() && !DiagnosticsEverywhere)) return;
		try
		{
			using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, ct);
			await Outbox.Flush(async (body, token) =>
			{
				try
				{ await Statistics("metrics/client-diagnostic", body, token); return true; }
				catch (ApiFailure api) when ((int)api.Status is >= 400 and < 500 && api.Status != System.Net.HttpStatusCode.RequestTimeout && api.Status != System.Net.HttpStatusCode.TooManyRequests) { return true; }
			}, linked.Token, 50);
		}
		catch (ObjectDisposedException) { }
	}
	/// <summary>
	/// Bounds the final flush twice, through the token and through WaitAsync, so quitting waits at
	/// most about limit; timeouts and cancels are swallowed.
	/// </summary>
	public async Task FlushBeforeQuit(TimeSpan limit)
	{
		using CancellationTokenSource stop = new(limit);
		try { await FlushDiagnostics(stop.Token).WaitAsync(limit); }
		catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or ObjectDisposedException) { }
	}
	/// <summary>
	/// Flushes every 60 seconds, skipping ticks while a connect attempt runs.
	/// </summary>
	private async Task MonitorDiagnostics()
	{
		if (!OperatingSystem.IsWindows() && !DiagnosticsEverywhere) return;
		using PeriodicTimer timer = new(TimeSpan.FromSeconds(60));
		try
		{
			while (await timer.WaitForNextTickAsync(lifetime.Token))
				if (attempt == null) await FlushDiagnostics();
		}
		catch (OperationCanceledException) { }
	}
	/// <summary>
	/// Uploads each pending crash report and clears the journal only after all of them went out. A
	/// 4xx reply clears it as well, dropping reports the server refuses; other listed failures keep
	/// them for the next call. A report ForUpload turns into null is skipped but is cleared with
	/// the rest.
	/// </summary>
	public async Task FlushCrashes()
	{
		List<JsonObject> pending = Crashes.Pending();
		if (pending.Count == 0) return;
		if (!StatisticsAllowed) return;
		try
		{
			foreach (JsonObject report in pending)
			{
				JsonObject? body = CrashJournal.ForUpload(report, Device.DeviceId, Policies.NetworkCountryNow(), DateTimeOffset.UtcNow);
				if (body != null) await Statistics("metrics/crash-report", body);
			}
			Crashes?.Clear();
		}
		catch (ApiFailure failure) when ((int)failure.Status >= 400 && (int)failure.Status < 500) { Crashes?.Clear(); }
		catch (Exception ex) when (ex is ApiFailure or HttpRequestException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
	}
	/// <summary>
	/// Static switch that lets diagnostics run off Windows.
	/// </summary>
	public static bool DiagnosticsEverywhere { get; set; }
	// A copy of this device's recent log for a support ticket.
	public async Task<string> UploadConnectionLog(string source, long? ticketId)
	{
		IReadOnlyList<ConnectionLogStore.Entry> events = ConnectionLog.Snapshot();
		if (events.Count == 0) throw new InvalidDataException("connection_log_empty");
		JsonNode reply = await Api.Post("support/connection-logs", new
		{
			source,
			platform = "windows",
			app_version = typeof(DesktopModel).Assembly.GetName().Version?.ToString(),
			device_id = Device.DeviceId.ToLowerInvariant(),
			country = events.LastOrDefault(e => e.Country != null)?.Country,
			ticket_id = ticketId,
			events
		}, lifetime.Token);
		return JsonFields.String(reply, "log_id") ?? throw new InvalidDataException("connection_log_failed");
	}
	// A configuration the batch already covers is waited for; a fresh check
	// runs only when nothing in the run covers this target.
	private static async Task<CandidateReachability> Reachability(JsonObject config, ConnectionPolicy policy, CandidatePreflight? batch, bool tunnelUp, CancellationToken ct)
	{
		// The key names the network target, so two configurations with the same target share one
		// result.
		string key = CandidatePreflightPolicy.TargetKey(config);
		if (!CandidatePreflightPolicy.MayCheck(policy.PreflightEnabled, tunnelUp, key)) return CandidateReachability.NotApplicable;
		try
		{
			if (batch != null && batch.Knows(key))
			{
				await batch.Wait([key], TimeSpan.FromSeconds(policy.PreflightFirstWaitSeconds), ct);
				CandidateReachability settled = batch.State(key);
				// A Pending answer from a batch still running is returned as it is; only a frozen
				// batch that never settled this key falls through to a fresh check.
				if (settled != CandidateReachability.Pending || !batch.Frozen) return settled;
			}
			TimeSpan timeout = TimeSpan.FromSeconds(policy.PreflightTimeoutSeconds);
			using CandidatePreflight single = new([key], timeout);
			// The wait allows 500 ms beyond the check's own timeout so the check can finish on its
			// own before the wait gives up.
			await single.Wait([key], timeout + TimeSpan.FromMilliseconds(500), ct);
			return single.State(key);
		}
		catch (OperationCanceledException) { throw; }
		catch (Exception) { return CandidateReachability.NotApplicable; }
	}
	public SaveOffer? Promo { get; private set; }
	// An action asked for the save offer before its data arrived.
	public bool PromoPopupPending { get; set; }
	// The card is hidden for the rest of the session, not on disk.
	public bool PromoCardHidden { get; private set; }
	/// <summary>
	/// Null when the current region cannot be built as a RegionInfo.
	/// </summary>
	private static string? RegionCode() { try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch (ArgumentException) { return null; } }
	public bool PromoShowsPercent => Promo is { } offer && PromoCampaignPolicy.ShowsDiscountPercent(offer, PromoRegion());
	/// <summary>
	/// Fetches the save offer when the policy says it is due, then decides what is shown. A new
	/// account (including sign-out) drops the cached offer, the card's hidden flag and the shown
	/// report; a reply arriving after the token changed is discarded. Without a token nothing is
	/// visible. Every exception is swallowed.
	/// </summary>
	public async Task RefreshPromo(string? source = null)
	{
		try
		{
			string? token = Api.Token;
			if (token != promoAccount)
			{
				promoAccount = token; lastOffer = null; promoFetchedAt = null; PromoCardHidden = false; promoShownReported = null;
			}
			if (token != null && PromoCampaignPolicy.ShouldFetch(source, promoFetchedAt, DateTimeOffset.UtcNow))
			{
				JsonNode result = await Api.GetAuthenticated(PromoCampaignPolicy.Path(LocalText.Effective, source), token, lifetime.Token);
				if (Api.Token != token) return;
				promoFetchedAt = DateTimeOffset.UtcNow; lastOffer = SaveOffer.Parse(result);
			}
			SaveOffer? visible = token == null ? null : PromoCampaignPolicy.Visible(lastOffer, Premium, DateTimeOffset.UtcNow);
			// Changed when the offer id differs or an offer appears or goes: Promo null and an
			// offer with id "a" visible gives true.
			bool changed = visible?.OfferId != Promo?.OfferId || (visible == null) != (Promo == null);
			Promo = visible;
			// An auto popup is never raised from the plans screen; a "push" source is passed to
			// the policy as its own flag.
			if (source != "plans" && PromoCampaignPolicy.ShouldAutoPopup(visible, promoPopupShown, source == "push")) { promoPopupShown = true; PromoPopupPending = true; changed = true; }
			// Each offer id is reported as shown once; the report is sent without waiting.
			if (visible != null && promoShownReported != visible.OfferId) { promoShownReported = visible.OfferId; _ = SendPromoEvent(visible, "shown"); }
			if (changed) Notify();
		}
		catch (Exception) { }
	}
	public InviteInfo? Invite { get; private set; }
	public bool InviteReminderPending { get; set; }
	/// <summary>
	/// Reloads the invite at most every 10 minutes for the same account unless forced; a reply
	/// arriving after the token changed is dropped, and errors are swallowed.
	/// </summary>
	public async Task RefreshInvite(bool force = false)
	{
		try
		{
			string? token = Api.Token;
			if (!force && token == inviteAccount && inviteFetchedAt is { } at && DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(10)) return;
			JsonNode result = await Api.Get("invite?platform=windows", lifetime.Token);
			if (Api.Token != token) return;
			inviteAccount = token; inviteFetchedAt = DateTimeOffset.UtcNow; Invite = InviteInfo.Parse(result);
			// The reminder is raised only when no reminder, promo popup, offer, error or connect
			// attempt is already claiming the screen, and the store says it is due.
			if (!InviteReminderPending && !PromoPopupPending && Promo == null && Error == null && attempt == null && InviteReminder.Due(Invite, DateTimeOffset.UtcNow)) InviteReminderPending = true;
			Notify();
		}
		catch (Exception) { }
	}
	/// <summary>
	/// Returns null on success, the server's code on a 422 reply, and "network" on any other
	/// failure.
	/// </summary>
	public async Task<string?> AcceptInvite(string code)
	{
		try { await Api.Post("invite/accept", new { code, device_id = Device.DeviceId.ToLowerInvariant(), platform = "windows" }, lifetime.Token); InviteReminder.MarkCodeAccepted(); return null; }
		catch (ApiFailure api) when (api.Status == System.Net.HttpStatusCode.UnprocessableEntity) { return api.Code; }
		catch (Exception) { return "network"; }
	}
	// The offer opens itself and is left pending, so a new window shows it
	// too. PromoCardHidden is not touched.
	public async Task OpenPromo()
	{
		// With no offer loaded yet, it fetches with source "push" and lets RefreshPromo decide the
		// popup.
		if (Promo == null) await RefreshPromo("push");
		else { promoPopupShown = true; PromoPopupPending = true; Notify(); }
	}
	// Only a dismissal from the card hides the card.
	public void DismissPromo(bool fromCard)
	{
		if (fromCard) PromoCardHidden = true;
		// The server hears of a dismissal from any entry point, not only the card.
		if (Promo is { } offer) _ = SendPromoEvent(offer, "dismissed");
		Notify();
	}
	/// <summary>
	/// Fire-and-forget: callers discard the task and every failure is swallowed.
	/// </summary>
	private async Task SendPromoEvent(SaveOffer offer, string name)
	{
		try { await Api.Post("billing/save-offer/event", new { platform = "windows", kind = offer.Kind, offer_id = offer.OfferId, @event = name }, lifetime.Token); }
		catch (Exception) { }
	}
	public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
	public ConnectStage Stage { get; private set; }
	public int StageIndex { get; private set; }
	public int StageTotal { get; private set; }
	public DateTimeOffset? ConnectStartedAt { get; private set; }
	public DateTimeOffset? ConnectedAt { get; private set; }
	public string? ActiveRegion { get; private set; }
	// The region pole follows the tunnel: while connecting or connected it
	// names the link being carried, otherwise the user's pick.
	public string? HeroCountry => State is ConnectionState.Connecting or ConnectionState.Connected ? ActiveRegion ?? Selected?.Country : Selected?.Country;
	public JsonNode? User { get; private set; }
	public Quota? Quota { get; private set; }
	/// <summary>
	/// A loaded quota decides the plan; before one arrives the user record's plan field does.
	/// </summary>
	public bool Premium => Quota is { } quota ? quota.Plan == "premium" : JsonFields.String(User, "plan") == "premium";
	public Region? Selected { get; private set; }
	public string? Transport { get; set; }
	public string? Error { get; set; }
	public string? LogPrompt { get; set; }
	public bool LocalNetworksDirect { get; set; }
	public bool ChinaServicesDirect { get; set; }
	public bool ShareDiagnostics { get; set; }
	public int DataDisclosureVersion { get; set; }
	public bool KillSwitch
	{
		// Reports true only when the choice is on and the platform supports the kill switch;
		// SavePreferences stores this getter's value.
		get => killSwitch && KillSwitchAvailable;
		set => killSwitch = value;
	}
	public static bool KillSwitchAvailable { get; set; }
	public bool InternetBlocked
	{
		get => internetBlocked;
		set
		{
			// Repeated sets of the same value raise nothing.
			if (internetBlocked == value) return;
			internetBlocked = value;
			Notify();
			// Only the change to blocked is announced, as a system inbox item flagged killswitch.
			if (value)
			{
				InboxArrived?.Invoke(new JsonObject
				{
					["title"] = LocalText.T("killswitch.triggered_title"),
					["body"] = LocalText.T("killswitch.triggered_body"),
					["type"] = "system",
					["killswitch"] = true,
					["created_at"] = DateTimeOffset.UtcNow.ToString("O")
				});
			}
		}
	}
	public bool TrayNoticeShown { get; set; }
	public void SavePreferences()
	{
		// Writes every preference property back in one record.
		new Preferences(LocalText.Language, Transport, AutoReconnect, LocalNetworksDirect, ShareDiagnostics, false, ChinaServicesDirect, DataDisclosureVersion, StartWithWindows, TrayNoticeShown, KillSwitch).Save();
	}
	public static string AppVersion { get; } = Version();
	/// <summary>
	/// Uses the informational version without build metadata ("2.3.1+abc" gives "2.3.1"); without
	/// one, the assembly version's first three parts; without that, "0.0.0".
	/// </summary>
	private static string Version()
	{
		Assembly assembly = typeof(DesktopModel).Assembly;
		string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0];
		return string.IsNullOrWhiteSpace(informational) ? assembly.GetName().Version?.ToString(3) ?? "0.0.0" : informational;
	}
	/// <summary>
	/// Fingerprint of the attached networks: each up Ethernet or Wi-Fi interface as
	/// "id:gateway1,gateway2", sorted and joined with ";", so the same networks give the same
	/// string whatever order the system lists them in. Offline routes are tagged with it when
	/// cached.
	/// </summary>
	private static string NetworkScope()
		=> string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
			.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
			.Select(n => n.Id + ":" + string.Join(",", n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString())))
			.OrderBy(x => x));
	public string? ActiveTransport { get; private set; }
	/// <summary>
	/// Raised on whatever thread calls Notify.
	/// </summary>
	public event Action? Changed;
	private void Notify() => Changed?.Invoke();
	public PremiumUpsellStore Upsell { get; } = new(OperatingSystem.IsWindows() ? Path.Combine(LocalDir, "premium-upsell.json") : null);
	/// <summary>
	/// Start of the app session, used by MayOfferPaywall.
	/// </summary>
	public DateTimeOffset OpenedAt { get; set; } = DateTimeOffset.UtcNow;
	/// <summary>
	/// Order matters: the saved device and token are adopted before Refresh so the first requests
	/// already run as that account, then the tunnel service reports whether a tunnel is already up.
	/// Any failure is shown through Fail, and the background loops start in every case.
	/// </summary>
	public async Task Start()
	{
		try
		{
			SavedSession session = vault.Read();
			Device = session.Device;
			Api.Token = session.Token;
			vault.Write(session);
			await Refresh();
			if (OperatingSystem.IsWindows())
			{
				TunnelStatus status = await tunnel.Send(new TunnelRequest("status"), lifetime.Token);
				Apply(status);
			}
		}
		catch (Exception ex) { Fail(ex); }
		_ = MonitorTunnel();
		_ = MonitorQuota();
		_ = MonitorInbox();
		_ = MonitorEndpoints();
		_ = FlushCrashes();
		_ = FlushDiagnostics();
		_ = MonitorDiagnostics();
		_ = MonitorSupport();
		_ = MonitorUpdates();
	}
	// Runs beside every manifest request.
	private async Task RefreshQuotaBeside(Task<JsonNode> request)
	{
		string? account = Api.Token;
		try { Quota quota = Quota.Parse(await request); if (Api.Token == account) { SetQuota(quota); Notify(); } }
		catch (Exception) { }
	}
	/// <summary>
	/// Builds the "no_configurations" error, with the planner's last API code as inner message when
	/// it has one. The code is lower-cased, each run of characters outside a-z, 0-9 and underscore
	/// becomes one underscore, edge underscores are trimmed and the result is cut at 60: " Rate
	/// Limit! " gives "rate_limit". Codes of one or two characters get "http_", so "42" becomes
	/// "http_42"; an empty result adds no inner error.
	/// </summary>
	private Exception NoRoutes()
	{
		string? code = planner?.LastError is { } api
			? System.Text.RegularExpressions.Regex.Replace(api.Code.Trim().ToLowerInvariant(), "[^a-z0-9_]+", "_").Trim('_') : null;
		if (code is { Length: > 0 and < 3 }) code = "http_" + code;
		return code is { Length: >= 3 }
			? new InvalidOperationException("no_configurations", new InvalidDataException(code.Length > 60 ? code[..60] : code))
			: new InvalidOperationException("no_configurations");
	}
	/// <summary>
	/// An unreachable backend is expected after an offline connection and stays silent; other
	/// errors are shown.
	/// </summary>
	private async Task RefreshAfterOffline()
	{
		try { await Refresh(); }
		catch (Exception ex) when (OfflineRoute.BackendUnavailable(ex)) { }
		catch (Exception ex) { Fail(ex); }
	}
	/// <summary>
	/// Best-effort: the service is asked to disconnect, any error there is ignored, and local state
	/// is reset and the session stopped regardless.
	/// </summary>
	private async Task StopAfterFailure()
	{
		if (OperatingSystem.IsWindows()) { try { await tunnel.Send(new TunnelRequest("disconnect"), lifetime.Token); } catch { } }
		State = ConnectionState.Disconnected; ConnectedAt = null; ActiveTransport = null; activeRequiresPremium = false; await StopSession();
	}
	/// <summary>
	/// Clearing wantsConnection first keeps MonitorTunnel from reconnecting, and any running
	/// attempt is flagged as cancelled by the user and cancelled before the gate is awaited. Local
	/// connection state is cleared after the service answers.
	/// </summary>
	public async Task Disconnect()
	{
		wantsConnection = false;
		recoveryAttempts = 0;
		if (attempt != null) attemptCancelledByUser = true;
		attempt?.Cancel();
		await connectionGate.WaitAsync(lifetime.Token);
		try
		{
			State = ConnectionState.Disconnecting; Notify();
			if (OperatingSystem.IsWindows())
			{
				// On a disconnect, KillSwitch asks the service to lift its block as well.
				TunnelStatus status = await tunnel.Send(new TunnelRequest("disconnect", KillSwitch: true), lifetime.Token);
				Apply(status);
			}
			else State = ConnectionState.Disconnected;
			ConnectedAt = null; ActiveTransport = null; activeRequiresPremium = false; connectedConfig = null; await StopSession();
			Notify();
		}
		finally { connectionGate.Release(); }
	}
	/// <summary>
	/// The id is cleared before the request so a second call cannot stop the same session twice;
	/// nothing is sent for an id of zero or less or without a token, and request failures are
	/// swallowed.
	/// </summary>
	private async Task StopSession()
	{
		var closing = sessionId;
		sessionId = null;
		if (closing is > 0 && Api.Token != null)
		{
			try { await Api.Post("sessions/stop", new { session_id = closing }, lifetime.Token); }
			catch (ApiFailure) { } catch (HttpRequestException) { } catch (TaskCanceledException) { }
		}
	}
	private void Apply(TunnelStatus status)
	{
		State = status.State;
		// A block is reported only while disconnected, which is when the kill switch is holding
		// traffic.
		InternetBlocked = status.Blocked && status.State == ConnectionState.Disconnected;
		// A service error reaches the UI through Fail, which ignores a repeat of the same text.
		if (status.Error != null) Fail(new InvalidOperationException(status.Error));
		Notify();
	}
	/// <summary>
	/// Polls the service every 5 seconds, skipping ticks while a connect attempt runs. A change
	/// from connected or reconnecting to disconnected while the user still wants a connection is
	/// reported as an interruption; a disconnected service then clears the connection and may
	/// reconnect. An error while connected marks the state Reconnecting; cancellation of the
	/// lifetime ends the loop.
	/// </summary>
	private async Task MonitorTunnel()
	{
		if (!OperatingSystem.IsWindows()) return;
		using PeriodicTimer timer = new(TimeSpan.FromSeconds(5));
		try
		{
			while (await timer.WaitForNextTickAsync(lifetime.Token))
			{
				try
				{
					if (OperatingSystem.IsWindows() && attempt == null)
					{
						bool wasConnected = State is ConnectionState.Connected or ConnectionState.Reconnecting;
						TunnelStatus status = await tunnel.Send(new TunnelRequest("status"), lifetime.Token);
						Apply(status);
						if (State == ConnectionState.Disconnected && wasConnected && wantsConnection) ReportInterruption(status);
						if (State == ConnectionState.Disconnected)
						{
							connectedConfig = null;
							await StopSession();
							// Reconnect only when the network itself is online.
							if (wantsConnection && AutoReconnect && recoveryAttempts < 3 && await NetworkReadiness.Online(Api.Endpoints.Ordered(), lifetime.Token))
							{
								// At most 3 automatic reconnects happen before the user connects
								// or disconnects again, and each calls Toggle.
								recoveryAttempts++;
								await Toggle();
							}
						}
					}
					Notify();
				}
				catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
				catch (Exception ex)
				{ if (OperatingSystem.IsWindows() && State == ConnectionState.Connected) State = ConnectionState.Reconnecting; Fail(ex); }
			}
		}
		catch (OperationCanceledException) { }
	}
	/// <summary>
	/// Polls the quota every 20 seconds, on Windows only.
	/// </summary>
	private async Task MonitorQuota()
	{
		if (!OperatingSystem.IsWindows()) return;
		using PeriodicTimer timer = new(TimeSpan.FromSeconds(20));
		try
		{
			while (await timer.WaitForNextTickAsync(lifetime.Token)) await PollQuota();
		}
		catch (OperationCanceledException) { }
	}
	/// <summary>
	/// Reloads the account, region catalog, billing catalog, node list and quota in that order,
	/// dropping the rest of the work if the token changes between steps. A 401 from auth/me signs
	/// the device out locally and continues as a guest. Afterwards a selected region that is gone
	/// or no longer selectable is cleared, entitlement is marked resolved and promo, invite, inbox
	/// and support refreshes start without being awaited.
	/// </summary>
	public async Task Refresh()
	{
		string? accountToken = Api.Token;
		if (accountToken != null)
		{
			try
			{
				JsonNode result = await Api.GetAuthenticated("auth/me", accountToken, lifetime.Token);
				if (Api.Token != accountToken) return;
				User = result["user"]?.DeepClone();
				if (JsonFields.String(User, "plan") == "free") PlanIsFree();
			}
			catch (ApiFailure failure) when (failure.Status == System.Net.HttpStatusCode.Unauthorized)
			{
				if (Api.Token != accountToken) return;
				// accountToken becomes null so the guest requests below still pass their token
				// checks.
				Api.Token = null; accountToken = null; User = null; vault.Write(new SavedSession(Device, null));
			}
		}
		JsonNode regions = await Api.Get("regions/catalog", lifetime.Token);
		if (Api.Token != accountToken) return;
		Regions.Clear();
		// Missing visible or available flags count as true; the name comes in the UI language with
		// English as fallback, and a missing tier counts as "free".
		foreach (JsonObject item in JsonFields.Array(regions, "regions").OfType<JsonObject>().Where(r => (r["visible"]?.GetValue<bool>() ?? true) && (r["available"]?.GetValue<bool>() ?? true)))
			Regions.Add(new(JsonFields.String(item, "region_code") ?? "", JsonFields.String(item, "tier_group") ?? "free", JsonFields.String(item["country_name"], LocalText.Effective) ?? JsonFields.String(item["country_name"], "en"), JsonFields.String(item, "flag_emoji"), JsonFields.Bool(item, "locked")));
		// The billing catalog is optional: API and network failures leave the previous value.
		try { BillingCatalog = await Api.Get("billing/catalog?product=vpn", lifetime.Token); }
		catch (ApiFailure) { }
		catch (HttpRequestException) { }
		JsonNode? node = await Api.Get("nodes/list?active=1", lifetime.Token);
		if (Api.Token != accountToken) return;
		// The node array is read from "nodes", else "data", else left empty.
		Nodes = node["nodes"] as JsonArray ?? node["data"] as JsonArray ?? new JsonArray();
		try {
			var quota = OperatingSystem.IsWindows() ? Quota.Parse(await Api.DesktopQuota(Device, lifetime.Token)) : null;
			if (Api.Token != accountToken) return;
			SetQuota(quota);
		}
		catch { if (Api.Token != accountToken) return; Quota = null; Notify(); throw; }
		if (Selected != null && !Regions.Any(r => r.Key == Selected.Key && r.CanSelect(Premium))) Selected = null;
		EntitlementResolved = true;
		Notify();
		_ = RefreshPromo(null);
		_ = RefreshInvite();
		_ = RefreshInbox();
		_ = RefreshSupport();
	}
	/// <summary>
	/// Only while disconnected; a locked region sends the UI to the subscription section instead,
	/// and null clears the selection.
	/// </summary>
	public void Select(Region? region) { if (State != ConnectionState.Disconnected) return; if (region?.CanSelect(Premium) == false) { Section = "subscription"; Notify(); return; } Selected = region; ActiveRegion = null; Notify(); }
	/// <summary>
	/// Only while connected and for a different region: it disconnects, gives up if the tunnel did
	/// not reach Disconnected, then selects and toggles.
	/// </summary>
	public async Task SwitchRegion(Region region)
	{
		if (State != ConnectionState.Connected || region?.Key == Selected?.Key) return;
		if (region?.CanSelect(Premium) == false)
		{
			Section = "subscription";
			Notify();
			return;
		}
		await Disconnect(); if (State != ConnectionState.Disconnected) return;
		Select(region);
		await Toggle();
	}
	/// <summary>
	/// The new token is checked with auth/me before it is adopted, and a cancel arriving after that
	/// check still stops adoption; only then is it stored in the vault and a full Refresh run.
	/// </summary>
	public async Task Accept(JsonNode result, CancellationToken cancellationToken = default)
	{
		using CancellationTokenSource verification = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
		string token = JsonFields.String(result, "token") ?? throw new InvalidOperationException("authentication_incomplete");
		JsonNode me = await Api.GetAuthenticated("auth/me", token, verification.Token);
		JsonNode authenticatedUser = me["user"]?.DeepClone() ?? throw new InvalidOperationException("authentication_incomplete");
		verification.Token.ThrowIfCancellationRequested();
		Api.Token = token;
		User = authenticatedUser;
		vault.Write(new SavedSession(Device, token));
		await Refresh();
	}
	/// <summary>
	/// Throws an unauthorized ApiFailure when signed out. Disconnects first, and at each step stops
	/// if another account took over; a delete failure after such a switch is dropped, otherwise it
	/// propagates.
	/// </summary>
	public async Task DeleteAccount()
	{
		string accountToken = Api.Token ?? throw new ApiFailure(System.Net.HttpStatusCode.Unauthorized, "unauthorized", "auth/account");
		await Disconnect(); if (Api.Token != accountToken) return;
		try { await Api.DeleteAccountAuthenticated(accountToken, lifetime.Token); }
		catch when (Api.Token != accountToken) { return; }
		if (Api.Token != accountToken) return;
		Api.Token = null; await Logout();
	}
	/// <summary>
	/// Only an IOException "tunnel_service_unavailable" means the service is not answering; any
	/// other error propagates. A service the system reports as running gets up to 8 more status
	/// requests before "tunnel_service_busy"; otherwise it is started through sc.exe and gets up to
	/// 4 requests before "tunnel_service_unavailable".
	/// </summary>
	private async Task EnsureTunnelService(CancellationToken ct)
	{
		if (!OperatingSystem.IsWindows()) return;
		try { await tunnel.Send(new TunnelRequest("status"), ct); return; }
		catch (IOException beforeStart) when (beforeStart.Message == "tunnel_service_unavailable") { }
		if (await TunnelServiceRunning(ct))
		{
			for (int waiting = 0; waiting < 8; waiting++)
			{
				try { await tunnel.Send(new TunnelRequest("status"), ct); return; }
				catch (IOException busy) when (busy.Message == "tunnel_service_unavailable") { }
			}
			throw new IOException("tunnel_service_busy");
		}
		try
		{
			using Process? start = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), "start DalsavikWindowsTunnel") { CreateNoWindow = true, UseShellExecute = false });
			if (start != null) await start.WaitForExitAsync(ct);
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
		for (int waiting = 0; waiting < 4; waiting++)
		{
			try { await tunnel.Send(new TunnelRequest("status"), ct); return; }
			catch (IOException afterStart) when (afterStart.Message == "tunnel_service_unavailable") { }
		}
		throw new IOException("tunnel_service_unavailable");
	}
	/// <summary>
	/// Reads sc.exe's query output and treats any "RUNNING" in it as running; a query that cannot
	/// start counts as not running.
	/// </summary>
	private static async Task<bool> TunnelServiceRunning(CancellationToken ct)
	{
		try
		{
			ProcessStartInfo query = new(Path.Combine(Environment.SystemDirectory, "sc.exe"), "query DalsavikWindowsTunnel") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
			using Process? process = Process.Start(query);
			if (process == null) return false;
			string output = await process.StandardOutput.ReadToEndAsync(ct);
			await process.WaitForExitAsync(ct);
			return output.Contains("RUNNING", StringComparison.Ordinal);
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
	}
	// The latest verified route saved for this account and device.
	private OfflineRoute? LastSuccess()
		=> vault.ReadRoutes().Where(r => r.Source == "verified" && r.Identity == OfflineRoute.Bind(Api.Token, Device.DeviceId)).OrderByDescending(r => r.SavedAt).FirstOrDefault();
	/// <summary>
	/// Public entry that also notifies.
	/// </summary>
	public void ApplyQuota(Quota quota) { SetQuota(quota); Notify(); }
	/// <summary>
	/// A free plan goes through PlanIsFree each time a quota says so.
	/// </summary>
	private void SetQuota(Quota? quota) { Quota = quota; if (quota?.Plan == "free") PlanIsFree(); }
	// Locked out is locked out, immediately: a cached route must never
	// become the way around a withdrawn plan.
	private void PlanIsFree()
	{
		// Paid routes for this account and device are removed from the vault.
		vault.ForgetPaidRoutes(Api.Token, Device.DeviceId);
		// The chosen transport is reset and saved only while nothing is connected or connecting.
		if (Transport != null && State == ConnectionState.Disconnected && attempt == null) { Transport = null; SavePreferences(); }
	}
	/// <summary>
	/// Reads the quota and applies it only if the account did not change while it ran. Catch order
	/// matters: any failure after the account changed is dropped before the 401 handler, so a stale
	/// 401 cannot sign out the new account. A current 401 disconnects and signs out locally.
	/// </summary>
	private async Task PollQuota()
	{
		string? accountToken = Api.Token;
		try
		{
			Quota quota = Quota.Parse(await Api.DesktopQuota(Device, lifetime.Token));
			if (Api.Token != accountToken) return;
			SetQuota(quota);
			// A connection that needed premium is ended once the plan is no longer premium.
			if (State == ConnectionState.Connected && activeRequiresPremium && quota.Plan != "premium") await Disconnect();
			Notify();
		}
		catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
		catch (Exception) when (Api.Token != accountToken) { }
		catch (ApiFailure ex) when (ex.Status == System.Net.HttpStatusCode.Unauthorized) { await Disconnect(); if (Api.Token != accountToken) return; Api.Token = null; User = null; Quota = null; vault.Write(new SavedSession(Device, null)); Fail(ex); }
		// While connected, an unreachable backend keeps the session as it is.
		catch (Exception ex) when (State == ConnectionState.Connected && OfflineRoute.BackendUnavailable(ex)) { }
		catch (Exception ex)
		{ Fail(ex); }
	}
	public bool ErrorRetryable { get; set; }
	/// <summary>
	/// An error whose text equals the last reported one leaves Error and ErrorRetryable untouched,
	/// even if Error was cleared since; Notify fires either way.
	/// </summary>
	public void Fail(Exception ex, bool retryable = false)
	{
		string text = LocalText.Error(ex);
		if (reportedError != text) { Error = text; reportedError = text; ErrorRetryable = retryable; }
		Notify();
	}
	public bool EntitlementResolved { get; private set; }
	// One decision for every entry point.
	public bool MayOfferPaywall(bool quiet)
		=> Upsell.Read().CanShow(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), OpenedAt.ToUnixTimeSeconds(), !Premium,
			quiet && EntitlementResolved && State == ConnectionState.Disconnected && attempt == null && Error == null && LogPrompt == null
			&& !PromoPopupPending && !CheckoutWaiting && !PurchaseArrived);
	public const string CheckoutEndedKey = "checkout.session_ended";
	public const string CheckoutFailedKey = "plans.purchase.failed";
	// After checkout the point is the server-verified state, and returning
	// from Stripe says nothing about it.
	public static TimeSpan CheckoutPollInterval { get; set; } = TimeSpan.FromSeconds(5);
	/// <summary>
	/// The watch ends after 30 minutes by default.
	/// </summary>
	public static TimeSpan CheckoutPatience { get; set; } = TimeSpan.FromMinutes(30);
	/// <summary>
	/// Source of the running checkout watcher; watchers compare it by reference to know whether
	/// they are still the current one.
	/// </summary>
	private CancellationTokenSource? checkout;
	/// <summary>
	/// Ticket returned by StartCheckout and consumed once by WatchCheckout.
	/// </summary>
	private CheckoutTicket? createdCheckout;
	/// <summary>
	/// Completed by CheckoutReturned to wake the watcher before the poll interval ends.
	/// </summary>
	private TaskCompletionSource? checkoutNudge;
	public bool CheckoutWaiting { get; private set; }
	public string? CheckoutSessionId { get; private set; }
	public string? CheckoutStatus { get; private set; }
	public string? CheckoutNotice { get; private set; }
	/// <summary>
	/// Raised on each change of the checkout state the UI shows, including ClearCheckoutNotice.
	/// </summary>
	public int CheckoutRevision { get; private set; }
	// The card blocks itself on this so one purchase is paid once.
	public bool PurchaseArrived { get; set; }
	/// <summary>
	/// Rejects unknown periods, drops an unwatched ticket and any old notice, then creates a
	/// session for the current account. A 401 signs the device out locally if that account is still
	/// current, and is rethrown. A reply without a valid ticket becomes a 502 ApiFailure. The
	/// returned page is opened by the caller, who then calls WatchCheckout.
	/// </summary>
	public async Task<Uri> StartCheckout(string period)
	{
		if (!PremiumPlans.Periods.Contains(period)) throw new ArgumentException("unknown_period", nameof(period));
		createdCheckout = null;
		if (CheckoutNotice != null) { CheckoutNotice = null; CheckoutRevision++; Notify(); }
		string token = Api.Token ?? throw new ApiFailure(System.Net.HttpStatusCode.Unauthorized, "unauthorized", "billing/checkout/sessions");
		JsonNode answer;
		try { answer = await Api.PostAuthenticated("billing/checkout/sessions", new { period_kind = period, simulator_platform = "windows", app_version = AppVersion, locale = LocalText.Effective }, token, lifetime.Token); }
		catch (ApiFailure failure) when (failure.Status == System.Net.HttpStatusCode.Unauthorized)
		{
			if (Api.Token == token) await Disconnect();
			if (Api.Token == token) { Api.Token = null; User = null; Quota = null; vault.Write(new SavedSession(Device, null)); Fail(failure); }
			throw;
		}
		var ticket = WebCheckout.Created(answer) ?? throw new ApiFailure(System.Net.HttpStatusCode.BadGateway, "invalid_response", "billing/checkout/sessions");
		if (Api.Token != token) throw new OperationCanceledException(); // a late click cannot re-arm a watcher on the old account
		createdCheckout = ticket;
		return ticket.Page;
	}
	/// <summary>
	/// Consumes the ticket from StartCheckout, so a second call does nothing, and replaces any
	/// earlier watcher. The account is captured now, and the waiting state is published before the
	/// poll loop starts.
	/// </summary>
	public void WatchCheckout()
	{
		if (createdCheckout is not { } ticket) return;
		createdCheckout = null;
		checkout?.Cancel();
		CancellationTokenSource watch = checkout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		string? account = Api.Token;
		checkoutNudge = new(TaskCreationOptions.RunContinuationsAsynchronously);
		CheckoutWaiting = true; PurchaseArrived = false; CheckoutSessionId = ticket.Session.Id; CheckoutStatus = ticket.Session.Status; CheckoutNotice = null; CheckoutRevision++; Notify();
		_ = CheckoutCoreAsync();
		async Task CheckoutCoreAsync()
		{
			string? failure = null;
			bool arrived = false;
			try
			{
				// Measured from the start of this watch, not from the session's creation.
				DateTimeOffset patience = DateTimeOffset.UtcNow + CheckoutPatience;
				while (true)
				{
					if (DateTimeOffset.UtcNow >= patience) { failure = CheckoutEndedKey; break; }
					TaskCompletionSource nudge = checkoutNudge!;
					// Wakes on the poll interval or on a nudge; WhenAny does not throw when the
					// delay is cancelled, hence the explicit check after it.
					await Task.WhenAny(Task.Delay(CheckoutPollInterval, watch.Token), nudge.Task);
					watch.Token.ThrowIfCancellationRequested();
					// A press that arrived while a poll was in flight arms a fresh nudge.
					if (nudge.Task.IsCompleted && ReferenceEquals(checkout, watch)) checkoutNudge = new(TaskCreationOptions.RunContinuationsAsynchronously);
					// A sign-out or account switch ends the watch silently, with no notice.
					if (account == null || Api.Token != account) break;
					CheckoutSession? state;
					// A 404 means the session is gone; other API and network errors only skip this
					// poll.
					try { state = WebCheckout.Session((await Api.CheckoutStatus(ticket.Token, watch.Token))["session"]); }
					catch (ApiFailure gone) when (gone.Status == System.Net.HttpStatusCode.NotFound) { failure = CheckoutEndedKey; break; }
					catch (ApiFailure) { continue; }
					catch (HttpRequestException) { continue; }
					// A reply for another session is ignored.
					if (state == null || state.Id != ticket.Session.Id) continue;
					if (ReferenceEquals(checkout, watch) && state.Status != CheckoutStatus) { CheckoutStatus = state.Status; CheckoutRevision++; Notify(); }
					// Paid, failed and expired end the watch; any other status keeps polling until
					// the deadline.
					if (state.Paid) { arrived = true; break; }
					if (state.Failed) { failure = CheckoutFailedKey; break; }
					if (state.Expired) { failure = CheckoutEndedKey; break; }
				}
				// The entitlement is reloaded before the waiting state is cleared, so
				// PurchaseArrived becomes visible along with the new plan.
				if (arrived && account != null) await RefreshEntitlement(account, watch.Token);
			}
			catch (OperationCanceledException) { } // a new checkout or a logout took over
			catch (ObjectDisposedException) { }
			// A watcher that was replaced or cancelled leaves the shared state alone.
			if (ReferenceEquals(checkout, watch))
			{
				checkout = null;
				checkoutNudge = null;
				CheckoutWaiting = false; CheckoutSessionId = null; CheckoutStatus = null;
				CheckoutNotice = failure;
				PurchaseArrived = arrived;
				CheckoutRevision++;
				Notify();
				// A full Refresh follows a purchase; its network and cancellation errors are
				// ignored.
				if (arrived) try { await Refresh(); } catch (Exception ex) when (ex is ApiFailure or HttpRequestException or OperationCanceledException or ObjectDisposedException) { }
			}
			// Ended, its source leaves the lifetime token; checkout no longer points at it.
			watch.Dispose();
		}
	}
	/// <summary>
	/// The watcher is detached before it is cancelled, so its closing block sees it is no longer
	/// current and publishes nothing; the UI state is cleared here, and only if a watch was
	/// showing.
	/// </summary>
	public void CancelCheckout()
	{
		var watch = checkout;
		checkout = null;
		checkoutNudge = null;
		createdCheckout = null;
		watch?.Cancel();
		if (!CheckoutWaiting) return;
		CheckoutWaiting = false; CheckoutSessionId = null; CheckoutStatus = null; CheckoutRevision++; Notify();
	}
	/// <summary>
	/// Raises no Changed event; only the revision moves.
	/// </summary>
	public void ClearCheckoutNotice()
	{
		if (CheckoutNotice == null) return;
		CheckoutNotice = null;
		CheckoutRevision++;
	}
	// The app was brought back up by checkout's own link: the wait this
	// watcher is sleeping through ends early and the session is asked once.
	// Only for the session this watcher owns.
	public bool CheckoutReturned(string? sessionId)
	{
		// TrySetResult makes a repeated return for the same session harmless.
		if (!CheckoutWaiting || sessionId == null || sessionId != CheckoutSessionId || checkoutNudge is not { } nudge) return false;
		nudge.TrySetResult();
		return true;
	}
	// After a paid checkout, /auth/me and the quota say what the plan now is.
	private async Task RefreshEntitlement(string token, CancellationToken ct)
	{
		try
		{
			// The user record is refreshed on every platform, the quota only on Windows; API and
			// network failures are dropped, while cancellation reaches the watcher.
			JsonNode me = await Api.GetAuthenticated("auth/me", token, ct);
			if (Api.Token != token) return;
			User = me["user"]?.DeepClone();
			if (!OperatingSystem.IsWindows()) return;
			Quota entitlement = Quota.Parse(await Api.DesktopQuota(Device, ct));
			if (Api.Token == token) SetQuota(entitlement);
		}
		catch (ApiFailure) { }
		catch (HttpRequestException) { }
	}
	/// <summary>
	/// Read when MonitorInbox creates its timer, so later changes do not affect a running loop.
	/// </summary>
	public static TimeSpan InboxPollInterval { get; set; } = TimeSpan.FromMinutes(5);
	public int UnreadCount => inbox.UnreadCount;
	// First arrivals only.
	public event Action<JsonObject>? InboxArrived;
	/// <summary>
	/// Tracks which items were seen and how many are unread, and yields first arrivals.
	/// </summary>
	private readonly NotificationInbox inbox = new();
	/// <summary>
	/// Read marks for the guest inbox, kept on disk.
	/// </summary>
	private readonly GuestInboxReads guestReads = new(OperatingSystem.IsWindows() ? Path.Combine(LocalDir, "guest-inbox-read.json") : null);
	private readonly SupportWatch support = new(OperatingSystem.IsWindows() ? Path.Combine(LocalDir, "support-seen.json") : null);
	public RouteRevocations Revocations { get; } = new(OperatingSystem.IsWindows() ? Path.Combine(LocalDir, "revoked-ingress.json") : null);
	private DateTimeOffset manifestRefreshedAt = DateTimeOffset.MinValue;
	private string? inboxAccount;
	public static bool GuestInboxEverywhere { get; set; }
	private const string GuestInbox = "guest";
	public JsonArray Inbox { get; private set; } = new();
	/// <summary>
	/// Endpoints are applied even if the account changed meanwhile, since they do not depend on it;
	/// revocations and offline routes are stored only for the account that asked. Listed failures
	/// are swallowed.
	/// </summary>
	public async Task RefreshEndpoints()
	{
		try
		{
			string? account = Api.Token;
			JsonNode manifest = await Api.Get("restricted-routes/manifest?platform=windows&include_offline_configs=1", lifetime.Token);
			Api.Endpoints.Apply(manifest, DateTimeOffset.UtcNow);
			manifestRefreshedAt = DateTimeOffset.UtcNow;
			if (Api.Token != account) return;
			Revocations.Replace(manifest["revoked_ingress_ids"] as JsonArray);
			CacheOfflineConfigs(manifest, account);
		}
		catch (Exception ex) when (ex is ApiFailure or HttpRequestException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
	}
	private void CacheOfflineConfigs(JsonNode manifest, string? account)
	{
		// A manifest without offline_configs leaves the cached routes as they are.
		if (manifest["offline_configs"] is not JsonArray signed) return;
		// A "guest" or missing tier is cached as "free".
		string tier = JsonFields.String(manifest, "effective_tier") is "guest" or null ? "free" : JsonFields.String(manifest, "effective_tier")!;
		// A premium_until that fails to parse or lies in the past gives no paid validity date.
		DateTimeOffset? until = DateTimeOffset.TryParse(JsonFields.String(User, "premium_until"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var paidUntil) && paidUntil > DateTimeOffset.UtcNow ? paidUntil : null;
		string identity = OfflineRoute.Bind(account, Device.DeviceId);
		DateTimeOffset now = DateTimeOffset.UtcNow;
		var revoked = Revocations.Current;
		// A manifest that answered replaces the set it vouches for.
		var fresh = signed.Take(12).Select(e => OfflineRoute.FromManifest(e, tier, identity, now, until, NetworkScope())).OfType<OfflineRoute>()
			.Where(r => !revoked.Contains(JsonFields.String(r.Config, "ingress_id") ?? "")).ToList();
		// The replacement set holds at most the first 12 signed entries, without entries that fail
		// to parse and without revoked ingress ids.
		vault.UpdateRoutes(routes => OfflineRoute.ReplaceManifest(routes, identity, fresh, now));
	}
	private async Task MonitorEndpoints()
	{
		try
		{
			while (!lifetime.IsCancellationRequested)
			{
				// Sleeps until the endpoint book says a refresh is due, then refreshes.
				TimeSpan due = Api.Endpoints.RefreshIn(DateTimeOffset.UtcNow);
				if (due > TimeSpan.Zero) { await Task.Delay(due, lifetime.Token); continue; }
				await RefreshEndpoints();
				// Anything not refreshed stays overdue: back off rather
				// than pace the API on its emergency interval.
				if (Api.Endpoints.RefreshIn(DateTimeOffset.UtcNow) <= TimeSpan.Zero) await Task.Delay(TimeSpan.FromMinutes(15), lifetime.Token);
			}
		}
		catch (OperationCanceledException) { }
		catch (ObjectDisposedException) { }
	}
	/// <summary>
	/// Refreshes the inbox on each InboxPollInterval tick until the lifetime ends.
	/// </summary>
	private async Task MonitorInbox()
	{
		try
		{
			using PeriodicTimer timer = new(InboxPollInterval);
			while (await timer.WaitForNextTickAsync(lifetime.Token)) await RefreshInbox();
		}
		catch (OperationCanceledException) { }
	}
	/// <summary>
	/// Lists notifications for the signed-in account, or the guest inbox by device id and secret,
	/// with local read marks applied on top. A reply arriving after the token changed is dropped.
	/// Changed and arrival events fire only after Inbox is replaced, so handlers see the new list.
	/// </summary>
	public async Task RefreshInbox()
	{
		try
		{
			string? token = Api.Token;
			string account = token ?? GuestInbox;
			if (account != inboxAccount)
			{
				// Reads do not carry over between identities, and "guest" is an identity too.
				inboxAccount = account;
				inbox.Reset(); Inbox = new(); Notify();
			}
			JsonNode listed;
			if (token == null)
			{
				// The guest inbox is fetched only on Windows unless GuestInboxEverywhere is set.
				if (!OperatingSystem.IsWindows() && !GuestInboxEverywhere) return;
				listed = guestReads.Marked(await Api.Post("desktop/inbox", new
				{
					device_id = Device.DeviceId,
					device_secret = Device.DeviceSecret,
					platform = "windows",
					locale = LocalText.Effective
				}, lifetime.Token));
			}
			else listed = await Api.GetAuthenticated("notifications?locale=" + Uri.EscapeDataString(LocalText.Effective), token, lifetime.Token);
			if (Api.Token != token) return;
			var arrivals = inbox.Apply(listed);
			Inbox = NotificationInbox.Items(listed);
			Notify();
			foreach (var item in arrivals) InboxArrived?.Invoke(item);
		}
		catch (Exception ex) when (ex is ApiFailure or HttpRequestException or OperationCanceledException or ObjectDisposedException) { }
	}
	/// <summary>
	/// Only unread items are handled. A guest's read is kept only on disk; a signed-in read is
	/// posted without waiting, and only for ids above zero.
	/// </summary>
	public void MarkNotificationRead(JsonObject item)
	{
		if (!NotificationStyle.Unread(item)) return;
		// Optimistic: the dot goes now and the count follows the server.
		item["read_at"] = DateTimeOffset.UtcNow.ToString("O");
		inbox.MarkedRead();
		Notify();
		if (Api.Token == null)
		{
			guestReads.Mark([JsonFields.Long(item, "id")]);
			return;
		}
		long id = JsonFields.Long(item, "id");
		if (id > 0) _ = Quietly(Api.Post($"notifications/{id}/read", new { }, lifetime.Token));
	}
	/// <summary>
	/// For a signed-in account a failed request throws before any local change; otherwise
	/// everything is marked read and the list reloaded.
	/// </summary>
	public async Task MarkAllNotificationsRead()
	{
		if (Api.Token == null)
		{
			guestReads.Mark(Inbox.OfType<JsonObject>().Select(i => JsonFields.Long(i, "id")));
		}
		else await Api.Post("notifications/read-all", new { }, lifetime.Token);
		inbox.MarkedAllRead();
		await RefreshInbox();
	}
	/// <summary>
	/// Awaits a request and drops API, network, cancellation and disposal errors.
	/// </summary>
	private static async Task Quietly(Task request)
	{
		try { await request; }
		catch (Exception ex) when (ex is ApiFailure or HttpRequestException or OperationCanceledException or ObjectDisposedException) { }
	}
	public static TimeSpan SupportPollInterval { get; set; } = TimeSpan.FromMinutes(5);
	public long? OpenTicketId { get; set; }
	public IReadOnlyCollection<long> UnreadTickets => support.Unread;
	// An open ticket is not announced.
	public void TicketOpened(long id) { if (support.Opened(id)) Notify(); }
	/// <summary>
	/// Needs both a token and a loaded user, else the watch state is reset. At most 5 changed
	/// tickets are fetched per pass, and a reply arriving after the token changed stops the pass.
	/// </summary>
	public async Task RefreshSupport()
	{
		try
		{
			string? token = Api.Token;
			if (token == null || User == null) { support.Reset(); return; }
			string account = SupportWatch.AccountKey(User);
			JsonNode list = await Api.GetAuthenticated("support/tickets", token, lifetime.Token);
			if (Api.Token != token) return;
			JsonArray tickets = list["tickets"] as JsonArray ?? new JsonArray();
			// Only changed conversations cost a request.
			foreach (long id in support.Changed(account, tickets).Take(5))
			{
				JsonNode detail = await Api.GetAuthenticated($"support/tickets/{id}", token, lifetime.Token);
				if (Api.Token != token) return;
				// The change time comes from the ticket detail, else from the list entry, else is
				// empty.
				string changedAt = JsonFields.String(detail["ticket"], "last_message_at")
					?? JsonFields.String(tickets.OfType<JsonObject>().First(t => JsonFields.Long(t, "id") == id), "last_message_at") ?? "";
				// The ticket open on screen is passed along, so a reply to it is not announced.
				string? announced = support.Looked(account, 
					id, changedAt, JsonFields.Array(detail, "messages"), OpenTicketId == id);
				LabLog.Write($"support ticket changed id={id} open={OpenTicketId == id} announce={announced != null}");
				if (announced != null)
				{
					Notify();
					InboxArrived?.Invoke(new JsonObject
					{
						["title"] = LocalText.T("support.reply_title"),
						["body"] = announced.Length == 0 ? LocalText.T("support.reply_attachment") : announced,
						["type"] = "support",
						["support_reply"] = true,
						["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
						["data"] = new JsonObject { ["ticket_id"] = id }
					});
				}
			}
		}
		catch (Exception ex) when (ex is ApiFailure or HttpRequestException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
	}
	private async Task MonitorSupport()
	{
		try
		{
			using PeriodicTimer timer = new(SupportPollInterval);
			while (await timer.WaitForNextTickAsync(lifetime.Token)) await RefreshSupport();
		}
		catch (OperationCanceledException) { }
	}
	public AppUpdate? Update { get; private set; }
	/// <summary>
	/// Fetches the update feed without following redirects, with a 20-second timeout. A non-success
	/// status or a body longer than 16384 characters gives null instead of parsed JSON.
	/// </summary>
	public static Func<CancellationToken, Task<JsonNode?>>? UpdateFeed { get; set; } = async ct =>
	{
		using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
		// The user agent carries the running app's version.
		http.DefaultRequestHeaders.UserAgent.ParseAdd("DalsavikWindows/" + AppVersion);
		using HttpResponseMessage response = await http.GetAsync(AppUpdate.FeedUrl, ct);
		if (!response.IsSuccessStatusCode) return null;
		string body = await response.Content.ReadAsStringAsync(ct);
		return body.Length > 16384 ? null : JsonNode.Parse(body);
	};
	/// <summary>
	/// Notifies only when the offered update differs from the current one; listed network, parse
	/// and cancellation errors are swallowed.
	/// </summary>
	public async Task CheckForUpdate()
	{
		try
		{
			AppUpdate? offered = AppUpdate.Offered(await UpdateFeed!(lifetime.Token), AppVersion);
			if (offered != Update) { Update = offered; Notify(); }
		}
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or ObjectDisposedException or InvalidOperationException) { }
	}
	/// <summary>
	/// Checks once at start, then every 6 hours, on Windows only.
	/// </summary>
	private async Task MonitorUpdates()
	{
		if (!OperatingSystem.IsWindows()) return;
		try
		{
			await CheckForUpdate();
			using PeriodicTimer timer = new(TimeSpan.FromHours(6));
			while (await timer.WaitForNextTickAsync(lifetime.Token)) await CheckForUpdate();
		}
		catch (OperationCanceledException) { }
	}
	// Progress arrives on a worker thread; the caller marshals it.
	public Task<string> DownloadUpdate(AppUpdate update, Action<double> progress, CancellationToken ct = default) => FetchUpdate(update, progress, ct);
	/// <summary>
	/// Downloads an update to a fresh file in the updates folder and returns its path. The link
	/// must pass AppUpdate.Trusted, files left from earlier downloads are deleted first, redirects
	/// are not followed, and a file whose hash does not match is deleted before throwing.
	/// </summary>
	internal static async Task<string> FetchUpdate(AppUpdate update, Action<double> progress, CancellationToken ct)
	{
		if (!AppUpdate.Trusted(update.Download)) throw new InvalidDataException("update_untrusted");
		string directory = Path.Combine(LocalDir, "updates");
		Directory.CreateDirectory(directory);
		// Earlier downloads are swept.
		foreach (string stale in Directory.GetFiles(directory))
			try { File.Delete(stale); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		string file = Path.Combine(directory, update.FileName);
		using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(20) };
		http.DefaultRequestHeaders.UserAgent.ParseAdd("DalsavikWindows/" + AppVersion);
		// Headers only, so the body streams into the file instead of being buffered whole.
		using var response = await http.GetAsync(update.Download, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
		response.EnsureSuccessStatusCode();
		await using var source = await response.Content.ReadAsStreamAsync(ct);
		await using (var target = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
		{
			var buffer = new byte[81_920];
			long done = 0;
			int read;
			while ((read = await source.ReadAsync(buffer, ct)) > 0)
			{
				done += read;
				// The declared size is a hard cap: with Size 1000, reads of 600 and then 600 reach
				// 1200 and throw before the second write.
				if (done > update.Size) throw new InvalidDataException("update_size_mismatch");
				await target.WriteAsync(buffer.AsMemory(0, read), ct);
				// Progress is the fraction of the declared size, 600 of 1000 giving 0.6, and never
				// above 1.
				progress(Math.Min(1, done / (double)update.Size));
			}
		}
		// The file stream has been closed by now, so the hash covers the complete file.
		if (!update.Matches(file)) { File.Delete(file); throw new InvalidDataException("update_hash_mismatch"); }
		return file;
	}
	public System.Text.Json.Nodes.JsonNode? BillingCatalog { get; private set; }
	/// <summary>
	/// The lifetime is cancelled before anything is disposed, so loops and requests stop first.
	/// </summary>
	public void Dispose() { lifetime.Cancel(); attempt?.Cancel(); Api.Dispose(); lifetime.Dispose(); }
}
