using System;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// The file browser page; here only its size text, which the system information page shows too.
	/// </summary>
	public class FileBrowser
	{
		/// <summary>
		/// A size in bytes as text in the largest unit that keeps it at 1 or more, e.g. 1536 gives "1.5 KB".
		/// </summary>
		public static string formatSize(ulong size)
		{
			string[] units = { "bytes", "KB", "MB", "GB", "TB" };
			double value = size;
			int unit = 0;
			while (value >= 1024 && unit < units.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			return value.ToString(unit == 0 ? "0" : "0.#") + " " + units[unit];
		}
	}
}
