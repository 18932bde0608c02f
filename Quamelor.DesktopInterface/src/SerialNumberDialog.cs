using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quamelor.DesktopInterface
{
	/// <summary>
	/// Asks for the serial number and the proxy to register through; its browser button
	/// activates the serial with BrowserRegister instead.
	/// </summary>
	public class SerialNumberDialog : Form
	{
		private TextBox textSerial = new TextBox();
		private CheckBox checkUseProxy = new CheckBox();
		private TextBox textProxyHost = new TextBox();
		private TextBox textProxyPort = new TextBox();
		private TextBox textProxyUsername = new TextBox();
		private TextBox textProxyPassword = new TextBox();
		private bool didBrowserRegistration;

		/// <param name="proxyPort">-1 when no proxy port is set</param>
		public SerialNumberDialog(string serial, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword)
		{
			Text = "Register Quamelor Mobile Admin";
			ClientSize = new Size(360, 250);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			textSerial.Text = serial ?? "";
			checkUseProxy.Text = "Connect through a proxy server";
			checkUseProxy.Checked = proxyHost != null;
			textProxyHost.Text = proxyHost ?? "";
			textProxyPort.Text = proxyPort == -1 ? "" : proxyPort.ToString();
			textProxyUsername.Text = proxyUsername ?? "";
			textProxyPassword.Text = proxyPassword ?? "";
			textProxyPassword.PasswordChar = '*';

			AddRow(0, "Serial number:", textSerial);
			checkUseProxy.SetBounds(10, 40, 340, 22);
			Controls.Add(checkUseProxy);
			AddRow(70, "Proxy host:", textProxyHost);
			AddRow(100, "Proxy port:", textProxyPort);
			AddRow(130, "Proxy username:", textProxyUsername);
			AddRow(160, "Proxy password:", textProxyPassword);

			Button ok = AddButton("OK", 10, DialogResult.OK);
			CancelButton = AddButton("Cancel", 100, DialogResult.Cancel);
			Button browser = AddButton("Activate with browser...", 190, DialogResult.None);
			browser.Width = 160;
			browser.Click += new EventHandler(browser_Click);
			AcceptButton = ok;
		}

		private void AddRow(int y, string text, TextBox box)
		{
			Label label = new Label();
			label.Text = text;
			label.SetBounds(10, y + 13, 120, 20);
			box.SetBounds(130, y + 10, 220, 20);
			Controls.Add(label);
			Controls.Add(box);
		}

		private Button AddButton(string text, int x, DialogResult result)
		{
			Button button = new Button();
			button.Text = text;
			button.SetBounds(x, 210, 80, 26);
			button.DialogResult = result;
			Controls.Add(button);
			return button;
		}

		private void browser_Click(object sender, EventArgs e)
		{
			BrowserRegister br = new BrowserRegister(SerialNumber, false);
			if (br.ShowDialog(this) == DialogResult.OK)
			{
				didBrowserRegistration = true;
				DialogResult = DialogResult.OK;
			}
		}

		public string SerialNumber { get { return textSerial.Text.Trim(); } }
		public bool UseProxy { get { return checkUseProxy.Checked; } }
		public string ProxyHost { get { return textProxyHost.Text.Trim(); } }

		/// <summary>
		/// -1 when no port is given.
		/// </summary>
		public int ProxyPort
		{
			get
			{
				int port;
				return int.TryParse(textProxyPort.Text, out port) ? port : -1;
			}
		}

		/// <summary>
		/// Null when no username is given.
		/// </summary>
		public string ProxyUsername { get { return textProxyUsername.Text.Length == 0 ? null : textProxyUsername.Text; } }
		public string ProxyPassword { get { return textProxyPassword.Text; } }

		/// <summary>
		/// True when the serial was activated through BrowserRegister.
		/// </summary>
		public bool DidBrowserRegistration { get { return didBrowserRegistration; } }
	}
}
