using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using MobileAdmin.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace Wmi.Tests
{
	/// <summary>A WMIPage whose GET runs the test's job through the page's own WMI calls (texts from WMIPage's assembly).</summary>
	public class Probe : WMIPage
	{
		internal static Action<Probe> Job;

		public Probe() : base(new WMIPage())
		{
		}

		public override void DoGet(object sender, EventArgs e)
		{
			Job(this);
		}

		internal ManagementObjectCollection Query(string query)
		{
			return GetManagementObjectSet(query);
		}

		internal ManagementScope Scope()
		{
			return GetServerScope();
		}
	}

	/// <summary>
	/// Runs a WMIPage as the work process does, for the user "admin" managing the sample server SAMPLESRV of the WMI
	/// stand-in, whose data file is copied into the test's install folder.
	/// </summary>
	[Collection("Wmi")]
	public class WmiPageTests : ServerTest
	{
		static readonly string Bin = Path.GetDirectoryName(typeof(WmiPageTests).Assembly.Location);
		protected readonly string DataFile;
		protected int Status;

		public WmiPageTests()
		{
			DataFile = ShipSampleServer(Home);
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("SAMPLESRV"));
			ServerSettings.Instance.AddServerUser("admin", "SAMPLESRV");
			ConnectAs("Administrator", "Sample#2008");
		}

		/// <summary>Copies the sample server's data file into the install folder and points the stand-in at it.</summary>
		internal static string ShipSampleServer(string home)
		{
			string data = Directory.CreateDirectory(Path.Combine(home, "wmi")).FullName;
			File.Copy(Path.Combine(Bin, "WmiData", "SAMPLESRV.xml"), Path.Combine(data, "SAMPLESRV.xml"));
			Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", data);
			return Path.Combine(data, "SAMPLESRV.xml");
		}

		protected static void ConnectAs(string username, string password)
		{
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetCredentials("SAMPLESRV", username, password);
			admin.Save();
		}

		/// <summary>Runs the job in a page for the server (none: this machine); returns the page's answer.</summary>
		string Run(string server, Action<Probe> job)
		{
			Exception failure = null;
			Probe.Job = delegate(Probe page)
			{
				try
				{
					job(page);
				}
				catch (Exception e)
				{
					if (e is WMIPageException)
						throw;
					failure = e;
				}
			};
			NameValueCollection query = new NameValueCollection();
			if (server != null)
				query["server"] = server;
			HttpRequestWrapper request = new HttpRequestWrapper("GET", "http://localhost/quamelor/Probe.cs", new NameValueCollection(), query, new byte[0], new NameValueCollection());
			HttpResponseWrapper response = new Probe().ExecuteWorkProcessRequest("admin", null, null, request);
			if (failure != null)
				throw failure;
			Status = response.StatusCode;
			return Encoding.UTF8.GetString(((MemoryStream)response.OutputStream).ToArray());
		}

		static List<string> Values(ManagementObjectCollection objects, string property)
		{
			List<string> values = new List<string>();
			foreach (ManagementObject o in objects)
				values.Add(o[property].ToString());
			return values;
		}

		[Fact]
		public void SelectsWithTheOperatorsAndLiteralsThePagesSend()
		{
			Run("SAMPLESRV", delegate(Probe page)
			{
				Assert.Equal("World Wide Web Publishing Service", page.GetManagementObject("select * from Win32_Service where Name = 'W3SVC'")["DisplayName"]);
				Assert.Equal(15, page.Query("select Name, PathName from Win32_Service where (StartMode = 'Auto' or StartMode = \"Manual\") and Started = 'True'").Count);
				Assert.Equal(new[] { "svchost.exe", "sqlservr.exe" }, Values(page.Query("Select * from Win32_Process where ParentProcessId = 588"), "Name"));
				Assert.Equal(new[] { "4", "480" }, Values(page.Query("select * from Win32_Process where ProcessId <= 480 and Name != 'explorer.exe'"), "ProcessId"));
				Assert.Equal(4, page.Query("select Name, Path from Win32_Share where (Type=0 or Type=2147483648 or Type=3 or Type=2147483651)").Count);
				Assert.Equal("ADMIN$", page.GetManagementObject("select * from Win32_Share where Path = 'C:\\\\WINDOWS'")["Name"]);
				Assert.Equal(-60, (int)page.GetManagementObject("Win32_TimeZone")["DaylightBias"]);
				Assert.Equal(0x80000000u, (uint)page.GetManagementObject("select * from Win32_Share where Name = 'C$'")["Type"]);
				Assert.Throws<ManagementException>(delegate { page.Query("select * from Win32_Service where Name = 'W3SVC").GetEnumerator(); });
			});
		}

		[Fact]
		public void FindsAssociatedObjects()
		{
			Run("SAMPLESRV", delegate(Probe page)
			{
				Assert.Equal(new[] { "Direct memory access controller" }, Values(page.Query("associators of {Win32_DMAChannel.DMAChannel=4} where ResultClass = Win32_PnPEntity"), "Name"));
				ManagementObject channel = page.GetManagementObject("select * from Win32_DMAChannel where DMAChannel = 4");
				Assert.Equal(1, channel.GetRelated("Win32_PnPEntity").Count);
				Assert.Equal(0, channel.GetRelated("Win32_Service").Count);
			});
		}

		[Fact]
		public void KeepsPutCreateAndDeleteInTheDataFile()
		{
			Run("SAMPLESRV", delegate(Probe page)
			{
				ManagementObject share = page.GetManagementObject("select * from Win32_Share where Name = 'Shared'");
				share["Description"] = "Moved";
				share.Put();
				ManagementObject created = new ManagementClass(page.Scope(), new ManagementPath("Win32_Share"), null).CreateInstance();
				created["Name"] = "Logs";
				created["Path"] = "C:\\Logs";
				created["Type"] = 0u;
				created.Put();
				page.GetManagementObject("select * from Win32_Share where Name = 'IPC$'").Delete();
			});
			string data = File.ReadAllText(DataFile);
			Assert.Contains("Name=\"Logs\" Path=\"C:\\Logs\" Type=\"0\"", data);
			Assert.DoesNotContain("IPC$", data);
			Run("SAMPLESRV", delegate(Probe page)
			{
				Assert.Equal("Moved", page.GetManagementObject("select * from Win32_Share where Name = 'Shared'")["Description"]);
				Assert.Equal(new[] { "ADMIN$", "C$", "Shared", "Logs" }, Values(page.Query("select Name from Win32_Share"), "Name"));
			});
		}

		[Fact]
		public void CreatesAndEndsAProcessOnTheServer()
		{
			int pid = 0;
			Run("SAMPLESRV", delegate(Probe page)
			{
				pid = page.createProcess("cmd.exe", "/c sleep 60", "C:\\");
				Assert.Equal("cmd.exe", page.GetManagementObject("select * from Win32_Process where ProcessId = " + pid)["Name"]);
				page.killProcessTree(pid, Environment.TickCount + 10000);
				Assert.Null(page.GetManagementObject("select * from Win32_Process where ProcessId = " + pid));
			});
			Assert.True(pid > 1612);
		}

		[Fact]
		public void RestartsARunningServiceAndNotADisabledOne()
		{
			Run("SAMPLESRV", delegate(Probe page)
			{
				ServiceRestarter web = new ServiceRestarter("W3SVC", page);
				web.RestartService(TimeSpan.FromSeconds(30));
				Assert.True(web.Done && web.Success);
				Assert.Equal("Running", page.GetManagementObject("select * from Win32_Service where Name = 'W3SVC'")["State"]);
				ServiceRestarter messenger = new ServiceRestarter("Messenger", page);
				messenger.RestartService(TimeSpan.FromSeconds(30));
				Assert.True(messenger.Done);
				Assert.False(messenger.Success);
			});
		}

		[Fact]
		public void AScopeWithoutServerIsThisMachine()
		{
			Run(null, delegate(Probe page)
			{
				ManagementObject self = page.GetManagementObject("Select * from Win32_Process where ProcessId = " + Process.GetCurrentProcess().Id);
				Assert.Equal(Process.GetCurrentProcess().ProcessName, self["Name"]);
				Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd"), (string)page.GetManagementObject("Win32_OperatingSystem")["LocalDateTime"]);
			});
		}

		[Fact]
		public void AnswersAnUnknownServerABadPasswordAndADeniedUserAsWmiDoes()
		{
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("NOSUCHSRV"));
			ServerSettings.Instance.AddServerUser("admin", "NOSUCHSRV");
			Action<Probe> job = delegate(Probe page) { page.GetManagementObject("Win32_OperatingSystem"); };
			Assert.Contains(L("Cannot Connect To Host", "NOSUCHSRV"), Run("NOSUCHSRV", job));
			ConnectAs("SAMPLESRV\\Administrator", "wrong");
			string login = Run("SAMPLESRV", job);
			Assert.Equal(400, Status);
			Assert.Contains(L("Connect as"), login);
			ConnectAs("guest", "guest");
			Assert.Contains(L("Service Permission Denied", "Access denied"), Run("SAMPLESRV", job));
		}
	}
}
