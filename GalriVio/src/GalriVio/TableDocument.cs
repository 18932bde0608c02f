/*
 * Builds a details-view ListView from a table XML node and places it on the document's form. The
 * "widths" attribute sets one width per column. Each "tr" child becomes an ItemData row carrying
 * its url and status, while "a" and "post" children become menu commands, and a "more" attribute
 * adds a More Results command. Tapping a row runs Select, which fetches that row's URL through
 * DocumentFactory. FormatLayout is registered as resizeEvent and fits the list between formTop and
 * the input panel.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;

namespace GalriVio
{
	public class TableDocument : Document
	{
		const int defaultWidth = 100;

		int rows;
		int columns;
		bool rowSelect;
		bool select;

		ListView list = null;

		public TableDocument(XmlNode node, Uri prevUrl, Uri url) : base(prevUrl, url)
		{
			if (form.Menu != null)
			{
				ClearMenus();
			}

			TitleBar(XmlUtil.Attribute(node, "title", ""), XmlUtil.Attribute(node, "img", ""));

			resizeEvent = new ResizeEvent(FormatLayout);
				
			try
			{
				// If conversion fails, the remaining counts stay at 0; with columns at 0, no
				// columns are added.
				rows = Convert.ToInt32(XmlUtil.Attribute(node, "rows", "1"));
				columns = Convert.ToInt32(XmlUtil.Attribute(node, "columns", "1"));
			}
			catch{}

			rowSelect = (XmlUtil.Attribute(node, "rowSelect", "false").ToLower() == "true");

			// Only the text "true", in any case, counts as true. Selection defaults to enabled.
			select  = (XmlUtil.Attribute(node, "select", "true").ToLower() == "true");

			string widthList = XmlUtil.Attribute(node, "widths", "");

			list = new ListView();
			list.View = View.Details;
			list.HeaderStyle = ColumnHeaderStyle.Nonclickable;

			for( int i = 1; i <= columns; i++ )
			{
				// The trailing comma guarantees IndexOf finds a separator, even for the last or a
				// missing entry. For example, with "50,,80" and 4 columns, the widths come out as
				// 50, 100, 80 and 100.
				widthList = widthList + ","; //BUG WORKAROUND
				int splitPos = widthList.IndexOf(",");
				int width;
				try
				{
					width = Convert.ToInt32(widthList.Substring(0, splitPos));
				}
				catch
				{
					width = TableDocument.defaultWidth;
				}
				widthList = widthList.Remove(0, splitPos+1);
				// Zero or negative widths also fall back to 100.
				if( width <= 0)
				{
					width = TableDocument.defaultWidth;
				}
				list.Columns.Add("", width, HorizontalAlignment.Left); 
			}
			
			list.Activation = ItemActivation.OneClick;
			list.ItemActivate += new EventHandler(Select);

			int rowNum = 1;

			foreach(XmlNode child in node.ChildNodes)
			{
				switch(child.Name)
				{
					case "tr":
						
						// Read the URL for the row and text
						ItemData lvi = new ItemData(); 
						lvi.UrlString = XmlUtil.Attribute(child, "url");
						lvi.Status = XmlUtil.Attribute(child, "status");

						int colNum = 1;
						foreach(XmlNode colChild in child.ChildNodes)
						{
							// Only td and th cells count. The first cell becomes the item text and
							// each later cell a sub-item, even past the column count.
							if( colChild.Name == "td" || colChild.Name == "th")
							{
								if( colNum == 1)
								{
									lvi.Text = colChild.InnerText;								
								}
								else
								{
									lvi.SubItems.Add(colChild.InnerText);
								}

								colNum = colNum + 1;
							}
						}
						
						list.Items.Add(lvi);
						rowNum = rowNum + 1;
						break;

					case "a":
						Command a = new Command();
						a.Text = XmlUtil.Attribute(child, "label", "");
						a.Url  = XmlUtil.Attribute(child, "url");
						a.Status = XmlUtil.Attribute(child, "status");
						a.Click += new EventHandler(DoGet);
						a.Type = XmlUtil.Attribute(child, "type", "").ToLower();
						AddMenuItem( a, a.IsCancel() );
						break;

					case "post":
						// The list is passed to PostCommand here, while TextDocument passes null.
						AddMenuItem(PostCommand(child, list), false);
						break;

					default:
						break;
				}

				// Pumping messages while the loading form has focus keeps it responsive during a
				// long parse.
				if (DocumentFactory.loadingForm.Focused)
				{
					Application.DoEvents();
				}
			}

			// The rows after this page come as the next document.
			if( XmlUtil.AttributeExists(node, "more") )
			{
				Command more = new Command();
				more.Text = "More Results";
				more.Url = XmlUtil.Attribute(node, "more");
				more.Click += new EventHandler(DoGet);
				AddMenuItem( more, false );
			}

			form.Controls.Add(list);
			// The first row starts selected and focused, so keyboard navigation begins there.
			if( list.Items.Count > 0)
			{
				list.Items[0].Selected = true;
				list.Items[0].Focused = true;
			}
			FormLoaded();
			list.Focus();
		}

		/// <summary>
		/// Does nothing once the document is destroyed or when the table has select set to false.
		/// The form is disabled while the request runs and re-enabled when Get returns. Rows with a
		/// null or empty url do nothing.
		/// </summary>
		void Select(Object obj, EventArgs args)
		{
			if (destroyed)
			{
				return;
			}
			if( !select )
			{
				return;
			}
			Enable(false);
			if(list.SelectedIndices.Count >= 1)
			{
				ItemData lvi = (ItemData)list.Items[list.SelectedIndices[0]];
				if( lvi.UrlString != "" && lvi.UrlString != null)
				{
					DocumentFactory.Get(url,
								HttpUtility.GetUri(this.url, lvi.UrlString),
								lvi.Status,
								false,
								this
					);
				}
			}
			Enable(true);
		}

		void FormatLayout()
		{
			if ( list == null )
				return;

			Rectangle formRect = new Rectangle();
			formRect = form.ClientRectangle;
			formRect.Y = formTop;
			formRect.Height -= formTop;
			formRect.Height -= inputPanelHeight;
			// On forms 240 pixels wide or narrower, the list extends one pixel past each side and
			// one below. For example, a width of 240 becomes 242, starting at X - 1.
			if (formRect.Width <= 240)
			{
				formRect.X -= 1;
				formRect.Width += 2;
				formRect.Height += 1;
			}
			list.Bounds = formRect;
		}

	}
}
