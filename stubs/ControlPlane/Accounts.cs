// Stand-in for the Dalsavik backend control plane (not the real service): accounts, e-mail codes,
// Google/Apple sign-in stand-ins, invites, promo codes, save offers and checkout sessions.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalsavik.ControlPlaneStub;

public sealed partial class Stub
{
    sealed class Pending { public string Email = "", Hash = "", Code = Digits(); public DateTimeOffset Expires = DateTimeOffset.UtcNow.AddMinutes(15); public int Tries; }
    sealed class Grant { public string Client = "", Redirect = "", Challenge = "", Email = "", Nonce = ""; public DateTimeOffset Expires; }
    sealed class Checkout { public string Id = "", Period = ""; public long Owner; public string Status = "created"; public DateTimeOffset Created = DateTimeOffset.UtcNow; }

    static readonly Dictionary<string, (string Usd, int Days)> Plans = new() { ["1m"] = ("4.99", 30), ["3m"] = ("12.99", 90), ["1y"] = ("39.99", 365) };
    static readonly string[] GoogleClients = Env("DALSAVIK_STUB_GOOGLE_CLIENT_IDS", "dalsavik-stub-google").Split(','), AppleClients = Env("DALSAVIK_STUB_APPLE_CLIENT_IDS", "dalsavik-stub-apple").Split(',');
    readonly string promoCode = Env("DALSAVIK_STUB_PROMO", "welcome7");
    readonly int promoDays = int.TryParse(Environment.GetEnvironmentVariable("DALSAVIK_STUB_PROMO_DAYS"), out var d) ? d : 7;
    readonly Dictionary<string, Pending> preauths = [];
    readonly Dictionary<string, Pending> resets = [];
    readonly Dictionary<string, Grant> grants = [];
    readonly Dictionary<string, Checkout> checkouts = [];
    readonly HashSet<string> invitedDevices = [];

    Account? ByEmail(string email) => accounts.Values.FirstOrDefault(a => a.Email == email);
    static string Email(JsonObject b) => (Str(b, "email") ?? "").Trim().ToLowerInvariant();
    static bool ValidEmail(string email) => Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    // A code is good for 15 minutes and 5 wrong tries.
    static IResult? Wrong(Pending p, JsonObject b)
    {
        if (p.Expires < DateTimeOffset.UtcNow || p.Tries >= 5) return Fail(422, "code_expired");
        if (Same((Str(b, "code") ?? "").Trim(), p.Code)) return null;
        p.Tries++;
        return Fail(422, "invalid_code");
    }

    static string Pkce(string verifier) => Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    void Extend(Account a, int days, string why)
    {
        var from = a.PremiumUntil > DateTimeOffset.UtcNow ? a.PremiumUntil.Value : DateTimeOffset.UtcNow;
        a.PremiumUntil = from.AddDays(days);
        a.Notes.Add(new() { Id = NextId(), Type = "premium", Title = "Premium is active", Body = $"{why}: +{days} days, until {a.PremiumUntil:yyyy-MM-dd}." });
    }

