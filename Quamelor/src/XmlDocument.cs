using System;
using System.Xml;

namespace Quamelor
{
	///<summary>
	///A document that is basically an XmlList, with just a little bit of extra functionality.
	///</summary>
	public class XmlList : XmlDocumentBase {
		#region Declarations
		///<summary>
		///The identifiers for the request that make the next start and amount to display.
		///</summary>
		public const string START = "lists";
		
		///<summary>
		///The default length to display.
		///</summary>
		protected const int DEFAULT_LENGTH = -1;
		#endregion

		#region Variables
		///<summary>
		///Whether or not the items in the list are to be sorted.
		///</summary>
		protected bool sorted;
				
		///<summary>
		///The index in the list at which to start printing.
		///</summary>
		protected int start;
				
		///<summary>
		///How many items to print from the start.
		///</summary>
		protected int length;
				
		///<summary>
		///The URL to used when constructing a link to more items. If not specified, assumed to be the request url.
		///</summary>
		protected string baseUrl;
		
		///<summary>
		///Message to display if the XmlList is empty.
		///</summary>
		protected string emptyMessage = null;

		///<summary>
		///The items to be sorted.
		///</summary>
		protected System.Collections.ArrayList itemList = new System.Collections.ArrayList();
		#endregion

		#region Constructors
		protected XmlList() {}

		///<summary>
		///Creates a new unsorted XmlList with Quamelor's stock paging and URL and the default length of items at a time.
		///</summary>
		///<param name="title">
		///	The title of this <c>XmlList</c>.
		///	It is what appears at the top of the display.
		///</param>
		public XmlList(string title) : this(title, false, null, DEFAULT_LENGTH) {}
		public XmlList(string title, string img) : this(title, false, null, DEFAULT_LENGTH, true, null, img) {}
		public XmlList(string title, bool sorted) : this(title, sorted, null, DEFAULT_LENGTH, true) {}
		
		///<summary>
		///Creates a new XmlList with Quamelor's stock paging and URL and the given length of items at a time.
		///</summary>
		///<param name="title">
		///	The title of this <c>XmlList</c>.
		///	It is what appears at the top of the display.
		///</param>
		///<param name="request">
		///	The request that was made for this document.
		///	This is so Quamelor can get into the URL and see if it has 
		///	already sent information as per page breaks.
		///</param>
		///<param name="length">
		///	The maximum number of items the <c>XmlList</c> is to display at a time. 
		///	If negative, the list is displayed with no length limitation.
		///</param>
		///<param name="select">
		///	Whether the user will be able to select an item in this list.
		///</param>
		public XmlList(string title, bool sorted, HttpRequestWrapper request) : this(title, sorted, request, DEFAULT_LENGTH) {}
		public XmlList(string title, bool sorted, HttpRequestWrapper request, int length) : this(title, sorted, request, length, true) {}
		public XmlList(string title, bool sorted, HttpRequestWrapper request, int length, bool select) : this(title, sorted, request, length, select, null) {}
		public XmlList(string title, bool sorted, HttpRequestWrapper request, int length, bool select, string moreBaseURL) : this(title, sorted, request, length, select, moreBaseURL, null) {}
		/// <summary>
		/// The request, when given, sets the start index and baseUrl. With no request, start is 0
		/// and baseUrl stays null, so ToString never writes a "more" link.
		/// </summary>
		public XmlList(string title, bool sorted, HttpRequestWrapper request, int length, bool select, string moreBaseURL, string img) {
			body = document.CreateElement("list");
			body.SetAttribute("title", title);
			if (img != null) {
				body.SetAttribute("img", img);
			}
			body.SetAttribute("select", select ? "true" : "false");
	
			if (request != null) {
				string start = request.QueryString[START];
				baseUrl = request.Url.Query;
						
				// Remove the start query variable from the URL.
				if (start != null) {
					// The match is on the raw query text while the value comes decoded from
					// QueryString. If the two differ, IndexOf returns -1 and the Remove below
					// throws.
					int index = baseUrl.IndexOf("lists="+start);						
					// The "lists=" pair is cut together with the one character before it, the '?'
					// or '&' that introduces it. Example: "?a=1&lists=20" becomes "?a=1". If the
					// pair comes first, as in "?lists=20&a=1", the result is "&a=1". The later "?"
					// or "&" choice in ToString expects this.
					baseUrl = baseUrl.Remove(index-1, ("lists="+start).Length + 1);
					// A "lists" value that is not an integer makes int.Parse throw, so the
					// constructor fails.
					this.start = int.Parse(start);
				}
				else {
					this.start = 0;
					// moreBaseURL replaces the request query only on a first page. Later pages
					// reuse the query that came back through the "more" link.
					if (moreBaseURL != null) {
						baseUrl = moreBaseURL;
					}
				}
			}
			else {
				this.start = 0;
			}
			this.length = length;
			this.sorted = sorted;
			
			document.AppendChild(body);
		}

