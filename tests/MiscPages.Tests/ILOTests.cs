using System;
using System.IO;
using System.Web;
using ILODevice;
using Pages.Tests;
using Quamelor.MobileAdmin;
using Xunit;

namespace MiscPages.Tests
{
	/// <summary>The iLO page through the work process against the iLO device stand-in on localhost:443.</summary>
	public class ILOTests : PageTest
	{
		readonly Device device = new Device(Path.Combine(Path.GetDirectoryName(typeof(Device).Assembly.Location), "ilo.xml"));

		public ILOTests()
		{
			device.Start(443);
		}

		public override void Dispose()
		{
			device.Stop();
			base.Dispose();
		}

		string Page(string query, params string[] form)
		{
			return Send<ILO>("server=localhost&" + query, form);
		}

		string Login(string user, string password)
		{
			return Page("method=DoLogin", "Login name", user, "Password", password);
		}

		[Fact]
		public void LoginIsAskedForThenSaved()
		{
			device.Stop();
			Assert.Contains(L("Please enter your ILO Login name and password"), Page(""));
			Assert.Equal(400, Status);
			Assert.Contains(L("iLO Login name and Password saved."), Login("Administrator", "Sample#2008"));
		}

		[Fact]
		public void WrongLoginIsAnAuthenticationError()
		{
			Login("Administrator", "wrong");
			Assert.Contains(L("User Authentication error"), Page(""));
			Assert.Equal(400, Status);
		}

		[Fact]
		public void APageBeforeTheLoginOffersTheLogin()
		{
			Assert.Matches("<popup title=\"Exception: Authentication Incomplete\"[^>]*method=DisplayLogin", Page("method=DisplayGlobalSettings"));
			Assert.Equal(400, Status);
		}

		[Fact]
		public void SummaryShowsTheDevicesState()
		{
			Login("Administrator", "Sample#2008");
			string home = Page("");
			Assert.Contains(L("Server Power Status: ") + "On", home);
			Assert.Contains(L("iLO IP Address: ") + " 192.0.2.41", home);
			Assert.Contains(L("iLO Name: ") + " ILOSAMPLESRV", home);
			Assert.Contains(L("UID Status: ") + "OFF", home);
			Assert.Contains("iLO FirmWare Version: 1.82", home);
		}

		[Fact]
		public void UserInfoShowsTheLoggedInUserWithoutPassword()
		{
			Login("operator", "operator1");
			string text = Page("method=DisplayGetUserInfo");
			Assert.Contains("USER_NAME Operator", text);
			Assert.Contains("RESET_SERVER_PRIV N", text);
			Assert.DoesNotContain("operator1", text);
		}

		[Fact]
		public void IntegratedManagementLogListsEntriesThatOpen()
		{
			Login("Administrator", "Sample#2008");
			Assert.Contains("label=\"" + L("Integrated Management Log") + "\"", Page("method=DisplayLogs"));
			string list = Page("method=DisplayIManEventLog");
			string info = "Critical\nSystem Power\n12/16/2026 14:31\n12/16/2026 14:31\n1\nSystem Power Supply Failure (Power Supply 2)\n";
			Assert.Contains(HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(info)), list);
			Assert.Contains("Class: System Power\nLast Update: 12/16/2026 14:31", Page("method=DisiManLog&info=" + HttpUtility.UrlEncode(info)));
		}

		[Fact]
		public void ILOEventLogListsEntriesThatOpen()
		{
			Login("Administrator", "Sample#2008");
			string list = Page("method=DisplayiLOEventLog");
			string info = "Caution\n12/17/2026 09:05\n12/17/2026 09:01\n4\nBrowser login failure from 192.0.2.77\n";
			Assert.Contains(HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(info)), list);
			Assert.Contains("Severity: Caution\nLast Update: 12/17/2026 09:05", Page("method=DisiLOLog&info=" + HttpUtility.UrlEncode(info)));
		}

		[Fact]
		public void SettingsShowGlobalAndNetworkValues()
		{
			Login("Administrator", "Sample#2008");
			Assert.Contains(L("Network Settings"), Page("method=DisplaySettings"));
			Assert.Contains("SESSION_TIMEOUT 30\n", Page("method=DisplayGlobalSettings"));
			Assert.Contains("IP_ADDRESS 192.0.2.41\n", Page("method=DisplayNetworkSettings"));
		}

		[Fact]
		public void UIDControlTogglesTheLight()
		{
			Login("Administrator", "Sample#2008");
			Assert.Contains(L("Turn UID On"), Page("method=DisplayUIDControl"));
			Page("method=DoUIDToggle&newState=Yes");
			Assert.Equal("ON", device["//GET_UID_STATUS/@UID"]);
			Assert.Contains(L("Turn UID Off"), Page("method=DisplayUIDControl"));
		}

		[Fact]
		public void PowerControlTurnsTheHostOff()
		{
			Login("Administrator", "Sample#2008");
			Assert.Contains(L("Turn Host Power Off"), Page("method=DisplayPowerControl"));
			Assert.Contains("Host Power turned Off", Page("method=DoPowerToggle&newState=No"));
			Assert.Equal("OFF", device["//GET_HOST_POWER/@HOST_POWER"]);
			Assert.Contains(L("Server Power Status: ") + "Off", Page(""));
			// A refusal by the controller is shown, not reported as done.
			Login("Administrator", "wrong");
			Assert.Contains("User login name was not found", Page("method=DoPowerToggle&newState=Yes"));
			Assert.Equal("OFF", device["//GET_HOST_POWER/@HOST_POWER"]);
		}
	}
}
