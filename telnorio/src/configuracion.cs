/*
 * Stores settings as text elements two levels under a configuration root, in an XML file named
 * after the running assembly with a .config extension. The constructor loads that file into Doc
 * once and sets doesexist. GetConfigInfo reads only from the in-memory Doc, while WriteConfigInfo
 * changes Doc and saves it to disk after each successful change. Both resolve paths like
 * configuration/section/key through GetNode, which walks child elements one name at a time using
 * GetChildNode.
 */
namespace telnorio
{
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Xml;

    public class configuracion
    {
        /// <summary>
        /// The in-memory settings tree that every read and write goes through, so a change saved by
        /// another instance is not seen until a new configuracion is built.
        /// </summary>
        public XmlDocument Doc;
        /// <summary>
        /// Set only when the constructor's Load succeeds; while false, GetConfigInfo returns
        /// defaults without looking at Doc.
        /// </summary>
        public bool doesexist;
        public string afilename;
        private const string prfx = "configuration";

        /// <summary>
        /// Names are taken from every child node, so text or comment children add names such as
        /// "#text"; the Collection keeps document order and allows duplicates because no key is
        /// given.
        /// </summary>
        private static Collection ChildNodeNamesAsCollection(XmlNode aNode)
        {
            Collection collection2 = new Collection();
            if (!aNode.HasChildNodes)
            {
                return collection2;
            }
            foreach (XmlNode child in aNode.ChildNodes)
            {
                collection2.Add(child.Name, null, null, null);
            }
            return collection2;
        }

        public Collection GetConfigInfo(string aSection, string aKey, string aDefaultValue)
        {
            Collection collection = this.GetConfigInfo(aSection, aKey, aDefaultValue, GetConfigFileName());
            return collection;
        }

        /// <summary>
        /// Gives a one-item collection holding the key's text or aDefaultValue. When aKey is empty
        /// it gives the names under the section, or under the root if aSection is also empty. An
        /// empty key with a missing section gives an empty collection. Example: section "gps" with
        /// key "port" reads configuration/gps/port.
        /// </summary>
        public Collection GetConfigInfo(string aSection, string aKey, string aDefaultValue, string aFileName)
        {
            Collection collection2;
            Collection collection = new Collection();
            if (!this.doesexist)
            {
                if (StringType.StrCmp(aKey, "", false) != 0)
                {
                    collection.Add(aDefaultValue, null, null, null);
                }
                collection2 = collection;
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("configuration");
                // The key is appended only when a section is given, so a key with an empty section
                // looks up the root alone; the root's name never equals the key, so the default
                // comes back.
                if (StringType.StrCmp(aSection, "", false) != 0)
                {
                    builder.Append("/" + aSection);
                    if (StringType.StrCmp(aKey, "", false) != 0)
                    {
                        builder.Append("/" + aKey);
                    }
                }
                XmlNode node = GetNode(builder.ToString(), false, this.Doc);
                if (node == null)
                {
                    if (StringType.StrCmp(aKey, "", false) != 0)
                    {
                        collection.Add(aDefaultValue, null, null, null);
                    }
                    collection2 = collection;
                }
                else if (StringType.StrCmp(node.Name, aKey, false) == 0)
                {
                    collection.Add(node.InnerText, null, null, null);
                    collection2 = collection;
                }
                else if (StringType.StrCmp(aKey, "", false) != 0)
                {
                    collection.Add(aDefaultValue, null, null, null);
                    collection2 = collection;
                }
                else
                {
                    collection2 = ChildNodeNamesAsCollection(node);
                }
            }
            return collection2;
        }

        /// <summary>
        /// Names are compared case-sensitively; among several children with the same name the first
        /// one wins, and an empty name finds nothing.
        /// </summary>
        private static XmlNode GetChildNode(XmlNode aNode, string aName)
        {
            if (StringType.StrCmp(aName, "", false) == 0)
            {
                return null;
            }
            if (!aNode.HasChildNodes)
            {
                return null;
            }
            foreach (XmlNode child in aNode.ChildNodes)
            {
                if (StringType.StrCmp(child.Name, aName, false) == 0)
                {
                    return child;
                }
            }
            return null;
        }

        private static string GetConfigFileName()
        {
            // CodeBase is the assembly's location, so the settings file sits beside the program
            // with only the extension swapped, as in program.exe to program.config.
            string str = Path.ChangeExtension(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath, ".config");
            return str;
        }

