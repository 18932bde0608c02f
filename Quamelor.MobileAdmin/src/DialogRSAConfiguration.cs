using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Asked by the installer when RSA SecurID is on but the agent's sdconf.rec is missing: OK keeps
	/// RSA SecurID on (the file is to be copied from the RSA server), Cancel turns it off.
	/// </summary>
	public class DialogRSAConfiguration : Form
	{
		public DialogRSAConfiguration()
		{
			Text = "RSA SecurID Configuration";
			ClientSize = new Size(360, 110);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			Label label = new Label();
			label.Text = "The RSA ACE/Agent configuration file sdconf.rec was not found in " + Environment.SystemDirectory +
				". Copy it there from the RSA ACE/Server and press OK to use RSA SecurID authentication, or Cancel to turn it off.";
			label.SetBounds(10, 10, 340, 56);
			Button ok = new Button();
			ok.Text = "OK";
			ok.SetBounds(180, 74, 80, 26);
			ok.DialogResult = DialogResult.OK;
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.SetBounds(270, 74, 80, 26);
			cancel.DialogResult = DialogResult.Cancel;
			Controls.Add(label);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}
	}
}
