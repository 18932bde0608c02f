/*
 * Shows a read-only, scrollable text box with the failed response's status code and description,
 * plus a Back command that loads the previous URL. FormatLayout is registered as the resize
 * handler so the box fills the client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Sockets;

namespace GalriVio
{
	public class ErrorDocument : Document
	{
		TextBox textbox = null;

		public ErrorDocument(CachedResponse response, Uri prevUrl, Uri url)
			: base(prevUrl, url)
		{
			resizeEvent = new ResizeEvent(FormatLayout);

			textbox = new TextBox();
			textbox.Text = "A fatal error has occured.  Please contact support@vendor.example and say that this below error occured:\r\n\r\n" + response.StatusCode + " " + response.StatusDescription;
			textbox.Multiline = true;
			textbox.ReadOnly = true;
			textbox.Location = new Point(0, 0);
			textbox.ScrollBars = ScrollBars.Vertical | ScrollBars.Horizontal;
			form.Controls.Add(textbox);

			Command c1 = new Command();
			c1.Text = "Back";
			if (prevUrl != null)
			{
				c1.Url = prevUrl.ToString();
			}
			c1.Click += new EventHandler(DoGet);
			AddMenuItem(c1, true);
			FormLoaded();
			textbox.Focus();
		}

		private void FormatLayout()
		{
			if (textbox == null) return;
			textbox.Width = form.ClientRectangle.Width;
			// The input panel's height is subtracted so the box ends above it.
			textbox.Height = form.ClientRectangle.Height - inputPanelHeight;
		}
	}
}
