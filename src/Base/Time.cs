/*
 * Unix time from the UTC clock; Convert.ToInt64 rounds to the nearest value, so 1.6 seconds gives
 * 2.
 */
using System;

namespace dalroren.Base
{
	public sealed class Time
	{
		public static long GetClientTimeMS()
		{
			return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
		}

		public static long GetClientTime()
		{
			return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
		}
	}
}
