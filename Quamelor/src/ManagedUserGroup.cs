/*
 * Holds a named user group with a default flag and a list of right keys, and moves it to and from
 * <usergroup> elements directly under an XML document's root. Load finds the element whose name
 * attribute matches and builds the group through ReadXml. Save builds a fresh element with
 * WriteXml and swaps it in for the old one or appends it. Group names are compared exactly, so
 * "Admins" and "admins" are different groups.
 */
using System.Collections;
using System.Xml;

namespace Quamelor {
    public class ManagedUserGroup {
        public ManagedUserGroup (string name) {
            _name = name;
        }

        public ManagedUserGroup(XmlNode node) {
            ReadXml( node );
        }

        public bool Default {
            get { return _default; }
            set { _default = value; }
        }

        public string Name {
            get { return _name; }
        }

        public IList Rights {
            get { return _rights; }
        }

        string _name;
        bool _default = false;
        IList _rights = new CaseInsensitiveStringCollection();

        //
        // public static functions
        //

        public static ManagedUserGroup Load (System.Xml.XmlDocument doc, string groupName) {
            System.Xml.XmlNode userNode = FindGroupNode(doc, groupName);
            
            if (userNode != null) {
                return new ManagedUserGroup(userNode);
            } else {
                return null;
            }
        }

        /// <summary>
        /// WriteXml builds a new element from current state, so the stored element's content is
        /// replaced as a whole rather than merged.
        /// </summary>
        public void Save( System.Xml.XmlDocument doc ) {
            XmlElement elt = WriteXml( doc );
            System.Xml.XmlNode userNode = FindGroupNode(doc, this._name);

            if (userNode != null) {
                doc.DocumentElement.ReplaceChild( elt, userNode );
            } else {
                doc.DocumentElement.AppendChild( elt );
            }
        }

        public XmlElement WriteXml (XmlDocument doc) {
            XmlElement usrNode = doc.CreateElement("usergroup");
            
            System.Xml.XmlAttribute usrName = doc.CreateAttribute("name");
            usrName.Value = _name;
            usrNode.Attributes.Append(usrName);

            System.Xml.XmlAttribute def = doc.CreateAttribute("default");
            def.Value = (_default) ? "true" : "false";
            usrNode.Attributes.Append(def);
            
            foreach ( string key in _rights ) {
                XmlElement rtElt = doc.CreateElement("right");
                XmlAttribute rtRight = doc.CreateAttribute("key");
                rtRight.Value = key;
                rtElt.Attributes.Append(rtRight);
                
                usrNode.AppendChild(rtElt);
            }

            return usrNode;
        }

        //
        // private functions.
        //
        private void ReadXml (XmlNode node) {
            // A node without a name attribute, or a right without a key attribute, makes the
            // .Value access throw NullReferenceException.
            _name = node.Attributes["name"].Value;

            // A missing default attribute means false, and only the exact text "true" sets it, so
            // default="True" reads as false.
            _default = (node.Attributes["default"] == null) ? false : (node.Attributes["default"].Value == "true");
            
            foreach ( XmlNode sub in node.SelectNodes("right") ) {
                _rights.Add( sub.Attributes["key"].Value );
            }
        }

        /// <summary>
        /// Returns the first &lt;usergroup&gt; child of the root whose name attribute equals
        /// groupName exactly; elements with no name attribute are skipped, and null means no match.
        /// </summary>
        private static XmlNode FindGroupNode (XmlDocument doc, string groupName) {
            foreach ( XmlNode node in doc.DocumentElement.SelectNodes("usergroup") ) {
                XmlAttribute attr = node.Attributes["name"];
                if (attr != null && attr.Value == groupName) {
                    return node;
                }
            }
            return null;
        }
    }

    public class ManagedUserGroupList : ArrayList{
        public ManagedUserGroupList () : base() {}
    }
}