    public void MapAccounts()
    {
        On("POST", "auth/register", 0, (c, b, _) =>
        {
            var email = Email(b);
            var password = Str(b, "password") ?? "";
            if (!ValidEmail(email)) return Fail(422, "invalid_email");
            if (password.Length < 8) return Fail(422, "weak_password");
            if (ByEmail(email) is not null) return Fail(409, "email_taken");
            var id = "pa_" + Random64(18);
            preauths[id] = new Pending { Email = email, Hash = Hash(password) };
            Mail(email, "signup", preauths[id].Code);
            return Ok(new { ok = true, preauth_id = id, verification_required = true });
        });
        On("POST", "auth/verify", 0, (c, b, _) =>
        {
            if (Str(b, "preauth_id") is not { } id || !preauths.TryGetValue(id, out var pending)) return Fail(422, "preauth_invalid");
            if (Wrong(pending, b) is { } wrong) return wrong;
            preauths.Remove(id);
            if (ByEmail(pending.Email) is not null) return Fail(409, "email_taken");
            return Ok(new { ok = true, token = Issue(NewAccount(pending.Email, pending.Hash)) });
        });
        On("POST", "auth/verify/resend", 0, (c, b, _) =>
        {
            if (Str(b, "preauth_id") is not { } id || !preauths.TryGetValue(id, out var pending)) return Fail(422, "preauth_invalid");
            preauths[id] = pending = new Pending { Email = pending.Email, Hash = pending.Hash };
            Mail(pending.Email, "signup", pending.Code);
            return Ok(new { ok = true });
        });
        On("POST", "auth/login", 0, (c, b, _) =>
            ByEmail(Email(b)) is { } a && Verify(Str(b, "password") ?? "", a.Hash) ? Ok(new { ok = true, token = Issue(a) }) : Fail(401, "invalid_credentials"));
        On("POST", "auth/password/forgot", 0, (c, b, _) =>
        {
            var email = Email(b);
            if (ByEmail(email) is not null) Mail(email, "reset", (resets[email] = new Pending { Email = email }).Code);
            return Ok(new { ok = true });
        });
        On("POST", "auth/password/reset", 0, (c, b, _) =>
        {
            var email = Email(b);
            var password = Str(b, "password") ?? "";
            if (!resets.TryGetValue(email, out var reset) || ByEmail(email) is not { } a) return Fail(422, "invalid_code");
            if (Wrong(reset, b) is { } wrong) return wrong;
            if (password.Length < 8) return Fail(422, "weak_password");
            resets.Remove(email);
            a.Hash = Hash(password);
            return Ok(new { ok = true });
        });
        On("GET", "auth/me", 2, (c, b, a) => Ok(new { ok = true, user = new { id = a!.Id, email = a.Email, plan = a.Premium ? "premium" : "free", premium_until = Iso(a.PremiumUntil) } }));
        On("DELETE", "auth/account", 2, (c, b, a) =>
        {
            if (b["confirm"]?.GetValueKind() != System.Text.Json.JsonValueKind.True) return Fail(422, "confirmation_required");
            accounts.Remove(a!.Id);
            foreach (var t in tokens.Where(t => t.Value == a.Id).Select(t => t.Key).ToList()) tokens.Remove(t);
            foreach (var t in tickets.Where(t => t.Value.Owner == a.Id).Select(t => t.Key).ToList()) tickets.Remove(t);
            return Ok(new { ok = true });
        });

        // Google stand-in: authorize redirects straight back with a code; the token endpoint checks
        // PKCE and returns an id_token signed with this process's own key (HS256), which auth/google checks.
        On("GET", "google/authorize", 0, (c, b, _) => Authorize(c, GoogleClients, Env("DALSAVIK_STUB_GOOGLE_EMAIL", "google.user@example.test")));
        On("POST", "google/token", 0, (c, b, _) =>
        {
            if (Str(b, "grant_type") != "authorization_code") return Fail(400, "unsupported_grant_type");
            if (Redeem(b, Str(b, "client_id")) is not { } grant) return Fail(400, "invalid_grant");
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new JsonObject
            {
                ["iss"] = "https://accounts.google.com", ["aud"] = grant.Client,
                ["sub"] = "1" + Convert.ToHexString(Mac("google:" + grant.Email))[..20], ["email"] = grant.Email, ["email_verified"] = true,
                ["nonce"] = grant.Nonce, ["iat"] = now, ["exp"] = now + 3600
            };
            var unsigned = Part("{\"alg\":\"HS256\",\"typ\":\"JWT\",\"kid\":\"dalsavik-stub\"}") + "." + Part(claims.ToJsonString());
            // Real Google id tokens are signed with RS256 under keys that Google publishes, and
            // the real token response also carries access_token, token_type and expires_in. Here
            // only id_token comes back, and it verifies only against this process's key. So a real
            // Google token fails auth/google, and this one fails any verifier that uses Google's
            // keys.
            return Ok(new { ok = true, id_token = unsigned + "." + Base64Url.EncodeToString(Mac(unsigned)) });
        });
        On("POST", "auth/google", 0, (c, b, _) =>
        {
            var parts = (Str(b, "id_token") ?? "").Split('.');
            if (parts.Length != 3 || !Same(parts[2], Base64Url.EncodeToString(Mac(parts[0] + "." + parts[1])))) return Fail(401, "google_token_invalid");
            var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (Str(claims, "iss") is not ("https://accounts.google.com" or "accounts.google.com")) return Fail(401, "google_issuer_invalid");
            if (!GoogleClients.Contains(Str(claims, "aud"))) return Fail(401, "google_audience_mismatch");
            if (Num(claims, "exp") <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Fail(401, "google_token_expired");
            if (Str(claims, "email")?.ToLowerInvariant() is not { Length: > 0 } email || claims?["email_verified"]?.GetValueKind() != System.Text.Json.JsonValueKind.True) return Fail(401, "google_email_not_verified");
            return Ok(new { ok = true, token = Issue(ByEmail(email) ?? NewAccount(email, null)) });
        });
        // Apple stand-in: the same redirect, then auth/apple redeems the code with its PKCE verifier.
        On("GET", "apple/authorize", 0, (c, b, _) => Authorize(c, AppleClients, Env("DALSAVIK_STUB_APPLE_EMAIL", "apple.user@example.test")));
        On("POST", "auth/apple", 0, (c, b, _) =>
            Redeem(b, null) is { } grant ? Ok(new { ok = true, token = Issue(ByEmail(grant.Email) ?? NewAccount(grant.Email, null)) }) : Fail(401, "invalid_apple_token"));

        On("GET", "invite", 1, (c, b, a) => Ok(new
        {
            ok = true, enabled = true, signed_in = a is not null, code = a?.InviteCode,
            link = new Uri(Base, "i/" + a?.InviteCode).AbsoluteUri,
            reward = new { active = true, days = 7, monthly_cap = 30 }, banner = new { show = a is not null, interval_hours = 72 },
            can_enter_code = a is null || !a.InviteUsed,
            stats = new { waiting = a?.InviteWaiting ?? 0, counted = a?.InviteCounted ?? 0, days = a?.InviteDays ?? 0 }
        }));
        // A signed-in invitee is counted at once (both get 7 days, the inviter within 30 a month);
        // a guest acceptance only counts as waiting. A device accepts one code.
        On("POST", "invite/accept", 1, (c, b, a) =>
        {
            var code = (Str(b, "code") ?? "").Trim().ToLowerInvariant();
            var device = (Str(b, "device_id") ?? "").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(code, "^[a-z0-9]{6,16}$") || accounts.Values.FirstOrDefault(x => x.InviteCode == code) is not { } inviter) return Fail(422, "invalid_code");
            if (inviter == a) return Fail(422, "own_code");
            if (a?.InviteUsed == true || (device.Length > 0 && invitedDevices.Contains(device))) return Fail(422, "already_accepted");
            if (device.Length > 0) invitedDevices.Add(device);
            if (a is null) { inviter.InviteWaiting++; return Ok(new { ok = true, counted = false }); }
            a.InviteUsed = true;
            inviter.InviteCounted++;
            Extend(a, 7, "Invite accepted");
            var month = inviter.Rewards.Where(r => r.At > DateTimeOffset.UtcNow.AddDays(-30)).Sum(r => r.Days);
            if (Math.Min(7, 30 - month) is var days and > 0) { inviter.Rewards.Add((DateTimeOffset.UtcNow, days)); inviter.InviteDays += days; Extend(inviter, days, "A friend joined"); }
            return Ok(new { ok = true, counted = true });
        });

        On("POST", "promos/redeem", 2, (c, b, a) =>
        {
            var code = (Str(b, "code") ?? "").Trim();
            if (!code.Equals(promoCode, StringComparison.OrdinalIgnoreCase)) return Fail(422, "invalid_code");
            if (!a!.Promos.Add(code.ToLowerInvariant())) return Fail(409, "promo_already_redeemed");
            Extend(a, promoDays, "Promo code " + promoCode);
            return Ok(new { ok = true, days = promoDays, premium_until = Iso(a.PremiumUntil) });
        });
        On("GET", "billing/save-offer", 2, (c, b, a) => Ok(new { ok = true, offer = Offer(a!) }));
        On("POST", "billing/save-offer/event", 2, (c, b, a) =>
        {
            if (Offer(a!) is not { } offer || Str(b, "offer_id") != Str(offer, "offer_id")) return Fail(422, "unknown_offer");
            if (Str(b, "event") is not ("shown" or "dismissed")) return Fail(422, "invalid_event");
            if (Str(b, "event") == "dismissed") a!.DismissedOffers.Add(Str(offer, "offer_id")!);
            return Ok(new { ok = true });
        });

        On("GET", "billing/catalog", 1, (c, b, a) => Q(c, "product") is "vpn" or null
            ? Ok(new { ok = true, product = "vpn", plans = Plans.ToDictionary(x => x.Key, x => new { usd_amount = x.Value.Usd, days = x.Value.Days }) })
            : Fail(404, "unknown_product"));
        On("POST", "billing/checkout/sessions", 2, (c, b, a) =>
        {
            if (Str(b, "period_kind") is not { } period || !Plans.ContainsKey(period)) return Fail(422, "invalid_period");
            var token = "cs_" + Random64(32);
            var id = "CS-" + string.Concat(Enumerable.Range(0, 10).Select(_ => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[RandomNumberGenerator.GetInt32(36)]));
            var session = checkouts[token] = new Checkout { Id = id, Period = period, Owner = a!.Id };
            // checkout.example is under a top-level name reserved for examples, so this URL leads
            // to no payment page. A session becomes paid only through the stub/checkout/{id}/paid
            // hook, which is mapped only when Hooks is set.
            return Ok(new { ok = true, token, url = $"https://checkout.example/pay/{id}#s={token}", session = new { id, status = session.Status } });
        });
        // Sessions stay unpaid; an unpaid session expires after 30 minutes.
        On("GET", "billing/checkout/session/status", 0, (c, b, _) =>
        {
            if (!checkouts.TryGetValue(c.Request.Headers["X-Checkout-Session"].ToString(), out var s)) return Fail(404, "session_not_found");
            if (s.Status == "created" && s.Created < DateTimeOffset.UtcNow.AddMinutes(-30)) s.Status = "expired";
            return Ok(new { ok = true, session = new { id = s.Id, status = s.Status } });
        });
        if (Hooks)
            On("POST", "stub/checkout/{id}/paid", 0, (c, b, _) =>
            {
                var s = checkouts.Values.FirstOrDefault(x => x.Id == (string?)c.Request.RouteValues["id"]);
                if (s is null || !accounts.TryGetValue(s.Owner, out var owner)) return Fail(404, "session_not_found");
                if (s.Status != "paid") { s.Status = "paid"; Extend(owner, Plans[s.Period].Days, "Payment received"); }
                return Ok(new { ok = true, session = new { id = s.Id, status = s.Status }, premium_until = Iso(owner.PremiumUntil) });
            });
    }

