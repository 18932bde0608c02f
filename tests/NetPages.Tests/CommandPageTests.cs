using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Quamelor;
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

		[Fact]
		public void AUserWithoutWmiRightsGetsOnlyThePermissionPopup()
		{
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetCredentials("SAMPLESRV", "guest", "guest");
			admin.Save();
			foreach (string page in new[] { Page<RunProgram>("method=Run", L("Program Name"), "cmd.exe"),
				Page<NSLookup>("", L("Hostname or IP"), "localhost", L("Query Type"), "A"), Page<NetSend>("method=SendMessage", L("Message"), "hi") })
			{
				Assert.Contains(L("Service Permission Denied", "Access denied"), page);
				Assert.Single(Regex.Matches(page, "<popup"));
			}
		}

		[Fact]
		public void RunsAProgramWithArgumentsOnThisMachine()
		{
			File.Delete(Path.Combine(Home, "Servers.config"));
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo(Environment.MachineName));
			ServerSettings.Instance.AddServerUser("admin", Environment.MachineName);
			string file = Path.Combine(Home, "ran.txt");
			Send<RunProgram>("server=" + Environment.MachineName + "&method=Run", L("Program Name"), "touch " + file);
			for (int i = 0; i < 50 && !File.Exists(file); i++)
				Thread.Sleep(100);
			Assert.True(File.Exists(file));
		}
	}
}
