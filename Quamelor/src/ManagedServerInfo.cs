/*
 * Holds one managed server's record: host name, optional friendly name, bit-flag type, default
 * flag, string properties, alternate addresses and a permission policy. It maps this record to a
 * server element under an XML document's root. Load finds that element by host name or any
 * alternate address, builds the object and attaches its policy. SaveToXmlDocument finds the
 * element the same way and replaces it, or appends a new one.
 */
using System;
using System.Xml;
using System.Collections;
using System.DirectoryServices;
using System.Collections.Specialized;

namespace Quamelor
{
	public class ManagedServerInfo
	{
		public const int TYPE_AUTODETECT					= 1;

		/// <summary>
		/// Type values are distinct powers of two, so several can be combined in ServerType and
		/// tested with IsType.
		/// </summary>
		public const int TYPE_WMI							= 2;
		public const int TYPE_BES							= 4;
		public const int TYPE_WINNT							= 8;
		public const int TYPE_SQL_SERVER					= 16;
		public const int TYPE_DOMINO						= 32;
		public const int TYPE_DOMINO_BES					= 64;
		public const int TYPE_NOVELL						= 128;
		public const int TYPE_ACTIVE_DIRECTORY				= 256;
		public const int TYPE_TERMINAL_SERVER				= 512;
		public const int TYPE_ACE_SERVER					= 1024;
		public const int TYPE_IIS							= 2048;
		public const int TYPE_CLUSTER_SERVER				= 4096;
		public const int TYPE_EXCHANGE						= 8192;
		public const int TYPE_DNS							= 16384;
		public const int TYPE_DHCP							= 32768;
		public const int TYPE_DIALUP						= 65536;
		public const int TYPE_ORACLE						= 131072;
		public const int TYPE_CITRIX						= 262144;
		public const int TYPE_BACKUPEXEC					= 524288;
		public const int TYPE_ILO							= 1048576;
		public const int TYPE_VMWARE						= 2097152;

		PermissionPolicyGroup _permissions;
		string strHostname;
		CaseInsensitiveStringCollection addresses = new CaseInsensitiveStringCollection();
		string _policyGroupName = null;

		string strName = null;	// friendly name
		int serverType = -1;
		bool isDefault = false;
		
		static public bool IsValidHostOrIP(string s)
		{
			foreach (char c in s.ToCharArray())
			{
				if (!char.IsLetterOrDigit(c))
				{
					if (c != '.' && c != '-')
					{
						return false;
					}
				}
			}

			return true;
		}
				
		public string DisplayName
		{
			// For example, name "Mail" on host "mx1" shows "Mail [mx1]"; with no name, only the
			// host is shown.
			get { if (strName == null) { return strHostname; } else { return strName + " [" + strHostname + "]"; } } 
		}

		public string Name
		{
			get { return strName; }
			set { strName = value; }
		}

		public string Hostname
		{
			get { return strHostname; }
			set { strHostname = value; }
		}

		public int ServerType
		{
			get { return serverType; }
			set { serverType = value; }
		}
		public bool Default
		{
			get { return isDefault; }
			set { isDefault = value; }
		}

		bool isManaged = false;
		public bool Managed
		{
			get { return isManaged; }
			set { isManaged = value; }
		}

		/// <summary>
		/// Keys are lowercased on every access as well as compared case-insensitively, and a
		/// missing key reads as null.
		/// </summary>
		ListDictionary properties = new ListDictionary(CaseInsensitiveComparer.DefaultInvariant);

		public string this[string index]
		{
			get { return (string)properties[index.ToLower()]; }
			set { properties[index.ToLower()] = value; }
		}

		public bool IsType(int type)
		{
			// True when any bit overlaps. With ServerType = TYPE_WMI | TYPE_IIS = 2050,
			// IsType(TYPE_IIS) is true and IsType(TYPE_SQL_SERVER) is false.
			return ((serverType & type) != 0);
		}

		public ManagedServerInfo(string hostname)
		{
			strHostname = hostname;
			ServerType = TYPE_AUTODETECT;
		}

		public ManagedServerInfo(string hostname, string friendlyName)
		{
			strName = friendlyName;
			strHostname = hostname;
			ServerType = TYPE_AUTODETECT;
		}

		public ManagedServerInfo(XmlNode node)
		{
			// The hostname, type and default attributes are required. A missing attribute, or a
			// value that int.Parse or bool.Parse rejects, throws.
			strHostname = node.Attributes["hostname"].Value;
			serverType = int.Parse(node.Attributes["type"].Value);			
			isDefault = bool.Parse(node.Attributes["default"].Value);
				
			foreach (XmlNode node2 in node.SelectNodes("property"))
			{
				properties[node2.Attributes["name"].Value.ToLower()] = node2.Attributes["value"].Value;
			}

			if (node.Attributes["name"] != null)
			{
				strName = node.Attributes["name"].Value;
			}
			if (node.Attributes["policy"] != null)
			{
				_policyGroupName = node.Attributes["policy"].Value;
			}
			else
			{
				MobileAdminSettings mas;
				mas = new MobileAdminSettings();
			}

			foreach (XmlNode node3 in node.SelectNodes("address"))
			{
				addresses.Add(node3.InnerText);
			}
		}

		public IList AlternateAddresses
		{
			get
			{
				return addresses;
			}
		}

