/*
 * Turns a popup XML node into a one-time message box and then moves on. It reads the title, label,
 * status and nexturl attributes and drops every cache entry named by a cc child. After showing the
 * message it either loads the next document or exits the program, then destroys itself.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace GalriVio
{
	public class PopupDocument: Document
	{
		private Uri nextUrl;
		private string status;
		private string label;
		private bool activated = false;

		public PopupDocument(XmlNode node, Uri prevUrl, Uri url): base(prevUrl, url)
		{
			form.Activated += new EventHandler(form_Activated);

			this.title = XmlUtil.Attribute(node, "title", "GalriVio");
			this.label = XmlUtil.Attribute(node, "label", "GalriVio");

			this.status = XmlUtil.Attribute(node, "status");

			if (XmlUtil.AttributeExists(node, "nexturl"))
			{
				this.nextUrl = HttpUtility.GetUri(url, XmlUtil.Attribute(node, "nexturl"));
			} else {
				// With no nexturl the popup returns to the previous page; a null previous URL
				// makes form_Activated exit the program.
				this.nextUrl = prevUrl;
			}

			foreach(XmlNode cacheControlNode in node.ChildNodes)
			{
				if (cacheControlNode.Name == "cc")
				{
					Uri cacheUrl = HttpUtility.GetUri(url, XmlUtil.Attribute(cacheControlNode, "url"));
					Cache.Remove(cacheUrl);
				}
			}


			this.FormLoaded();
			// Called directly as well as from the Activated event; the activated flag makes the
			// message and navigation run only once.
			form_Activated(form, EventArgs.Empty);
		}

		private void form_Activated(object obj, EventArgs args)
		{
			if (!activated)
			{
				activated = true;
				MessageBox.Show(title, label, MessageBoxButtons.OK, 
					MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

				if (this.nextUrl == null)
					MainApp.Exit();
				else
					DocumentFactory.Get(url, this.nextUrl, this.status, false, this);

				try
				{
					this.Destroy();
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