		public XmlList(string title, bool sorted, System.Collections.Specialized.NameValueCollection queryString, Uri url, int length) : this(title, sorted, queryString, url, length, true) {}
		public XmlList(string title, bool sorted, System.Collections.Specialized.NameValueCollection queryString, Uri url, int length, bool select) : this(title, sorted, queryString, url, length, select, null) {}
		public XmlList(string title, bool sorted, System.Collections.Specialized.NameValueCollection queryString, Uri url, int length, bool select, string moreBaseURL) : this(title, sorted, queryString, url, length, select, moreBaseURL, null) {}
		
		/// <summary>
		/// This version replaces the XmlPagedList that was pretty much the same thing.
		/// </summary>
		public XmlList(string title, bool sorted, System.Collections.Specialized.NameValueCollection queryString, Uri url, int length, bool select, string moreBaseURL, string img) {
			body = document.CreateElement("list");
			body.SetAttribute("title", title);
			if (img != null) {
				body.SetAttribute("img", img);
			}
			body.SetAttribute("select", select ? "true" : "false");
	
			if (url != null) {
				string start = queryString[START];
				baseUrl = url.Query;
						
				// Remove the start query variable from the URL.
				if (start != null) {
					int index = baseUrl.IndexOf("lists="+start);						
					// This is the same one-character-before removal as the request-based
					// constructor, working on url.Query. url alone decides whether queryString is
					// read; a null queryString with a non-null url throws.
					baseUrl = baseUrl.Remove(index-1, ("lists="+start).Length + 1);
					this.start = int.Parse(start);
				}
				else {
					this.start = 0;
					if (moreBaseURL != null) {
						baseUrl = moreBaseURL;
					}
				}
			}
			else {
				this.start = 0;
			}
			this.length = length;
			this.sorted = sorted;
			
			document.AppendChild(body);
		}
		#endregion
				
		#region Public Methods
		///<summary>
		///The url that will be used when constructing a next URL for the next portion of the list.
		///</summary>
		public string BaseURL {
			get {return baseUrl;}
			set {baseUrl = value;}
		}
		
		///<summary>
		///The <c>XmlList</c>'s title. This is what appears at the top of the presentation.
		///</summary>
		public string Title {
			get {return body.GetAttribute("title");}
			set {body.SetAttribute("title", value);}
		}

		/// <summary>
		/// Gets and sets the message to print if the list is empty upon response creation.
		/// </summary>
		public string EmptyMessage {
			get {return emptyMessage;}
			set {emptyMessage = value;}
		}
		#endregion

