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
	}
}
