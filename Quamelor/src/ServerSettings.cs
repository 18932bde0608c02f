using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace Quamelor
{
	/// <summary>
	/// The store of managed servers, administrators, user groups and server policies.
	/// </summary>
	public interface ServerSettingsInterface
	{
		/// <summary>
		/// Adds or replaces the servers; refuses them all, returning false, when the new ones
		/// would pass the licensed server count.
		/// </summary>
		bool SetServerInfo(params ManagedServerInfo[] servers);
		/// <summary>
		/// Null when the host is unknown.
		/// </summary>
		ManagedServerInfo GetServerInfo(string hostname);
		ArrayList GetServerList();
		/// <summary>
		/// Every server, Managed telling whether the user's server tree holds it.
		/// </summary>
		IList GetAllServers(string user);
		IList GetManagedServerNames(string user);
		IList GetServerUsers(string hostname);
		void AddServerUser(string user, string hostname);
		void RemoveServerUser(string user, string hostname);
		void AddUsers(params string[] users);
		void SetServersList(IList servers, string user);
		/// <summary>
		/// Creates and stores a user not yet known.
		/// </summary>
		ManagedUserInfo GetUserInfo(string user);
		/// <summary>
		/// Null for a user not yet known unless create is set.
		/// </summary>
		ManagedUserInfo GetUserInfo(string user, bool create);
		void SetUserInfo(params ManagedUserInfo[] users);
		IList GetUsers();
		IList GetUserGroups();
		ManagedUserGroup GetUserGroup(string name);
		void SetUserGroup(ManagedUserGroup group);
		void RemoveUserGroup(string name);
		/// <summary>
		/// Right name to description.
		/// </summary>
		NameValueCollection GetUserRights();
		ArrayList GetPolicyGroups();
		PermissionPolicyGroup GetPolicyGroup(string name);
		void SetPolicyGroup(PermissionPolicyGroup policy);
		void RemovePolicyGroup(string name);
		/// <summary>
		/// The permissions right below a permission path, name to description.
		/// </summary>
		NameValueCollection GetPermissionList(string parentPath);
		string GetPermissionDescription(string path);
	}

	public class ServerSettings
	{
		static ServerSettingsInterface instance = new ServerSettingsImpl();

		public static ServerSettingsInterface Instance
		{
			get { return instance; }
		}
	}

	/// <summary>
	/// Keeps the servers and policies in Servers.config and the users and user groups in
	/// Users.config, both in the install folder (MobileAdminSettings.Path).
	/// </summary>
	public class ServerSettingsImpl : ServerSettingsInterface
	{
		static readonly string[] Permissions = {
			"Server", "Server management",
			"Server:BES", "BlackBerry Enterprise Server", "Server:BackupExec", "Backup Exec", "Server:Citrix", "Citrix",
			"Server:Domino", "Lotus Domino", "Server:Novell", "Novell directory", "Server:VMware", "VMware", "Server:iLO", "Integrated Lights-Out",
			"Server:Windows", "Windows server",
			"Server:Windows:ActiveDirectory", "Active Directory", "Server:Windows:Cluster", "Cluster", "Server:Windows:CommandPrompt", "Command prompt",
			"Server:Windows:DHCP", "DHCP", "Server:Windows:DNS", "DNS", "Server:Windows:DialUpConnections", "Dial-up connections",
			"Server:Windows:EventLogViewer", "Event logs", "Server:Windows:Exchange", "Exchange", "Server:Windows:FileExplorer", "Files",
			"Server:Windows:IIS", "IIS", "Server:Windows:LocalUsersGroups", "Local users and groups", "Server:Windows:MSSQL", "SQL Server",
			"Server:Windows:NSLookup", "NSLookup", "Server:Windows:NetSend", "Net send", "Server:Windows:Ping", "Ping",
			"Server:Windows:Printers", "Printers", "Server:Windows:RSA", "RSA SecurID", "Server:Windows:Restart", "Restart",
			"Server:Windows:RunProgram", "Run program", "Server:Windows:ScheduledTasks", "Scheduled tasks", "Server:Windows:Services", "Services",
			"Server:Windows:Shares", "Shares", "Server:Windows:SystemInformation", "System information", "Server:Windows:TaskManager", "Task manager",
			"Server:Windows:TerminalServices", "Terminal services", "Server:Windows:Traceroute", "Traceroute" };

		public static string Encode(string value)
		{
			return OldMobileAdminSettings.Encode(value, PaddingMode.PKCS7);
		}

		public static string Decode(string value, PaddingMode paddingMode)
		{
			return (value == null) ? null : OldMobileAdminSettings.Decode(value, paddingMode);
		}

		static string FilePath(string name)
		{
			return System.IO.Path.Combine(MobileAdminSettings.Instance.Path, name);
		}

		XmlDocument LoadServers()
		{
			return Load("Servers.config", "<servers/>");
		}

		XmlDocument LoadUsers()
		{
			return Load("Users.config", "<users/>");
		}

		static XmlDocument Load(string name, string empty)
		{
			XmlDocument doc = new XmlDocument();
			if (File.Exists(FilePath(name)))
				doc.Load(FilePath(name));
			else
				doc.LoadXml(empty);
			return doc;
		}

		static void Save(XmlDocument doc, string name)
		{
			doc.Save(FilePath(name));
		}

		public bool SetServerInfo(params ManagedServerInfo[] servers)
		{
			lock (this)
			{
				XmlDocument doc = LoadServers();
				foreach (ManagedServerInfo server in servers)
				{
					if (ManagedServerInfo.GetServerNode(doc, server.Hostname) == null
						&& doc.DocumentElement.SelectNodes("server").Count >= MobileAdminSettings.Instance.LicensedServers)
						return false;
					server.SaveToXmlDocument(doc);
				}
				Save(doc, "Servers.config");
				return true;
			}
		}

		public ManagedServerInfo GetServerInfo(string hostname)
		{
			return ManagedServerInfo.Load(LoadServers(), hostname);
		}

		public ArrayList GetServerList()
		{
			XmlDocument doc = LoadServers();
			ArrayList list = new ManagedServerInfoList();
			foreach (XmlNode node in doc.DocumentElement.SelectNodes("server"))
				list.Add(ManagedServerInfo.Load(doc, node.Attributes["hostname"].Value));
			return list;
		}

		public IList GetAllServers(string user)
		{
			ManagedServerGroup userServers = GetUserInfo(user).Servers;
			ArrayList list = GetServerList();
			foreach (ManagedServerInfo server in list)
				server.Managed = userServers.ContainsServer(server.Hostname);
			return list;
		}

		public IList GetManagedServerNames(string user)
		{
			IList names = new MobileAdminSettingsList();
			foreach (ManagedServerInfo server in GetAllServers(user))
			{
				if (server.Managed)
					names.Add(server.Hostname);
			}
			return names;
		}

		public IList GetServerUsers(string hostname)
		{
			IList users = new MobileAdminSettingsList();
			foreach (string user in GetUsers())
			{
				if (GetUserInfo(user).Servers.ContainsServer(hostname))
					users.Add(user);
			}
			return users;
		}

		public void AddServerUser(string user, string hostname)
		{
			ManagedUserInfo userInfo = GetUserInfo(user);
			userInfo.Servers.AddServer(hostname);
			SetUserInfo(userInfo);
		}

		public void RemoveServerUser(string user, string hostname)
		{
			ManagedUserInfo userInfo = GetUserInfo(user);
			userInfo.Servers.RemoveServer(hostname, true);
			SetUserInfo(userInfo);
		}

		public void AddUsers(params string[] users)
		{
			foreach (string user in users)
				GetUserInfo(user);
		}

		/// <summary>
		/// The servers become those right under the user's root server group.
		/// </summary>
		public void SetServersList(IList servers, string user)
		{
			ManagedUserInfo userInfo = GetUserInfo(user);
			userInfo.Servers.Servers.Clear();
			foreach (string server in servers)
				userInfo.Servers.AddServer(server);
			SetUserInfo(userInfo);
		}

		public ManagedUserInfo GetUserInfo(string user)
		{
			return GetUserInfo(user, true);
		}

		/// <summary>
		/// A new user starts with the default servers and the default user groups.
		/// </summary>
		public ManagedUserInfo GetUserInfo(string user, bool create)
		{
			lock (this)
			{
				ManagedUserInfo userInfo = ManagedUserInfo.Load(LoadUsers(), user);
				if (userInfo == null && create)
				{
					userInfo = new ManagedUserInfo(user);
					foreach (ManagedServerInfo server in GetServerList())
					{
						if (server.Default)
							userInfo.Servers.AddServer(server.Hostname);
					}
					foreach (ManagedUserGroup group in GetUserGroups())
					{
						if (group.Default)
							userInfo.AddUserGroup(group.Name);
					}
					SetUserInfo(userInfo);
				}
				return userInfo;
			}
		}

		public void SetUserInfo(params ManagedUserInfo[] users)
		{
			lock (this)
			{
				XmlDocument doc = LoadUsers();
				foreach (ManagedUserInfo user in users)
					user.SaveToXmlDocument(doc);
				Save(doc, "Users.config");
			}
		}

		public IList GetUsers()
		{
			IList users = new ManagedUserInfoList();
			foreach (XmlNode node in LoadUsers().DocumentElement.SelectNodes("user"))
				users.Add(node.Attributes["name"].Value);
			return users;
		}

		public IList GetUserGroups()
		{
			IList groups = new ManagedUserGroupList();
			foreach (XmlNode node in LoadUsers().DocumentElement.SelectNodes("usergroup"))
				groups.Add(new ManagedUserGroup(node));
			return groups;
		}

		public ManagedUserGroup GetUserGroup(string name)
		{
			return ManagedUserGroup.Load(LoadUsers(), name);
		}

		public void SetUserGroup(ManagedUserGroup group)
		{
			lock (this)
			{
				XmlDocument doc = LoadUsers();
				group.Save(doc);
				Save(doc, "Users.config");
			}
		}

		public void RemoveUserGroup(string name)
		{
			lock (this)
			{
				XmlDocument doc = LoadUsers();
				foreach (XmlNode node in doc.DocumentElement.SelectNodes("usergroup"))
				{
					if (node.Attributes["name"].Value == name)
						doc.DocumentElement.RemoveChild(node);
				}
				Save(doc, "Users.config");
			}
		}

		public NameValueCollection GetUserRights()
		{
			NameValueCollection rights = new NameValueCollection();
			rights.Add("AddRemoveServers", "Add and remove servers");
			return rights;
		}

		public ArrayList GetPolicyGroups()
		{
			XmlDocument doc = LoadServers();
			ArrayList policies = new ArrayList();
			foreach (XmlNode node in doc.DocumentElement.SelectNodes("policy"))
				policies.Add(PermissionPolicyGroup.Load(doc, node.Attributes["name"].Value));
			return policies;
		}

		public PermissionPolicyGroup GetPolicyGroup(string name)
		{
			return PermissionPolicyGroup.Load(LoadServers(), name);
		}

		public void SetPolicyGroup(PermissionPolicyGroup policy)
		{
			lock (this)
			{
				XmlDocument doc = LoadServers();
				policy.Save(doc);
				Save(doc, "Servers.config");
			}
		}

		public void RemovePolicyGroup(string name)
		{
			lock (this)
			{
				XmlDocument doc = LoadServers();
				XmlNode node = PermissionPolicyGroup.FindPolicyNode(doc, name);
				if (node != null)
					doc.DocumentElement.RemoveChild(node);
				Save(doc, "Servers.config");
			}
		}

		public NameValueCollection GetPermissionList(string parentPath)
		{
			NameValueCollection list = new NameValueCollection();
			for (int i = 0; i < Permissions.Length; i += 2)
			{
				string path = Permissions[i];
				if (path.ToLower().StartsWith(parentPath.ToLower() + ":") && path.IndexOf(':', parentPath.Length + 1) < 0)
					list.Add(path.Substring(parentPath.Length + 1), Permissions[i + 1]);
			}
			return list;
		}

		public string GetPermissionDescription(string path)
		{
			int i = System.Array.FindIndex(Permissions, p => string.Compare(p, path, true) == 0);
			return (i < 0 || i % 2 == 1) ? null : Permissions[i + 1];
		}
	}
}
