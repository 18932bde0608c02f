using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MobileAdmin.Tests;
using Quamelor;
using Quamelor.SharedMemory;
using Xunit;

namespace GalriVio.Tests
{
	/// <summary>
	/// The client against the real pages, each request run by the work process as DispatchPage runs it after the
	/// licence check, for the user "admin" on the managed server "localhost".
	/// </summary>
	public class PageTests : ClientTest
	{
		class Install : ServerTest
		{
			public static string Registry { get { return RegistryStore; } }
		}

		readonly Install install = new Install();

		public PageTests()
		{
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("localhost"));
			ServerSettings.Instance.AddServerUser("admin", "localhost");
			Pages = Run;
		}

		static HttpResponseWrapper Run(string method, Uri url, byte[] body)
		{
			string type = "Quamelor.MobileAdmin." + Path.GetFileNameWithoutExtension(url.AbsolutePath);
			NameValueCollection form = method == "POST" ? new NameValueCollection(System.Web.HttpUtility.ParseQueryString(System.Text.Encoding.UTF8.GetString(body))) : new NameValueCollection();
			HttpRequestWrapper request = new HttpRequestWrapper(method, url.ToString(), new NameValueCollection(), new NameValueCollection(System.Web.HttpUtility.ParseQueryString(url.Query)), body, form);
			string name = "Client" + Guid.NewGuid().ToString("N");
			using (Segment segment = new Segment(name, SharedMemoryCreationFlag.OpenOrCreate))
			{
				ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(PageTests).Assembly.Location), "MobileAdminWorkProcess.exe"), name);
				info.UseShellExecute = false;
				info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Install.Registry;
				using (Process process = Process.Start(info))
				{
					foreach (string data in new[] { "Quamelor.MobileAdmin", type, "admin", "admin", "secret" })
						segment.SetData(data);
					segment.SetData(request.Serialize());
					segment.WaitForInitialWrite(60000);
					segment.GetData();
					HttpResponseWrapper response = HttpResponseWrapper.Deserialize(segment.GetRawData());
					process.WaitForExit(10000);
					return response;
				}
			}
		}

		public override void Dispose()
		{
			Pages = null;
			base.Dispose();
			install.Dispose();
		}

		[Fact]
		public void ClientShowsTheServersListAndPostsTheAddServerForm()
		{
			Form list = Open("Servers.cs");
			Assert.Equal("localhost", Find<ListView>(list).Items[0].Text);

			Click(list, "Add Server");
			Form add = Shown();
			Assert.Equal(new[] { "Servers.cs" }, Requests);
			Find<TextBox>(add).Text = "server2";
			Click(add, "Add");
			Assert.Equal("application/x-www-form-urlencoded Hostname+or+IP=server2", Posts.Single());
			Assert.Equal(new[] { "GalriVio: Your licence allows 1 servers." }, Boxes);
			Assert.Equal("Add Server", All(Shown()).OfType<Label>().First().Text);
		}
	}
}
