namespace Dalsavik.Windows.Core;

// What the Connect button shows while a connection attempt runs: the progress
// counter appears after 4 s and the slow-network hint after 8 s.
public static class ConnectProgress
{
    public const int CounterAfterSeconds = 4;
    public const int SlowHintAfterSeconds = 8;

    // (localization key, format arguments) for the work label.
    public static (string Key, object[] Args) Text(ConnectStage stage, int index, int total, int elapsedSeconds)
    {
        // These two stages show their own label however long the attempt has run.
        switch (stage)
        {
            case ConnectStage.Preparing:
                return ("connect.stage.preparing", Array.Empty<object>());
            case ConnectStage.ResolvingRoutes:
                return ("connect.stage.routes", Array.Empty<object>());
        }
        // The counter needs at least 4 s and 1 ≤ index ≤ total: index 2, total 5 at 6 s gives (2,
        // 5, 6).
        if (elapsedSeconds >= CounterAfterSeconds && index > 0 && total >= index)
            return ("connect.stage.trying", new object[] { index, total, Math.Max(0, elapsedSeconds) });
        return ("conn.starting_tunnel", Array.Empty<object>());
    }

    public static bool SlowHint(bool connecting, int elapsedSeconds)
        => connecting && elapsedSeconds >= SlowHintAfterSeconds;
}
