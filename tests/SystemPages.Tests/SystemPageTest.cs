using System.IO;
using Pages.Tests;
using Quamelor;
using Quamelor.MobileAdmin;

namespace SystemPages.Tests
{
	/// <summary>
	/// Sends the requests through the work process for the user "admin", who manages the sample server SAMPLESRV of
	/// the WMI stand-in as its Administrator; the server's data file is a copy in the test's install folder.
	/// </summary>
	public abstract class SystemPageTest : PageTest
	{
		protected readonly string DataFile;

		protected SystemPageTest()
		{
			string data = Directory.CreateDirectory(Path.Combine(Home, "wmi")).FullName;
			DataFile = Path.Combine(data, "SAMPLESRV.xml");
			File.Copy(Path.Combine(Path.GetDirectoryName(typeof(SystemPageTest).Assembly.Location), "WmiData", "SAMPLESRV.xml"), DataFile);
			System.Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", data);
			// One server is licensed: SAMPLESRV takes the place of PageTest's localhost.
			File.Delete(Path.Combine(Home, "Servers.config"));
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("SAMPLESRV"));
			ServerSettings.Instance.AddServerUser("admin", "SAMPLESRV");
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetCredentials("SAMPLESRV", "Administrator", "Sample#2008");
			admin.Save();
		}

		protected string Page<T>(string query, params string[] form) where T : BasePage
		{
			return Send<T>("server=SAMPLESRV&" + query, form);
		}
	}
}
