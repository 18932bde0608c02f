/*
 * Server settings screen for Smartphone, where the port is typed into a plain text box and checked
 * by hand. The form starts disabled and is enabled once shown, after an automatic connect attempt
 * when a server is already saved. Each activation arms a 200 ms one-shot timer that moves focus to
 * the server box if no input control has it, and Done and Cancel disarm it before acting. Done
 * validates the server and port, stores them in Session and forces a load; Cancel and closing hide
 * the form and exit.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace GalriVio
{
	public class ServerForm_SmartPhone : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu2;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.TextBox textServer;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.CheckBox checkHTTPS;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.TextBox numericPort;
		private System.Windows.Forms.Label labelPort;
		private System.Windows.Forms.Label labelInfo;
		private System.Windows.Forms.Label labelServer;
		Timer timer = null;

		public ServerForm_SmartPhone()
		{
			InitializeComponent();
			this.Activated += new EventHandler(ServerForm_SmartPhone_Activated);

			this.textServer.Text = Session.Server;
			this.numericPort.Text = Session.Port.ToString();
			this.checkHTTPS.Checked = Session.UseHTTPS;

			this.timer = new Timer();
			timer.Tick += new EventHandler(timer_Tick);
			// Stays off until the Activated handler arms it.
			this.timer.Enabled = false;
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ServerForm_SmartPhone));
			this.labelInfo = new System.Windows.Forms.Label();
			this.labelServer = new System.Windows.Forms.Label();
			this.textServer = new System.Windows.Forms.TextBox();
			this.checkHTTPS = new System.Windows.Forms.CheckBox();
			this.labelPort = new System.Windows.Forms.Label();
			this.mainMenu2 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.numericPort = new System.Windows.Forms.TextBox();
			// 
			// labelInfo
			// 
			this.labelInfo.Font = new System.Drawing.Font("Nina", 8F, System.Drawing.FontStyle.Regular);
			this.labelInfo.Location = new System.Drawing.Point(0, 45);
			this.labelInfo.Size = new System.Drawing.Size(235, 67);
			this.labelInfo.Text = "Welcome to GalriVio, you must first configure the hostname or the IP address of the server that you installed the Mobile Admin Server onto.";
			// 
			// labelServer
			// 
			this.labelServer.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.labelServer.Location = new System.Drawing.Point(0, 121);
			this.labelServer.Size = new System.Drawing.Size(48, 16);
			this.labelServer.Text = "Server:";
			this.labelServer.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// textServer
			// 
			this.textServer.Font = new System.Drawing.Font("Nina", 9F, System.Drawing.FontStyle.Regular);
			this.textServer.Location = new System.Drawing.Point(49, 118);
			this.textServer.Size = new System.Drawing.Size(122, 22);
			this.textServer.Text = "";
			this.textServer.WordWrap = false;
			this.textServer.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textServer_KeyPress);
			// 
			// checkHTTPS
			// 
			this.checkHTTPS.Font = new System.Drawing.Font("Nina", 9F, System.Drawing.FontStyle.Regular);
			this.checkHTTPS.Location = new System.Drawing.Point(49, 164);
			this.checkHTTPS.Size = new System.Drawing.Size(159, 16);
			this.checkHTTPS.Text = "Connect using HTTPS";
			// 
			// labelPort
			// 
			this.labelPort.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.labelPort.Location = new System.Drawing.Point(0, 142);
			this.labelPort.Size = new System.Drawing.Size(48, 20);
			this.labelPort.Text = "Port:";
			this.labelPort.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// mainMenu2
			// 
			this.mainMenu2.MenuItems.Add(this.menuItem1);
			this.mainMenu2.MenuItems.Add(this.menuItem2);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Done";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "Cancel";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click_1);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Size = new System.Drawing.Size(240, 48);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			// 
			// numericPort
			// 
			this.numericPort.Font = new System.Drawing.Font("Nina", 9F, System.Drawing.FontStyle.Regular);
			this.numericPort.Location = new System.Drawing.Point(49, 140);
			this.numericPort.Size = new System.Drawing.Size(122, 22);
			this.numericPort.Text = "";
			this.numericPort.WordWrap = false;
			this.numericPort.GotFocus += new System.EventHandler(this.numericPort_GotFocus);
			// 
			// ServerForm_SmartPhone
			// 
			this.BackColor = System.Drawing.Color.GhostWhite;
			this.ClientSize = new System.Drawing.Size(234, 180);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.labelPort);
			this.Controls.Add(this.labelServer);
			this.Controls.Add(this.labelInfo);
			this.Controls.Add(this.textServer);
			this.Controls.Add(this.numericPort);
			this.Controls.Add(this.checkHTTPS);
			this.Enabled = false;
			this.Menu = this.mainMenu2;
			this.Text = "GalriVio";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ServerForm_SmartPhone_Closing);
			this.Shown += new System.EventHandler(this.ServerForm_Load);
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			this.Hide();
			MainApp.LogoutAndExit();
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			timer.Enabled = false;

			int port;

			try
			{
				port = Convert.ToInt32(this.numericPort.Text);
			}
			catch
			{
				// Any text Convert cannot parse, such as "abc" or an empty box, becomes 0 and so
				// fails the range check below; "65536" parses but is out of range.
				port = 0;
			}

			if (this.textServer.Text == "")
			{
				Session.Server = "";
				Session.SaveState();
				MessageBox.Show("Server name cannot be blank.", "GalriVio");
			} else if ((port < 1) || (port > 65535)) {
				MessageBox.Show("An invalid port number was entered.  You must enter a number between 1 and 65535.  The default is " + 4054 + ".", "GalriVio");
				this.numericPort.Text = 4054.ToString();
			} else {
				// Focus leaves the input boxes before the connection starts.
				this.labelInfo.Focus();

				Session.Port = port;

				Session.SessionID = null;
				Session.Server = this.textServer.Text;
				Session.UseHTTPS = this.checkHTTPS.Checked;
				Session.SaveState();
				
				MainApp.LaunchDocument(true);
			} 
		}

		private void menuItem2_Click_1(object sender, System.EventArgs e)
		{
			timer.Enabled = false;

			this.Hide();
			MainApp.Exit();
		}

		private void ServerForm_Load(object sender, System.EventArgs e)
		{
			if (this.textServer.Text != "")
			{
				MainApp.LaunchDocument(false);
				this.Enabled = true;
			} else {
				this.Enabled = true;
				this.textServer.Focus();
			}
		}

		private void textServer_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			char c = e.KeyChar;
			
			if (c == 13)
			{
				e.Handled = true;
				this.menuItem1_Click(sender, EventArgs.Empty);
			}
		}

		private void numericPort_GotFocus(object sender, EventArgs e)
		{
			if (sender is Control)
			{
				// Switches key input to numbers while the port box has focus.
				WinUtil.SetInputMode((Control) sender, WinUtil.InputMode.EIM_NUMBERS);
			}
		}

		private void ServerForm_SmartPhone_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			this.Hide();
			MainApp.Exit();
		}

		private void ServerForm_SmartPhone_Activated(object sender, EventArgs e)
		{
			this.timer.Interval = 200;
			this.timer.Enabled = true;
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			// Disabling the timer first makes it fire only once per activation.
			timer.Enabled = false;

			if (this.Visible && !this.textServer.Focused && !this.numericPort.Focused && !this.checkHTTPS.Focused)
			{
				this.textServer.Focus();
			}
		}
	}
}
