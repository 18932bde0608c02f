using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using HttpUtility = System.Web.HttpUtility;
using MobileAdmin.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace Pages.Tests
{
	/// <summary>
	/// Sends each request to the page through the work process, as DispatchPage does, for the user "admin" on the
	/// managed server "localhost"; the stand-ins keep their data in the test's install folder.
	/// </summary>
	[Collection("Pages")]
	public abstract class PageTest : ServerTest
	{
		static readonly string Bin = Path.GetDirectoryName(typeof(PageTest).Assembly.Location);
		protected int Status;

		protected PageTest()
		{
			foreach (string name in new[] { "TASKSCHEDULER_DATA", "DHCP_DATA", "ITUNES_DATA", "ORACLE_DATA", "WMI_STANDIN_DATA" })
				Environment.SetEnvironmentVariable(name, Home);
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("localhost"));
			ServerSettings.Instance.AddServerUser("admin", "localhost");
		}

		/// <summary>Copies a stand-in's sample data file into the install folder.</summary>
		protected void Ship(string name)
		{
			File.Copy(Path.Combine(Bin, name), Path.Combine(Home, name));
		}

		/// <summary>GET query, or POST query with the form given as name, value pairs; returns the response body.</summary>
		protected string Send<T>(string query, params string[] form) where T : BasePage
		{
			NameValueCollection fields = new NameValueCollection();
			for (int i = 0; i + 1 < form.Length; i += 2)
				fields.Add(form[i], form[i + 1]);
			return Send<T>(query, form.Length > 0 ? "POST" : "GET", fields, new byte[0]);
		}

		protected string Send<T>(string query, string method, NameValueCollection form, byte[] body) where T : BasePage
		{
			HttpRequestWrapper request = new HttpRequestWrapper(method, "http://localhost/quamelor/" + typeof(T).Name + ".cs?" + query,
				new NameValueCollection(), new NameValueCollection(HttpUtility.ParseQueryString(query)), body, form);
			HttpResponseWrapper response = RunWorkProcess(typeof(T).FullName, "admin", request);
			Status = response.StatusCode;
			return Encoding.UTF8.GetString(((MemoryStream)response.OutputStream).ToArray());
		}
	}
}
