using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MobileAdmin.Tests;
using Xunit;

namespace MiscPages.Tests
{
	/// <summary>The server started by server/start on a free port, stopped by server/stop after the tests.</summary>
	public class WebHost : ServerTest
	{
		public readonly int Port;

		public WebHost()
		{
			Port = FreePort();
			try
			{
				ServerStartTests.Run(Home, "start", Port.ToString());
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public string HomeFolder { get { return Home; } }

		/// <summary>A loopback port that nothing listens on now.</summary>
		public static int FreePort()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		/// <summary>GET, or POST of the form given as name, value pairs, to a path under /quamelor/.</summary>
		public string Send(string path, params string[] form)
		{
			using (WebClient client = new WebClient())
			{
				string url = "http://127.0.0.1:" + Port + "/quamelor/" + path;
				if (form.Length == 0)
					return client.DownloadString(url);
				NameValueCollection fields = new NameValueCollection();
				for (int i = 0; i + 1 < form.Length; i += 2)
					fields.Add(form[i], form[i + 1]);
				return Encoding.UTF8.GetString(client.UploadValues(url, fields));
			}
		}

		public override void Dispose()
		{
			ServerStartTests.Run(Home, "stop", "");
			base.Dispose();
		}
	}

	public class WebHostTests : IClassFixture<WebHost>
	{
		readonly WebHost host;

		public WebHostTests(WebHost host)
		{
			this.host = host;
		}

		[Fact]
		public void HttpTesterShowsItsFormAndTheStatusOfTheRequestItSends()
		{
			Assert.Contains("<input type=text name=url value=\"\"", host.Send("Http.cs"));
			string answer = host.Send("Http.cs", "url", "http://127.0.0.1:" + host.Port + "/quamelor/Default.aspx", "method", "GET");
			Assert.Contains("name=method value=\"GET\"", answer);
			Assert.EndsWith("<br/>OK OK", answer);
			Assert.EndsWith("<br/>NotFound Not Found", host.Send("Http.cs", "url", "http://127.0.0.1:" + host.Port + "/quamelor/Missing.html", "method", "GET"));
		}

		[Fact]
		public void HttpTesterSendsTheHeadersAndBodyEntered()
		{
			int port = WebHost.FreePort();
			using (HttpListener target = new HttpListener())
			{
				target.Prefixes.Add("http://127.0.0.1:" + port + "/");
				target.Start();
				string seen = null;
				Task answered = Task.Run(delegate
				{
					HttpListenerContext request = target.GetContext();
					seen = request.Request.Headers["X-Test"] + " " + request.Request.ContentType + " " + new StreamReader(request.Request.InputStream).ReadToEnd();
					request.Response.Close();
				});
				string answer = host.Send("Http.cs", "url", "http://127.0.0.1:" + port + "/", "method", "POST", "headers", "X-Test: 1\r\nContent-Type: text/plain", "body", "a=b");
				answered.Wait();
				Assert.Equal("1 text/plain a=b", seen);
				Assert.EndsWith("<br/>OK OK", answer);
			}
		}

		[Fact]
		public void FormValueLikeMarkupPassesAsInAspNet2()
		{
			string answer = host.Send("Http.cs", "url", "http://127.0.0.1:" + host.Port + "/quamelor/Default.aspx", "method", "GET", "body", "<System Assigned>");
			Assert.Contains("&lt;System Assigned&gt;</textarea>", answer);
		}

		[Fact]
		public void DefaultPageRendersTheServersUrls()
		{
			string page = host.Send("Default.aspx");
			string server = "http://" + Environment.MachineName + ":" + host.Port + "/";
			Assert.Contains("<a href=\"" + server + "\">" + server + "</a>", page);
			Assert.Contains(server + "quamelor/web/Default.aspx", page);
			Assert.Contains("<a href=\"file:///" + host.HomeFolder + "/client\">" + host.HomeFolder + "/client</a>", page);
			Assert.Contains("Mobile Admin port: " + host.Port, page);
		}
	}
}