		#region Overridden Methods
		public override void WriteResponse(HttpResponseWrapper response) {
			// An empty list with an EmptyMessage is sent as an XmlForm instead. Only the "a"
			// children of the body carry over, and each must have "label" and "url" attributes.
			if (Empty && EmptyMessage != null) {
				XmlForm tmpForm = new XmlForm(Title);
				tmpForm.AddLabel(EmptyMessage);
				foreach (XmlElement aElement in body.SelectNodes("a")) {
					if (aElement.Attributes["type"] == null) {
						tmpForm.AddLink(aElement.Attributes["label"].Value, aElement.Attributes["url"].Value);
					}
					else {
						tmpForm.AddLink(aElement.Attributes["label"].Value, aElement.Attributes["url"].Value, aElement.Attributes["type"].Value);
					}
				}
				
				tmpForm.WriteResponse(response);
				return;
			}
			base.WriteResponse(response);
		}

		/// <summary>
		/// Adds an item to this list, only if it has not reached the actual built
		/// length will it create the element in the xml list body.
		/// </summary>
		/// <returns>True if the list has more items, false if not</returns>
		public virtual bool AddItem(string text, string url, string img, string strValue) {
			// Labels are cut to their first 40 characters before they are stored, so sorting uses
			// the cut text.
			if (text.Length > 40) {
				text = text.Substring(0, 40);
			}
			itemList.Add(new XmlListItem(text, url, img, strValue));
			if (sorted) {
				// A sorted list must hold every item before sorting, so the caller is always told
				// to keep adding.
				return true;
			}
			
			// With a negative length (the default), this is always true. Example: start 20,
			// length 10 gives true while Count stays below
			// 31. The 31st item is kept, so ToString can tell that more items exist.
			return (length < 0 || itemList.Count < start+length+1);
		}
		
		public bool AddItem (string text, string url, string img) {
			return AddItem(text, url, img, null);
		}

		public bool AddItem(string text, string url) {
			return AddItem(text, url, null, null);
		}

		public bool AddItem(string text) {
			return AddItem(text, null);
		}
		public bool Empty {
			get {return itemList.Count == 0;}
		}
		public int Count {
			get {return itemList.Count;}
		}

		public void AddContextLink (string label, string url_params) {
			XmlElement contextLink = document.CreateElement("context");
			contextLink.SetAttribute("url_params", url_params);
			contextLink.SetAttribute("label", label);
			body.AppendChild(contextLink);
		}

		/// <summary>
		/// Specifically used with lists or text tags
		/// </summary>
		public void AddSubmit(string label) {
			XmlElement submit = document.CreateElement("submit");
			submit.SetAttribute("label", label);
			body.AppendChild(submit);
		}

		/// <summary>
		/// This can run more than once. Earlier "item" elements are removed first so the page is
		/// not appended twice. The "more" attributes set on an earlier call are not cleared.
		/// </summary>
		public override string ToString() {
			if (sorted) {
				itemList.Sort();
			}
			int index = 0;
			//Clear the item list before refreshing it
			RemoveItems();

			foreach (XmlListItem item in itemList) {
				// Only items with indexes from start to start+length-1 are written; a negative
				// length writes everything from start on. The first item past the page sets "more"
				// and ends the loop.
				if (index >= start && (length < 0 || index < start + length)) {
					body.AppendChild(item.CreateElement(document));
				}
				else if (length >= 0 && index >= start + length) {
					if (baseUrl != null) {
						string newBaseUrl;
						if (baseUrl == null || baseUrl.Length == 0) {
							newBaseUrl = "?";
						}
						else if (baseUrl[0] == '&') {
							newBaseUrl = "?"+baseUrl.Substring(1)+"&";
						}
						else if (baseUrl.IndexOf('?') < 0) {
							newBaseUrl = baseUrl+"?";
						}
						else {
							newBaseUrl = baseUrl+"&";
						}
						body.SetAttribute("more", newBaseUrl+START+"="+(start+length));
						// moresize is the number of items after this page. Example: 35 items,
						// start 20, length 10 gives "lists=30" and moresize 5.
						body.SetAttribute("moresize", (itemList.Count - (start + length)).ToString());
					}
					break;
				}
				index++;
			}
			
			return document.InnerXml;
		}
		#endregion
		
