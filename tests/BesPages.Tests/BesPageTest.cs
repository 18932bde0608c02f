using System.IO;
using System.Resources;
using System.Xml;
using NetPages.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace BesPages.Tests
{
	/// <summary>
	/// The BlackBerry page on the sample server SAMPLESRV: the client programs (stubs/BES) and their data in the server's
	/// BES folder; BES 4 by the sample data, BES 3.5 when the user administration service names the 3.5 client.
	/// </summary>
	public abstract class BesPageTest : NetPageTest
	{
		protected readonly string BesData;

		protected BesPageTest(bool bes35)
		{
			string bin = Path.GetDirectoryName(typeof(BesPageTest).Assembly.Location);
			string folder = Directory.CreateDirectory(Shared("C$/Program Files/Research In Motion/BlackBerry Enterprise Server")).FullName;
			foreach (string file in new[] { "BESUserAdminClient", "BESUserAdminClient.exe", "BBUserAdminClient", "BBUserAdminClient.exe", "bes.xml" })
				File.Copy(Path.Combine(bin, file), Path.Combine(folder, file));
			BesData = Path.Combine(folder, "bes.xml");
			if (bes35)
				File.WriteAllText(DataFile, File.ReadAllText(DataFile).Replace("BESUserAdminClient.exe", "BBUserAdminClient.exe"));
			else
			{
				ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
				admin.SetProperty("SAMPLESRV", "BESPassword", "Sample#2008", true);
				admin.Save();
			}
		}

		/// <summary>Home: the version read from the client program gives the BES 3.5 or BES 4 list of servers.</summary>
		[Fact]
		public void HomeListsTheServers()
		{
			string page = Bes("");
			Assert.Contains("BES01 (Running)", page);
			Assert.Contains("BES02 (Running)", page);
		}

		protected string Bes(string query, params string[] form)
		{
			return Page<BESManager>(query, form);
		}

		/// <summary>The page's text for a resource key, as GetLocalString finds it: the page's own key first, any case.</summary>
		protected static new string L(string key, params object[] args)
		{
			ResourceManager strings = new ResourceManager("Quamelor.MobileAdmin.Common", typeof(BasePage).Assembly) { IgnoreCase = true };
			return string.Format(strings.GetString("BESManager." + key) ?? strings.GetString(key), args);
		}

		/// <summary>Whether the sample server's service runs, as its WMI data holds it.</summary>
		protected bool Started(string service)
		{
			XmlDocument wmi = new XmlDocument();
			wmi.Load(DataFile);
			return ((XmlElement)wmi.SelectSingleNode("//instance[@Name='" + service + "']")).GetAttribute("Started") == "true";
		}

		/// <summary>The BlackBerry server that holds the user in the client programs' data, or null.</summary>
		protected XmlElement User(string name)
		{
			XmlDocument bes = new XmlDocument();
			bes.Load(BesData);
			return (XmlElement)bes.SelectSingleNode("/bes/server/user[@name='" + name + "']");
		}
	}
}
