using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalsavik.Windows.Core;

public static class SupportChat
{
    /// <summary>
    /// 8 MiB = 8,388,608 bytes, and a file of exactly that size is still accepted.
    /// </summary>
    public const long MaxImageBytes = 8L * 1024 * 1024;

    /// Bytes win over mime headers: renamed non-images stop at upload.
    public static string? ImageMime(ReadOnlySpan<byte> bytes) =>
        bytes is [0xFF, 0xD8, 0xFF, ..] ? "image/jpeg" :
        bytes.Length >= 8 &&
            bytes[..8].SequenceEqual((byte[])[0x89, 0x50, 0x4E, 0x47,
                0x0D, 0x0A, 0x1A, 0x0A]) ? "image/png" :
        bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) &&
            bytes[8..12].SequenceEqual("WEBP"u8) ? "image/webp" : null;

    /// Nothing goes on the wire for empty, oversized, or non-image bytes.
    public static string RequireImage(byte[] bytes) =>
        bytes.Length == 0 || bytes.Length > MaxImageBytes
            ? throw new InvalidDataException("support_image_too_large")
            : ImageMime(bytes) ??
              throw new InvalidDataException("support_image_unsupported");

    /// Request id is supplied and kept by the caller: retries stay idempotent.
    public static MultipartFormDataContent MessageForm(
        string body, byte[] image, string? requestId = null)
    {
        var mime = RequireImage(image);
        // A fresh random boundary per form makes it unlikely the boundary text appears inside the
        // image bytes.
        var form = new MultipartFormDataContent("dalsavik-" + Guid.NewGuid().ToString("N"));
        if (!string.IsNullOrWhiteSpace(body))
            form.Add(new StringContent(body.Trim()), "body");
        // Without a caller id, each form gets a new GUID, so a rebuilt form is a different
        // request.
        form.Add(new StringContent(requestId ?? Guid.NewGuid().ToString()),
            "client_request_id");
        var part = new ByteArrayContent(image);
        part.Headers.ContentType = new MediaTypeHeaderValue(mime);
        // Strips "image/": "image/jpeg" becomes "screenshot.jpg" and "image/png" becomes
        // "screenshot.png".
        form.Add(part, "image", "screenshot." + mime[6..].Replace("jpeg", "jpg"));
        return form;
    }

    public static bool IsClosed(JsonNode ticket) =>
        JsonFields.String(ticket, "status") == "closed";

    /// <summary>
    /// A closed ticket accepts replies only when the server allows reopening.
    /// </summary>
    public static bool CanReply(JsonNode ticket) =>
        !IsClosed(ticket) || JsonFields.Bool(ticket, "can_reopen");

    /// <summary>
    /// Escaping keeps a language value containing '&amp;' or '=' from adding query parameters.
    /// </summary>
    public static string FaqPath(string language) =>
        "support/faq?locale=" + Uri.EscapeDataString(language);

    static readonly string[] MobileOnlyIds =
        ["boost", "payment", "cancel_renew", "platforms"];
    /// <summary>
    /// Word boundaries let "ad" and "ads" match without catching "add" or "head"; "boost" matches
    /// anywhere.
    /// </summary>
    static readonly Regex MobileOnlyWords = new(
        "boost|\\bads?\\b|rewarded|реклам|广告|廣告",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Desktop help reaches the same questions without mobile-only
    /// content and platform lists described in mobile terms.
    public static bool FaqFitsDesktop(string? id, string question, string answer)
    {
        // A null id compares as empty, so it matches no listed id.
        if (Array.Exists(MobileOnlyIds,
            i => string.Equals(i, id ?? "", StringComparison.OrdinalIgnoreCase)))
            return false;
        return !MobileOnlyWords.IsMatch(question) &&
            !MobileOnlyWords.IsMatch(answer);
    }

    /// <summary>
    /// Items missing a question or an answer are dropped in both modes.
    /// </summary>
    public static IReadOnlyList<(string Q, string A)> FaqItems(
        JsonNode response, bool desktop = false) =>
        JsonFields.Array(response, "items").OfType<JsonObject>()
            .Select(x => (Id: JsonFields.String(x, "id"),
                Q: JsonFields.String(x, "q") ?? "",
                A: JsonFields.String(x, "a") ?? ""))
            .Where(x => x.Q.Length > 0 && x.A.Length > 0 &&
                (!desktop || FaqFitsDesktop(x.Id, x.Q, x.A)))
            .Select(x => (x.Q, x.A)).ToList();

    /// Every word must match question or answer: search narrows, not widens.
    public static IReadOnlyList<(string Q, string A)> FaqSearch(
        IReadOnlyList<(string Q, string A)> items, string query)
    {
        // A null separator splits on any whitespace; a blank query returns the items unchanged.
        var words = (query ?? "").Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? items : items.Where(x => words.All(w =>
            x.Q.Contains(w, StringComparison.CurrentCultureIgnoreCase) ||
            x.A.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
    }
}

/// Remembers seen reply-times per signed-in account and holds live unread
/// counts. First sight of an account is memory, not an event: installing or
/// logging in must never announce the whole history.
public sealed class SupportWatch
{
    Dictionary<string, Dictionary<string, string>> seen;
    readonly HashSet<long> unread = [];
    readonly string? path;
    bool loaded;

    public SupportWatch(string? path = null)
    {
        this.path = path;
        seen = [];
    }

    public IReadOnlyCollection<long> Unread => unread;

    /// Tickets whose reply-time advanced since we last looked.
    public IReadOnlyList<long> Changed(string account, JsonArray tickets)
    {
        Load();
        bool firstSight = !seen.TryGetValue(account, out var known);
        known ??= seen[account] = [];
        var changed = new List<long>();
        foreach (var n in tickets.OfType<JsonObject>())
        {
            long id = JsonFields.Long(n, "id");
            string at = JsonFields.String(n, "last_message_at") ??
                JsonFields.String(n, "updated_at") ?? "";
            // Entries without a positive id or a timestamp are never recorded or reported.
            if (id <= 0 || at.Length == 0) continue;
            // Invariant digits keep keys identical to those written by Looked and stored on disk.
            string key = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (firstSight) { known[key] = at; continue; }
            // An unknown ticket or any differing timestamp counts as changed; nothing is updated
            // here, so it keeps being reported until Looked records it.
            if (!known.TryGetValue(key, out var old) ||
                !string.Equals(old, at, StringComparison.Ordinal))
                changed.Add(id);
        }
        // Only first sight writes here; later progress is saved by Looked.
        if (firstSight) Save();
        return changed;
    }

    /// Remember first, then decide: an open chat marks read and returns
    /// nothing; a closed one counts unread and returns the notice body.
    public string? Looked(string account, long id, string lastMessageAt,
        JsonArray messages, bool chatOpen)
    {
        Load();
        if (!seen.TryGetValue(account, out var known))
            known = seen[account] = [];
        // Recording first stops Changed from reporting this reply again.
        known[id.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
            lastMessageAt;
        Save();
        if (chatOpen) { unread.Remove(id); return null; }
        var last = messages.OfType<JsonObject>().LastOrDefault();
        var sender = last is null ? null :
            JsonFields.String(last, "direction") ??
            JsonFields.String(last, "sender");
        // The user's own last message raises no notice.
        if (last is null || string.Equals(sender, "user",
            StringComparison.OrdinalIgnoreCase)) return null;
        var body = (JsonFields.String(last!, "body") ?? "").Trim();
        if (string.Equals(sender, "system", StringComparison.OrdinalIgnoreCase))
            return null;
        unread.Add(id);
        // Longer bodies are cut to 157 characters plus an ellipsis.
        return body.Length <= 160 ? body : body[..157] + "…";
    }

    /// <summary>
    /// True only if the ticket was counted unread.
    /// </summary>
    public bool Opened(long id) => unread.Remove(id);

    public void Reset() => unread.Clear();

    void Load()
    {
        // Loads at most once per instance; a missing or unreadable file leaves every account at
        // first sight.
        if (loaded) return;
        loaded = true;
        if (path is null || !File.Exists(path)) return;
        try
        {
            seen = JsonSerializer.Deserialize<
                Dictionary<string, Dictionary<string, string>>>(
                File.ReadAllText(path)) ??
                new Dictionary<string, Dictionary<string, string>>();
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or UnauthorizedAccessException)
        {
            seen = [];
        }
    }

    void Save()
    {
        if (path is null) return;
        try
        {
            // Caps each account at 200 tickets and the file at 8 accounts.
            foreach (var known in seen.Values)
                while (known.Count > 200) known.Remove(known.Keys.First());
            while (seen.Count > 8) seen.Remove(seen.Keys.First());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a temp file then moving it means a crash mid-write never leaves a truncated
            // file for Load to discard.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(seen));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException)
        {
            // Seen-state loss re-announces already-seen replies: tolerable.
        }
    }

    /// <summary>
    /// A missing user maps to "u0"; id 42 gives "u42".
    /// </summary>
    public static string AccountKey(JsonNode? user) =>
        "u" + (user is null ? 0 : JsonFields.Long(user, "id"))
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
}
