/*
 * Builds a details-mode list screen from an XML node. Header children define the columns, menu
 * children define commands, and r children become rows, all read in document order by the
 * constructor. Column widths come from a width code while reading, and may grow to fit cell text
 * before UpdateColumnWidths applies them. Commands hold URL and post templates whose {title},
 * {url}, {prevurl}, {value} and {cN} markers ReplaceMarkers fills from the selected row before
 * DocumentFactory loads or posts. Sorting wraps each row in a SortWrapper, sorts the wrappers with
 * SortComparer and re-adds the rows.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Xml;
using System.Collections;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace GalriVio
{
	public class ListViewDocument : Document
	{
		/// <summary>
		/// Fallback pixel width, used when a width code is empty, "*" or cannot be parsed.
		/// </summary>
		public const int       defaultWidth = 100; 
		/// <summary>
		/// Floor for any computed width and for a shown column the user has narrowed.
		/// </summary>
		public const int       minWidth = 10; 
		/// <summary>
		/// Padding added to measured header text and to character-count ("c") widths.
		/// </summary>
		public const int       headerHorizMargin = 12;
		/// <summary>
		/// Padding added to measured cell text when a "#" column grows to fit its rows.
		/// </summary>
		public const int       itemHorizMargin = 12;
		public const string    moreFlag = "<MORE>";

		/// <summary>
		/// Kept so SortColumn_Click can move the check mark among its column items.
		/// </summary>
		MenuItem                   sortColumnMenu;
		MenuItem                   showColumnMenu;

		ImageList                  smallImageList = null;
		ListView                   list = null;
		/// <summary>
		/// Load-order counter, so the first row gets 1; SortComparer uses it to restore the
		/// original order.
		/// </summary>
		int                        rowNumber = 0;
		bool                       headerVisible = false;
		bool                       hideable = false;
		bool                       sortable = true;
		/// <summary>
		/// Index of the column that is sorted, or -1 when none is.
		/// </summary>
		int                        sortColumn = -1;
		LVSortMode                 sortMode = LVSortMode.None;
		ArrayList                  menus = new ArrayList();
		/// <summary>
		/// Used only while the constructor reads the header and rows to measure text; it is
		/// disposed before the constructor returns.
		/// </summary>
		Graphics                   formGraphics;
		int                        maxCharWidth;
		/// <summary>
		/// Last focused index handled by list_SelectedIndexChanged, so a repeat event skips the
		/// menu refresh.
		/// </summary>
		int                        selectedRow = -1;
		/// <summary>
		/// False until the first UpdateColumnWidths, which forces every shown column to take its
		/// computed width once.
		/// </summary>
		bool                       widthsApplied = false;


		/// <summary>
		/// The order matters. Graphics and the font width must exist before parsing, because
		/// headers and cells are measured. Widths are applied only after all rows, so "#" columns
		/// have reached their widest cell. Sorting and menu building come last, once the columns
		/// and rows exist.
		/// </summary>
		public ListViewDocument(XmlNode node, Uri prevUrl, Uri url) : base (prevUrl, url)
		{
			TitleBar(XmlUtil.Attribute(node, "title", ""), XmlUtil.Attribute(node, "img", ""));
			// FormatLayout sizes the list into the client area below formTop.
			resizeEvent = new ResizeEvent(FormatLayout);

			list = new ListView();
			list.View = System.Windows.Forms.View.Details;
			list.FullRowSelect = true;
			if (WinUtil.IsPocketPC() == true)
				list.ContextMenu = new ContextMenu();

			if(WinUtil.IsPocketPC() == true)
				list.ContextMenu.Popup += new EventHandler(ContextMenu_Popup);

			formGraphics = form.CreateGraphics();
			maxCharWidth = WinUtil.GetFontPixelMaxWidth(formGraphics, list.Font);

			foreach(XmlNode child in node.ChildNodes)
			{
				switch(child.Name)
				{
					case "header": ReadColumnHeaders(child);	break;
					case "menu":   ReadMenu(child);				break;
					case "r":      ReadTableRow(child);			break;
				}

				// Pumping messages while the loading form has focus keeps it responsive during a
				// long parse.
				if(DocumentFactory.loadingForm.Focused == true)
					Application.DoEvents();
			}

			UpdateColumnWidths();
			
			//allow the users to sort/hide the columns
			sortable = true;
			hideable = true;

			// Only a visible, sortable header gets click-to-sort; a hidden header gets no
			// ColumnClick handler.
			if(headerVisible == false)	
				list.HeaderStyle = ColumnHeaderStyle.None;
			else if(sortable == true)
			{
				list.HeaderStyle = ColumnHeaderStyle.Clickable;
				list.ColumnClick += new ColumnClickEventHandler(listView_ColumnClick);
			}
			else
				list.HeaderStyle = ColumnHeaderStyle.Nonclickable;

			if(sortMode != LVSortMode.None)
				SortColumn(sortColumn, sortMode);
			  
			list.Activation = ItemActivation.OneClick;
			list.ItemActivate+= new EventHandler(list_ItemActivate);
			list.SelectedIndexChanged+= new EventHandler(list_SelectedIndexChanged);

			form.Controls.Add(list);

			// Selecting the first row gives MenuUpdate a selection, so row commands start out
			// enabled.
			if(list.Items.Count > 0)
			{
				list.Items[0].Selected = true;
				list.Items[0].Focused = true;
			}

			formGraphics.Dispose();

			MenuCreate();
			MenuUpdate(optionsMenu);
			MenuUpdate(list.ContextMenu);
			FormLoaded();
			list.Focus();
		}

		/// <summary>
		/// The three flags share one try, so a bad value stops the rest: if visible is "yes",
		/// Convert throws, and hideable and sortable keep their earlier values.
		/// </summary>
		private void ReadColumnHeaders(XmlNode child)
		{
			try
			{
				headerVisible = Convert.ToBoolean(XmlUtil.Attribute(child, "visible", "true"));
				hideable = Convert.ToBoolean(XmlUtil.Attribute(child, "hideable", "false"));
				sortable = Convert.ToBoolean(XmlUtil.Attribute(child, "sortable", "true"));
			}
			catch
			{
			}

			// A second header element replaces the first one's columns.
			list.Columns.Clear();
			String widthTemp;
			int actualWidth = 0;
			int totalWidth = 0;
			LVHeader colHeader;

			foreach(XmlNode col in child.ChildNodes)
			{
				if(col.Name == "column")
				{
					colHeader = new LVHeader();
					colHeader.Text = XmlUtil.Attribute(col, "title", "");
					colHeader.show = XmlUtil.Attribute(col, "hide", "").ToLower() != "true";

					switch(XmlUtil.Attribute(col, "format", "").ToLower())
					{
						case "numeric": colHeader.format = LVColFormat.Numeric; break;
						case "text":	colHeader.format = LVColFormat.Txt;	    break;
						default:		colHeader.format = LVColFormat.Txt;	    break;
					}

					// Only the first column with a recognised sort value becomes the sort column,
					// because sortColumn is then no longer negative; an unrecognised value before
					// that leaves sortMode as None.
					if(sortColumn < 0)
					{
						switch(XmlUtil.Attribute(col, "sort", "").ToLower())
						{
							case "descending":	sortMode = LVSortMode.Descending; break;
							case "reverse":		sortMode = LVSortMode.Descending; break;
							case "ascending":	sortMode = LVSortMode.Ascending; break;
							case "forward":		sortMode = LVSortMode.Ascending; break;
							default:			sortMode = LVSortMode.None;      break;
						}

						// Count before Add is the index this column is about to take.
						if(sortMode != LVSortMode.None)
							sortColumn = list.Columns.Count;
					}

					switch(XmlUtil.Attribute(col, "align", "").ToLower())
					{
						case "center":	colHeader.TextAlign = HorizontalAlignment.Center; break;
						case "right":	colHeader.TextAlign = HorizontalAlignment.Right; break;
						case "left":	colHeader.TextAlign = HorizontalAlignment.Left; break;
						default:		colHeader.TextAlign = HorizontalAlignment.Left; break;
					}

					// Width codes, traced: "50p" gives 50; "20%" on a 240-pixel form gives
					// 2.4*20=48; "8c" with maxCharWidth 10 gives 80+12=92; "#" and "@" measure the
					// title plus 12. Only "#" is widened later by ReadTableRow. Results below 10
					// become 10, and a parse failure gives 100.
					widthTemp = XmlUtil.Attribute(col, "width", "#").ToLower();
					colHeader.widthCode = widthTemp;

					try
					{
						if(widthTemp.Length == 0)
							actualWidth = defaultWidth;
						else if(widthTemp.Trim() == "*")
							actualWidth = defaultWidth;
						else if(widthTemp.Trim() == "@" || widthTemp.Trim() == "#")
							actualWidth = (int)formGraphics.MeasureString(colHeader.Text, list.Font).Width + headerHorizMargin;
						else if(widthTemp.EndsWith("p"))
							actualWidth = Convert.ToInt32(widthTemp.TrimEnd(new char[]{'p'}));
						else if(widthTemp.EndsWith("%"))
							actualWidth = (int)((form.Width/100.0) * Convert.ToDouble(widthTemp.TrimEnd(new char[]{'%'})));
						else if(widthTemp.EndsWith("c"))
							actualWidth = (Convert.ToInt32(widthTemp.TrimEnd(new char[]{'c'}))*maxCharWidth) + headerHorizMargin;
						else
							actualWidth = Convert.ToInt32(widthTemp);

						if(actualWidth < minWidth)
							actualWidth = minWidth;
					}
					catch
					{
						actualWidth = defaultWidth;
					}

					// The pending width is stored on the header; the column's real Width is set
					// later by UpdateColumnWidths.
					colHeader.widthTemp = actualWidth;
					totalWidth += actualWidth;
					list.Columns.Add(colHeader);
				}
			}
		}

		/// <summary>
		/// Stores a Command template that MenuCreate clones, so one command can appear in both the
		/// options and context menus. ContextID is lowercased to match the lowercased m ids on
		/// rows.
		/// </summary>
		private void ReadMenu(XmlNode child)
		{
			Command cmdItem             = new Command();
			cmdItem.Text                = XmlUtil.Attribute(child, "label", "");
			cmdItem.ContextID           = XmlUtil.Attribute(child, "contextid");
			cmdItem.Status              = XmlUtil.Attribute(child, "status");
			cmdItem.Url                 = XmlUtil.Attribute(child, "url");
			cmdItem.Type                = XmlUtil.Attribute(child, "type", "").ToLower();
			cmdItem.Confirm             = XmlUtil.Attribute(child, "confirm");
			cmdItem.PostData            = XmlUtil.Attribute(child, "post");

			if(cmdItem.ContextID != null)
				cmdItem.ContextID = cmdItem.ContextID.ToLower();

			menus.Add(cmdItem);
		}

		/// <summary>
		/// Turns one r element into an LVRowData. Its image comes from an embedded resource named
		/// "GalriVio.img." plus the img value; if loading fails, the row keeps no image index.
		/// </summary>
		private void ReadTableRow(XmlNode child)
		{
			LVRowData rowData   = new LVRowData();
			Image     rowImage;
			int       colIndex;
			int       tempWidth;

			rowData.Value       = XmlUtil.Attribute(child, "value");
			rowData.Img         = XmlUtil.Attribute(child, "img");

			if(rowData.Img != null)
			{
				try
				{
					rowImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("GalriVio.img." + rowData.Img));

					// The first loaded image fixes the ImageList size for all later row images.
					if(smallImageList == null)
					{
						smallImageList = new ImageList();
						smallImageList.ImageSize = new Size(rowImage.Width, rowImage.Height);
						list.SmallImageList = smallImageList;
					}

					smallImageList.Images.Add(rowImage);
					rowData.ImageIndex = smallImageList.Images.Count - 1;
				}
				catch(Exception)
				{
				}
			}

			colIndex = 0;
			foreach(XmlNode rowCol in child.ChildNodes)
			{
				switch(rowCol.Name)
				{
					// Row menu ids are lowercased here; MenuUpdate compares them with command
					// ContextIDs.
					case "m":
							if(rowData.menuID == null)
								rowData.menuID = new ArrayList();

							rowData.menuID.Add(XmlUtil.Attribute(rowCol, "id", "").ToLower());	
                    break;

					// The first cell becomes the item text and later cells become subitems, so
					// SubItems[n] lines up with column n.
					case "c":  
							if(colIndex == 0)
								rowData.Text = rowCol.InnerText;
							else
								rowData.SubItems.Add(rowCol.InnerText);
							// A row with more cells than declared columns adds blank LVHeaders,
							// whose defaults are "#" and 100.
							while(list.Columns.Count <= colIndex)
								list.Columns.Add(new LVHeader());

							// A "#" column grows to its widest cell: a header measured at 40+12=52
							// and a cell measured at 70 give 70+12=82.
							if(((LVHeader)list.Columns[colIndex]).widthCode == "#")
							{
								tempWidth = (int)formGraphics.MeasureString(rowCol.InnerText, list.Font).Width + itemHorizMargin;
								if(((LVHeader)list.Columns[colIndex]).widthTemp < tempWidth)
									((LVHeader)list.Columns[colIndex]).widthTemp = tempWidth;
							}

                            colIndex++;
                    break;
				}
			}

			rowNumber++;
			rowData.rowNumber = rowNumber;
			list.Items.Add(rowData);
		}

		/// <summary>
		/// Hidden columns get width 0. A shown column takes widthTemp on the first pass or when it
		/// comes back from 0; otherwise it keeps the user's width, floored at minWidth.
		/// </summary>
		private void UpdateColumnWidths()
		{
			LVHeader col;

			for(int index = 0; index < list.Columns.Count; index++)
			{
				col = (LVHeader)list.Columns[index];

				if(col.show == false)
				{
					if(col.Width != 0)
						col.Width = 0;
				}
				else
				{
					if(col.Width == 0 || widthsApplied == false)
						col.Width = col.widthTemp;
					else if(col.Width < minWidth)
						col.Width = minWidth;
				}
			}

			widthsApplied = true;
		}

		/// <summary>
		/// Rebuilds the form menu from the stored templates. Each template is cloned, its label
		/// markers are filled from the current selection, and the clone is added. On Pocket PC,
		/// context commands and those that reference row markers get a second clone in the list's
		/// context menu.
		/// </summary>
		private void MenuCreate()
		{
			form.Menu.MenuItems.Clear();

			int       menuIndex;
			Command   menuItemCommand;

			for(menuIndex = 0; menuIndex < menus.Count; menuIndex++)
			{
				menuItemCommand = ((Command)menus[menuIndex]).Clone();
				menuItemCommand.Click+= new EventHandler(MenuSelect);
				menuItemCommand.Text = ReplaceMarkers(menuItemCommand.Text);
				AddMenuItem(menuItemCommand, menuItemCommand.IsCancel());

				//add all contexts and overrides
				if(WinUtil.IsPocketPC() == true && list.ContextMenu != null)
				{
					if(menuItemCommand.IsContext() == true || RowReferenceExists(menuItemCommand) == true)
					{
						menuItemCommand = ((Command)menus[menuIndex]).Clone();
						menuItemCommand.Click+= new EventHandler(MenuSelect);
						menuItemCommand.Text = ReplaceMarkers(menuItemCommand.Text);
						list.ContextMenu.MenuItems.Add(menuItemCommand);
					}
				}
			}

			// The sort submenu has one item per column. Its text falls back to "Column N", where N
			// is 1-based, and the current sortColumn is checked.
			if(sortable == true)
			{
				int colIndex = 0;
				ColumnItem menuColumnSort;
				sortColumnMenu = new MenuItem();
				sortColumnMenu.Text = "Sort Column";

				foreach(LVHeader col in list.Columns)
				{
					menuColumnSort = new ColumnItem();
					menuColumnSort.Text = string.Format("Column {0}", colIndex+1);

					try
					{
						if(col.Text != null && col.Text != "")
							menuColumnSort.Text = col.Text;
					}
					catch
					{
					}

					menuColumnSort.Checked = false;

					if(colIndex == sortColumn)
						menuColumnSort.Checked = true;

					menuColumnSort.index = colIndex;
					menuColumnSort.Click+= new EventHandler(SortColumn_Click);
					sortColumnMenu.MenuItems.Add(menuColumnSort);
					colIndex++;
				}

				AddMenuItem(sortColumnMenu, false);
			}

			// The show submenu's check marks mirror each column's show flag.
			if(hideable == true)
			{
				int colIndex = 0;
				ColumnItem menuColumnShow;
				showColumnMenu = new MenuItem();
				showColumnMenu.Text = "Show Column";

				foreach(LVHeader col in list.Columns)
				{
					menuColumnShow = new ColumnItem();
					menuColumnShow.Text = string.Format("Column {0}", colIndex+1);

					try
					{
						if(col.Text != null && col.Text != "")
							menuColumnShow.Text = col.Text;
					}
					catch
					{
					}

					menuColumnShow.Checked = col.show;
					menuColumnShow.index = colIndex;
					menuColumnShow.Click+= new EventHandler(ShowColumn_Click);
					showColumnMenu.MenuItems.Add(menuColumnShow);
					colIndex++;
				}

				AddMenuItem(showColumnMenu, false);
			}
		
			AddCommonMenuEvents();
		}

		/// <summary>
		/// Only Command items change; submenus are left alone. With no selection, every command is
		/// disabled. A context command is enabled only if the selected row's menuID list holds its
		/// ContextID, and any other command is enabled.
		/// </summary>
		private void MenuUpdate(Menu fullmenu)
		{
			if(fullmenu == null)
				return;

			LVRowData   selectedRow = GetSelectedRowItem();

			for(int index = 0; index < fullmenu.MenuItems.Count; index++)
			{
				if(fullmenu.MenuItems[index] is Command)
				{
					Command menuitem = (Command)fullmenu.MenuItems[index];

					if(selectedRow == null)
					{
						menuitem.Enabled = false;
					}
					else if(menuitem.IsContext() == true)
					{
						menuitem.Enabled = false;

						if(selectedRow.menuID != null)
						{
							foreach(string menuID in selectedRow.menuID)
							{
								if(menuID == menuitem.ContextID)
									menuitem.Enabled = true;
							}
						}
					}
					else
					{
						menuitem.Enabled = true;
					}
				}
			}
		}

		/// <summary>
		/// If nothing is selected but an item has focus, that item is selected here as a side
		/// effect. The first selected item is returned, or null.
		/// </summary>
		private LVRowData GetSelectedRowItem()
		{
			if(list.SelectedIndices.Count == 0 && list.FocusedItem != null)
				list.FocusedItem.Selected = true;

			if(list.SelectedIndices.Count > 0)
				return (LVRowData)list.Items[list.SelectedIndices[0]];

			return null;
		}

		/// <summary>
		/// Returns -1 when no row is selected.
		/// </summary>
		private int GetSelectedRowNumber()
		{
			LVRowData rowData = GetSelectedRowItem();

			if(rowData == null)
				return -1;

			return rowData.rowNumber;
		}

		/// <summary>
		/// Commands that need a row (context commands or row markers) stop unless a row is
		/// selected. A confirm prompt defaults to No. With no post data and no URL, SwitchServer
		/// runs. A URL alone is resolved against the current url and loaded; post data alone posts
		/// to the current url; both post to the resolved URL. Every exit calls Enable(true).
		/// </summary>
		private void MenuSelect(Object obj, EventArgs args)
		{
			if(destroyed == true)
				return;

			LVRowData   selectedRow   = null;
			Command     cmd           = (Command)obj;
			DialogResult result;

			selectedRow = GetSelectedRowItem();
			if(cmd.IsContext() == true || RowReferenceExists(cmd) == true)
			{
				if(selectedRow == null)
				{
					MessageBox.Show("You must select an item first.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					Enable(true);
					return;
				}

				if(selectedRow.rowNumber < 0)
				{
					MessageBox.Show("Please select a valid item first.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					Enable(true);
					return;
				}
			}

			if(cmd.Confirm != null)
			{
				result = MessageBox.Show(ReplaceMarkers(cmd.Confirm), "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

				if(result != DialogResult.Yes)
				{
					Enable(true);
					return;
				}
			}

			if(cmd.PostData == null)
			{
				if(cmd.Url == null)
					SwitchServer(obj, args);
				else
					DocumentFactory.Get(url, HttpUtility.GetUri(url, ReplaceMarkers(cmd.Url, true)), ReplaceMarkers(cmd.Status), false, this);		 
			}
			else
			{
				if(cmd.Url == null)
					DocumentFactory.Post(url, url, ReplaceMarkers(cmd.PostData, true), ReplaceMarkers(cmd.Status), this);
				else				
					DocumentFactory.Post(url, HttpUtility.GetUri(url, ReplaceMarkers(cmd.Url, true)), ReplaceMarkers(cmd.PostData, true), ReplaceMarkers(cmd.Status), this);
			}

			Enable(true);
		}

		/// <summary>
		/// The URL and post data are URL-decoded first, so an encoded "%7Bc0%7D" still counts; any
		/// "{c" prefix or "{value}" marks a command as needing a row.
		/// </summary>
		protected bool RowReferenceExists(Command menuitem)
		{
			if(menuitem == null)
				return false;

			string strTemp = "";

			if(menuitem.Url != null)
				strTemp += HttpUtility.UrlDecode(menuitem.Url);
			if(menuitem.PostData != null)
				strTemp += HttpUtility.UrlDecode(menuitem.PostData);

			if(strTemp.IndexOf("{c") >= 0)
				return true;
			else if(strTemp.IndexOf("{value}") >= 0)
				return true;
			return false;
		}

		// A URL or post data (encode) takes the row's values URL-encoded.
		protected string ReplaceMarkers(string strOrig, bool encode = false)
		{
			if(strOrig == null)
				return null;

			int    rowCount    = list.SelectedIndices.Count;
			int    rowIndex    = 0;
			string strTemp     = null;

			if(rowCount > 0)
				rowIndex = list.SelectedIndices[0];

			// Encoded braces are decoded first so escaped markers match. Example: "go?id=%7Bc1%7D"
			// with a selected row whose cells are "A" and "B" becomes "go?id=B".
			strOrig = strOrig.Replace("%7b", "{").Replace("%7B", "{");
			strOrig = strOrig.Replace("%7d", "}").Replace("%7D", "}");

			// Title, url and prevurl are inserted as is, even when encode is true.
			strOrig = strOrig.Replace("{title}", title);
			strOrig = strOrig.Replace("{url}", url.ToString());
			strOrig = strOrig.Replace("{prevurl}", prevUrl.ToString());

			strTemp = "";
			if(rowCount > 0)
			{
				strTemp = ((LVRowData)list.Items[rowIndex]).Value;
				if(strTemp == null)
					strTemp = "";
			}

			strOrig = strOrig.Replace("{value}", encode ? HttpUtility.UrlEncode(strTemp) : strTemp);

			// The closing brace in each marker stops "{c1}" from matching inside "{c10}". With no
			// selection every {cN} marker is removed, while a marker past the row's last subitem
			// is left in the text.
			for(int index = 0; index < list.Columns.Count; index++)
			{
				strTemp = "{c" + String.Format("{0}", index) + "}";

				if(rowCount == 0)
				{
					strOrig = strOrig.Replace(strTemp, "");
					continue;
				}

				if(index == 0)
				{
					strOrig = strOrig.Replace(strTemp, encode ? HttpUtility.UrlEncode(list.Items[rowIndex].Text) : list.Items[rowIndex].Text);
				}
				else if(list.Items[rowIndex].SubItems.Count > index)
				{
					strOrig = strOrig.Replace(strTemp, encode ? HttpUtility.UrlEncode(list.Items[rowIndex].SubItems[index].Text) : list.Items[rowIndex].SubItems[index].Text);
				}
			}   

			return strOrig;
		}

		/// <summary>
		/// Fits the list between formTop and the input panel; at 240 pixels wide or less it shifts
		/// one pixel left and grows two pixels wider and one taller.
		/// </summary>
		private void FormatLayout()
		{
			if(list == null)
				return;

			Rectangle rect   = new Rectangle();
			
			rect             = form.ClientRectangle;
			rect.Y           = formTop;
			rect.Height     -= formTop + inputPanelHeight;

			if(rect.Width <= 240)
			{
				rect.X      -= 1;
				rect.Width  += 2;
				rect.Height += 1;
			}

			list.Bounds      = rect;
		}

		/// <summary>
		/// A negative column is ignored. Rows are copied into wrappers, sorted with the column's
		/// format, then cleared and re-added inside BeginUpdate/EndUpdate while the wait cursor
		/// shows.
		/// </summary>
		private void SortColumn(int colForSort, LVSortMode modeForSort)
		{
			if(colForSort < 0)
				return;

			int itemCount = list.Items.Count;
			LVHeader colHeader = (LVHeader)list.Columns[colForSort];

			Cursor.Current = Cursors.WaitCursor; 
			Cursor.Show();
			list.BeginUpdate();

			ArrayList wrappers = new ArrayList();

			for(int index = 0; index < itemCount; index++)
				wrappers.Add(new SortWrapper((LVRowData)list.Items[index], colForSort, colHeader.format));

			wrappers.Sort(0, wrappers.Count, new SortWrapper.SortComparer(modeForSort, colHeader.format));

			list.Items.Clear();

			for(int index = 0; index < itemCount; index++) 
				list.Items.Add(((SortWrapper)wrappers[index]).sortItem);
			 
			list.EndUpdate();
			Cursor.Hide();
			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Clicking a new column sorts it ascending; clicking the same column again toggles the
		/// direction, and None becomes Ascending.
		/// </summary>
		private void listView_ColumnClick(Object sender, ColumnClickEventArgs e)
		{
			if(sortColumn != e.Column)
			{
				sortMode = LVSortMode.Ascending;
				sortColumn = e.Column;
			}
			else
			{
				switch(sortMode)
				{
					case LVSortMode.Ascending:  sortMode = LVSortMode.Descending; break;
					case LVSortMode.Descending: sortMode = LVSortMode.Ascending;  break;
					case LVSortMode.None:       sortMode = LVSortMode.Ascending;  break;
					default:                                                      break;
				}
			}

			SortColumn(sortColumn, sortMode);
		}

		/// <summary>
		/// Skips events with no selection or no focused item, or whose focused index is unchanged;
		/// otherwise it refreshes both menus.
		/// </summary>
		private void list_SelectedIndexChanged(Object sender, EventArgs e)
		{
			if(list.SelectedIndices.Count == 0)
				return;
			if(list.FocusedItem == null)
				return;
			if(selectedRow == list.FocusedItem.Index)
				return;

			selectedRow = list.FocusedItem.Index;

			MenuUpdate(optionsMenu);
			MenuUpdate(list.ContextMenu);
		}

		private void ContextMenu_Popup(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Picks a "select" type command from the options menu, preferring a context command over a
		/// non-context one and otherwise keeping the first found, then runs it as a menu click.
		/// </summary>
		private void list_ItemActivate(Object sender, EventArgs e)
		{
			LVRowData rowData = GetSelectedRowItem();
			if(rowData == null)
				return;

			Command menuitem; 
			Command activateMenuitem = null;

			foreach(MenuItem menuObj in optionsMenu.MenuItems)
			{
				if(menuObj is Command)
				{
					menuitem = (Command)menuObj;

					if(menuitem.Type == "select")
					{
						if(activateMenuitem == null)
						{
							activateMenuitem = menuitem;
						}
						else if(activateMenuitem.IsContext() == false && menuitem.IsContext() == true)
						{
							activateMenuitem = menuitem;
						}
					}
				}
			}

			if(activateMenuitem != null)
				MenuSelect(activateMenuitem, EventArgs.Empty); 
		}

		/// <summary>
		/// Toggles the check mark, copies it to the column's show flag and reapplies widths.
		/// </summary>
		private void ShowColumn_Click(Object sender, EventArgs e)
		{
			if(!(sender is ColumnItem))
				return;

			ColumnItem colMenu = (ColumnItem)sender;
			colMenu.Checked = !colMenu.Checked;
			((LVHeader)list.Columns[colMenu.index]).show = colMenu.Checked;

			UpdateColumnWidths();
		}

		/// <summary>
		/// Moves the check mark and reuses the header-click logic, so choosing the current column
		/// again flips its direction.
		/// </summary>
		private void SortColumn_Click(Object sender, EventArgs e)
		{
			if(!(sender is ColumnItem))
				return;

			ColumnItem colMenu = (ColumnItem)sender;
			ColumnClickEventArgs clickArgs = new ColumnClickEventArgs(colMenu.index);

			for(int index = 0; index < list.Columns.Count; index++)
   				 sortColumnMenu.MenuItems[index].Checked = false;
 
			 sortColumnMenu.MenuItems[clickArgs.Column].Checked = true;
			 listView_ColumnClick(sender, clickArgs);
		}
	}

	// Implements the manual sorting of items by columns.
	public class SortWrapper
	{
		internal LVRowData sortItem;
		internal int sortColumn;
		internal LVColFormat sortFormat;

		public SortWrapper(LVRowData Item, int iColumn, LVColFormat format)
		{
			sortItem     = Item;
			sortColumn   = iColumn;
			sortFormat   = format;
		}
 
		/// <summary>
		/// For column 0 this reads SubItems[0], which holds the item text itself.
		/// </summary>
		public String Text
        {
			get 
			{ 
				return sortItem.SubItems[sortColumn].Text;
			}
		}

		public class SortComparer : IComparer 
		{
			LVSortMode      sortMode;
			LVColFormat     format;

			public SortComparer(LVSortMode sortModeToUse, LVColFormat formatToUse) 
			{
				sortMode = sortModeToUse;
				format = formatToUse;
			}

			// Compares two items for sorting.
			public Int32 Compare(Object x, Object y) 
			{
				SortWrapper xx = (SortWrapper)x;
				SortWrapper yy = (SortWrapper)y;

				try
				{
					// A row with a negative rowNumber compares equal to anything.
					if(xx.sortItem.rowNumber < 0 || yy.sortItem.rowNumber < 0)
						return 0;

					// With no sort mode, load order is restored through rowNumber.
					if(sortMode == LVSortMode.None)
					{
						int xi = xx.sortItem.rowNumber;
						int yi = yy.sortItem.rowNumber;
						return xi.CompareTo(yi);
					}

					// A text column uses string CompareTo, and the result is negated for
					// Descending.
					if(format == LVColFormat.Txt)
					{
						string xs = xx.sortItem.SubItems[xx.sortColumn].Text;
						string ys = yy.sortItem.SubItems[yy.sortColumn].Text;
						return xs.CompareTo(ys) * (sortMode != LVSortMode.Descending ? 1 : -1);
					}
					else
					{
						// A numeric column compares as doubles, so "10" sorts after "9". If either
						// cell fails to parse, that pair falls back to text comparison, where "10"
						// comes before "9".
						try
						{
							double xd = Convert.ToDouble(xx.sortItem.SubItems[xx.sortColumn].Text);
							double yd = Convert.ToDouble(yy.sortItem.SubItems[yy.sortColumn].Text);
							return xd.CompareTo(yd) * (sortMode != LVSortMode.Descending ? 1 : -1);
						}
						catch
						{
							string xs = xx.sortItem.SubItems[xx.sortColumn].Text;
							string ys = yy.sortItem.SubItems[yy.sortColumn].Text;
							return xs.CompareTo(ys) * (sortMode != LVSortMode.Descending ? 1 : -1);
						}
					}
				}
				catch
				{
				}

				// Any other failure, such as a missing subitem, makes the pair compare equal.
				return 0;
			}
		}
	}

	/// <summary>
	/// A column header carrying its format, show flag, width code and pending width; the defaults
	/// apply to the blank columns ReadTableRow adds.
	/// </summary>
	public class LVHeader : ColumnHeader
	{
		public LVColFormat format = LVColFormat.Txt;
		public bool show = true;
		public string widthCode = "#";
		public int widthTemp = 100;

		public LVHeader() : base()
		{
			Text = "";
		}

		public LVHeader(string text, int width, HorizontalAlignment align, LVSortMode sort) : base()
		{
			Text = text;
			Width = width;
			TextAlign = align;
		}
	}

	/// <summary>
	/// A row item carrying its image name, value, load-order number and lowercased menu ids.
	/// </summary>
	public class LVRowData : ListViewItem
	{
		public string Img;
		public string Value;
		public string PostValue;
		public int rowNumber;
		public ArrayList menuID;
	}

	/// <summary>
	/// A submenu item that remembers which column it acts on.
	/// </summary>
	public class ColumnItem : MenuItem
	{
		public int index;
	}
}
