/*
 * Stand-in for OpenNETCF's extended button, tray icon, text alignment and window functions, with
 * the members telnorio calls, handing on to desktop WinForms.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OpenNETCF.Drawing
{
	public enum ContentAlignment
	{
		MiddleCenter = System.Drawing.ContentAlignment.MiddleCenter
	}
}

namespace OpenNETCF.Windows.Forms
{
	/// <summary>
	/// A button drawn from images: the background image normally, the active one while pressed and
	/// the disabled one while disabled, where they are set.
	/// </summary>
	public class ButtonEx : Button
	{
		private Image pActiveBackgroundImage;
		private Image pDisabledBackgroundImage;
		private Image pNormalBackgroundImage;

		public ButtonEx()
		{
			FlatStyle = FlatStyle.Flat;
		}

		public Image ActiveBackgroundImage
		{
			get { return pActiveBackgroundImage; }
			set { pActiveBackgroundImage = value; }
		}

		public Image DisabledBackgroundImage
		{
			get { return pDisabledBackgroundImage; }
			set { pDisabledBackgroundImage = value; }
		}

		public Color ActiveForeColor { get; set; }

		public bool TransparentImage { get; set; }

		public override Image BackgroundImage
		{
			get { return base.BackgroundImage; }
			set
			{
				pNormalBackgroundImage = value;
				base.BackgroundImage = value;
			}
		}

		public BorderStyle BorderStyle
		{
			get { return FlatAppearance.BorderSize == 0 ? BorderStyle.None : BorderStyle.FixedSingle; }
			set { FlatAppearance.BorderSize = value == BorderStyle.None ? 0 : 1; }
		}

		public new OpenNETCF.Drawing.ContentAlignment TextAlign
		{
			get { return (OpenNETCF.Drawing.ContentAlignment)base.TextAlign; }
			set { base.TextAlign = (System.Drawing.ContentAlignment)value; }
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			base.BackgroundImage = (!Enabled && pDisabledBackgroundImage != null) ? pDisabledBackgroundImage : pNormalBackgroundImage;
			base.OnEnabledChanged(e);
		}

		protected override void OnMouseDown(MouseEventArgs mevent)
		{
			if (pActiveBackgroundImage != null)
			{
				base.BackgroundImage = pActiveBackgroundImage;
			}
			base.OnMouseDown(mevent);
		}

		protected override void OnMouseUp(MouseEventArgs mevent)
		{
			base.BackgroundImage = pNormalBackgroundImage;
			base.OnMouseUp(mevent);
		}
	}

	/// <summary>
	/// The tray icon, over the desktop one with the application's icon.
	/// </summary>
	public class NotifyIcon : IDisposable
	{
		private System.Windows.Forms.NotifyIcon pIcon = new System.Windows.Forms.NotifyIcon();

		public NotifyIcon()
		{
			pIcon.Icon = SystemIcons.Application;
		}

		public event EventHandler Click
		{
			add { pIcon.Click += value; }
			remove { pIcon.Click -= value; }
		}

		public bool Visible
		{
			get { return pIcon.Visible; }
			set { pIcon.Visible = value; }
		}

		public void Dispose()
		{
			pIcon.Dispose();
		}
	}
}

namespace OpenNETCF.Win32
{
	/// <summary>
	/// Window lookup among this program's open forms.
	/// </summary>
	public static class Win32Window
	{
		public static IntPtr FindWindow(string className, string windowName)
		{
			foreach (Form form in Application.OpenForms)
			{
				if (form.Text == windowName)
				{
					return form.Handle;
				}
			}
			return IntPtr.Zero;
		}

		public static bool SetForegroundWindow(IntPtr handle)
		{
			Form form = Control.FromHandle(handle) as Form;
			if (form == null)
			{
				return false;
			}
			form.Activate();
			return true;
		}
	}
}
