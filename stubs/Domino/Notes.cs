// Stand-in for the Lotus Notes COM classes (namespace Domino) and for the Domino server behind them.
// The server's databases are files in DOMINO_DATA (or DominoData beside this assembly): names.nsf, log.nsf,
// admin4.nsf, domadmin.ntf, mail.box, BES/BlackBerryProfiles.nsf, ... each an XML file of views, forms and
// documents with their items; Save and Remove write the file back. The server's own state (name, notes.ini
// variables, ports, running tasks) is domino-server.xml in the same folder; see Console.cs.
// Only the members the pages call are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Domino {
	public enum DB_TYPES { DATABASE = 1247, TEMPLATE = 1248, REPLICA_CANDIDATE = 1245, TEMPLATE_CANDIDATE = 1246 }
	public enum REG_TYPE { ID_HIERARCHICAL = 172 }
	public enum USER_TYPE { NOTES_FULL_CLIENT = 176 }

	public class NotesSession {
		internal string user;

		internal static string Folder {
			get {
				string folder = Environment.GetEnvironmentVariable("DOMINO_DATA");
				return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetDirectoryName(typeof(NotesSession).Assembly.Location), "DominoData") : folder;
			}
		}

		/// <summary>Signs in with a Person document's name or short name and its Internet password, as a server does.</summary>
		public void InitializeUsingNotesUserName(string name, string password) {
			NotesDatabase names = GetDatabase("", "names.nsf", false);
			foreach (NotesDocument person in names.Search("Form = \"Person\"", null, 0).docs)
				if (person.Values("FullName").Concat(person.Values("ShortName")).Any(n => string.Equals(Common(n.ToString()), name, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(n.ToString(), name, StringComparison.OrdinalIgnoreCase))) {
					if (person.Values("HTTPPassword")[0].ToString() != password)
						break;
					user = person.Values("FullName")[0].ToString();
					return;
				}
			throw new COMException("Notes error: Wrong Password. (Passwords are case sensitive - be sure to use correct upper and lower case.)", -2147217018);
		}

		internal static string Common(string name) {
			return DominoServer.Plain(name).Split('/')[0];
		}

		public string UserName { get { return user; } }
		public string CommonUserName { get { return Common(user); } }
		public string ServerName { get { return DominoServer.Load().Name; } }

		internal static void CheckServer(string server) {
			if (!string.IsNullOrEmpty(server) && !DominoServer.SameName(server, DominoServer.Load().Name))
				throw new COMException("Notes error: Server " + server + " not responding", -2147217016);
		}

		public NotesDatabase GetDatabase(string server, string file, bool createOnFail) {
			CheckServer(server);
			string path = Path.Combine(Folder, file.Replace('\\', '/'));
			return File.Exists(path) ? new NotesDatabase(file, path) : null;
		}

		public NotesDbDirectory GetDbDirectory(string server) {
			CheckServer(server);
			return new NotesDbDirectory();
		}

		public string SendConsoleCommand(string server, string command) {
			CheckServer(server);
			return DominoServer.Load().Execute(command);
		}

		public NotesRegistration CreateRegistration() { return new NotesRegistration(); }

		public NotesAdministrationProcess CreateAdministrationProcess(string server) {
			CheckServer(server);
			return new NotesAdministrationProcess(this);
		}
	}

	public class NotesSessionClass : NotesSession {
	}

	public class NotesDbDirectory {
		private string[] files;
		private int next;

		/// <summary>Every database (or with TEMPLATE_CANDIDATE also every template) under the data folder.</summary>
		public NotesDatabase GetFirstDatabase(DB_TYPES type) {
			string root = NotesSession.Folder;
			files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
				.Where(f => f.EndsWith(".nsf") || f.EndsWith(".box") || (type != DB_TYPES.DATABASE && f.EndsWith(".ntf")))
				.Select(f => f.Substring(root.TrimEnd('/').Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
			next = 0;
			return GetNextDatabase();
		}

		public NotesDatabase GetNextDatabase() {
			return next < files.Length ? new NotesDatabase(files[next], Path.Combine(NotesSession.Folder, files[next++])) : null;
		}
	}

	public class NotesDatabase {
		private readonly string file;
		internal readonly string path;
		internal readonly XElement root;
		internal readonly List<NotesDocument> documents;

		internal NotesDatabase(string file, string path) {
			this.file = file;
			this.path = path;
			root = XElement.Load(path);
			documents = root.Elements("document").Select(d => new NotesDocument(this, d)).ToList();
		}

		private string Attribute(string name) { return (string) root.Attribute(name); }
		private static DateTime? Date(string value) { return value == null ? (DateTime?) null : DateTime.Parse(value, CultureInfo.InvariantCulture); }

		public string Title { get { return Attribute("title") ?? ""; } }
		public string FileName { get { return Path.GetFileName(file); } }
		public string FilePath { get { return file; } }
		public int FileFormat { get { return (int?) root.Attribute("format") ?? 43; } }
		public double Size { get { return new FileInfo(path).Length; } }
		public double MaxSize { get { return (double?) root.Attribute("maxsize") ?? 4294967295D; } }
		public double PercentUsed { get { return (double?) root.Attribute("used") ?? 100; } }
		public int SizeQuota { get { return (int?) root.Attribute("quota") ?? 0; } }
		public int SizeWarning { get { return (int?) root.Attribute("warning") ?? 0; } }
		public object Created { get { return Date(Attribute("created")); } }
		public object LastFixup { get { return Date(Attribute("lastfixup")); } }
		public string DesignTemplateName { get { return Attribute("template") ?? ""; } }
		public object Views { get { return root.Elements("view").Select(v => new NotesView(this, v)).ToArray(); } }
		public object Forms { get { return root.Elements("form").Select(f => new NotesForm(f)).ToArray(); } }
		public NotesDocumentCollection AllDocuments { get { return new NotesDocumentCollection(documents); } }

		/// <summary>The documents a selection formula picks (see Formula), at most max of them when max is above 0.</summary>
		public NotesDocumentCollection Search(string formula, object since, int max) {
			Func<NotesDocument, bool> select = Formula.Parse(formula);
			IEnumerable<NotesDocument> found = documents.Where(select);
			return new NotesDocumentCollection((max > 0 ? found.Take(max) : found).ToList());
		}

		public NotesDocument GetDocumentByID(string noteId) {
			return documents.FirstOrDefault(d => string.Equals(d.NoteID, noteId, StringComparison.OrdinalIgnoreCase));
		}

		public NotesDocument GetDocumentByUNID(string unid) {
			NotesDocument doc = documents.FirstOrDefault(d => d.UniversalID == unid);
			if (doc == null)
				throw new COMException("Notes error: Invalid universal id", -2147217504);
			return doc;
		}

		public NotesDocument CreateDocument() {
			return new NotesDocument(this, new XElement("document"));
		}

		public NotesView GetView(string name) {
			return ((NotesView[]) Views).FirstOrDefault(v => v.Name == name || ((object[]) v.Aliases).Contains(name));
		}

		public void Remove() {
			File.Delete(path);
		}

		internal void Write() {
			root.Save(path);
		}
	}

	public class NotesForm {
		internal readonly XElement form;
		internal NotesForm(XElement form) { this.form = form; }
		public string Name { get { return (string) form.Attribute("name"); } }
		public object Aliases { get { return form.Elements("alias").Select(a => (object) a.Value).ToArray(); } }
	}

	public class NotesDateTime {
		private readonly DateTime time;
		internal NotesDateTime(DateTime time) { this.time = time; }
		public string LocalTime { get { return time.ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture); } }
		public string DateOnly { get { return time.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture); } }
		public string TimeOnly { get { return time.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture); } }
	}

	/// <summary>A note: items (case-insensitive names) with their values, kept as text, number or date in the file.</summary>
	public class NotesDocument {
		internal readonly NotesDatabase db;
		internal readonly XElement note;
		private readonly Dictionary<string, KeyValuePair<string, object[]>> items = new Dictionary<string, KeyValuePair<string, object[]>>(StringComparer.OrdinalIgnoreCase);
		private bool removed;

		internal NotesDocument(NotesDatabase db, XElement note) {
			this.db = db;
			this.note = note;
			foreach (XElement item in note.Elements("item")) {
				string name = (string) item.Attribute("name");
				object value = Read(item);
				items[name] = new KeyValuePair<string, object[]>(name, items.ContainsKey(name) ? items[name].Value.Concat(new[] { value }).ToArray() : new[] { value });
			}
		}

		private static object Read(XElement item) {
			switch ((string) item.Attribute("type")) {
				case "number": return double.Parse(item.Value, CultureInfo.InvariantCulture);
				case "date": return DateTime.Parse(item.Value, CultureInfo.InvariantCulture);
				default: return item.Value;
			}
		}

		internal object[] Values(string name) {
			KeyValuePair<string, object[]> item;
			return items.TryGetValue(name, out item) ? item.Value : new object[] { "" };
		}

		public object GetItemValue(string name) { return Values(name); }

		public object GetItemValueDateTimeArray(string name) {
			object[] values = Values(name);
			return values.All(v => v is DateTime) ? values.Select(v => (object) new NotesDateTime((DateTime) v)).ToArray() : null;
		}

		public object ReplaceItemValue(string name, object value) {
			object[] values = value is Array ? ((Array) value).Cast<object>().ToArray() : new[] { value ?? "" };
			items[name] = new KeyValuePair<string, object[]>(items.ContainsKey(name) ? items[name].Key : name,
				values.Select(v => v is int ? (double) (int) v : v ?? "").ToArray());
			return null;
		}

		public object AppendItemValue(string name, object value) {
			if (items.ContainsKey(name))
				return ReplaceItemValue(name, Values(name).Concat(new[] { value ?? "" }).ToArray());
			return ReplaceItemValue(name, value);
		}

		public bool HasItem(string name) { return items.ContainsKey(name); }

		public void RemoveItem(string name) { items.Remove(name); }

		/// <summary>Fills the items the document's form gives and it lacks; false when the form is missing
		/// or a required item stays empty.</summary>
		public bool ComputeWithForm(bool doDataTypes, bool raiseError) {
			string formName = Values("Form")[0].ToString();
			XElement form = db.root.Elements("form").FirstOrDefault(f => (string) f.Attribute("name") == formName
				|| f.Elements("alias").Any(a => a.Value == formName));
			if (form == null)
				return false;
			foreach (IGrouping<string, XElement> item in form.Elements("item").GroupBy(i => (string) i.Attribute("name")))
				if (!HasItem(item.Key))
					ReplaceItemValue(item.Key, item.Select(Read).ToArray());
			return form.Elements("required").All(r => Values(r.Value).Any(v => v.ToString().Length > 0));
		}

		public bool Save(bool force, bool makeResponse, bool markRead) {
			if (removed)
				return false;
			if (note.Parent == null) {
				note.SetAttributeValue("id", (db.documents.Select(d => Convert.ToInt32(d.NoteID, 16)).DefaultIfEmpty(2098).Max() + 4).ToString("X"));
				note.SetAttributeValue("unid", Guid.NewGuid().ToString("N").ToUpperInvariant());
				db.root.Add(note);
				db.documents.Add(this);
			}
			note.Elements("item").Remove();
			foreach (KeyValuePair<string, object[]> item in items.Values)
				foreach (object value in item.Value)
					note.Add(new XElement("item", new XAttribute("name", item.Key),
						value is double ? new XAttribute("type", "number") : value is DateTime ? new XAttribute("type", "date") : null,
						value is DateTime ? ((DateTime) value).ToString("s") : Convert.ToString(value, CultureInfo.InvariantCulture)));
			db.Write();
			return true;
		}

		public bool Remove(bool force) {
			if (note.Parent == null || removed)
				return false;
			note.Remove();
			db.documents.Remove(this);
			removed = true;
			db.Write();
			return true;
		}

		public bool IsValid { get { return !removed; } }
		public string NoteID { get { return (string) note.Attribute("id") ?? "0"; } }
		public string UniversalID { get { return (string) note.Attribute("unid") ?? ""; } }
	}

	public class NotesDocumentCollection {
		internal readonly List<NotesDocument> docs;
		internal NotesDocumentCollection(List<NotesDocument> docs) { this.docs = docs; }

		public int Count { get { return docs.Count; } }
		public NotesDocument GetFirstDocument() { return docs.FirstOrDefault(); }
		public NotesDocument GetNthDocument(int n) { return n >= 1 && n <= docs.Count ? docs[n - 1] : null; }

		public NotesDocument GetNextDocument(NotesDocument doc) {
			int i = docs.IndexOf(doc);
			return i >= 0 && i + 1 < docs.Count ? docs[i + 1] : null;
		}
	}

	public class NotesRegistration {
		public string RegistrationServer { get; set; }
		public string CertifierIDFile { get; set; }
		public REG_TYPE IDType { get; set; }
		public bool StoreIDInAddressBook { get; set; }

		/// <summary>No certifier or ID files are kept here: a registration or recertification is refused.</summary>
		public bool RegisterNewUser(string lastName, string idFile, string mailServer, string firstName, string middleName,
			string certPassword, string location, string comment, string mailDbPath, string forward, string userPassword,
			string altName, string altNameLanguage, USER_TYPE userType) {
			throw new COMException("Notes error: Could not open the ID file " + CertifierIDFile, -2147217504);
		}

		public void Recertify(string idFile, string certPassword, string comment) {
			throw new COMException("Notes error: Could not open the ID file " + CertifierIDFile, -2147217504);
		}
	}
}
