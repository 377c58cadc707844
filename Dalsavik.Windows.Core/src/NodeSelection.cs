/*
 * Picks a node id from a JSON node list for a region. It matches on country first, then on the
 * region's tier.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public static class NodeSelection {
    public static long? ForRegion(Region? region, JsonArray nodes) {
        if (region is null) return null;
        var sameCountry = nodes.OfType<JsonObject>()
            .Where(n => string.Equals(JsonFields.String(n, "country"), region.Country, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A premium region accepts nodes whose min_tier is boost or premium. Other tiers need an
        // exact match, and a missing min_tier counts as free.
        var selected = sameCountry.FirstOrDefault(n => region.Tier == "premium" ? JsonFields.String(n, "min_tier") is "boost" or "premium" : (JsonFields.String(n, "min_tier") ?? "free" ) == region.Tier);
        if (selected is null)
            return region.Tier == "premium" ? sameCountry.FirstOrDefault(n => (JsonFields.String(n, "min_tier") ?? "free") == "free") is { } fallback ? JsonFields.Long(fallback, "id") : null : null;
        return JsonFields.Long(selected, "id");
    }
}
