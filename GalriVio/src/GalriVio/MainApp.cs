/*
 * Application entry point and static hub: Main loads saved session state, picks the server
 * configuration form for Smartphone or Pocket PC, and runs it as the main form. The other static
 * methods act on that stored form and on the Cache and Session classes. LaunchDocument first
 * applies the logout timeout, then requests the start document from the configured server.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Security.Cryptography.X509Certificates;


namespace GalriVio
{
	public class MainApp
	{
		public class CertificateValidation : ICertificatePolicy
		{
			// Always accept
			public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem) 
			{ 
				return true; 
			}
		}

		
		/// <summary>
		/// Assigned only in Main; the ServerForm methods dereference it, so they must run after
		/// Main has set it.
		/// </summary>
		private static Form serverForm = null;

		public MainApp()
		{
		}

		// The main entry point for the application.
		static void Main() 
		{
			Session.LoadState();

			if (WinUtil.IsSmartPhone())
			{
				serverForm = new ServerForm_SmartPhone();
			} else {
				serverForm = new ServerForm_PocketPC();
			}

			Application.Run(serverForm);
		}

		public static void Logout()
		{
			Cache.Clear();
			Session.ClearSession();
		}

		public static void Exit()
		{
			Session.SaveState();
			ServerFormHide();
			// Ends the program as the Compact Framework's Exit does, without Closing events (Mono's Exit raises them).
			Application.ExitThread();
		}

		public static void LogoutAndExit()
		{
			Cache.Clear();
			// Unlike Exit, the session is cleared and the state is not saved before the thread
			// ends.
			Session.ClearSession();
			ServerFormHide();
			Application.ExitThread();
		}

		public static bool ServerFormVisible()
		{
			return serverForm.Visible;
		}

		public static void ServerFormHide()
		{
			serverForm.Hide();
		}

		public static void ServerFormShow()
		{
			serverForm.Enabled = true;
			serverForm.Show();
		}

		public static void LaunchDocument(bool forceLoad)
		{
			// The cached session is dropped when the timeout is 0, when the saved exit tick is
			// ahead of the current tick count (the counter has restarted), or when the timeout has
			// passed: with a timeout of 5 minutes, 5 * 60 * 1000 = 300000 ms, so an exit at tick
			// 1000000 expires after tick 1300000. A negative timeout never clears.
			if ((Session.LogoutTimeout == 0) || ((Session.LogoutTimeout > 0) && ((Session.LastExitTime > Environment.TickCount) || (((Session.LogoutTimeout * 60 * 1000) + Session.LastExitTime) < Environment.TickCount)))) {
				Cache.Clear();
				Session.ClearSession();
			}
			
			// The server uses a self signed certificate
			if (Session.UseHTTPS)
			{
				System.Net.ServicePointManager.CertificatePolicy = new CertificateValidation();
			}
			
			try
			{
				DocumentFactory.Get(null, new Uri((Session.UseHTTPS ? "https://" : "http://") + Session.Server + ":" + Session.Port + "/quamelor/Servers.cs"), "Connecting to '" + Session.Server + "'...", forceLoad, null);
			}
			catch (UriFormatException)
			{
				MessageBox.Show("Invalid Server '" + Session.Server + "' configured. Enter only the server name or server IP.", "GalriVio", 
					MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error setting configuration, Server '" + Session.Server + " Port '" + Session.Port + "'. Check your configuration settings. Exception details: " + ex.Message, "GalriVio", 
					MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
		}
	}
}
