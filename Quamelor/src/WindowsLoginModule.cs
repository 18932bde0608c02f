using System;
using System.Runtime.InteropServices;

namespace Quamelor
{
	/// <summary>
	/// Login module "WIN": the user logs in with a Windows account, "DOMAIN\user" or "user" of this
	/// machine, checked by LogonUser. The domain goes to ExtraInfo["WIN"]. Where Windows is missing
	/// (Mono on Linux has no advapi32) there are no Windows accounts and every login is rejected.
	/// </summary>
	public class WindowsLoginModule : PasswordLoginModule
	{
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);

		[DllImport("kernel32.dll")]
		static extern bool CloseHandle(IntPtr handle);

		public WindowsLoginModule(LoginModule module) : base(module) {}

		public override string ModuleID
		{
			get { return Windows; }
		}

		protected override string CheckPassword(ref string username, string password)
		{
			string domain = ".";
			IntPtr token;

			if (username.IndexOf(@"\") > 0)
			{
				domain = username.Substring(0, username.IndexOf(@"\"));
				username = username.Substring(username.IndexOf(@"\") + 1);
			}
			try
			{
				// Logon type 2 is an interactive logon with the default provider 0.
				if (!LogonUser(username, domain, password, 2, 0, out token))
				{
					return GetLocalString("Rejected");
				}
			}
			catch (DllNotFoundException)
			{
				return GetLocalString("Rejected");
			}
			catch (EntryPointNotFoundException)
			{
				return GetLocalString("Rejected");
			}
			CloseHandle(token);
			ExtraInfo[ModuleID] = domain;
			return null;
		}
	}
}
