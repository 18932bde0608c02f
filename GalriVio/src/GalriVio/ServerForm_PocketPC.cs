/*
 * Server settings screen for Pocket PC: it fills the server name, port and HTTPS choice from
 * Session, and when it is shown with a saved server it connects at once through
 * MainApp.LaunchDocument(false). Connect, or Enter in the server box, stores the fields in
 * Session, saves them and forces a fresh load. Cancel and closing hide the form and exit the
 * program. The HTTPS check box moves beside the port field when it would not fit below it,
 * including while the soft input panel is enabled.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace GalriVio
{
	public class ServerForm_PocketPC : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label labelServer;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.MainMenu mainMenu2;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.TextBox textServer;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.NumericUpDown numericPort;
		private System.Windows.Forms.CheckBox checkHTTPS;
		protected InputPanel inputPanel = new InputPanel();

		public ServerForm_PocketPC()
		{
			InitializeComponent();
			this.Resize += new EventHandler(ServerForm_PocketPC_Resize);
			this.inputPanel.EnabledChanged += new EventHandler(inputPanel_StatusChanged);
			// Applies the layout once before the form is shown, since neither the Resize nor the
			// input panel event has fired yet.
			ServerForm_PocketPC_Resize(null, EventArgs.Empty);
			this.textServer.Text = Session.Server;
			this.numericPort.Value = Session.Port;
			this.checkHTTPS.Checked = Session.UseHTTPS;
			this.textServer.Focus();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ServerForm_PocketPC));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.labelServer = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.textServer = new System.Windows.Forms.TextBox();
			this.checkHTTPS = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.numericPort = new System.Windows.Forms.NumericUpDown();
			this.mainMenu2 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = (System.Drawing.Image)(resources.GetObject("pictureBox1.Image"));
			this.pictureBox1.Location = new System.Drawing.Point(0, 4);
			this.pictureBox1.Size = new System.Drawing.Size(240, 72);
			// 
			// labelServer
			// 
			this.labelServer.Location = new System.Drawing.Point(8, 76);
			this.labelServer.Size = new System.Drawing.Size(224, 64);
			this.labelServer.Text = "Welcome to GalriVio, you must first configure the hostname or the IP address of the server that you installed the Mobile Admin Server onto.";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 143);
			this.label1.Size = new System.Drawing.Size(56, 20);
			this.label1.Text = "Server:";
			// 
			// textServer
			// 
			this.textServer.Location = new System.Drawing.Point(56, 143);
			this.textServer.Size = new System.Drawing.Size(176, 22);
			this.textServer.Text = "";
			this.textServer.WordWrap = false;
			this.textServer.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textServer_KeyPress);
			// 
			// checkHTTPS
			// 
			this.checkHTTPS.Location = new System.Drawing.Point(56, 191);
			this.checkHTTPS.Size = new System.Drawing.Size(168, 20);
			this.checkHTTPS.Text = "Connect using HTTPS";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 168);
			this.label2.Size = new System.Drawing.Size(56, 20);
			this.label2.Text = "Port:";
			// 
			// numericPort
			// 
			this.numericPort.Location = new System.Drawing.Point(56, 168);
			this.numericPort.Maximum = new System.Decimal(new int[] {
																		 65535,
																		 0,
																		 0,
																		 0});
			this.numericPort.Minimum = new System.Decimal(new int[] {
																		 1,
																		 0,
																		 0,
																		 0});
			this.numericPort.Size = new System.Drawing.Size(72, 20);
			this.numericPort.Value = new System.Decimal(new int[] {
																	   4054,
																	   0,
																	   0,
																	   0});
			// 
			// mainMenu2
			// 
			this.mainMenu2.MenuItems.Add(this.menuItem1);
			this.mainMenu2.MenuItems.Add(this.menuItem2);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Connect";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "Cancel";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click_1);
			// 
			// ServerForm_PocketPC
			// 
			this.BackColor = System.Drawing.Color.GhostWhite;
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.numericPort);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.checkHTTPS);
			this.Controls.Add(this.textServer);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.labelServer);
			this.Menu = this.mainMenu2;
			this.Text = "GalriVio";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ServerForm_PocketPC_Closing);
			this.Shown += new System.EventHandler(this.ServerForm_Load);
		}
		#endregion

		private void button2_Click(object sender, System.EventArgs e)
		{
			this.Hide();
			MainApp.LogoutAndExit();
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			// A blank name is saved as empty, which keeps ServerForm_Load from auto-connecting on
			// the next start.
			if (this.textServer.Text != "")
			{
				Session.SessionID = null;
				Session.Server = this.textServer.Text;
				// The port control is limited to 1 through 65535, so the decimal always converts
				// to an int.
				Session.Port = Convert.ToInt32(this.numericPort.Value);
				Session.UseHTTPS = this.checkHTTPS.Checked;
				Session.SaveState();
				MainApp.LaunchDocument(true);
			} else {
				Session.Server = "";
				Session.SaveState();
				MessageBox.Show("Server name cannot be blank.", "GalriVio");
			}
		}

		private void menuItem2_Click_1(object sender, System.EventArgs e)
		{
			this.Hide();
			MainApp.Exit();
		}

		private void ServerForm_Load(object sender, System.EventArgs e)
		{
			if (this.textServer.Text != "")
			{
				MainApp.LaunchDocument(false);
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

		private void ServerForm_PocketPC_Resize(object sender, EventArgs e)
		{
			// A bottom edge beyond the form height means the check box would be cut off; the
			// compact layout uses 7-point Tahoma so it fits to the right of the port box.
			if ((checkHTTPS.Bottom > this.Height) || (this.inputPanel.Enabled))
			{
				this.checkHTTPS.Top = this.numericPort.Top;
				this.checkHTTPS.Left = this.numericPort.Right + 6;
				this.checkHTTPS.Font = new Font("Tahoma", 7, FontStyle.Regular);
			} else {
				this.checkHTTPS.Top = this.numericPort.Bottom + 4;
				this.checkHTTPS.Left = this.numericPort.Left;
				// A new Label's font supplies the default font to restore in the normal layout.
				this.checkHTTPS.Font = (new Label()).Font;
			}
		}

		private void inputPanel_StatusChanged(object sender, EventArgs e)
		{
			ServerForm_PocketPC_Resize(sender, e);
		}

		private void ServerForm_PocketPC_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			this.Hide();
			// e.Cancel is left unset; MainApp.Exit saves the state and ends the thread.
			MainApp.Exit();
		}		
	}
}