		#region XmlListItem
		protected class XmlListItem : IComparable {
			#region Variables
			///<summary>
			///The label that will be displayed for this item.
			///</summary>
			private string text;
			
			///<summary>
			///The URL given to this item to load if the user selects this item from the list.
			///</summary>
			private string url;
			
			///<summary>
			///The image to display as an icon to the users.
			///</summary>
			private string img;
			
			///<summary>
			///Other information about the item that will be stored in the urlParameters when the item is selected.
			///</summary>
			private string strValue;
			#endregion
			
			public XmlListItem(string text, string url, string img, string strValue) {
				this.text = text;
				this.url = url;
				this.img = img;
				this.strValue = strValue;
			}
			
			///<summary>
			///Implementation of the IComparable interface.
			///</summary>
			public int CompareTo(Object obj) {
				// The ordering is the culture-sensitive string comparison on the label. Comparing
				// with an item whose text is null throws.
				return text.CompareTo(((XmlListItem)obj).text);
			}

			///<summary>
			///Creates an <c>XmlElement</c> that represents this item.
			///</summary>
			///<param name="document">
			///	The document that will contain the <c>XmlElement</c>.
			///</param>
			///<returns>
			///	An <c>XmlElement</c> representing this item.
			///</returns>
			public XmlElement CreateElement(XmlDocument document) {
				XmlElement element = document.CreateElement("item");
				element.SetAttribute("label", text);
				element.SetAttribute("url", url);
				if (img != null) {
					element.SetAttribute("img", img);
				}
				if (strValue != null) {
					element.SetAttribute("value", strValue);
				}
				return element;
			}
		}
		#endregion
	}


	///<summary>
	///A document that is basically an XmlList, with just a little bit of extra functionality.
	///</summary>
	public class XmlUnsortedList : XmlList {
		#region Variables
		///<summary>
		///this is used to store the start string frm the xml url
		/// </summary>
		protected string strStart;

		///<summary>
		///this is used to store the start string that will be used in constructing the next start string
		/// </summary>
		protected string strNextStart;
		#endregion

		#region Constructors
		///<summary>
		///Creates a new Unsorted XmlList 
		///</summary>
		///<param name="title">
		///	The title of this <c>XmlList</c>.
		///	It is what appears at the top of the display.
		///</param>
		///<param name="request">
		///	The request that was made for this document.
		///	This is so Quamelor can get into the URL and see if it has 
		///	already sent information as per page breaks.
		///</param>
		///<param name="select">
		///	Whether the user will be able to select an item in this list.
		///</param>
		public XmlUnsortedList(string title, HttpRequestWrapper request, int length) : this(title, request, length, true) {}
		public XmlUnsortedList(string title, HttpRequestWrapper request, int length, bool select) : this(title, request, length, select, null) {}
		/// <summary>
		/// start is never read from the request here. Paging uses the opaque strStart/strNextStart
		/// strings instead of an index. The value is matched in URL-encoded form, so it must appear
		/// encoded in the raw query.
		/// </summary>
		public XmlUnsortedList(string title, HttpRequestWrapper request, int length, bool select, string img) {
			body = document.CreateElement("list");
			body.SetAttribute("title", title);
			if (img != null) {
				body.SetAttribute("img", img);
			}
			body.SetAttribute("select", select ? "true" : "false");
	
			if (request != null) {
				strStart = (string)request.QueryString[START];
				baseUrl = request.Url.Query;
						
				// Remove the start query variable from the URL.
				if (strStart != null) {
					int index = baseUrl.IndexOf("lists="+System.Web.HttpUtility.UrlEncode(strStart));						
					baseUrl = baseUrl.Remove(index-1, ("lists="+System.Web.HttpUtility.UrlEncode(strStart)).Length + 1);
				}
				else {
					start = 0;
				}
			}
			else {
				start = 0;
			}
			this.length = length;
			// No sorted parameter exists, so this assigns the field to itself and it stays false.
			this.sorted = sorted;
			
			document.AppendChild(body);
		}
		#endregion
		
