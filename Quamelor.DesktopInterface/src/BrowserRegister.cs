using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Quamelor.DesktopInterface
{
	/// <summary>
	/// Browser activation: the user activates the serial on the registration server's web site
	/// (the setting RegistrationServer), then OK asks that server again; the dialog ends with OK
	/// only once the server accepts the serial.
	/// </summary>
	public class BrowserRegister : Form
	{
		private string serial;
		private bool renewal;

		public BrowserRegister(string serial, bool renewal)
		{
			this.serial = serial;
			this.renewal = renewal;
			Text = "Attempt Browser Activation";
			ClientSize = new Size(360, 110);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			Label label = new Label();
			label.Text = "Activate the serial number " + serial + " with your web browser at " +
				MobileAdminSettings.Instance.GetRegValue("RegistrationServer", typeof(string)) +
				", then press OK to check the activation.";
			label.SetBounds(10, 10, 340, 56);
			Controls.Add(label);
			Button ok = new Button();
			ok.Text = "OK";
			ok.SetBounds(180, 74, 80, 26);
			ok.Click += new EventHandler(ok_Click);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.SetBounds(270, 74, 80, 26);
			cancel.DialogResult = DialogResult.Cancel;
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		private void ok_Click(object sender, EventArgs e)
		{
			try
			{
				Registration.RegisterServer(serial, MobileAdminSettings.Instance, renewal);
				DialogResult = DialogResult.OK;
			}
			catch (WebException exception)
			{
				MessageBox.Show(this, exception.Message, "Serial number not activated");
			}
		}
	}
}
