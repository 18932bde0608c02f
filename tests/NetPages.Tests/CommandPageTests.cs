using System.IO;
using Quamelor.MobileAdmin;
using Xunit;

namespace NetPages.Tests
{
	public class CommandPageTests : NetPageTest
	{
		[Fact]
		public void LooksUpANameOnTheServer()
		{
			string page = Page<NSLookup>("", L("Hostname or IP"), "localhost", L("Query Type"), "A");
			Assert.Contains("Server:", page);
			Assert.Empty(Directory.GetFiles(Shared("ADMIN$")));
		}

		[Fact]
		public void SendsAMessageThroughNetSend()
		{
			string page = Page<NetSend>("method=SendMessage", L("Message"), "Backup at 5 $HOME");
			Assert.Contains(L("Send Success"), page);
			Assert.Contains("Backup at 5 $HOME", File.ReadAllText(Shared("Messenger.txt")));
		}

		[Fact]
		public void RunsAProgram()
		{
			string page = Page<RunProgram>("method=Run", L("Program Name"), "cmd.exe /c echo done> C:\\Shared\\run.txt");
			Assert.Matches("process ID [0-9]+", page);
			Assert.Equal("done", File.ReadAllText(Shared("Shared/run.txt")).Trim());
		}
	}
}