		#region Behaviors 
		///<summary>
		///set the last string
		///which lets this class know what to make the next string be for the link button to the next page
		///</summary>
		public string NextStart {
			set {
				// The value is stored URL-encoded, ready to be put straight into the "more" query.
				strNextStart = System.Web.HttpUtility.UrlEncode(value);  
			}
		}

		///<summary>
		///get the current (start) string
		///right now it is only used for retrieving so there is no setting function
		///</summary>
		public string CurrentStart {
			get {
				return strStart;
			}
		}
		#endregion

		#region Overridden Methods
		///<summary>
		///here it does not sort or limit the submission to the length... 
		///all it does is add the item.
		///Returning false only indicates that the build size has been reached.
		///</summary>
		public override bool AddItem(string text, string url, string img, string strValue) {
			if (text.Length > 40) {
				text = text.Substring(0, 40);
			}
			itemList.Add(new XmlListItem(text, url, img, strValue));

			return (length < 0 || itemList.Count < length);
		}
		

		///<summary>
		///Print the xml, with extra information about the next 'start'.
		///</summary>
		public override string ToString() {
			RemoveItems();
			foreach (XmlListItem item in itemList) {
				body.AppendChild(item.CreateElement(document));
			}
			// A "more" link appears only when NextStart has been set and a request supplied
			// baseUrl. moresize reports the page length, not a count of remaining items.
			if (strNextStart != null) {
				if (baseUrl != null) {
					string newBaseUrl;
					if (baseUrl == null || baseUrl.Length == 0) {
						newBaseUrl = "?";
					}
					else if (baseUrl[0] == '&') {
						newBaseUrl = "?"+baseUrl.Substring(1)+"&";
					}
					else {
						newBaseUrl = baseUrl+"&";
					}
					body.SetAttribute("more", newBaseUrl+START+"="+strNextStart);
					body.SetAttribute("moresize", length.ToString());
				}
			}
				
			return document.InnerXml;
		}
		#endregion
	}

	public class XmlIconList : XmlDocumentBase {
		#region Variables
		///<summary>
		///Whether or not the items in the list are to be sorted.
		///</summary>
		protected bool sorted;
				
		protected System.Collections.ArrayList itemList = new System.Collections.ArrayList();
		#endregion

		#region Constructors
		protected XmlIconList() {}

		///<summary>
		///Creates a new XmlIconList.
		///</summary>
		///<param name="title">
		///	The title of this <c>XmlIconList</c>.
		///	It is what appears at the top of the display.
		///</param>
		public XmlIconList(string title, bool sorted, string img) {
			body = document.CreateElement("iconlist");
			body.SetAttribute("title", title);
			if (img != null) {
				body.SetAttribute("img", img);
			}
			document.AppendChild(body);
			this.sorted = sorted;
		}
		#endregion
		
		#region Public Methods		
		public virtual void AddItem(string text, string url, string img, string imgs, string strValue) {
			itemList.Add(new XmlListItem(text, url, img, imgs, strValue));
		}
		public virtual void AddItem(string text, string url, string img, string imgs) {
			AddItem(text, url, img, imgs, null);
		}

		public void AddItem (string text, string url, string img) {
			AddItem(text, url, img, null);
		}

		public void AddItem(string text, string url) {
			AddItem(text, url, null, null);
		}
		public bool Empty {
			get {return Count == 0;}
		}
		public int Count {
			get {return itemList.Count;}
		}

		public void AddContextLink (string label, string url_params) {
			XmlElement contextLink = document.CreateElement("context");
			contextLink.SetAttribute("url_params", url_params);
			contextLink.SetAttribute("label", label);
			body.AppendChild(contextLink);
		}

		/// <summary>
		/// Specifically used with lists or text tags
		/// </summary>
		public void AddSubmit(string label) {
			XmlElement submit = document.CreateElement("submit");
			submit.SetAttribute("label", label);
			body.AppendChild(submit);
		}

