using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

/// <summary>
/// The unread count and first arrivals of one identity's inbox. The first list after a reset is
/// what was already there, so nothing in it is announced; later lists announce unread items whose
/// ids were never seen.
/// </summary>
public sealed class NotificationInbox
{
    private readonly HashSet<long> seen = [];
    private bool primed;
    public int UnreadCount { get; private set; }

    public void Reset() { seen.Clear(); primed = false; UnreadCount = 0; }

    public IReadOnlyList<JsonObject> Apply(JsonNode listed)
    {
        JsonArray items = Items(listed);
        UnreadCount = items.OfType<JsonObject>().Count(NotificationStyle.Unread);
        List<JsonObject> arrivals = [];
        foreach (JsonObject item in items.OfType<JsonObject>())
            if (seen.Add(JsonFields.Long(item, "id")) && primed && NotificationStyle.Unread(item)) arrivals.Add(item);
        primed = true;
        return arrivals;
    }

    /// <summary>A copy of the list under "items" (or "notifications"/"data"), so the reply is not shared.</summary>
    public static JsonArray Items(JsonNode listed)
        => (JsonArray)((listed["items"] ?? listed["notifications"] ?? listed["data"]) as JsonArray ?? new JsonArray()).DeepClone();

    public void MarkedRead() => UnreadCount = Math.Max(0, UnreadCount - 1);

    public void MarkedAllRead() => UnreadCount = 0;
}

/// <summary>A guest's reads live only on this device: the ids are kept in a file and marked read in each list.</summary>
public sealed class GuestInboxReads(string? path)
{
    private HashSet<long>? read;

    public JsonNode Marked(JsonNode listed)
    {
        var ids = Load();
        foreach (JsonObject item in ((listed["items"] ?? listed["notifications"] ?? listed["data"]) as JsonArray ?? []).OfType<JsonObject>())
            if (ids.Contains(JsonFields.Long(item, "id")) && NotificationStyle.Unread(item)) item["read_at"] = DateTimeOffset.UtcNow.ToString("O");
        return listed;
    }

    public void Mark(IEnumerable<long> ids)
    {
        var all = Load();
        all.UnionWith(ids);
        if (path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, new JsonArray(all.Select(x => (JsonNode?)x).ToArray()).ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private HashSet<long> Load()
    {
        if (read != null) return read;
        read = [];
        try
        {
            if (path != null && File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonArray saved)
                read.UnionWith(saved.Select(x => x is JsonValue v && v.TryGetValue(out long id) ? id : 0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        return read;
    }
}

/// <summary>How an inbox item reads: unread, its kind, its age and where its action leads.</summary>
public static class NotificationStyle
{
    public static bool Unread(JsonObject item) => item["read_at"] is null;

    public static string Kind(JsonObject item) => (JsonFields.String(item, "type") ?? "").Trim().ToLowerInvariant();

    /// <summary>Today as a time, this week as a weekday, older as a date; null without a parsable time.</summary>
    public static string? RelativeTime(string? at, DateTimeOffset now, CultureInfo culture)
    {
        if (!DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)) return null;
        DateTime local = when.ToLocalTime().DateTime, today = now.ToLocalTime().Date;
        return local.Date == today ? local.ToString("t", culture)
            : local.Date > today.AddDays(-7) ? local.ToString("ddd", culture)
            : local.ToString(local.Year == today.Year ? "d MMM" : "d MMM yyyy", culture);
    }

    /// <summary>
    /// Save offers open the offer, premium items the plans, support items (or any with a ticket)
    /// the ticket, and an allowed action_url the link; anything else has no action.
    /// </summary>
    public static NotificationTarget Target(JsonObject item, Func<string?, bool> linkAllowed) => Kind(item) switch
    {
        "promo" or "save_offer" => NotificationTarget.Promo,
        "premium" or "renew" or "subscription" => NotificationTarget.Plans,
        "support" => NotificationTarget.Support,
        _ when NotificationFields.TicketId(item) != null => NotificationTarget.Support,
        _ when JsonFields.String(item, "action_url") is { Length: > 0 } url && linkAllowed(url) => NotificationTarget.Link,
        _ => NotificationTarget.None
    };
}

/// <summary>Fields of an inbox item beyond title and body.</summary>
public static class NotificationFields
{
    /// <summary>The picture, only from a host the control plane trusts.</summary>
    public static Uri? Image(JsonObject item, Func<Uri, bool> trusted)
        => Uri.TryCreate(JsonFields.String(item, "image_url") ?? JsonFields.String(item, "image"), UriKind.Absolute, out var image) && trusted(image) ? image : null;

    public static string? FullDate(string? at, CultureInfo culture)
        => DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
            ? when.ToLocalTime().ToString("d MMMM yyyy, ", culture) + when.ToLocalTime().ToString("t", culture) : null;

    public static long? TicketId(JsonObject item)
        => JsonFields.Long(item["data"], "ticket_id") is > 0 and var id ? id : JsonFields.Long(item, "ticket_id") is > 0 and var top ? top : null;
}
