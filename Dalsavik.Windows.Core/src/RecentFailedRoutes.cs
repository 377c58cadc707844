using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

/// <summary>
/// Routes that failed recently, by key, kept in a file so a restart does not retry them at once.
/// A failure is forgotten after Window.
/// </summary>
public sealed class RecentFailedRoutes(string? path)
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    private readonly object gate = new();
    private Dictionary<string, DateTimeOffset>? failed;

    /// <summary>node|transport|ingress|host, transport and host lowercased; missing parts stay empty.</summary>
    public static string Key(long node, string? transport, string? ingress, string? host)
        => string.Join('|', node, (transport ?? "").ToLowerInvariant(), ingress ?? "", (host ?? "").ToLowerInvariant());

    /// <summary>
    /// Expired entries are only filtered out here; Failed is what prunes them from memory and disk.
    /// </summary>
    public IReadOnlySet<string> Recent(DateTimeOffset now)
    {
        lock (gate) return Load().Where(x => now - x.Value < Window).Select(x => x.Key).ToHashSet();
    }

    public void Failed(string key, DateTimeOffset now)
    {
        lock (gate)
        {
            var all = Load();
            // An entry exactly Window old counts as expired, which matches the strict < in Recent.
            foreach (var old in all.Where(x => now - x.Value >= Window).Select(x => x.Key).ToList()) all.Remove(old);
            all[key] = now;
            Save(all);
        }
    }

    public void Succeeded(string key)
    {
        // Load returns the cached dictionary, so saving failed writes the removal; nothing is
        // written when the key was absent.
        lock (gate) if (Load().Remove(key)) Save(failed!);
    }

    private Dictionary<string, DateTimeOffset> Load()
    {
        // The file is read once per instance; an unreadable file or a value that is not a date
        // string is skipped, leaving an empty or partial set.
        if (failed != null) return failed;
        failed = [];
        if (path is null || !File.Exists(path)) return failed;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject saved)
                foreach (var (key, at) in saved)
                    if (DateTimeOffset.TryParse(at?.GetValue<string>(), out var when)) failed[key] = when;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { }
        return failed;
    }

    private void Save(Dictionary<string, DateTimeOffset> all)
    {
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a .tmp file and then moving it over keeps the old file whole if the write
            // fails.
            File.WriteAllText(path + ".tmp", new JsonObject(all.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Value.ToString("O")))).ToJsonString());
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
