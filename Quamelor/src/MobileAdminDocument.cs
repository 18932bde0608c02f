/*
 * Builds the responses sent to a handheld admin client: XML list views, XML pages, plain text or
 * raw bytes, all behind one abstract WriteResponse. A list view keeps one XmlDocument whose root
 * listview element gets its title, size and image when the view is constructed. Its menu items,
 * optional header columns and rows are held in memory and only turned into child elements when
 * WriteResponse runs, in the fixed order menus, header, rows. Each piece writes itself through a
 * WriteXml method that builds nodes with the caller's document and leaves appending to the caller.
 * Subclasses of XmlDocumentBase instead insert link and post elements straight into their body as
 * they are added, placing them ahead of cancel links and submit elements.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Web;

namespace Quamelor
{
	#region XmlMenuItem
	/// <summary>
	/// One menu entry that becomes a menu element; any optional value left null is simply left out
	/// of the XML.
	/// </summary>
	public class XmlMenuItem
	{
		private string label;
		private string url;

		/// <summary>
		/// Every shorter constructor chains to the seven-argument one, defaulting the type to Menu
		/// and the other values to null.
		/// </summary>
		public XmlMenuItem (string label) : this (label, null, null, MenuType.Menu, null, null, null)
		{
		}

		public XmlMenuItem (string label, string url) : this (label, url, null, MenuType.Menu, null, null, null)
		{
		}
		/// <summary>
		/// contextID is set only through the constructors and is written as the contextid
		/// attribute.
		/// </summary>
		public XmlMenuItem (string label, string url, string contextID) : this (label, url, null, MenuType.Menu,null,null,contextID)
		{
		}
		private string status = null;
		private MenuType type = MenuType.Menu;
		private string confirm = null;
		private string postData = null;
		private string contextID = null;
		public XmlMenuItem (string label, string url, string status, MenuType type, string postData, string confirm,string contextID)
		{
			this.label = label;
			this.url = url;
			this.status = status;
			this.type = type;
			this.confirm = confirm;
			this.postData = postData;
			this.contextID = contextID;
		}

		public string Label
		{
			get { return label; }
			set { label = value; }
		}
		public string Url
		{
			get { return url; }
			set { url = value;}
		}
		public string Status
		{
			get { return status;}
			set { status = value;}
		}
		public MenuType Type
		{
			get { return type;}
			set { type = value;}
		}
		public string Confirm
		{
			get { return confirm;}
			set { confirm = value;}
		}
		public string PostData
		{
			get { return postData;}
			set { postData = value;}
		}

		/// <summary>
		/// Creates the element from doc without appending it. Attributes come out in the order
		/// label, status, url, type, confirm, post, contextid, and type is always present.
		/// </summary>
		public XmlElement WriteXml (XmlDocument doc)
		{
			XmlElement menuElement = doc.CreateElement ("menu");
			menuElement.SetAttribute ("label", label);
			if (status != null)
				menuElement.SetAttribute ("status", status);
			if (url != null)
				menuElement.SetAttribute ("url", url);
			// Each MenuType maps to a lowercase word; for example, Select gives type="select".
			XmlAttribute xmlType = doc.CreateAttribute ("type");
			switch (type)
			{
				case MenuType.Menu:
					xmlType.Value = "menu";
					break;
				case MenuType.Select:
					xmlType.Value = "select";
					break;
				case MenuType.Delete:
					xmlType.Value = "delete";
					break;
				case MenuType.Cancel:
					xmlType.Value = "cancel";
					break;
			}
			menuElement.Attributes.Append (xmlType);
			if (confirm != null)
				menuElement.SetAttribute ("confirm", confirm);
			if (postData != null)
				menuElement.SetAttribute ("post", postData);
			if (contextID != null)
				menuElement.SetAttribute ("contextid", contextID );
			return menuElement;
		}

		public enum MenuType { Menu, Select, Delete, Cancel };
	}
	#endregion XmlMenuItem

	#region XmlMenuItemCollection
	/// <summary>
	/// Ordered list of menu items, where the order of the Add calls is the order the menu elements
	/// appear in the output. AddSelect creates Select items that carry a status, and AddBack
	/// creates Cancel items.
	/// </summary>
	public class XmlMenuItemCollection : IEnumerable
	{
		public void Add (XmlMenuItem menuItem)
		{
			menuItems.Add (menuItem);
		}
		public void Add (string label, string url)
		{
			menuItems.Add (new XmlMenuItem (label, url));
		}
		public void AddSelect (string label, string url, string status)
		{
			menuItems.Add (new XmlMenuItem (label, url, status, XmlMenuItem.MenuType.Select,null,null,null));
		}

		public void AddBack (string label, string url)
		{
			menuItems.Add (new XmlMenuItem (label, url, null, XmlMenuItem.MenuType.Cancel,null,null,null));
		}

		/// <summary>
		/// Casts the stored object back to XmlMenuItem; an index outside 0..Count-1 throws
		/// ArgumentOutOfRangeException from ArrayList.
		/// </summary>
		public XmlMenuItem this[int index]
		{
			get
			{
				return (XmlMenuItem)menuItems[index];
			}
		}
		public int Count
		{
			get { return menuItems.Count; }
		}

		private ArrayList menuItems = new ArrayList ();

		#region IEnumerable Members
		public IEnumerator GetEnumerator ()
		{
			return menuItems.GetEnumerator ();
		}
		#endregion
	}
	#endregion XmlMenuItemCollection

	#region XmlListViewRow
	/// <summary>
	/// One list row, made of a fixed-length array of cell strings, optional img and value
	/// attributes, and a list of id strings written as m child elements.
	/// </summary>
	public class XmlListViewRow
	{
		private string[] cells;
		private ArrayList menuItemIDs = new ArrayList ();

		/// <summary>
		/// The array passed in is stored by reference, so changes the caller makes to it later
		/// still show up in the written row.
		/// </summary>
		public XmlListViewRow (params string[] cellValues) : this (cellValues, null, null)
		{

		}

		public string img = null;
		public string val = null;
		public XmlListViewRow (string[] cellValues, string img, string value)
		{
			cells = cellValues;
			this.img = img;
			val = value;
		}
		/// <summary>
		/// The cells start as null and are filled through the write-only indexer; any cell never
		/// set is written as an empty c element.
		/// </summary>
		public XmlListViewRow (int size, string img, string value)
		{
			cells = new string[size];
			this.img = img;
			val = value;
		}
		public XmlListViewRow (int size) : this (size, null, null)
		{

		}

		/// <summary>
		/// The list is read back as strings in WriteXml, so any entry that is not a string throws
		/// InvalidCastException there.
		/// </summary>
		public ArrayList MenuItemIDs
		{
			get { return menuItemIDs; }
		}

		/// <summary>
		/// The index must lie below the size given at construction or the array access throws.
		/// </summary>
		public string this[int index]
		{
			set { cells[index] = value; }
		}

		/// <summary>
		/// Writes the m elements first and then one c element per cell. For example, cells {"a",
		/// null} with id "5" give &lt;r&gt;&lt;m
		/// id="5"/&gt;&lt;c&gt;a&lt;/c&gt;&lt;c&gt;&lt;/c&gt;&lt;/r&gt;. A null cell still produces
		/// a c element, so cell positions stay in line with the header columns.
		/// </summary>
		public XmlElement WriteXml (XmlDocument doc)
		{
			XmlElement row = doc.CreateElement ("r");
			if (img != null)
				row.SetAttribute ("img", img);
			if (val != null)
				row.SetAttribute ("value", val);
			foreach (string itemid in menuItemIDs)
			{
				XmlElement item = doc.CreateElement ("m");
				item.SetAttribute ("id", itemid);
				row.AppendChild (item);
			}

			for (int col = 0; col < cells.Length; col++)
			{
				XmlElement cell = doc.CreateElement ("c");
				if (cells[col] == null)
					cell.InnerText = "";
				else
					cell.InnerText = cells[col];
				row.AppendChild (cell);
			}

			return row;
		}
	}
	#endregion XmlListViewRow

	#region XmlListViewColumn
	/// <summary>
	/// Column description whose defaults are no sort, text format, left alignment, visible, and a
	/// width of "#".
	/// </summary>
	public class XmlListViewColumn
	{
		private string title;
		private Sort sort = Sort.None;
		private Format format = Format.Text;
		private Align align = Align.Left;
		private bool hide = false;
		private WidthSpecifier widthSpecifier = WidthSpecifier.Cell;
		private int width = 0;

		/// <summary>
		/// width is used only when widthSpecifier is Pixels, Percent or Characters.
		/// </summary>
		public XmlListViewColumn (string title, Sort sort, bool hide, Format format, Align align, WidthSpecifier widthSpecifier, int width)
		{
			this.title = title;
			this.sort = sort;
			this.hide = hide;
			this.format = format;
			this.align = align;
			this.widthSpecifier = widthSpecifier;
			this.width = width;
		}

		public XmlListViewColumn (string title)
		{
			this.title = title;
		}

		public XmlListViewColumn ()
		{

		}

		/// <summary>
		/// Apart from title, every attribute is always written, even when it holds its default.
		/// </summary>
		public XmlElement WriteXml (XmlDocument doc)
		{
			XmlElement column = doc.CreateElement ("column");

			if (title != null)
				column.SetAttribute ("title", title);

			XmlAttribute xmlSort = doc.CreateAttribute ("sort");
			switch (sort)
			{
				case Sort.Forward:
					xmlSort.Value = "forward";
					break;
				case Sort.Reverse:
					xmlSort.Value = "reverse";
					break;
				case Sort.None:
					xmlSort.Value = "none";
					break;
			}
			column.Attributes.Append (xmlSort);

			column.SetAttribute ("hide", hide ? "true" : "false");

			XmlAttribute xmlFormat = doc.CreateAttribute ("format");
			switch (format)
			{
				case Format.Numeric:
					xmlFormat.Value = "numeric";
					break;
				case Format.Text:
					xmlFormat.Value = "text";
					break;
			}
			column.Attributes.Append (xmlFormat);

			XmlAttribute xmlAlign = doc.CreateAttribute ("align");
			switch (align)
			{
				case Align.Center:
					xmlAlign.Value = "center";
					break;
				case Align.Left:
					xmlAlign.Value = "left";
					break;
				case Align.Right:
					xmlAlign.Value = "right";
					break;
			}
			column.Attributes.Append (xmlAlign);

			// Cell, HeaderTitle and Remaining map to fixed symbols. The other three add a unit
			// suffix to width: Percent with 25 gives "25%", and Pixels with 120 gives "120p".
			XmlAttribute xmlWidth = doc.CreateAttribute ("width");
			switch (widthSpecifier)
			{
				case WidthSpecifier.Cell:
					xmlWidth.Value = "#";
					break;
				case WidthSpecifier.HeaderTitle:
					xmlWidth.Value = "@";
					break;
				case WidthSpecifier.Remaining:
					xmlWidth.Value = "*";
					break;
				case WidthSpecifier.Pixels:
					xmlWidth.Value = width.ToString () + "p";
					break;
				case WidthSpecifier.Percent:
					xmlWidth.Value = width.ToString () + "%";
					break;
				case WidthSpecifier.Characters:
					xmlWidth.Value = width.ToString () + "c";
					break;
			}
			column.Attributes.Append (xmlWidth);

			return column;
		}

		public enum Sort { Forward, Reverse, None };
		public enum Format { Numeric, Text };
		public enum Align { Left, Center, Right };
		public enum WidthSpecifier { Cell, HeaderTitle, Remaining, Pixels, Percent, Characters };
	}
	#endregion XmlListViewColumn

	#region MobileAdminDocument
	/// <summary>
	/// Base of every response type. The HttpResponse overload wraps the response so that subclasses
	/// implement only the wrapper version.
	/// </summary>
	public abstract class MobileAdminDocument
	{
		abstract public void WriteResponse (HttpResponseWrapper response);
		public void WriteResponse (HttpResponse response)
		{
			WriteResponse(new HttpResponseWrapper(response));
		}
	}
	#endregion MobileAdminDocument

	#region XmlListView
	public class XmlListView : MobileAdminDocument
	{
		/// <summary>
		/// Root listview element of doc, created in the constructor.
		/// </summary>
		private XmlElement body
		{
			get { return doc.DocumentElement; }
		}
		public XmlMenuItemCollection MenuItems
		{
			get { return menuItems; }
		}
		public ListViewRowCollection Rows
		{
			get { return rows; }
		}
		/// <summary>
		/// The header is created on first access, so a view whose Header is never read writes no
		/// header element.
		/// </summary>
		public ListViewHeader Header
		{
			get
			{
				if (header == null)
					header = new ListViewHeader (this);
				return header;
			}
		}

		private XmlMenuItemCollection menuItems = new XmlMenuItemCollection ();
		private XmlDocument doc = null;
		private ListViewHeader header = null;
		private ListViewRowCollection rows = null;

		public XmlListView (string title) : this (title, -1, -1, null)
		{

		}
		public XmlListView (string title, string img) : this (title, -1, -1, img)
		{

		}
		/// <summary>
		/// The rows and columns parameters shadow the fields, which is why the collection is
		/// assigned through this.rows. Values below 1, such as the -1 from the shorter
		/// constructors, leave those attributes out.
		/// </summary>
		public XmlListView (string title, int rows, int columns, string img)
		{
			doc = new XmlDocument ();
			doc.LoadXml ("<listview></listview>");
			body.SetAttribute ("title", title);
			if (rows >= 1)
				body.SetAttribute ("rows", rows.ToString ());
			if (columns >= 1)
				body.SetAttribute ("columns", columns.ToString ());
			if (img != null)
				body.SetAttribute ("img", img);
			this.rows = new ListViewRowCollection (this);
		}

		/// <summary>
		/// Sets the content type before writing. The elements are appended to the stored document
		/// every time this runs, so a second call writes the menus, header and rows again after the
		/// first set.
		/// </summary>
		public override void WriteResponse (HttpResponseWrapper response)
		{
			response.ContentType = "text/xml";
			foreach (XmlMenuItem item in menuItems)
			{
				XmlElement itemXml = item.WriteXml (doc);
				body.AppendChild (itemXml);
			}

			if (header != null)
				body.AppendChild (header.WriteXml (doc));
			foreach (XmlListViewRow row in rows)
				body.AppendChild (row.WriteXml (doc));
			response.Write (doc.InnerXml);
		}

		#region ListViewHeader
		/// <summary>
		/// Holds the sortable and hideable flags plus the columns in the order they were added.
		/// </summary>
		public class ListViewHeader
		{
			private XmlListView owner;
			private bool sortable = false;
			private bool hideable = false;
			private ArrayList columns = new ArrayList ();

			public ListViewHeader (XmlListView owner)
			{
				this.owner = owner;
			}

			public bool Sortable
			{
				get { return sortable; }
				set { sortable = value; }
			}
			public bool Hideable
			{
				get { return hideable; }
				set { hideable = value; }
			}
			public int Columns
			{
				get { return columns.Count; }
			}
			public XmlListViewColumn this[int index]
			{
				get { return (XmlListViewColumn) columns[index]; }
			}

			public void AddColumn (XmlListViewColumn column)
			{
				columns.Add (column);
			}
			public void AddColumn (string title)
			{
				columns.Add (new XmlListViewColumn (title));
			}
			public void AddColumn ()
			{
				columns.Add (new XmlListViewColumn ());
			}
			public void AddColumn (string title, XmlListViewColumn.Sort sort, bool hide, XmlListViewColumn.Format format, XmlListViewColumn.Align align, XmlListViewColumn.WidthSpecifier widthSpecifier, int width)
			{
				columns.Add (new XmlListViewColumn (title, sort, hide, format, align, widthSpecifier, width));
			}

			/// <summary>
			/// Always writes sortable and hideable as "true" or "false", followed by the column
			/// elements in insertion order.
			/// </summary>
			public XmlElement WriteXml (XmlDocument doc)
			{
				XmlElement header = doc.CreateElement ("header");
				XmlAttribute xmlSortable = doc.CreateAttribute ("sortable");
				xmlSortable.Value = sortable ? "true" : "false";
				XmlAttribute xmlHideable = doc.CreateAttribute ("hideable");
				xmlHideable.Value = hideable ? "true" : "false";
				header.Attributes.Append (xmlSortable);
				header.Attributes.Append (xmlHideable);
				foreach (XmlListViewColumn column in columns)
					header.AppendChild (column.WriteXml (doc));
				return header;
			}
		}
		#endregion ListViewHeader

		#region ListViewRowCollection
		/// <summary>
		/// Ordered rows of the owning view; WriteResponse enumerates them in the order they were
		/// added.
		/// </summary>
		public class ListViewRowCollection : IEnumerable
		{
			private XmlListView owner;
			private ArrayList rows = new ArrayList ();

			public ListViewRowCollection (XmlListView owner)
			{
				this.owner = owner;
			}

			public void Add (XmlListViewRow row)
			{
				rows.Add (row);
			}
			public void Add (params string[] cellValues)
			{
				rows.Add (new XmlListViewRow (cellValues));
			}
			public void Add (string[] cellValues, string img, string value)
			{
				rows.Add (new XmlListViewRow (cellValues, img, value));
			}

			public XmlListViewRow this[int index]
			{
				get { return (XmlListViewRow)rows[index]; }
			}
			#region IEnumerable Members
			public IEnumerator GetEnumerator ()
			{
				return rows.GetEnumerator ();
			}
			#endregion IEnumerable Members
		}
		#endregion ListViewRowCollection
	}
	#endregion XmlListView

	#region BinaryDocument
	/// <summary>
	/// Callers write bytes into OutputStream. ToArray copies the whole buffer no matter where the
	/// stream's position is, so every byte written is sent.
	/// </summary>
	public class BinaryDocument : MobileAdminDocument
	{
		private MemoryStream outStream = new MemoryStream ();
		public Stream OutputStream
		{
			get { return outStream; }
		}
		public override void WriteResponse (HttpResponseWrapper response)
		{
			Byte[] buf = outStream.ToArray ();
			response.OutputStream.Write (buf, 0, buf.Length);
		}
	}
	#endregion BinaryDocument

	#region PlainTextDocument
	/// <summary>
	/// Accumulates text by string concatenation. Size counts characters, not encoded bytes.
	/// </summary>
	public class PlainTextDocument : MobileAdminDocument
	{
		private string buffer = "";
		public void Write (string data)
		{
			buffer += data;
		}
		public int Size
		{
			get { return buffer.Length; }
		}
		public override void WriteResponse (HttpResponseWrapper response)
		{
			response.Write (buffer);
		}
	}
	#endregion PlainTextDocument

	#region XmlDocumentBase
	/// <summary>
	/// Creates an empty document here. A subclass must add the root element and assign body before
	/// calling AddLink or AddPost, because AddMenuItem works on body.
	/// </summary>
	public abstract class XmlDocumentBase : MobileAdminDocument
	{
		protected XmlDocument document;
		protected XmlElement body;

		protected XmlDocumentBase ()
		{
			document = new XmlDocument ();
		}
		/// <summary>
		/// Removes the "item" children that an earlier ToString appended, so the items are not written twice.
		/// </summary>
		protected void RemoveItems ()
		{
			XmlNodeList nodeList = body.SelectNodes("item");
			if (nodeList.Count > 0) {
				foreach (XmlNode xNode in nodeList) {
					body.RemoveChild(xNode);
				}
			}
		}
		public void AddLink (string label, string url)
		{
			AddLink (label, url, null);
		}
		public void AddBack (string label, string url)
		{
			AddLink (label, url, "cancel");
		}
		/// <summary>
		/// When end is true, the item becomes body's first child. Otherwise it goes before the
		/// first a child whose type is cancel, else before the first submit child, else at the end.
		/// For example, with children a(normal), a(cancel), a new link lands between them. An
		/// AddBack link also has type cancel, so it goes before any earlier cancel link.
		/// </summary>
		private void AddMenuItem (XmlElement item, bool end)
		{
			XmlNode firstCancel = body.SelectSingleNode ("a[@type='cancel']");
			if (end)
				body.PrependChild (item);

			else if (firstCancel != null)
				body.InsertBefore (item, firstCancel);

			else
			{
				XmlNode firstSubmit = body.SelectSingleNode ("submit");
				if (firstSubmit != null)
					body.InsertBefore (item, firstSubmit);

				else
					body.AppendChild (item);
			}
		}
		public void AddLink (string label, string url, string strType)
		{
			AddLink (label, url, strType, null);
		}
		/// <summary>
		/// url and label are always set, while type and status appear only when given. The element
		/// is placed through AddMenuItem instead of being appended.
		/// </summary>
		public void AddLink (string label, string url, string strType, string strStatus)
		{
			XmlElement item = document.CreateElement ("a");
			item.SetAttribute ("url", url);
			item.SetAttribute ("label", label);
			if (strType != null)
				item.SetAttribute ("type", strType);
			if (strStatus != null)
				item.SetAttribute ("status", strStatus);
			AddMenuItem (item, false);
		}

		public void AddPost (string label, string url, string postData)
		{
			AddPost (label, url, postData, null);
		}
		public void AddPost (string label, string url, string postData, string confirm)
		{
			AddPost (label, url, postData, confirm, null);
		}
		public void AddPost (string label, string url, string postData, string confirm, string strType)
		{
			AddPost (label, url, postData, confirm, strType, null);
		}
		/// <summary>
		/// Builds a post element; unlike AddLink, url is optional here and is left out when null.
		/// </summary>
		public void AddPost (string label, string url, string postData, string confirm, string strType, string strStatus)
		{
			XmlElement item = document.CreateElement ("post");
			item.SetAttribute ("label", label);
			if (url != null)
				item.SetAttribute ("url", url);
			if (postData != null)
				item.SetAttribute ("post", postData);
			if (confirm != null)
				item.SetAttribute ("confirm", confirm);
			if (strType != null)
				item.SetAttribute ("type", strType);
			if (strStatus != null)
				item.SetAttribute ("status", strStatus);
			AddMenuItem (item, false);
		}

		/// <summary>
		/// Replaces ampersands first so that the entities added afterwards are not escaped again;
		/// for example, say "hi" &amp; go becomes say &amp;quot;hi&amp;quot; &amp;amp; go. A null
		/// input throws NullReferenceException.
		/// </summary>
		protected static string XmlEncode (string str)
		{
			str = str.Replace ("&", "&amp;");
			str = str.Replace ("\n", "&#10;");
			str = str.Replace ("\"", "&quot;");

			return str;
		}

		/// <summary>
		/// The body is the document's InnerXml, obtained through ToString.
		/// </summary>
		public override void WriteResponse (HttpResponseWrapper response)
		{
			// NOTE: Always text/xml
			response.ContentType = "text/xml";
			response.Write (this.ToString ());
		}

		public override string ToString ()
		{
			return document.InnerXml;
		}


	}
	#endregion XmlDocumentBase
}
