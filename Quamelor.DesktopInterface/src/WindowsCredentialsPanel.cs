/*
 * A user control that collects a Windows user name, a password and its confirmation, and can fill
 * the name from a directory picker opened by the Browse button. Callers read Username and Password
 * and should call Verify first, because the properties themselves do no checking.
 */
#pragma warning disable 1591

namespace Quamelor.DesktopInterface
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class WindowsCredentialsPanel : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label labelUsername;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.Label labelConfirm;
		private System.Windows.Forms.TextBox textBoxUsername;
		private System.Windows.Forms.TextBox textBoxPassword;
		private System.Windows.Forms.TextBox textBoxConfirm;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Button buttonBrowse;

		public WindowsCredentialsPanel()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		public string Username
		{
			get
			{
				return textBoxUsername.Text;
			}
			set
			{
				// A null value is ignored, so the current text stays in place.
				if(value != null)
				{
					textBoxUsername.Text = value;
				}
			}
		}

		public string Password
		{
			get
			{
				return textBoxPassword.Text;
			}
			set
			{
				// Setting a password fills the confirmation box too, so a value loaded this way
				// passes Verify's match check.
				if(value != null)
				{
					textBoxPassword.Text = value;
					textBoxConfirm.Text = value;
				}
			}
		}

		public string Confirm
		{
			get
			{
				return textBoxConfirm.Text;
			}
		}

		public bool Verify()
		{
			// A name of only spaces counts as empty. The password may be empty as long as the
			// confirmation is empty too.
			if(textBoxUsername.Text.Trim().Length == 0)
			{
				MessageBox.Show(this, "You must enter a Windows username", "Username not entered", MessageBoxButtons.OK, MessageBoxIcon.Error);
				textBoxUsername.Focus();
				return false;
			}
			// The comparison is exact and case-sensitive.
			if(textBoxPassword.Text != textBoxConfirm.Text)
			{
				MessageBox.Show(this, "Passwords do not match.  Please ensure that the password and confirmation match exactly.", "Passwords do not match", MessageBoxButtons.OK, MessageBoxIcon.Error);
				textBoxPassword.Focus();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.labelUsername = new System.Windows.Forms.Label();
			this.labelPassword = new System.Windows.Forms.Label();
			this.labelConfirm = new System.Windows.Forms.Label();
			this.textBoxUsername = new System.Windows.Forms.TextBox();
			this.textBoxPassword = new System.Windows.Forms.TextBox();
			this.textBoxConfirm = new System.Windows.Forms.TextBox();
			this.buttonBrowse = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelUsername
			// 
			this.labelUsername.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelUsername.Location = new System.Drawing.Point(8, 8);
			this.labelUsername.Name = "labelUsername";
			this.labelUsername.Size = new System.Drawing.Size(104, 23);
			this.labelUsername.TabIndex = 0;
			this.labelUsername.Text = "User name:";
			// 
			// labelPassword
			// 
			this.labelPassword.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelPassword.Location = new System.Drawing.Point(8, 40);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size(104, 23);
			this.labelPassword.TabIndex = 1;
			this.labelPassword.Text = "Password:";
			// 
			// labelConfirm
			// 
			this.labelConfirm.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelConfirm.Location = new System.Drawing.Point(8, 72);
			this.labelConfirm.Name = "labelConfirm";
			this.labelConfirm.Size = new System.Drawing.Size(104, 23);
			this.labelConfirm.TabIndex = 2;
			this.labelConfirm.Text = "Confirm Password:";
			// 
			// textBoxUsername
			// 
			this.textBoxUsername.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxUsername.Location = new System.Drawing.Point(112, 8);
			this.textBoxUsername.Name = "textBoxUsername";
			this.textBoxUsername.Size = new System.Drawing.Size(128, 20);
			this.textBoxUsername.TabIndex = 3;
			this.textBoxUsername.Text = "";
			// 
			// textBoxPassword
			// 
			this.textBoxPassword.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxPassword.Location = new System.Drawing.Point(112, 40);
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.PasswordChar = '*';
			this.textBoxPassword.Size = new System.Drawing.Size(128, 20);
			this.textBoxPassword.TabIndex = 4;
			this.textBoxPassword.Text = "";
			// 
			// textBoxConfirm
			// 
			this.textBoxConfirm.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxConfirm.Location = new System.Drawing.Point(112, 72);
			this.textBoxConfirm.Name = "textBoxConfirm";
			this.textBoxConfirm.PasswordChar = '*';
			this.textBoxConfirm.Size = new System.Drawing.Size(128, 20);
			this.textBoxConfirm.TabIndex = 5;
			this.textBoxConfirm.Text = "";
			// 
			// buttonBrowse
			// 
			this.buttonBrowse.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonBrowse.Location = new System.Drawing.Point(248, 8);
			this.buttonBrowse.Name = "buttonBrowse";
			this.buttonBrowse.Size = new System.Drawing.Size(80, 24);
			this.buttonBrowse.TabIndex = 6;
			this.buttonBrowse.Text = "Browse";
			this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
			// 
			// WindowsCredentialsPanel
			// 
			this.Controls.Add(this.buttonBrowse);
			this.Controls.Add(this.textBoxConfirm);
			this.Controls.Add(this.textBoxPassword);
			this.Controls.Add(this.textBoxUsername);
			this.Controls.Add(this.labelConfirm);
			this.Controls.Add(this.labelPassword);
			this.Controls.Add(this.labelUsername);
			this.Name = "WindowsCredentialsPanel";
			this.Size = new System.Drawing.Size(336, 104);
			this.ResumeLayout(false);
		}
		#endregion
		
		private void buttonBrowse_Click(object sender, System.EventArgs e)
		{
			WindowsUserPicker picker = new WindowsUserPicker();
			picker.UsersAdded += new Quamelor.DesktopInterface.WindowsUserPicker.AddUsersDelegate(UserAdded);
			// Multiple selection is off. The chosen name arrives later through UserAdded, not as a
			// return value.
			picker.ShowUsersDialog(this.ParentForm, false);
		}
		
		private void UserAdded(string[] users)
		{
			// Only the first name is used. An empty array, as when every selected entry failed to
			// resolve, leaves the box unchanged.
			if(users.Length>0)
				textBoxUsername.Text = users[0];
		}
	}
}

#pragma warning restore 1591
