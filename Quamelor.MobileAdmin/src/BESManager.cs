using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Data;
using System.Text;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Reflection;
using System.DirectoryServices;
using System.ComponentModel;
using System.Threading;
using System.Web.UI.MobileControls;
using System.Management;
using System.ServiceProcess;
using System.Diagnostics;

namespace Quamelor.MobileAdmin
{
/// <summary>
/// Each page handler returns a MobileAdminDocument and is reached through a URL built with
/// CreateUrl around a MobileAdminCommand. Query string keys such as "bes", "user", "pin", "prev"
/// and "command" are the only per-request state carried between pages, besides CurrentUserInfo and
/// the settings.
/// </summary>
public class BESManager : WMIPage
{
	/// <summary>
	/// Read from settings on first access and kept in _communityName for the rest of this page
	/// instance; it becomes the community string in every SNMP packet that GetBES4Users sends.
	/// </summary>
	private string communityName
	{
		get
		{
			if (_communityName == null)
			{
				_communityName=settings.BESSNMPCommunityName;

			}
			return _communityName;
		}
	}
	/// <summary>
	/// Loads the raw setting once into _useSNMP and compares it with "yes" after lowercasing, so
	/// "Yes" or "YES" turn the SNMP user walk on and any other text, including "true", leaves it
	/// off.
	/// </summary>
	private bool useSNMP
	{
		get {
			if (_useSNMP == null)
			{
				_useSNMP=settings.BESUseSNMP;
			}
			if (_useSNMP.ToLower()=="yes")
			{
				return true;
			} else {
				return false;
			}
		}
	}
	/// <summary>
	/// Picks the page family for this server. It locates the user-admin service executable, reaches
	/// it over the administrative share, reads its file version and hands off to
	/// DisplayBES35HomePage or DisplayBES4HomePage. Each failure is answered with a popup and
	/// status 400 that leads back to ServerHomePage.
	/// </summary>
	protected override MobileAdminDocument DisplayServiceHomePage()
	{
		// The older service name is tried first and the newer one only when the older is absent;
		// RunUserAdminClient4 repeats this lookup order.
		ManagementObject mo = GetManagementObject("select * from Win32_Service where Name = 'BBUserAdminService'");
		if (mo == null) {
			mo = GetManagementObject("select * from Win32_Service where Name = 'BESUserAdminService'");
		}

		string serviceExecutable = null;
		bool brkonly = false;
		if (mo != null) {
			serviceExecutable = (string) mo["PathName"];
		} else {
			// With no service registered, a path stored per user for this server under "BRKPath"
			// stands in, and brkonly records that only the 4.x client pages apply.
			serviceExecutable = CurrentUserInfo.GetProperty(ServerName, "BRKPath", false);
			brkonly = true;
		}

		// Neither a service nor a stored path: whether the controller service exists only chooses
		// which not-found message is shown.
		if ( serviceExecutable == null && mo == null )
		{
			ManagementObject besmgmtSvc = GetManagementObject("select * from Win32_Service where Name = 'BlackBerry Controller'");
			if ( besmgmtSvc == null )
			{
				Response.StatusCode = 400;
				return new XmlPopup(GetLocalString("User Admin Service Not Found"), ServerHomePage);
			}
			else
			{
				Response.StatusCode = 400;
				return new XmlPopup(GetLocalString("BES4 User Admin Service Not Found"), ServerHomePage);
			}
		} else {
			try
			{

				// WMI reports PathName with surrounding quotes when the path has spaces, and they
				// must go before the path is turned into a share path.
				if (serviceExecutable.StartsWith("\"")) {
					serviceExecutable = serviceExecutable.Substring(1);
				}
				if (serviceExecutable.EndsWith("\"")) {
					serviceExecutable = serviceExecutable.Substring(0, serviceExecutable.Length - 1);
				}
				// The drive colon becomes the administrative share marker, e.g. C:\Svc\Admin.exe
				// on SRV becomes \\SRV\C$\Svc\Admin.exe.
				string dir = "\\\\" + ServerName + "\\" + serviceExecutable.Replace(':', '$');
				int ret = -1;
				// Connects to the folder holding the executable, not the file itself, using the
				// connect-as account; 0 means connected and any other value is an error code shown
				// to the user.
				ret = ConnectToShare(dir.Substring(0, dir.LastIndexOf("\\")));

				if (ret == 0)
				{
					// A path taken from settings is not version-probed; it goes straight to the
					// 4.x pages.
					if (brkonly) {
						return DisplayBES4HomePage();
					}
					
					// where the server does not run on Windows, \\server\share is a folder of SharesFolder
					string shares = MobileAdminSettings.Instance.SharesFolder;
					// When SharesFolder is set, the UNC path is rewritten under it:
					// \\SRV\C$\Svc\Admin.exe loses its first backslash and has the rest turned to
					// slashes, giving SharesFolder + "/SRV/C$/Svc/Admin.exe".
					FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(shares == null ? dir : shares + dir.Substring(1).Replace('\\', '/'));
					if (fileInfo != null) {
						// The version string is saved only when it differs from the stored one, so
						// CurrentUserInfo.Save runs once per change; DisplayBES4User later parses
						// this value.
						string lastVerKnown = CurrentUserInfo.GetProperty(ServerName, "BRKServiceVersion", false);
						if (lastVerKnown == null || lastVerKnown != fileInfo.FileVersion) {
							CurrentUserInfo.SetProperty(ServerName, "BRKServiceVersion", fileInfo.FileVersion, false);
							CurrentUserInfo.Save(); 
						}
						LogAudit("BRK UserAdminServer version: " + fileInfo.FileVersion);
					}
					// Major 3 with minor 5 or more, e.g. 3.6, uses the 3.5 pages; any major 4,
					// e.g. 4.1, uses the 4.x pages; 3.4 or 5.0 fall through to the unsupported
					// message.
					if (fileInfo != null && fileInfo.FileMajorPart == 3 && fileInfo.FileMinorPart >= 5) {
						return DisplayBES35HomePage();
					} else if (fileInfo != null && fileInfo.FileMajorPart == 4) {
						return DisplayBES4HomePage();
					} else {
						Response.StatusCode = 400;
						return new XmlPopup(GetLocalString("Unsupported BES Version", fileInfo.FileVersion), ServerHomePage);
					}
				} else if (ret == CONNECT_ERROR_LOGON_FAILURE) {
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("User Connect Error Logon Failure", ConnectAsUsername), ServerHomePage);
				} else {
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("User Connect Error", ConnectAsUsername, ret), ServerHomePage);
				}
			}
			catch (System.IO.FileNotFoundException)
			{
				// GetVersionInfo throws FileNotFoundException when the executable is not at the
				// path read from WMI or settings.
				Response.StatusCode = 400;
				return new XmlPopup(GetLocalString("Unable To Find User Admin Executable"), ServerHomePage);
			}
		}
	}
	/// <summary>
	/// Lists every server reported by getBESStatus35 with its service status, each item linking to
	/// DisplayBES35Server with the server name as "bes". An empty result is shown as a form with a
	/// "No Servers" label rather than an empty list.
	/// </summary>
	protected MobileAdminDocument DisplayBES35HomePage() {
		XmlList list = new XmlList(
			String.Format(GetLocalString("Title"), ServerName),
			true, Request, 40, true, null, "bes.png"
			);

		BES35Status[] besList = getBESStatus35();
		foreach ( BES35Status bes in besList )
		{
			list.AddItem(bes.besName + " (" + bes.serviceStatus + ")", CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes.besName), "comp.png");
		}
		
		if (list.Empty) {
			XmlForm form = new XmlForm(String.Format(GetLocalString("Title"), ServerName));
			form.AddLabel(GetLocalString("No Servers"));
			form.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
			return form;
		} else {
			list.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
			return list;
		}
	}
	/// <summary>
	/// Shows one server's statistics from the 3.5 client and, for each matching service found
	/// through WMI, start, stop or restart buttons. The "bes" query value serves both as the
	/// client's -s argument and as the suffix of the per-server service names.
	/// </summary>
	protected MobileAdminDocument DisplayBES35Server()
	{
		string bes = Request.QueryString["bes"];
		
		XmlForm form = new XmlForm(String.Format(GetLocalString("BES Title"), bes, ServerName));
		
		// -i with -s asks for information on this one server; the reply is read line by line
		// below.
		string output = RunUserAdminClient35("-n " + ServerName + " -s \"" + StripQuotes(bes) + "\" -i");
		if (output != null) {
			StringReader reader = new StringReader(output);
			string input = reader.ReadLine();
			// found stays false until the line naming the server has been seen, so banner and
			// header lines before it are ignored.
			bool found = false;
			while (input != null) 
			{
				// The first non-empty line after the server's name line, other than a client
				// banner line, starts a block of ten lines read here in fixed order; a missing
				// line yields an empty label because GetItemValue returns "" for null.
				if (input.Length > 0 && found != false && !input.StartsWith("BBUserAdminClient")) 
				{
					form.AddLabel(GetLocalString("Server Status"), GetItemValue(input));
					form.AddLabel(GetLocalString("SRP Status"), GetItemValue(reader.ReadLine()));
					form.AddLabel(GetLocalString("Num Users"), GetItemValue(reader.ReadLine()));
					form.AddLabel(GetLocalString("Forwarded"), GetItemValue(reader.ReadLine()));
					form.AddLabel(GetLocalString("Sent"), GetItemValue(reader.ReadLine()));
					form.AddLabel(GetLocalString("Pending"), GetItemValue(reader.ReadLine()));
					form.AddLabel(GetLocalString("Filtered"), GetItemValue(reader.ReadLine()));
					form.AddLabel(GetLocalString("Expired"), GetItemValue(reader.ReadLine()));
					form.AddLabel(GetLocalString("External Services"), GetItemValue(reader.ReadLine()));
					form.AddLabel(GetLocalString("PID"), GetItemValue(reader.ReadLine()));
				}
				else if (input.StartsWith(bes)) 
				{
					found = true;
				}
				input = reader.ReadLine();
			}
		}

		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			// Two service names match: the per-server name ending in the "bes" value, or the
			// single shared service name; every match adds its own set of buttons.
			if ((service["name"].ToString()=="BlackBerry Mobile Data Server " + bes) ||
				(service["name"].ToString()=="BlackBerry Mobile Data Service"))
			{
				// Stop and restart carry a confirmation prompt; start does not.
				bool started = (bool)service["Started"];
				if ( started ) 
				{
					form.AddPost(GetLocalString("Stop MDS"), CreateUrl(new MobileAdminCommand(DoBES35StopMDS), "bes", bes), "command=stopmds", GetLocalString("Stop MDS Confirm"));
					form.AddPost(GetLocalString("Restart MDS"), CreateUrl(new MobileAdminCommand(DoBES35RestartMDS), "bes", bes), "command=restartmds", GetLocalString("Restart MDS Confirm"));
				} 
				else 
				{
					form.AddPost(GetLocalString("Start MDS"), CreateUrl(new MobileAdminCommand(DoBES35StartMDS), "bes", bes), "command=startmds");
				}
			}
		}
		
		// The service set is queried again for the server service, with the same two-name
		// matching.
		services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if ((service["name"].ToString()=="BlackBerry Server " + bes) ||
				(service["name"].ToString()=="BlackBerry Enterprise Server"))
			{
				bool started = (bool)service["Started"];
				if ( started ) 
				{
					form.AddPost(GetLocalString("Stop BES"), CreateUrl(new MobileAdminCommand(DoBES35StopBES), "bes", bes), "command=stopbes", GetLocalString("Stop BES Confirm"));
					form.AddPost(GetLocalString("Restart BES"), CreateUrl(new MobileAdminCommand(DoBES35RestartBES), "bes", bes), "command=restartbes", GetLocalString("Restart BES Confirm"));
				} 
				else 
				{
					form.AddPost(GetLocalString("Start BES"), CreateUrl(new MobileAdminCommand(DoBES35StartBES), "bes", bes), "command=startbes");
				}
			}
		}


		// Users opens DisplayBES35Users for the same server.
		form.AddLink(GetLocalString("Users"), CreateUrl(new MobileAdminCommand(DisplayBES35Users), "bes", bes));
		form.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
		return form;
	}
	/// <summary>
	/// Starts the first MDS service whose name matches as in DisplayBES35Server and reports the
	/// outcome; only that first match is acted on.
	/// </summary>
	protected MobileAdminDocument DoBES35StartMDS()
	{
		string bes = Request.QueryString["bes"];
		
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if ((service["name"].ToString()=="BlackBerry Mobile Data Server " + bes) ||
				(service["name"].ToString()=="BlackBerry Mobile Data Service"))
			{
				// Win32_Service.StartService returns 0 on success; any other return code is shown
				// as a failure without its number.
				if ((uint)(service.InvokeMethod("StartService",null)) == 0)
				{
					LogAudit("Started the MDS");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Start MDS Success"), bes));
					// Clearing the cached server page makes the next visit re-read the service
					// state, so the start button turns into stop and restart.
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Start MDS Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				}
			}
		}

		// Reached only when no service name matched.
		return new XmlPopup(GetLocalString("MDS Service not found"));
	}
	/// <summary>
	/// Restarts the matching MDS service through ServiceRestarter, blocking this request for up to
	/// one minute, then reports its Success flag.
	/// </summary>
	protected MobileAdminDocument DoBES35RestartMDS()
	{
		string bes = Request.QueryString["bes"];
		
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if ((service["name"].ToString()=="BlackBerry Mobile Data Server " + bes) ||
				(service["name"].ToString()=="BlackBerry Mobile Data Service"))
			{
				// The name actually found is passed on, so whichever of the per-server or shared
				// names matched first is restarted.
				ServiceRestarter restarter = new ServiceRestarter(service["name"].ToString(), this); 
				restarter.RestartService(new TimeSpan(0, 1, 0));

				if (restarter.Success)
				{
					LogAudit("Restarted the MDS");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Restart MDS Success"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Restart MDS Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				}
			}
		}
		
		return new XmlPopup(GetLocalString("MDS Service not found"));
	}
	/// <summary>
	/// Stops the first matching MDS service; result handling mirrors DoBES35StartMDS.
	/// </summary>
	protected MobileAdminDocument DoBES35StopMDS()
	{
		string bes = Request.QueryString["bes"];
		
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if ((service["name"].ToString()=="BlackBerry Mobile Data Server " + bes) ||
				(service["name"].ToString()=="BlackBerry Mobile Data Service"))
			{
				// StopService uses the same 0-for-success return code.
				if ((uint)(service.InvokeMethod("StopService",null)) == 0)
				{
					LogAudit("Stopped the MDS");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Stop MDS Success"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Stop MDS Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				}
			}
		}

		return new XmlPopup(GetLocalString("MDS Service not found"));
	}

	/// <summary>
	/// Starts the first service matching the per-server name or the shared server service name,
	/// mirroring the MDS handlers.
	/// </summary>
	protected MobileAdminDocument DoBES35StartBES()
	{
		string bes = Request.QueryString["bes"];
		
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if ((service["name"].ToString()=="BlackBerry Server " + bes) ||
				(service["name"].ToString()=="BlackBerry Enterprise Server"))
			{
				if ((uint)(service.InvokeMethod("StartService",null)) == 0)
				{
					LogAudit("Started the BES");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Start BES Success"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Start BES Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				}
			}
		}

		return new XmlPopup(GetLocalString("BES Service not found"));
	}
	/// <summary>
	/// Restarts the matching server service with the same one-minute ServiceRestarter wait used for
	/// MDS.
	/// </summary>
	protected MobileAdminDocument DoBES35RestartBES()
	{
		string bes = Request.QueryString["bes"];
		
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if ((service["name"].ToString()=="BlackBerry Server " + bes)||
				(service["name"].ToString()=="BlackBerry Enterprise Server"))
			{
				ServiceRestarter restarter = new ServiceRestarter(service["name"].ToString(), this); 
				restarter.RestartService(new TimeSpan(0, 1, 0));

				if (restarter.Success)
				{
					LogAudit("Restarted the BES");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Restart BES Success"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Restart BES Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				}
			}
		}
		
		return new XmlPopup(GetLocalString("BES Service not found"));
	}
	/// <summary>
	/// Stops the matching server service; success and failure both clear the server page from the
	/// cache.
	/// </summary>
	protected MobileAdminDocument DoBES35StopBES()
	{
		string bes = Request.QueryString["bes"];
		
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if ((service["name"].ToString()=="BlackBerry Server " + bes) ||
				(service["name"].ToString()=="BlackBerry Enterprise Server"))
			{
				if ((uint)(service.InvokeMethod("StopService",null)) == 0)
				{
					LogAudit("Stopped the BES");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Stop BES Success"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Stop BES Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes));
					return popup;
				}
			}
		}

		return new XmlPopup(GetLocalString("BES Service not found"));
	}

	/// <summary>
	/// Lists the users the 3.5 client reports for one server, each linking to DisplayBES35User with
	/// server, user name and PIN. A null client output returns null instead of a page.
	/// </summary>
	protected MobileAdminDocument DisplayBES35Users()
	{
		string bes = Request.QueryString["bes"];
		XmlList list = new XmlList(
			String.Format(GetLocalString("User List Title"), bes),
			true, Request, 40, true, null, "bes.png"
			);

		// -l prints a section headed by a "Users currently on" line, followed by one block per
		// user.
		string output = RunUserAdminClient35("-n " + ServerName + " -s \"" + StripQuotes(bes) + "\" -l");
		if (output != null) {
			StringReader reader = new StringReader(output);
			string input = reader.ReadLine();
			bool found = false;
			while (input != null) 
			{
				// A user block starts with an unindented line that is neither a client banner nor
				// a "(null" placeholder; indented lines belong to the previous user and fail the
				// first-character test.
				if (input.Length > 0 && found != false && input[0] > ' ' && !input.ToLower().StartsWith("bbuseradminclient") && !input.StartsWith("(null")) 
				{
					// The two lines after the name are skipped and the third holds the PIN after
					// its colon; GetBES35UserDN reads the same layout and takes the DN from the
					// first of these lines.
					reader.ReadLine();
					reader.ReadLine();
					string s = reader.ReadLine();
					// Everything after the first colon is kept, including any leading space: "PIN:
					// ABC" gives " ABC".
					s = s.Substring(s.IndexOf(':')+1);
					list.AddItem(input, CreateUrl(new MobileAdminCommand(DisplayBES35User), "bes", bes, "user", input, "pin", s), "usr.png");
				}
				else if (input.StartsWith("Users currently on"))
				{
					found = true;
				}
				input = reader.ReadLine();
			}

			if (!list.Empty) 
			{
				// The delete action posts command=deleteuser, which DisplayBES35User dispatches to
				// DoBES35DeleteUser with the user and PIN from the item URL.
				list.AddPost(GetLocalString("Delete"), null, "command=deleteuser", GetLocalString("Delete User Confirm"));
				list.AddLink(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(DisplayBES35AddUser), "bes", bes));
				list.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes), "cancel");
				return list;
			} 
			else 
			{
				XmlForm form = new XmlForm(String.Format(GetLocalString("User List Title"), bes));
				// The no-users label is a literal, not looked up through GetLocalString.
				form.AddLabel("<No Users>");
				form.AddLink(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(DisplayBES35AddUser), "bes", bes));
				form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES35Server), "bes", bes), "cancel");
				return form;
			}
		}
		return null;
	}
	/// <summary>
	/// Collects a name fragment for DoBES35AddUser, which resolves it in the directory.
	/// </summary>
	protected MobileAdminDocument DisplayBES35AddUser()
	{
		string bes = Request.QueryString["bes"];
		XmlForm form = new XmlForm(GetLocalString("Add User"));
		form.AddTextfield(GetLocalString("User name"), "", true);
		form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES35Users), "bes", bes), "cancel");
		form.AddSubmit(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(DoBES35AddUser), "bes", bes));
		return form;
	}
	/// <summary>
	/// Adds a user in two steps. A post with a name fragment searches the directory and either adds
	/// the single match or returns a selection list; a post carrying a chosen directory path under
	/// the localized "Select Add User" key goes straight to BES35AddUser.
	/// </summary>
	protected MobileAdminDocument DoBES35AddUser()
	{
		string bes = Request.QueryString["bes"];
		string userName = Request.Form[GetLocalString("Select Add User")];
		string userNameAttr = Request.Form[GetLocalString("User name")];
		if ( userName == null ) {
			XmlList list = new XmlList(GetLocalString("Select Add User"), true, Request, 40, false);
			// The directory search needs a domain controller; without one the page stops here.
			string domainController = GetDomainController();
			if (domainController == null)
			{
				return new XmlPopup("Could not find Domain Controller.");
 			}
			DirectoryEntry root = new DirectoryEntry("LDAP://" + domainController, ConnectAsUsername, ConnectAsPassword);
			// anr performs ambiguous name resolution, so the fragment is matched against several
			// naming attributes at once; only the two attributes used below are loaded.
			DirectorySearcher search = new DirectorySearcher(root, "(&(objectClass=user)(anr="+userNameAttr+"))");
			search.PropertiesToLoad.Add("legacyExchangeDN");
			search.PropertiesToLoad.Add("displayName");
			SearchResultCollection result = search.FindAll();
			try {
			if ( result.Count == 0 ) {
				return new XmlPopup(GetLocalString("No Users Found"));
			}
			
			// A single match is added at once, provided it has a legacyExchangeDN that is not the
			// "ADCDisabledMail" marker.
			if ( result.Count == 1 ) {
				using (DirectoryEntry entry = result[0].GetDirectoryEntry())
				if ( entry.Properties.Contains("legacyExchangeDN") && 
						entry.Properties["legacyExchangeDN"].Count > 0 &&
						!entry.Properties["legacyExchangeDN"][0].Equals("ADCDisabledMail")) {
					return BES35AddUser(bes, entry.Path);
				} else {
					return new XmlPopup(GetLocalString("No Users Found"));
				}
			}
			
			// With several matches each usable entry becomes a selectable item whose value is its
			// directory path.
			foreach (SearchResult sr in result)
			{
				using (DirectoryEntry r = sr.GetDirectoryEntry())
				try 
				{
					// An entry that throws a COMException while its properties are read is dropped
					// silently, so one unreadable entry does not lose the whole list.
					if ( r.Properties.Contains("legacyExchangeDN") && 
						r.Properties["legacyExchangeDN"].Count > 0 &&
						!r.Properties["legacyExchangeDN"][0].Equals("ADCDisabledMail")) {
						string displayName = (String) r.Properties["displayName"][0];
						// Entries whose display name starts with "SystemMailbox{" are left out of
						// the list.
						if (!displayName.StartsWith("SystemMailbox{")) {
							list.AddItem(displayName, null, "usr.png", r.Path);
						}
					}
				} 
				catch (System.Runtime.InteropServices.COMException)
				{
				}				
			}
			
			list.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES35AddUser), "bes", bes), "cancel");
			list.AddSubmit(GetLocalString("Add"));
			return list;
			} finally {
				result.Dispose();
				search.Dispose();
				root.Dispose();
			}
		} else { 
			return BES35AddUser(bes, userName);
		}
	}
	
	/// <summary>
	/// Binds to the given directory path with the connect-as credentials, reads the display name
	/// and legacyExchangeDN, and passes the DN to the client's -a switch. Any exception, such as a
	/// bind failure or a missing displayName, becomes an "Add User Failure" popup carrying its
	/// message.
	/// </summary>
	private MobileAdminDocument BES35AddUser(string bes, string userName) {
		try
		{
			DirectoryEntry usr = new DirectoryEntry(userName, ConnectAsUsername, ConnectAsPassword);
			string userDisplayName = (string)usr.Properties["displayName"][0];

			// An absent, empty or zero-length DN is rejected before the client runs.
			if ( usr.Properties["legacyExchangeDN"] == null ||
				usr.Properties["legacyExchangeDN"].Count == 0 ||
				usr.Properties["legacyExchangeDN"][0].ToString().Length == 0 ) {
				return new XmlPopup(String.Format(GetLocalString("Add User Failure"), "Exchange DN for user not found."));
			}

			string legacyExchangeDN = usr.Properties["legacyExchangeDN"][0].ToString();

			string output = RunUserAdminClient35("-n " + ServerName + " -s \"" + StripQuotes(bes) + "\" -a \"" + legacyExchangeDN + "\"");

			// Success is judged only by the absence of "Error Code:" in the client output.
			if (output.IndexOf("Error Code:") == -1) 
			{
				LogAudit("Added user: " + userDisplayName);
				// The popup leads back to the user list and clears its cached copy so the new user
				// shows up.
				XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Add User Success"), userDisplayName), CreateUrl(new MobileAdminCommand(DisplayBES35Users), "bes", bes));
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Users), "bes", bes));
				return popup;
			}

			return new XmlPopup(String.Format(GetLocalString("Add User Failure"), "Error running bbuseradmin: " + output));
		}
		catch (Exception e)
		{
			return new XmlPopup(String.Format(GetLocalString("Add User Failure"), e.Message));
		}
	}
	/// <summary>
	/// Shows one 3.5 user, matched by name and PIN in the -u listing. On POST it instead dispatches
	/// the enable-MDS, disable-MDS and delete commands posted from this page or the user list.
	/// </summary>
	protected MobileAdminDocument DisplayBES35User()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string pin = Request.QueryString["pin"];

		if (IsPost())
		{
			string cmd = Request.Form["command"];
			if (cmd.Equals("enablemds"))
			{
				return DoBES35EnableMDS(bes, user, pin);
			}
			if (cmd.Equals("disablemds"))
			{
				return DoBES35DisableMDS(bes, user, pin);
			}
			if (cmd.Equals("deleteuser"))
			{
				return DoBES35DeleteUser(bes, user, pin);
			}
			// An unknown command yields no page.
			return null;
		}

		// -u prints every user with a fixed sequence of "label: value" lines; nothing filters by
		// user, so the loop scans for the name.
		string output = RunUserAdminClient35("-n " + ServerName + " -s \"" + StripQuotes(bes) + "\" -u");
		if (output != null) 
		{
			StringReader reader = new StringReader(output);
			string input = reader.ReadLine();
			while (input != null) 
			{
				// A prefix match on the name is confirmed by checking that the next line's PIN
				// value starts with the PIN from the query string, so users whose names share a
				// prefix are told apart by PIN.
				if (input.StartsWith(user))
				{
					string foundPin = GetItemValue(reader.ReadLine());
					if (foundPin.StartsWith(pin)) {
						XmlForm form = new XmlForm(String.Format(GetLocalString("User Info Title"), user));
						form.AddLabel(GetLocalString("Name"), user);
						// The device type line comes right after the PIN but is added to the form
						// last.
						string deviceType = GetItemValue(reader.ReadLine());
						form.AddLabel(GetLocalString("PIN"), foundPin);
						form.AddLabel(GetLocalString("Redirection"), GetItemValue(reader.ReadLine()));
						form.AddLabel(GetLocalString("Message Server"), GetItemValue(reader.ReadLine()));
						form.AddLabel(GetLocalString("Forwarded"), GetItemValue(reader.ReadLine()));
						form.AddLabel(GetLocalString("Sent"), GetItemValue(reader.ReadLine()));
						form.AddLabel(GetLocalString("Pending"), GetItemValue(reader.ReadLine()));
						// Two lines of the block are not shown; the line after them is the status.
						reader.ReadLine();
						reader.ReadLine();
						form.AddLabel(GetLocalString("Status"), GetItemValue(reader.ReadLine()));
						// Four more lines are skipped to reach the MDS line.
						reader.ReadLine();
						reader.ReadLine();
						reader.ReadLine();
						reader.ReadLine();
						string mdsStatus = GetItemValue(reader.ReadLine());
						form.AddLabel(GetLocalString("Mobile Data Service"), mdsStatus);
						form.AddLabel(GetLocalString("OTA Calendar"), GetItemValue(reader.ReadLine()));
						form.AddLabel(GetLocalString("IT Policy Label"), GetItemValue(reader.ReadLine()));
						form.AddLabel(GetLocalString("Policy Status"), GetItemValue(reader.ReadLine()));
						form.AddLabel(GetLocalString("Device Type"), deviceType);

						// Only the exact value "Enabled" offers disabling; anything else offers
						// enabling. The post returns to this page with command set, using the PIN
						// as read from the client.
						if ( mdsStatus.Equals("Enabled") ) {
							form.AddPost(GetLocalString("Disable Mobile Data Service"), CreateUrl(new MobileAdminCommand(DisplayBES35User), "bes", bes, "user", user, "pin", foundPin), "command=disablemds");
						} else {
							form.AddPost(GetLocalString("Enable Mobile Data Service"), CreateUrl(new MobileAdminCommand(DisplayBES35User), "bes", bes, "user", user, "pin", foundPin), "command=enablemds");
						}
						form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES35Users), "bes", bes), "cancel");
						return form;
					}
				}
				input = reader.ReadLine();
			}
		}

		// Reached when the output is null or no block matches both name and PIN.
		Response.StatusCode = 400;
		return new XmlPopup(String.Format(GetLocalString("User Not Found"), user, pin));
	}
	/// <summary>
	/// Enables MDS for one 3.5 user by DN, then restarts the user-admin service in the background.
	/// </summary>
	private MobileAdminDocument DoBES35EnableMDS(string besName, string userName, string userPin)
	{
		// operation only works with DN, so get DN for user
		string userDN = GetBES35UserDN(besName, userName, userPin);
		string cmd = "-n " + ServerName + " -s \"" + StripQuotes(besName) + "\" -me \"" + userDN + "\"";
		
		string output = RunUserAdminClient35(cmd);
		// A usage message means the installed client does not accept the MDS switch.
		if (output.IndexOf("Usage:") >= 0)
			return new XmlPopup(GetLocalString("BBUserAdminClient does not support mds"));
			
		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Enabled MDS user: " + userName);
			// The restart is started asynchronously and not awaited; the popup is returned right
			// away.
			RestartBESUserAdminService();
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Enabled MDS"), userName));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35User), "bes", besName, "user", userName, "pin", userPin));
			return popup;
		}

		return new XmlPopup(output);
	}
	/// <summary>
	/// Same flow as DoBES35EnableMDS with the disable switch; the DN lookup runs inline inside the
	/// command string.
	/// </summary>
	private MobileAdminDocument DoBES35DisableMDS(string besName, string userName, string userPin)
	{
		string output = RunUserAdminClient35("-n " + ServerName + " -s \"" + StripQuotes(besName) + "\" -md \"" + GetBES35UserDN(besName, userName, userPin) + "\"");

		if (output.IndexOf("Usage:") >= 0)
			return new XmlPopup(GetLocalString("BBUserAdminClient does not support mds"));
		
		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Disabled MDS user: " + userName);
			RestartBESUserAdminService();
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Disabled MDS"), userName));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35User), "bes", besName, "user", userName, "pin", userPin));
			return popup;
		}

		return new XmlPopup(output);
	}
	
	/// <summary>
	/// Looks up the service under the older name only and restarts it through AsyncRestartService;
	/// called after each MDS change.
	/// </summary>
	private void RestartBESUserAdminService() 
	{
		ManagementObject service = GetManagementObject("select * from Win32_Service where Name = 'BBUserAdminService'");
		ServiceRestarter restarter = new ServiceRestarter(service["name"].ToString(), this);
		restarter.AsyncRestartService();
	}
		
	/// <summary>
	/// Deletes a 3.5 user by DN and clears both the user page and the user list from the cache.
	/// </summary>
	private MobileAdminDocument DoBES35DeleteUser(string besName, string userName, string userPin)
	{
		string output = RunUserAdminClient35("-n " + ServerName + " -s \"" + StripQuotes(besName) + "\" -d \"" + GetBES35UserDN(besName, userName, userPin) + "\"");

		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Deleted user: " + userName);
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Delete Success"), userName), CreateUrl(new MobileAdminCommand(DisplayBES35Users), "bes", besName));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35User), "bes", besName, "user", userName, "pin", userPin));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES35Users), "bes", besName));
			return popup;
		}

		return new XmlPopup(String.Format(GetLocalString("Delete Failure"), userName));
	}

	/// <summary>
	/// Finds a user's DN in the -l listing: the name line must equal strUser exactly, the next line
	/// holds the DN after its colon, one line is skipped, and the following line's text after its
	/// colon must equal strPin. For "user1", "DN:/o=x/cn=user1", a skipped line, "PIN:ABC" and
	/// strPin "ABC", it returns "/o=x/cn=user1"; no match returns null.
	/// </summary>
	private string GetBES35UserDN(string bes, string strUser, string strPin) 
	{
		string output = RunUserAdminClient35("-n " + ServerName + " -s \"" + StripQuotes(bes) + "\" -l");
		if (output != null) 
		{
			StringReader reader = new StringReader(output);
			string s = reader.ReadLine();
			while (s != null)
			{
				if (s.Equals(strUser))
				{
					string dn = reader.ReadLine();

					// skip to pin
					reader.ReadLine();

					string pin = reader.ReadLine();
					pin = pin.Substring(pin.IndexOf(':')+1);
					if (pin.Equals(strPin))
						return dn.Substring(dn.IndexOf(':')+1);
				}
				s = reader.ReadLine();
			}
		}
		return null;
	}
	/// <summary>
	/// Returns the text starting two characters after the first colon, skipping ": ": "Status:
	/// Running" gives "Running". A null line, as ReadLine gives past the end of output, gives "".
	/// </summary>
	private string GetItemValue(string line) {
		return line == null ? "" : line.Substring(line.IndexOf(':')+2);
	}
	/// <summary>
	/// Runs the 3.5 client with -i for all servers and turns its output into one BES35Status per
	/// server; a null output gives an empty array.
	/// </summary>
	private BES35Status[] getBESStatus35()
	{
		string output = RunUserAdminClient35("-n " + ServerName + " -i");
		ArrayList myArrayList = new ArrayList();
		if ( output != null )
		{
			// The raw client output is written to the Windows event log on every call.
			EventLog.WriteEntry("Quamelor Mobile Admin", output);
			StringReader reader = new StringReader(output);
			// Six leading lines come before the first server name and are discarded.
			reader.ReadLine();
			reader.ReadLine();
			reader.ReadLine();
			reader.ReadLine();
			reader.ReadLine();
			reader.ReadLine();
			string s = reader.ReadLine();
			// Each server block is a name line, eleven "label: value" lines read in the order of
			// the BES35Status fields, and one separator line; a line containing "finished" or the
			// end of output stops the loop.
			while ( s!= null && s.IndexOf("finished") < 0 )
			{
				BES35Status mystatus = new BES35Status();
				mystatus.besName = s;
				mystatus.serviceStatus = GetItemValue(reader.ReadLine());
				mystatus.srpStatus = GetItemValue(reader.ReadLine());
				mystatus.userCount = GetItemValue(reader.ReadLine());
				mystatus.forwarded = GetItemValue(reader.ReadLine());
				mystatus.sent = GetItemValue(reader.ReadLine());
				mystatus.pending = GetItemValue(reader.ReadLine());
				mystatus.filtered = GetItemValue(reader.ReadLine());
				mystatus.expired = GetItemValue(reader.ReadLine());
				mystatus.externalServices = GetItemValue(reader.ReadLine());
				mystatus.PID = GetItemValue(reader.ReadLine());
				myArrayList.Add(mystatus);
				reader.ReadLine();
				s = reader.ReadLine();
			}
			// The ArrayList holds only BES35Status objects, so the typed array conversion
			// succeeds.
			return (BES35Status[])myArrayList.ToArray(System.Type.GetType("Quamelor.MobileAdmin.BES35Status"));
		} 
		return new BES35Status[0];
	}

	/// <summary>
	/// Runs BBUserAdminClient.exe with args in the folder of the older user-admin service's
	/// executable and returns its output. Any failure, including the service not being found, is
	/// rethrown with the localized "BBAdmin Error" prefix.
	/// </summary>
	private string RunUserAdminClient35(string args) 
	{
		ManagementObject mo = GetManagementObject("select * from Win32_Service where Name = 'BBUserAdminService'");
		try
		{
			string serviceExecutable = (string) mo["PathName"];
			if (serviceExecutable.StartsWith("\"")) {
				serviceExecutable = serviceExecutable.Substring(1);
			}
			if (serviceExecutable.EndsWith("\"")) {
				serviceExecutable = serviceExecutable.Substring(0, serviceExecutable.Length - 1);
			}
			// The working directory keeps its trailing backslash: "C:\Svc\Admin.exe" gives
			// "C:\Svc\".
			string currentDir = serviceExecutable.Substring(0, serviceExecutable.LastIndexOf('\\')+1);
			string remoteDir = (string) currentDir.Clone();
			string shareDir = "\\\\" + ServerName + "\\" + remoteDir.Replace(':', '$');

			string process = "BBUserAdminClient.exe " + args;
			string output = runProgram(process, currentDir);
			return output;
		}
		catch (Exception e)
		{
			throw new Exception(GetLocalString("BBAdmin Error") + ": " + e.Message); 
		}
	}
	/// <summary>
	/// Entry page for 4.x: requires a stored client password, checks that a configured local client
	/// exists, and lists servers from "-stats -servers", turning known client error texts into
	/// specific popups.
	/// </summary>
	protected MobileAdminDocument DisplayBES4HomePage()
	{
		string pass = CurrentUserInfo.GetProperty(ServerName, "BESPassword", true);
		// Without a saved password the client cannot run, so the password form is shown instead.
		if (pass == null || pass.Trim().Length == 0)
		{
			return DisplayBES4Password();
		} 
		
		try
		{
			// When LocalBRKPath is configured the client must exist there, since
			// RunUserAdminClient4 then runs it from that folder.
			if (MobileAdminSettings.Instance.BrkPath != null && MobileAdminSettings.Instance.BrkPath != "" 
				&& !System.IO.File.Exists(Path.Combine(MobileAdminSettings.Instance.BrkPath, "BESUserAdminClient.exe")))
			{
				Response.StatusCode = 400;
				return new XmlPopup("BESUserAdminClient.exe cannot be found at " + MobileAdminSettings.Instance.BrkPath + ". Check the Mobile Admin registry setting LocalBRKPath", ServerHomePage);
			}

			// The first run leaves stderr out, so a successful listing contains only the
			// comma-separated rows.
			string output = RunUserAdminClient4("-stats -servers", false);
			string[] lines = output.Split('\n');
			// Empty output or a lone header line means something failed; the command runs again
			// with stderr merged so the error text can be matched below, most specific checks
			// first.
			if ( output.Trim().Length == 0 || lines.Length < 2 ) {
				output = RunUserAdminClient4("-stats -servers", true);
				if (output.IndexOf("Initialize failed") >= 0) {
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("Invalid BRK DLL"), ServerHomePage);
				}
				// A password rejection removes the stored password, so the next visit to this page
				// asks for it again.
				if (output.ToLower().IndexOf("invalid") >= 0 && output.ToLower().IndexOf("password") >= 0)
				{
					CurrentUserInfo.RemoveProperty(ServerName, "BESPassword");
					CurrentUserInfo.Save();
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("Invalid password"), CreateUrl(new MobileAdminCommand(DisplayBES4Password)));
				}
				if (output.IndexOf("Please check the following") >= 0 ) {
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("BRK not running", ServerName), ServerHomePage);
				}
				if (output.IndexOf("MAPILOGON failed") >= 0 ) {
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("BRK mapi failed", ServerName), ServerHomePage);
				}
				if (output.IndexOf("Error Code: -55") >= 0 || output.ToLower().IndexOf("Unable to determine client role".ToLower()) >= 0) {
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("must assign user role"), ServerHomePage);
				}
				if (output.IndexOf("Error Code: -65") >= 0 || output.ToLower().IndexOf("Client verification failed".ToLower()) >= 0) {
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("Client verification failed"), ServerHomePage);
				}
				// The error is cut from "Error Code:" through the next ")": "failed (Error Code:
				// -12)" gives "Error Code: -12)". Without a closing parenthesis after it the
				// computed length is zero or negative and "unknown error" is shown.
				if (output.IndexOf("Error Code:") >= 0 ) {
					int idx = output.IndexOf("Error Code:");
					int len = output.IndexOf(")", idx) - idx + 1;
					string errorCode;
					if ( len <= 0 ) {
						errorCode = "unknown error";
					} else {
						errorCode = output.Substring(idx, len);
					}
					Response.StatusCode = 400;
					return new XmlPopup(errorCode, ServerHomePage);
				}
				// This is the command shell's message when the client executable cannot be
				// started.
				if (output.IndexOf("is not recognized as an internal or external command") != -1) {
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("BRK UserAdminClient not found"), ServerHomePage);
				}
				// Unrecognized output is shown raw.
				Response.StatusCode = 400;			
				return new XmlPopup(output, ServerHomePage);
			} else {
				XmlList list = new XmlList(
					String.Format(GetLocalString("Title"), ServerName),
					true, Request, 40, true, null, "bes.png"
					);
				// A line is skipped when it already occurs inside the concatenation of earlier
				// lines, so repeated rows appear once; a line contained in an earlier one is
				// skipped as well.
				string foundBESServers = "";
				// Index 0 is the header row.
				for ( int i = 1; i < lines.Length; i++ )
				{
					if ( foundBESServers.IndexOf(lines[i]) == -1 ) {
						foundBESServers = foundBESServers + lines[i];
						string line = lines[i];
						string[] temps = line.Split(',');
						// Each row starts with the server name and its status; rows with fewer
						// than two fields, such as a trailing empty line, are ignored.
						if ( temps.Length >= 2 ) {
							list.AddItem(temps[0] + " (" + temps[1] + ")", CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", temps[0]), "comp.png");
						}
					}
				}

				if (list.Empty) {
					XmlForm form = new XmlForm(String.Format(GetLocalString("Title"), ServerName));
					form.AddLabel(GetLocalString("No Servers"));
					form.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
					return form;
				} else {
					list.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
					return list;
				}
			}
		}
		catch (Exception e)
		{
			// Any exception, including those RunUserAdminClient4 throws, is logged at debug level
			// and shown with its stack trace.
			LogAudit("Exception:" + e.Message + e.StackTrace, MobileAdminSettings.LogLevelEnum.Debug );
			Response.StatusCode = 400;
			return new XmlPopup(e.Message + e.StackTrace, ServerHomePage);
		}
	}
	/// <summary>
	/// Asks for the client password, which DoBES4Password saves under "BESPassword". The status
	/// code is 400 even though a form is returned.
	/// </summary>
	protected MobileAdminDocument DisplayBES4Password()
	{
		Response.StatusCode = 400;
		XmlForm form = new XmlForm(GetLocalString("Password Title"));
		form.AddLabel(GetLocalString("Password Description"));
		form.AddPassword(GetLocalString("Password"), "", true);
		form.AddSubmit(GetLocalString("Save"), CreateUrl(new MobileAdminCommand(DoBES4Password)), GetLocalString("Saving password"));
		form.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
		return form;
	}
	/// <summary>
	/// Saves the password first because RunUserAdminClient4 reads it from CurrentUserInfo, then
	/// runs a test listing and removes the password again if the client rejects it.
	/// </summary>
	protected MobileAdminDocument DoBES4Password()
	{
		CurrentUserInfo.SetProperty(ServerName, "BESPassword", Request.Form[GetLocalString("Password")].Trim(), true);
		CurrentUserInfo.Save();
		// The output is lowercased here, so the check below matches "Invalid Password" in any
		// letter case.
		string output = RunUserAdminClient4("-stats -servers", true).ToLower();
		if (output.ToLower().IndexOf("invalid") >= 0 && output.ToLower().IndexOf("password") >= 0)
		{
			CurrentUserInfo.RemoveProperty(ServerName, "BESPassword");
			CurrentUserInfo.Save();
			return new XmlPopup(GetLocalString("Invalid password"), CreateUrl(new MobileAdminCommand(DisplayBES4Password)));
		}
		return new XmlPopup(GetLocalString("Password saved"), CreateUrl(new MobileAdminCommand(DisplayBES4HomePage)));
	}
	/// <summary>
	/// Shows one 4.x server's statistics row, MDS service controls and links to the user pages for
	/// that server.
	/// </summary>
	protected MobileAdminDocument DisplayBES4Server()
	{
		string bes = Request.QueryString["bes"];

		XmlForm form = new XmlForm(String.Format(GetLocalString("BES Title"), bes, ServerName), "bes_srv.png");

		string output = RunUserAdminClient4("-stats -b \"" + StripQuotes(bes) + "\"", true);
		// Error -55 or the matching text means the account has no role assigned on the server.
		if (output.IndexOf("Error Code: -55") >= 0 || output.ToLower().IndexOf("Unable to determine client role".ToLower()) >= 0 ) {
			Response.StatusCode = 400;
			return new XmlPopup(GetLocalString("must assign user role"), ServerHomePage);
		}

		string[] lines = output.Split('\n');
		// A single line means no row came back for that server name.
		if ( lines.Length < 2 ) {
			Response.StatusCode = 400;
			return new XmlPopup(GetLocalString("Invalid BRK BES Name", bes));
		}
		// The row after the header is split on commas; index 0 is the server name and indices 1 to
		// 10 are shown in order.
		string serverStats = lines[1];
		string[] temps = serverStats.Split(',');
		form.AddLabel(GetLocalString("Server Status"), temps[1]);
		form.AddLabel(GetLocalString("SRP Status"), temps[2]);
		form.AddLabel(GetLocalString("Num Users"), temps[3]);
		form.AddLabel(GetLocalString("Forwarded"), temps[4]);
		form.AddLabel(GetLocalString("Sent"), temps[5]);
		form.AddLabel(GetLocalString("Pending"), temps[6]);
		form.AddLabel(GetLocalString("Filtered"), temps[7]);
		form.AddLabel(GetLocalString("Expired"), temps[8]);
		form.AddLabel(GetLocalString("Mobile Data Services"), temps[9]);
		form.AddLabel(GetLocalString("PID"), temps[10]);

		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			// Only the shared MDS service name is checked on 4.x, and the loop stops at the first
			// match.
			if (service["name"].ToString()=="BlackBerry Mobile Data Service")
			{
				bool started = (bool)service["Started"];
				if ( started ) 
				{
					form.AddPost(GetLocalString("Stop MDS"), CreateUrl(new MobileAdminCommand(DoBES4StopMDS), "bes", bes), "command=stopmds", GetLocalString("Stop MDS Confirm"));
					form.AddPost(GetLocalString("Restart MDS"), CreateUrl(new MobileAdminCommand(DoBES4RestartMDS), "bes", bes), "command=restartmds", GetLocalString("Restart MDS Confirm"));
				} 
				else 
				{
					form.AddPost(GetLocalString("Start MDS"), CreateUrl(new MobileAdminCommand(DoBES4StartMDS), "bes", bes), "command=startmds");
				}
				break;
			}
		}
		
		// "prev" tells DisplayBES4AddUser and DoBES4AddUser to lead back to this page instead of
		// the user list.
		form.AddLink(GetLocalString("Add user"), CreateUrl(new MobileAdminCommand(DisplayBES4AddUser), "bes", bes, "prev", "DisplayBES4Server"));
		form.AddLink(GetLocalString("Open user"), CreateUrl(new MobileAdminCommand(DisplayBES4OpenUser), "bes", bes));
		form.AddLink(GetLocalString("List users"), CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes));
		form.AddLink(GetLocalString("Find users"), CreateUrl(new MobileAdminCommand(DisplayBES4FindUsers), "bes", bes));

		form.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
		return form;
	}
	/// <summary>
	/// Collects a user name and submits it to DisplayBES4User with command=open, which makes its
	/// error popup and Back link return here.
	/// </summary>
	protected MobileAdminDocument DisplayBES4OpenUser()
	{
		string bes = Request.QueryString["bes"];

		XmlForm form = new XmlForm(GetLocalString("Open user on", bes), "bes.png");
		form.AddSubmit(GetLocalString("Open user"), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "command", "open"));
		form.AddTextfield(GetLocalString("User name"), "", true);
		form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
		
		return form;
	}
	/// <summary>
	/// Collects a search term for DoBES4SearchUsers; its Back link returns to the user list.
	/// </summary>
	protected MobileAdminDocument DisplayBES4SearchUsers()
	{
		string bes = Request.QueryString["bes"];

		XmlForm form = new XmlForm(GetLocalString("Search Users on", bes), "bes.png");
		form.AddSubmit(GetLocalString("Search"), CreateUrl(new MobileAdminCommand(DoBES4SearchUsers), "bes", bes));
		form.AddTextfield(GetLocalString("User name"), "", true);
		form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes));
		
		return form;
	}
	/// <summary>
	/// Filters the server's user list by a case-insensitive substring of the user name through
	/// SearchBES4Users; no hits give a popup back to the search form.
	/// </summary>
	protected MobileAdminDocument DoBES4SearchUsers()
	{
		string bes = Request.QueryString["bes"];
		string userName = Request.Form[GetLocalString("User name")];

		XmlList list = new XmlList(
			String.Format(GetLocalString("Search Result List Title"), userName, bes),
			true, Request, 40, true, null, "bes.png"
			);
		
		list = SearchBES4Users(list, userName, bes);
		list.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4SearchUsers), "bes", bes), "cancel");

		if (list.Empty) {
			string msg = String.Format(GetLocalString("Search No Users Found"), userName);
			return new XmlPopup(msg, CreateUrl(new MobileAdminCommand(DisplayBES4SearchUsers), "bes", bes));
		} else {
			return list;
		}
	}
	
	/// <summary>
	/// Starts the shared MDS service; on 4.x the "bes" value appears only in messages and in the
	/// page URL whose cache is cleared.
	/// </summary>
	protected MobileAdminDocument DoBES4StartMDS()
	{
		string bes = Request.QueryString["bes"];
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if (service["name"].ToString()=="BlackBerry Mobile Data Service")
			{
				// As on 3.5, a return code of 0 means started.
				if ((uint)(service.InvokeMethod("StartService",null)) == 0)
				{
					LogAudit("Started the MDS");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Start MDS Success"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Start MDS Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
					return popup;
				}
			}
		}

		return new XmlPopup(GetLocalString("MDS Service not found"));
	}
	/// <summary>
	/// Restarts the shared MDS service, waiting up to one minute through ServiceRestarter.
	/// </summary>
	protected MobileAdminDocument DoBES4RestartMDS()
	{
		string bes = Request.QueryString["bes"];
		
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if (service["name"].ToString()=="BlackBerry Mobile Data Service")
			{
				ServiceRestarter restarter = new ServiceRestarter(service["name"].ToString(), this); 
				restarter.RestartService(new TimeSpan(0, 1, 0));

				if (restarter.Success)
				{
					LogAudit("Restarted the MDS");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Restart MDS Success"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Restart MDS Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
					return popup;
				}
			}
		}
		
		return new XmlPopup(GetLocalString("MDS Service not found"));
	}
	/// <summary>
	/// Stops the shared MDS service; the 0 return code decides success.
	/// </summary>
	protected MobileAdminDocument DoBES4StopMDS()
	{
		string bes = Request.QueryString["bes"];
		
		ManagementObjectCollection services = GetManagementObjectSet("select * from Win32_Service");
		foreach (ManagementObject service in services)
		{
			if (service["name"].ToString()=="BlackBerry Mobile Data Service")
			{
				if ((uint)(service.InvokeMethod("StopService",null)) == 0)
				{
					LogAudit("Stopped the MDS");
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Stop MDS Success"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
					return popup;
				} 
				else
				{
					XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Stop MDS Failure"), bes));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
					return popup;
				}
			}
		}

		return new XmlPopup(GetLocalString("MDS Service not found"));
	}
	/// <summary>
	/// Lists a 4.x server's users through GetBES4Users, which uses SNMP when enabled and the client
	/// otherwise; an empty list gives a popup back to the server page.
	/// </summary>
	protected MobileAdminDocument DisplayBES4Users()
	{
		string bes = Request.QueryString["bes"];
		XmlList list = new XmlList(
			String.Format(GetLocalString("User List Title"), bes),
			true, Request, 40, true, null, "bes.png"
			);

		list = GetBES4Users(list, bes);

		if (list.Empty) {
			Response.StatusCode = 400;
			return new XmlPopup(GetLocalString("No Users Found"), CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
		}
		else {
			// The delete action posts command=deleteuser, which DisplayBES4User dispatches to
			// DoBES4DeleteUser.
			list.AddPost(GetLocalString("Delete"), null, "command=deleteuser", GetLocalString("Delete User Confirm"));
			list.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes), "cancel");
			return list;
		}
	}

	/// <summary>
	/// Realigns a user row whose values contain commas so its indices line up with the header's
	/// numFields columns. A quoted first field containing a comma is rejoined first; further
	/// surplus pieces are merged into field 1 while field 2 does not start with "/", and any
	/// surplus left is merged into field 2. The array keeps its length and shifting leaves the last
	/// entries duplicated, so callers read only by index.
	/// </summary>
	protected string[] FixBRKUserStatsOutput(string line, int numFields)
	{
		string[] fields = line.Split(',');
		// Number of surplus pieces caused by embedded commas.
		int numFieldsExtra = fields.Length - numFields;
		// Takes the quoted first value with both quotes: for a row starting with "A, B" in quotes,
		// the closing quote is found at index 5 and those 6 characters are returned.
		string firstField = line.Substring(line.IndexOf('"'), line.IndexOf('"', 2) + 1);
		if ( firstField.IndexOf(',') != -1 )
		{
			// For the row "A, B",mbx,/o=x,1234,dev with 5 expected fields, the six pieces become
			// the quoted name, mbx, /o=x, 1234, dev and a repeated dev; the surplus is then 0 and
			// the method returns.
			fields[0] = firstField;
			for (int i = 1 ; i < fields.Length - 1 ; i++) fields[i] = fields[i+1];
			
			if ((numFieldsExtra -= 1) == 0) 
				return fields;
		}
		
		// Field 2 is expected to start with "/"; until it does, the pieces in between are treated
		// as parts of field 1 and joined back with commas.
		while ( numFieldsExtra > 0 && !fields[2].StartsWith("/") )
		{
			fields[1] = fields[1] + "," + fields[2];
			for ( int i = 2; i < fields.Length - 1; i++ ) fields[i] = fields[i+1];
			numFieldsExtra--;
		}

		// Whatever surplus remains is absorbed into field 2, shifting the later fields left from
		// index 3.
		while( numFieldsExtra-- > 0 )
		{
			fields[2] = fields[1] + "," + fields[2];
			for ( int i = 3; i < fields.Length - 1; i++ ) fields[i] = fields[i+1];
		}
		
		return fields;
	}

	/// <summary>
	/// Collects a name for DoBES4FindUsers, which uses the client's -find instead of one server's
	/// listing.
	/// </summary>
	protected MobileAdminDocument DisplayBES4FindUsers()
	{
		string bes = Request.QueryString["bes"];
		XmlForm form = new XmlForm(GetLocalString("Find users"), "bes.png");
		form.AddSubmit(GetLocalString("Find users"), CreateUrl(new MobileAdminCommand(DoBES4FindUsers), "bes", bes));
		form.AddTextfield(GetLocalString("User name"), "", true);
		form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
		
		return form;
	}
	
	/// <summary>
	/// Runs "-find -u" with the entered name and lists every returned user without further
	/// filtering; each item opens DisplayBES4User with command=find.
	/// </summary>
	protected MobileAdminDocument DoBES4FindUsers()
	{
		XmlList list = new XmlList(
			"Found Users",
			true, Request, 40, true, null, "bes.png"
			);
		string bes = Request.QueryString["bes"];
		// Line breaks are removed so the name cannot split the command line.
		string searchUser = Request.Form[GetLocalString("User name")].Replace("\n", "").Replace("\r", "");
		
		string output = RunUserAdminClient4( "-find -u \"" + StripQuotes(searchUser) + "\"", true ) ;
		int startPos = 0;
		int endPos = -1;
		string line;

		do {
			// Rows are split where a newline is followed by a quote, so line breaks inside a row
			// do not start a new record; searching from startPos + 1 skips the current row's own
			// leading newline and quote.
			endPos = output.IndexOf("\n\"", startPos + 1);
			line = null;
			if ( endPos >=0 ) {
				line = output.Substring(startPos, endPos - startPos);
			} else {
				line = output.Substring(startPos) ;
			}
			// The client runner's timeout message ends the scan.
			if (line.StartsWith(GetLocalString("CommandTimeout", cmd_timeout/1000))) 
				break;

			string[] fields = line.Split(',');
			fields[0] = fields[0].Trim();
			// Rows with fewer than four comma pieces, and the header row whose first field is
			// "User name", are skipped.
			if ( fields.Length >= 4 && fields[0] != "User name")
			{
				// Every row after the first starts with a newline and a quote, so the name runs
				// from index 2 to the next quote: a row of newline, quote, user1, quote, comma
				// yields "user1".
				string userName = line.Substring(2, line.IndexOf('"', 2) - 2);
				string userDisplayName;
				// Names that begin with a quote and "CN=" are reformatted for display with
				// FormatDN; the raw name stays in the URL.
				if ( userName.StartsWith("\"CN=")) {
					userDisplayName = Domino.FormatDN(userName);
				} else {
					userDisplayName = userName;
				}
				list.AddItem(userDisplayName, CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", userName, "command", "find"), "bes_usr.png");
			}
			startPos = endPos;
		} while ( startPos >=0 ) ;

		list.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4FindUsers), "bes", bes));
		return list;
	}
	
	/// <summary>
	/// Shows one 4.x user's statistics and actions. The name comes from the posted form (open user)
	/// or the "user" query value; command=list queries with "-find -u", anything else with "-stats
	/// -b -u". A POST with command=deleteuser is passed to DoBES4DeleteUser.
	/// </summary>
	protected MobileAdminDocument DisplayBES4User()
	{
		string searchUser = "";
		if (IsPost())
		{
			string cmd = Request.Form["command"];
			if (cmd != null && cmd.Equals("deleteuser"))
			{
				return DoBES4DeleteUser();
			}
			
			// Line breaks are removed from the posted name so it stays one argument.
			searchUser = Request.Form[GetLocalString("User name")].Replace("\n","").Replace("\r","");
			if (searchUser == null)
			{
				return null;
			}
		}
		
		string bes = Request.QueryString["bes"];
		// A GET uses the name from the query string.
		if ( searchUser == "" ) {
			searchUser = Request.QueryString["user"].Replace("\n","").Replace("\r","");
		}
		
		string searchPIN;
		string output;
		if ( Request.QueryString["command"] == "list" ) {
			output = RunUserAdminClient4( "-find -u \"" + StripQuotes(searchUser) + "\"", false ) ;
		} else {
			output = RunUserAdminClient4("-stats -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(searchUser) + "\"", false);
		}
		
		string[] lines = output.Split('\n');
		if ( lines.Length < 2 ) {
			Response.StatusCode = 400;
			if (Request.QueryString["command"] == "open") 
			{
				return new XmlPopup(GetLocalString("Display Open User Error", searchUser), CreateUrl(new MobileAdminCommand(DisplayBES4OpenUser), "bes", bes));
			} else {
				return new XmlPopup(GetLocalString("Display User Error", searchUser), CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes));
			}
		}
		string userLine = lines[1];
		// The header's column count is the expected field count; a user row with more pieces has
		// values containing commas and is realigned.
		int numFields = lines[0].Split(',').Length;
		int numFieldsFound = userLine.Split(',').Length;
		
		string[] values;
		if (numFields != numFieldsFound)
		{
			values = FixBRKUserStatsOutput(lines[1], numFields);
		}
		else
		{
			values = userLine.Split(',');
		}
		
		// Field 3 is the PIN, passed on to the move page.
		searchPIN = values[3];
		XmlForm form = new XmlForm(String.Format(GetLocalString("User Info Title"), searchUser), "bes_usr.png");
		try
		{
			searchUser = values[0];
			// Strips the surrounding quotes: for a first field of user1 in quotes, the closing
			// quote is at index 5... searched from index 2, found at 6, so the substring from 1
			// with length 5 is user1.
			searchUser = searchUser.Substring(searchUser.IndexOf("\"")+1, searchUser.IndexOf("\"", 2)-1);
			form.AddLabel(GetLocalString("Name"), searchUser);
			form.AddLabel(GetLocalString("MailBox"), values[1]);
			form.AddLabel(GetLocalString("PIN"), values[3]);
			form.AddLabel(GetLocalString("Redirection"), values[5]);
			form.AddLabel(GetLocalString("Message Server"), values[6]);
			form.AddLabel(GetLocalString("Forwarded"), values[7]);
			form.AddLabel(GetLocalString("Sent"), values[8]);
			form.AddLabel(GetLocalString("Pending"), values[9]);
			form.AddLabel(GetLocalString("Status"), values[12]);
			form.AddLabel(GetLocalString("Last fwd time"), values[13]);
			form.AddLabel(GetLocalString("Last sent time"), values[14]);
			form.AddLabel(GetLocalString("Last result"), values[16]);
			form.AddLabel(GetLocalString("SMTP Address"), values[17]);
			form.AddLabel(GetLocalString("Mobile Data Service"), values[18]);
			form.AddLabel(GetLocalString("OTA Calendar"), values[19]);
			form.AddLabel(GetLocalString("IT Policy Name"), values[20]);
			form.AddLabel(GetLocalString("IT Policy Status"), values[21]);
			form.AddLabel(GetLocalString("IT Policy Time Sent"), values[23]);
			form.AddLabel(GetLocalString("IT Policy Time Received"), values[24]);
			form.AddLabel(GetLocalString("Wireless Email Reconciliation"), values[25]);
			form.AddLabel(GetLocalString("Creation Time"), values[26]);
			form.AddLabel(GetLocalString("EA Password Expiry Time"), values[27]);
			form.AddLabel(GetLocalString("Encryption Type"), values[28]);
			form.AddLabel(GetLocalString("Service Name"), values[29]);
		}
		catch ( Exception e ) 
		{
			// If the client returned fewer fields than the indices used above, the labels already
			// added stay, the shortfall is logged, and the rest of the page is still built.
			LogAudit("BRK returned " + values.Length + " user info fields, fewer than expected: " + e.Message);
		}
		// Field 4, the device type, is added after the try block and is always read.
		form.AddLabel(GetLocalString("Device Type"), values[4]);
		form.AddLink(GetLocalString("Set Activation Password"), CreateUrl(new MobileAdminCommand(DisplayBES4ActivationPassword), "bes", bes, "user", searchUser));
		form.AddLink(GetLocalString("Set IT Policy"), CreateUrl(new MobileAdminCommand(DisplayBES4UserITPolicy), "bes", bes, "user", searchUser));

		// The version saved by DisplayServiceHomePage decides whether a service book resend is
		// offered; it must have at least three dot-separated numeric parts.
		string version = CurrentUserInfo.GetProperty(ServerName, "BRKServiceVersion", false);
		if (version != null) {
			int verMaj = 0;
			int verMin = 0;
			int verRev = 0;
			string[] temp = version.Split('.');
			verMaj = Int32.Parse(temp[0]);
			verMin = Int32.Parse(temp[1]);
			verRev = Int32.Parse(temp[2]);
			if (verMaj == 4 && verMin == 0 && verRev >= 5) {
				form.AddPost(GetLocalString("Resend Service Book"), CreateUrl(new MobileAdminCommand(DoResendServiceBook), "bes", bes, "user", searchUser), "command=resendSB", GetLocalString("Confirm Resend Service book"));
			}
		}
		// Field 18 holds the MDS state; only "Enabled" offers disabling, and a row too short to
		// have it offers enabling.
		if (values.Length > 18 && values[18].Equals("Enabled"))
		{
			form.AddPost(GetLocalString("Disable Mobile Data Service"), CreateUrl(new MobileAdminCommand(DoBES4DisableMDS), "bes", bes, "user", searchUser), "command=disablemds", GetLocalString("Disable Mobile Data Service"));
		}
		else
		{
			form.AddPost(GetLocalString("Enable Mobile Data Service"), CreateUrl(new MobileAdminCommand(DoBES4EnableMDS), "bes", bes, "user", searchUser), "command=enablemds", GetLocalString("Enable Mobile Data Service"));
		}
		form.AddPost(GetLocalString("Kill Handheld"), CreateUrl(new MobileAdminCommand(DoBES4KillHandheld), "bes", bes, "user", searchUser), "command=clearstats", GetLocalString("Confirm Kill Handheld"));
		form.AddLink(GetLocalString("Set Owner Info"), CreateUrl(new MobileAdminCommand(DisplayBES4SetOwnerInfo), "bes", bes, "user", searchUser));
		form.AddLink(GetLocalString("Set Password and Lock"), CreateUrl(new MobileAdminCommand(DisplayBES4SetPassword), "bes", bes, "user", searchUser));
		form.AddPost(GetLocalString("Clear Stats"), CreateUrl(new MobileAdminCommand(DoBES4ClearUserStats), "bes", bes, "user", searchUser), "command=clearstats", GetLocalString("Confirm Clear Stats"));
		form.AddLink(GetLocalString("Move User"), CreateUrl(new MobileAdminCommand(DisplayBES4MoveUser), "bes", bes, "user", searchUser, "PIN", searchPIN));
		form.AddPost(GetLocalString("Delete"), CreateUrl(new MobileAdminCommand(DoBES4DeleteUser), "bes", bes, "user", searchUser), "command=deleteuser", GetLocalString("Delete User Confirm"));
		// The Back link follows the command that opened the page: open returns to the open form,
		// find to the find form, anything else to the user list.
		if (Request.QueryString["command"] == "open") 
		{
			form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4OpenUser), "bes", bes), "cancel");
		} else if (Request.QueryString["command"] == "find" ) {
			form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4FindUsers), "bes", bes), "cancel");
		} else {
			form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes), "cancel");
		}
		return form;
	}
	/// <summary>
	/// Form for the owner name and information sent by DoBES4SetOwnerInfo; both fields are
	/// optional.
	/// </summary>
	protected MobileAdminDocument DisplayBES4SetOwnerInfo()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
	
		XmlForm form = new XmlForm(GetLocalString("Set Owner Info Title", user));
		form.AddLabel(GetLocalString("Set Owner Label"));
		form.AddTextfield(GetLocalString("Owner name"), "", false);
		form.AddTextfield(GetLocalString("Owner information"), "", false);
		form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user), "cancel");
		form.AddSubmit(GetLocalString("Save"), CreateUrl(new MobileAdminCommand(DoBES4SetOwnerInfo), "bes", bes, "user", user));

		return form;
	}
	/// <summary>
	/// Sets the owner name and information through -set_owner_info.
	/// </summary>
	protected MobileAdminDocument DoBES4SetOwnerInfo()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string ownerName = Request.Form[GetLocalString("Owner name")];
		string ownerInfo = Request.Form[GetLocalString("Owner information")];

		string output = RunUserAdminClient4("-set_owner_info -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -name \"" + StripQuotes(ownerName) + 
			"\" -info \"" + StripQuotes(ownerInfo) + "\"", true);
		// "Invalid argument" means the installed client rejected the switch, reported with the
		// "BRK 4.0.1 required" message.
		if (output.IndexOf("Invalid argument") >= 0)
		{
			Response.StatusCode = 400;
			return new XmlPopup(GetLocalString("BRK 4.0.1 required"));
		}
			
		// This check looks for "Error Code" without the colon; a failure shows the raw output
		// under an Error title.
		if (output.IndexOf("Error Code") < 0) 
		{
			LogAudit("Set owner info for user: " + user);
			return new XmlPopup(String.Format(GetLocalString("Owner Info Set"), user), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
		}

		return new XmlPopup("Error", output, null);
	}
	/// <summary>
	/// Form for a new device password entered twice; DoBES4SetPassword validates and sends it.
	/// </summary>
	protected MobileAdminDocument DisplayBES4SetPassword()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
	
		XmlForm form = new XmlForm(GetLocalString("Set Password and Lock Title", user));
		form.AddLabel(GetLocalString("Set Password Label"));
		form.AddPassword(GetLocalString("New Password"), "", true);
		form.AddPassword(GetLocalString("New Password Again"), "", true);
		form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user), "cancel");
		form.AddSubmit(GetLocalString("Save"), CreateUrl(new MobileAdminCommand(DoBES4SetPassword), "bes", bes, "user", user));

		return form;
	}
	/// <summary>
	/// Sends -set_password after checking that both entries match and are at least four characters;
	/// the client output is checked as in the owner info handler.
	/// </summary>
	protected MobileAdminDocument DoBES4SetPassword()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string password1 = Request.Form[GetLocalString("New Password")];
		string password2 = Request.Form[GetLocalString("New Password Again")];
		if ( password1 != password2 ) {
			return new XmlPopup(GetLocalString("Passwords do not match"));
		}
		if ( password1.Length < 4 ) {
			return new XmlPopup(GetLocalString("Password too short"));
		}

		string output = RunUserAdminClient4("-b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -set_password \"" + StripQuotes(password1) + "\"", true);
		if (output.IndexOf("Invalid argument") >= 0)
		{
			Response.StatusCode = 400;
			return new XmlPopup(GetLocalString("BRK 4.0.1 required"));
		}
			
		if (output.IndexOf("Error Code") < 0) 
		{
			LogAudit("Set Password for user: " + user);
			return new XmlPopup(String.Format(GetLocalString("New Password Set"), user), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
		}

		return new XmlPopup("Error", output, null);
	}
	/// <summary>
	/// Form for the destination server name; the PIN from DisplayBES4User is carried to
	/// DoBES4MoveUser in the query string.
	/// </summary>
	protected MobileAdminDocument DisplayBES4MoveUser()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string pin = Request.QueryString["PIN"];
		
		XmlForm form = new XmlForm(GetLocalString("Move BES User", user), "bes_usr.png");
		form.AddTextfield(GetLocalString("To BES"), "", true);
		form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user), "cancel");
		form.AddSubmit(GetLocalString("Save"), CreateUrl(new MobileAdminCommand(DoBES4MoveUser), "bes", bes, "user", user, "PIN", pin));
		return form;
	}
	/// <summary>
	/// Moves a user with -move, naming the source server, target server, user and PIN.
	/// </summary>
	protected MobileAdminDocument DoBES4MoveUser()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string pin = Request.QueryString["PIN"];
		string toBesName = Request.Form[GetLocalString("To BES")];
		
		string output = RunUserAdminClient4("-move -b \"" + StripQuotes(bes) + "\" -t \"" + StripQuotes(toBesName) + "\" -u \"" + StripQuotes(user) + "\" -pin \"" + StripQuotes(pin) + "\"", true);
		// The full client output is logged at verbose level before any check.
		LogAudit(String.Format("Move BES user: {0} from BES: {1} to BES: {2}, result: \"{3}\"", user, bes, toBesName, output), MobileAdminSettings.LogLevelEnum.Verbose);
		if (output.IndexOf("Invalid argument") >= 0)
		{
			Response.StatusCode = 400;
			return new XmlPopup(GetLocalString("BRK 4.0.1 required"));
		}
			
		if (output.IndexOf("Error Code") < 0) 
		{
			// On success the popup leads back to the source server's user list.
			return new XmlPopup(String.Format(GetLocalString("Moved BES user"), user, toBesName), CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes));
		}

		return new XmlPopup("Error", output, null);
	}
	/// <summary>
	/// Clears a user's statistics with -change -cs and clears the cached user page.
	/// </summary>
	protected MobileAdminDocument DoBES4ClearUserStats()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string output = RunUserAdminClient4("-change -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -cs", true);
		if (output.IndexOf("Invalid argument") >= 0)
		{
			Response.StatusCode = 400;
			return new XmlPopup(GetLocalString("BRK 4.0.1 required"));
		}
			
		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Cleared stats user: " + user);
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Cleared Stats"), user));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
			return popup;
		}

		return new XmlPopup(output);
	}
	/// <summary>
	/// Sends -kill_handheld for the user; output handling matches DoBES4ClearUserStats.
	/// </summary>
	protected MobileAdminDocument DoBES4KillHandheld()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string output = RunUserAdminClient4("-kill_handheld -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\"", true);
		if (output.IndexOf("Invalid argument") >= 0)
		{
			Response.StatusCode = 400;
			return new XmlPopup(GetLocalString("BRK 4.0.1 required"));
		}
		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Cleared stats user: " + user);
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Killed Handheld"), user));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
			return popup;
		}

		return new XmlPopup(output);
	}
	/// <summary>
	/// Form for a new activation password with the expiry prefilled as 48 hours.
	/// </summary>
	protected MobileAdminDocument DisplayBES4ActivationPassword()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		
		XmlForm form = new XmlForm(GetLocalString("Set Activation Password Title", user), "bes_usr.png");
		form.AddTextfield(GetLocalString("Activation Password"), "", true);
		form.AddTextfield(GetLocalString("Expiry Time (hours)"), "48", false);
		form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user), "cancel");
		form.AddSubmit(GetLocalString("Save"), CreateUrl(new MobileAdminCommand(DoBES4ActivationPassword), "bes", bes, "user", user));
		return form;
	}
	/// <summary>
	/// Sets the activation password with -change -w, adding -wt only for a non-default expiry.
	/// </summary>
	protected MobileAdminDocument DoBES4ActivationPassword()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string password = Request.Form[GetLocalString("Activation Password")];
		string expiryTime = Request.Form[GetLocalString("Expiry Time (hours)")];
		
		string output;
		// An empty expiry or 48 sends no -wt switch.
		if ( expiryTime == "" || expiryTime == "48" ) {
			output = RunUserAdminClient4("-change -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -w \"" + StripQuotes(password) + "\"", true);
		} else {
			try {
				int time = Int32.Parse(expiryTime);
				// Other expiries must parse as whole hours from 1 to 720; a value out of range is
				// thrown as FormatException so it gets the same error popup as text that does not
				// parse.
				if ( time >= 1 && time <= 720 ) {
					output = RunUserAdminClient4("-change -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -w \"" + StripQuotes(password) + "\" -wt \"" + StripQuotes(expiryTime) + "\"", true);
				} else {
					throw new FormatException();
				}
			} catch (FormatException) {
				return new XmlPopup(GetLocalString("Activation Expiry Time input error"));
			}
		}
			
		if (output.IndexOf("Error Code") < 0) 
		{
			LogAudit("Set Activation Password for user: " + user);
			return new XmlPopup(String.Format(GetLocalString("Activation Password Set"), user), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
		}

		return new XmlPopup("Error", output, null);
	}
	/// <summary>
	/// Form for the IT policy name that DoBES4UserITPolicy applies.
	/// </summary>
	protected MobileAdminDocument DisplayBES4UserITPolicy()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		
		XmlForm form = new XmlForm(GetLocalString("Set User IT Policy - {0}", user), "bes_usr.png");
		form.AddTextfield(GetLocalString("IT Policy Name"), "", true);
		form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user), "cancel");
		form.AddSubmit(GetLocalString("Save"), CreateUrl(new MobileAdminCommand(DoBES4UserITPolicy), "bes", bes, "user", user));
		return form;
	}
	/// <summary>
	/// Assigns an IT policy with -change -it_policy.
	/// </summary>
	protected MobileAdminDocument DoBES4UserITPolicy()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string policyName = Request.Form[GetLocalString("IT Policy Name")];

		string output = RunUserAdminClient4("-change -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -it_policy \"" + StripQuotes(policyName) + "\"", true);
		// Success requires neither "Error Code" nor "does not exist" in the output; any other
		// outcome is reported as the policy not existing.
		if (output.IndexOf("Error Code") < 0 && output.IndexOf("does not exist") < 0) 
		{
			LogAudit("IT Policy set for user: " + user + " to: " + policyName);
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("IT Policy for {0} set to {1}"), user, policyName), CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
			return popup;
		}

		return new XmlPopup("Error", GetLocalString("IT Policy '{0}' does not exist", policyName), null);
	}

	/// <summary>
	/// Add-user form with optional PIN and activation password; a non-empty "prev" means the form
	/// was opened from the server page, and Back returns there.
	/// </summary>
	protected MobileAdminDocument DisplayBES4AddUser()
	{
		string bes = Request.QueryString["bes"];
		string prev = Request.QueryString["prev"];
		
		XmlForm form = new XmlForm(GetLocalString("Add user"));
		form.AddTextfield(GetLocalString("User name"), "", true);
		form.AddTextfield(GetLocalString("PIN"), "", false);
		form.AddPassword(GetLocalString("Activation Password"), "", false);
		if ( prev == "" || prev == null ) {
			form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes), "cancel");
		} else {
			form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes), "cancel");
		}
		form.AddSubmit(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(DoBES4AddUser), "bes", bes, "prev", prev));
		return form;
	}
	/// <summary>
	/// Builds "-add" from the form, appending -pin and -w only when they were filled in, and maps
	/// known client error texts to specific messages.
	/// </summary>
	protected MobileAdminDocument DoBES4AddUser()
	{
		string bes = Request.QueryString["bes"];
		string prev = Request.QueryString["prev"];
		string user = Request.Form[GetLocalString("User name")];
		string pin = Request.Form[GetLocalString("PIN")];
		string password = Request.Form[GetLocalString("Activation Password")];
				
		String cmd;
		cmd ="-add -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\"";
		if ( pin != null && pin.Length > 0 ) {
			cmd=cmd + " -pin \"" + StripQuotes(pin) + "\"";
		}
		if ( password != null && password.Length > 0 ) {
			cmd=cmd + " -w \"" + StripQuotes(password) + "\"";
		}
		
		string output = RunUserAdminClient4( cmd, true );
			
		// Output without "Error Code" is taken as success.
		if (output.IndexOf("Error Code") < 0)
		{
			LogAudit("Added user: " + user);
			XmlPopup popup;
			// The popup returns to whichever page opened the form; the server page cache is
			// cleared only when returning there, the user list cache always.
			if ( prev == "" || prev == null ) {
				popup = new XmlPopup(String.Format(GetLocalString("Add User Success"), user), CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes));
			} else {
				popup = new XmlPopup(String.Format(GetLocalString("Add User Success"), user), CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Server), "bes", bes));
			}
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes));
			return popup;
		}
		
		// Known texts for an invalid name, an ambiguous name and an existing user are checked in
		// this order.
		if (output.IndexOf("name is not valid") >= 0)
		{
			return new XmlPopup(GetLocalString("Error Invalid User", user));
		}

		if (output.IndexOf("name is ambiguous") >= 0)
		{
			return new XmlPopup(GetLocalString("Error Ambiguous User", user));
		}

		if (output.IndexOf("User already exists") >= 0)
		{
			return new XmlPopup(GetLocalString("Error Already Exists User", user));
		}

		// Otherwise the first line containing "Error Code" is shown, or the whole output if there
		// is none.
		foreach ( string line in output.Split('\n') )
		{
			if ( line.IndexOf("Error Code") >= 0 ) {
				return new XmlPopup("Error", line, null);
			}
		}
		return new XmlPopup("Error", output, null);
	}
	/// <summary>
	/// Enables MDS with -change -em and clears the cached user page so its toggle flips.
	/// </summary>
	protected MobileAdminDocument DoBES4EnableMDS()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string output = RunUserAdminClient4( "-change -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -em", true );
			
		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Enabled MDS user: " + user);
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Enabled MDS"), user));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
			return popup;
		}
		
		return new XmlPopup(output);
	}
	
	/// <summary>
	/// Resends the service book with -resend_service_book; DisplayBES4User offers this only for
	/// qualifying versions.
	/// </summary>
	protected MobileAdminDocument DoResendServiceBook()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];

		string output = RunUserAdminClient4("-resend_service_book -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\"", true);
		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Resend Service Book for user: " + user);
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Service Book Sent"), user));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
			return popup;
		}
		
		return new XmlPopup(output);
	}
	
	/// <summary>
	/// Disables MDS with -change -dm, mirroring DoBES4EnableMDS.
	/// </summary>
	protected MobileAdminDocument DoBES4DisableMDS()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string output = RunUserAdminClient4( "-change -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -dm", true );
			
		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Disabled MDS user: " + user);
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Disabled MDS"), user));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
			return popup;
		}
		
		return new XmlPopup(output);
	}
	/// <summary>
	/// Deletes a user with -delete -f -hard and clears both the user page and the user list from
	/// the cache.
	/// </summary>
	protected MobileAdminDocument DoBES4DeleteUser()
	{
		string bes = Request.QueryString["bes"];
		string user = Request.QueryString["user"];
		string output = RunUserAdminClient4( "-delete -b \"" + StripQuotes(bes) + "\" -u \"" + StripQuotes(user) + "\" -f -hard", true);
		if (output.IndexOf("Error Code:") == -1) 
		{
			LogAudit("Deleted user: " + user);
			XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Delete Success"), user), CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", bes, "user", user));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayBES4Users), "bes", bes));
			return popup;
		}

		return new XmlPopup(output);
	}

	/// <summary>
	/// Fills the list with a server's users, first by walking an SNMP table with GET-NEXT when
	/// useSNMP is on, then, if nothing was added, from the client's user listing. GET-NEXT returns
	/// the entry after the OID sent, so sending each returned OID back steps through the table
	/// until it leaves the column or a reply times out.
	/// </summary>
	private XmlList GetBES4Users(XmlList list, string besName) 
	{
		if (useSNMP)
		{
			int postBRKDataLen, BRKUserNameLen, temp, BRKDataStart;
			string BRKUserData;
			string BRKUserName;
			LogAudit("SNMP user list request being made", MobileAdminSettings.LogLevelEnum.Debug);

			byte[] recvmsg=new byte[1024];

			// SNMPGet sends to the first address in this entry.
			IPHostEntry hostEntries = Dns.Resolve(ServerName);

			Socket sock=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
			// A 5-second receive timeout makes SNMPGet mark a missing reply instead of blocking.
			sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);

			string GETNextMIBOID="1.3.6.1.4.1.3530.5.30.1.3.1";
			LogAudit("Requesting GET-NEXT on MIB:" + GETNextMIBOID + ", community:" + communityName, MobileAdminSettings.LogLevelEnum.Debug);
			recvmsg=SNMPGet(sock,"get-next", hostEntries, communityName, GETNextMIBOID);
			// SNMPGet puts 255 in byte 0 when no reply arrived.
			while (recvmsg[0]!=255) //255 is the read timeout value, if a timeout is detected, we are done
			{
				// Byte 6 of the reply is read as the community string's length, which shifts every
				// later offset.
				postBRKDataLen = Convert.ToInt16(recvmsg[6]);
				// The byte 23 positions past the community length is read as the length of the
				// returned OID, whose encoded bytes follow it.
				BRKUserNameLen = Convert.ToInt16(recvmsg[23 + postBRKDataLen]);
				byte[] BRKUserNameArray = new byte[BRKUserNameLen];

				for (int l = 0; l < BRKUserNameLen; l++)
				{
					BRKUserNameArray[l] = recvmsg[23+postBRKDataLen+1+ l];
				}
				// The encoded OID bytes are turned into dotted text.
				string CurrentMIB = Decode(BRKUserNameArray);
				// The walk ends when the same OID comes back, when the returned OID's arc at index
				// 10 differs from the "3" at that place in the starting OID, meaning GET-NEXT
				// moved past this column, or when the reply timed out.
				string[] splitMIB = CurrentMIB.Split('.');
				
				// if we didn't get a MIB value back, something is wrong, 
				// if we recieved a MIB value of 1.3.6.1.4.1.3530.5.30.1.3 then no users returned
				// if this isn't a BRK server entry listing then stop
				if ((CurrentMIB==GETNextMIBOID)||(splitMIB[10]!="3")||(recvmsg[0]==255))
				{
					LogAudit("Finished GET-NEXT, last MIB: " + CurrentMIB, MobileAdminSettings.LogLevelEnum.Debug);
					break;
				}

				// The byte after the OID is read as the value's type and the one after it as the
				// value's length; the value text starts right after them.
				temp = Convert.ToInt16(recvmsg[24+postBRKDataLen+BRKUserNameLen]);

				BRKUserNameLen = Convert.ToInt16(recvmsg[25+postBRKDataLen+BRKUserNameLen]);
				BRKDataStart = 26 + postBRKDataLen + BRKUserNameLen;
				BRKUserData = System.Text.Encoding.ASCII.GetString(recvmsg, BRKDataStart, BRKUserNameLen);

				// The user name is the value text before the first "/", or the whole text when
				// there is none; the item shows the whole value but links with the name and
				// command=list.
				if (BRKUserData.IndexOf("/") !=-1) 
				{
					BRKUserName = BRKUserData.Substring(0, BRKUserData.IndexOf("/"));
				} else {
					BRKUserName = BRKUserData;
				}
				
				LogAudit("MIB:" + CurrentMIB + ", value:" + BRKUserData + ", BRKUserName:" + BRKUserName, MobileAdminSettings.LogLevelEnum.Debug);

				list.AddItem(BRKUserData, CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", besName, "user", BRKUserName, "command", "list"), "bes_usr.png");

				// The returned OID is sent next, advancing the walk one row per request.
				GETNextMIBOID = CurrentMIB;
				recvmsg=SNMPGet(sock, "get-next", hostEntries, communityName, CurrentMIB);
			}
			sock.Close();
		}

		// Runs when SNMP is off, found nothing, or the first reply timed out.
		if ( list.Count == 0 ) {
			LogAudit("Using BRK to get user list", MobileAdminSettings.LogLevelEnum.Debug);
			SearchBES4Users(list, string.Empty, besName);
		}
		return list;
	}
	
	/// <summary>
	/// Lists a server's users from "-stats -b -users", keeping rows whose name contains searchTerm
	/// case-insensitively; an empty searchTerm keeps every row. Rows are split and names extracted
	/// as in DoBES4FindUsers.
	/// </summary>
	private XmlList SearchBES4Users(XmlList list, string searchTerm, string besName) 
	{
		// stderr is not merged, so the output holds only data rows or the timeout message.
		string output = RunUserAdminClient4( "-stats -b \"" + StripQuotes(besName) + "\" -users", false ) ;
		int startPos = 0;
		int endPos = -1;
		string line;

		do {
			endPos = output.IndexOf("\n\"", startPos + 1);
			line = null;
			if ( endPos >=0 ) {
				line = output.Substring(startPos, endPos - startPos);
			} else {
				line = output.Substring(startPos) ;
			}
			if (line.StartsWith(GetLocalString("CommandTimeout", cmd_timeout/1000))) 
				break;

			string[] fields = line.Split(',');
			fields[0] = fields[0].Trim();
			if ( fields.Length >= 4 && fields[0] != "User name")
			{
				string userName = line.Substring(2, line.IndexOf('"', 2) - 2);
				string userDisplayName;
				if ( userName.StartsWith("\"CN=")) {
					userDisplayName = Domino.FormatDN(userName);
				} else {
					userDisplayName = userName;
				}
				// Matching uses the raw name, so a reformatted display name can differ from the
				// text that was matched.
				if ( searchTerm.Length == 0 || userName.ToUpper().IndexOf(searchTerm.ToUpper()) >= 0 ) {
					list.AddItem(userDisplayName, CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", besName, "user", userName), "bes_usr.png");
				}
			}
			startPos = endPos;
		} while ( startPos >=0 ) ;

		return list;
	}
	
	/// <summary>
	/// Same listing and filtering as SearchBES4Users, over the same "-stats -b -users" output.
	/// </summary>
	private XmlList FindBES4Users(XmlList list, string searchTerm, string besName) 
	{
		string output = RunUserAdminClient4( "-stats -b \"" + StripQuotes(besName) + "\" -users", false ) ;
		int startPos = 0;
		int endPos = -1;
		string line;

		do {
			endPos = output.IndexOf("\n\"", startPos + 1);
			line = null;
			if ( endPos >=0 ) {
				line = output.Substring(startPos, endPos - startPos);
			} else {
				line = output.Substring(startPos) ;
			}
			if (line.StartsWith(GetLocalString("CommandTimeout", cmd_timeout/1000))) 
				break;

			string[] fields = line.Split(',');
			fields[0] = fields[0].Trim();
			if ( fields.Length >= 4 && fields[0] != "User name")
			{
				string userName = line.Substring(2, line.IndexOf('"', 2) - 2);
				string userDisplayName;
				if ( userName.StartsWith("\"CN=")) {
					userDisplayName = Domino.FormatDN(userName);
				} else {
					userDisplayName = userName;
				}
				if ( searchTerm.Length == 0 || userName.ToUpper().IndexOf(searchTerm.ToUpper()) >= 0 ) {
					list.AddItem(userDisplayName, CreateUrl(new MobileAdminCommand(DisplayBES4User), "bes", besName, "user", userName), "bes_usr.png");
				}
			}
			startPos = endPos;
		} while ( startPos >=0 ) ;

		return list;
	}
	
	
	/// <summary>
	/// Runs BESUserAdminClient.exe with the stored password against the server named by
	/// "BRKRemoteServer", or else ServerName, and returns its output with the password masked.
	/// Without LocalBRKPath the client runs from the remote service's folder and failures throw;
	/// with it the client runs locally and failures come back as the exception message text, which
	/// callers' string checks then see.
	/// </summary>
	private string RunUserAdminClient4(string args, bool redirectStdErr) 
	{
		string bespw = CurrentUserInfo.GetProperty(ServerName, "BESPassword", true);

		string besName = null;
		// A per-user "BRKRemoteServer" value lets the client address a different server from the
		// one whose page is shown.
		besName = CurrentUserInfo.GetProperty(ServerName, "BRKRemoteServer", false);

		if (besName == null) {
			besName = ServerName;
		}
		
		string brkPath = MobileAdminSettings.Instance.BrkPath;
		
		// The client folder is taken from the user-admin service, tried under both names, or from
		// the stored "BRKPath", as in DisplayServiceHomePage.
		if ( brkPath == null || brkPath == "" ) {
			ManagementObject mo = GetManagementObject("select * from Win32_Service where Name = 'BBUserAdminService'");
			if (mo == null) {
				mo = GetManagementObject("select * from Win32_Service where Name = 'BESUserAdminService'");
			}

			try
			{
				string serviceExecutable = null;
				if (mo != null) {
					serviceExecutable = (string) mo["PathName"];
				} else {
					serviceExecutable = CurrentUserInfo.GetProperty(ServerName, "BRKPath", false);
				}
				if (serviceExecutable.StartsWith("\"")) {
					serviceExecutable = serviceExecutable.Substring(1);
				}
				if (serviceExecutable.EndsWith("\"")) {
					serviceExecutable = serviceExecutable.Substring(0, serviceExecutable.Length - 1);
				}
				string currentDir = serviceExecutable.Substring(0, serviceExecutable.LastIndexOf('\\')+1);
				string remoteDir = (string) currentDir.Clone();
				string shareDir = "\\\\" + ServerName + "\\" + remoteDir.Replace(':', '$');

				// redirectStdErr decides whether error text is part of the returned output;
				// several callers run first without it and retry with it.
				string output = runProgram("BESUserAdminClient.exe -n \"" + besName + "\" -p \"" + bespw + "\" " + args, currentDir, redirectStdErr);
				// Every occurrence of the password in the output is masked before the text can
				// reach a popup or the audit log.
				output = output.Replace(bespw, "xxxxxxx");
				return output;
			}
			catch (Exception e)
			{
				throw new Exception(GetLocalString("BBAdmin Error") + ": " + e.Message); 
			}
		} else {
			try {
				// The whole command is wrapped in an extra pair of quotes for runLocalCommand,
				// which runs it in brkPath.
				string output = runLocalCommand("\"BESUserAdminClient.exe -n \"" + besName + "\" -p \"" + bespw + "\" " + args + "\"", brkPath, null, true, redirectStdErr);
				output = output.Replace(bespw, "xxxxxxx");
				return output;
			} catch ( Exception re) {
				// Returned rather than thrown, so the message shows up in the callers' popups.
				return re.Message;
			}
		}
	}

	#region SNMP methods
	/// <summary>
	/// This subroutine implements an SNMP "GET" or "GETNEXT" request over a UDP socket
	/// </summary>
	/// <param name="sock">UDP socket</param>
	/// <param name="request">"get" or "get-next</param>
	/// <param name="ihe">hostname with an empty username</param>
	/// <param name="community">SNMP community name</param>
	/// <param name="mibstring">SNMP MIB OID</param>
	/// <returns>byte array containing the result of the request</returns>
	public byte[] SNMPGet(Socket sock, string request, IPHostEntry ihe, string community, string mibstring)
	{
		// The same 1024-byte buffer is sent and then overwritten by the reply, which is what the
		// method returns.
		byte[] sndmsg=new byte[1024];
		byte[] mib=new byte[1024];

		// length is the community string's character count, written as a single length byte.
		int	len, ctr, length=community.Length;

		// split MIB into sub-octet strings
		string[] objectids=mibstring.Split('.');

		// convert to ASN.1 encoding
		ctr=0;
		// numObject starts as the number of arcs and grows by one for each arc that needs two
		// bytes, ending as the encoded byte count.
		int numObject=objectids.Length;
		int i,value;
		for (i=0;i<objectids.Length;i++)
		{
			// Arcs above 127 are written in base 128 across two bytes, the first with its high bit
			// set: 200 becomes 129 and 72.
			value=Convert.ToInt16(objectids[i]);
			if (value>127)
			{
				mib[ctr]=Convert.ToByte(128+((value)/128));
				mib[ctr+1]=Convert.ToByte(value-((value)/128)*128);
				ctr=ctr+2;
				numObject=numObject+1;
			}
			else
			{
				mib[ctr]=Convert.ToByte(value);
				ctr=ctr+1;
			}
		}

		// Total packet length: 28 fixed bytes plus the community plus numObject encoded OID bytes
		// less the first two, replaced by one fixed byte, which comes to 29 + length + numObject -
		// 1; byte 1 holds this minus the two header bytes.
		len=29+length+numObject-1;

		//actually build the SNMP GET or GETNEXT packet
		int index=0;
		// SEQUENCE tag for the whole message.
		sndmsg[index++]=0x30;  							//Header
		sndmsg[index++]=Convert.ToByte(len-2);  				//Length
		// Version INTEGER with value 0, which means SNMPv1.
		sndmsg[index++]=0x02;												//Integer
		sndmsg[index++]=0x01;												//length
		sndmsg[index++]=0x00;												//version
		// OCTET STRING tag for the community.
		sndmsg[index++]=0x04;						//Object Octet String
		sndmsg[index++]=Convert.ToByte(length);     		//community
		byte[] community_bytes = System.Text.Encoding.ASCII.GetBytes(community);
		for (i=0;i<community_bytes.Length;i++) 
		{
			sndmsg[index++]=community_bytes[i];
		}

		// PDU tag: GetRequest for "get", GetNextRequest for any other string.
		if (request=="get")
		{
			sndmsg[index++]=0xa0;							//GET
		}
		else
		{
			sndmsg[index++]=0xa1;							//GETNEXT
		}

		// PDU length: request ID, error status and error index take 12 bytes, the variable binding
		// list the rest.
		sndmsg[index++]=Convert.ToByte(20+numObject-1);			//Length
		// Request ID as a four-byte INTEGER with value 1.
		sndmsg[index++]=0x02;									//INTEGER
		sndmsg[index++]=0x04;									//length
		sndmsg[index++]=0x00;									//request ID
		sndmsg[index++]=0x00;
		sndmsg[index++]=0x00;
		sndmsg[index++]=0x01;
		// Error status 0 here and error index 0 in the three bytes after it.
		sndmsg[index++]=0x02;
		sndmsg[index++]=0x01;
		sndmsg[index++]=0x00;
		sndmsg[index++]=0x02;
		sndmsg[index++]=0x01;
		sndmsg[index++]=0x00;
		// SEQUENCE for the variable binding list, then the SEQUENCE of its single binding, each
		// followed by its length.
		sndmsg[index++]=0x30;
		sndmsg[index++]=Convert.ToByte(6+numObject-1);
		sndmsg[index++]=0x30;
		sndmsg[index++]=Convert.ToByte(6+numObject-1-2);
		// OBJECT IDENTIFIER tag and its length: the one fixed byte below plus the encoded arcs
		// after the first two.
		sndmsg[index++]=0x06;
		sndmsg[index++]=Convert.ToByte(numObject-1);
		// The first two arcs are always sent as this single fixed byte, which is why the copy loop
		// starts at index 2.
		sndmsg[index++]=0x2b;

		for (i=2;i<numObject;i++)
		{
			sndmsg[index++]=Convert.ToByte(mib[i]);
		}

		// NULL value, since a request binding carries no value.
		sndmsg[index++]=0x05;
		sndmsg[index++]=0x00;

		// Port 161 is the standard SNMP agent port.
		IPEndPoint iep=new IPEndPoint(ihe.AddressList[0],161);
		EndPoint ep=(EndPoint)iep;
		// Only the first len bytes of the buffer are sent.
		sock.SendTo(sndmsg,len,SocketFlags.None,(EndPoint)iep);
		try {
			// A timeout or other socket error leaves the buffer as sent except byte 0, which is
			// set to 255 as the no-reply marker GetBES4Users checks.
			sock.ReceiveFrom(sndmsg,ref ep);
		} catch (SocketException e) {
			LogAudit("SNMP SocketException: " + e.Message, MobileAdminSettings.LogLevelEnum.Debug);
			// set to 255 to signifiy "never" recieved
			sndmsg[0]=255;
		}
		return sndmsg;

	}

	/// <summary>
	/// Decode the ASN.1 encoded packet into a readable OID string
	/// </summary>
	/// <param name="data">the byte stream to decode</param>
	/// <returns>decoded SNMP MIB OID as a string</returns>
	public string Decode(byte[] data)
	{
		// Wraps the bytes in a stream and decodes them with the overload below.
		MemoryStream ms=new MemoryStream(data);
		ms.Position=0;
		string s=Decode(ms);
		ms.Close();
		return(s);
	}

	/// <summary>
	/// Decode the ASN.1 encoded packet into a readable OID string
	/// </summary>
	/// <param name="bt">the byte stream to decode</param>
	/// <returns>decoded SNMP MIB OID as a string</returns>
	public string Decode(Stream bt)
	{
		// Decodes BER-encoded OID content bytes into dotted text.
		string s="";
		byte b;

		ulong value=0;

		b=(byte)bt.ReadByte();
		// The first byte packs two arcs as 40 * first + second: 0x51 (81) gives "2.1", and a
		// following 0x06 makes it "2.1.6".
		s += System.Convert.ToString(b/40);
		s += "."+System.Convert.ToString(b%40);
		while(bt.Position<bt.Length)
		{
			try
			{
				// Each remaining arc is read as a base-128 number; a read error is logged and
				// decoding continues with the next byte.
				DecodeValue(bt, ref value);                
				s += "." + value.ToString();
			}
			catch(Exception e)
			{
				LogAudit("Failed to decode OID value: " + e.Message, MobileAdminSettings.LogLevelEnum.Debug);
			}
		}
		return s;
	}

	/// <summary>
	/// Internal function to decode a portion of the ASN.1 packet
	/// </summary>
	/// <param name="bt">the byte stream to decode</param>
	/// <param name="v">the value to decode</param>
	/// <returns>number of bytes read</returns>
	private int DecodeValue(Stream bt, ref ulong v)
	{
		// Reads one base-128 arc: each byte contributes its low seven bits, and a set high bit
		// means another byte follows. Bytes 0x81, 0x48 give (1 << 7) + 72 = 200, the inverse of
		// SNMPGet's encoding. Returns the count of bytes read.
		byte b;
		int count=0;
		v=0;
		do
		{
			b=(byte)bt.ReadByte();
			count++;
			v = v << 7;
			v += (uint)(b & 0x7f);
		}
		while((b & 0x80)!=0);
		return count;
	}
	#endregion


	/// <summary>
	/// A settings object owned by this page instance and used only by the SNMP properties; the
	/// other settings lookups go through MobileAdminSettings.Instance.
	/// </summary>
	private MobileAdminSettings settings = new MobileAdminSettings();
	/// <summary>
	/// SNMP community string, retrieved from regiestry through MobileAdminSettings
	/// </summary>
	private string _communityName=null;
	/// <summary>
	/// Whether or not to use SNMP to find user data, retrieved from regiestry through MobileAdminSettings
	/// </summary>
	private string _useSNMP=null;
}

}
