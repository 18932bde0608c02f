/*
 * TextBoxEx replaces Up and Down arrow handling by shifting the caret one character per press,
 * adding up presses until a queued MoveCursor applies them. TextDocument shows the node's text in
 * a plain multiline TextBox. Its "a", "submit" and "post" children become menu commands, and a
 * Cancel command is always appended last. Submit posts the edited text back to the document's own
 * URL, and Cancel fetches prevUrl.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;

public class TextBoxEx : TextBox
{
	/// <summary>
	/// Up adds 1 and Down subtracts 1. Two Up presses before MoveCursor runs move SelectionStart
	/// forward by 2.
	/// </summary>
	int cursorShift = 0; // < 0: walk cursor down, > 0: walk cursor up

	object lockObject = new object();

	public TextBoxEx() : base()
	{
		KeyDown += new KeyEventHandler(_KeyDown);
	}

	private void _KeyDown(object sender, KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
		{
			e.Handled = true;

			// Update distance to shift cursor
			lock(lockObject)
			{
				// The lock keeps this update and the read-and-reset in MoveCursor from
				// interleaving.
				cursorShift = e.KeyCode == Keys.Up ? cursorShift + 1 : cursorShift - 1;
			}

			// Queue the cursor move on the UI thread.
			BeginInvoke(new MethodInvoker(MoveCursor));
		}
	}

	private void MoveCursor()
	{
		lock(lockObject)
		{
			if(cursorShift != 0)
			{
				this.SelectionStart = this.SelectionStart + cursorShift;
				// The count is reset after use, so presses that were already applied are not
				// applied again by other queued calls.
				cursorShift = 0;
			}
		}
	}
}

namespace GalriVio
{
	public class TextDocument : Document
	{
		TextBox textbox;

		public TextDocument(XmlNode node, Uri prevUrl, Uri url) : base(prevUrl, url)
		{
			TitleBar(XmlUtil.Attribute(node, "title", ""), XmlUtil.Attribute(node, "img", ""));
			resizeEvent = new ResizeEvent(FormatLayout);

			textbox = new TextBox();
			// Line breaks are normalized to CRLF for display. Submit converts them back to LF
			// before posting.
			textbox.Text = WinUtil.ConvertToCRLF(node.InnerText);
			textbox.Multiline = true;
			textbox.Location = new Point(0,0);
			textbox.ScrollBars = ScrollBars.Both;
			form.Controls.Add(textbox);
			textbox.Focus();

			foreach(XmlNode child in node.ChildNodes)
			{
				switch(child.Name)
				{
					case "a":
						Command a = new Command();
						a.Text = XmlUtil.Attribute(child, "label", "");
						a.Url  = XmlUtil.Attribute(child, "url");
						a.Status = XmlUtil.Attribute(child, "status");
						a.Click += new EventHandler(DoGet);
						a.Type = XmlUtil.Attribute(child, "type", "").ToLower();
						AddMenuItem( a, a.IsCancel() );
						break;

					case "submit":
						Command submit = new Command();
						submit.Text = XmlUtil.Attribute(child, "label", "");
						submit.Status = XmlUtil.Attribute(child, "status");
						// The Submit handler reads the command's Status, so the Command object
						// itself is the event sender.
						submit.Click += new EventHandler(Submit);
						AddMenuItem( submit, false );
						break;

					case "post":
						AddMenuItem(PostCommand(child, null), false);
						break;

					default:
						// Unknown children are only logged, and the build continues.
						Console.WriteLine("ERROR: <list> Unrecognized XML tag: {0}\n", child.Name);
						break;
				}
			}

			Command cancel = new Command();
			cancel.Text = "Cancel";
			cancel.Click += new EventHandler(Cancel);
			AddMenuItem( cancel, false );
			FormLoaded();
			textbox.Focus();
		}

		void Submit(Object obj, EventArgs args)
		{
			Command command = (Command)obj;

			// Posts the full text to this document's url, with prevUrl as the previous location.
			DocumentFactory.Post(prevUrl,
						url,
						WinUtil.ConvertToLF(textbox.Text),
						command.Status,
						this
			);
		}
		
		void Cancel(Object obj, EventArgs args)
		{
			// Cancel reloads prevUrl, using it as both the previous and the target URL.
			DocumentFactory.Get(prevUrl,
						prevUrl,
						null,
						false,
						this
			);
		}

		void FormatLayout()
		{
			if( textbox == null )
				return;

			textbox.Top = formTop;
			textbox.Width = form.ClientRectangle.Width;
			// The height excludes the title area above formTop and the input panel below.
			textbox.Height = form.ClientRectangle.Height - formTop - inputPanelHeight;
		}
	}
}
