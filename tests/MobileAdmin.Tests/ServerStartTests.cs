using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace MobileAdmin.Tests
{
	/// <summary>
	/// The README's start command, then a client request through nginx, mono-fastcgi-server4 and DispatchPage.
	/// </summary>
	public class ServerStartTests : ServerTest
	{
		private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServerStartTests).Assembly.Location), "..", ".."));

		/// <summary>Runs server/start or server/stop on the install folder home, asserting success.</summary>
		public static void Run(string home, string script, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(Root, "server", script) + " " + arguments);
			info.UseShellExecute = false;
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryStore;
			info.EnvironmentVariables["QUAMELOR_HOME"] = home;
			info.EnvironmentVariables["QUAMELOR_NO_BUILD"] = "1";
			using (Process process = Process.Start(info))
			{
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}

		[Fact]
		public void StartedServerAnswersTheClientAtQuamelor()
		{
			Run(Home, "start", "8491");
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8491/quamelor/Servers.cs");
				request.UserAgent = "Quamelor/3.3.25";
				WebException e = Assert.Throws<WebException>(() => request.GetResponse());
				HttpWebResponse response = (HttpWebResponse)e.Response;

				Assert.Equal(400, (int)response.StatusCode);
				Assert.Contains("The server has not been activated.", new StreamReader(response.GetResponseStream()).ReadToEnd());
				Assert.True(File.Exists(Path.Combine(Home, "bin", "MobileAdminWorkProcess.exe")));
			}
			finally
			{
				Run(Home, "stop", "");
			}
		}
	}
}
