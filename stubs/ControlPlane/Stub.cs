// Stand-in for the Dalsavik backend control plane (not the real service): shared state, request
// plumbing (bearer, bodies, device check), mail and account seeding.
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Dalsavik.ControlPlaneStub;

public sealed record Node(long Id, string Country, string MinTier);
public sealed record Region(string Code, string Tier, string En, string Ru, string Flag);
public sealed record Ingress(string Id, int Priority, bool Revoked);

public sealed class Note
{
    public long Id; public string Type = "news", Title = "", Body = ""; public string? ActionLabel, ActionUrl, ImageUrl;
    public DateTimeOffset Created = DateTimeOffset.UtcNow; public DateTimeOffset? Read; public long? TicketId;
}

public sealed class Account
{
    public long Id; public string Email = ""; public string? Hash; public DateTimeOffset? PremiumUntil;
    public DateTimeOffset Created = DateTimeOffset.UtcNow; public string InviteCode = ""; public bool InviteUsed;
    public int InviteWaiting, InviteCounted, InviteDays; public List<(DateTimeOffset At, int Days)> Rewards = [];
    public List<Note> Notes = []; public HashSet<string> Promos = [], DismissedOffers = [];
    public bool Premium => PremiumUntil > DateTimeOffset.UtcNow;
}

public sealed class Device { public string Id = "", Secret = ""; public List<Note> Notes = []; }

public sealed partial class Stub
{
    public static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
    public static readonly bool Hooks = Environment.GetEnvironmentVariable("DALSAVIK_STUB_TEST_HOOKS") == "1";
    public readonly string Mailbox = Env("DALSAVIK_STUB_MAILBOX", "mailbox.txt");
    public readonly Uri Base;
    readonly WebApplication app;
    readonly object gate = new();
    readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    long nextId = 1000;
    readonly Dictionary<long, Account> accounts = [];
    readonly Dictionary<string, long> tokens = [];
    readonly Dictionary<string, Device> devices = [];

    public Stub(WebApplication app, Uri publicBase) { this.app = app; Base = publicBase; }

