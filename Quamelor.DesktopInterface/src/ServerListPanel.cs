/*
 * A user control whose only child is a header-less, details-view list that fills the panel; at
 * construction it loads one image from an embedded resource into that list's small image list.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Quamelor.DesktopInterface
{
	public class ServerListPanel : UserControl
	{
		#region Member variables
		private ListView listServers;

		/// <summary>
		/// InitializeComponent never assigns this container, so it stays null and Dispose skips it.
		/// </summary>
		private Container components = null;
		#endregion

		#region Constructor
		public ServerListPanel()
		{
			// Draw controls
			InitializeComponent();

			System.Reflection.Assembly execAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			// The name must match the embedded resource exactly; if it does not, this returns null
			// and the image load below fails.
			Stream computerImageStream = execAssembly.GetManifestResourceStream("Quamelor.DesktopInterface.computer.png");

			// Create image list.
			ImageList serverImages = new ImageList();
			serverImages.Images.Add(Image.FromStream(computerImageStream));
			computerImageStream.Close();

			// Set image list.
			listServers.SmallImageList = serverImages;
		}
		#endregion

		#region Dispose
		protected override void Dispose(bool disposing)
		{
			// Owned components are released only on an explicit dispose, not during finalization.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion
		
		#region Component Designer Generated Code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.listServers = new System.Windows.Forms.ListView();
			this.SuspendLayout();
			// 
			// listServers
			// 
			this.listServers.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listServers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.listServers.Location = new System.Drawing.Point(0, 0);
			this.listServers.Name = "listServers";
			this.listServers.Size = new System.Drawing.Size(272, 232);
			this.listServers.TabIndex = 0;
			this.listServers.View = System.Windows.Forms.View.Details;
			// 
			// ServerListPanel
			// 
			this.Controls.Add(this.listServers);
			this.Name = "ServerListPanel";
			this.Size = new System.Drawing.Size(272, 232);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
