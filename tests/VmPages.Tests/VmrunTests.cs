using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Pages.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace VmPages.Tests
{
	/// <summary>
	/// The VMware page for the user "admin" on the VMware server SAMPLESRV of the vmware-cmd stand-in; the stand-in's
	/// folder (InstallPath in the registry) is a copy in the test's install folder; cmd.exe is the command stand-in.
	/// </summary>
	public class VmrunTests : PageTest
	{
		static readonly string Bin = Path.GetDirectoryName(typeof(VmrunTests).Assembly.Location);
		const string Web = "/vmfs/volumes/storage1/web01/web01.vmx", Test = "/vmfs/volumes/storage1/test01/test01.vmx";
		readonly string data;

		public VmrunTests()
		{
			string vmware = Directory.CreateDirectory(Path.Combine(Home, "VMware")).FullName;
			foreach (string file in Directory.GetFiles(Path.Combine(Bin, "VMware")))
				File.Copy(file, Path.Combine(vmware, Path.GetFileName(file)));
			data = Path.Combine(vmware, "samplesrv.vms");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\VMware, Inc.\\VMware VmPerl Scripting API"))
				key.SetValue("InstallPath", vmware + "/");
			string scripts = Directory.CreateDirectory(Path.Combine(Home, "perlscripts")).FullName;
			File.Copy(Path.Combine(Bin, "perlscripts", "preallstatus.pl"), Path.Combine(scripts, "preallstatus.pl"));
			File.Copy(Path.Combine(Bin, "perlscripts", "preallstatus.pl"), Path.Combine(scripts, "allstatus.pl"));
			if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Bin + ":"))
				Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
			File.Delete(Path.Combine(Home, "Servers.config"));
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("SAMPLESRV"));
			ServerSettings.Instance.AddServerUser("admin", "SAMPLESRV");
		}

		private void LogIn()
		{
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetProperty("SAMPLESRV", "VMware", "Administrator:Sample#2008", true);
			admin.Save();
		}

		private string Page(string query, params string[] form)
		{
			return Send<Vmrun>("server=SAMPLESRV&" + query, form);
		}

		private string State(string vm)
		{
			string text = File.ReadAllText(data);
			text = text.Substring(text.IndexOf("[" + vm + "]"));
			return text.Substring(text.IndexOf("state = ") + 8).Split('\n')[0];
		}

		[Fact]
		public void AsksForTheVMwareLoginWhenTheAccountFailsAndKeepsTheOneThatWorks()
		{
			Assert.Contains(L("Please enter your VMware user name and password"), Page(""));
			Assert.Contains("Login failed", Page("method=DoLogin", L("User name:"), "Administrator", L("Password:"), "wrong"));
			Assert.Equal(400, Status);
			string list = Page("method=DoLogin", L("User name:"), "Administrator", L("Password:"), "Sample#2008");
			Assert.Contains("Web server", list);
			Assert.Equal("Administrator:Sample#2008", ServerSettings.Instance.GetUserInfo("admin").GetProperty("SAMPLESRV", "VMware", true));
		}

		[Fact]
		public void ListsTheRegisteredVMsWithTheirStates()
		{
			LogIn();
			string list = Page("");
			Assert.Contains(L("Registered VMs on {0}", "SAMPLESRV"), list);
			Assert.Matches("Web server[^>]*vmwarer.png", list);
			Assert.Matches("Mail server[^>]*vmwares.png", list);
			Assert.Matches("Test machine[^>]*vmware.png", list);
			Assert.Contains("method=DisplayServerInfo", list);
			Assert.Contains(Path.Combine(Home, "VMware") + "/perl5", File.ReadAllText(Path.Combine(Home, "perlscripts", "allstatus.pl")));
		}

		[Fact]
		public void AVMNamedForErrorsIsListed()
		{
			File.WriteAllText(data, File.ReadAllText(data).Replace("displayName = Web server", "displayName = Error reports"));
			LogIn();
			Assert.Matches("Error reports[^>]*vmwarer.png", Page(""));
		}

		[Fact]
		public void APasswordWithAColonIsSentWhole()
		{
			File.WriteAllText(data, File.ReadAllText(data).Replace("Sample#2008", "Sample:2008"));
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetProperty("SAMPLESRV", "VMware", "Administrator:Sample:2008", true);
			admin.Save();
			Assert.Contains(L("operation successful"), Page("method=DoPowerOp&vm=" + Web + "&cm=Suspend&dn=Web server"));
		}

		/// <summary>A page whose GET runs a local command that writes 100000 bytes to its error output.</summary>
		public class LocalCommand : WMIPage
		{
			internal static string Output;

			public LocalCommand() : base(new WMIPage())
			{
			}

			public override void DoGet(object sender, EventArgs e)
			{
				Output = runLocalCommand("head -c 100000 /dev/zero 1>&2", Path.GetTempPath());
			}
		}

		[Fact]
		public void ALocalCommandThatWritesMuchToItsErrorsEnds()
		{
			HttpRequestWrapper request = new HttpRequestWrapper("GET", "http://localhost/quamelor/LocalCommand.cs", new NameValueCollection(), new NameValueCollection(), new byte[0], new NameValueCollection());
			Assert.True(Task.Run(() => new LocalCommand().ExecuteWorkProcessRequest("admin", null, null, request)).Wait(60000));
			Assert.Equal(100000, LocalCommand.Output.Length);
		}

		[Fact]
		public void ShowsTheServersResources()
		{
			LogIn();
			string info = Page("method=DisplayServerInfo");
			Assert.Contains("value=\"480\"", info);
			Assert.Contains("6144", info);
			Assert.Contains("326000", info);
		}

		[Fact]
		public void ShowsARunningVM()
		{
			LogIn();
			string vm = Page("method=DisplayRegisteredVM&vm=" + Web + "&dn=Web server");
			Assert.Contains("winnetstandard", vm);
			Assert.Contains("1024", vm);
			Assert.Matches("value=\"9[0-9]%\"", vm);
			Assert.Contains("cm=Suspend", vm);
		}

		[Fact]
		public void SuspendsAndStopsAVM()
		{
			LogIn();
			Assert.Contains(L("operation successful"), Page("method=DoPowerOp&vm=" + Web + "&cm=Suspend&dn=Web server"));
			Assert.Equal("suspended", State(Web));
			Assert.Contains(L("operation successful"), Page("method=DoPowerOp&vm=" + Web + "&cm=Start&dn=Web server"));
			Page("method=DoPowerOp&vm=" + Web + "&cm=Stop&dn=Web server");
			for (int i = 0; i < 100 && State(Web) != "off"; i++)
				Thread.Sleep(100);
			Assert.Equal("off", State(Web));
			Assert.Contains(L("operation failed."), Page("method=DoPowerOp&vm=" + Web + "&cm=Suspend&dn=Web server"));
		}

		[Fact]
		public void AnswersTheQuestionOfAStuckVM()
		{
			LogIn();
			Assert.Contains("method=DisplayStuck", Page("method=DoPowerOp&vm=" + Test + "&cm=Start&dn=Test machine"));
			string question = Page("method=DisplayStuck&vm=" + Test + "&dn=Test machine");
			Assert.Contains("Create a new identifier for it?", question);
			Assert.Equal("stuck", State(Test));
			Assert.Contains(L("User input sent to VM"), Page("method=DoVMAnswerStuck&vm=" + Test + "&dn=Test machine", "Answer:", "1"));
			Assert.Equal("on", State(Test));
		}
	}
}