		/// <summary>
		/// Earlier "item" elements are removed before items are appended, so a second call does
		/// not duplicate them.
		/// </summary>
		public override string ToString() {
			if (sorted) {
				itemList.Sort();
			}
			RemoveItems();
			
			foreach (XmlListItem item in itemList) {
				body.AppendChild(item.CreateElement(document));
			}
	
			return document.InnerXml;
		}
		#endregion
		
		#region XmlListItem
		protected class XmlListItem : IComparable {
			#region Variables
			///<summary>
			///The label that will be displayed for this item.
			///</summary>
			private string text;
			
			///<summary>
			///The URL given to this item to load if the user selects this item from the list.
			///</summary>
			private string url;
			
			///<summary>
			///The image to display as an icon to the users.
			///</summary>
			private string img;
			
			///<summary>
			///The images to display if the user selects this item from the list.
			///</summary>
			private string imgs;
			
			///<summary>
			///Other information about the item that will be stored in the urlParameters when the item is selected.
			///</summary>
			private string strValue;
			#endregion
			
			public XmlListItem(string text, string url, string img, string imgs, string strValue) {
				this.text = text;
				this.url = url;
				this.img = img;
				this.imgs = imgs;
				this.strValue = strValue;
			}
			
			///<summary>
			///Implementation of the IComparable interface.
			///</summary>
			public int CompareTo(Object obj) {
				return text.CompareTo(((XmlListItem)obj).text);
			}

			///<summary>
			///Creates an <c>XmlElement</c> that represents this item.
			///</summary>
			///<param name="document">
			///	The document that will contain the <c>XmlElement</c>.
			///</param>
			///<returns>
			///	An <c>XmlElement</c> representing this item.
			///</returns>
			public XmlElement CreateElement(XmlDocument document) {
				XmlElement element = document.CreateElement("item");
				element.SetAttribute("label", text);
				element.SetAttribute("url", url);
				if (img != null) {
					element.SetAttribute("img", img);
				}
				if (imgs != null) {
					element.SetAttribute("imgs", imgs);
				}
				if (strValue != null) {
					element.SetAttribute("value", strValue);
				}
				return element;
			}
		}
		#endregion
	}
	
	///<summary>
	///A document that describes an XML text view
	///<example>
	/// The quamelor client will blind-send text if it is not express here.
	/// This gives us tremendous flexibility in counteracting these possibilities:
	/// Client crashes - we can lock them, wait for the phone to restart. They will
	///		have to log in again.
	///</example>
	///</summary>
	public class XmlText : XmlDocumentBase {
		public XmlText(string title) : this(title, false) {}
		public XmlText(string title, bool mandatory) :  this(title, null, mandatory) {}
		/// <param name="title">The title of this <c>XmlText</c>.
		///  It is what appears at the top of the display.</param>
		public XmlText(string title, string text, bool mandatory) {
			body = document.CreateElement("text");
			body.SetAttribute("title", title);
			if (text != null) {
				body.InnerText = text;
			}
			if (mandatory) {
				body.SetAttribute("m", "true");
			}
			document.AppendChild(body);
		}

		public void AddText(string text) {
			body.AppendChild(document.CreateTextNode(text));
		}
		public void AddSubmit(string label) {
			XmlElement submit = document.CreateElement("submit");
			submit.SetAttribute("label", label);
			body.AppendChild(submit);
		}
	}

	///<summary>
	///A document that describes a tabular XML representation.
	///</summary>
	public class XmlTable : XmlDocumentBase {
		#region Declarations
		///<summary>
		///Auto-magic push-paging startlist used to know what page we are currently on
		///during the build process.
		///</summary>
		public const string START = "start";
		
		///<summary>
		///The default length to display.
		///</summary>
		protected const int DEFAULT_LENGTH = -1;
		#endregion

		#region Variables
		protected int start;
		protected int length;		
		protected string baseUrl;
		protected int totalrows = 0;
		protected int rowcount = 0;
		#endregion

