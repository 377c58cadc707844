using System.Globalization;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

/// <summary>A campaign's offer with the server's own copy, keyed by field ("title", "sub", "cta", "fine", …).</summary>
public record PromoOffer(string OfferId, string Kind, string? Period, bool IsGift, int DiscountPercent, DateTimeOffset? EndsAt,
    IReadOnlyDictionary<string, string> Texts);

/// <summary>The save offer from billing/save-offer, with its hero lines.</summary>
public sealed record SaveOffer(string OfferId, string Kind, string? Period, bool IsGift, int DiscountPercent, DateTimeOffset? EndsAt,
    IReadOnlyDictionary<string, string> Texts, string? HeroTitle, string? HeroSubtitle)
    : PromoOffer(OfferId, Kind, Period, IsGift, DiscountPercent, EndsAt, Texts)
{
    /// <summary>The offer under "offer" (or the reply itself); null when there is none or it has no id.</summary>
    public static SaveOffer? Parse(JsonNode? reply)
    {
        if ((reply?["offer"] ?? reply) is not JsonObject offer || JsonFields.String(offer, "offer_id") is not { Length: > 0 } id) return null;
        Dictionary<string, string> texts = [];
        foreach (var (key, value) in offer["texts"] as JsonObject ?? [])
            if (value is JsonValue text && text.TryGetValue(out string? copy) && copy.Length > 0) texts[key] = copy;
        return new SaveOffer(id, JsonFields.String(offer, "kind") ?? "promo", JsonFields.String(offer, "period"), JsonFields.Bool(offer, "is_gift"),
            (int)Math.Clamp(JsonFields.Long(offer, "discount_percent"), 0, 100), PremiumPlans.Until(JsonFields.String(offer, "ends_at")), texts,
            JsonFields.String(offer, "hero_title"), JsonFields.String(offer, "hero_subtitle"));
    }
}

/// <summary>An amount in a currency; US dollars print as "$4.99".</summary>
public sealed record Money(decimal Amount, string Currency)
{
    /// <summary>A catalog amount such as "4.99"; null when missing or not a positive plain decimal.</summary>
    public static Money? Usd(string? amount)
        => decimal.TryParse(amount, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) && value > 0 ? new Money(value, "USD") : null;

    public override string ToString() => (Currency == "USD" ? "$" : Currency + " ") + Amount.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>When the save offer is fetched, shown and popped up, and how its copy is filled.</summary>
public static class PromoCampaignPolicy
{
    public static readonly TimeSpan FetchInterval = TimeSpan.FromMinutes(30);
    // Percent-off claims are not shown in the EU; the plain campaign copy is used there.
    private static readonly HashSet<string> Eu = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE"
    };

    public static string Path(string locale, string? source)
        => RoutePlanner.Query("billing/save-offer", new Dictionary<string, string?> { ["locale"] = locale, ["source"] = source });

    /// <summary>A push or the plans screen asks at once; otherwise at most every FetchInterval.</summary>
    public static bool ShouldFetch(string? source, DateTimeOffset? fetchedAt, DateTimeOffset now)
        => source is "push" or "plans" || fetchedAt is not { } at || now - at >= FetchInterval;

    public static bool ShowsDiscountPercent(SaveOffer offer, string? region)
        => !offer.IsGift && offer.DiscountPercent > 0 && (region == null || !Eu.Contains(region));

    /// <summary>Offers are for accounts without premium, until they end.</summary>
    public static SaveOffer? Visible(SaveOffer? offer, bool premium, DateTimeOffset now)
        => offer != null && !premium && (offer.EndsAt is not { } ends || ends > now) ? offer : null;

    /// <summary>Once a session, unless a push asks for it.</summary>
    public static bool ShouldAutoPopup(SaveOffer? visible, bool shown, bool push) => visible != null && (push || !shown);

    /// <summary>The last day the offer holds, in the reader's culture; the end instant itself belongs to the next day.</summary>
    public static string? LastDay(PromoOffer offer, CultureInfo culture)
        => offer.EndsAt is { } ends ? ends.AddTicks(-1).ToLocalTime().ToString("d MMMM", culture) : null;

    /// <summary>The server's copy for a field with {price}, {regular} and {until} filled; null when missing or a value is lacking.</summary>
    public static string? ServerText(PromoOffer offer, string field, Money? price, Money? regular, DateTimeOffset? lastDay)
    {
        if (offer.Texts.GetValueOrDefault(field) is not { Length: > 0 } text) return null;
        foreach (var (name, value) in new[] { ("{price}", price?.ToString()), ("{regular}", regular?.ToString()), ("{until}", lastDay?.AddTicks(-1).ToLocalTime().ToString("d MMMM", CultureInfo.CurrentCulture)) })
            if (text.Contains(name)) text = value is null ? "" : text.Replace(name, value);
        return text.Length > 0 ? text : null;
    }
}
