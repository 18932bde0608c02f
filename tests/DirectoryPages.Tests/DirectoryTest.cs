using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using Pages.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using HttpUtility = System.Web.HttpUtility;

namespace DirectoryPages.Tests
{
	/// <summary>
	/// A fresh copy of the project's directory (server/ldap/slapd, seeded from directory.ldif and pages.ldif) on a free
	/// port of 127.0.0.1 per test, stopped at the end. The managed server is "localhost:port"; the user "admin"
	/// connects to it as the directory's administrator, both for the Active Directory page and the Novell login.
	/// </summary>
	public abstract class DirectoryTest : PageTest
	{
		static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(DirectoryTest).Assembly.Location), "../.."));
		protected const string Admin = "cn=admin,dc=quamelor,dc=test", Domain = "dc=ad,dc=quamelor,dc=test", Tree = "o=novell,dc=quamelor,dc=test";
		protected readonly string Server;
		readonly string data;

		protected DirectoryTest()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			Server = "localhost:" + port;
			data = Path.Combine(Home, "ldap");
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo(Server));
			ServerSettings.Instance.AddServerUser("admin", Server);
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetCredentials(Server, Admin, "secret");
			admin.SetProperty(Server, "NovellLogin", Admin + ":secret", true);
			admin.Save();
			Slapd("start " + data + " " + port); // last, so that nothing is left running when the constructor fails
		}

		static void Slapd(string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo("bash", Root + "/server/ldap/slapd " + arguments) { UseShellExecute = false }))
			{
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException("server/ldap/slapd " + arguments + " failed");
			}
		}

		/// <summary>The path of a directory entry as the Active Directory page names it.</summary>
		protected string Ldap(string dn)
		{
			return "LDAP://" + Server + "/" + dn;
		}

		protected string Ad(string query, params string[] form)
		{
			return Send<ActiveDirectory>("server=" + HttpUtility.UrlEncode(Server) + "&" + query, form);
		}

		protected string Nds(string query, params string[] form)
		{
			return Send<Quamelor.MobileAdmin.Novell>("server=" + HttpUtility.UrlEncode(Server) + "&" + query, form);
		}

		/// <summary>A page's text for a resource key, looked up as BasePage does: the page's own key first.</summary>
		protected static string L<T>(string key, params object[] args)
		{
			ResourceManager strings = new ResourceManager("Quamelor.MobileAdmin.Common", typeof(BasePage).Assembly);
			strings.IgnoreCase = true;
			return string.Format(strings.GetString(typeof(T).Name + "." + key) ?? strings.GetString(key), args);
		}

		protected static string Q(string value)
		{
			return HttpUtility.UrlEncode(value);
		}

		public override void Dispose()
		{
			Slapd("stop " + data);
			base.Dispose();
		}
	}
}
