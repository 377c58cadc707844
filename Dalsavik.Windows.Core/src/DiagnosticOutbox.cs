namespace Dalsavik.Windows.Core;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Bounded offline memory for connection diagnostics. An entry is the rendered
// JSON body; this type reads only the fields it needs to deduplicate, order
// and close out attempts.
//
// # Invariants
//   - At most MaxEntries, MaxBodyBytes each, MaxAge old. Loss is explicit: no
//     flush may grow telemetry traffic without bound.
//   - Terminals outrank openers, openers outrank failures, failures outrank
//     other progress; an opener is remembered per attempt until its terminal
//     arrives.
//   - A body leaves the queue on successful delivery, expiry or eviction: each
//     entry carries a body key, and delivered keys are remembered so a body
//     already delivered is not queued again.
public sealed class DiagnosticOutbox
{
    public const int MaxEntries = 500;
    public const int MaxBodyBytes = 64 * 1024;
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(3);
    private const int MaxSentKeys = 1000;

    private sealed record Entry(
        string Id,
        DateTimeOffset CreatedAt,
        string Key,
        JsonObject Body);

    // A start body awaiting its terminal, kept apart from the entries so it
    // survives their eviction.
    private sealed record Journey(
        string AttemptId,
        string ProcessId,
        DateTimeOffset CreatedAt,
        JsonObject StartBody);

    private readonly string path;
    private readonly Func<DateTimeOffset> clock;
    private readonly object sync = new();

    private readonly string processId = Guid.NewGuid().ToString("N");
    private readonly List<Entry> entries = new();
    private readonly List<Journey> journeys = new();
    private readonly List<string> sent = new();
    private int flushing;
    private volatile bool again;

    public int Count { get { lock (sync) { return entries.Count; } } }

    public int OpenAttempts { get { lock (sync) { return journeys.Count; } } }

    public DiagnosticOutbox(string path, Func<DateTimeOffset>? clock = null)
    {
        this.path = path;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        Load();
    }

    /// Defensive copies in delivery order — a caller cannot thereby corrupt the queue.
    public IReadOnlyList<JsonObject> Pending()
    {
        lock (sync)
            return Ordered().Select(e => (JsonObject)e.Body.DeepClone()).ToArray();
    }

    /// Identity of a diagnosis: the identity fields joined; a missing or
    /// non-scalar field counts as empty.
    public static string KeyOf(JsonObject body) => string.Join(
        "|",
        new[] { "connect_attempt_id", "stage", "route_id", "node_id", "ingress_id", "transport" }
            .Select(k => (body[k] as JsonValue)?.ToJsonString().Trim('"') ?? ""));

    /// False: the same diagnosis is already pending or was already delivered,
    /// or the body is oversized.
    public bool Enqueue(JsonObject body)
    {
        // The stored body is a deep clone, so later changes by the caller do not reach the queue.
        var stored = (JsonObject)body.DeepClone();
        // The size limit applies to the UTF-8 bytes of the serialized body, not its character
        // count.
        if (Encoding.UTF8.GetByteCount(stored.ToJsonString()) > MaxBodyBytes) return false;

        string key = KeyOf(stored);
        lock (sync)
        {
            DateTimeOffset now = clock();
            Expire(now);
            // Expire runs first, so an aged-out entry no longer blocks its key. Delivered keys do
            // not age out and are only trimmed by count.
            if (sent.Contains(key) || entries.Any(e => e.Key == key)) return false;

            string attempt = JsonFields.String(stored, "connect_attempt_id") ?? "";
            if (attempt.Length > 0)
            {
                string stage = JsonFields.String(stored, "stage");
                if (stage == "connect_attempt_started")
                {
                    // One opener per attempt — the first start body is kept.
                    Interrupt(j => j.AttemptId != attempt, now);
                    // A repeated start for the same attempt keeps the first start body and its
                    // creation time.
                    if (!journeys.Any(j => j.AttemptId == attempt))
                        journeys.Add(new Journey(attempt, processId, now, (JsonObject)stored.DeepClone()));
                    while (journeys.Count > 200) journeys.RemoveAt(0);
                }
                else if (stage == "connect_finished")
                    journeys.RemoveAll(j => j.AttemptId == attempt);
            }

            entries.Add(new Entry(Guid.NewGuid().ToString("N"), now, key, stored));
            // Bound may evict the entry just added when it is the oldest of the lowest priority
            // present. Enqueue still returns true.
            Bound();
            Save();
            return true;
        }
    }

