using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

/// <summary>
/// The control-plane base addresses, healthiest first. The built-in list comes from the
/// DALSAVIK_CONTROL_PLANE setting (addresses separated by ';' or ','); the routes manifest adds
/// more, and the last endpoint that answered leads. The state is kept in the file at path.
/// </summary>
public sealed class EndpointBook
{
    public const string Setting = "DALSAVIK_CONTROL_PLANE";
    private readonly object gate = new();
    private readonly string? path;
    private List<Uri> known;
    private DateTimeOffset refreshAfter = DateTimeOffset.MinValue;

    public EndpointBook(Uri[]? baseUrls, string? path)
    {
        this.path = path;
        known = (baseUrls?.Select(x => x.AbsoluteUri) ?? Configured()).Select(Normal).OfType<Uri>().Distinct().ToList();
        if (path is null || !File.Exists(path)) return;
        try
        {
            var saved = JsonNode.Parse(File.ReadAllText(path));
            // Saved endpoints lead, in their saved order; the built-in ones stay behind them.
            known = JsonFields.Array(saved, "endpoints").Select(x => Normal(x?.GetValue<string>())).OfType<Uri>()
                .Concat(known).Distinct().ToList();
            if (DateTimeOffset.TryParse(JsonFields.String(saved, "refresh_after"), out var due)) refreshAfter = due;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { }
    }

    private static IEnumerable<string> Configured()
        => (Environment.GetEnvironmentVariable(Setting) ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // Every endpoint receives the bearer token and becomes a trusted image host, so only https
    // without user info is kept. A missing trailing slash is added so relative paths join.
    private static Uri? Normal(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo)
            ? new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/")
            : null;

    public Uri[] Ordered()
    {
        lock (gate) return [.. known];
    }

    public void Succeeded(Uri endpoint)
    {
        lock (gate)
        {
            var index = known.IndexOf(endpoint);
            if (index <= 0) return;
            known.RemoveAt(index);
            known.Insert(0, endpoint);
            Save();
        }
    }

    /// <summary>
    /// Merges the manifest's api_endpoints behind the current ones and schedules the next
    /// refresh from refresh_after_s (six hours when absent).
    /// </summary>
    public void Apply(JsonNode manifest, DateTimeOffset now)
    {
        lock (gate)
        {
            known = known.Concat(JsonFields.Array(manifest, "api_endpoints").Select(x => Normal(x is JsonValue v && v.TryGetValue(out string? s) ? s : null)).OfType<Uri>())
                .Distinct().ToList();
            var seconds = JsonFields.Long(manifest, "refresh_after_s");
            refreshAfter = now + TimeSpan.FromSeconds(seconds is > 0 and < 7 * 86400 ? seconds : 6 * 3600);
            Save();
        }
    }

    public TimeSpan RefreshIn(DateTimeOffset now)
    {
        lock (gate) return refreshAfter == DateTimeOffset.MinValue ? TimeSpan.Zero : refreshAfter - now;
    }

    private void Save()
    {
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var saved = new JsonObject
            {
                ["endpoints"] = new JsonArray(known.Select(x => (JsonNode)x.AbsoluteUri).ToArray()),
                ["refresh_after"] = refreshAfter.ToString("O"),
            };
            File.WriteAllText(path + ".tmp", saved.ToJsonString());
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
