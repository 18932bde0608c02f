using System;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace GalriVio
{
	/// <summary>
	/// Document that handles the &lt;console&gt; tag: a command line. Each command typed is posted as the raw
	/// request body to the document's URL, and the server's text answer is appended to the output.
	/// </summary>
	public class CommandDocument : Document
	{
		TextBox output;
		TextBox input;

		public CommandDocument(XmlNode node, Uri prevUrl, Uri url) : base(prevUrl, url)
		{
			TitleBar(XmlUtil.Attribute(node, "title", ""), XmlUtil.Attribute(node, "img", ""));
			resizeEvent = new ResizeEvent(FormatLayout);

			output = new TextBox();
			output.Text = WinUtil.ConvertToCRLF(node.InnerText);
			output.Multiline = true;
			output.ReadOnly = true;
			output.ScrollBars = ScrollBars.Vertical;
			form.Controls.Add(output);

			input = new TextBox();
			input.KeyPress += new KeyPressEventHandler(input_KeyPress);
			form.Controls.Add(input);

			Command send = new Command();
			send.Text = "Send";
			send.Click += new EventHandler(Send);
			AddMenuItem(send, true);

			foreach(XmlNode child in node.ChildNodes)
			{
				if (child.Name == "a")
				{
					Command a = new Command();
					a.Text = XmlUtil.Attribute(child, "label", "");
					a.Url  = XmlUtil.Attribute(child, "url");
					a.Status = XmlUtil.Attribute(child, "status");
					a.Type = XmlUtil.Attribute(child, "type", "").ToLower();
					a.Click += new EventHandler(DoGet);
					AddMenuItem(a, false);
				}
			}

			FormLoaded();
			input.Focus();
		}

		void input_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == 13)
			{
				e.Handled = true;
				Send(sender, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Posts the typed command and appends the answer to the output.
		/// </summary>
		void Send(Object obj, EventArgs args)
		{
			if (input.Text.Trim() == "")
			{
				return;
			}
			Enable(false);
			HttpWebResponse response = DocumentFactory.ExecutePost(url, url, input.Text, "text/plain", null, this);
			if (response != null)
			{
				byte[] body = DocumentFactory.ReadBody(response);
				response.Close();
				output.Text += WinUtil.ConvertToCRLF(Encoding.UTF8.GetString(body));
				output.SelectionStart = output.Text.Length;
				output.ScrollToCaret();
				input.Text = "";
			}
			Enable(true);
		}

		void FormatLayout()
		{
			if (output == null)
				return;

			input.Width = output.Width = form.ClientRectangle.Width;
			output.Top = formTop;
			output.Height = form.ClientRectangle.Height - formTop - input.Height - inputPanelHeight;
			input.Top = output.Bottom;
		}
	}
}
