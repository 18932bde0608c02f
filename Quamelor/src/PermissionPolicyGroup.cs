using System.Collections;
using System.Collections.Specialized;
using System.Xml;

namespace Quamelor
{
	/// <summary>
	/// A named server policy: the permission sets of the users and user groups it names. It is
	/// stored as a "policy" element beside the "server" elements of the servers document.
	/// </summary>
	public class PermissionPolicyGroup
	{
		string _name;
		IDictionary _userPermissions = new ListDictionary(CaseInsensitiveComparer.DefaultInvariant);
		IDictionary _groupPermissions = new ListDictionary(CaseInsensitiveComparer.DefaultInvariant);

		public PermissionPolicyGroup(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// User name to PermissionSet.
		/// </summary>
		public IDictionary UserPermissions
		{
			get { return _userPermissions; }
		}

		/// <summary>
		/// User group name to PermissionSet.
		/// </summary>
		public IDictionary GroupPermissions
		{
			get { return _groupPermissions; }
		}

		public void AddUser(string name)
		{
			if (!_userPermissions.Contains(name))
				_userPermissions.Add(name, new PermissionSet());
		}

		public void RemoveUser(string name)
		{
			_userPermissions.Remove(name);
		}

		public void AddGroup(string name)
		{
			if (!_groupPermissions.Contains(name))
				_groupPermissions.Add(name, new PermissionSet());
		}

		public void RemoveGroup(string name)
		{
			_groupPermissions.Remove(name);
		}

		/// <summary>
		/// The parts form one path, e.g. ("Server", "Windows") is "Server:Windows". A state set for
		/// the user decides, else a group of the user that denies the path; only a path set ALLOW is
		/// allowed, as the permission tree shows it (a checked box is ALLOW, an unchecked one unset).
		/// </summary>
		public bool HasPermission(ManagedUserInfo user, params string[] parts)
		{
			string path = string.Join(":", parts);
			PermissionSet userSet = (PermissionSet)_userPermissions[user.Username];
			PermissionSet.PermissionState state = (userSet == null) ? PermissionSet.PermissionState.UNDEFINED : userSet[path];

			if (state == PermissionSet.PermissionState.UNDEFINED)
			{
				foreach (string group in user.UserGroups)
				{
					PermissionSet groupSet = (PermissionSet)_groupPermissions[group];
					PermissionSet.PermissionState groupState = (groupSet == null) ? PermissionSet.PermissionState.UNDEFINED : groupSet[path];
					if (groupState != PermissionSet.PermissionState.UNDEFINED && state != PermissionSet.PermissionState.DENY)
						state = groupState;
				}
			}
			return state == PermissionSet.PermissionState.ALLOW;
		}

		public static PermissionPolicyGroup Load(XmlDocument doc, string name)
		{
			XmlNode node = FindPolicyNode(doc, name);
			if (node == null)
				return null;

			PermissionPolicyGroup policy = new PermissionPolicyGroup(name);
			ReadSets(node.SelectNodes("user"), policy._userPermissions);
			ReadSets(node.SelectNodes("group"), policy._groupPermissions);
			return policy;
		}

		static void ReadSets(XmlNodeList nodes, IDictionary sets)
		{
			foreach (XmlNode node in nodes)
			{
				PermissionSet set = new PermissionSet();
				set.ReadXml(node);
				sets[node.Attributes["name"].Value] = set;
			}
		}

		/// <summary>
		/// Replaces the policy element of the same name, or appends one.
		/// </summary>
		public void Save(XmlDocument doc)
		{
			XmlElement element = doc.CreateElement("policy");
			element.SetAttribute("name", _name);
			foreach (DictionaryEntry entry in _userPermissions)
				element.AppendChild(((PermissionSet)entry.Value).WriteXml(doc, "user", (string)entry.Key));
			foreach (DictionaryEntry entry in _groupPermissions)
				element.AppendChild(((PermissionSet)entry.Value).WriteXml(doc, "group", (string)entry.Key));

			XmlNode existing = FindPolicyNode(doc, _name);
			if (existing == null)
				doc.DocumentElement.AppendChild(element);
			else
				doc.DocumentElement.ReplaceChild(element, existing);
		}

		internal static XmlNode FindPolicyNode(XmlDocument doc, string name)
		{
			foreach (XmlNode node in doc.DocumentElement.SelectNodes("policy"))
			{
				if (node.Attributes["name"].Value == name)
					return node;
			}
			return null;
		}
	}
}
