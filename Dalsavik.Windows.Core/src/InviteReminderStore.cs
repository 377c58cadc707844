using System.Text.Json;

namespace Dalsavik.Windows.Core;

/// <summary>Local reminder state: when the floating banner was last shown, and that a typed code
/// was accepted. A lost or unreadable file just means the next chance to show the banner —
/// missing one reminder is the benign outcome.</summary>
public sealed class InviteReminderStore(string? path) {
  private sealed record State(long ShownAt = 0, bool CodeAccepted = false);
  private readonly object gate = new();
  private State? cached;

  private State Read() {
    lock (gate) {
      // The file is read at most once. After that the cache answers, so later changes to the file
      // are not seen.
      if (cached is not null) return cached;
      try {
        if (path is not null && File.Exists(path))
          cached = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
      } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
      // A missing or unreadable file is cached as the default state and is not retried.
      return cached ?? (cached = new State());
    }
  }

  private void Write(State next) {
    lock (gate) {
      // The cache is updated before the disk write, so a failed write still holds for this run.
      cached = next;
      try {
        if (path is not null) {
          Directory.CreateDirectory(Path.GetDirectoryName(path)!);
          File.WriteAllText(path, JsonSerializer.Serialize(next));
        }
      } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
  }

  /// <summary>True once a typed code was accepted.</summary>
  public bool CodeAccepted => Read().CodeAccepted;

  public void MarkCodeAccepted() => Write(Read() with { CodeAccepted = true });

  public void MarkShown(DateTimeOffset now) => Write(Read() with { ShownAt = now.ToUnixTimeSeconds() });

  /// <summary>Whether the banner should be shown now. The first look at an unknown state only
  /// starts the interval: the banner must not greet anyone on the very first start.</summary>
  public bool Due(InviteInfo info, DateTimeOffset now) {
    if (info is not { Enabled: true, BannerShow: true, RewardActive: true }) return false;
    State state = Read();
    if (state.ShownAt == 0) {
      // This seeds the first banner for 24 hours from now, whatever the interval. With 6 hours,
      // ShownAt becomes now+18h and the banner is due at now+24h. With 72 hours, ShownAt becomes
      // now−48h.
      Write(state with { ShownAt = now.AddHours(24 - info.BannerIntervalHours).ToUnixTimeSeconds() });
      return false;
    }
    // The long multiplier keeps large hour counts from overflowing int.
    return now.ToUnixTimeSeconds() - state.ShownAt >= info.BannerIntervalHours * 3600L;
  }
}
