/*
 * Keeps a rolling log of connection entries as one JSON array in a single file. Record reads the
 * whole file, appends, trims and rewrites it, while Snapshot reads and trims without writing. Both
 * run under a per-instance lock, so calls on one instance don't interleave. Read and write errors
 * are swallowed, so an unreadable or malformed file behaves as empty.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalsavik.Windows.Core;

public sealed class ConnectionLogStore(string path)
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(3);
    public const int MaxEntries = 300;
    /// <summary>
    /// Null optional fields are left out of the file rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly string _path = path;
    private readonly object _gate = new();

    public sealed record Entry(
        [property: JsonPropertyName("at")] string At,
        [property: JsonPropertyName("stage")] string Stage,
        [property: JsonPropertyName("attempt")] string? Attempt = null,
        [property: JsonPropertyName("outcome")] string? Outcome = null,
        [property: JsonPropertyName("code")] string? Code = null,
        [property: JsonPropertyName("node")] string? Node = null,
        [property: JsonPropertyName("ingress")] string? Ingress = null,
        [property: JsonPropertyName("transport")] string? Transport = null,
        [property: JsonPropertyName("country")] string? Country = null,
        [property: JsonPropertyName("tier")] string? Tier = null,
        [property: JsonPropertyName("ms")] string? Ms = null,
        [property: JsonPropertyName("region")] string? Region = null,
        [property: JsonPropertyName("build")] string? Build = null);

    /// <summary>
    /// The new entry goes through the same trim, so it is dropped if its At fails to parse or is
    /// older than MaxAge. When the write fails, the previous file stays as it was.
    /// </summary>
    public void Record(Entry entry, DateTimeOffset? now = null)
    {
        lock (_gate)
        {
            var list = Read();
            list.Add(entry);
            var trimmed = Trimmed(list, now ?? DateTimeOffset.UtcNow);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(trimmed, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Diagnostics are best-effort.
            }
        }
    }

    public IReadOnlyList<Entry> Snapshot(DateTimeOffset? now = null)
    {
        lock (_gate)
        {
            return Trimmed(Read(), now ?? DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Counts distinct non-null attempt ids among retained entries; entries with no attempt are
    /// ignored.
    /// </summary>
    public int AttemptCount(DateTimeOffset? now = null) => Snapshot(now).Select(e => e.Attempt).Where(a => a != null).Distinct().Count();

    /// <summary>
    /// Drops entries whose At doesn't parse (timestamps without an offset count as UTC) or is more
    /// than three days old, then keeps the last 300 in list order. Future timestamps pass, since
    /// their age is negative.
    /// </summary>
    public static List<Entry> Trimmed(IEnumerable<Entry> list, DateTimeOffset now) => list
        .Where(e => DateTimeOffset.TryParse(e.At, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when) && now - when <= MaxAge)
        .TakeLast(MaxEntries)
        .ToList();

    private List<Entry> Read()
    {
        try
        {
            // A missing file and a file holding JSON null both yield an empty list.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path), Json) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
