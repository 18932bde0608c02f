using System;

namespace GalriVio
{
	/// <summary>
	/// Dates as the server sends them: Java time, milliseconds since 1970-01-01.
	/// </summary>
	public class ConvertUtil
	{
		static readonly DateTime epoch = new DateTime(1970, 1, 1);

		public static DateTime JavaToDateTime(long millis)
		{
			return epoch.AddMilliseconds(millis);
		}

		public static long DateTimeToJava(DateTime date)
		{
			return (long)(date - epoch).TotalMilliseconds;
		}
	}
}
