/*
 * Models a named server group as a tree. Each group holds server host names and child groups keyed
 * by a UID of "creator:name", or ":name" when there is no creator. Groups are read from and
 * written to nested servergroup and server XML elements recursively. Server lookups and removals
 * can walk the whole subtree, and AddServerGroup refuses links that would make the tree cyclic.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;

namespace Quamelor
{
	public class ManagedServerGroup
	{
		string _name;
		string _creator = null;
		bool _default = false;
		IList _servers = new CaseInsensitiveStringCollection();
		/// <summary>
		/// Keys compare case-insensitively, so "Ann:Web" and "ann:web" are the same child.
		/// ListDictionary.Add throws on a duplicate key, both when reading XML and in
		/// AddServerGroup.
		/// </summary>
		IDictionary _serverGroups = new ListDictionary(CaseInsensitiveComparer.DefaultInvariant);
		
		public ManagedServerGroup(XmlNode node)
		{
			ReadXml(node);
		}

		public ManagedServerGroup(string name, string creator)
		{
			_name = name;
			_creator = creator;
		}

		private void ReadXml(XmlNode node)
		{
			_name = node.Attributes["name"].Value;
			if (node.Attributes["creator"] != null)
			{
				_creator = node.Attributes["creator"].Value;
			}
			if (node.Attributes["default"] != null)
			{
				// Any casing of "true" sets the flag; WriteXml writes "True" or "False".
				_default = node.Attributes["default"].Value.ToLower() == "true";
			}
			foreach (XmlNode node2 in node.SelectNodes("server"))
			{
				string serverName;
				
				serverName = node2.Attributes["name"].Value;
				_servers.Add(serverName);
			}
			foreach (XmlNode node3 in node.SelectNodes("servergroup"))
			{
				ManagedServerGroup group;

				group = new ManagedServerGroup(node3);
				_serverGroups.Add(group.UID, group);
			}
		}

		public XmlElement WriteXml(XmlDocument doc)
		{
			XmlElement tempServerGroup;
	
			tempServerGroup = doc.CreateElement("servergroup");
			XmlAttribute tempServerGroupName = doc.CreateAttribute("name");
			tempServerGroupName.Value = _name;
			tempServerGroup.Attributes.Append(tempServerGroupName);

			if (_creator != null)
			{
				XmlAttribute tempServerGroupCreator = doc.CreateAttribute("creator");
				tempServerGroupCreator.Value = _creator;
				tempServerGroup.Attributes.Append(tempServerGroupCreator);
			}

			XmlAttribute tempServerGroupDefault = doc.CreateAttribute("default");
			tempServerGroupDefault.Value = _default?"True":"False";
			tempServerGroup.Attributes.Append(tempServerGroupDefault);

			foreach (string server in _servers)
			{
				XmlElement tempServer;
				XmlAttribute tempServerName;
	
				tempServer = doc.CreateElement("server");

				tempServerName = doc.CreateAttribute("name");
				// Names are lowercased on write, so mixed-case names read from XML come back
				// lowercase after a save.
				tempServerName.Value = server.ToLower();
				tempServer.Attributes.Append(tempServerName);
				tempServerGroup.AppendChild(tempServer);
			}

			foreach (ManagedServerGroup serverGroup in _serverGroups.Values)
			{
				XmlElement tempServerGroupGroup;

				tempServerGroupGroup = serverGroup.WriteXml(doc);
				tempServerGroup.AppendChild(tempServerGroupGroup);
			}

			return tempServerGroup;
		}

		public string Name { get { return _name; } }
		public IList Servers { get { return _servers; } }
		public ICollection ServerGroups { get { return _serverGroups.Values; } }

		public ManagedServerGroup this[string groupName, string creator]
		{
			get
			{
				// Returns null when no child has that key. Only direct children are searched.
				return (ManagedServerGroup)_serverGroups[CreateKey(groupName, creator)];
			}
		}

		public ManagedServerGroup this[string groupUID]
		{
			get
			{
				return (ManagedServerGroup)_serverGroups[groupUID];
			}
		}

		public ManagedServerGroup GetServerGroup(string name, string creator)
		{
			return (ManagedServerGroup)_serverGroups[CreateKey(name, creator)];
		}
		
		public string Creator
		{
			get { return _creator; }
		}
	
		private string CreateKey(string name, string creator)
		{
			if (creator == null)
			{
				// For example, name "Web" with creator "ann" gives "ann:Web", and with no creator
				// gives ":Web".
				return ":" + name;
			}
			else
			{
				return creator + ":" + name;
			}
		}

		public string UID
		{
			get { return CreateKey(_name, _creator); }
		}

		public bool ContainsServer(string hostname)
		{
			foreach (string server in _servers)
			{
				// Matches this group's own servers case-insensitively first, then searches every
				// child group depth-first.
				if (server.ToLower() == hostname.ToLower())
				{
					return true;
				}
			}
			foreach (ManagedServerGroup serverGroup in _serverGroups.Values)
			{
				if (serverGroup.ContainsServer(hostname))
				{
					return true;
				}
			}
			return false;
		}

		public bool ContainsGroup(ManagedServerGroup group)
		{
			if (_serverGroups[group.UID] != null)
			{
				return true;
			}
			foreach (ManagedServerGroup group1 in _serverGroups.Values)
			{
				if (group1.ContainsGroup(group))
				{
					return true;
				}
			}
			return false;
		}

		public bool AddServerGroup(ManagedServerGroup group)
		{
			// Blocks cycles: if A already contains B, then B.AddServerGroup(A) finds B inside A
			// and returns false. A group whose UID is already present still reaches Add and
			// throws.
			if (group == this || group.ContainsGroup(this))
			{
				return false;
			}
			_serverGroups.Add(group.UID, group);
			return true;
		}

		public void RemoveServerGroup(ManagedServerGroup group)
		{
			_serverGroups.Remove(group.UID);
		}

		public void RemoveServerGroup(string uid)
		{
			_serverGroups.Remove(uid);
		}

		public void AddServer(string hostname)
		{
			// Lowercasing before Contains keeps stored names in the same form that WriteXml emits.
			hostname = hostname.ToLower();
			if (!_servers.Contains(hostname))
			{
				_servers.Add(hostname);
			}
		}

		private static void RemoveServerFromGroup(ManagedServerGroup serverGroup, string hostname)
		{
			hostname = hostname.ToLower();
			serverGroup._servers.Remove(hostname);
			foreach (ManagedServerGroup serverGroup2 in serverGroup._serverGroups.Values)
			{
				RemoveServerFromGroup(serverGroup2, hostname);
			}
		}

		public void RemoveServer(string hostname, bool removeAll)
		{
			if (removeAll)
			{
				// removeAll strips the host from this group and every nested group; otherwise only
				// this group's own list changes.
				RemoveServerFromGroup(this, hostname);
			}
			else
			{
				RemoveServer(hostname);
			}
		}

		public void RemoveServer(string hostname)
		{
			hostname = hostname.ToLower();
			_servers.Remove(hostname);
		}
	}
}
