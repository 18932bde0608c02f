using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Login.Tests
{
	/// <summary>
	/// The LDAP and RADIUS servers the login modules check against, started by the project's own scripts
	/// (server/ldap/slapd, server/radius/radiusd) on free ports of 127.0.0.1, and stopped at the end.
	/// </summary>
	public sealed class LoginHosts : IDisposable
	{
		private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(LoginHosts).Assembly.Location), "../.."));
		private readonly string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		public readonly int LdapPort, RadiusPort;

		public LoginHosts()
		{
			TcpListener ldap = new TcpListener(IPAddress.Loopback, 0);
			ldap.Start();
			LdapPort = ((IPEndPoint)ldap.LocalEndpoint).Port;
			ldap.Stop();
			using (UdpClient radius = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				RadiusPort = ((IPEndPoint)radius.Client.LocalEndPoint).Port;
			Run("server/ldap/slapd start", "ldap", LdapPort);
			Run("server/radius/radiusd start", "radius", RadiusPort);
		}

		private void Run(string script, string folder, int port)
		{
			using (Process process = Process.Start(new ProcessStartInfo("bash", string.Format("{0}/{1} {2} {3}", Root, script, Path.Combine(data, folder), port)) { UseShellExecute = false }))
			{
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException(script + " failed; see " + data);
			}
		}

		public void Dispose()
		{
			Run("server/ldap/slapd stop", "ldap", 0);
			Run("server/radius/radiusd stop", "radius", 0);
			Directory.Delete(data, true);
		}
	}
}
