/*
 * Reads attributes from an XmlNode. The three-argument form returns the default when the attribute
 * is missing or empty. The two-argument form returns null only when it is missing and keeps an
 * empty value.
 */
using System;
using System.Xml;

public class XmlUtil
{
	public static string Attribute( XmlNode child, string attrib, string strDefault )
	{
		if( child.Attributes[attrib] != null &&
			child.Attributes[attrib].Value.Length > 0
		)
		{
			return child.Attributes[attrib].Value;
		}

		return strDefault;
	}

	public static string Attribute( XmlNode child, string attrib )
	{
		if( child.Attributes[attrib] != null)
		{
			return child.Attributes[attrib].Value;
		}

		return null;
	}

	public static bool AttributeExists( XmlNode child, string attrib )
	{
		return child.Attributes[attrib] != null;
	}
}
