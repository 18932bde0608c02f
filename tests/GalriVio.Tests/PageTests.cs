using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MobileAdmin.Tests;
using Quamelor;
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
			/// <summary>The request the client sends, run by the work process.</summary>
			public HttpResponseWrapper Run(string method, Uri url, byte[] body)
			{
				string type = "Quamelor.MobileAdmin." + Path.GetFileNameWithoutExtension(url.AbsolutePath);
				NameValueCollection form = method == "POST" ? new NameValueCollection(System.Web.HttpUtility.ParseQueryString(System.Text.Encoding.UTF8.GetString(body))) : new NameValueCollection();
				return RunWorkProcess(type, "admin", new HttpRequestWrapper(method, url.ToString(), new NameValueCollection(), new NameValueCollection(System.Web.HttpUtility.ParseQueryString(url.Query)), body, form));
			}
		}

		readonly Install install = new Install();

		public PageTests()
		{
			ServerSettings.Instance.SetServerInfo(new ManagedServerInfo("localhost"));
			ServerSettings.Instance.AddServerUser("admin", "localhost");
			Pages = install.Run;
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
