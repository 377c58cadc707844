/*
 * Reduces an exception to a short code and treats it as a local failure when the code is in a
 * fixed set. It then decides whether to stop retrying and which message key to show.
 */
using System;
using System.Collections.Generic;
namespace Dalsavik.Windows.Core
{
	public static class LocalFailure
	{
		public static readonly IReadOnlySet<string> Codes = new HashSet<string>(StringComparer.Ordinal) { "tun_not_ready", "tun_runtime_exited", "outbound_interface_missing", "outbound_route_missing", "tunnel_service_unavailable", "service_closed", "runtime_start_failed", "runtime_integrity_failed", "runtime_manifest_missing", "socket_NoBufferSpaceAvailable" };
		public const int Tries = 2;
		public static string Code(Exception ex)
		{
			// Uses a TunnelConnectFailure's non-null Detail, otherwise a description of the
			// exception, and takes the head of that text.
			return TunnelFailureDetail.Head(((ex as TunnelConnectFailure)?.Detail) ?? TunnelFailureDetail.Describe(ex));
		}
		public static bool Is(Exception ex)
		{
			return Codes.Contains(Code(ex));
		}
		public static bool StopsAttempt(Exception ex, int localFailuresSoFar)
		{
			// With Tries at 2, local failure counts of 0 and 1 still allow another attempt.
			return Is(ex) && localFailuresSoFar >= Tries;
		}
		public static string TextKey(Exception ex)
		{
			if (!Is(ex))
			{
				return null;
			}
			// Non-local failures give null, and only tunnel_service_unavailable maps to the
			// service key.
			return (Code(ex) == "tunnel_service_unavailable") ? "desktop.error.service" : "desktop.error.local";
		}
	}
}
