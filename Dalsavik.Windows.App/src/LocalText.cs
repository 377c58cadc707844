/*
 * Resolves user-visible text for the effective language, either the chosen code or the system
 * culture mapped through AppLanguage. Locale tables are read from bundled JSON assets on first use
 * and cached per code. Lookups fall back to English and then to the key itself. Country names,
 * protocol labels, error-to-key mapping and placeholder formatting are all built on T.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Platform;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public static class LocalText
{
    public sealed record Choice(string Code, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Cache keyed by language code. A code without an asset is stored as an empty table, so the
    /// existence check runs once per code.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new();
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> CountryNames = new(() =>
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(AssetLoader.Open(new Uri("avares://Dalsavik.Windows/Assets/CountryNames.json")))!);

    public static string Language { get; set; } = "system";
    public static readonly string[] Languages = AppLanguage.Supported;
    public static Func<string> SystemCulture { get; set; } = () => CultureInfo.CurrentUICulture.Name;
    /// <summary>
    /// The value "system" follows the current UI culture each time it is read, because
    /// SystemCulture is called on every access.
    /// </summary>
    public static string Effective => Language == "system" ? AppLanguage.Resolve(SystemCulture()) : Language;
    public static bool RightToLeft => AppLanguage.RightToLeft(Effective);
    /// <summary>
    /// Ukrainian maps to "ua", and any other language apart from ru and de maps to "en".
    /// </summary>
    public static string WebsiteLanguage => Effective switch { "ru" => "ru", "de" => "de", "uk" => "ua", _ => "en" };

    /// <summary>
    /// The lookup uses the upper-cased code in the effective language's table only, with no English
    /// fallback. With "de" effective, "fr" looks up "FR", then falls back to fallback and then to
    /// the code. A null code yields the localized "auto" text.
    /// </summary>
    public static string CountryName(string code, string? fallback = null) =>
        code is null ? T("common.auto") : CountryNames.Value.GetValueOrDefault(Effective)?.GetValueOrDefault(code.ToUpperInvariant()) ?? fallback ?? code;

    public static string ProtocolName(string protocol) => protocol switch
    {
        "vless_reality" => "Reality TCP",
        "vless_reality_xhttp" => "Reality XHTTP",
        "hysteria2" => "HY2",
        "vless_ws_tls" => "WS TLS",
        "shadowsocks" => "Shadowsocks",
        _ => T("common.auto")
    };

    /// <summary>
    /// "system" always comes first, followed by each supported code labelled with its native name.
    /// </summary>
    public static Choice[] Choices() => new[] { new Choice("system", T("settings.language.system")) }
        .Concat(Languages.Select(code => new Choice(code, AppLanguage.NativeName(code)))).ToArray();

    public static string Error(Exception error)
    {
        // Arm order matters. API failures, network errors and LocalFailure keys win first. An
        // InvalidDataException whose message already is a login or support key is used as is. Only
        // after that do the listed types go through DesktopErrorText.
        var key = error switch
        {
            ApiFailure api => DesktopErrorText.Key(api.Code, api.Status, api.Path),
            System.Net.Http.HttpRequestException or TaskCanceledException => "desktop.error.network",
            _ when LocalFailure.TextKey(error) is { } localKey => localKey,
            System.IO.InvalidDataException invalid when invalid.Message.StartsWith("login.validation.", StringComparison.Ordinal) || invalid.Message.StartsWith("support.", StringComparison.Ordinal) => invalid.Message,
            InvalidOperationException or PlatformNotSupportedException or System.IO.IOException or System.IO.InvalidDataException => DesktopErrorText.Key(error.Message),
            _ => "api.error.request_failed"
        };
        return T(key);
    }

    public static string F(string key, params object[] args)
    {
        var nextArgument = 0;
        // "%%" becomes "%". "%@" and "%d" take arguments in sequence, and "%N$@" takes the Nth
        // argument (1-based) without advancing the sequence. With args ("a","b"), "%2$@ of %@"
        // gives "b of a". An out-of-range or zero position gives an empty string. Values are
        // formatted with the invariant culture.
        return System.Text.RegularExpressions.Regex.Replace(T(key), "%%|%(?:(\\d+)\\$)?[@d]", match =>
        {
            if (match.Value == "%%") return "%";
            var index = match.Groups[1].Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) - 1 : nextArgument++;
            return index >= 0 && index < args.Length ? Convert.ToString(args[index], CultureInfo.InvariantCulture) ?? "" : "";
        });
    }

    public static string T(string key)
    {
        // Lookup order is effective language, then English, then the raw key, so a missing entry
        // shows its key instead of failing.
        return Lookup(Effective, key) ?? Lookup("en", key) ?? key;

        static string? Lookup(string code, string key)
        {
            if (!Tables.TryGetValue(code, out var table))
            {
                var uri = new Uri($"avares://Dalsavik.Windows/Assets/Locales/{code}.json");
                table = AssetLoader.Exists(uri) ? JsonSerializer.Deserialize<Dictionary<string, string>>(AssetLoader.Open(uri))! : [];
                Tables[code] = table;
            }
            return table.GetValueOrDefault(key);
        }
    }
}
