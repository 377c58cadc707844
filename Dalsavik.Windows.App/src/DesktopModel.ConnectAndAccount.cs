using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class DesktopModel
{
	/// <summary>
	/// Connects when disconnected and disconnects otherwise; a second press while connecting cancels
	/// the attempt. Routes come from the control plane (or, with the backend unreachable, from the
	/// saved offline routes) and are tried in order until the tunnel service reports a connection.
	/// </summary>
	public async Task Toggle()
	{
		if (attempt != null) { attemptCancelledByUser = true; attempt.Cancel(); return; }
		if (State != ConnectionState.Disconnected) { await Disconnect(); return; }
		await connectionGate.WaitAsync(lifetime.Token);
		using CancellationTokenSource current = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		attempt = current; attemptCancelledByUser = false; wantsConnection = true;
		string attemptId = currentAttemptId = Guid.NewGuid().ToString();
		Stopwatch clock = Stopwatch.StartNew();
		JsonObject? tried = null;
		Error = null; reportedError = null; LogPrompt = null;
		State = ConnectionState.Connecting; ConnectStartedAt = DateTimeOffset.UtcNow; Stage = ConnectStage.Preparing; StageIndex = 0; StageTotal = 0; Notify();
		try
		{
			// Without a pick, the first region the plan allows is used; the choice stays automatic.
			Region? region = Selected ?? Regions.FirstOrDefault(r => r.CanSelect(Premium));
			await EnsureTunnelService(current.Token);
			Stage = ConnectStage.ResolvingRoutes; Notify();
			var (candidates, policy) = await Routes(region, current.Token);
			TimeSpan budget = AttemptBudget.Of(policy);
			current.CancelAfter(AttemptBudget.SafetyLimit(budget, policy));
			StageTotal = candidates.Count; Stage = ConnectStage.TryingRoute;
			using CandidatePreflight? batch = policy.PreflightEnabled
				? new(candidates.Select(c => CandidatePreflightPolicy.TargetKey(c.Config)).OfType<string>(), TimeSpan.FromSeconds(policy.PreflightTimeoutSeconds)) : null;
			Exception? failure = null;
			int localFailures = 0;
			HashSet<string> postponed = [];
			for (int i = 0; i < candidates.Count; i++)
			{
				if (AttemptBudget.Spent(clock.Elapsed, budget, i)) { failure = new TimeoutException(AttemptBudget.TimeoutCode); break; }
				var (config, offline) = candidates[i];
				tried = config;
				offlineValidUntil = offline?.ValidUntil;
				StageIndex = Math.Min(i + 1, StageTotal); Notify();
				Stopwatch step = Stopwatch.StartNew();
				CandidateReachability reach = await Reachability(config, policy, batch, false, current.Token);
				string? preflight = reach == CandidateReachability.NotApplicable ? null : reach.ToString().ToLowerInvariant();
				long preflightMs = step.ElapsedMilliseconds;
				// An unreachable target is tried once more after every other one.
				if (CandidatePreflightPolicy.ShouldPostpone(reach, !postponed.Add(CandidatePreflightPolicy.TargetKey(config) ?? "")))
				{
					LogAttempt(attemptId, "preflight", config, "postpone", "preflight_unreachable", preflightMs, meta: AttemptMeta(config, preflight, preflightMs));
					candidates.Add(candidates[i]);
					continue;
				}
				bool final = i == candidates.Count - 1 || AttemptBudget.IsFinal(clock.Elapsed, budget, policy, false);
				TunnelStatus? status = null;
				try
				{
					status = await tunnel.Send(ConnectRequest(config, offlineValidUntil, policy, final), current.Token);
					if (status.State != ConnectionState.Connected) throw new TunnelConnectFailure(status);
				}
				catch (Exception ex) when (!current.IsCancellationRequested)
				{
					failure = ex;
					LogFailure(attemptId, "connect", config, "fail", ex, step.ElapsedMilliseconds, AttemptMeta(config, preflight, preflightMs, status));
					// A tunnel client that cannot reach a service on this system ends the attempt;
					// it says nothing about the route.
					if (ex is PlatformNotSupportedException || LocalFailure.StopsAttempt(ex, localFailures)) break;
					if (LocalFailure.Is(ex)) localFailures++;
					else failedRoutes.Failed(RouteKey(config), DateTimeOffset.UtcNow);
					continue;
				}
				Connected(config, region, offline, attemptId, clock.ElapsedMilliseconds, AttemptMeta(config, preflight, preflightMs, status));
				return;
			}
			throw failure ?? NoRoutes();
		}
		catch (Exception ex) when (!lifetime.IsCancellationRequested)
		{
			bool byUser = attemptCancelledByUser;
			// A cancel the user did not ask for is the safety limit running out.
			Exception shown = ex is OperationCanceledException && !byUser ? new TimeoutException(AttemptBudget.TimeoutCode, ex) : ex;
			if (ex is OperationCanceledException) LogAttempt(attemptId, "connect", tried, AttemptBudget.CancelledOutcome(byUser), byUser ? "cancelled" : AttemptBudget.TimeoutCode, clock.ElapsedMilliseconds);
			else if (tried == null) LogFailure(attemptId, "routes", null, "fail", ex, clock.ElapsedMilliseconds);
			if (tried != null && !byUser) _ = ReportConnectEvent("fail", tried, clock.ElapsedMilliseconds, LocalFailure.Code(shown), attemptId);
			await StopAfterFailure();
			// A failed automatic reconnect keeps the wish to be connected for the next one.
			if (byUser || recoveryAttempts == 0) wantsConnection = false;
			if (!byUser)
			{
				Fail(shown, retryable: true);
				if (ConnectionLog.AttemptCount() > 0 && LogOffer.Due(DateTimeOffset.UtcNow)) LogPrompt = Error;
			}
			_ = FlushDiagnostics();
		}
		finally
		{
			attempt = null; attemptCancelledByUser = false; ConnectStartedAt = null; StageIndex = 0; StageTotal = 0;
			connectionGate.Release();
			Notify();
		}
	}

	/// <summary>The connect request for one candidate. Split tunnelling needs Premium, so a free user's switches stay out of it.</summary>
	internal TunnelRequest ConnectRequest(JsonObject config, DateTimeOffset? offlineValidUntil, ConnectionPolicy policy, bool final)
		=> new("connect", config, LocalNetworksDirect && Premium, false, offlineValidUntil, ChinaServicesDirect && Premium,
			policy, KillSwitch, final, planner?.PolicyCountry, policy.FastFailoverEnabled);

	/// <summary>
	/// The candidates for one connect, with the connection policy to run them under. The quota must
	/// allow a connection first; an unreachable backend turns to the saved offline routes.
	/// </summary>
	private async Task<(List<(JsonObject Config, OfflineRoute? Offline)> Candidates, ConnectionPolicy Policy)> Routes(Region? region, CancellationToken ct)
	{
		DateTimeOffset now = DateTimeOffset.UtcNow;
		OfflineRoute? last = LastSuccess();
		string profile = RoutePlanner.PreferredProfile(last?.Profile, last?.Network == NetworkScope(), last is null ? null : RoutePlanner.PathKind(last.Config));
		planner = new RoutePlanner(Api, Policies, RegionNotice, region?.Tier ?? (Premium ? "premium" : "free"))
		{
			PrepareAlternates = true, Exclude = failedRoutes.Recent(now), SavedServerCountry = last?.ServerCountry ?? Policies.LastClientCountry
		};
		try
		{
			if (OperatingSystem.IsWindows())
			{
				Quota quota = Quota.Parse(await Api.DesktopQuota(Device, ct));
				SetQuota(quota);
				quota.RequireConnection();
			}
			IReadOnlyList<JsonObject> planned = await planner.Plan(region, NodeSelection.ForRegion(region, Nodes), Transport, profile,
				c => Api.DesktopConfig(Device, region?.Country!, c), null, ct);
			quotaFailure = null; routeSource = "recommend"; offlineRouteUsed = false;
			return (planned.Select(c => (c, (OfflineRoute?)null)).ToList(), Policies.Current(planner.ClientCountry, TimeZoneId()));
		}
		catch (Exception ex) when (OfflineRoute.BackendUnavailable(ex))
		{
			IReadOnlyList<OfflineRoute> saved = OfflineRoute.Choose(vault.ReadRoutes(), Api.Token, Device.DeviceId, region, Transport, now, Revocations.Current);
			if (saved.Count == 0) throw;
			quotaFailure = ex; routeSource = "offline"; offlineRouteUsed = true;
			return (saved.Select(r => ((JsonObject)r.Config.DeepClone(), (OfflineRoute?)r)).ToList(), Policies.Current(null, TimeZoneId()));
		}
	}

	private void Connected(JsonObject config, Region? region, OfflineRoute? offline, string attemptId, long ms, Dictionary<string, string> meta)
	{
		DateTimeOffset now = DateTimeOffset.UtcNow;
		connectedConfig = config; connectedRuntime = ClientDiagnostic.RuntimeKind(config);
		State = ConnectionState.Connected; ConnectedAt = now; ActiveTransport = JsonFields.String(config, "transport");
		// The country given is the exit node's; a region that could not be had is reported.
		string? given = Nodes.OfType<JsonObject>().FirstOrDefault(n => JsonFields.Long(n, "id") == JsonFields.Long(config, "node_id")) is { } node
			? JsonFields.String(node, "country") : offline?.Region ?? region?.Country;
		ActiveRegion = given;
		RegionNotice.Report(Selected?.Country, given);
		// The route id names the tier: ingress:node:tier:transport.
		activeRequiresPremium = (JsonFields.String(config, "route_id")?.Split(':') is [_, _, var tier, _] ? tier : region?.Tier ?? "free") != "free";
		sessionId = JsonFields.Long(config, "session_id") is > 0 and var id ? id : null;
		failedRoutes.Succeeded(RouteKey(config));
		if (offline == null)
			vault.UpdateRoutes(routes => OfflineRoute.Remember(routes, new OfflineRoute(OfflineRoute.Bind(Api.Token, Device.DeviceId), region?.Country, region?.Tier,
				ActiveTransport ?? "", now, PremiumPlans.Until(JsonFields.String(User, "premium_until")) ?? now, NetworkScope(),
				JsonFields.String(config, "desktop_profile"), (JsonObject)config.DeepClone(), !activeRequiresPremium, planner?.ClientCountry), now));
		LogAttempt(attemptId, "connect", config, "success", null, ms, meta: meta);
		_ = ReportConnectEvent("success", config, ms, null, attemptId);
		_ = MonitorPathQuality(config, attemptId);
		_ = FlushDiagnostics();
		if (offline != null) _ = RefreshAfterOffline();
		Notify();
	}

	// ---- Account
	private string? pendingPreauth;
	private string? pendingEmail;
	private bool privacyConsented;
	/// <summary>The address last used to sign in or sign up, offered again in the sign-in form.</summary>
	public string? SignInEmail { get; private set; }
	public sealed record Authentication(bool Session, JsonNode? Json, string? PreauthId);

	public async Task Login(string email, string password)
	{
		await Accept(await Api.Post("auth/login", new { email, password }, lifetime.Token) ?? new JsonObject());
		SignInEmail = email;
	}

	/// <summary>True when the address must be confirmed with a code; a reply with a token signs in at once.</summary>
	public async Task<bool> BeginEmailSignup(string email, string password)
	{
		JsonNode reply = await Api.Post("auth/register", new { email, password, privacy_accepted = privacyConsented }, lifetime.Token) ?? new JsonObject();
		SignInEmail = email;
		if (JsonFields.String(reply, "preauth_id") is not { Length: > 0 } preauth) { await Accept(reply); return false; }
		pendingPreauth = preauth; pendingEmail = email;
		return true;
	}

	/// <summary>A verification that answers without a token is followed by a sign-in with the sign-up password.</summary>
	public async Task VerifyEmailSignup(string email, string password, string code)
	{
		if (pendingPreauth == null || pendingEmail != email) throw new ApiFailure(HttpStatusCode.UnprocessableEntity, "preauth_invalid", "auth/verify");
		JsonNode reply = await Api.Post("auth/verify", new { preauth_id = pendingPreauth, code }, lifetime.Token) ?? new JsonObject();
		pendingPreauth = null;
		if (JsonFields.String(reply, "token") == null) await Login(email, password);
		else { await Accept(reply); SignInEmail = email; }
	}

	/// <summary>
	/// Sends the code again. Without a pending sign-up for the address (after a restart, say) the
	/// sign-up is asked for again; an address that has meanwhile become an account is then signed
	/// in, unless a fresh account is required.
	/// </summary>
	public async Task ResendSignupVerificationCode(string? email, string password, bool requireFreshAccount)
	{
		if (pendingPreauth != null && pendingEmail == email) { await Api.Post("auth/verify/resend", new AuthVerifyBody(pendingPreauth), lifetime.Token); return; }
		try { await BeginEmailSignup(email ?? "", password); }
		catch (ApiFailure taken) when (taken.Code == "email_taken" && !requireFreshAccount) { await Login(email ?? "", password); }
	}

	public Task BeginPasswordReset(string? email) => Api.Post("auth/password/forgot", new { email = email?.Trim() }, lifetime.Token);

	public Task CompletePasswordReset(string email, string code, string password) => Api.Post("auth/password/reset", new { email, code, password }, lifetime.Token);

	/// <summary>
	/// A new password can take a moment to apply, so the sign-in is tried up to five times, a second
	/// apart, while it is refused. With autostart the session is taken up; otherwise only checked.
	/// </summary>
	public async Task PollPasswordReset(string email, string password, bool autostart)
	{
		for (int tries = 1; ; tries++)
		{
			try
			{
				JsonNode reply = await Api.Post("auth/login", new { email, password }, lifetime.Token) ?? new JsonObject();
				if (autostart) { await Accept(reply); SignInEmail = email; }
				return;
			}
			catch (ApiFailure refused) when (refused.Status == HttpStatusCode.Unauthorized && tries < 5) { await Task.Delay(TimeSpan.FromSeconds(1), lifetime.Token); }
		}
	}

	/// <summary>The privacy policy was accepted in the sign-up form; the sign-up request says so.</summary>
	public void RecordPrivacyConsent() => privacyConsented = true;

	/// <summary>
	/// After a guest signs in, the account's offline routes and invite state replace the guest's.
	/// It runs on the model's lifetime, past the sign-in dialog that starts it.
	/// </summary>
	public async Task SyncUserData(CancellationToken ct = default)
	{
		await RefreshEndpoints();
		await RefreshInvite(force: true);
	}

	/// <summary>The sign-in dialog's steps: login, register (then the code) and reset.</summary>
	public async Task<Authentication> AuthenticateAsync(string mode, string email, string password, string repeated, string code, bool agree, string? preauth, CancellationToken ct)
	{
		email = email.Trim();
		if (preauth != null)
			return new(true, await Api.Post("auth/verify", new { preauth_id = preauth, code = code.Trim() }, ct), null);
		switch (mode)
		{
			case "register":
				if (!agree) throw new AuthenticationFailure("login.error.privacy_required");
				if (password != repeated) throw new AuthenticationFailure("login.error.passwords_mismatch");
				RecordPrivacyConsent();
				JsonNode? reply = await Api.Post("auth/register", new { email, password, privacy_accepted = true }, ct);
				SignInEmail = email;
				return JsonFields.String(reply!, "preauth_id") is { Length: > 0 } id ? new(false, null, id) : new(true, reply, null);
			case "reset":
				if (code.Trim().Length == 0) { await Api.Post("auth/password/forgot", new { email }, ct); return new(false, null, null); }
				if (password != repeated) throw new AuthenticationFailure("login.error.passwords_mismatch");
				await Api.Post("auth/password/reset", new { email, code = code.Trim(), password }, ct);
				break;
		}
		JsonNode? session = await Api.Post("auth/login", new { email, password }, ct);
		SignInEmail = email;
		return new(true, session, null);
	}

	/// <summary>Signs out on this device: the tunnel and any checkout end, and the app goes on as a guest.</summary>
	public async Task Logout()
	{
		await Disconnect();
		CancelCheckout();
		Api.Token = null; User = null; Quota = null;
		vault.Write(new SavedSession(Device, null));
		await RefreshAfterOffline();
		Notify();
	}

	// ---- Checkout
	/// <summary>Leaving the paywall drops the watch; a purchase finished later arrives with the next refresh or restore.</summary>
	public void AbandonCheckout() => CancelCheckout();

	/// <summary>A checkout is being created or watched, so no other can start.</summary>
	public bool CheckoutBusy => CheckoutWaiting || createdCheckout != null;

	// ---- Support and notices
	/// <summary>The model is alive and its window shown, so a dialog may open.</summary>
	public bool CanPresentUi => !lifetime.IsCancellationRequested && WindowVisible?.Invoke() != false;

	/// <summary>A notice about something the user just did, shown like a live message.</summary>
	public void Activity(string text, string kind = "info", string? section = null, long? focus = null)
		=> InboxArrived?.Invoke(new JsonObject
		{
			["title"] = text, ["type"] = kind, ["section"] = section, ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
			["data"] = new JsonObject { ["ticket_id"] = focus }
		});
}
