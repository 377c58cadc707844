/*
 * Builds the ordered list of permit and block rules for the kill switch. It makes four groups:
 * IPv4 outbound, IPv4 inbound, IPv6 outbound, IPv6 inbound. Each group permits the chosen
 * programs, loopback, the tunnel's local address, fixed remote ports and optional address ranges
 * and hosts. Each group then ends with one block-all rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
namespace Dalsavik.Windows.Core
{
	public static class KillSwitchRules
	{
		public const string TunnelV4 = "172.30.77.1";
		public const string TunnelV6 = "fdfe:dcba:7777::1";
		public readonly static string[] PrivateV4 = new string[5]
		{
			"10.0.0.0/8",
			"172.16.0.0/12",
			"192.168.0.0/16",
			"169.254.0.0/16",
			"224.0.0.0/4"
		};
		public readonly static string[] HousekeepingV6 = new string[2]
		{
			"fe80::/10",
			"ff00::/8"
		};
		public readonly static string[] PrivateV6 = new string[1] { "fc00::/7" };
		public static IReadOnlyList<KillSwitchRule> Build(IEnumerable<string> programs, bool localDirect, IEnumerable<string> extraHosts = null)
		{
			// Blank paths are dropped and duplicates removed case-insensitively, so C:\A.exe and
			// c:\a.exe give one rule per group.
			string[] apps = programs.Where((string p) => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
			// Extra hosts are trimmed and kept only if they parse as IPv4 addresses; after exact
			// de-duplication only the first 8 remain, and a null argument means none.
			string[] extra = (from h in extraHosts ?? Array.Empty<string>()
				select h.Trim() into h
				where IPAddress.TryParse(h, out var address) && address.AddressFamily == AddressFamily.InterNetwork
				select h).Distinct().Take(8).ToArray();
			// With one program, localDirect false and no extra hosts, the groups hold 6, 5, 8 and
			// 7 rules, 26 in all.
			var list = new List<KillSwitchRule>();
			foreach (bool v6 in new bool[2] { false, true })
			{
				foreach (bool inbound in new bool[2] { false, true })
				{
					foreach (string path in apps)
					{
						list.Add(new KillSwitchRule(v6, inbound, Permit: true, "app", path));
					}
					list.Add(new KillSwitchRule(v6, inbound, Permit: true, "loopback"));
					list.Add(new KillSwitchRule(v6, inbound, Permit: true, "local", v6 ? TunnelV6 : TunnelV4));
					// Port 53 is permitted only outbound, while port 67 or 547 is permitted in
					// both directions.
					if (!inbound)
					{
						list.Add(new KillSwitchRule(v6, inbound, Permit: true, "remote_port", "53"));
					}
					list.Add(new KillSwitchRule(v6, inbound, Permit: true, "remote_port", v6 ? "547" : "67"));
					if (v6)
					{
						foreach (string net in HousekeepingV6)
						{
							list.Add(new KillSwitchRule(v6, inbound, Permit: true, "remote_net", net));
						}
					}
					// Private ranges are added only when localDirect is set, and IPv6 gets just
					// fc00::/7.
					if (localDirect)
					{
						foreach (string net in v6 ? PrivateV6 : PrivateV4)
						{
							list.Add(new KillSwitchRule(v6, inbound, Permit: true, "remote_net", net));
						}
					}
					if (!v6)
					{
						foreach (string host in extra)
						{
							list.Add(new KillSwitchRule(v6, inbound, Permit: true, "remote", host));
						}
					}
					// The block-all rule comes after all of its group's permits.
					list.Add(new KillSwitchRule(v6, inbound, Permit: false, "all"));
				}
			}
			return list;
		}
	}
}
