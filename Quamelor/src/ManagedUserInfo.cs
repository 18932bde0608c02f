/*
 * Holds one user's settings: global properties, per-server property dictionaries keyed by
 * lowercased host name, directly held rights, group memberships, rights drawn from those groups,
 * and a tree of server groups. Load scans <user> elements under the document root and builds the
 * object through ReadXml. It then loads each listed group with ManagedUserGroup.Load and merges
 * that group's rights into a separate list, which HasRight checks but WriteXml never writes.
 * SaveToXmlDocument and WriteXml map the object back to XML and replace the user's existing
 * element. Properties flagged as encrypted go through ServerSettingsImpl.Encode on write and
 * Decode on read.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;

using Quamelor;

namespace Quamelor {
    public class ManagedUserInfo {

        public string Username {
            get { return _username; }
        }

        //
        // private variables 
        //
        IDictionary         _servers       = new HybridDictionary();
        /// <summary>
        /// Root of the user's server-group tree. WriteXml only writes servers for which this
        /// group's ContainsServer is true.
        /// </summary>
        ManagedServerGroup _rootServerGroup = null;

        string _username         = null;
        /// <summary>
        /// The true argument makes key lookups case-insensitive, so "Auth:Windows" and
        /// "auth:windows" reach the same entry. That is why GetProperty can lowercase keys while
        /// SetProperty stores them as given.
        /// </summary>
        IDictionary _properties  = new HybridDictionary(true);

        IList       _userGroups  = new CaseInsensitiveStringCollection();

		IList		_userRights  = new CaseInsensitiveStringCollection();
        /// <summary>
        /// Filled only by Load from the user's groups, with duplicates skipped. It is rebuilt on
        /// each load and never saved.
        /// </summary>
        IList       _groupRights = new CaseInsensitiveStringCollection();
        
        private string DefaultGroupName {
            // For user "admin" this gives "[admin]", the name of the root server group.
            get { return "[" + _username + "]"; }
        }

        public ManagedUserInfo( string username ) {
            _username = username;
            _rootServerGroup = new ManagedServerGroup(DefaultGroupName, username);

			// A new user starts with the current default rights. A user read from XML gets its
			// rights from the <rights> element instead.
			foreach( string right in MobileAdminSettings.Instance.DefaultUserRights ) {
				_userRights.Add( right );
			}
        }

        /// <summary>
        /// Searches the specified XmlDocument's root element for a ManagedUserInfo
        /// that matches the given username.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public static ManagedUserInfo Load(System.Xml.XmlDocument doc, string username) {
            foreach ( System.Xml.XmlNode node in doc.DocumentElement.SelectNodes("user") ) {
                // Usernames match case-insensitively, as in SaveToXmlDocument.
                if (node.Attributes["name"] != null && node.Attributes["name"].Value.ToLower() == username.ToLower()) {
                    // Matching is case-insensitive, but ManagedUserGroup.Load matches group IDs
                    // exactly. A listed group with no matching <usergroup> element contributes no
                    // rights.
                    ManagedUserInfo mui = new ManagedUserInfo( node );
                    
                    // now load groups...
                    foreach ( string groupID in mui._userGroups ) {
                        ManagedUserGroup ug = ManagedUserGroup.Load( doc, groupID );

                        if (ug != null) {
                            foreach ( string right in ug.Rights ) {
                                if (! mui._groupRights.Contains( right )) {
                                    mui._groupRights.Add( right );
                                }
                            }
                        }
                    }

                    return mui;
                }
            }

            return null;
        }

        protected ManagedUserInfo( System.Xml.XmlNode node ) {
            ReadXml( node );
        }

        private void ReadXml ( XmlNode node ) {
            _username = node.Attributes["name"].Value;
            
            foreach ( XmlNode sub in node.SelectNodes("property") ) {
                string key = sub.Attributes["key"].Value;
                string val = sub.Attributes["value"].Value;

                // When a key appears twice, the first value is kept and later ones are dropped
                // without error.
                try {
                    _properties.Add( key, val );
                } catch(System.ArgumentNullException) {
                } catch(System.ArgumentException) {
                }
            }

			// Old-format users have no <rights> element, so they get the default user rights in
			// its place.
			XmlNode rights = node.SelectSingleNode("rights");
			if (rights != null) {
				foreach( XmlNode right in rights.SelectNodes("right") ) {
					string key = right.Attributes["key"].Value;
					_userRights.Add( key );
				}
			} else {
				// it's an old-format user... patch them up.
				MobileAdminSettings settings = new MobileAdminSettings();
				foreach( string key in settings.DefaultUserRights ) {
					_userRights.Add( key );
				}
			}

            XmlNode grp = node.SelectSingleNode("usergroups");
            // Users with no <usergroups> element join every group whose Default flag is set.
            if (grp == null) {
                // patch up old users, which don't have groups...
                foreach( ManagedUserGroup mg in ServerSettings.Instance.GetUserGroups() ) {
                    if (mg.Default) {
                        AddUserGroup( mg.Name );
                    }
                }
            } else {
                foreach( XmlNode subgrp in grp.SelectNodes("usergroup") ) {
                    string id = subgrp.Attributes["gid"].Value;
                    _userGroups.Add( id );
                }
            }

            foreach ( XmlNode serv in node.SelectNodes("server") ) {
                ListDictionary dict  = new ListDictionary(System.Collections.CaseInsensitiveComparer.DefaultInvariant);

                foreach ( XmlNode subserv in serv.SelectNodes("property") ) {
                    string key = subserv.Attributes["key"].Value;
                    string val = subserv.Attributes["value"].Value;

                    try {
                        // Server property keys are lowercased before storage, and duplicates keep
                        // their first value.
                        dict.Add( key.ToLower(), val );
                    } catch(System.ArgumentNullException) {
                    } catch(System.ArgumentException) {
                    }
                }

                // A repeated <server> name keeps the first dictionary. Host names are lowercased
                // so later lookups, which also lowercase, find them.
                string servName = serv.Attributes["name"].Value.ToLower();
                
                try {
                    _servers.Add( servName, dict );
                } catch(System.ArgumentNullException) {
                } catch(System.ArgumentException) {
                }
            }

            // With no stored server group, a root group named after the user is built and holds
            // every server read above.
            node = node.SelectSingleNode("servergroup");
            if (node == null) {
                _rootServerGroup = new ManagedServerGroup(DefaultGroupName,_username);
                
                foreach( string name in _servers.Keys ) {
                    _rootServerGroup.AddServer( name );
                }
            } else {
                _rootServerGroup = new ManagedServerGroup (node);
            }
        }
        
        /// <summary>
        /// The value is stored as "user:password". "admin:secret" splits into two parts and returns
        /// true, but "admin:se:cret" splits into three, so the method returns false and both
        /// outputs are null.
        /// </summary>
        public bool GetDefaultWindowsCredentials(out string username, out string password) {
            string usernameAndPassword = GetProperty(null, "Auth:Windows", true );

            if (usernameAndPassword != null) {
                string[] split = usernameAndPassword.Split(':');

                if (split.Length == 2) {
                    username = split[0];
                    password = split[1];

                    return true;
                }
            }

            username = null;
            password = null;

            return false;
        }

        public void SetDefaultWindowsCredentials(string username, string password) {
            SetProperty( null, "Auth:Windows", username + ":" + password, true );
        }

        public void RemoveDefaultWindowsCredentials() {
            RemoveProperty( null, "Auth:Windows" );
        }

        public string MobileAdminPassword {
            get { return GetProperty( null, "Auth:MobileAdmin", true ); }
            set { SetProperty( null, "Auth:MobileAdmin", value, true ); }
        }

        /// <summary>
        /// Succeeds only when the server has both entries. The password goes through Decode, and
        /// the username is read as stored.
        /// </summary>
        public bool GetCredentials( string serverName, out string username, out string password ) {
            username = GetProperty(serverName, "username", false);
            password = GetProperty(serverName, "password", true);

            return username != null && password != null;
        }

        public void SetCredentials( string serverName, string username, string password ) {
            SetProperty(serverName, "username", username, false );
            SetProperty(serverName, "password", password, true  );
        }

        public void RemoveCredentials( string serverName ) {
            RemoveProperty( serverName, "username" );
            RemoveProperty( serverName, "password" );
        }
        
        /// <summary>
        /// Returns null for a server with no property dictionary, and the global keys when
        /// serverName is null.
        /// </summary>
        public ICollection GetPropertyKeys( string serverName ) {
            if (serverName != null) {
                IDictionary subprops = (IDictionary)_servers[ serverName.ToLower() ];
                
                if (subprops != null) {
                    return subprops.Keys;
                } else {
                    return null;
                }
            } else {
                return _properties.Keys;
            }
        }

        /// <summary>
        /// Returns null when the server has no dictionary. A missing key gives null from the
        /// dictionary before any decoding.
        /// </summary>
        public string GetProperty( string serverName, string key, bool encrypted ) {
            if (serverName != null) {
                IDictionary subprops = (IDictionary)_servers[ serverName.ToLower() ];
                
                if (subprops != null) {
                    if (encrypted) {
                        return ServerSettingsImpl.Decode( (string)subprops[ key.ToLower() ], System.Security.Cryptography.PaddingMode.PKCS7 );
                    } else {
                        return (string)subprops[ key.ToLower() ];
                    }
                }
            } else {
                if (encrypted) {
                    return ServerSettingsImpl.Decode( (string)_properties[ key.ToLower() ], System.Security.Cryptography.PaddingMode.PKCS7 );
                } else {
                    return (string)_properties[ key.ToLower() ];
                }
            }
            
            return null;
        }

        public string GetProperty( string key, bool encrypted ) {
            return GetProperty( null, key, encrypted );
        }

        public ManagedServerGroup Servers {
            get { return _rootServerGroup; }
        }

        public ICollection AllServers {
            get { return _servers.Keys; }
        }

        public void AddUserGroup(string groupID) {
            _userGroups.Add( groupID );
        }

        public void RemoveUserGroup(string groupID) {
            _userGroups.Remove( groupID );
        }
    
        public IList UserGroups {
            get { return _userGroups; }
        }

        /// <summary>
        /// True when the right is held directly or comes from any loaded group.
        /// </summary>
        public bool HasRight(string right) {
            return _userRights.Contains(right) || _groupRights.Contains(right);
        }

        public IList UserRights {
            get { return _userRights; }
        }

        /// <summary>
        /// A null key does nothing, and a null value removes the key. For a server with no
        /// dictionary yet, one is created only if the root server group contains that host.
        /// Otherwise the call does nothing.
        /// </summary>
        public void SetProperty( string serverHostname, string key, string value, bool encrypted ) {
            if (key != null) {
                if (serverHostname != null) {
                    IDictionary subprops = (IDictionary)_servers[ serverHostname.ToLower() ];
                            
                    if (subprops == null && _rootServerGroup.ContainsServer( serverHostname )) {
                        subprops = new ListDictionary(System.Collections.CaseInsensitiveComparer.DefaultInvariant);
                        _servers.Add( serverHostname.ToLower(), subprops );
                    }

                    if (subprops != null) {
                        if (value == null) {
                            subprops.Remove( key );
                        } else if (encrypted) {
                            subprops[ key ] = ServerSettingsImpl.Encode( value );
                        } else {
                            subprops[ key ] = value;
                        }

                        return;
                    }
                } else {
                    if (value == null) {
                        _properties.Remove(key);
                    } else if (encrypted) {
                        this._properties[key] = ServerSettingsImpl.Encode(value);
                    } else {
                        this._properties[key] = value;
                    }
                }
            }
        }

        public void SetUserProperty( string key, string value, bool encrypted ) {
            SetProperty( null, key, value, encrypted );
        }

        /// <summary>
        /// Removing from a server that has no dictionary is a no-op.
        /// </summary>
        public void RemoveProperty( string serverName, string key ) {
            if (serverName != null) {
                IDictionary subprops = (IDictionary)_servers[ serverName.ToLower() ];
                
                if (subprops != null) {
                    subprops.Remove( key );
                }
            } else {
                _properties.Remove( key );
            }
        }

        /// <summary>
        /// Passes just this user, as a one-element array, to ServerSettings.Instance.SetUserInfo.
        /// </summary>
        public void Save() {
            ServerSettings.Instance.SetUserInfo( new ManagedUserInfo[] { this } );
        }

        /// <summary>
        /// Finds the existing &lt;user&gt; element by case-insensitive name and replaces it, or
        /// appends a new one if none matches.
        /// </summary>
        public void SaveToXmlDocument( System.Xml.XmlDocument doc ) {
            XmlElement usrNode = WriteXml( doc );

            System.Xml.XmlNode userNode = null;
            foreach ( System.Xml.XmlNode node in doc.DocumentElement.SelectNodes("user") ) {
                if (node.Attributes["name"] != null && node.Attributes["name"].Value.ToLower() == this._username.ToLower()) {
                    userNode = node;
                    break;
                }
            }

            if (userNode == null) {
                doc.DocumentElement.AppendChild( usrNode );
            } else {
                doc.DocumentElement.ReplaceChild( usrNode, userNode );
            }
        }

        public XmlElement WriteXml (XmlDocument doc) {
            XmlElement usrNode = doc.CreateElement("user");
            

            System.Xml.XmlAttribute usrName = doc.CreateAttribute("name");
            usrName.Value = _username;
            usrNode.Attributes.Append(usrName);
            
            foreach ( string key in _properties.Keys ) {
                XmlElement elt = doc.CreateElement("property");
                XmlAttribute propKey = doc.CreateAttribute("key");
                propKey.Value = key;
                XmlAttribute propValue = doc.CreateAttribute("value");
                propValue.Value = (string)_properties[key];
                
                elt.Attributes.Append(propKey);
                elt.Attributes.Append(propValue);
                usrNode.AppendChild(elt);
            }

			{
				XmlElement rightsNode = doc.CreateElement("rights");
				foreach( string key in _userRights ) {
					XmlElement rtElt = doc.CreateElement("right");
					XmlAttribute rtRight = doc.CreateAttribute("key");
					rtRight.Value = key;
					rtElt.Attributes.Append(rtRight);

					rightsNode.AppendChild(rtElt);
				}
				usrNode.AppendChild(rightsNode);
			}
            
            // Gives every server in the group tree an entry in _servers, even one with no
            // properties, so each is written as a <server> element. This changes _servers as a
            // side effect of writing.
            AddAllServers(_rootServerGroup);

            // Servers in _servers that the root group does not contain are left out, so their
            // properties are not saved.
            foreach ( string key in _servers.Keys ) {
                if (_rootServerGroup.ContainsServer( key )) {
                    XmlElement servNode = doc.CreateElement("server");
                    XmlAttribute servName = doc.CreateAttribute("name");
                    servName.Value = key;
                    servNode.Attributes.Append( servName );

                    IDictionary servProps = (IDictionary)_servers[ key ];

                    foreach (string servkey in servProps.Keys) {    
                        XmlElement elt = doc.CreateElement("property");
                        XmlAttribute propKey = doc.CreateAttribute("key");
                        propKey.Value = servkey;
                        XmlAttribute propValue = doc.CreateAttribute("value");
                        propValue.Value = (string)servProps[servkey];

                        elt.Attributes.Append(propKey);
                        elt.Attributes.Append(propValue);
                        servNode.AppendChild(elt);
                    }

                    usrNode.AppendChild(servNode);
                }
            }

            {
                XmlElement grpsNode = doc.CreateElement("usergroups");
            
                foreach ( string grpID in _userGroups ) {
                    XmlElement grp = doc.CreateElement("usergroup");
                    XmlAttribute gid = doc.CreateAttribute("gid");
                    gid.Value = grpID;
                    grp.Attributes.Append(gid);

                    grpsNode.AppendChild( grp );
                }

                usrNode.AppendChild(grpsNode);
            }
            
            {
                XmlElement svrgrp = _rootServerGroup.WriteXml(doc);
                usrNode.AppendChild(svrgrp);
            }

            return usrNode;
        }

        /// <summary>
        /// Walks the group tree depth-first, adding an empty dictionary only for servers not
        /// already present. Existing properties are kept.
        /// </summary>
        private void AddAllServers( ManagedServerGroup msg ) {
            foreach ( string svr in msg.Servers ) {
                if (_servers[svr.ToLower()] == null) {
                    _servers[svr.ToLower()] = new ListDictionary();
                }
            }

            foreach ( ManagedServerGroup msg2 in msg.ServerGroups ) {
                AddAllServers( msg2 );
            }
        }
    }

    public class ManagedUserInfoList : ArrayList {
        public ManagedUserInfoList() : base() {}
    }

    public class MobileAdminServerUtility {
        public MobileAdminServerUtility (){
            

        }

        public string UrlEncode( string s ) {
            return "";
        }
    }
}
