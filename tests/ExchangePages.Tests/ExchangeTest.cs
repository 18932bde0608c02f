using System;
using System.IO;
using DirectoryPages.Tests;
using Quamelor;
using Quamelor.MobileAdmin;

namespace ExchangePages.Tests
{
	/// <summary>
	/// The sample Exchange server EXCH01: its WMI data (stubs/Wmi) and store states (stubs/CDOEXM) copied into the
	/// install folder, its directory server the test's slapd; the user "admin" manages it as the directory's
	/// administrator.
	/// </summary>
	public abstract class ExchangeTest : DirectoryTest
	{
		static readonly string Bin = Path.GetDirectoryName(typeof(ExchangeTest).Assembly.Location);
		protected const string Org = "cn=Quamelor,cn=Microsoft Exchange,cn=Services,cn=Configuration,dc=ad,dc=quamelor,dc=test";
		protected const string Group = "cn=First Administrative Group,cn=Administrative Groups," + Org;
		protected const string Exch = "cn=EXCH01,cn=Servers," + Group;
		protected const string Storage = "cn=First Storage Group,cn=InformationStore," + Exch;

		protected ExchangeTest()
		{
			File.WriteAllText(Path.Combine(Home, "EXCH01.xml"),
				File.ReadAllText(Path.Combine(Bin, "WmiData/EXCH01.xml")).Replace("Name=\"localhost\"", "Name=\"" + Server + "\""));
			File.Copy(Path.Combine(Bin, "cdoexm.xml"), Path.Combine(Home, "cdoexm.xml"));
			Environment.SetEnvironmentVariable("CDOEXM_DATA", Home);
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("EXCH01"));
			ServerSettings.Instance.AddServerUser("admin", "EXCH01");
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetCredentials("EXCH01", Admin, "secret");
			admin.Save();
		}

		/// <summary>The Exchange page's method on a directory entry (given by its DN), with more query pairs or a form.</summary>
		protected string Ex(string method, string dn, string query = "", params string[] form)
		{
			return Send<Exchange>("server=EXCH01" + (method == null ? "" : "&method=" + method) + (dn == null ? "" : "&path=" + Q(Ldap(dn))) + query, form);
		}

		/// <summary>The WMI data of EXCH01 as the stand-in keeps it.</summary>
		protected string Wmi
		{
			get { return File.ReadAllText(Path.Combine(Home, "EXCH01.xml")); }
		}
	}
}
