using System.Drawing;
using System.Windows.Forms;

namespace Quamelor.DesktopInterface
{
	/// <summary>
	/// The status window shown while InstallRegister registers the server; the dialogs of the
	/// registration are shown over it.
	/// </summary>
	public class InstallStatusDialog : Form
	{
		public InstallStatusDialog()
		{
			Text = "Quamelor Mobile Admin";
			ClientSize = new Size(320, 60);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			Label label = new Label();
			label.Text = "Registering the server...";
			label.Dock = DockStyle.Fill;
			label.TextAlign = ContentAlignment.MiddleCenter;
			Controls.Add(label);
		}

		/// <summary>
		/// Takes the status window away once registration has ended.
		/// </summary>
		public void Undisplay()
		{
			Close();
		}
	}
}
