using Quamelor.MobileAdmin;
using Xunit;

namespace SqlPages.Tests
{
	public class InstanceTests : SqlPageTest
	{
		[Fact]
		public void ListsTheInstanceAndLogsIn()
		{
			Assert.Contains("label=\"SAMPLESRV\"", Page<MSSQLClient>(""));
			// Windows authentication (no stored login) cannot be had here: the page sends the user to its login form.
			Assert.Contains("nexturl=\"?server=SAMPLESRV&amp;method=DisplayCredentials\"", Sql("DisplayInstance"));
			Assert.Contains("Login failed for user 'sa'.", Login("wrong"));
			Assert.Contains("label=\"" + L("Use SQL Server authentication") + "\"", Sql("DisplayCredentials"));
			Assert.Contains(L("Logged In", "sa"), Login());
			Assert.Contains("method=Databases", Sql("DisplayInstance"));
		}

		[Fact]
		public void PausesStopsAndStartsTheServerService()
		{
			Login();
			Sql("PauseServer&service=MSSQLSERVER", "command", "pause");
			Assert.Contains(L("Server Paused"), Sql("DisplayInstance"));
			Sql("ResumeServer&service=MSSQLSERVER", "command", "resume");
			Assert.Contains(L("Stopping server"), Sql("StopServer&service=MSSQLSERVER", "command", "stop"));
			Assert.Contains(L("Server Stopped"), Sql("DisplayInstance"));
			Assert.Contains(L("Starting server"), Sql("StartServer&service=MSSQLSERVER", "command", "start"));
			Assert.Contains("method=Databases", Sql("DisplayInstance"));
		}

		[Fact]
		public void ShowsCurrentActivityAndKillsAProcess()
		{
			Login();
			Assert.Contains("12 - webuser (Sales)", Sql("ProcessInfo"));
			string process = Sql("Process&pid=12");
			Assert.Contains("label=\"" + L("Blocked By") + "\" value=\"0\"", process);
			Assert.Contains("label=\"" + L("Blocking") + "\" value=\"14\"", process);
			Sql("Process&pid=12", "command", "kill");
			Assert.Empty(Rows("master", "select spid from sysprocesses where spid = 12"));
		}
	}
}