    /// Openers abandoned by a previous process — their worker is gone, so no
    /// progress can ever arrive: each becomes a terminal marked interrupted,
    /// built from the original start body. Called at every flush, before any
    /// delivery.
    public int RecoverInterrupted()
    {
        lock (sync)
        {
            // Journeys read from disk keep their stored process id, and a missing one loads as "",
            // so none match this instance's fresh id.
            int n = Interrupt(j => j.ProcessId != processId, clock());
            if (n > 0) { Bound(); Save(); }
            return n;
        }
    }

    /// Send pending bodies, highest priority first and oldest-first within a
    /// priority; a body is removed only once send reports success. A failed or
    /// throwing send stops the flush. Concurrent callers coalesce into one
    /// trailing flush.
    public Task<int> Flush(
        Func<JsonObject, CancellationToken, Task<bool>> send,
        CancellationToken ct = default,
        int max = 50)
    {
        // Only one flush runs at a time. A caller arriving mid-flush sets again and returns 0, and
        // the running flush then makes one more pass, so bodies enqueued during a send are still
        // picked up.
        if (Interlocked.Exchange(ref flushing, 1) == 1) { again = true; return Task.FromResult(0); }
        return Run();

        async Task<int> Run()
        {
            int delivered = 0;
            try
            {
                do
                {
                    again = false;
                    RecoverInterrupted();
                    while (delivered < max && !ct.IsCancellationRequested)
                    {
                        Entry next;
                        lock (sync)
                        {
                            Expire(clock());
                            var ordered = Ordered();
                            if (ordered.Count == 0) break;
                            next = ordered[0];
                        }

                        bool ok;
                        try { ok = await send((JsonObject)next.Body.DeepClone(), ct); }
                        catch (Exception) { ok = false; }
                        // Clearing again here also drops any coalesced request. After a failure
                        // the next attempt comes only from a later Flush call.
                        if (!ok) { again = false; return delivered; }

                        lock (sync)
                        {
                            // Removal is by Id because the entry may have been expired or evicted
                            // while send was awaited. The delivery is still counted and its key
                            // still recorded.
                            entries.RemoveAll(e => e.Id == next.Id);
                            // Remove then Add moves a re-delivered key to the newest end, so
                            // trimming from index 0 drops the least recently delivered keys first.
                            sent.Remove(next.Key);
                            sent.Add(next.Key);
                            while (sent.Count > MaxSentKeys) sent.RemoveAt(0);
                            Save();
                        }
                        delivered++;
                    }
                }
                while (again && delivered < max && !ct.IsCancellationRequested);
                return delivered;
            }
            finally { Volatile.Write(ref flushing, 0); }
        }
    }

