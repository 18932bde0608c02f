/*
 * Builds an XML description of an input form: the constructor creates a form root element, stores
 * it in body and appends it to document. Each Add method then creates one child element and
 * appends it to body, so entries appear in the order the methods are called. Shorter overloads
 * pass null or defaults, and null optional arguments are left out as attributes rather than
 * written empty.
 */
using System;
using System.Xml;
namespace Quamelor
{
	public class XmlForm : XmlDocumentBase
	{
		public XmlForm(string title):this(title, null)
		{
		}
		/// <summary>
		/// img is optional; when it is null the form carries only its title attribute.
		/// </summary>
		public XmlForm(string title, string img)
		{
			body = document.CreateElement("form");
			body.SetAttribute("title", title);
			if(img != null)
				body.SetAttribute("img", img);
			document.AppendChild(body);
		}
		public void AddSubmit(string label)
		{
			AddSubmit(label, null, null);
		}
		public void AddSubmit(string label, string url)
		{
			AddSubmit(label, url, null);
		}
		public void AddSubmit(string label, string url, string status)
		{
			XmlElement newSubmit = document.CreateElement("submit");
			newSubmit.SetAttribute("label", label);
			if(url != null)
				newSubmit.SetAttribute("url", url);
			if(status != null)
				newSubmit.SetAttribute("status", status);
			body.AppendChild(newSubmit);
		}
		public void AddLabel(string strLabel)
		{
			AddLabel(strLabel, null);
		}
		public void AddLabel(string strLabel, string value)
		{
			XmlElement newLabel = document.CreateElement("label");
			// Converting \r\n to \n gives one newline per line break even when the text uses
			// Windows line endings; a null strLabel throws because Replace is called on it.
			newLabel.SetAttribute("label", strLabel.Replace("\r\n", "\n"));
			if(value != null)
				newLabel.SetAttribute("value", value.Replace("\r\n", "\n"));
			body.AppendChild(newLabel);
		}
		/// <summary>
		/// Shared by all single-value text entries: type becomes the element name, and mandatory is
		/// written as m="true" only when set, so a missing m means the entry is optional; these
		/// strings keep their line breaks as given.
		/// </summary>
		private void AddTextItem(string type, string strLabel, string value, bool mandatory)
		{
			XmlElement newText = document.CreateElement(type);
			newText.SetAttribute("label", strLabel);
			if(value != null)
				newText.SetAttribute("value", value);
			if(mandatory)
				newText.SetAttribute("m", "true");

			body.AppendChild(newText);
		}
		public void AddTextfield(string label, string value)
		{
			AddTextfield(label, value, false);
		}
		public void AddTextfield(string label, string value, bool mandatory)
		{
			AddTextItem("textfield", label, value, mandatory);
		}
		public void AddPassword(string label, string value, bool mandatory)
		{
			AddTextItem("password", label, value, mandatory);
		}
		public void AddNumeric(string label, uint value, bool mandatory)
		{
			AddNumeric(label, value.ToString(), mandatory);
		}
		public void AddNumeric(string label, string value, bool mandatory)
		{
			AddTextItem("numeric", label, value, mandatory);
		}
		public void AddNumeric(string label, int value, bool mandatory)
		{
			AddNumeric(label, value.ToString(), mandatory);
		}
		public void AddEmail(string label, string value, bool mandatory)
		{
			AddTextItem("email", label, value, mandatory);
		}
		public void AddPhone(string label, string value, bool mandatory)
		{
			AddTextItem("phone", label, value, mandatory);
		}
		public void AddURL(string label, string value, bool mandatory)
		{
			AddTextItem("url", label, value, mandatory);
		}
		public void AddCheckbox(string label, bool value)
		{
			XmlElement newCheckbox = document.CreateElement("checkbox");
			newCheckbox.SetAttribute("label", label);
			// Unlike the text entries, a checkbox always carries a value, written as lower-case
			// true or false.
			newCheckbox.SetAttribute("value", value?"true":"false");
			body.AppendChild(newCheckbox);			
		}
		public void AddSelect(string label, params object[] items)
		{
			AddSelect(label, items, null, 0);
		}
		public void AddSelect(string label, object[] items, object[] values)
		{
			AddSelect(label, items, values, 0);
		}
		public void AddSelect(string label, object[] items, object[] values, int selectedIndex)
		{
			XmlElement newSelect = document.CreateElement("select");
			newSelect.SetAttribute("label", label);
			// An out-of-range index falls back to the first item, e.g. selectedIndex 5 with three
			// items selects item 0; with an empty array no item is created, so nothing is
			// selected.
			if(selectedIndex > items.Length-1 || selectedIndex < 0)
				selectedIndex = 0;
			for(int i=0; i < items.Length; i++)
			{
				XmlElement newItem = document.CreateElement("item");
				newItem.SetAttribute("label", items[i].ToString());
				// values is read with the same index as items, so when given it must be at least
				// as long as items; a null entry leaves that item without a value.
				if(values != null && values[i] != null)
					newItem.SetAttribute("value", values[i].ToString());
				if(i == selectedIndex)
					newItem.SetAttribute("selected", "true");
				newSelect.AppendChild(newItem);
			}
			body.AppendChild(newSelect);
		}
		public void AddImage(string label, string url)
		{
			AddImage(label, url, null);
		}
		public void AddImage(string label, string url, string file)
		{
			XmlElement newImage = document.CreateElement("image");
			if(label != null)
				newImage.SetAttribute("label", label.Replace("\r\n", "\n"));
			if(url != null)
				newImage.SetAttribute("url", url);
			if(file != null)
				newImage.SetAttribute("file", file);
			body.AppendChild(newImage);
		}
		public void AddDate(string label, string ldate, bool optional)
		{
			XmlElement newDate = document.CreateElement("date");
			if(label != null)
				newDate.SetAttribute("label", label.Replace("\r\n", "\n"));
			if(ldate != null)
				newDate.SetAttribute("value", ldate);
			// Dates reverse the text-entry convention: they count as required unless
			// optional="true" is written.
			if(optional)
				newDate.SetAttribute("optional", "true");
			body.AppendChild(newDate);
		}
	}
}
