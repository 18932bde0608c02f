namespace Quamelor.MobileAdmin
{
using System;
using System.Management;

/// <summary>
/// Finds the accounts and groups whose name holds a search text, as the managed server knows them through WMI
/// (Win32_Account): its own, or with a domain controller given, those of its domain. Each is listed for picking as
/// a trustee, its value "&lt;SID&gt;,&lt;ACE type&gt;".
/// </summary>
public class TrusteeList : WMIPage
{
	/// <summary>The SID of the last account listed.</summary>
	public string	lastAddedSID;

	public TrusteeList(WMIPage basePage) : base(basePage)
	{
	}

	public void	ListTrustees(string server, string search, int aceType, XmlList list, out bool err, out bool redirect, out string path)
	{
		err = false;
		redirect = false;
		path = null;
		try
		{
			string local = server == null ? "True" : "False";
			foreach ( ManagementObject account in GetManagementObjectSet("select Name, Domain, SID from Win32_Account where LocalAccount = '" + local + "'") )
			{
				string name = (string) account["Name"];
				if ( search != null && name.ToLower().IndexOf(search.ToLower()) < 0 )
				{
					continue;
				}
				lastAddedSID = (string) account["SID"];
				list.AddItem(account["Domain"] + "\\" + name, null, null, lastAddedSID + "," + aceType);
			}
		}
		catch (ManagementException)
		{
			err = true;
		}
	}
}
}
