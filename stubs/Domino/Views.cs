// Stand-in for the Notes view classes: a view of a database file picks its documents with its selection
// formula, groups them under its categorized columns (sorted) and shows each document's responses (documents
// whose $Ref item names it) below it; a navigator walks those entries in order. Also the administration process,
// whose approvals log the approved action under the request in admin4.nsf.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Domino {
	public class NotesViewColumn {
		internal readonly XElement column;
		internal NotesViewColumn(XElement column) { this.column = column; }
		public bool IsHidden { get { return (bool?) column.Attribute("hidden") ?? false; } }
		public bool IsIcon { get { return (bool?) column.Attribute("icon") ?? false; } }
		internal bool IsCategory { get { return (bool?) column.Attribute("category") ?? false; } }
		internal string Item { get { return (string) column.Attribute("item"); } }
	}

	public class NotesView {
		private readonly NotesDatabase db;
		private readonly XElement view;

		internal NotesView(NotesDatabase db, XElement view) {
			this.db = db;
			this.view = view;
		}

		public string Name { get { return (string) view.Attribute("name"); } }
		public object Aliases { get { return view.Elements("alias").Select(a => (object) a.Value).ToArray(); } }
		public string UniversalID { get { return (string) view.Attribute("unid"); } }
		public object Columns { get { return ColumnList.ToArray(); } }
		public int ColumnCount { get { return ColumnList.Count; } }
		private List<NotesViewColumn> ColumnList { get { return view.Elements("column").Select(c => new NotesViewColumn(c)).ToList(); } }

		private List<NotesDocument> Selected { get { return db.Search((string) view.Attribute("select"), null, 0).docs; } }

		public NotesDocument GetFirstDocument() { return Selected.FirstOrDefault(); }

		public NotesDocument GetNextDocument(NotesDocument doc) {
			List<NotesDocument> docs = Selected;
			int i = docs.FindIndex(d => d.NoteID == doc.NoteID);
			return i >= 0 && i + 1 < docs.Count ? docs[i + 1] : null;
		}

		/// <summary>Every entry of the view in order: categories, documents and their responses.</summary>
		private List<NotesViewEntry> Entries() {
			List<NotesViewEntry> entries = new List<NotesViewEntry>();
			List<NotesDocument> docs = Selected;
			Add(entries, null, docs.Where(d => !docs.Any(p => d.Values("$Ref")[0].ToString() == p.UniversalID)), ColumnList, 0, 0, "");
			return entries;
		}

		private void Add(List<NotesViewEntry> entries, NotesViewEntry parent, IEnumerable<NotesDocument> docs, List<NotesViewColumn> columns, int start, int level, string position) {
			int n = 0;
			int category = start < columns.Count ? columns.FindIndex(start, c => c.IsCategory) : -1;
			if (category >= 0) {
				foreach (IGrouping<string, NotesDocument> group in docs.GroupBy(d => d.Values(columns[category].Item)[0].ToString()).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)) {
					object[] values = new object[columns.Count];
					values[category] = group.Key;
					NotesViewEntry entry = new NotesViewEntry(parent, null, values, level, position + (++n), true);
					entries.Add(entry);
					Add(entries, entry, group, columns, category + 1, level + 1, entry.position + ".");
				}
				return;
			}
			foreach (NotesDocument doc in docs) {
				NotesViewEntry entry = new NotesViewEntry(parent, doc, columns.Select(c => doc.Values(c.Item)[0]).ToArray(), level, position + (++n), false);
				entries.Add(entry);
				Add(entries, entry, db.documents.Where(r => r.Values("$Ref")[0].ToString() == doc.UniversalID), columns, columns.Count, level + 1, entry.position + ".");
			}
		}

		public NotesViewNavigator CreateViewNav(int cacheSize) { return new NotesViewNavigator(Entries()); }

		public NotesViewNavigator CreateViewNavMaxLevel(int level, int cacheSize) {
			return new NotesViewNavigator(Entries().Where(e => e.IndentLevel <= level).ToList());
		}

		/// <summary>The entries below the given one (its children and their descendants).</summary>
		public NotesViewNavigator CreateViewNavFromChildren(NotesViewEntry parent, int cacheSize) {
			return new NotesViewNavigator(Entries().Where(e => e.position.StartsWith(parent.position + ".")).ToList());
		}
	}

	public class NotesViewEntry {
		internal readonly NotesViewEntry parent;
		internal readonly string position;
		internal int children;
		private readonly NotesDocument doc;
		private readonly object[] values;
		private readonly int level;
		private readonly bool category;

		internal NotesViewEntry(NotesViewEntry parent, NotesDocument doc, object[] values, int level, string position, bool category) {
			this.parent = parent;
			this.doc = doc;
			this.values = values;
			this.level = level;
			this.position = position;
			this.category = category;
			if (parent != null)
				parent.children++;
		}

		public object ColumnValues { get { return values; } }
		public int IndentLevel { get { return level; } }
		public bool IsCategory { get { return category; } }
		public int ChildCount { get { return children; } }
		public NotesDocument Document { get { return doc; } }
		public string UniversalID { get { return doc == null ? "" : doc.UniversalID; } }
		public string GetPosition(string separator) { return position.Replace(".", separator); }
	}

	public class NotesViewNavigator {
		private readonly List<NotesViewEntry> entries;
		internal NotesViewNavigator(List<NotesViewEntry> entries) { this.entries = entries; }

		private NotesViewEntry After(NotesViewEntry entry, Func<NotesViewEntry, bool> take) {
			int i = entry == null ? -1 : entries.FindIndex(e => e.position == entry.position);
			return entries.Skip(i + 1).FirstOrDefault(take);
		}

		public NotesViewEntry GetFirst() { return After(null, e => true); }
		public NotesViewEntry GetNext(NotesViewEntry entry) { return After(entry, e => true); }
		public NotesViewEntry GetFirstDocument() { return After(null, e => !e.IsCategory); }
		public NotesViewEntry GetNextDocument(NotesViewEntry entry) { return After(entry, e => !e.IsCategory); }
		public NotesViewEntry GetNextCategory(NotesViewEntry entry) { return After(entry, e => e.IsCategory); }
	}

	/// <summary>Approving a request that waits for approval logs the approved action as a response to it.</summary>
	public class NotesAdministrationProcess {
		private readonly NotesSession session;
		internal NotesAdministrationProcess(NotesSession session) { this.session = session; }

		private string Approve(string noteId, int action) {
			NotesDatabase admin4 = session.GetDatabase("", "admin4.nsf", false);
			NotesDocument request = admin4.GetDocumentByID(noteId);
			if (request == null || request.Values("ProxyAction")[0].ToString() != action.ToString() || request.Values("ApprovalFlag")[0].ToString() != "1")
				throw new COMException("Notes error: The request is not awaiting this approval", -2147217504);
			NotesDocument log = admin4.CreateDocument();
			log.ReplaceItemValue("Form", "AdminLog");
			log.ReplaceItemValue("ProxyAction", action.ToString());
			log.ReplaceItemValue("ProxyServer", request.Values("ProxyServer"));
			log.ReplaceItemValue("ProxyNameList", request.Values("ProxyNameList"));
			log.ReplaceItemValue("ProxyAuthor", session.UserName);
			log.ReplaceItemValue("ProxyTime", DateTime.Now);
			log.ReplaceItemValue("$Ref", request.UniversalID);
			log.Save(true, false, false);
			return log.NoteID;
		}

		public string ApproveResourceDeletion(string noteId) { return Approve(noteId, 31); }
		public string ApproveNameChangeRetraction(string noteId) { return Approve(noteId, 114); }
		public string ApproveMailFileDeletion(string noteId) { return Approve(noteId, 22); }
		public string ApproveReplicaDeletion(string noteId) { return Approve(noteId, 82); }
		public string ApproveDesignElementDeletion(string noteId) { return Approve(noteId, 72); }
		public string ApproveDeletePersonInDirectory(string noteId) { return Approve(noteId, 58); }
		public string ApproveDeleteServerInDirectory(string noteId) { return Approve(noteId, 59); }
		public string ApproveRenamePersonInDirectory(string noteId) { return Approve(noteId, 60); }
		public string ApproveRenameServerInDirectory(string noteId) { return Approve(noteId, 61); }
	}
}