    long NextId() => ++nextId;
    public static IResult Ok(object value) => Results.Json(value);
    public static IResult Fail(int status, string code) => Results.Json(new { ok = false, code }, statusCode: status);
    public static string Iso(DateTimeOffset? at) => at?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)!;
    static string? Str(JsonNode? node, string key) => node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static long Num(JsonNode? node, string key)
        => node?[key] is JsonValue v ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<string>(out var s) && long.TryParse(s, out l) ? l : 0 : 0;
    static string? Q(HttpContext c, string key) => c.Request.Query[key].ToString() is { Length: > 0 } v ? v : null;
    static string Random64(int bytes) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));
    static string Digits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
    byte[] Mac(string text) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));
    static bool Same(string? a, string? b) => a is not null && b is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    // A method, path and caller rule: 0 ignores the bearer, 1 takes it if present (an unknown one
    // is 401), 2 requires it. The body is read before the state lock; handlers run under it.
    void On(string method, string path, int who, Func<HttpContext, JsonObject, Account?, IResult> handler)
        => app.MapMethods(path, [method], async (HttpContext c) =>
        {
            var body = await Body(c);
            if (c.Items.ContainsKey("bad")) return Fail(c.Items["bad"] is "large" ? 413 : 400, c.Items["bad"] is "large" ? "support_image_too_large" : "invalid_request");
            lock (gate)
            {
                Account? caller = null;
                var auth = c.Request.Headers.Authorization.ToString();
                if (who > 0 && auth.StartsWith("Bearer ", StringComparison.Ordinal)
                    && !(tokens.TryGetValue(auth[7..].Trim(), out var id) && accounts.TryGetValue(id, out caller)))
                    return Fail(401, "unauthorized");
                return who == 2 && caller is null ? Fail(401, "unauthorized") : handler(c, body, caller);
            }
        });

    // JSON object, urlencoded form (fields as strings) or multipart: text parts become fields and
    // file parts ("image", "attachments[]" or any part with a file name) are kept in Items["files"].
    static async Task<JsonObject> Body(HttpContext c)
    {
        var type = c.Request.ContentType ?? "";
        try
        {
            if (MediaTypeHeaderValue.TryParse(type, out var media) && media.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                var fields = new JsonObject();
                var files = new List<byte[]>();
                var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(media.Boundary).Value!, c.Request.Body) { BodyLengthLimit = 9 * 1024 * 1024 };
                for (var part = await reader.ReadNextSectionAsync(); part is not null; part = await reader.ReadNextSectionAsync())
                {
                    if (part.GetContentDispositionHeader() is not { } disposition) continue;
                    var name = HeaderUtilities.RemoveQuotes(disposition.Name).Value ?? "";
                    using var data = new MemoryStream();
                    await part.Body.CopyToAsync(data);
                    if (disposition.IsFileDisposition() || name is "image" or "attachments" or "attachments[]") files.Add(data.ToArray());
                    else fields[name] = Encoding.UTF8.GetString(data.ToArray());
                }
                c.Items["files"] = files;
                return fields;
            }
            if (c.Request.HasFormContentType)
            {
                var form = await c.Request.ReadFormAsync();
                return new JsonObject(form.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value.ToString())));
            }
            using var buffer = new MemoryStream();
            await c.Request.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) return [];
            return JsonNode.Parse(buffer.ToArray()) as JsonObject ?? throw new JsonException();
        }
        catch (InvalidDataException) { c.Items["bad"] = "large"; }
        catch (Exception ex) when (ex is JsonException or IOException or BadHttpRequestException) { c.Items["bad"] = "json"; }
        return [];
    }

    // "Mails" a code: printed on the console and appended to the mailbox file as "<email> <purpose> <code>".
    void Mail(string email, string purpose, string code)
    {
        var line = $"{email} {purpose} {code}";
        Console.WriteLine("[mail] " + line);
        File.AppendAllText(Mailbox, line + "\n");
    }

    string Issue(Account account)
    {
        var token = "dsk_" + Random64(32);
        tokens[token] = account.Id;
        return token;
    }

    // A device registers the first time its id is seen; afterwards its secret must match (403).
    IResult? Identify(JsonObject body, out Device device)
    {
        device = null!;
        var id = Str(body, "device_id")?.Trim().ToLowerInvariant();
        var secret = Str(body, "device_secret");
        if (string.IsNullOrEmpty(id) || id.Length > 64 || string.IsNullOrEmpty(secret)) return Fail(422, "device_required");
        if (devices.TryGetValue(id, out var known))
        {
            device = known;
            return Same(known.Secret, secret) ? null : Fail(403, "device_mismatch");
        }
        device = devices[id] = new Device { Id = id, Secret = secret };
        device.Notes.Add(new() { Id = NextId(), Title = "Welcome to Dalsavik", Body = "Pick a free region and connect. Sign in to keep your settings across devices." });
        device.Notes.Add(new() { Id = NextId(), Type = "premium", Title = "More regions with Premium", Body = "Premium opens every region without a traffic limit.", ActionLabel = "See plans" });
        return null;
    }

    Account NewAccount(string email, string? hash)
    {
        var account = new Account { Id = NextId(), Email = email, Hash = hash };
        do account.InviteCode = string.Concat(Enumerable.Range(0, 8).Select(_ => "abcdefghjkmnpqrstuvwxyz23456789"[RandomNumberGenerator.GetInt32(31)]));
        while (accounts.Values.Any(a => a.InviteCode == account.InviteCode));
        accounts[account.Id] = account;
        account.Notes.Add(new() { Id = NextId(), Title = "Your account is ready", Body = $"Signed in as {email}. Your settings now follow you." });
        account.Notes.Add(new() { Id = NextId(), Type = "promo", Title = "Invite friends, get days", Body = $"Share your code {account.InviteCode}: each friend who joins adds 7 Premium days." });
        return account;
    }

    static JsonObject NoteJson(Note n) => new()
    {
        ["id"] = n.Id, ["title"] = n.Title, ["body"] = n.Body, ["created_at"] = Iso(n.Created), ["read_at"] = Iso(n.Read), ["type"] = n.Type,
        ["action_label"] = n.ActionLabel, ["action_url"] = n.ActionUrl, ["image_url"] = n.ImageUrl, ["data"] = new JsonObject { ["ticket_id"] = n.TicketId }
    };

    static string Hash(string password, byte[]? salt = null)
    {
        salt ??= RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32));
    }

    static bool Verify(string password, string? stored)
        => stored?.Split(':') is [var salt, _] && Same(Hash(password, Convert.FromHexString(salt)), stored);
}
