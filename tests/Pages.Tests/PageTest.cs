using System;
using System.Collections.Specialized;
using System.IO;
using System.Resources;
using System.Text;
using HttpUtility = System.Web.HttpUtility;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace Pages.Tests
{
	/// <summary>
	/// Runs a page the way the work process does (BasePage.ExecuteWorkProcessRequest) for the user "admin" on the
	/// managed server "localhost"; settings, the user store and the stand-ins' data live in a fresh folder per test.
	/// </summary>
	[Collection("Pages")]
	public abstract class PageTest : IDisposable
	{
		static PageTest()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "quamelor-pages-registry"));
		}

		protected readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		protected int Status;

		protected PageTest()
		{
			MobileAdminSettings.Instance.Path = Home;
			foreach (string name in new[] { "TASKSCHEDULER_DATA", "DHCP_DATA", "ITUNES_DATA", "ORACLE_DATA" })
				Environment.SetEnvironmentVariable(name, Home);
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("localhost"));
			ServerSettings.Instance.AddServerUser("admin", "localhost");
		}

		/// <summary>The page text for a resource key, as GetLocalString gives it.</summary>
		protected static string L(string key, params object[] args)
		{
			return string.Format(new ResourceManager("Quamelor.MobileAdmin.Common", typeof(BasePage).Assembly).GetString(key), args);
		}

		public void Dispose()
		{
			Directory.Delete(Home, true);
		}

		/// <summary>GET query, or POST query with the form given as name, value pairs; returns the response body.</summary>
		protected string Send<T>(string query, params string[] form) where T : BasePage, new()
		{
			NameValueCollection fields = new NameValueCollection();
			for (int i = 0; i + 1 < form.Length; i += 2)
				fields.Add(form[i], form[i + 1]);
			return Send<T>(query, form.Length > 0 ? "POST" : "GET", fields, new byte[0]);
		}

		protected string Send<T>(string query, string method, NameValueCollection form, byte[] body) where T : BasePage, new()
		{
			HttpRequestWrapper request = new HttpRequestWrapper(method, "http://localhost/quamelor/" + typeof(T).Name + ".cs?" + query,
				new NameValueCollection(), HttpUtility.ParseQueryString(query), body, form);
			HttpResponseWrapper response = new T().ExecuteWorkProcessRequest("admin", "admin", "secret", request);
			Status = response.StatusCode;
			return Encoding.UTF8.GetString(((MemoryStream)response.OutputStream).ToArray());
		}
	}
}
