using System.Collections;
using System.Collections.Specialized;
using System.Xml;

namespace Quamelor
{
	/// <summary>
	/// The states that one user or group of a policy has for permission paths such as
	/// "Server:Windows:Services". Paths compare without case; a path not set is UNDEFINED.
	/// </summary>
	public class PermissionSet
	{
		public enum PermissionState { UNDEFINED, ALLOW, DENY }

		IDictionary _states = new ListDictionary(CaseInsensitiveComparer.DefaultInvariant);

		public PermissionState this[string path]
		{
			get
			{
				object state = _states[path];
				return (state == null) ? PermissionState.UNDEFINED : (PermissionState)state;
			}
			set
			{
				if (value == PermissionState.UNDEFINED)
					_states.Remove(path);
				else
					_states[path] = value;
			}
		}

		public void Clear()
		{
			_states.Clear();
		}

		internal void ReadXml(XmlNode node)
		{
			foreach (XmlNode permission in node.SelectNodes("permission"))
				this[permission.Attributes["name"].Value] = (PermissionState)System.Enum.Parse(typeof(PermissionState), permission.Attributes["state"].Value);
		}

		internal XmlElement WriteXml(XmlDocument doc, string elementName, string name)
		{
			XmlElement element = doc.CreateElement(elementName);
			element.SetAttribute("name", name);
			foreach (DictionaryEntry entry in _states)
			{
				XmlElement permission = doc.CreateElement("permission");
				permission.SetAttribute("name", (string)entry.Key);
				permission.SetAttribute("state", entry.Value.ToString());
				element.AppendChild(permission);
			}
			return element;
		}
	}
}
