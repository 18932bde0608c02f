/*
 * Builds a list screen from an XML node: item children become ListView entries with optional
 * embedded-resource icons, while a, post, context and submit children become menu commands, with
 * context-menu copies on Pocket PC. Activating an entry either requests its url or, for the
 * trailing "More Results..." entry, fetches the more url and renders the returned XML into the
 * same ListView. The list, image lists, moreItem and firstScreen persist across these renders, so
 * later pages append to earlier ones. FormatLayout runs on resize to fit the list to the form.
 */
using System;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;

namespace GalriVio
{
	/// <summary>
	/// List entry carrying the url, status and post value read from an item element; a Status equal
	/// to moreFlag marks the pagination entry instead of a real item.
	/// </summary>
	public class ItemData : ListViewItem
	{
		public string UrlString;
		public string Status;
		public string PostValue;
	}
	
	public class ListDocument : Document
	{
		private ListView list = null;
		private ImageList smallImageList = null;
		private ImageList largeImageList = null;
		private MenuItem switchViewMenu = null;
		private bool largeIcons = false;
		/// <summary>
		/// Pagination entry appended after the items while more results exist; it is removed at the
		/// start of the next render so it stays last.
		/// </summary>
		protected ItemData moreItem = null;
		public const string moreFlag = "<MORE>";
		private bool select = true;
		protected string moreUrl;
		protected int moreSize;
		/// <summary>
		/// Cleared once a further page is rendered, so only the first page auto-selects its top
		/// item.
		/// </summary>
		private bool firstScreen = true;

		public ListDocument(XmlNode node, Uri prevUrl, Uri url, bool largeIconsFlag) : base (prevUrl, url)
		{
			RenderListDocument(node, prevUrl, url, largeIconsFlag);
		}

