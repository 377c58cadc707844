/*
 * Null-tolerant readers for JsonNode fields that return a fallback instead of throwing when the
 * node or key is missing or holds another kind of value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Dalsavik.Windows.Core
{
	public static class JsonFields
	{
		/// <summary>
		/// Returns null unless the value is a JSON string, so a number like 5 gives null, not "5".
		/// </summary>
		public static string String(this JsonNode node, string key)
		{
			if (node?[key]?.GetValueKind() != JsonValueKind.String)
			{
				return null;
			}
			return node[key].GetValue<string>();
		}
		public static bool Bool(this JsonNode node, string key)
		{
			// Only a literal true counts; the string "true" or the number 1 gives false.
			return node?[key]?.GetValueKind() == JsonValueKind.True;
		}
		public static long Long(this JsonNode node, string key)
		{
			// Reads the value as long first, then as int, and falls back to 0 for strings,
			// fractions or absent keys.
			if (!(node?[key] is JsonValue value))
			{
				return 0L;
			}
			if (value.TryGetValue<long>(out var longValue))
			{
				return longValue;
			}
			if (!value.TryGetValue<int>(out var intValue))
			{
				return 0L;
			}
			return intValue;
		}
		public static JsonArray Array(this JsonNode node, string key)
		{
			// A missing or non-array field yields a new, detached empty array, so callers can
			// iterate without null checks.
			return (node?[key] as JsonArray) ?? new JsonArray();
		}
	}
}