		#region Constructors
		///<summary>
		///Creates a new XmlTable with Quamelor's stock paging and URL and the given length of items at a time.
		///</summary>
		///<param name="title">
		///	The title of this <c>XmlTable</c>.
		///	It is what appears at the top of the display.
		///</param>
		public XmlTable(string title, int rows, int columns, string widths, bool rowSelect, bool select, HttpRequestWrapper request, int length) : this(title, rows, columns, widths, rowSelect, select, request, length, null) {}
		public XmlTable(string title, int rows, int columns, string widths, bool rowSelect, bool select, HttpRequestWrapper request, int length, string strMoreBaseURL) {
			body = document.CreateElement("table");
			body.SetAttribute("title", title);
			body.SetAttribute("columns", columns.ToString());
			body.SetAttribute("rows", rows.ToString());
			if (widths != null) {
				body.SetAttribute("widths", widths);
			}
			body.SetAttribute("rowSelect", rowSelect ? "true" : "false");
			body.SetAttribute("select", select ? "true" : "false");
			
			document.AppendChild(body);

			if (request != null) {
				string start = request.QueryString[START];
				baseUrl = request.Url.Query;

				if (start != null) {
					// This matches "start=" in the raw query and removes it together with its
					// preceding separator, as XmlList does.
					int index = baseUrl.IndexOf("start="+start);						
					baseUrl = baseUrl.Remove(index-1, ("start="+start).Length + 1);
					this.start = int.Parse(start);
				}
				else {
					if (strMoreBaseURL != null) {
						baseUrl = strMoreBaseURL;
					}
					this.start = 0;
				}
			}
			else {
				this.start = 0;
			}
			this.length = length;
		}
		#endregion
		
		#region Public Methods
		///<summary>
		///Adds a new row with the specified data onto the XML tree
		///</summary>
		public void AddRow(string[] rowdata) {
			AddRow(rowdata, null, false);
		}

		public void AddRow(string[] rowdata, string url, bool bHeader) {

			// Rows are counted across every call, and only rows from start to start+length-1 are
			// emitted. A negative length means no row is ever written, and every call goes to the
			// branch below.
			if (totalrows >= start && totalrows < start+length) {
				XmlElement element = document.CreateElement("tr");
				
				if (url != null) {
					element.SetAttribute("url", url);
				}
				
				for (int index = 0; index < rowdata.Length; index++) {
					XmlElement datacell = document.CreateElement(bHeader ? "th" : "td");
					datacell.InnerText = rowdata[index];;
					element.AppendChild(datacell);
				}
				
				body.AppendChild(element);
				rowcount++;
				// The "rows" attribute from the constructor is overwritten with the number of rows
				// actually emitted on this page.
				body.SetAttribute("rows", rowcount.ToString());
			}
			else if (totalrows >= start+length) {
				if (baseUrl != null) {
					string newBaseUrl;
					if (baseUrl == null || baseUrl.Length == 0) {
						newBaseUrl = "?";
					}
					else if (baseUrl[0] == '&') {
						newBaseUrl = "?"+baseUrl.Substring(1)+"&";
					}
					else {
						newBaseUrl = baseUrl+"&";
					}
					body.SetAttribute("more", newBaseUrl+START+"="+(start+length));
				}
				// moresize is written on every row past the page and ends as the zero-based index
				// of the last row added. Example: 25 rows in all gives 24, not the remaining
				// count.
				body.SetAttribute("moresize", totalrows.ToString());
			}
			totalrows++;
		}
		#endregion
	}
	
	///<summary>
	///A document that describes an XML popup.
	///</summary>
	public class XmlPopup : XmlDocumentBase {
		public XmlPopup(string title, string label, string nextURL) {
			body = document.CreateElement("popup");
			if (title != null) {
				body.SetAttribute("title", title);
			}
			body.SetAttribute("label", label);
			if (nextURL != null) {
				body.SetAttribute("nexturl", nextURL);
			}
			document.AppendChild(body);
		}
		public XmlPopup(string title, string nextURL) : this(title, null, nextURL) {}
		public XmlPopup(string title) : this(title, null, null) {}
		
