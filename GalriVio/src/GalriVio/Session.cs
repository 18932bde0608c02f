/*
 * Holds the client's global session state in static fields: the session ID, server, port, HTTPS
 * flag, logout timeout and icon size. SaveState writes these as eight text lines to quamelor.dat
 * in the application directory, and LoadState reads them back in the same order. NewWebRequest
 * stamps each outgoing request with the device identifier, color count, version and current
 * session ID. LoadState must run before requests are built or state is saved, because it is the
 * only place MA_version is set.
 */
using System;
using System.Net;
using System.IO;
using System.Reflection;

namespace GalriVio
{
	public class Session
	{
		public static string MA_identifier = "[Uninitialized]";
		public static bool LargeIcons = false;
		public const string AppName = "GalriVio";

		public const string MA_name = "Quamelor";
		public const string MA_config = "quamelor.dat";
		public const int MA_defaultport = 4054;
		public static string MA_version;

		public const int MA_colors = 65536;		// User Agent number of colors
		public static string SessionID = null;
		public static int LogoutTimeout = -1;
		public static int LastExitTime = 0;
		public static string Server = "";
		public static int Port = MA_defaultport; 
		public static bool UseHTTPS = false;
		
		public static string AssmPath;
		public static string AppPath;

		/// <summary>
		/// This is declared after MA_identifier and LargeIcons, so its constructor runs after their
		/// initializers and its platform-based values are the ones that stay.
		/// </summary>
		private static Session MA_session = new Session();

		public Session()
		{
			if(WinUtil.IsSmartPhone())
			{
				MA_identifier = "[SmartPhone]";
				LargeIcons = false;
			}
			else
			{
				MA_identifier = "[Pocket PC]";
				LargeIcons = true;
			}
		} 

		public static void GetAppPath()
		{
			AssmPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
			// The directory gets a trailing separator, so MA_config can be appended directly to
			// form the file path.
			AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
		}

		public static void Set(String newSessionID)
		{
			if( newSessionID != null)
			{
				// An empty string or "<clear>" wipes the session. Passing the ID already held
				// skips the file rewrite.
				if(newSessionID.Equals("<clear>") || newSessionID == "")
				{
					ClearSession();
				}
				else if(SessionID != newSessionID)
				{
					SessionID = newSessionID;
					SaveState();
				}
			}
		}

		public static void SetLogoutTimeout(String timeout)
		{
			if(timeout != null)
			{
				// A non-numeric value makes int.Parse throw out of this method before anything is
				// saved.
				LogoutTimeout = int.Parse(timeout);
				SaveState();
			}
		}

		public static void ClearSession()
		{
			SessionID = null;
			LogoutTimeout = -1;
			SaveState();
		}

		public static HttpWebRequest NewWebRequest(Uri previousUrl,
							   Uri url,
							   string method)
		{
			HttpWebRequest req = (HttpWebRequest) WebRequest.Create(url);
			req.UserAgent = "Quamelor/" + MA_version;
			req.Headers["ID"] = MA_identifier;
			req.Headers["colors"] = MA_colors.ToString(); // Send the number of colors
			req.Headers["Accept-Language"] = "en-US";
			
			if( previousUrl != null)
			{
				req.Referer = previousUrl.ToString();
			}

			if( SessionID != null)
			{
				req.Headers["X-SessionID"] = SessionID;
			}
			req.KeepAlive = false;
			req.Method = method;
			return req;
		}

		public static void SaveState()
		{
			GetAppPath();

			try
			{
				// The old file is deleted before it is recreated. Any exception is swallowed, so a
				// failed write can leave no config file at all.
				File.Delete(AppPath + MA_config);
				StreamWriter mSW = File.CreateText(AppPath + MA_config);
				// The line order here is the format LoadState expects. A null session is written
				// as an empty line, which LoadState turns back into null.
				mSW.WriteLine((SessionID != null ? SessionID : ""));
				mSW.WriteLine(Server);
				mSW.WriteLine(Port.ToString());
				mSW.WriteLine(UseHTTPS.ToString());
				mSW.WriteLine(MA_version);
				mSW.WriteLine(LogoutTimeout.ToString());
				// The tick count at save time is read back as LastExitTime on the next load.
				mSW.WriteLine(Environment.TickCount.ToString());
				mSW.WriteLine(LargeIcons.ToString());
				mSW.Close();
			}
			catch(Exception)
			{}
		}

		public static void LoadState()
		{
			GetAppPath();

			try
			{
				MA_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();  
				MA_version = MA_version.Substring(0, MA_version.LastIndexOf(".")); // chop off the revision number
				StreamReader mSR = File.OpenText(AppPath + MA_config);		
				SessionID = mSR.ReadLine();
				Server = mSR.ReadLine();
				// Past the end of the file, ReadLine returns null, which Convert turns into 0 or
				// false. A port of 0 is then reset by the check below. A malformed line throws
				// into the catch, and every later field keeps its prior value.
				Port = Convert.ToInt32(mSR.ReadLine());
				UseHTTPS = Convert.ToBoolean(mSR.ReadLine());
				if (SessionID == "")
				{
					SessionID = null;
				}
				string cachedVersion;
				cachedVersion = mSR.ReadLine();
				// A file written by another version clears the cache and drops the saved session.
				if( !MA_version.Equals(cachedVersion) )
				{
					Cache.Clear();
					SessionID = null;
				}
				LogoutTimeout = Convert.ToInt32(mSR.ReadLine());
				LastExitTime = Convert.ToInt32(mSR.ReadLine());
				LargeIcons = Convert.ToBoolean(mSR.ReadLine());
				mSR.Close();
			}
			catch(Exception)
			{}

			// Validate port
			if (Port < 1 || Port > 65535)
			{
				// This also catches the 0 produced by a missing or empty port line.
				Port = MA_defaultport;
			}
		}
	}
}
