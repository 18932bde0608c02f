using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace GalriVio {
	/// <summary>
	/// This class represents a document displayed to the user.
	/// It is an abstract representation of a full screen device display including menus, forms, etc.
	/// </summary>
	public abstract class Document {
		private const int titleLabelBottomMargin = 2;
		private const int titleLabelLeftMargin = 2;

		protected Uri url;
		protected Uri prevUrl;

		protected String title;
		protected int formTop;
		protected int formHeight;

		protected Form form = null;
		protected InputPanel inputPanel = null;
		protected int inputPanelHeight = 0;
		protected ResizeEvent resizeEvent = null;

		protected MenuItem optionsMenu = null;
		protected bool optionsMenuAdded = false;
		protected Command cancelMenuItem = null;
		protected bool commonMenuItemsAdded = false;

		public bool loaded = false;
		public bool destroyed = false;

		protected Timer logoutTimer = null;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="prevUrl">Previous url</param>
		/// <param name="url">The url of this document's construction.</param>
		public Document(Uri prevUrl, Uri url) {
			this.prevUrl = prevUrl;
			this.url = url;

			form = new Form();
			form.Enabled = false;
			form.BackColor = Color.GhostWhite;
			form.Visible = false;
			form.Text = "GalriVio";

			formTop = 0;
			formHeight = form.Height;

			ClearMenus();

			if(Session.LogoutTimeout>0) {
				form.Activated += new EventHandler(form_Activated);
				form.Deactivate += new EventHandler(form_Deactivate);
				logoutTimer = new Timer();
				logoutTimer.Interval = Session.LogoutTimeout*60*1000;
				logoutTimer.Tick += new EventHandler(timer_Tick);
			}

			if(WinUtil.IsPocketPC()) {
				inputPanel = new InputPanel();
				inputPanel.EnabledChanged += new EventHandler(inputPanel_StatusChanged);
			}

			form.Resize += new EventHandler(form_Resize);
			form.KeyPress += new KeyPressEventHandler(form_KeyPress);
			form.Closing += new System.ComponentModel.CancelEventHandler(form_Closing);
		}

		/// <summary>
		/// Create a nice title bar for the document.
		/// </summary>
		/// <param name="titleText">The text to be displayed in the title bar</param>
		/// <param name="iconFile">The file name of the icon to be displayed in the title bar</param>
		public void TitleBar(String titleText, String iconFile) {
			Panel title = new Panel();
			Label titleLabel = null;
			Bitmap icon = null;

			formTop = 0;
			this.title = titleText;
			if(this.title.Trim() == "") {
				this.title = "GalriVio";
			}

			try {
				icon = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GalriVio.img."+iconFile));
			} catch (Exception) {}

			PictureBox iconBox = null;
			if(icon != null) {
				try {
					iconBox = new PictureBox();
					iconBox.Image = icon;
					iconBox.Size = icon.Size;
					iconBox.Left = titleLabelLeftMargin;
					iconBox.Top = 0;
				} catch (Exception) {}
			}

			Graphics graphics = form.CreateGraphics();

			titleLabel = new Label();
			titleLabel.Text = this.title;
			if(WinUtil.IsSmartPhone()) {
				titleLabel.Font = new Font("Nina", 9.75f, FontStyle.Bold);
			}
			titleLabel.Top = 0;
			titleLabel.Left = titleLabelLeftMargin;
			titleLabel.Width = form.Width;

			int Tly = WinUtil.GetFontPixelHeight(graphics, titleLabel.Font);
			if(iconBox == null) {
				// No icon use all the available space for the text.
				titleLabel.Height = WinUtil.GetLineCount(graphics, titleLabel) * Tly + titleLabelBottomMargin;
				if(titleLabel.Height > form.Height / 2) {
					// Make sure we don't use more than half of the screen for the title.
					titleLabel.Height = form.Height / 2;
				}
				formTop = titleLabel.Height;
			} else {
				// Icon, make room for it.
				if(iconBox.Height < Tly) {
					iconBox.Top = (Tly - iconBox.Height + titleLabelBottomMargin)/2;
				}
				titleLabel.Left = iconBox.Right + titleLabelLeftMargin;
				titleLabel.Width = titleLabel.Width - titleLabel.Left;
				titleLabel.Height = WinUtil.GetLineCount(graphics, titleLabel) * Tly + titleLabelBottomMargin;
				if(titleLabel.Height > form.Height / 2) {
					// Make sure we don't use more than half of the screen for the title.
					titleLabel.Height = form.Height / 2;
					formTop = titleLabel.Height;
				} else if(titleLabel.Height < iconBox.Bottom) {
					titleLabel.Top = (iconBox.Height - titleLabel.Height)/2;
					formTop = iconBox.Height;
				} else {
					formTop = titleLabel.Height;
				}
			}
			formHeight = form.Height - formTop;
			titleLabel.BackColor = Color.Lavender;

			graphics.Dispose();

			title.Location = new Point(0,0);
			title.Width = form.Width;
			title.Height = formTop;
			title.BackColor = titleLabel.BackColor;

			if(iconBox != null) {
				title.Controls.Add(iconBox);
			}
			title.Controls.Add(titleLabel);
			form.Controls.Add(title);
		}

		/// <summary>
		/// This is called when the SIP goes away or shows up.
		/// </summary>
		private void inputPanel_StatusChanged(object sender, EventArgs e) {
			this.inputPanelHeight = 0;

			if(form == null) {
				return;
			}
			if(inputPanel == null) {
				return;
			}

			if(inputPanel.Enabled) {
				this.inputPanelHeight = inputPanel.Bounds.Height;
			}

			if(loaded && resizeEvent!=null) {
				resizeEvent();
			}
		}

		public void form_KeyPress(object sender, KeyPressEventArgs e) {
			if(e.KeyChar == 27) {
				e.Handled = true;
				Back();
			}
		}

		private void form_Resize(object sender, System.EventArgs e) {
			if(loaded && resizeEvent != null) {
				resizeEvent();
			}
		}

		private void form_Activated(Object o, EventArgs args) {
			logoutTimer.Enabled = true;
		}

		private void form_Deactivate(Object o, EventArgs args) {
			logoutTimer.Enabled = false;
		}

		private void form_Closing (object sender, System.ComponentModel.CancelEventArgs e) {
			// If for some reason the document is being closed without cleanup, clean it up right now.
			// This might happen if the user closes the form directly using alt-F4.
			if(!destroyed) {
				// The form is already closing on its own; let it finish without closing it again.
				form = null;
				Exit(null, EventArgs.Empty);
			}
		}
		private void timer_Tick(Object o, EventArgs args) {
			MainApp.Logout();
			MessageBox.Show("You have been logged out due to inactivity.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
			Destroy();
			MainApp.Exit();
		}

		/// <summary>
		/// Enable or Disable document controls.
		/// Typically called before doing device work and to enable back at completion.
		/// </summary>
		/// <param name="enabledValue"></param>
		public void Enable(bool enabledValue) {
			if(form != null && form.Menu != null) {
				for(int i=0;i<form.Menu.MenuItems.Count;i++) {
					form.Menu.MenuItems[i].Enabled = enabledValue;
				}
			}
		}

		/// <summary>
		/// Clear the Menus of the document
		/// </summary>
		public void ClearMenus() {
			cancelMenuItem = null;
			commonMenuItemsAdded = false;
			if(WinUtil.IsPocketPC() && form.Menu != null) {
				form.Menu.MenuItems.Clear();
			}
			form.Menu = new MainMenu();

			optionsMenu = new MenuItem();
			optionsMenu.Enabled = false;
			optionsMenu.Text="Options";
			optionsMenuAdded = false;
		}

		/// <summary>
		/// Show the document.
		/// </summary>
		public void FormLoaded() {
			if(!optionsMenuAdded) {	
				if(WinUtil.IsSmartPhone() && form.Menu.MenuItems.Count == 0) {
					MenuItem item = new MenuItem();
					form.Menu.MenuItems.Add(item);
				}

				AddCommonMenuEvents();
				form.Menu.MenuItems.Add(optionsMenu);
				optionsMenuAdded = true;
			}

			Enable(true);
			form.Enabled=true;
			inputPanel_StatusChanged(null,EventArgs.Empty);
			loaded = true;
			if(logoutTimer != null) {
				logoutTimer.Enabled = true;
			}
			form.Show();
			if(resizeEvent != null) {
				resizeEvent();
			}
		}

		/// <summary>
		/// Add the common menu events which are added to all screens.
		/// </summary>
		protected void AddCommonMenuEvents() {
			MenuItem separatorItem;

			if(commonMenuItemsAdded) {return;}

			// Add a separator if there are already items on the options menu.
			if(optionsMenu.MenuItems.Count > 0) {
				separatorItem = new MenuItem();
				separatorItem.Text = "-";
				optionsMenu.MenuItems.Add(separatorItem);
			}

			// Always add a 'Reload' command
			MenuItem reloadMenuItem = new MenuItem();
			reloadMenuItem.Text = "Refresh";
			reloadMenuItem.Click += new EventHandler(Reload);
			optionsMenu.MenuItems.Add(reloadMenuItem);

			if(Session.SessionID != null) {
				// Add a Logout command if logged in.
				MenuItem logoutMenuItem = new MenuItem();
				logoutMenuItem.Text = "Logout";
				logoutMenuItem.Click += new EventHandler(Logout);
				optionsMenu.MenuItems.Add(logoutMenuItem);
			} else {
				// Add a Server command if logged out (since only one server is supported).
				MenuItem serverMenuItem = new MenuItem();
				serverMenuItem.Text = "Switch Server";
				serverMenuItem.Click += new EventHandler(SwitchServer);
				optionsMenu.MenuItems.Add(serverMenuItem);
			}
			// Add a separator.
			separatorItem = new MenuItem();
			separatorItem.Text = "-";
			optionsMenu.MenuItems.Add(separatorItem);

			// Always add an Exit command
			MenuItem exitMenuItem = new MenuItem();
			exitMenuItem.Text = "Exit";
			exitMenuItem.Click += new EventHandler(Exit);
			optionsMenu.MenuItems.Add(exitMenuItem);

			commonMenuItemsAdded = true;
		}

		/// <summary>
		/// Adds a menu item to the document in the appropriate locations
		/// </summary>
		/// <param name="menuItemToAdd">The menu item to add</param>
		/// <param name="priorityItem">Whether or not the item is a priority item</param>
		protected void AddMenuItem(MenuItem menuItemToAdd, bool priorityItem) {
			// If this is a cancel item, start tracking it so that it can be called when the back button is pressed.
			if(menuItemToAdd is Command && (menuItemToAdd as Command).IsCancel()) {
				cancelMenuItem = (menuItemToAdd as Command);
			}
			// Priority items are shown directly on the form menu.
			if(priorityItem && form.Menu.MenuItems.Count == 0) {
				menuItemToAdd.Enabled = false;
				form.Menu.MenuItems.Add(menuItemToAdd);
				return;
			}
			// All others are placed on the options menu.
			optionsMenu.MenuItems.Add(menuItemToAdd);
		}

		/// <summary>
		/// Destroys this document.  It cannot be used after this is called.
		/// </summary>
		public void Destroy() {
			destroyed=true;
			Enable(false);
			if(inputPanel != null) {
				inputPanel.Dispose();
				inputPanel = null;
			}
			if(form != null) {
				form.Close();
				form.Dispose();
				form = null;
			}
		}

		/// <summary>
		/// Called when the back button is pressed
		/// </summary>
		protected void Back() {
			if(!loaded) {
				return;
			}
			if(destroyed) {
				return;
			}
			if(cancelMenuItem == null) {
				return;
			}
			DoGet(cancelMenuItem, EventArgs.Empty);
		}

		/// <summary>
		/// Called when a Reload action is triggered.  Reloads this document from the server.
		/// </summary>
		protected void Reload (Object obj, EventArgs args) {
			Enable(false);
			DocumentFactory.Get(prevUrl, url, null, true, this);
			Enable(true);
		}

		/// <summary>
		/// Called when a Logout action is triggered.  Logs the user out of the server.
		/// </summary>
		protected void Logout (Object obj, EventArgs args) {
			Enable(false);
			if(MessageBox.Show("Are you sure you want to logout?","Confirm Logout", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) {
				Destroy();
				MainApp.LogoutAndExit();
			}
			Enable(true);
		}

		/// <summary>
		/// Called when an Exit action is triggered.  Exits the application.
		/// </summary>
		protected void Exit (Object obj, EventArgs args) {
			Enable(false);
			Destroy();
			MainApp.Exit();
		}

		/// <summary>
		/// Called when a Server action is triggered.  Allows the user to log out of the server and select a new one.
		/// </summary>
		protected void SwitchServer (Object obj, EventArgs args) {
			Enable(false);
			MainApp.ServerFormShow();
			Destroy();
		}

		/// <summary>
		/// Called when a GET Command is triggered.  Request a new page from the server using the GET method.
		/// </summary>
		/// <param name="obj">The GET Command that was triggered.</param>
		protected void DoGet (Object obj, EventArgs args) {
			Enable(false);
			Command curCommand = (Command)obj;

			if(curCommand.Url == null) {
				// Null url means switch servers.
				SwitchServer(obj, args);
			} else {
				DocumentFactory.Get(url, HttpUtility.GetUri(url,curCommand.Url), curCommand.Status, false, this);
			}

			Enable(true);
		}

		/// <summary>
		/// Called when a GETCONTEXT Command is triggered.  Request a new page from the server using the GET method.
		/// </summary>
		/// <param name="obj">The GETCONTEXT Command that was triggered</param>
		protected void DoGetContext (Object obj, EventArgs args) {
			Enable(false);
			Command curCommand = (Command)obj;

			String context = "";
			if(curCommand.refererList.SelectedIndices.Count >= 1) {
				int selectedIndex = curCommand.refererList.SelectedIndices[0];
				context = ((ItemData)curCommand.refererList.Items[selectedIndex]).UrlString;

				Uri contextUri = new Uri(url.GetLeftPart(UriPartial.Path) + context + "&" + curCommand.Url);
				DocumentFactory.Get(url, contextUri, curCommand.Status, true, this);
			} else {
				MessageBox.Show("You must select an item first.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			Enable(true);
		}

		/// <summary>
		/// The command of a &lt;post&gt; child: it posts its data to its url, or, without one, to the item selected in list.
		/// </summary>
		protected Command PostCommand(System.Xml.XmlNode child, ListView list) {
			Command cmd = new Command();
			cmd.Text = XmlUtil.Attribute(child, "label", "");
			cmd.Url = XmlUtil.Attribute(child, "url");
			cmd.Status = XmlUtil.Attribute(child, "status");
			cmd.Confirm = XmlUtil.Attribute(child, "confirm");
			cmd.PostData = XmlUtil.Attribute(child, "post");
			if (cmd.Url != null)
				cmd.ContextID = null;
			else
				cmd.ContextID = "true";
			cmd.refererList = list;
			cmd.Click += new EventHandler(this.DoPost);
			return cmd;
		}

		/// <summary>
		/// Called when a POST Command is triggered.  Requests a new page from the server using the POST method.
		/// Also used for DELETE command which uses the POST method only.
		/// </summary>
		/// <param name="obj">The POST Command that was triggered</param>
		protected void DoPost (Object obj, EventArgs args) {
			ItemData selectedItem = null;
			Command curCommand = (Command)obj;

			Enable(false);

			// If this is a context command, make sure we got all the context we need.
			if(curCommand.IsContext() && curCommand.refererList != null) {
				if(curCommand.refererList.SelectedIndices.Count < 1) {
					MessageBox.Show("You must select an item first.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					Enable(true);
					return;
				} else {
					selectedItem = (ItemData)curCommand.refererList.Items[curCommand.refererList.SelectedIndices[0]];
					if(selectedItem != null && selectedItem.Status == "<MORE>") {
						MessageBox.Show("Please select a valid item first.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
						Enable(true);
						return;
					}
				}
			}

			// If there is a confirm question, ask it and wait for a YES before continuing.
			if(curCommand.Confirm != null) {
				String confirmLabel;
				if(selectedItem != null) {
					confirmLabel = curCommand.Confirm.Replace("%0",selectedItem.Text);
				} else {
					confirmLabel = curCommand.Confirm;
				}
				if(MessageBox.Show(confirmLabel,"Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
					Enable(true);
					return;
				}
			}

			// Do the POST...
			if(curCommand.PostData != null) {
				if(curCommand.IsContext() && selectedItem != null) {
					DocumentFactory.Post(url, HttpUtility.GetUri(url,selectedItem.UrlString), curCommand.PostData, selectedItem.Status,this);
				} else if(curCommand.Url == null) {
					DocumentFactory.Post(url, url, curCommand.PostData, curCommand.Status,this);
				} else {
					DocumentFactory.Post(url, HttpUtility.GetUri(url,curCommand.Url), curCommand.PostData, curCommand.Status,this);
				}
			}

			Enable(true);
		}
	}
}
