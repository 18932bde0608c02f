using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using HttpUtility = System.Web.HttpUtility;
using MobileAdmin.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace Config.Tests
{
	/// <summary>
	/// Sends each request to MobileAdminConfig through the work process, as DispatchPage hands it on for the
	/// user "admin"; puts back the settings the page changes.
	/// </summary>
	[Collection("Config")]
	public abstract class ConfigTest : ServerTest
	{
		static readonly string[] Changed = { "AuthenticationModule", "SecurID", "DeviceBasedAuthentication", "DeviceIDAutoAdd", "LogLevel" };
		readonly object[] saved = Array.ConvertAll(Changed, name => MobileAdminSettings.Instance.GetRegValue(name, typeof(string)));

		/// <summary>GET query, or POST query with the form given as name, value pairs; returns the page.</summary>
		protected string Send(string query, params string[] form)
		{
			NameValueCollection fields = new NameValueCollection();
			for (int i = 0; i + 1 < form.Length; i += 2)
				fields.Add(form[i], form[i + 1]);
			HttpResponseWrapper response = RunWorkProcess("Quamelor.MobileAdmin.MobileAdminConfig", @".\admin", new HttpRequestWrapper(form.Length > 0 ? "POST" : "GET",
				"http://127.0.0.1/quamelor/MobileAdminConfig.cs?" + query, new NameValueCollection(), new NameValueCollection(HttpUtility.ParseQueryString(query)), new byte[0], fields));
			string page = Encoding.UTF8.GetString(((MemoryStream)response.OutputStream).ToArray());
			Assert.True(response.StatusCode == 200, page);
			return page;
		}

		public override void Dispose()
		{
			for (int i = 0; i < Changed.Length; i++)
				MobileAdminSettings.Instance.SetRegValue(Changed[i], saved[i]);
			base.Dispose();
		}
	}
}
