// Stand-in for Microsoft.WindowsCE.Forms.InputPanel of the .NET Compact Framework: the soft input panel (on-screen
// keyboard) of a Windows CE device. A desktop has none: the panel is never up and covers nothing.
using System;
using System.ComponentModel;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel : Component
	{
#pragma warning disable 67
		public event EventHandler EnabledChanged;
#pragma warning restore 67

		public bool Enabled
		{
			get { return false; }
		}

		public Rectangle Bounds
		{
			get { return Rectangle.Empty; }
		}
	}
}
