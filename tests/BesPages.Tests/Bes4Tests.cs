using System;
using System.IO;
using Quamelor;
using Xunit;

namespace BesPages.Tests
{
	/// <summary>The BES 4 jobs: BESUserAdminClient.exe with the administration password the user saved.</summary>
	public class Bes4Tests : BesPageTest
	{
		public Bes4Tests() : base(false)
		{
		}

		[Fact]
		public void AsksForThePasswordAndKeepsOnlyARightOne()
		{
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.RemoveProperty("SAMPLESRV", "BESPassword");
			admin.Save();
			Assert.Contains(L("Password Description"), Bes(""));
			Assert.Equal(400, Status);
			Assert.Contains(L("Invalid password"), Bes("method=DoBES4Password", L("Password"), "wrong"));
			Assert.Contains(L("Password saved"), Bes("method=DoBES4Password", L("Password"), "Sample#2008"));
			Assert.Contains("BES01 (Running)", Bes(""));
		}

		/// <summary>The setting LocalBRKPath runs the client on this machine through cmd.exe (stubs/Wmi/cmd).</summary>
		[Fact]
		public void HomeRunsTheClientOnThisMachineFromTheLocalFolder()
		{
			string bin = Path.GetDirectoryName(typeof(Bes4Tests).Assembly.Location);
			if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin + ":"))
				Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
			MobileAdminSettings.Instance.SetRegValue("LocalBRKPath", Home);
			try
			{
				Assert.Contains("LocalBRKPath", Bes(""));
				MobileAdminSettings.Instance.SetRegValue("LocalBRKPath", Path.GetDirectoryName(BesData));
				Assert.Contains("BES02 (Running)", Bes(""));
			}
			finally
			{
				MobileAdminSettings.Instance.SetRegValue("LocalBRKPath", null);
			}
		}

		[Fact]
		public void ServerPageStopsStartsAndRestartsTheMobileDataService()
		{
			string page = Bes("method=DisplayBES4Server&bes=BES01");
			Assert.Contains("value=\"2216\"", page);
			Assert.Contains(L("Stop MDS"), page);
			Assert.Contains(L("Stop MDS Success", "BES01"), Bes("method=DoBES4StopMDS&bes=BES01", "command", "stopmds"));
			Assert.False(Started("BlackBerry Mobile Data Service"));
			Assert.Contains(L("Start MDS"), Bes("method=DisplayBES4Server&bes=BES01"));
			Assert.Contains(L("Start MDS Success", "BES01"), Bes("method=DoBES4StartMDS&bes=BES01", "command", "startmds"));
			Assert.Contains(L("Restart MDS Success", "BES01"), Bes("method=DoBES4RestartMDS&bes=BES01", "command", "restartmds"));
			Assert.True(Started("BlackBerry Mobile Data Service"));
		}

		[Fact]
		public void ListsAndFindsUsers()
		{
			string list = Bes("method=DisplayBES4Users&bes=BES01");
			Assert.Contains("John Smith", list);
			Assert.Contains("Mary Jones", list);
			string found = Bes("method=DoBES4FindUsers&bes=BES01", L("User name"), "mary");
			Assert.Contains("Mary Jones", found);
			Assert.DoesNotContain("John Smith", found);
		}

		[Fact]
		public void AddsAUserByNameAndRefusesAnAmbiguousOne()
		{
			Assert.Contains(L("Add User Success", "Peter Brown"), Bes("method=DoBES4AddUser&bes=BES02", L("User name"), "Peter Brown", L("PIN"), "2100000C"));
			Assert.Equal("2100000C", User("Peter Brown").GetAttribute("pin"));
			Assert.Contains(L("Error Ambiguous User", "Peter"), Bes("method=DoBES4AddUser&bes=BES02", L("User name"), "Peter"));
		}

		[Fact]
		public void ShowsAUser()
		{
			string page = Bes("method=DisplayBES4User&bes=BES01&user=John+Smith");
			Assert.Contains(L("User Info Title", "John Smith"), page);
			Assert.Contains("value=\"2100000A\"", page);
			Assert.Contains("value=\"jsmith@sample.test\"", page);
			Assert.Contains("value=\"2100000B\"", Bes("method=DisplayBES4User&bes=BES01&command=open", L("User name"), "Mary Jones"));
		}

		[Fact]
		public void UserActionsChangeTheServersData()
		{
			string user = "&bes=BES01&user=John+Smith";
			Assert.Contains(L("Owner Info Set", "John Smith"), Bes("method=DoBES4SetOwnerInfo" + user, L("Owner name"), "John", L("Owner information"), "Call 555"));
			Assert.Equal("Call 555", User("John Smith").GetAttribute("ownerInfo"));
			Assert.Contains(L("New Password Set", "John Smith"), Bes("method=DoBES4SetPassword" + user, L("New Password"), "lock1234", L("New Password Again"), "lock1234"));
			Assert.Equal("lock1234", User("John Smith").GetAttribute("devicePassword"));
			Assert.Contains(L("Disabled MDS", "John Smith"), Bes("method=DoBES4DisableMDS" + user, "command", "disablemds"));
			Assert.Equal("Disabled", User("John Smith").GetAttribute("mds"));
			Assert.Contains(L("Enabled MDS", "John Smith"), Bes("method=DoBES4EnableMDS" + user, "command", "enablemds"));
			Assert.Contains(L("Cleared Stats", "John Smith"), Bes("method=DoBES4ClearUserStats" + user, "command", "clearstats"));
			Assert.Equal("0", User("John Smith").GetAttribute("forwarded"));
			Assert.Contains(L("Activation Password Set", "John Smith"), Bes("method=DoBES4ActivationPassword" + user, L("Activation Password"), "act1", L("Expiry Time (hours)"), "24"));
			Assert.Contains(L("IT Policy for {0} set to {1}", "John Smith", "Executives"), Bes("method=DoBES4UserITPolicy" + user, L("IT Policy Name"), "Executives"));
			Assert.Contains(L("Service Book Sent", "John Smith"), Bes("method=DoResendServiceBook" + user, "command", "resendSB"));
			Assert.Contains(L("Killed Handheld", "John Smith"), Bes("method=DoBES4KillHandheld" + user, "command", "clearstats"));
			Assert.Contains(L("Moved BES user", "John Smith", "BES02"), Bes("method=DoBES4MoveUser" + user + "&PIN=2100000A", L("To BES"), "BES02"));
			Assert.Equal("BES02", ((System.Xml.XmlElement)User("John Smith").ParentNode).GetAttribute("name"));
			Assert.Contains(L("Delete Success", "John Smith"), Bes("method=DoBES4DeleteUser&bes=BES02&user=John+Smith", "command", "deleteuser"));
			Assert.Null(User("John Smith"));
		}

		[Fact]
		public void AFailedActionShowsTheClientsErrorAsTheMessage()
		{
			string page = Bes("method=DoBES4MoveUser&bes=BES01&user=John+Smith&PIN=2100000A", L("To BES"), "BES09");
			Assert.Contains("label=\"Error Code: -3 (BlackBerry server BES09 not found)\"", page);
			Assert.DoesNotContain("nexturl", page);
			Assert.Contains("label=\"" + L("IT Policy '{0}' does not exist", "Nobody"), Bes("method=DoBES4UserITPolicy&bes=BES01&user=John+Smith", L("IT Policy Name"), "Nobody"));
		}
	}
}
