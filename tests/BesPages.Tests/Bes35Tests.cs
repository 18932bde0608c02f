using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Quamelor;
using Xunit;

namespace BesPages.Tests
{
	/// <summary>The BES 3.5 jobs: the user administration service names BBUserAdminClient.exe.</summary>
	public class Bes35Tests : BesPageTest
	{
		public Bes35Tests() : base(true)
		{
		}

		[Fact]
		public void HomeReportsAMissingClientProgram()
		{
			File.Delete(Path.Combine(Path.GetDirectoryName(BesData), "BBUserAdminClient.exe"));
			Assert.Contains(L("Unable To Find User Admin Executable"), Bes(""));
			Assert.Equal(400, Status);
		}

		[Fact]
		public void ServerPageStopsStartsAndRestartsItsServices()
		{
			string page = Bes("method=DisplayBES35Server&bes=BES01");
			Assert.Contains("value=\"2216\"", page);
			Assert.Contains(L("Stop BES"), page);
			Assert.Contains(L("Stop BES Success", "BES01"), Bes("method=DoBES35StopBES&bes=BES01", "command", "stopbes"));
			Assert.False(Started("BlackBerry Server BES01"));
			Assert.Contains(L("Start BES Success", "BES01"), Bes("method=DoBES35StartBES&bes=BES01", "command", "startbes"));
			Assert.Contains(L("Restart BES Success", "BES01"), Bes("method=DoBES35RestartBES&bes=BES01", "command", "restartbes"));
			Assert.True(Started("BlackBerry Server BES01"));
			Assert.Contains(L("Stop MDS Success", "BES01"), Bes("method=DoBES35StopMDS&bes=BES01", "command", "stopmds"));
			Assert.Contains(L("Start MDS Success", "BES01"), Bes("method=DoBES35StartMDS&bes=BES01", "command", "startmds"));
			Assert.Contains(L("Restart MDS Success", "BES01"), Bes("method=DoBES35RestartMDS&bes=BES01", "command", "restartmds"));
			Assert.True(Started("BlackBerry Mobile Data Service"));
		}

		[Fact]
		public void ListsUsers()
		{
			string list = Bes("method=DisplayBES35Users&bes=BES01");
			Assert.Contains("pin=2100000A", list);
			Assert.Contains("Mary Jones", list);
		}

		[Fact]
		public void ShowsAUserAndChangesItsMobileDataServiceAndDeletesIt()
		{
			string user = "method=DisplayBES35User&bes=BES01&user=Mary+Jones&pin=2100000B";
			string page = Bes(user);
			Assert.Contains(L("User Info Title", "Mary Jones"), page);
			Assert.Contains("value=\"8700\"", page);
			Assert.Contains(L("Enabled MDS", "Mary Jones"), Bes(user, "command", "enablemds"));
			Assert.Equal("Enabled", User("Mary Jones").GetAttribute("mds"));
			Assert.Contains(L("Disabled MDS", "Mary Jones"), Bes(user, "command", "disablemds"));
			Assert.Equal("Disabled", User("Mary Jones").GetAttribute("mds"));
			Assert.Contains(L("Delete Success", "Mary Jones"), Bes(user, "command", "deleteuser"));
			Assert.Null(User("Mary Jones"));
		}

		/// <summary>The user picked from the directory's matches (server/ldap on 127.0.0.1, whose administrator also
		/// manages SAMPLESRV) is added by the legacy Exchange DN the directory holds.</summary>
		[Fact]
		public void AddsTheUserPickedFromTheDirectory()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			string slapd = Path.Combine(Path.GetDirectoryName(typeof(Bes35Tests).Assembly.Location), "../../server/ldap/slapd");
			Process.Start(new ProcessStartInfo("bash", slapd + " start " + Home + "/ldap " + port) { UseShellExecute = false }).WaitForExit();
			try
			{
				File.WriteAllText(DataFile, File.ReadAllText(DataFile).Replace("<user name=\"guest\"", "<user name=\"cn=admin,dc=quamelor,dc=test\" password=\"secret\" /><user name=\"guest\""));
				ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
				admin.SetCredentials("SAMPLESRV", "cn=admin,dc=quamelor,dc=test", "secret");
				admin.Save();
				string page = Bes("method=DoBES35AddUser&bes=BES01", L("Select Add User"), "LDAP://127.0.0.1:" + port + "/cn=Ann Smith,cn=Users,dc=ad,dc=quamelor,dc=test");
				Assert.Contains(L("Add User Success", "Ann Smith"), page);
				Assert.Equal("BES01", ((System.Xml.XmlElement)User("Ann Smith").ParentNode).GetAttribute("name"));
				Assert.Contains(L("Add User Failure", ""), Bes("method=DoBES35AddUser&bes=BES01", L("Select Add User"), "LDAP://127.0.0.1:" + port + "/cn=Ann Smith,cn=Users,dc=ad,dc=quamelor,dc=test"));
			}
			finally
			{
				Process.Start(new ProcessStartInfo("bash", slapd + " stop " + Home + "/ldap") { UseShellExecute = false }).WaitForExit();
			}
		}
	}
}