		/// <summary>
		/// Runs from the constructor and again from More with each next page's root; on later runs
		/// the existing list and image lists are reused, so items are appended and icon indices
		/// keep counting from earlier pages.
		/// </summary>
		private void RenderListDocument(XmlNode node, Uri prevUrl, Uri url, bool largeIconsFlag)
		{
			// Drops the previous render's commands so the menus reflect only the new XML.
			if (loaded)
				ClearMenus();
			
			TitleBar(XmlUtil.Attribute(node, "title", ""),
				XmlUtil.Attribute(node, "img", ""));
			
			// If select="false", selecting an item will not initiate a request
			select = XmlUtil.Attribute(node, "select", "true").ToLower() == "true";
			
			resizeEvent = new ResizeEvent(FormatLayout);

			if (smallImageList == null)
			{
				smallImageList = new ImageList();
				largeImageList = new ImageList();
			}

			if (list == null)
			{
				list = new ListView();
				list.BackColor = Color.GhostWhite;
			    list.Columns.Add("list", 20, HorizontalAlignment.Left);
				list.HeaderStyle = ColumnHeaderStyle.None;
				smallImageList.ImageSize = new System.Drawing.Size(14, 13);
				list.SmallImageList = smallImageList;
				
				largeIcons = largeIconsFlag;
				if (largeIcons)
				{
					list.View = View.LargeIcon;
					largeImageList.ImageSize = new System.Drawing.Size(32, 32);
					list.LargeImageList = largeImageList;
				}
				else
					list.View = View.List;
			}
			else if (moreItem != null)
			{
				// Removing the old pagination entry before appending new items keeps it from
				// ending up mid-list.
				list.Items.Remove(moreItem);
				moreItem = null;
				firstScreen = false;
			}

			if (WinUtil.IsPocketPC())
			{
				// The context menu is rebuilt each render so commands from earlier pages do not
				// pile up.
				list.ContextMenu = null;
				list.ContextMenu = new ContextMenu();
				list.ContextMenu.Popup +=
					new EventHandler(this.ContextMenu_Popup);
			}

			moreUrl = XmlUtil.Attribute(node, "more");
			try
			{
				// A missing or non-numeric moresize becomes 0, which adds no More command or
				// entry.
				moreSize = Convert.ToInt32(XmlUtil.Attribute(node, "moresize", "0"));
			}
			catch
			{
				moreSize = 0;
			}
			
			foreach (XmlNode child in node.ChildNodes)
			{
				switch(child.Name)
				{
				case "item":
					ItemData item = new ItemData();
					item.Text = XmlUtil.Attribute(child, "label", "");
					item.UrlString = XmlUtil.Attribute(child, "url");
					item.Status = XmlUtil.Attribute(child, "status");
					item.PostValue = XmlUtil.Attribute(child, "value");
					
					// Load and convert icon images
					string img = XmlUtil.Attribute(child, "img");
					if (img != null)
					{
						try
						{
							// The resource name is "GalriVio.img." plus the img attribute, so
							// img="a.png" reads GalriVio.img.a.png; any load failure leaves the
							// item without an icon.
							Image imgSml, imgLrg = new Bitmap(
								Assembly.GetExecutingAssembly().GetManifestResourceStream(
								"GalriVio.img." + img));
							if (largeIcons)
							{
								largeImageList.Images.Add(imgLrg);
								
								// Load small icon from imgs attribute; without one the large icon is shown small
								string imgs = XmlUtil.Attribute(child, "imgs");
								imgSml = imgLrg;
								if (imgs != null)
									imgSml = new Bitmap(
										Assembly.GetExecutingAssembly().GetManifestResourceStream(
										"GalriVio.img." + imgs));
								
								smallImageList.Images.Add(imgSml);
								// Each icon adds one image to both lists, so the index taken from
								// the large list also serves the small view.
								item.ImageIndex = largeImageList.Images.Count - 1;
							}
							else
							{
								smallImageList.Images.Add(imgLrg);
								item.ImageIndex = smallImageList.Images.Count - 1;
							}
						}
						catch (System.Exception)
						{
							// Ignore conversion errors
						}
					}
					
					list.Items.Add(item);
					break;
				case "a":
					Command cmd = new Command();
					cmd.Text = XmlUtil.Attribute(child, "label", "");
					cmd.Url = XmlUtil.Attribute(child, "url");
					cmd.Status = XmlUtil.Attribute(child, "status");
					cmd.Click += new EventHandler(this.DoGet);
					cmd.Type = XmlUtil.Attribute(child, "type", "").ToLower();
					AddMenuItem(cmd, cmd.IsCancel());
					break;
				case "post":
					cmd = PostCommand(child, list);
					AddMenuItem(cmd, false);
					if (WinUtil.IsPocketPC() &&
						list.ContextMenu != null && cmd.IsContext())
					{
						Command cmd2 = cmd.Clone();
						cmd2.Click += new EventHandler(this.DoPost);
						list.ContextMenu.MenuItems.Add(cmd2);
					}
					break;
				case "context":
					cmd = new Command();
					cmd.Text = XmlUtil.Attribute(child, "label", "");
					cmd.Status = XmlUtil.Attribute(child, "status");
					cmd.Url = XmlUtil.Attribute(child, "url_params");
					// ContextID is set only when the element has no url_params attribute.
					if (cmd.Url != null)
						cmd.ContextID = null;
					else
						cmd.ContextID = "true";
					// Lets the click handler read the current selection from this list.
					cmd.refererList = list;
					cmd.Click += new EventHandler(this.DoGetContext);
					AddMenuItem(cmd, false);
					if (WinUtil.IsPocketPC() && list.ContextMenu != null)
					{
						Command cmd2 = cmd.Clone();
						cmd2.Click += new EventHandler(this.DoGetContext);
						list.ContextMenu.MenuItems.Add(cmd2);
					}
					break;
				case "submit":
					cmd = new Command();
					cmd.Text = XmlUtil.Attribute(child, "label", "");
					cmd.Status = XmlUtil.Attribute(child, "status");
					cmd.ContextID = "true";
					cmd.refererList = list;
					cmd.Click += new EventHandler(this.Submit);
					AddMenuItem(cmd, false);
					if (WinUtil.IsPocketPC() && list.ContextMenu != null)
					{
						Command cmd2 = cmd.Clone();
						cmd2.Click += new EventHandler(this.Submit);
						list.ContextMenu.MenuItems.Add(cmd2);
					}
					break;
				default:
					Console.WriteLine("ERROR: <list> Unrecognized XML tag: {0}\n", child.Name);
					break;
				}

				// Don't allow other events to disable the menu when scrolling through the list
				if (DocumentFactory.loadingForm.Focused)
					Application.DoEvents();
			}
				
			list.Activation = ItemActivation.OneClick;
			// More results render again on the same list, which holds the handler already.
			list.ItemActivate -= new EventHandler(Select);
			list.ItemActivate += new EventHandler(Select);

			form.Controls.Add(list);

			// The More command and the trailing entry exist only when moresize is positive; both
			// lead to More, which uses moreUrl.
			if (moreSize > 0)
			{
				Command cmd = new Command();
				cmd.Text = "More Results";
				cmd.Url = "";
				cmd.Click += new EventHandler(this.More);
				AddMenuItem(cmd, false);

				moreItem = new ItemData();
				moreItem.Text = "More Results...";
				moreItem.UrlString = "";
				moreItem.PostValue = "";
				moreItem.Status = moreFlag;
				list.Items.Add(moreItem);
			}

			if (largeIcons)
			{
				switchViewMenu = new MenuItem();
				// The starting view comes from the session setting; the constructor flag only
				// decides whether icons and the switch command exist.
				SetViewMode(Session.LargeIcons ? View.LargeIcon : View.List);
				switchViewMenu.Click += new EventHandler(SwitchView);
				AddMenuItem(switchViewMenu, false);
			}

			AdjustListColumnWidth();

			// Selecting and focusing the first entry gives keyboard navigation a starting point.
			if (firstScreen && list.Items.Count > 0)
			{
				list.Items[0].Selected = true;
				list.Items[0].Focused = true;
			}

			FormLoaded();
			list.Focus();
		}

		private void SwitchView(object obj, EventArgs args)
		{
			SetViewMode(list.View == View.List ? View.LargeIcon : View.List);
		}

