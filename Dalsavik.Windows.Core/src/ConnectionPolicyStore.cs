/*
 * Picks a connection policy by network country and keeps server-sent per-country overrides plus
 * the last reported client country, optionally persisted in a JSON file. Each public member first
 * loads that file once, then reads state under the same lock. Remember replaces the overrides and
 * remembered country from a recommendation and rewrites the file. Resolve takes the country's
 * override entry, else the "default" entry, and layers it over a built-in profile.
 */
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public sealed class ConnectionPolicyStore
{
    private readonly string? file;
    private readonly object sync = new();
    private JsonObject overrides = [];
    private string? lastClientCountry;
    private bool loaded;

    public ConnectionPolicyStore(string? path = null)
    {
        file = path;
    }

    public static readonly HashSet<string> ChinaTimeZones = new(StringComparer.OrdinalIgnoreCase)
    {
        "China Standard Time", "Asia/Shanghai", "Asia/Urumqi", "Asia/Chongqing", "Asia/Harbin", "Asia/Kashgar"
    };

    public static readonly HashSet<string> LongHaulCountries = new(StringComparer.OrdinalIgnoreCase)
    {
        "CN"
    };

    /// <summary>
    /// A China time zone wins over any reported country. Otherwise the first of client, then policy
    /// country that trims and upper-cases to two ASCII letters is used, e.g. " de " gives "DE"
    /// while "DEU" is skipped. Null means none qualified.
    /// </summary>
    public static string? NetworkCountry(string? clientCountry, string? policyCountry, string? timeZoneId)
    {
        if (timeZoneId is not null && ChinaTimeZones.Contains(timeZoneId)) return "CN";
        foreach (var value in new[] { clientCountry, policyCountry })
        {
            var country = value?.Trim().ToUpperInvariant() ?? "";
            if (country.Length == 2 && country.All(char.IsAsciiLetterUpper)) return country;
        }
        return null;
    }

    // `country` is the network code computed by NetworkCountry; a country without
    // its own entry uses the plain `default` entry.
    public static ConnectionPolicy Resolve(string? country, JsonObject? overrides)
    {
        // Example: country "CN" with overrides holding only "default" selects "default". The
        // profile then comes from that entry, or falls back to long_haul because CN is in
        // LongHaulCountries.
        var selected = country is not null && overrides?[country] is JsonObject ? country : "default";
        var value = overrides?[selected] as JsonObject;
        var profile = (value is null ? null : JsonFields.String(value, "profile")) ??
            (country is not null && LongHaulCountries.Contains(country) ? "long_haul" : "standard");
        return value is null ? ConnectionPolicy.BuiltIn(profile) : ConnectionPolicy.Apply(value, ConnectionPolicy.BuiltIn(profile));
    }

    public ConnectionPolicy Current(string? clientCountry = null, string? timeZoneId = null)
    {
        // A two-character environment value forces the country, bypassing time zone and reported
        // country. Values of any other length are ignored.
        var qa = Environment.GetEnvironmentVariable("DALSAVIK_QA_NETWORK_COUNTRY");
        Load();
        lock (sync) return Resolve(qa is { Length: 2 } ? qa.ToUpperInvariant() : NetworkCountry(clientCountry ?? lastClientCountry, null, timeZoneId ?? TimeZoneInfo.Local.Id), overrides);
    }

    public string? LastClientCountry { get { Load(); lock (sync) return lastClientCountry; } }

    public string? NetworkCountryNow(string? clientCountry = null)
    {
        Load(); lock (sync) return NetworkCountry(clientCountry ?? lastClientCountry, null, TimeZoneInfo.Local.Id);
    }

    public void Remember(JsonNode? recommendation)
    {
        if (recommendation is null) return;
        Load();
        lock (sync)
        {
            if (recommendation["connection_policies"] is JsonObject incoming)
            {
                // Non-object entries are dropped and keys are upper-cased, with any casing of
                // default stored as "default", so Resolve's lookups match NetworkCountry output.
                var clean = new JsonObject();
                foreach (var (key, value) in incoming)
                    if (value is JsonObject item)
                        clean[key.Equals("default", StringComparison.OrdinalIgnoreCase) ? "default" : key.ToUpperInvariant()] = item.DeepClone();
                // A recommendation without connection_policies keeps the existing overrides.
                overrides = clean;
            }
            // With no time zone passed, only a valid two-letter client_country replaces the
            // remembered one. An invalid or missing value leaves it unchanged.
            if (NetworkCountry(JsonFields.String(recommendation, "client_country"), null, null) is { } country) lastClientCountry = country;
            Save();
        }
    }

    private void Load()
    {
        lock (sync) {
            if (loaded) return;
            // Set before reading, so a missing or unreadable file is not tried again. A read or
            // parse error keeps the empty starting state.
            loaded = true;
            if (file is null || !File.Exists(file)) return;
            try
            {
                var saved = JsonNode.Parse(File.ReadAllText(file));
                overrides = saved?["overrides"]?.DeepClone() as JsonObject ?? [];
                lastClientCountry = NetworkCountry(JsonFields.String(saved, "client_country"), null, null);
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        }
    }

    private void Save()
    {
        if (file is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var saved = new JsonObject { ["overrides"] = overrides.DeepClone(), ["client_country"] = lastClientCountry };
            // Writing to a .tmp file and moving it over the target means an interrupted write
            // leaves the previous file in place. Errors are swallowed, and the in-memory state
            // stays in use.
            File.WriteAllText(file + ".tmp", saved.ToJsonString());
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
