using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

/// <summary>Relay ingress ids the control plane has revoked, as last synced to this machine.</summary>
public sealed class RouteRevocations
{
    private readonly string? path;
    private readonly object sync = new();
    private HashSet<string>? ids;

    public RouteRevocations(string? path = null)
    {
        this.path = path;
    }

    /// <summary>The revoked ingress ids currently known.</summary>
    public IReadOnlyCollection<string> Current
    {
        get
        {
            // Copied under the lock so callers can iterate without holding it.
            lock (sync) return Load().ToArray();
        }
    }

    /// <summary>Rebuilds the local list from the control plane's full list of revoked ingress ids.</summary>
    public void Replace(JsonArray? list)
    {
        // A null list keeps the current snapshot, while an empty array clears it.
        if (list is null) return;
        lock (sync)
        {
            // Non-string entries become empty and are dropped. The 200 cap applies before
            // duplicates merge, so case-insensitive repeats still use up slots.
            ids = list.Select(x => x is JsonValue v && v.TryGetValue<string>(out var value) ? value.Trim() : "")
                .Where(x => x.Length is > 0 and <= 191).Take(200).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Save();
        }
    }

    /// <summary>Drops one ingress id from the revoked list.</summary>
    public void Forget(string ingress)
    {
        if (string.IsNullOrWhiteSpace(ingress)) return;
        lock (sync)
        {
            if (Load().Remove(ingress.Trim())) Save();
        }
    }

    private HashSet<string> Load()
    {
        if (ids != null) return ids;
        ids = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (path != null && File.Exists(path))
                foreach (var v in JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? [])
                    ids.Add(v);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return ids;
    }

    private void Save()
    {
        if (path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(Load().ToArray()));
            // Writing a temp file and then moving it over the target means the file never holds a
            // half-written list.
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
