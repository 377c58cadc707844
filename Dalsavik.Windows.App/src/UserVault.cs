using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

/// <summary>The device identity and the account token that goes with it.</summary>
public sealed record SavedSession(DeviceIdentity Device, string? Token);

/// <summary>
/// The saved session and the offline routes, in one JSON file in the app's data folder. Without a
/// path (off Windows, like the other stores) both are kept in memory for this run only.
/// </summary>
public sealed class UserVault(string? path)
{
    private readonly string? file = path ?? (OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "vault.json") : null);
    private readonly object gate = new();
    private sealed record Saved(SavedSession? Session, List<OfflineRoute> Routes);
    private Saved? saved;

    /// <summary>The saved session; the first read makes a new device identity, which Write keeps.</summary>
    public SavedSession Read() { lock (gate) return Load().Session ?? new SavedSession(DeviceIdentity.Create(), null); }

    public void Write(SavedSession session)
    {
        lock (gate)
        {
            // Routes bound to a previous account's token are dropped when the account changes.
            var before = Load();
            Store(new Saved(session, OfflineRoute.AfterSessionChange(before.Routes, before.Session?.Token, session.Token, session.Device.DeviceId)));
        }
    }

    public IReadOnlyList<OfflineRoute> ReadRoutes() { lock (gate) return Load().Routes.ToList(); }

    public void UpdateRoutes(Func<IReadOnlyList<OfflineRoute>, List<OfflineRoute>> change)
    {
        lock (gate) { var before = Load(); Store(before with { Routes = change(before.Routes) }); }
    }

    /// <summary>A plan that is no longer paid leaves no paid route behind.</summary>
    public void ForgetPaidRoutes(string? token, string deviceId) => UpdateRoutes(routes => OfflineRoute.WithoutPaid(routes, token, deviceId));

    private Saved Load()
    {
        if (saved != null) return saved;
        saved = new Saved(null, []);
        if (file == null || !File.Exists(file)) return saved;
        try { saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(file)) is { } read ? read with { Routes = read.Routes ?? [] } : saved; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        return saved;
    }

    private void Store(Saved value)
    {
        saved = value;
        if (file == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(value));
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LabLog.Write("vault not saved: " + ex.Message); }
    }
}
