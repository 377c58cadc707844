using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;
/// Pure transformation from public server catalog to the premium picker/upsell state.
public static class PremiumPlans
{
    public static readonly string[] Periods = ["1m", "3m", "1y"];
    /// Yearly remains the upsell's primary action; users can also choose another advertised term.
    public const string BestPeriod = "1y";

    /// <summary>
    /// Only a plain positive decimal is accepted; signs, thousands separators and exponents fail,
    /// and zero is rejected.
    /// </summary>
    public static decimal? Amount(JsonNode? catalog, string period)
    {
        if (catalog?["plans"]?[period]?["usd_amount"] is not JsonValue value ||
            !decimal.TryParse(value.TryGetValue<string>(out var text) ? text : value.ToJsonString(),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var amount) ||
            amount <= 0)
        {
            return null;
        }
        return amount;
    }

    /// User-facing dollar price from the catalog; null when the period has no valid amount.
    public static string? Price(JsonNode? catalog, string period)
        => Amount(catalog, period) is { } amount
            ? "$" + amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// A missing, unknown or unpriced choice falls back to the first priced period in Periods
    /// order, or null if none is priced.
    /// </summary>
    public static string? Selected(JsonNode? catalog, string? wanted)
        => wanted is not null && Periods.Contains(wanted) && Amount(catalog, wanted) is not null
            ? wanted : Periods.FirstOrDefault(p => Amount(catalog, p) is not null);

    /// <summary>One row of the plan picker: the price as Label, the period as Code and Title.</summary>
    public sealed record PremiumPlanChoice(string Label, string Code, string Title, bool IsSelected, bool IsEnabled);

    /// <summary>
    /// The priced periods in Periods order. The wanted one (or the first priced) is selected, and
    /// none can be picked while a checkout is busy.
    /// </summary>
    public static IReadOnlyList<PremiumPlanChoice> Choices(JsonNode? catalog, string? wanted, bool busy)
        => Periods.Where(p => Amount(catalog, p) is not null)
            .Select(p => new PremiumPlanChoice(Price(catalog, p)!, p, p, p == Selected(catalog, wanted), !busy)).ToList();

    /// A timestamp from the backend; null when there is no parsable expiry.
    public static DateTimeOffset? Until(string? raw)
        => DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var value) ? value : null;

    /// A real start needs arrival after an empty state, or a longer expiry than before, not normal
    /// launch revalidation.
    public static bool Arrived(bool wasPremium, DateTimeOffset? untilBefore, bool premium, DateTimeOffset? until)
        => premium && (!wasPremium || until is { } a && (untilBefore is not { } b || a > b.AddMinutes(1)));

    /// Non-nil only for timed premium that has not expired; lifetime intentionally has no countdown.
    public static (string Key, object[] Args)? Remaining(DateTimeOffset? until, DateTimeOffset now)
    {
        if (until is not { } expiry || expiry <= now)
            return null;
        // Partial seconds are dropped. For example, 90,061 s shows 1 day 1 hour with the minute
        // dropped, and under 60 s shows 0 minutes.
        var seconds = (long)(expiry - now).TotalSeconds;
        var days = seconds / 86_400;
        var hours = seconds % 86_400 / 3_600;
        var minutes = seconds % 3_600 / 60;
        if (days > 0)
            return ("plans.duration_days_hours_fmt", [days, hours]);
        if (hours > 0)
            return ("plans.duration_hours_minutes_fmt", [hours, minutes]);
        return ("plans.duration_minutes_fmt", [minutes]);
    }
}
