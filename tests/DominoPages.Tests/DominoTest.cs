using System;
using System.IO;
using System.Resources;
using Pages.Tests;
using Quamelor;
using Quamelor.MobileAdmin;

namespace DominoPages.Tests
{
	/// <summary>
	/// Sends the requests through the work process for the user "admin" on "localhost", whose connect-as name and
	/// password are those of Ann Admin in the Domino stand-in's directory; the server's databases are a copy of the
	/// stand-in's sample data in the test's install folder.
	/// </summary>
	public abstract class DominoTest : PageTest
	{
		protected readonly string Data;

		protected DominoTest()
		{
			Data = Path.Combine(Home, "DominoData");
			string sample = Path.Combine(Path.GetDirectoryName(typeof(DominoTest).Assembly.Location), "DominoData");
			foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
			{
				string copy = Data + file.Substring(sample.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			Environment.SetEnvironmentVariable("DOMINO_DATA", Data);
			// The Notes login an earlier test stored stays in the settings' cached user.
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetProperty("localhost", "DominoLogin", null, true);
			admin.Save();
		}

		/// <summary>The Domino page's text for a resource key, looked up as BasePage does: its own key first, any case.</summary>
		protected static new string L(string key, params object[] args)
		{
			ResourceManager strings = new ResourceManager("Quamelor.MobileAdmin.Common", typeof(BasePage).Assembly);
			strings.IgnoreCase = true;
			return string.Format(strings.GetString("Domino." + key) ?? strings.GetString(key), args);
		}

		protected string Page(string query, params string[] form)
		{
			return Send<Quamelor.MobileAdmin.Domino>("server=localhost&nserver=Mail01/Example&" + query, form);
		}

		protected string Bes(string query, params string[] form)
		{
			return Send<BESDomino>("server=localhost&nserver=Mail01/Example&" + query, form);
		}

		protected string Read(string file)
		{
			return File.ReadAllText(Path.Combine(Data, file));
		}
	}
}
