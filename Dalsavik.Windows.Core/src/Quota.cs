/*
 * Parses a plan quota from JSON and answers whether a boost is running, what fraction of the
 * allowance is left, and whether a connection may start.
 */
using System;
using System.Text.Json.Nodes;
namespace Dalsavik.Windows.Core
{
	public sealed record Quota(string Plan, long UsedBytes, long? LimitBytes, long? RemainingBytes, bool Exhausted, bool Enforced, string ResetsAt)
	{
		public string BoostUntil { get; init; }
		public static Quota Parse(JsonNode node)
		{
			// A missing plan defaults to free and a missing resets_at to an empty string; limit
			// and remaining stay null when absent.
			return new Quota(node.String("plan") ?? "free", node.Long("used_bytes"), (long?)node["limit_bytes"], (long?)node["remaining_bytes"], node.Bool("exhausted"), node.Bool("enforced"), node.String("resets_at") ?? "")
			{
				BoostUntil = node.String("boost_until")
			};
		}
		public DateTimeOffset? BoostActiveUntil(DateTimeOffset now)
		{
			// Premium plans never report a boost; a timestamp without an offset is read as UTC,
			// and one at or before now counts as ended.
			if (Plan == "premium" || !DateTimeOffset.TryParse(BoostUntil, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed) || parsed <= now)
			{
				return null;
			}
			return parsed;
		}
		public double RemainingFraction
		{
			get
			{
				// Without a positive limit the quota counts as full; 300 used of 1000 gives 0.7,
				// and overuse is clamped to 0.
				if (!LimitBytes.HasValue || LimitBytes.Value <= 0)
				{
					return 1.0;
				}
				return Math.Clamp(1.0 - (double)UsedBytes / (double)LimitBytes.Value, 0.0, 1.0);
			}
		}
		public void RequireConnection()
		{
			// Non-premium plans need RemainingBytes above zero, and a null RemainingBytes fails
			// that test.
			if (Enforced && !Exhausted && (Plan == "premium" || RemainingBytes > 0))
			{
				return;
			}
			throw new InvalidOperationException(Exhausted ? "desktop_quota_exhausted" : "desktop_quota_not_ready");
		}
	}
}
