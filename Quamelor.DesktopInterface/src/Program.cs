using System;
using System.Windows.Forms;

namespace Quamelor.DesktopInterface
{
	/// <summary>
	/// Quamelor.DesktopInterface.exe: registers the server on the server's settings, running
	/// InstallRegister as the application context of its status dialog. The exit code is 0 once
	/// the server is registered and 1 when the serial dialog is cancelled.
	/// </summary>
	public class Program
	{
		[STAThread]
		public static int Main()
		{
			InstallStatusDialog statusDialog = new InstallStatusDialog();
			InstallRegister context = new InstallRegister();
			context.MainForm = statusDialog;
			bool registered = false;
			statusDialog.Shown += delegate { registered = InstallRegister.RegisterServer(statusDialog, MobileAdminSettings.Instance); };
			Application.Run(context);
			return registered ? 0 : 1;
		}
	}
}