        /// <summary>
        /// The walk starts at the document node, so the first part must match the root element.
        /// With partial set, a missing step returns the deepest node found so far instead of null.
        /// If the root itself is missing, it returns the document node, whose name is "#document".
        /// </summary>
        private static XmlNode GetNode(string aName, bool partial, XmlDocument aXMLDoc)
        {
            XmlNode node = aXMLDoc;
            XmlNode aNode = null;
            string[] parts = Strings.Split(aName, "/", -1, CompareMethod.Text);
            int index = 0;
            int length = parts.Length;
            while (index < length)
            {
                string part = parts[index];
                aNode = node;
                node = GetChildNode(node, part);
                if (node == null)
                {
                    if (!partial)
                    {
                        return null;
                    }
                    return aNode;
                }
                index++;
            }
            return node;
        }

        public configuracion()
        {
            this.Doc = new XmlDocument();
            this.afilename = GetConfigFileName();
            try
            {
                this.Doc.Load(this.afilename);
                this.doesexist = true;
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception ex = exception1;
                // Only this VB error number leads to a fresh empty root being written to disk; any
                // other load failure leaves Doc empty and unsaved. In both cases doesexist stays
                // false for this instance, so reads give defaults.
                if (Information.Err().Number == 0x35)
                {
                    this.Doc.LoadXml("<configuration></configuration>");
                    this.Doc.Save(this.afilename);
                }
                ProjectData.ClearProjectError();
            }
        }

        public bool WriteConfigInfo(string aSection, string aKey, string aValue)
        {
            bool flag = this.WriteConfigInfo(aSection, aKey, aValue, GetConfigFileName());
            return flag;
        }

        /// <summary>
        /// An empty key deletes the whole section, an empty value deletes the key, and anything
        /// else creates or updates configuration/section/key. Deleting a missing item returns true
        /// without saving; any change is saved to aFileName before true is returned.
        /// </summary>
        public bool WriteConfigInfo(string aSection, string aKey, string aValue, string aFileName)
        {
            XmlNode childNode;
            XmlNode parentNode;
            if (StringType.StrCmp(aKey, "", false) == 0)
            {
                childNode = GetNode("configuration/" + aSection, false, this.Doc);
                if (childNode == null)
                {
                    return true;
                }
                // RemoveAll clears the section's children and attributes before the section itself
                // is detached from the root.
                childNode.RemoveAll();
                parentNode = childNode.ParentNode;
                // RemoveChild returns the removed node, so null here means nothing was detached
                // and nothing is saved.
                if (parentNode.RemoveChild(childNode) == null)
                {
                    return false;
                }
            }
            else if (StringType.StrCmp(aValue, "", false) == 0)
            {
                childNode = GetNode("configuration/" + aSection + "/" + aKey, false, this.Doc);
                if (childNode == null)
                {
                    return true;
                }
                parentNode = childNode.ParentNode;
                if (parentNode.RemoveChild(childNode) == null)
                {
                    return false;
                }
            }
            else
            {
                // A partial lookup shows how much of the path already exists: only the root, the
                // section, or the key itself.
                childNode = GetNode("configuration/" + aSection + "/" + aKey, true, this.Doc);
                string name = childNode.Name;
                // Only the root exists, so both the section and the key element are created;
                // writing ("gps", "port", "COM4") to an empty root yields
                // <configuration><gps><port>COM4</port></gps></configuration>.
                if (StringType.StrCmp(name, "configuration", false) == 0)
                {
                    parentNode = this.Doc.CreateElement(aSection);
                    childNode.AppendChild(parentNode);
                    childNode = this.Doc.CreateElement(aKey);
                    childNode.InnerText = aValue;
                    parentNode.AppendChild(childNode);
                }
                else if (StringType.StrCmp(name, aSection, false) == 0)
                {
                    parentNode = this.Doc.CreateElement(aKey);
                    parentNode.InnerText = aValue;
                    childNode.AppendChild(parentNode);
                }
                else if (StringType.StrCmp(name, aKey, false) == 0)
                {
                    childNode.InnerText = aValue;
                }
                else
                {
                    // Reached when the deepest existing node is none of the three, such as the
                    // document node when the root element is missing; nothing is saved.
                    return false;
                }
            }
            this.Doc.Save(aFileName);
            return true;
        }
    }
}
