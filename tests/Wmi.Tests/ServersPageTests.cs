using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Pages.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;
using HttpUtility = System.Web.HttpUtility;

namespace Wmi.Tests
{
	/// <summary>The Servers page through the work process, managing the WMI stand-in's sample server SAMPLESRV.</summary>
	public class ServersPageTests : PageTest
	{
		static readonly string Bin = Path.GetDirectoryName(typeof(ServersPageTests).Assembly.Location);

		public ServersPageTests()
		{
			// The licence (none is registered) allows one server: start without the one PageTest adds.
			File.Delete(Path.Combine(Home, "Servers.config"));
			WmiPageTests.ShipSampleServer(Home);
		}

		string Page(string query, params string[] form)
		{
			return Send<Servers>(query, form);
		}

		void AddSampleServer(string group, string password)
		{
			Assert.Contains(L("Added Server", "SAMPLESRV"), Page("command=add" + (group == null ? "" : "&grp=" + HttpUtility.UrlEncode(group)), "Hostname or IP", "SAMPLESRV"));
			Assert.Contains(L("Credentials Saved"), Page("server=SAMPLESRV&command=credentials", "Connect as", "Administrator", "Password", password));
		}

		static string Item(string label)
		{
			return "label=\"" + L(label) + "\"";
		}

		[Fact]
		public void AddsTheSampleServerShowsThePagesOfItsDetectedTypesAndRemovesIt()
		{
			AddSampleServer(null, "Sample#2008");
			Assert.Contains("?server=SAMPLESRV", Page(""));
			// Its Domino server, Oracle listener and VMware daemon answer where its name points (server/start starts them).
			Process listeners = Process.Start(new ProcessStartInfo("perl", Bin + "/../../stubs/Listeners/listen samplesrv") { UseShellExecute = false });
			string menu;
			try
			{
				menu = Page("server=SAMPLESRV");
			}
			finally
			{
				listeners.Kill();
			}
			foreach (string page in new[] { "Services", "SQL Server", "Exchange System Manager", "DNS", "Internet Information Services", "Terminal Services", "Citrix Administrator", "Backup Exec", "Domino Administrator", "VMware", "OracleManager", "DHCP Manager" })
				Assert.Contains(Item(page), menu);
			Assert.Contains("BESDomino.cs?server=SAMPLESRV", menu);
			Assert.DoesNotContain(Item("Cluster Administrator"), menu);
			Assert.Contains(L("Removed Server", "SAMPLESRV"), Page("server=SAMPLESRV", "command", "remove"));
			Assert.DoesNotContain("SAMPLESRV", Page(""));
		}

		[Fact]
		public void TheExchangeServerOffersExchange()
		{
			File.Copy(Path.Combine(Bin, "WmiData", "EXCH01.xml"), Path.Combine(Home, "wmi", "EXCH01.xml"));
			Page("command=add", "Hostname or IP", "EXCH01");
			Page("server=EXCH01&command=credentials", "Connect as", "cn=admin,dc=quamelor,dc=test", "Password", "secret");
			Assert.Contains(Item("Exchange System Manager"), Page("server=EXCH01"));
		}

		[Fact]
		public void AsksForCredentialsOnAWrongPasswordAndHidesPagesThePolicyDenies()
		{
			AddSampleServer(null, "wrong");
			string login = Page("server=SAMPLESRV");
			Assert.Equal(400, Status);
			Assert.Contains(L("Connect as"), login);
			Page("server=SAMPLESRV&command=credentials", "Connect as", "Administrator", "Password", "Sample#2008");
			PermissionPolicyGroup policy = new PermissionPolicyGroup("No services");
			policy.AddUser("admin");
			((PermissionSet)policy.UserPermissions["admin"])["Server:Windows:TaskManager"] = PermissionSet.PermissionState.ALLOW;
			ServerSettings.Instance.SetPolicyGroup(policy);
			ManagedServerInfo server = ServerSettings.Instance.GetServerInfo("SAMPLESRV");
			server.Policy = policy;
			ServerSettings.Instance.SetServerInfo(server);
			string menu = Page("server=SAMPLESRV");
			Assert.DoesNotContain(Item("Services"), menu);
			Assert.Contains(Item("Task Manager"), menu);
		}

		[Fact]
		public void TheLicenceRefusesOneServerTooMany()
		{
			AddSampleServer(null, "Sample#2008");
			Assert.Contains(L("License Limit Text", 1), Page("command=add", "Hostname or IP", "OTHERSRV"));
			Assert.DoesNotContain("OTHERSRV", Page(""));
		}

		[Fact]
		public void OpensAndRemovesAServerInANestedGroup()
		{
			Assert.Contains(L("Servers.Added Group", "Sites"), Page("command=addgroup", "Group Name", "Sites"));
			string sites = Regex.Match(Page(""), "grp=([^\"&]+)").Groups[1].Value;
			Assert.Contains(L("Servers.Added Group", "London"), Page("command=addgroup&grp=" + sites, "Group Name", "London"));
			string london = HttpUtility.UrlDecode(Regex.Match(Page("command=group&grp=" + sites), "grp=([^\"&]+)").Groups[1].Value);
			AddSampleServer(london, "Sample#2008");
			Assert.Contains("?server=" + HttpUtility.UrlEncode(london + "|SAMPLESRV"), Page("command=group&grp=" + HttpUtility.UrlEncode(london)));
			string menu = Page("server=" + HttpUtility.UrlEncode(london + "|SAMPLESRV"));
			Assert.Contains(L("Manage Title", "SAMPLESRV"), menu);
			Assert.Contains("grp=" + HttpUtility.UrlEncode(london), menu);
			Assert.Contains(L("Removed Server", "SAMPLESRV"), Page("server=" + HttpUtility.UrlEncode(london + "|SAMPLESRV"), "command", "remove"));
			Assert.DoesNotContain("SAMPLESRV", Page("command=group&grp=" + HttpUtility.UrlEncode(london)));
		}
	}
}
