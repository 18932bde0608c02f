using System.IO;
using Quamelor.MobileAdmin;
using Xunit;

namespace SystemPages.Tests
{
	public class TaskManagerTests : SystemPageTest
	{
		[Fact]
		public void ListsTheProcessesWithTheirOwners()
		{
			string page = Page<TaskManager>("method=DisplayProcesses");
			Assert.Contains("\"1240 - sqlservr.exe (SYSTEM)\"", page);
			Assert.Contains("\"1612 - explorer.exe (Administrator)\"", page);
		}

		[Fact]
		public void ShowsAProcess()
		{
			string page = Page<TaskManager>("method=DisplayProcess&pid=1240");
			Assert.Contains("label=\"" + L("Owner Name") + "\" value=\"SYSTEM\"", page);
			Assert.Contains("value=\"7 %\"", page);
			Assert.Contains("value=\"00:00:01\"", page);
			Assert.Contains("method=KillProcess&amp;pid=1240", page);
		}

		[Fact]
		public void ListsAndShowsThisMachinesProcesses()
		{
			int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
			Assert.Contains("<item label=\"1 - ", Send<TaskManager>("server=localhost&method=DisplayProcesses"));
			string page = Send<TaskManager>("server=localhost&method=DisplayProcess&pid=" + pid);
			Assert.Contains("label=\"" + L("Threads") + "\"", page);
			Assert.Contains("label=\"" + L("Handles") + "\"", page);
		}

		[Fact]
		public void EndsAProcess()
		{
			string page = Page<TaskManager>("method=KillProcess&pid=1612", "command", "kill");
			Assert.Contains(L("Process Killed"), page);
			Assert.DoesNotContain("explorer.exe", page);
			Assert.DoesNotContain("ProcessId=\"1612\"", File.ReadAllText(DataFile));
		}

		[Fact]
		public void ShowsThePerformance()
		{
			string page = Page<TaskManager>("method=DisplayPerformance");
			Assert.Contains("label=\"   CPU1:\" value=\"3%\"", page);
			Assert.Contains("label=\"   " + L("Handles") + "\" value=\"4134\"", page);
			Assert.Contains("label=\"   " + L("ProcessCount") + "\" value=\"6\"", page);
		}
	}
}