    static string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    IResult Authorize(HttpContext c, string[] clients, string defaultEmail)
    {
        // Google accepts only redirect URIs registered for the client and answers any other with
        // an error. Here any absolute http or https URI is taken, and it is stored so that Redeem
        // can compare it.
        if (!clients.Contains(Q(c, "client_id"))) return Fail(400, "invalid_client");
        if (!Uri.TryCreate(Q(c, "redirect_uri"), UriKind.Absolute, out var redirect) || redirect.Scheme is not ("http" or "https")) return Fail(400, "invalid_redirect_uri");
        // Google, following RFC 7636, treats an omitted code_challenge_method as plain and also
        // accepts plain. This stub rejects plain, and when the method is omitted, Redeem still
        // checks the verifier by S256.
        if (Q(c, "code_challenge") is not { Length: >= 43 } challenge || Q(c, "code_challenge_method") is not ("S256" or null)) return Fail(400, "invalid_request");
        var code = "ac_" + Random64(24);
        // No sign-in page is shown: login_hint, or else the configured default address, becomes
        // the signed-in e-mail. Real Google uses the account the user signs into and treats
        // login_hint only as a hint.
        var email = (Q(c, "login_hint") ?? defaultEmail).Trim().ToLowerInvariant();
        grants[code] = new Grant { Client = Q(c, "client_id")!, Redirect = redirect.AbsoluteUri, Challenge = challenge, Email = email, Nonce = Q(c, "nonce") ?? "", Expires = DateTimeOffset.UtcNow.AddMinutes(5) };
        var join = string.IsNullOrEmpty(redirect.Query) ? "?" : "&";
        return Results.Redirect(redirect.AbsoluteUri + join + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(Q(c, "state") ?? ""));
    }

