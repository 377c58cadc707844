/*
 * Creates a random device identity and builds the request object that carries it, with the
 * platform always set to windows.
 */
using System;
using System.Security.Cryptography;
namespace Dalsavik.Windows.Core
{
	public sealed record DeviceIdentity(string DeviceId, string DeviceSecret)
	{
		public static DeviceIdentity Create()
		{
			// The secret is 32 bytes from the cryptographic random generator, written as 64
			// lowercase hex characters.
			return new DeviceIdentity(Guid.NewGuid().ToString(), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
		}
		public object Request(string? region = null)
		{
			// A null region leaves the region field out entirely rather than sending it empty.
			if (region == null)
			{
				return new
				{
					device_id = DeviceId,
					device_secret = DeviceSecret,
					platform = "windows"
				};
			}
			return new
			{
				device_id = DeviceId,
				device_secret = DeviceSecret,
				platform = "windows",
				region
			};
		}
	}
}
