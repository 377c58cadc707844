/*
 * Polls the given ready and exited checks every 100 ms until the runtime is ready, exits or runs
 * out of time. On failure it throws an IOException whose message is a code also listed in
 * LocalFailure.Codes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace Dalsavik.Windows.Core
{
	public static class TunReadiness
	{
		public static readonly TimeSpan Limit = TimeSpan.FromSeconds(12.0);
		public static readonly TimeSpan Step = TimeSpan.FromMilliseconds(100.0);
		public static async Task Wait(Func<bool> ready, Func<bool> exited, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct, TimeSpan? limit = null)
		{
			// The default 12 s gives 120 polls, 250 ms rounds up to 3, and a zero limit skips
			// straight to the final check.
			int steps = (int)Math.Ceiling((limit ?? Limit).TotalMilliseconds / Step.TotalMilliseconds);
			for (int i = 0; i < steps; i++)
			{
				if (ready())
				{
					return;
				}
				if (exited())
				{
					throw new IOException("tun_runtime_exited");
				}
				await delay(Step, ct);
			}
			// One last check after the final delay, where readiness still wins over exit.
			if (!ready())
			{
				throw new IOException(exited() ? "tun_runtime_exited" : "tun_not_ready");
			}
		}
	}
}