    // A code is used once, within 5 minutes, with the same redirect URI, client and PKCE verifier.
    Grant? Redeem(JsonObject b, string? client)
    {
        if (Str(b, "code") is not { } code || !grants.Remove(code, out var grant)) return null;
        return grant.Expires > DateTimeOffset.UtcNow && (client is null || client == grant.Client)
               && Uri.TryCreate(Str(b, "redirect_uri"), UriKind.Absolute, out var redirect) && redirect.AbsoluteUri == grant.Redirect
               && Str(b, "code_verifier") is { Length: >= 43 } verifier && Same(Pkce(verifier), grant.Challenge) ? grant : null;
    }

    // One save offer per free account, for its first 14 days, until dismissed.
    static JsonObject? Offer(Account a)
    {
        var id = "save30-" + a.Id;
        var ends = a.Created.AddDays(14);
        if (a.Premium || ends < DateTimeOffset.UtcNow || a.DismissedOffers.Contains(id)) return null;
        return new JsonObject
        {
            ["kind"] = "promo", ["offer_id"] = id, ["period"] = "1m", ["is_gift"] = false, ["discount_percent"] = 30, ["ends_at"] = Iso(ends),
            ["hero_title"] = "SAVE\n30%", ["hero_subtitle"] = "DALSAVIK",
            ["texts"] = new JsonObject { ["title"] = "Premium at 30% off", ["sub"] = "Every region, no traffic limit.", ["cta"] = "Get the offer", ["fine"] = "First month, then {regular}." }
        };
    }
}
