/*
 * Shows a busy screen: a centred text label above a picture box that cycles through four embedded
 * logo images every 300 ms while the form is visible and active. Callers show it with Start, may
 * change the text with SetLabel, and hide it with Stop. The animation timer runs between the
 * Activated and Deactivate events. Pressing Escape, choosing Cancel or trying to close the form
 * only sets the public cancelled flag, which Start clears, so the same form instance is kept and
 * reused.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;

namespace GalriVio
{
	public class LoadingForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuCancel;

		private System.Drawing.Image logo1;
		private System.Drawing.Image logo2;
		private System.Drawing.Image logo3;
		private System.Drawing.Image logo4;
		/// <summary>
		/// Set by the Cancel menu, by Escape and by a close attempt, and reset to false by Start;
		/// nothing in this class acts on it, so it is for callers to read.
		/// </summary>
		public bool cancelled = false;

		public LoadingForm()
		{
			InitializeComponent();

			// Replaces the menu built by InitializeComponent so that the Smartphone placeholder
			// item can be inserted before Cancel.
			mainMenu1 = new System.Windows.Forms.MainMenu();

			if (WinUtil.IsSmartPhone())
			{
				// A blank menu item is so the window is the right
				// size when the menu is displayed (because the 
				// "Cancel" option has moved to the upper right of the screen)
				mainMenu1.MenuItems.Add(new System.Windows.Forms.MenuItem());
			}

			this.menuCancel = new System.Windows.Forms.MenuItem();
			this.menuCancel.Text = "Cancel";
			this.menuCancel.Click += new System.EventHandler(this.menuCancel_Click);

			mainMenu1.MenuItems.Add(this.menuCancel);

			this.Menu = this.mainMenu1;
			
			// CenterControls reads logo1's size, so these bitmaps must be loaded before the
			// CenterControls call at the end of the constructor.
			logo1 = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GalriVio.img.logo1.png"));
			logo2 = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GalriVio.img.logo2.png"));
			logo3 = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GalriVio.img.logo3.png"));
			logo4 = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GalriVio.img.logo4.png"));

			if (WinUtil.IsSmartPhone())
			{
				this.label1.Font = new Font("Nina", 9.75f, FontStyle.Bold);
			}

			this.Resize += new System.EventHandler(this.LoadingForm_Resize);

			this.Activated += new System.EventHandler(this.LoadingForm_Activated);
			this.Deactivate += new System.EventHandler(this.LoadingForm_Deactivate);

			CenterControls();
		}

		public void SetLabel(string labelText)
		{
			// Only changes the text; unlike Start, it neither recentres the controls nor repaints.
			this.label1.Text = labelText;
		}

		public void CenterControls()
		{
			// Stacks the label over the logo and centres the pair vertically: with a form height
			// of 268, a label height of 48 and a logo height of 88, the block is 136 high, so the
			// label top is (268 - 136) / 2 = 66 and the logo starts at 114.
			int totalHeight = this.label1.Height + logo1.Height;

			this.label1.Width = this.Width;

			this.label1.Top = (int)((this.Height - totalHeight) / 2);
			this.label1.Left = 0;

			this.pictureBox1.Size = logo1.Size;
			this.pictureBox1.Top = this.label1.Bottom;
			// Only the logo is centred horizontally; the label spans the full width from 0 and
			// centres its text through TopCenter alignment.
			this.pictureBox1.Left = (int)((this.Width - logo1.Width) / 2);
		}

		public void Start(string labelText, bool showCancel)
		{
			CenterControls();

			// The Cancel item stays in the menu but is greyed when cancelling is not offered.
			menuCancel.Enabled = showCancel;

			cancelled = false;

			if ((labelText == null) || (labelText == ""))
			{
				this.label1.Text = "Loading...";
			} else {
				this.label1.Text = labelText;
			}

			// Restarting at logo1 puts the image back into the cycle that timer1_Tick follows.
			pictureBox1.Image = logo1;

			this.Visible = true;
			// Refresh paints at once, so the screen appears before the caller's work begins; the
			// timer itself is started by the Activated handler, not here.
			this.Refresh();
		}

		public void Stop()
		{
			this.Visible = false;
			timer1.Enabled = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.timer1 = new System.Windows.Forms.Timer();
			this.label1 = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Location = new System.Drawing.Point(72, 104);
			this.pictureBox1.Size = new System.Drawing.Size(100, 88);
			this.pictureBox1.ParentChanged += new System.EventHandler(this.pictureBox1_ParentChanged);
			// 
			// timer1
			// 
			this.timer1.Interval = 300;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 48);
			this.label1.Size = new System.Drawing.Size(224, 48);
			this.label1.Text = "...";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// LoadingForm
			// 
			this.BackColor = System.Drawing.Color.GhostWhite;
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pictureBox1);
			this.Menu = this.mainMenu1;
			this.Text = "GalriVio";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.LoadingForm_Closing);
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.LoadingForm_KeyPress);
			this.Load += new System.EventHandler(this.LoadingForm_Load);
			
		}
		#endregion

		private void pictureBox1_ParentChanged(object sender, System.EventArgs e)
		{
		}

		private void LoadingForm_Load(object sender, System.EventArgs e)
		{
		
		}

		private void LoadingForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			this.cancelled = true;
			// Cancelling the close keeps the form alive for the next Start; the request is only
			// recorded in the cancelled flag.
			e.Cancel = true;
		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			if (this.Visible) 
			{
				// Advances logo1 to logo2 to logo3 to logo4 and back to logo1; an image outside
				// this set, such as none before the first Start, matches no branch and stays as it
				// is.
				if (pictureBox1.Image == logo1) 
				{
					pictureBox1.Image = logo2;
				}
				else if (pictureBox1.Image == logo2) 
				{
					pictureBox1.Image = logo3;
				}
				else if (pictureBox1.Image == logo3) 
				{
					pictureBox1.Image = logo4;
				}
				else if (pictureBox1.Image == logo4) 
				{
					pictureBox1.Image = logo1;
				}
				this.Refresh();
			}
		}

		private void menuCancel_Click(object sender, System.EventArgs e)
		{
			this.cancelled = true;
		}

		private void LoadingForm_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Character 27 is Escape; marking it handled stops further processing of the key.
			if (e.KeyChar == 27)
			{
				this.cancelled = true;
				e.Handled = true;
			}
		}

		private void LoadingForm_Resize(object sender, System.EventArgs e)
		{
			CenterControls();
		}

		private void LoadingForm_Deactivate(object sender, System.EventArgs e)
		{
			// Deactivate pauses the animation while another window is in front, and Activated
			// below resumes it.
			if (timer1 != null)
			{
				timer1.Enabled = false;
			}
		}

		private void LoadingForm_Activated(object sender, System.EventArgs e)
		{
			if (timer1 != null)
			{
				timer1.Enabled = true;
			}
		}

	}
}