		public void AddClearCache(string url) {
			XmlElement cache = document.CreateElement("cc");
			cache.SetAttribute("url", url);
			body.AppendChild(cache);
		}
	}
	
	///<summary>
	///A document that describes an XML console.
	///</summary>
	public class XmlConsole : XmlDocumentBase {
		public XmlConsole(string title, string text, string state, string image) {
			body = document.CreateElement("console");
			body.SetAttribute("title", title);
			if (state != null) {
				body.SetAttribute("state", state);
			}
			if (image != null) {
				body.SetAttribute("img", image);
			}
			body.InnerText = text;
			document.AppendChild(body);
		}
	}
	
	///<summary>
	///A document that describes an XML wait screen.
	///</summary>
	public class XmlWait : XmlDocumentBase {
		public XmlWait(string label, int time) : this(label, null, null, time) {}
		public XmlWait(string label, string nextURL, string cancelURL, int time) {
			body = document.CreateElement("wait");
			body.SetAttribute("label", label);
			if (nextURL != null) {
				body.SetAttribute("nexturl", nextURL);
			}
			if (cancelURL != null) {
				body.SetAttribute("cancelurl", cancelURL);
			}
			body.SetAttribute("time", time.ToString());
			document.AppendChild(body);
		}
	}

	public class MultipartDocument : MobileAdminDocument {
		private class DocumentInfo {
			public object document;
			public string contentType;
			public string url;
		}
		
		private System.Collections.ArrayList documents = new System.Collections.ArrayList();
		
		public void AddDocument(object document, string contentType) {
			AddDocument(document, contentType, null);
		}

		public void AddDocument(object document, string contentType, string url) {
			// A nested multipart is flattened. Its parts are moved into this one and take the
			// given url only where they had none. The shared DocumentInfo objects are changed in
			// place.
			if (document is MultipartDocument) {
				foreach (DocumentInfo info in ((MultipartDocument)document).documents) {
					if (info.url == null) {
						info.url = url;
					}
					documents.Add(info);
				}
			}
			else {
				DocumentInfo info = new DocumentInfo();
				info.document = document;
				info.contentType = contentType;
				info.url = url;
				
				documents.Add(info);
			}
		}
		
		private string makeDocumentString(DocumentInfo info) {
			// Part headers are Content-type and an optional url, then a blank CRLF line, then the
			// body from the document's ToString.
			string str = "Content-type:"+info.contentType+"\r\n";
			if (info.url != null) {
				str += "url:"+info.url+"\r\n";
			}
			str += "\r\n";
			str += info.document.ToString();
			return str;
		}
		
		public override void WriteResponse(HttpResponseWrapper response) {
			// A single part is sent bare with its own content type and no multipart framing.
			if (documents.Count == 1) {
				DocumentInfo info = (DocumentInfo)documents[0];
				response.ContentType = info.contentType;
				response.Write(info.document.ToString());
			}
			else {
				// The boundary is a number counted up from a fixed seed until no part's text
				// contains "--N--". This keeps the marker from appearing inside any part.
				int boundary = 1834927;
				
				bool found = true;
				while (found) {
					found = false;
					boundary++;
					
					foreach (DocumentInfo info in documents) {
						string str = makeDocumentString(info);
						if (str.IndexOf("--"+boundary+"--") != -1) {
							found = true;
							break;
						}
					}
				}
				// Each part is preceded by the marker, and no closing marker follows the last
				// part. The number of parts can be zero, in which case only the content type is
				// set.
				response.ContentType = "multipart/mixed boundary=\"--"+boundary+"--\"";

				foreach (DocumentInfo info in documents) {
					string str = makeDocumentString(info);
					response.Write("--"+boundary+"--");
					response.Write(str);
				}
			}
		}
	}
}