		public PermissionPolicyGroup Policy
		{
			get
			{
				// Only Load fills this from the document; constructing from XML alone leaves it
				// null even when PolicyName is set.
				return _permissions;
			}
			set 
			{ 
				// Keeps PolicyName in step with the group, and WriteXml saves that name as the
				// policy attribute.
				if (value == null)
				{
					_policyGroupName = null;
				}
				else
				{
					_policyGroupName = value.Name;
				}
				_permissions = value; 
			}
		}

		public string PolicyName
		{
			get { return _policyGroupName; }
			set { _policyGroupName = value; }
		}

		public static ManagedServerInfo Load(XmlDocument doc, string hostname)
		{
			XmlNode node;
			
			node = GetServerNode(doc, hostname);
			if (node != null)
			{
				ManagedServerInfo serverInfo;
				
				serverInfo = new ManagedServerInfo(node);
				if (serverInfo._policyGroupName != null)
				{
					serverInfo._permissions = PermissionPolicyGroup.Load(doc, serverInfo._policyGroupName);
					// An unknown policy name still yields a new group of that name, so a loaded
					// server with a policy name gets a non-null Policy.
					if (serverInfo._permissions == null)
					{
						serverInfo._permissions = new PermissionPolicyGroup(serverInfo._policyGroupName);
					}
				}
				return serverInfo;
			}
			return null;
		}

		public static XmlNode GetServerNode(XmlDocument doc, string hostname)
		{
			foreach (XmlNode node2 in doc.DocumentElement.SelectNodes("server"))
			{
				// The first match in document order wins. Each element is compared
				// case-insensitively against its hostname attribute and then against each address
				// child.
				if (node2.Attributes["hostname"].Value.ToLower() == hostname.ToLower())
				{
					return node2;
				}
				foreach (XmlNode addNode in node2.SelectNodes("address"))
				{
					if (addNode.InnerText.ToLower() == hostname.ToLower())
					{
						return node2;
					}
				}
			}

			return null;
		}

		public void Save()
		{
			ServerSettingsInterface si;
			ManagedServerInfo[] list = new ManagedServerInfo[1];

			list[0] = this;
			si = ServerSettings.Instance;
			si.SetServerInfo(list);
		}

		public void SaveToXmlDocument(XmlDocument doc)
		{
			XmlElement root;
			XmlNode node;
			
			root = doc.DocumentElement;
			node = GetServerNode(doc, strHostname);
			if (node == null)
			{
				// If no element has this host name, each alternate address is tried. An element
				// stored under another host name but sharing an address is then replaced rather
				// than duplicated.
				foreach (string lookFor in addresses)
				{
					node = GetServerNode(doc, lookFor);
					if (node != null)
						break;
				}
			}

			if (node == null)
			{
				root.AppendChild(WriteXml(doc));
			}
			else
			{
				// ReplaceChild needs node to be a child of root. That holds because GetServerNode
				// searches only root's direct server children.
				root.ReplaceChild(WriteXml(doc), node);
			}
		}

		public XmlElement WriteXml(XmlDocument doc)
		{
			XmlElement tempServer;
			XmlAttribute tempServerHostname;
			XmlAttribute tempServerType;
			XmlAttribute tempServerDefault;
			
			tempServer = doc.CreateElement("server");
			
			tempServerHostname = doc.CreateAttribute("hostname");
			tempServerHostname.Value = strHostname;

			tempServerType = doc.CreateAttribute("type");
			tempServerType.Value = serverType.ToString();

			tempServerDefault = doc.CreateAttribute("default");
			// bool.ToString writes "True" or "False", which bool.Parse in the XML constructor
			// reads back.
			tempServerDefault.Value = isDefault.ToString();

			if (strName != null)
			{
				XmlAttribute tempServerName;

				tempServerName = doc.CreateAttribute("name");
				tempServerName.Value = (strName != null) ? strName : strHostname;
				tempServer.Attributes.Append(tempServerName);
			}

			tempServer.Attributes.Append(tempServerHostname);
			tempServer.Attributes.Append(tempServerType);
			tempServer.Attributes.Append(tempServerDefault);

			foreach (string key in properties.Keys)
			{
				XmlElement tempProperty;
				XmlAttribute tempPropertyName;
				XmlAttribute tempPropertyValue;

				tempProperty = doc.CreateElement("property");
						
				tempPropertyName = doc.CreateAttribute("name");
				tempPropertyName.Value = key.ToLower();

				tempPropertyValue = doc.CreateAttribute("value");
				tempPropertyValue.Value = (string)properties[key];

				tempProperty.Attributes.Append(tempPropertyName);
				tempProperty.Attributes.Append(tempPropertyValue);

				tempServer.AppendChild(tempProperty);
			}
		
			foreach (string address in addresses)
			{		
				XmlElement tempAddress;
				
				tempAddress = doc.CreateElement("address");
				tempAddress.InnerText = address;
				tempServer.AppendChild(tempAddress);
			}

			if (_policyGroupName != null)
			{
				XmlAttribute tempPolicy;
				
				tempPolicy = doc.CreateAttribute("policy");
				tempPolicy.Value = _policyGroupName;
				tempServer.Attributes.Append(tempPolicy);
			}

			return tempServer;
		}
	}
}
