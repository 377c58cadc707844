/*
 * Describes a server region and whether a user may select it.
 */
using System;
namespace Dalsavik.Windows.Core
{
	public sealed record Region(string Country, string Tier, string Name = null, string Flag = null, bool Locked = false)
	{
		/// <summary>
		/// Country "se" with tier "Free" gives "SE:free".
		/// </summary>
		public string Key => Country.ToUpperInvariant() + ":" + Tier.ToLowerInvariant();
		public bool CanSelect(bool premium)
		{
			if (!Locked)
			{
				if (!premium)
				{
					// Non-premium users need the tier to match lowercase free exactly.
					return Tier == "free";
				}
				return true;
			}
			return false;
		}
	}
}
