/*
 * Converts between DateTime values and unsigned whole-second counts measured from one fixed UTC
 * reference instant; GetDateTimeOrNull treats zero as having no value.
 */
using System;

namespace OpenOCD.NVM
{
	public static class Timestamp
	{
		public static uint CurrentTimestamp()
		{
			DateTime referenceTime = new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			DateTime currentTime = DateTime.UtcNow;

			// The cast drops the fraction of TotalSeconds, so 59.9 seconds past the reference
			// gives 59.
			return (uint)(currentTime.Subtract(referenceTime).TotalSeconds);
		}

		public static uint GetTimestamp(DateTime time)
		{
			DateTime referenceTime = new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			return (uint)(time.Subtract(referenceTime).TotalSeconds);
		}

		public static DateTime GetDateTime(uint timestamp)
		{
			DateTime referenceTime = new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			return referenceTime.AddSeconds(timestamp);
		}

		public static DateTime? GetDateTimeOrNull(uint timestamp)
		{
			// Zero maps to null, so the reference instant itself can't be told apart from an unset
			// timestamp here.
			if(timestamp == 0)
				return null;

			DateTime referenceTime = new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			return referenceTime.AddSeconds(timestamp);
		}
	}
}
