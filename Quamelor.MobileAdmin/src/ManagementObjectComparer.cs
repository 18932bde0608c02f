using System;
using System.Collections;
using System.Management;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Orders WMI objects by the value of one property (a missing value first).
	/// </summary>
	public class ManagementObjectComparer : IComparer
	{
		private string property;

		public ManagementObjectComparer(string property)
		{
			this.property = property;
		}

		public int Compare(object x, object y)
		{
			return Comparer.Default.Compare(((ManagementBaseObject)x)[property], ((ManagementBaseObject)y)[property]);
		}
	}
}
