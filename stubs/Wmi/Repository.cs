// Stand-in for the WMI service of a managed Windows server: its repository is one data file,
// <folder>/<server>.xml, where <folder> is what the WMI_STANDIN_DATA variable names (default: WmiData beside this
// assembly). The file holds the server's users (<user name password [denied="true"]/>) and its namespaces; a
// namespace holds classes (<class name [parent] [key="A,B"] [association="true"]>) with typed property declarations
// (<property name type/>, CIM types boolean, uint8..sint64, real32/64, string, datetime, ref, with [] for arrays
// separated by '|'), instances (<instance Prop="value" .../>) and registry keys for StdRegProv
// (<key path="HKLM\..."><value name="...">text</value></key>). This machine is localhost.xml if present, else an empty
// repository, with its running processes, operating system and time zone. A server without a file is not on the network.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace System.Management
{
	internal class WmiStore
	{
		private const string LocalRepository =
			"<server><namespace name='root\\cimv2'><class name='Win32_Process' key='Handle'>" +
			"<property name='ProcessId' type='uint32'/><property name='ParentProcessId' type='uint32'/>" +
			"<property name='Name' type='string'/><property name='WorkingSetSize' type='uint64'/>" +
			"<property name='UserModeTime' type='uint64'/><property name='KernelModeTime' type='uint64'/>" +
			"<property name='HandleCount' type='uint32'/><property name='ThreadCount' type='uint32'/></class>" +
			"<class name='Win32_OperatingSystem' key='Name'/><class name='Win32_TimeZone' key='StandardName'>" +
			"<property name='Bias' type='sint32'/><property name='DaylightBias' type='sint32'/></class></namespace>" +
			"<namespace name='root\\default'/></server>";

		private static Dictionary<string, WmiStore> stores = new Dictionary<string, WmiStore>(StringComparer.OrdinalIgnoreCase);

		private string file;
		private XmlDocument doc;
		private DateTime stamp;
		private XmlElement processes; // this machine's processes as the last query read them
		internal readonly bool Local;

		private WmiStore(string file, bool local)
		{
			this.file = file;
			Local = local;
		}

		internal static string DataFolder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable("WMI_STANDIN_DATA");
				if (String.IsNullOrEmpty(folder))
					folder = Path.Combine(Path.GetDirectoryName(typeof(WmiStore).Assembly.Location), "WmiData");
				return folder;
			}
		}

		internal static bool IsLocal(string server)
		{
			return String.IsNullOrEmpty(server) || server == "." || String.Compare(server, "localhost", true) == 0 ||
				String.Compare(server, Environment.MachineName, true) == 0;
		}

		/// <summary>
		/// Connects as WMI does: an unknown server is unreachable (RPC server unavailable), a wrong user or password is
		/// refused (E_ACCESSDENIED), a user without WMI rights is denied, credentials for this machine are refused.
		/// </summary>
		internal static WmiStore Connect(string server, string ns, ConnectionOptions options)
		{
			bool local = IsLocal(server);
			if (local && !String.IsNullOrEmpty(options.Username))
				throw new ManagementException(ManagementStatus.LocalCredentials, "Connect");
			string file = FindFile(local ? "localhost" : server);
			if (!local && file == null)
				throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
			WmiStore store;
			lock (stores)
			{
				string id = file == null ? "(local)" : file;
				if (!stores.TryGetValue(id, out store))
					stores[id] = store = new WmiStore(file, local);
			}
			lock (store)
			{
				store.Refresh();
				if (!local)
					store.CheckUser(options.Username, options.Password);
				if (store.Namespace(ns) == null)
					throw new ManagementException(ManagementStatus.InvalidNamespace, "Connect");
			}
			return store;
		}

		private static string FindFile(string server)
		{
			if (!Directory.Exists(DataFolder))
				return null;
			foreach (string file in Directory.GetFiles(DataFolder, "*.xml"))
				if (String.Compare(Path.GetFileNameWithoutExtension(file), server, true) == 0)
					return file;
			return null;
		}

		private void CheckUser(string username, string password)
		{
			string name = username == null ? "" : username.Substring(username.LastIndexOf('\\') + 1);
			if (name.IndexOf('@') >= 0)
				name = name.Substring(0, name.IndexOf('@'));
			foreach (XmlElement user in doc.DocumentElement.SelectNodes("user"))
				if (name.Length > 0 && String.Compare(user.GetAttribute("name"), name, true) == 0 && user.GetAttribute("password") == password)
				{
					if (user.GetAttribute("denied") == "true")
						throw new ManagementException(ManagementStatus.AccessDenied, "Connect");
					return;
				}
			throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
		}

		private void Refresh()
		{
			if (file == null)
			{
				if (doc == null)
				{
					doc = new XmlDocument();
					doc.LoadXml(LocalRepository);
				}
				return;
			}
			DateTime written = File.GetLastWriteTimeUtc(file);
			if (doc != null && written == stamp)
				return;
			XmlDocument fresh = new XmlDocument();
			fresh.Load(file);
			doc = fresh;
			stamp = written;
		}

		private void Save()
		{
			if (file == null)
				return;
			string temp = file + "." + Process.GetCurrentProcess().Id + ".tmp";
			doc.Save(temp);
			File.Replace(temp, file, null);
			stamp = File.GetLastWriteTimeUtc(file);
		}

		internal string ServerName
		{
			get
			{
				string name = doc.DocumentElement.GetAttribute("name");
				return name.Length > 0 ? name : Environment.MachineName;
			}
		}

		internal XmlElement Namespace(string ns)
		{
			foreach (XmlElement element in doc.DocumentElement.SelectNodes("namespace"))
				if (String.Compare(element.GetAttribute("name"), ns, true) == 0)
					return element;
			return null;
		}

		internal static XmlElement Class(XmlElement ns, string name)
		{
			foreach (XmlElement element in ns.SelectNodes("class"))
				if (String.Compare(element.GetAttribute("name"), name, true) == 0)
					return element;
			return null;
		}

		private static XmlElement Parent(XmlElement cls)
		{
			string parent = cls.GetAttribute("parent");
			return parent.Length == 0 ? null : Class((XmlElement)cls.ParentNode, parent);
		}

		internal static bool IsA(XmlElement cls, string name)
		{
			for (; cls != null; cls = Parent(cls))
				if (String.Compare(cls.GetAttribute("name"), name, true) == 0)
					return true;
			return false;
		}

		/// <summary>The class and its subclasses.</summary>
		internal static List<XmlElement> Classes(XmlElement ns, string name)
		{
			List<XmlElement> classes = new List<XmlElement>();
			foreach (XmlElement cls in ns.SelectNodes("class"))
				if (IsA(cls, name))
					classes.Add(cls);
			return classes;
		}

		/// <summary>The class's instances; this machine's processes are read anew for a query, a method call finds its
		/// process in the last query's snapshot.</summary>
		internal XmlNodeList Instances(XmlElement cls, bool query = true)
		{
			if (!Local || cls.SelectNodes("instance").Count > 0)
				return cls.SelectNodes("instance");
			XmlElement live = (XmlElement)cls.CloneNode(false);
			XmlElement instance = cls.OwnerDocument.CreateElement("instance");
			switch (cls.GetAttribute("name"))
			{
				case "Win32_Process":
					if (query || processes == null)
						LiveProcesses(processes = live);
					return processes.SelectNodes("instance");
				case "Win32_OperatingSystem":
					instance.SetAttribute("Name", Environment.OSVersion.VersionString);
					instance.SetAttribute("Caption", Environment.OSVersion.VersionString);
					instance.SetAttribute("Version", Environment.OSVersion.Version.ToString());
					instance.SetAttribute("CSName", Environment.MachineName);
					int offset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
					instance.SetAttribute("LocalDateTime", DateTime.Now.ToString("yyyyMMddHHmmss.ffffff") + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000"));
					live.AppendChild(instance);
					break;
				case "Win32_TimeZone":
					TimeZoneInfo zone = TimeZoneInfo.Local;
					instance.SetAttribute("StandardName", zone.StandardName);
					instance.SetAttribute("Bias", ((int)-zone.BaseUtcOffset.TotalMinutes).ToString());
					instance.SetAttribute("DaylightBias", zone.SupportsDaylightSavingTime ? "-60" : "0");
					live.AppendChild(instance);
					break;
			}
			return live.SelectNodes("instance");
		}

		// This machine's running processes.
		private static void LiveProcesses(XmlElement live)
		{
			foreach (Process process in Process.GetProcesses())
			{
				XmlElement instance = live.OwnerDocument.CreateElement("instance");
				instance.SetAttribute("Handle", process.Id.ToString());
				instance.SetAttribute("ProcessId", process.Id.ToString());
				try
				{
					instance.SetAttribute("Name", process.ProcessName);
					instance.SetAttribute("WorkingSetSize", process.WorkingSet64.ToString());
					string stat = File.ReadAllText("/proc/" + process.Id + "/stat");
					string[] fields = stat.Substring(stat.LastIndexOf(')') + 1).Split(' '); // from the state on, after a space
					instance.SetAttribute("ParentProcessId", fields[2]);
					instance.SetAttribute("UserModeTime", (long.Parse(fields[12]) * 100000).ToString()); // clock ticks of 10 ms
					instance.SetAttribute("KernelModeTime", (long.Parse(fields[13]) * 100000).ToString());
					instance.SetAttribute("ThreadCount", fields[18]);
					instance.SetAttribute("HandleCount", Directory.GetFileSystemEntries("/proc/" + process.Id + "/fd").Length.ToString());
				}
				catch (Exception)
				{
					if (!Directory.Exists("/proc/" + process.Id))
						continue; // it ended while it was read: a real WMI lists only the processes it could read
				}
				live.AppendChild(instance);
			}
		}

		private static string Declared(XmlElement cls, string property, string attribute)
		{
			for (; cls != null; cls = Parent(cls))
			{
				string found = cls.GetAttribute(attribute);
				if (property == null && found.Length > 0)
					return found;
				foreach (XmlElement declaration in cls.SelectNodes("property"))
					if (property != null && String.Compare(declaration.GetAttribute("name"), property, true) == 0)
						return declaration.GetAttribute(attribute);
			}
			return null;
		}

		internal static string[] KeyNames(XmlElement cls)
		{
			string keys = Declared(cls, null, "key");
			return keys == null ? new string[0] : keys.Split(',');
		}

		private static object Typed(string type, string text)
		{
			if (type == null || type.Length == 0)
				type = "string";
			if (type.EndsWith("[]"))
			{
				string[] items = text.Length == 0 ? new string[0] : text.Split('|');
				string itemType = type.Substring(0, type.Length - 2);
				Array array = Array.CreateInstance(Typed(itemType, "0").GetType(), items.Length);
				for (int i = 0; i < items.Length; i++)
					array.SetValue(Typed(itemType, items[i]), i);
				return array;
			}
			CultureInfo invariant = CultureInfo.InvariantCulture;
			switch (type)
			{
				case "boolean": return text == "0" ? false : text == "1" ? true : Boolean.Parse(text);
				case "uint8": return Byte.Parse(text, invariant);
				case "sint8": return SByte.Parse(text, invariant);
				case "uint16": return UInt16.Parse(text, invariant);
				case "sint16": return Int16.Parse(text, invariant);
				case "uint32": return UInt32.Parse(text, invariant);
				case "sint32": return Int32.Parse(text, invariant);
				case "uint64": return UInt64.Parse(text, invariant);
				case "sint64": return Int64.Parse(text, invariant);
				case "real32": return Single.Parse(text, invariant);
				case "real64": return Double.Parse(text, invariant);
			}
			return text;
		}

		internal static string Text(object value)
		{
			if (value is bool)
				return (bool)value ? "true" : "false";
			if (value is Array)
			{
				List<string> items = new List<string>();
				foreach (object item in (Array)value)
					items.Add(Text(item));
				return String.Join("|", items.ToArray());
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>The instance's properties, typed as its class declares them (string otherwise).</summary>
		internal static Dictionary<string, object> Read(XmlElement cls, XmlElement instance)
		{
			Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			for (XmlElement c = cls; c != null; c = Parent(c))
				foreach (XmlElement declaration in c.SelectNodes("property"))
					values[declaration.GetAttribute("name")] = null;
			foreach (XmlAttribute attribute in instance.Attributes)
			{
				try
				{
					values[attribute.Name] = Typed(Declared(cls, attribute.Name, "type"), attribute.Value);
				}
				catch (FormatException)
				{
					values[attribute.Name] = null;
				}
			}
			return values;
		}

		internal string PathOf(XmlElement ns, XmlElement cls, XmlElement instance)
		{
			StringBuilder path = new StringBuilder("\\\\" + ServerName + "\\" + ns.GetAttribute("name") + ":" + cls.GetAttribute("name"));
			string[] keys = KeyNames(cls);
			if (keys.Length == 0)
				return path.Append("=@").ToString();
			for (int i = 0; i < keys.Length; i++)
			{
				path.Append(i == 0 ? "." : ",").Append(keys[i]).Append("=");
				string type = Declared(cls, keys[i], "type");
				string value = Attribute(instance, keys[i]);
				if (type != null && (type.StartsWith("uint") || type.StartsWith("sint")))
					path.Append(value);
				else
					path.Append("\"").Append(value.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"");
			}
			return path.ToString();
		}

		internal static string Attribute(XmlElement instance, string name)
		{
			foreach (XmlAttribute attribute in instance.Attributes)
				if (String.Compare(attribute.Name, name, true) == 0)
					return attribute.Value;
			return "";
		}

		internal ManagementObject Snapshot(ManagementScope scope, XmlElement ns, XmlElement cls, XmlElement instance)
		{
			return new ManagementObject(scope, cls.GetAttribute("name"), PathOf(ns, cls, instance), Read(cls, instance));
		}

		private XmlElement Find(XmlElement ns, ManagementPath path, out XmlElement cls)
		{
			Dictionary<string, string> keys = path.Keys;
			foreach (XmlElement c in Classes(ns, path.ClassName))
				foreach (XmlElement instance in Instances(c, false))
				{
					bool match = true;
					foreach (string key in KeyNames(c))
						match &= keys.ContainsKey(key) && String.Compare(Attribute(instance, key), keys[key], true) == 0;
					if (match)
					{
						cls = c;
						return instance;
					}
				}
			cls = null;
			return null;
		}

		private XmlElement NamespaceOf(string ns)
		{
			Refresh();
			XmlElement element = Namespace(ns);
			if (element == null)
				throw new ManagementException(ManagementStatus.InvalidNamespace, "Get");
			return element;
		}

		internal ManagementObject GetObject(ManagementScope scope, ManagementPath path)
		{
			lock (this)
			{
				XmlElement ns = NamespaceOf(path.NamespacePath.Length > 0 ? path.NamespacePath : scope.Namespace);
				XmlElement cls;
				XmlElement instance = Find(ns, path, out cls);
				if (instance == null)
					throw new ManagementException(ManagementStatus.NotFound, "GetObject");
				return Snapshot(scope, ns, cls, instance);
			}
		}

		/// <summary>Runs a query on one namespace: the instances of a class (and its subclasses) that match.</summary>
		internal List<ManagementObject> Select(ManagementScope scope, string className, Predicate<Dictionary<string, object>> where, string[] properties)
		{
			lock (this)
			{
				XmlElement ns = NamespaceOf(scope.Namespace);
				if (Class(ns, className) == null)
					throw new ManagementException(ManagementStatus.InvalidClass, "ExecQuery");
				List<ManagementObject> result = new List<ManagementObject>();
				foreach (XmlElement cls in Classes(ns, className))
					foreach (XmlElement instance in Instances(cls))
					{
						Dictionary<string, object> values = Read(cls, instance);
						if (where != null && !where(values))
							continue;
						if (properties != null)
						{
							Dictionary<string, object> chosen = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
							foreach (string name in properties)
								if (values.ContainsKey(name))
									chosen[name] = values[name];
								else
									throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
							values = chosen;
						}
						result.Add(new ManagementObject(scope, cls.GetAttribute("name"), PathOf(ns, cls, instance), values));
					}
				return result;
			}
		}

		/// <summary>
		/// The objects associated with an object (or, with associations set, the association instances themselves):
		/// an association instance holds references (type ref) to the objects it joins.
		/// </summary>
		internal List<ManagementObject> Related(ManagementScope scope, ManagementPath self, string resultClass, string assocClass,
			string resultRole, string role, bool associations)
		{
			lock (this)
			{
				XmlElement ns = NamespaceOf(self.NamespacePath.Length > 0 ? self.NamespacePath : scope.Namespace);
				List<ManagementObject> result = new List<ManagementObject>();
				List<string> seen = new List<string>();
				foreach (XmlElement cls in ns.SelectNodes("class[@association='true']"))
				{
					if (assocClass != null && !IsA(cls, assocClass))
						continue;
					List<string> refs = new List<string>();
					for (XmlElement c = cls; c != null; c = Parent(c))
						foreach (XmlElement declaration in c.SelectNodes("property[@type='ref']"))
							refs.Add(declaration.GetAttribute("name"));
					foreach (XmlElement link in Instances(cls))
					{
						string thisRef = null;
						foreach (string name in refs)
							if ((role == null || String.Compare(role, name, true) == 0) && SamePath(Attribute(link, name), self))
								thisRef = name;
						if (thisRef == null)
							continue;
						if (associations)
						{
							result.Add(Snapshot(scope, ns, cls, link));
							continue;
						}
						foreach (string name in refs)
						{
							if (name == thisRef || (resultRole != null && String.Compare(resultRole, name, true) != 0))
								continue;
							XmlElement otherClass;
							XmlElement other = Find(ns, new ManagementPath(Attribute(link, name)), out otherClass);
							if (other == null || (resultClass != null && !IsA(otherClass, resultClass)))
								continue;
							ManagementObject found = Snapshot(scope, ns, otherClass, other);
							if (!seen.Contains(found.Path.Path))
							{
								seen.Add(found.Path.Path);
								result.Add(found);
							}
						}
					}
				}
				return result;
			}
		}

		private static bool SamePath(string text, ManagementPath path)
		{
			ManagementPath other = new ManagementPath(text);
			if (String.Compare(other.ClassName, path.ClassName, true) != 0)
				return false;
			Dictionary<string, string> a = other.Keys, b = path.Keys;
			if (a.Count != b.Count)
				return false;
			foreach (KeyValuePair<string, string> key in a)
				if (!b.ContainsKey(key.Key) || String.Compare(b[key.Key], key.Value, true) != 0)
					return false;
			return true;
		}

		/// <summary>Writes an instance: its class must be known; CreateOnly refuses an existing one, UpdateOnly a new one.</summary>
		internal string Put(string nsName, string className, Dictionary<string, object> values, PutType type)
		{
			lock (this)
			{
				XmlElement ns = NamespaceOf(nsName);
				XmlElement cls = Class(ns, className);
				if (cls == null)
					throw new ManagementException(ManagementStatus.InvalidClass, "PutInstance");
				StringBuilder path = new StringBuilder(className);
				string[] keys = KeyNames(cls);
				for (int i = 0; i < keys.Length; i++)
				{
					object key;
					values.TryGetValue(keys[i], out key);
					if (key == null)
						throw new ManagementException(ManagementStatus.InvalidParameter, "PutInstance");
					path.Append(i == 0 ? "." : ",").Append(keys[i]).Append("=\"").Append(Text(key).Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"");
				}
				XmlElement ignored;
				XmlElement instance = Find(ns, new ManagementPath(path.ToString()), out ignored);
				if (instance != null && type == PutType.CreateOnly)
					throw new ManagementException(ManagementStatus.AlreadyExists, "PutInstance");
				if (instance == null && type == PutType.UpdateOnly)
					throw new ManagementException(ManagementStatus.NotFound, "PutInstance");
				if (instance == null)
					instance = (XmlElement)cls.AppendChild(doc.CreateElement("instance"));
				foreach (KeyValuePair<string, object> value in values)
				{
					foreach (XmlAttribute attribute in instance.Attributes)
						if (String.Compare(attribute.Name, value.Key, true) == 0)
						{
							instance.RemoveAttributeNode(attribute);
							break;
						}
					if (value.Value != null && !(value.Value is ManagementBaseObject))
						instance.SetAttribute(value.Key, Text(value.Value));
				}
				Save();
				return PathOf(ns, cls, instance);
			}
		}

		internal void Delete(string nsName, ManagementPath path)
		{
			lock (this)
			{
				XmlElement ns = NamespaceOf(path.NamespacePath.Length > 0 ? path.NamespacePath : nsName);
				XmlElement cls;
				XmlElement instance = Find(ns, path, out cls);
				if (instance == null)
					throw new ManagementException(ManagementStatus.NotFound, "DeleteInstance");
				instance.ParentNode.RemoveChild(instance);
				Save();
			}
		}

		internal List<MethodDef> Methods(string nsName, string className)
		{
			lock (this)
			{
				XmlElement cls = Class(NamespaceOf(nsName), className);
				if (cls == null)
					throw new ManagementException(ManagementStatus.NotFound, "GetObject");
				List<MethodDef> methods = new List<MethodDef>();
				for (; cls != null; cls = Parent(cls))
					methods.AddRange(WmiMethods.Of(cls.GetAttribute("name")));
				return methods;
			}
		}

		internal MethodDef FindMethod(string nsName, string className, string methodName)
		{
			foreach (MethodDef method in Methods(nsName, className))
				if (String.Compare(method.Name, methodName, true) == 0)
					return method;
			throw new ManagementException(ManagementStatus.InvalidMethod, "ExecMethod");
		}

		/// <summary>Runs a method of a class (path without keys) or of an instance; the out-parameters hold ReturnValue.</summary>
		internal Dictionary<string, object> Invoke(string nsName, string className, ManagementPath path, string methodName, Dictionary<string, object> inValues)
		{
			MethodDef method = FindMethod(nsName, className, methodName);
			lock (this)
			{
				MethodCall call = new MethodCall();
				call.Store = this;
				call.Namespace = NamespaceOf(path.NamespacePath.Length > 0 ? path.NamespacePath : nsName);
				call.ClassName = className;
				call.In = inValues;
				if (path.IsInstance)
				{
					XmlElement cls;
					call.Instance = Find(call.Namespace, path, out cls);
					if (call.Instance == null)
						throw new ManagementException(ManagementStatus.NotFound, "ExecMethod");
				}
				call.Out["ReturnValue"] = method.Run(call);
				Save();
				return call.Out;
			}
		}
	}
}