		private void SetViewMode(View viewMode)
		{
			list.View = viewMode;
			Session.LargeIcons = viewMode == View.LargeIcon;

			if (switchViewMenu != null)
			{
				switchViewMenu.Text = Session.LargeIcons ? "List View" : "Icons View";
			}
		}

		/// <summary>
		/// Only widens the single column: for example, text measuring 100 pixels gives 120 (with 20
		/// pixels of padding), which replaces a narrower width such as the initial 20.
		/// </summary>
		private void AdjustListColumnWidth()
		{
			int itemWidth = list.Columns[0].Width;

			Graphics graph = form.CreateGraphics();
			foreach (ListViewItem item in list.Items)
			{
				int thisWidth = (int)graph.MeasureString(item.Text, list.Font).Width + 20;
				if (thisWidth > itemWidth)
				{
					itemWidth = thisWidth;
				}
			}
			list.Columns[0].Width = itemWidth;
		}
		
		/// <summary>
		/// Items are activated by one click; the pagination entry loads more results, while other
		/// entries navigate only if they have a non-empty url and the list's select attribute was
		/// true. Enable(false) and Enable(true) bracket each request.
		/// </summary>
		private void Select(Object obj, EventArgs args)
		{
			if (destroyed)
				return;

			if (list.SelectedIndices.Count >= 1)
			{
				ItemData item = (ItemData) list.Items[list.SelectedIndices[0]];

				if (item.Status == moreFlag)
				{
					Enable(false);
					More(null, null);
					Enable(true);
				}
				else if (item.UrlString != "" && item.UrlString != null
					&& select)
				{
					Enable(false);
					DocumentFactory.Get(url, HttpUtility.GetUri(url, item.UrlString),
						item.Status, false, this);
					Enable(true);
				}
			}
		}
		
		/// <summary>
		/// Posts "title=value" for the selected entry, where value is its PostValue or else its
		/// label; for example, title "Color" and an entry labelled "Red" with no value give
		/// "Color=Red".
		/// </summary>
		private void Submit(Object obj, EventArgs args)
		{
			Command cmd = (Command) obj;
			if (cmd.refererList.SelectedIndices.Count >= 1)
			{
				int index = cmd.refererList.SelectedIndices[0];
				ItemData item = (ItemData) cmd.refererList.Items[index];
				string value = item.Text;
				if (item.PostValue != null)
					value = item.PostValue;
				DocumentFactory.Post(prevUrl, url, title + "=" + value, cmd.Status, this);
			}
			else
			{
				MessageBox.Show("You must select an item first.", "GalriVio",
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
			}
		}
		
		/// <summary>
		/// Hides and disables the list during the request; only a text/xml response is decoded as
		/// UTF-8 and rendered onto this list, and a parse or render failure shows an error message.
		/// </summary>
		private void More(Object obj, EventArgs args)
		{
			Uri moreUri = HttpUtility.GetUri(url, moreUrl);
			// Disable and hide list while the request is being serviced
			list.Enabled = false;
			list.Visible = false;
			CachedResponse response = 
				DocumentFactory.ExecuteGet(url, moreUri, "Loading More Results...", true, false, null);
			if (response != null && response.ContentType == "text/xml")
			{
				XmlDocument doc = new XmlDocument();
				string xmlText = Encoding.UTF8.GetString(response.Body, 0, response.Body.Length);
				
				try
				{
					doc.LoadXml(xmlText);
					RenderListDocument(doc.DocumentElement, prevUrl, url, largeIcons);
				}
				catch
				{
					MessageBox.Show("There was an error loading the document (Code 003)." +
						"  Please try again.",
						"GalriVio");
				}
			}
			// Restores the list only if the document was not torn down while the request ran.
			if (!destroyed)
			{
				list.Enabled = true;
				list.Visible = true;
				AdjustListColumnWidth();
				DocumentFactory.loadingForm.Stop();
				list.Focus();
			}
		}
		
		/// <summary>
		/// Enables every context menu command only while an entry is selected, since each one acts
		/// on the selection.
		/// </summary>
		private void ContextMenu_Popup(object sender, EventArgs e)
		{
			if (destroyed)
				return;
			
			if (list.ContextMenu == null)
				return;
			
			bool select = list.SelectedIndices.Count >= 1;
			for (var i=0; i<list.ContextMenu.MenuItems.Count; i++)
				list.ContextMenu.MenuItems[i].Enabled = select;
		}
		
		/// <summary>
		/// Fits the list between formTop and the input panel; for example, a 240x294 client area
		/// with formTop 26 and no panel gives Y 26 and height 268, then the narrow-display
		/// adjustment makes X -1, width 242 and height 269.
		/// </summary>
		private void FormatLayout()
		{
			if (list == null)
				return;
			
			Rectangle menu;
			menu = new Rectangle();
			menu = form.ClientRectangle;
			
			menu.Y = formTop;
			menu.Height -= formTop;
			menu.Height -= inputPanelHeight;
			
			if (menu.Width <= 240)
			{
				// Square 240x320 display adjustment
				menu.X -= 1;
				menu.Width += 2;
				menu.Height += 1;
			}
			
			list.Bounds = menu;
		}
	}
}