    public void Clear()
    {
        lock (sync)
        {
            entries.Clear();
            journeys.Clear();
            sent.Clear();
            // If deletion fails, the old spool stays on disk. A later Load restores it unless a
            // Save has overwritten it first.
            try { if (path is not null && File.Exists(path)) File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// An explicit JSON null failure_code reads as null, so it ranks like an absent one, at 0.
    /// </summary>
    private static int Priority(JsonObject body) => JsonFields.String(body, "stage") switch
    {
        "connect_finished" => 3,
        "connect_attempt_started" => 2,
        _ => body["failure_code"] is not null ? 1 : 0,
    };

    /// <summary>
    /// Entries are appended in arrival order, so the index is age order and the tie-break is
    /// oldest-first within a priority.
    /// </summary>
    private List<Entry> Ordered() =>
        entries.Select((e, i) => (e, i))
            .OrderByDescending(x => Priority(x.e.Body))
            .ThenBy(x => x.i)
            .Select(x => x.e)
            .ToList();

    /// Terminals synthesized from the selected openers' start bodies, marked
    /// interrupted. Keyed per journey, so distinct openers are distinct.
    private int Interrupt(Func<Journey, bool> which, DateTimeOffset now)
    {
        var selected = journeys.Where(which).ToArray();
        foreach (var j in selected)
        {
            var body = (JsonObject)j.StartBody.DeepClone();
            // Changing stage changes KeyOf, so the synthesized terminal never collides with its
            // own opener's key.
            body["stage"] = "connect_finished";
            body["failure_stage"] = "info";
            body["occurred_at"] = now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            var meta = body["meta"] as JsonObject ?? new JsonObject();
            body["meta"] = meta;
            meta["attempt_outcome"] = "interrupted";
            string key = KeyOf(body);
            // If this terminal is already pending or delivered, none is added, but the journey is
            // still closed and still counted in the return value.
            if (!sent.Contains(key) && !entries.Any(e => e.Key == key))
                entries.Add(new Entry(Guid.NewGuid().ToString("N"), now, key, body));
            journeys.Remove(j);
        }

        return selected.Length;
    }

    private void Expire(DateTimeOffset now)
    {
        // Age must strictly exceed MaxAge. A clock set backwards gives a negative age, which keeps
        // the entry.
        entries.RemoveAll(e => now - e.CreatedAt > MaxAge);
        journeys.RemoveAll(j => now - j.CreatedAt > MaxAge);
    }

    /// Lowest-priority, oldest entries go first when full; terminals are
    /// retained longest.
    private void Bound()
    {
        while (entries.Count > MaxEntries)
        {
            // The scan sorts every entry again for each eviction, so one eviction costs a full
            // sort.
            Entry victim = entries.Select((e, i) => (e, i))
                .OrderBy(x => Priority(x.e.Body))
                .ThenBy(x => x.i)
                .First().e;
            entries.Remove(victim);
        }
    }

    private void Load()
    {
        if (path is null || !File.Exists(path)) return;
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            var items = root?["entries"] as JsonArray ?? new JsonArray();
            foreach (var item in items.OfType<JsonObject>())
            {
                var body = item["body"] as JsonObject;
                if (body is null) continue;
                // Unparseable timestamps are dropped: Expire judges age by the
                // parsed creation time, and a guessed value would misjudge it.
                if (!DateTimeOffset.TryParse(
                        JsonFields.String(item, "created_at"),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal,
                        out DateTimeOffset created))
                    continue;
                // An entry without an id gets a new one, so it may be delivered under a different
                // id than before the restart.
                entries.Add(new Entry(
                    JsonFields.String(item, "id") ?? Guid.NewGuid().ToString("N"),
                    created,
                    KeyOf(body),
                    (JsonObject)body.DeepClone()));
            }
            var savedJourneys = root?["journeys"] as JsonArray ?? new JsonArray();
            foreach (var item in savedJourneys.OfType<JsonObject>())
            {
                var start = item["start"] as JsonObject;
                if (start is null) continue;
                string? attemptId = JsonFields.String(item, "attempt_id");
                if (attemptId is null
                    || !DateTimeOffset.TryParse(
                        JsonFields.String(item, "created_at"),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal,
                        out DateTimeOffset journeyCreated))
                    continue;
                journeys.Add(new Journey(
                    attemptId,
                    JsonFields.String(item, "process_id") ?? "",
                    journeyCreated,
                    (JsonObject)start.DeepClone()));
            }
            var savedSent = root?["sent"] as JsonArray ?? new JsonArray();
            foreach (var item in savedSent.OfType<JsonValue>())
                if (item.TryGetValue(out string? k)) sent.Add(k);
            // A spool written under older limits or clock times is brought within bounds before
            // first use. The trimmed state reaches disk only at the next Save.
            Expire(clock());
            Bound();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Corrupt or unreadable spool: start empty rather than fail.
            entries.Clear(); journeys.Clear(); sent.Clear();
        }
    }

    private void Save()
    {
        // A null path keeps the queue in memory only.
        if (path is null) return;
        try
        {
            var root = new JsonObject
            {
                ["entries"] = new JsonArray(entries.Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e.Id,
                    ["created_at"] = e.CreatedAt.ToString("O"),
                    ["body"] = e.Body.DeepClone(),
                }).ToArray()),
                ["journeys"] = new JsonArray(journeys.Select(j => (JsonNode)new JsonObject
                {
                    ["attempt_id"] = j.AttemptId,
                    ["process_id"] = j.ProcessId,
                    ["created_at"] = j.CreatedAt.ToString("O"),
                    ["start"] = j.StartBody.DeepClone(),
                }).ToArray()),
                ["sent"] = new JsonArray(sent.Select(k => (JsonNode)k).ToArray()),
            };

            // Atomic: a partially written spool must not supersede a valid one.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path + ".tmp", root.ToJsonString());
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A full or locked directory only bounds what survives a crash.
        }
    }
}
