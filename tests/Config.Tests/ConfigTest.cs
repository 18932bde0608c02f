using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Text;
using HttpUtility = System.Web.HttpUtility;
using MobileAdmin.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Quamelor.SharedMemory;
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

		/// <summary>The page text for a resource key, as GetLocalString gives it.</summary>
		protected static string L(string key, params object[] args)
		{
			return string.Format(new ResourceManager("Quamelor.MobileAdmin.Common", typeof(BasePage).Assembly).GetString(key), args);
		}

		/// <summary>GET query, or POST query with the form given as name, value pairs; returns the page.</summary>
		protected string Send(string query, params string[] form)
		{
			NameValueCollection fields = new NameValueCollection();
			for (int i = 0; i + 1 < form.Length; i += 2)
				fields.Add(form[i], form[i + 1]);
			string name = "Ido" + DateTime.Now.Ticks.ToString("X");
			using (Segment segment = new Segment(name, SharedMemoryCreationFlag.OpenOrCreate))
			{
				ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(ConfigTest).Assembly.Location), "MobileAdminWorkProcess.exe"), name);
				info.UseShellExecute = false;
				info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryStore;
				using (Process worker = Process.Start(info))
				{
					foreach (string value in new[] { "Quamelor.MobileAdmin", "Quamelor.MobileAdmin.MobileAdminConfig", "admin", @".\admin", "secret" })
						segment.SetData(value);
					segment.SetData(new HttpRequestWrapper(form.Length > 0 ? "POST" : "GET", "http://127.0.0.1/quamelor/MobileAdminConfig.cs?" + query,
						new NameValueCollection(), new NameValueCollection(HttpUtility.ParseQueryString(query)), new byte[0], fields).Serialize());
					segment.WaitForInitialWrite(60000);
					Assert.Equal("[SUCCESS]", segment.GetData());
					HttpResponseWrapper response = HttpResponseWrapper.Deserialize(segment.GetRawData());
					worker.WaitForExit(10000);
					string page = Encoding.UTF8.GetString(((MemoryStream)response.OutputStream).ToArray());
					Assert.True(response.StatusCode == 200, page);
					return page;
				}
			}
		}

		public override void Dispose()
		{
			for (int i = 0; i < Changed.Length; i++)
				MobileAdminSettings.Instance.SetRegValue(Changed[i], saved[i]);
			base.Dispose();
		}
	}
}
