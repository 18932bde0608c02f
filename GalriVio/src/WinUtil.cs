using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Text;

public class WinUtil
{
    const uint EM_REPLACESEL        = 0xc2;
    const uint EM_SCROLL            = 0xb5;
    const uint EM_GETLINECOUNT		= 0xba;
	const uint EM_SETINPUTMODE		= 0x00DE;
	const uint SPI_GETPLATFORMTYPE  = 0x0101;
	const uint ERROR_ACCESS_DENIED  = 5;

	// coredll.dll is only on Windows CE; elsewhere the managed answers are used.
	static readonly bool onCE = Environment.OSVersion.Platform == PlatformID.WinCE;

	public enum ScrollCodes : int
	{
		NONE = -1,
		SB_LINEUP = 0,
		SB_LINEDOWN = 1,
		SB_PAGEUP = 2,
		SB_PAGEDOWN = 3
	}

	public enum InputMode : int
	{
		NONE = -1,
		EIM_SPELL = 0,
		EIM_AMBIG = 1,
		EIM_NUMBERS = 2
	}

	[DllImport("coredll.dll")]
    private static extern IntPtr GetCapture();

    [DllImport("coredll.dll")]
    public static extern IntPtr GetFocus();

    [DllImport("coredll.dll")]
    private static extern int SendMessage(IntPtr hWnd, uint Msg,
                                          uint WParam, uint LParam);
	[DllImport("coredll.dll")]
	private static extern bool SystemParametersInfo(uint uiAction,
													int iParam,
													[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  byte[] pvParam,
													uint fWinIni);
	[DllImport("coredll.dll", SetLastError=true)]
	private static extern int GetLastError();

	/// <summary>
	///  Returns the window handler for the specified control
	/// </summary>
    private static IntPtr GetHWND(Control ctl)
    {
		// This is what MSDN says you should do in the managed world 
		// to get at the hWnd...
        ctl.Capture = true;
        IntPtr hWnd = GetCapture();
        ctl.Capture = false;

        return hWnd;
    }

	/// <summary>
	/// Sends a Win32 message to a .NET Control 
	/// </summary>
    private static int SendMessageToControl(Control ctl, uint Msg, uint WParam,
                                                    uint LParam)
    {
        IntPtr hWnd = GetHWND(ctl);
        return SendMessage(hWnd, Msg, WParam, LParam);
    }

    public static void ScrollText(Control ctl, ScrollCodes scrollCodes)
    {
        SendMessage(GetHWND(ctl), EM_SCROLL, (uint)scrollCodes, 0);
    }

	public static void SetInputMode(Control ctl, InputMode inputMode)
	{
		if( IsSmartPhone() )
		{
			SendMessage(GetFocus(), EM_SETINPUTMODE, (uint)0, (uint)inputMode);
		}
	}

    public static int GetLineCount(Graphics g, Control ctl)
    {
		if( ctl == null )
		{
			return -1;
		}

		if( IsSmartPhone() || !onCE )
		{	
			return CountLinesOfText( g, ctl.Text, ctl.Font, ctl.Width );
		}

		if( ctl is TextBox )
		{
			return SendMessage( GetHWND(ctl), EM_GETLINECOUNT, 0, 0 );
		}

		// Bug Workaround: 
		// The CF doens't have a Label control with GetLineCount 
		// so we create a dummy TextBox with properties from
		// the control.
		TextBox dummyCtl = new TextBox();
		
		dummyCtl.Bounds = ctl.Bounds;
		dummyCtl.Width += GetTextBoxInternalHorizMargin(g) - 2;
		dummyCtl.Font = ctl.Font;

		dummyCtl.Text =  WinUtil.ConvertToCRLF(ctl.Text); 
		dummyCtl.Multiline = true;
		dummyCtl.WordWrap = true;

		int lineCount = SendMessage( GetHWND(dummyCtl), EM_GETLINECOUNT, 0, 0 );
		dummyCtl.Dispose();
		return lineCount;
    }

	// Returns how many pixels are added as horizontal margin by internal Control code
	public static int GetTextBoxInternalHorizMargin( Graphics g )
	{
		if( textBoxInternalHorizMargin >= 0)
		{		
			return textBoxInternalHorizMargin;
		}

		const int minWidth = 200;

		TextBox ctl = new TextBox();
		ctl.Text = "a b c";
		ctl.Multiline = true;
		ctl.WordWrap = true;

		int unitWidth = (int)g.MeasureString( ctl.Text, ctl.Font ).Width;

		ctl.Width = unitWidth;
		textBoxInternalHorizMargin = 0;

		while( ctl.Width < minWidth)
		{
			if( 1 == SendMessage( GetHWND(ctl), EM_GETLINECOUNT, 0, 0 ) )
			{
				break;
			}

			ctl.Width = ctl.Width + 1;
			textBoxInternalHorizMargin = textBoxInternalHorizMargin + 1;
		}
		
		return textBoxInternalHorizMargin;
	}

	// Returns how many pixels are added as vertical margin by internal Control code
	public static int GetTextBoxInternalVertMargin( Graphics g )
	{
		if( textBoxInternalVertMargin >= 0)
		{
			return textBoxInternalVertMargin;
		}

		TextBox ctl = new TextBox();
		textBoxInternalVertMargin = ctl.Height - GetFontPixelHeight( g, ctl.Font );
		return textBoxInternalVertMargin;
	}

	public static int GetFontPixelHeight( Graphics g, Font font )
	{
		if( g != null )
		{
			return (int)g.MeasureString( "ABC", font ).Height;
		}

		return 0;
	}

	public static int GetFontPixelMaxWidth( Graphics g, Font font )
	{
		if( g != null )
		{
			return (int)g.MeasureString( "M", font ).Width;
		}

		return 0;
	}

	// Walks textline text, measuring font size of text,  returns number of 
	// text lines in a control with width "desWidth". 
	public static int CountLinesOfText( Graphics g, String text, Font font, int desWidth )
	{
		string orgText = text;
		string measuredStr = "";
		int measuredLen = 1;
		int wordEnd = 0;
		int nLine = 0;
		int measuredWidth;

		// internal convert to []\n
		text = text.Replace("\r\n", "\n");

		SizeF textSize = g.MeasureString( text, font );

		if( textSize.Width > desWidth || text.IndexOf("\n") >= 0 )
		{
			while( orgText.Length > 0 )
			{ 
				if( measuredLen > orgText.Length )
				{
					nLine++;
					break;
				}
				
				measuredStr = orgText.Substring( 0, measuredLen );
				measuredWidth = (int)g.MeasureString( measuredStr, font ).Width;

				if( measuredStr.Length == 0 )
				{
					break;
				}

				if( measuredLen > 0 && measuredStr.IndexOf("\n") == (measuredLen-1) ) // found \n
				{
					orgText = orgText.Substring( measuredLen );
					nLine++;
					measuredLen = 0;
				}
				else if( measuredWidth > desWidth -2 ) // measured width over destination width
				{
					if( (wordEnd = measuredStr.LastIndexOf(" ")) > 0)
					{
						orgText = orgText.Substring( wordEnd + 1 );
						nLine++;
						measuredLen = 0;
					}
					else // measured width over destination width, but there is no space in words
					{
						orgText = orgText.Substring( measuredLen );
						nLine++;
						measuredLen = 0;
					}
				}
				measuredLen++;
			}
		}
		else
		{
			nLine = 1;
		}

		return nLine;
	}
	
	public static string ConvertToCRLF( String convertText )
	{
		//BUG WORKAROUND: converting to \n doesn't work
		if( convertText == null )
		{
			return null;
		}
		return( convertText.Replace( "\r\n", "\n" ).Replace("\r", "\n").Replace("\n", "\r\n") );
	}

	public static string ConvertToLF( String convertText )
	{
		if( convertText == null )
		{
			return null;
		}
		return( convertText.Replace( "\r\n", "\n" ).Replace("\r", "\n") );
	}

	static bool platformChecked = false;
	static bool usingSmartPhone = false;
	public static bool IsSmartPhone()
	{
		if(!platformChecked && onCE)
		{
			usingSmartPhone = false;
			byte []buf = new byte[256];
			if(SystemParametersInfo(SPI_GETPLATFORMTYPE, buf.Length, buf, 0))
			{
				String platform = System.Text.Encoding.Unicode.GetString(buf, 0, buf.Length);
				if(platform.ToUpper().IndexOf("SMARTPHONE") == 0)
				{
					usingSmartPhone = true;
				}
			}
			else if(GetLastError() == ERROR_ACCESS_DENIED)
			{
				// Assume that ERROR_ACCESS_DENIED means
				// we're on the WM Standard emulator,
				// which is SmartPhone-like
				usingSmartPhone = true;
			}

			// We should have already determined if this is a smartphone.
			// Let's just assume PPC if for some reason we still don't 
			// know - i.e. paranoia.
			if( !usingSmartPhone )
			{
				try
				{
					Button b = new Button();
				}
				catch
				{
					usingSmartPhone = true;
				}
			}
			platformChecked = true;
		}
		return usingSmartPhone;
	}

	public static bool IsPocketPC()
	{
		return !IsSmartPhone();
	}


	static int textBoxInternalHorizMargin = -1;
	static int textBoxInternalVertMargin  = -1;
}
