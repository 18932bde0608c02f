using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Quamelor;
using Quamelor.DesktopInterface;
using Xunit;

namespace Desktop.Tests
{
	[Collection("Console")]
	public class DesktopTests : IDisposable
	{
		static string licenseServer;
		readonly object savedServer = MobileAdminSettings.Instance.GetRegValue("RegistrationServer", typeof(string));

		public void Dispose()
		{
			MobileAdminSettings.Instance.SetRegValue("RegistrationServer", savedServer);
		}

		/// <summary>
		/// Starts the licence server stand-in once and points the setting RegistrationServer at it.
		/// </summary>
		static MobileAdminSettings Settings()
		{
			if (licenseServer == null)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				Thread server = new Thread(() => LicenseServer.LicenseServer.Main(new string[] { port.ToString() }));
				server.IsBackground = true;
				server.Start();
				Thread.Sleep(500);
				licenseServer = "http://127.0.0.1:" + port;
			}
			MobileAdminSettings settings = MobileAdminSettings.Instance;
			settings.SetRegValue("RegistrationServer", licenseServer);
			return settings;
		}

		/// <summary>
		/// Runs the form loop of start, handing each dialog that opens over it to answer, until
		/// start returns; gives the titles of the dialogs in order.
		/// </summary>
		static List<string> RunDialogs(Func<int> start, Func<Form, bool> answer)
		{
			List<string> seen = new List<string>();
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
					if (form.Modal && !seen.Contains(form.Text + "#" + form.GetHashCode()))
					{
						seen.Add(form.Text + "#" + form.GetHashCode());
						if (!answer(form))
							form.Close();
					}
			};
			timer.Start();
			try { start(); }
			finally { timer.Dispose(); }
			return seen.Select(s => s.Substring(0, s.IndexOf('#'))).ToList();
		}

		[Fact]
		public void RegisterServerIsRefusedByTheLicenceServer()
		{
			MobileAdminSettings settings = Settings();
			WebException e = Assert.Throws<WebException>(() => Registration.RegisterServer("TEST-SERIAL", settings, false));
			Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)e.Response).StatusCode);
			Assert.Equal("Invalid Serial Number", ((HttpWebResponse)e.Response).StatusDescription);
			Assert.False(Registration.IsRegistered(settings));
		}

		[Fact]
		public void DesktopProgramShowsTheRefusalThenTheSerialDialogAndCancelEndsIt()
		{
			MobileAdminSettings settings = Settings();
			string serial = settings.Serial;
			settings.Serial = "TEST-SERIAL";
			int exitCode = -1;
			try
			{
				List<string> dialogs = RunDialogs(() => exitCode = Program.Main(), form => form is SerialNumberDialog && (form.DialogResult = DialogResult.Cancel) == DialogResult.Cancel);
				// The stored serial is tried first; the refusal is shown, and the serial dialog follows.
				Assert.Equal(new[] { "Unable to register server", "Register Quamelor Mobile Admin" }, dialogs);
			}
			finally
			{
				settings.Serial = serial;
			}
			Assert.Equal(1, exitCode);
			Assert.False(Registration.IsRegistered(settings));
		}

		[Fact]
		public void BrowseAddsTheUserPickedInTheObjectPicker()
		{
			Form host = new Form();
			WindowsCredentialsPanel panel = new WindowsCredentialsPanel();
			host.Controls.Add(panel);
			host.Shown += delegate { ((Button)panel.Controls["buttonBrowse"]).PerformClick(); };
			System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
			int ticks = 0;
			poll.Tick += delegate { if (panel.Username != "" || ++ticks > 100) host.Close(); };
			List<string> dialogs = RunDialogs(() => { poll.Start(); Application.Run(host); return 0; }, form =>
			{
				ListBox list = form.Controls.OfType<ListBox>().Single();
				list.SelectedItem = "root";
				form.DialogResult = DialogResult.OK;
				return true;
			});
			poll.Dispose();
			Assert.Single(dialogs);
			Assert.Equal(Environment.MachineName + "\\root", panel.Username);
		}
	}
}
