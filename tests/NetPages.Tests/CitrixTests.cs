using System.IO;
using System.Web;
using Quamelor.MobileAdmin;
using Xunit;

namespace NetPages.Tests
{
	public class CitrixTests : NetPageTest
	{
		[Fact]
		public void ListsTheSessionsAndShowsOne()
		{
			Assert.Contains("\"1 - ICA-tcp#1 (jsmith)\"", Page<Citrix>("method=DisplaySessions"));
			string page = Page<Citrix>("method=DisplaySession&SessionID=1");
			Assert.Contains("value=\"Outlook\"", page);
			Assert.Contains("value=\"00:25\"", page);
		}

		[Fact]
		public void ShowsTheSessionsClient()
		{
			string page = Page<Citrix>("method=DisplaySessionInfo&SessionID=1");
			Assert.Contains("value=\"B60E64DD\"", page);
			Assert.Contains("value=\"1024 x 768\"", page);
		}

		[Fact]
		public void ListsAndEndsTheSessionsProcesses()
		{
			Assert.Contains("\"1612 - explorer.exe\"", Page<Citrix>("method=DisplaySessionProcesses&SessionID=1"));
			Assert.Contains(L("Process Terminated", "1612"), Page<Citrix>("method=TerminateProcess&SessionID=1&pid=1612", "command", "terminate"));
			Assert.DoesNotContain("explorer.exe", Page<Citrix>("method=DisplaySessionProcesses&SessionID=1"));
		}

		[Fact]
		public void DisconnectsLogsOffAndResetsSessions()
		{
			Assert.Contains(L("Citrix.Disconnected", "ICA-tcp#1"), Page<Citrix>("method=DisconnectSession&SessionID=1", "command", "disconnect"));
			Assert.Contains(L("Loged off", "ICA-tcp#2"), Page<Citrix>("method=LogoffSession&SessionID=2", "command", "logoff"));
			Assert.Contains(L("Session reset", "ICA-tcp#3"), Page<Citrix>("method=ResetSession&SessionID=3", "command", "reset"));
			string sessions = Page<Citrix>("method=DisplaySessions");
			Assert.Contains("ICA-tcp#1", sessions);
			Assert.DoesNotContain("ICA-tcp#2", sessions);
			Assert.DoesNotContain("ICA-tcp#3", sessions);
			Assert.Contains("SessionState=\"4\"", File.ReadAllText(DataFile));
		}

		[Fact]
		public void SendsAMessageToASession()
		{
			Assert.Contains(L("Message sent"), Page<Citrix>("method=SendMessage&SessionID=1", L("Message"), "Back in 5", L("Title"), "Admin"));
			Assert.Contains("Message=\"Back in 5\"", File.ReadAllText(DataFile));
		}

		[Fact]
		public void ListsTheLicencePoolsAndAPoolsLicences()
		{
			Assert.Contains("\"Presentation Server Enterprise - 10%\"", Page<Citrix>("method=DisplayLicensePools"));
			string pool = "\\\\SAMPLESRV\\root\\CitrixLicensing:Citrix_GT_License_Pool.PLD=\"MPS_ENT_CCU\",LicenseType=\"NFR\"";
			Assert.Contains("value=\"" + L("LicenseType-NFR") + "\"", Page<Citrix>("method=DisplayLicensePool&path=" + HttpUtility.UrlEncode(pool)));
			string licences = Page<Citrix>("method=DisplayLicenses&path=" + HttpUtility.UrlEncode(pool));
			Assert.Contains("CTX-2001", licences);
			Assert.DoesNotContain("CTX-1001", licences);
		}
	}
}
