/*
 * Decides when the premium upsell may appear and persists the history behind that decision.
 * PremiumUpsellState is an immutable record whose transition methods return changed copies, and
 * CanShow combines those values with the caller's free, quiet and open-time inputs.
 * PremiumUpsellStore keeps one cached state under a lock, loads it lazily, and writes each change
 * through a temporary file.
 */
namespace Dalsavik.Windows.Core;
/// Persisted eligibility state. Timestamps are UTC Unix seconds.
public sealed record PremiumUpsellState
{
    public const int NeededSessions = 3;
    public const int RememberedIds = 64;

    public int SuccessfulSessions { get; init; }
    public double LastSuccessAt { get; init; }
    public double LastShownAt { get; init; }
    public int Dismissals { get; init; }
    public double LastFailureAt { get; init; }
    public string[] RecentSuccessIds { get; init; } = [];

    public bool CanShow(double now, double openedAt, bool free, bool quiet)
    {
        // The cooldown is 3 days, or 7 days once the user has dismissed twice; Dismissed caps the
        // count at 2. With one dismissal, a showing 2 days ago gives 172,800 < 259,200, so CanShow
        // returns false.
        var cooldown = (Dismissals >= 2 ? 7 : 3) * 86_400.0;
        // The first open is allowed only if it observed a success persisted during a prior run;
        // failures during this open always veto it even if success was written late.
        return free && quiet &&
            SuccessfulSessions >= NeededSessions &&
            openedAt > LastSuccessAt &&
            LastFailureAt < openedAt &&
            now >= openedAt &&
            (LastShownAt == 0 || now - LastShownAt >= cooldown);
    }

    /// Count logical independent connection IDs. Retries reuse an ID and therefore count once.
    public PremiumUpsellState Succeeded(string id, double at)
    {
        // An empty id, or one among the last 64 remembered, leaves the state unchanged, including
        // LastSuccessAt. The session count stops at 3.
        if (string.IsNullOrEmpty(id) || RecentSuccessIds.Contains(id))
            return this;
        return this with
        {
            SuccessfulSessions = Math.Min(NeededSessions, SuccessfulSessions + 1),
            LastSuccessAt = at,
            RecentSuccessIds = RecentSuccessIds.Append(id).TakeLast(RememberedIds).ToArray()
        };
    }
    public PremiumUpsellState Failed(double at) => this with { LastFailureAt = at };
    public PremiumUpsellState Shown(double at) => this with { LastShownAt = at };
    public PremiumUpsellState Dismissed()
        => this with { Dismissals = Math.Min(2, Dismissals + 1) };
}

/// Tiny atomic JSON persistence; corruption simply falls back to no history.
public sealed class PremiumUpsellStore
{
    private readonly string? path;
    private readonly object gate = new();
    private PremiumUpsellState? cached;
    public PremiumUpsellStore(string? path) => this.path = path;

    public PremiumUpsellState Read()
    {
        lock (gate)
        {
            if (cached is not null)
                return cached;
            try
            {
                if (path is not null && File.Exists(path))
                    cached = System.Text.Json.JsonSerializer.Deserialize<PremiumUpsellState>(File.ReadAllText(path));
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) {}
            // A missing, unreadable or corrupt file yields a default state, which is cached so the
            // file is not read again.
            return cached ?? (cached = new PremiumUpsellState());
        }
    }

    public void Update(Func<PremiumUpsellState, PremiumUpsellState> change)
    {
        lock (gate)
        {
            var updated = change(Read());
            // Record equality skips the write when nothing changed, as when Succeeded returns this
            // for a known id.
            if (updated == cached)
                return;
            cached = updated;
            if (path is null)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path + ".tmp", System.Text.Json.JsonSerializer.Serialize(updated));
                // The file is written to a temporary path and then moved over the target, so a
                // half-written file never replaces the previous state. Write failures are
                // swallowed, so the cached state can run ahead of what is on disk.
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) {}
        }
    }
}
