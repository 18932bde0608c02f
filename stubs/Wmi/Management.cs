// Stand-in for System.Management (WMI) and for the WMI service of the managed Windows servers, which can't be had
// here (Mono's System.Management is an empty skeleton). Each server's WMI repository (namespaces, classes, instances
// with typed properties, associations, users) is one data file, <server>.xml in the folder that the WMI_STANDIN_DATA
// variable names (default: WmiData beside this assembly); see Repository.cs. A scope with no server, ".", "localhost"
// or this machine's name is this machine. Queries take the WQL subset of Wql.cs; Put, Delete, CreateInstance and the
// methods of Methods.cs write the data file back. Only the members the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
	public enum ImpersonationLevel
	{
		Default,
		Anonymous,
		Identify,
		Impersonate,
		Delegate
	}

	public enum ManagementStatus
	{
		NoError = 0,
		NotFound = unchecked((int)0x80041002),
		AccessDenied = unchecked((int)0x80041003),
		InvalidParameter = unchecked((int)0x80041008),
		InvalidNamespace = unchecked((int)0x8004100E),
		InvalidClass = unchecked((int)0x80041010),
		InvalidQuery = unchecked((int)0x80041017),
		AlreadyExists = unchecked((int)0x80041019),
		InvalidMethod = unchecked((int)0x8004102E),
		LocalCredentials = unchecked((int)0x80041064)
	}

	public enum PutType
	{
		None = 0,
		UpdateOnly = 1,
		CreateOnly = 2,
		UpdateOrCreate = 3
	}

	public class ManagementException : SystemException
	{
		private ManagementStatus errorCode;
		private ManagementBaseObject errorInformation;

		internal ManagementException(ManagementStatus errorCode, string operation) : base(Describe(errorCode))
		{
			this.errorCode = errorCode;
			errorInformation = new ManagementBaseObject("__ExtendedStatus");
			errorInformation["Description"] = Message;
			errorInformation["Operation"] = operation;
			errorInformation["ProviderName"] = "WinMgmt";
		}

		public ManagementStatus ErrorCode
		{
			get { return errorCode; }
		}

		public ManagementBaseObject ErrorInformation
		{
			get { return errorInformation; }
		}

		private static string Describe(ManagementStatus status)
		{
			switch (status)
			{
				case ManagementStatus.NotFound: return "Not found ";
				case ManagementStatus.AccessDenied: return "Access denied ";
				case ManagementStatus.InvalidParameter: return "Invalid parameter ";
				case ManagementStatus.InvalidNamespace: return "Invalid namespace ";
				case ManagementStatus.InvalidClass: return "Invalid class ";
				case ManagementStatus.InvalidQuery: return "Invalid query ";
				case ManagementStatus.AlreadyExists: return "Already exists ";
				case ManagementStatus.InvalidMethod: return "Invalid method ";
				case ManagementStatus.LocalCredentials: return "User credentials cannot be used for local connections ";
			}
			return "Generic failure ";
		}
	}

	public class ConnectionOptions
	{
		private string username;
		private string password;
		private TimeSpan timeout = TimeSpan.MaxValue;
		private ImpersonationLevel impersonation = ImpersonationLevel.Impersonate;
		private bool enablePrivileges;

		public string Username
		{
			get { return username; }
			set { username = value; }
		}

		public string Password
		{
			internal get { return password; }
			set { password = value; }
		}

		public TimeSpan Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}

		public ImpersonationLevel Impersonation
		{
			get { return impersonation; }
			set { impersonation = value; }
		}

		public bool EnablePrivileges
		{
			get { return enablePrivileges; }
			set { enablePrivileges = value; }
		}
	}

	public class ObjectGetOptions
	{
		private TimeSpan timeout = TimeSpan.MaxValue;

		public ObjectGetOptions()
		{
		}

		public ObjectGetOptions(object context, TimeSpan timeout, bool useAmendedQualifiers)
		{
			this.timeout = timeout;
		}

		public TimeSpan Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}
	}

	public class EnumerationOptions
	{
		private TimeSpan timeout = TimeSpan.MaxValue;

		public TimeSpan Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}
	}

	public class PutOptions
	{
		private PutType type = PutType.UpdateOrCreate;
		private TimeSpan timeout = TimeSpan.MaxValue;

		public PutType Type
		{
			get { return type; }
			set { type = value; }
		}

		public TimeSpan Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}
	}

	public class InvokeMethodOptions
	{
	}

	public class ObjectQuery
	{
		private string queryString;

		public ObjectQuery(string query)
		{
			queryString = query;
		}

		public string QueryString
		{
			get { return queryString; }
			set { queryString = value; }
		}
	}

	public class SelectQuery : ObjectQuery
	{
		public SelectQuery(string queryOrClassName) : base(queryOrClassName)
		{
		}
	}

	public class RelatedObjectQuery : ObjectQuery
	{
		public RelatedObjectQuery(string queryOrSourceObject) : base(queryOrSourceObject)
		{
		}
	}

	/// <summary>
	/// A WMI object path: [\\server\namespace:]Class[.Key=value,...] or [\\server\]namespace.
	/// </summary>
	public class ManagementPath
	{
		private string path;

		public ManagementPath(string path)
		{
			this.path = path == null ? "" : path;
		}

		public string Path
		{
			get { return path; }
			set { path = value == null ? "" : value; }
		}

		internal string Server
		{
			get
			{
				if (!path.StartsWith("\\\\") && !path.StartsWith("//"))
					return "";
				int end = path.IndexOfAny(new char[] { '\\', '/' }, 2);
				return end < 0 ? path.Substring(2) : path.Substring(2, end - 2);
			}
		}

		internal string NamespacePath
		{
			get
			{
				string rest = AfterServer();
				int colon = Colon(rest);
				if (colon >= 0)
					return rest.Substring(0, colon);
				return IsNamespace(rest) ? rest : "";
			}
		}

		internal string RelativePath
		{
			get
			{
				string rest = AfterServer();
				int colon = Colon(rest);
				if (colon >= 0)
					return rest.Substring(colon + 1);
				return IsNamespace(rest) ? "" : rest;
			}
		}

		public string ClassName
		{
			get
			{
				string relative = RelativePath;
				int end = relative.IndexOfAny(new char[] { '.', '=' });
				return end < 0 ? relative : relative.Substring(0, end);
			}
		}

		internal bool IsClass
		{
			get { return ClassName.Length > 0 && ClassName == RelativePath; }
		}

		internal bool IsInstance
		{
			get { return ClassName.Length > 0 && ClassName != RelativePath; }
		}

		/// <summary>The key values of an instance path, unquoted; none for a class or a singleton (Class=@).</summary>
		internal Dictionary<string, string> Keys
		{
			get
			{
				Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				string relative = RelativePath;
				int i = relative.IndexOf('.');
				if (i < 0)
					return keys;
				i++;
				while (i < relative.Length)
				{
					int eq = relative.IndexOf('=', i);
					if (eq < 0)
						break;
					string name = relative.Substring(i, eq - i).Trim();
					System.Text.StringBuilder value = new System.Text.StringBuilder();
					i = eq + 1;
					char quote = i < relative.Length ? relative[i] : ' ';
					if (quote == '"' || quote == '\'')
					{
						for (i++; i < relative.Length && relative[i] != quote; i++)
						{
							if (relative[i] == '\\' && i + 1 < relative.Length)
								i++;
							value.Append(relative[i]);
						}
						i++;
					}
					else
						for (; i < relative.Length && relative[i] != ','; i++)
							value.Append(relative[i]);
					keys[name] = value.ToString().Trim();
					i = relative.IndexOf(',', i);
					if (i < 0)
						break;
					i++;
				}
				return keys;
			}
		}

		public override string ToString()
		{
			return path;
		}

		private string AfterServer()
		{
			if (Server.Length == 0)
				return path;
			int start = 2 + Server.Length;
			return start < path.Length ? path.Substring(start + 1) : "";
		}

		// The colon between namespace and class, which comes before the first key.
		private static int Colon(string text)
		{
			int end = text.IndexOfAny(new char[] { '.', '=', '"' });
			return (end < 0 ? text : text.Substring(0, end)).IndexOf(':');
		}

		private static bool IsNamespace(string text)
		{
			return text.IndexOfAny(new char[] { '\\', '/' }) >= 0 || text.ToLower() == "root";
		}
	}

	public class ManagementScope
	{
		private ManagementPath path;
		private ConnectionOptions options;
		private WmiStore store;

		public ManagementScope(string path) : this(path, new ConnectionOptions())
		{
		}

		public ManagementScope(string path, ConnectionOptions options)
		{
			this.path = new ManagementPath(path);
			this.options = options == null ? new ConnectionOptions() : options;
		}

		public ConnectionOptions Options
		{
			get { return options; }
			set { options = value; }
		}

		public void Connect()
		{
			store = WmiStore.Connect(path.Server, Namespace, options);
		}

		internal string Namespace
		{
			get
			{
				string ns = path.NamespacePath.Replace('/', '\\').Trim('\\');
				return ns.Length == 0 ? "root\\cimv2" : ns;
			}
		}

		internal WmiStore Store
		{
			get
			{
				if (store == null)
					Connect();
				return store;
			}
		}
	}

	public class PropertyData
	{
		private ManagementBaseObject owner;
		private string name;

		internal PropertyData(ManagementBaseObject owner, string name)
		{
			this.owner = owner;
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}

		public object Value
		{
			get { return owner[name]; }
		}
	}

	public class PropertyDataCollection : IEnumerable
	{
		private ManagementBaseObject owner;

		internal PropertyDataCollection(ManagementBaseObject owner)
		{
			this.owner = owner;
		}

		public int Count
		{
			get { return owner.Values.Count; }
		}

		public PropertyData this[string propertyName]
		{
			get
			{
				owner.GetPropertyValue(propertyName);
				return new PropertyData(owner, propertyName);
			}
		}

		public IEnumerator GetEnumerator()
		{
			List<PropertyData> list = new List<PropertyData>();
			foreach (string name in owner.Values.Keys)
				list.Add(new PropertyData(owner, name));
			return list.GetEnumerator();
		}
	}

	public class ManagementBaseObject
	{
		internal string className;
		private Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		// Read from a server: a property its class does not have is not found, as in WMI.
		internal bool strict;

		internal ManagementBaseObject(string className)
		{
			this.className = className;
		}

		internal Dictionary<string, object> Values
		{
			get
			{
				Load();
				return values;
			}
		}

		internal virtual void Load()
		{
		}

		public object this[string propertyName]
		{
			get { return GetPropertyValue(propertyName); }
			set { SetPropertyValue(propertyName, value); }
		}

		internal object GetPropertyValue(string propertyName)
		{
			object value;
			if (!Values.TryGetValue(propertyName, out value) && strict)
				throw new ManagementException(ManagementStatus.NotFound, "GetPropertyValue");
			return value;
		}

		internal void SetPropertyValue(string propertyName, object value)
		{
			if (strict && !Values.ContainsKey(propertyName))
				throw new ManagementException(ManagementStatus.NotFound, "SetPropertyValue");
			Values[propertyName] = value;
		}

		public PropertyDataCollection Properties
		{
			get { return new PropertyDataCollection(this); }
		}

		public ManagementPath ClassPath
		{
			get
			{
				Load();
				return new ManagementPath(className);
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementScope scope;
		internal ManagementPath path;
		private bool bound = true;

		public ManagementObject() : base(null)
		{
			path = new ManagementPath("");
		}

		public ManagementObject(string path) : this(new ManagementScope(ScopeOf(path)), new ManagementPath(path), null)
		{
		}

		public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.ClassName)
		{
			this.scope = scope;
			this.path = path;
			bound = !path.IsInstance;
		}

		internal ManagementObject(ManagementScope scope, string className, string path, Dictionary<string, object> values) : base(className)
		{
			this.scope = scope;
			this.path = new ManagementPath(path);
			foreach (KeyValuePair<string, object> value in values)
				Values[value.Key] = value.Value;
			strict = true;
		}

		private static string ScopeOf(string path)
		{
			ManagementPath p = new ManagementPath(path);
			return (p.Server.Length > 0 ? "\\\\" + p.Server + "\\" : "") + p.NamespacePath;
		}

		public ManagementPath Path
		{
			get { return path; }
		}

		internal override void Load()
		{
			if (!bound)
			{
				bound = true;
				Get();
			}
		}

		/// <summary>Reads the object again from its server.</summary>
		public void Get()
		{
			ManagementObject current = scope.Store.GetObject(scope, path);
			className = current.className;
			Values.Clear();
			foreach (KeyValuePair<string, object> value in current.Values)
				Values[value.Key] = value.Value;
			strict = true;
		}

		public ManagementPath Put()
		{
			return Put(new PutOptions());
		}

		public ManagementPath Put(PutOptions options)
		{
			path = new ManagementPath(scope.Store.Put(scope.Namespace, className, Values, options.Type));
			return path;
		}

		public void Delete()
		{
			scope.Store.Delete(scope.Namespace, path);
		}

		public ManagementBaseObject GetMethodParameters(string methodName)
		{
			MethodDef method = scope.Store.FindMethod(scope.Namespace, className, methodName);
			ManagementBaseObject inParameters = new ManagementBaseObject("__PARAMETERS");
			foreach (string name in method.In)
				inParameters[name] = null;
			return inParameters;
		}

		/// <summary>Runs a method; the in-parameters come in order, the out-parameters are written back after them.</summary>
		public object InvokeMethod(string methodName, object[] args)
		{
			MethodDef method = scope.Store.FindMethod(scope.Namespace, className, methodName);
			Dictionary<string, object> inValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; args != null && i < args.Length && i < method.In.Length; i++)
				inValues[method.In[i]] = args[i];
			Dictionary<string, object> outValues = scope.Store.Invoke(scope.Namespace, className, path, methodName, inValues);
			for (int i = 0; args != null && i < method.Out.Length && method.In.Length + i < args.Length; i++)
				args[method.In.Length + i] = outValues.ContainsKey(method.Out[i]) ? outValues[method.Out[i]] : null;
			return outValues["ReturnValue"];
		}

		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			Dictionary<string, object> inValues = inParameters == null ? new Dictionary<string, object>() : inParameters.Values;
			ManagementBaseObject outParameters = new ManagementBaseObject("__PARAMETERS");
			foreach (KeyValuePair<string, object> value in scope.Store.Invoke(scope.Namespace, className, path, methodName, inValues))
				outParameters[value.Key] = value.Value;
			return outParameters;
		}

		public ManagementObjectCollection GetRelated()
		{
			return GetRelated(null);
		}

		public ManagementObjectCollection GetRelated(string relatedClass)
		{
			return GetRelated(relatedClass, null, null, null, null, null, false, null);
		}

		public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier,
			string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
		{
			return new ManagementObjectCollection(scope.Store.Related(scope, path, relatedClass, relationshipClass, relatedRole, thisRole, false));
		}

		public ManagementObjectCollection GetRelationships()
		{
			return GetRelationships(null);
		}

		public ManagementObjectCollection GetRelationships(string relationshipClass)
		{
			return new ManagementObjectCollection(scope.Store.Related(scope, path, null, relationshipClass, null, null, true));
		}
	}

	public class MethodData
	{
		private MethodDef method;

		internal MethodData(MethodDef method)
		{
			this.method = method;
		}

		public string Name
		{
			get { return method.Name; }
		}

		public ManagementBaseObject InParameters
		{
			get { return Parameters(method.In); }
		}

		private static ManagementBaseObject Parameters(string[] names)
		{
			ManagementBaseObject parameters = new ManagementBaseObject("__PARAMETERS");
			foreach (string name in names)
				parameters[name] = null;
			return parameters;
		}
	}

	public class MethodDataCollection : IEnumerable
	{
		private List<MethodDef> methods;

		internal MethodDataCollection(List<MethodDef> methods)
		{
			this.methods = methods;
		}

		public int Count
		{
			get { return methods.Count; }
		}

		public MethodData this[string methodName]
		{
			get
			{
				foreach (MethodDef method in methods)
					if (String.Compare(method.Name, methodName, true) == 0)
						return new MethodData(method);
				throw new ManagementException(ManagementStatus.NotFound, "GetMethod");
			}
		}

		public IEnumerator GetEnumerator()
		{
			List<MethodData> list = new List<MethodData>();
			foreach (MethodDef method in methods)
				list.Add(new MethodData(method));
			return list.GetEnumerator();
		}
	}

	public class ManagementClass : ManagementObject
	{
		public ManagementClass(string path) : base(path)
		{
		}

		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options)
		{
		}

		public MethodDataCollection Methods
		{
			get { return new MethodDataCollection(scope.Store.Methods(scope.Namespace, className)); }
		}

		public ManagementObject CreateInstance()
		{
			ManagementObject instance = new ManagementObject();
			instance.scope = scope;
			instance.className = className;
			return instance;
		}
	}

	public class ManagementObjectSearcher
	{
		private ManagementScope scope;
		private ObjectQuery query;
		private EnumerationOptions options = new EnumerationOptions();

		public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope("root\\cimv2"), query)
		{
		}

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.scope = scope;
			this.query = query;
		}

		public EnumerationOptions Options
		{
			get { return options; }
			set { options = value; }
		}

		public ManagementObjectCollection Get()
		{
			return new ManagementObjectCollection(Wql.Run(scope, query.QueryString));
		}
	}

	public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
	{
		private List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		public int Count
		{
			get { return objects.Count; }
		}

		public bool IsSynchronized
		{
			get { return false; }
		}

		public object SyncRoot
		{
			get { return this; }
		}

		public void CopyTo(Array array, int index)
		{
			((ICollection)objects).CopyTo(array, index);
		}

		public void Dispose()
		{
		}

		public ManagementObjectEnumerator GetEnumerator()
		{
			return new ManagementObjectEnumerator(objects);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public class ManagementObjectEnumerator : IEnumerator, IDisposable
		{
			private List<ManagementObject> objects;
			private int index = -1;

			internal ManagementObjectEnumerator(List<ManagementObject> objects)
			{
				this.objects = objects;
			}

			public ManagementBaseObject Current
			{
				get { return objects[index]; }
			}

			object IEnumerator.Current
			{
				get { return Current; }
			}

			public bool MoveNext()
			{
				return ++index < objects.Count;
			}

			public void Reset()
			{
				index = -1;
			}

			public void Dispose()
			{
			}
		}
	}
}
