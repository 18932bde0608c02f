/*
 * Serves an administration page for IIS on a remote machine, driving the metabase through ADSI and
 * WMI and rendering small XML list, form and popup documents. Nearly every action reads the
 * metabase node named by the "path" query value through the lazily built entry property. Each
 * action links onward by passing another action method and a node path to CreateUrl. The actions
 * that change IIS state write an audit line and mostly return a multipart document: a popup, then
 * a freshly rendered page. Named metabase backups go through the native IIsComputer interface and
 * ADSI Invoke, while automatic history snapshots go through WMI calls on IIsComputer.
 */
using System;
using System.DirectoryServices;
using System.Management;
using Quamelor.MobileAdmin.ClassExtensions;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Each page is a private method wrapped in a MobileAdminCommand and embedded in a URL, so a
	/// later request names the method to run plus the metabase "path" it works on.
	/// </summary>
	public class IISManager : WMIPage
	{
		/// <summary>
		/// Same 32-bit pattern as the -1 passed as the version argument to the backup calls in
		/// CreateBackup.
		/// </summary>
		private const uint MD_BACKUP_NEXT_VERSION = 0xffffffff;
		/// <summary>
		/// Bits of the metabase AccessFlags value; WebVirtualDirProperties sets or clears them with
		/// SetFlag and DisplayWebVirtualDirProperties tests them for its checkboxes and execute
		/// selector.
		/// </summary>
		private const uint MD_ACCESS_SOURCE = 0x00000010;
		private const uint MD_ACCESS_READ = 0x00000001;
		private const uint MD_ACCESS_WRITE = 0x00000002;
		private const uint MD_ACCESS_SCRIPT = 0x00000200;
		private const uint MD_ACCESS_EXECUTE = 0x00000004;

		/// <summary>
		/// Bits of DirBrowseFlags. 0x80000000 does not fit in an int, but int &amp; uint is
		/// evaluated as long, so testing or setting it on a negative int still works.
		/// </summary>
		private const uint MD_DIRBROW_ENABLED =					0x80000000;
		private const uint MD_DIRBROW_LOADDEFAULT =				0x40000000;
		
		/// <summary>
		/// Backing store for entry. It stays null until first read or until an action assigns a
		/// node directly.
		/// </summary>
		private DirectoryEntry _entry = null;

		/// <summary>
		/// The metabase node for this request. It is built on first read from the "path" query
		/// value, with the page's connect-as credentials. It stays null when the path is missing or
		/// points outside this server, and the dereferencing actions then throw.
		/// </summary>
		private DirectoryEntry entry
		{
			get
			{
				if(_entry == null)
				{
					string path = QueryString["path"];
					if(path != null && IsServerPath(path))
					{
						_entry = new DirectoryEntry(path,ConnectAsUsername, ConnectAsPassword);
					}
				}
				return _entry;
			}
			set
			{
				_entry = value;
			}
		}

		private bool IsServerPath(string path)
		{
			string prefix = "IIS://" + this.ServerName;
			if(path.Length == prefix.Length)
			{
				// Equal lengths can only match as the exact root, so a plain comparison is enough
				// here.
				return String.Equals(path, prefix, StringComparison.OrdinalIgnoreCase);
			}
			return path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Points entry at the server root and lists its web and FTP service nodes. Those links,
		/// the restart button and the backup link all build on that root path.
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			XmlList document = new XmlList(GetLocalString("Title"));
			try
			{
				// Assigned through the setter, so the query-string path is ignored on this page
				// and every link below is built from the root node.
				entry = new DirectoryEntry("IIS://"+this.ServerName,ConnectAsUsername, ConnectAsPassword);
				// Enumerating Children is the first call that contacts the server, so connection
				// and permission failures surface here as COMException.
				foreach(DirectoryEntry service in entry.Children)
				{
					// Only these two service classes get links; other services under the root node
					// are skipped.
					if(service.SchemaClassName=="IIsWebService")
					{
						document.AddItem(GetLocalString("Web Sites"),CreateUrl(new MobileAdminCommand(DisplayWebservice),"path",service.Path),"folder.png",null);
					}else if(service.SchemaClassName=="IIsFtpService")
					{
						document.AddItem(GetLocalString("FTP Sites"),CreateUrl(new MobileAdminCommand(IIsFtpService),"path",service.Path),"folder.png");
					}
				}
				document.AddPost(GetLocalString("Restart IIS"),CreateUrl(new MobileAdminCommand(DoRestartIIS)),"command=restart",  GetLocalString("Restart IIS Confirm", ServerName));
				document.AddLink(GetLocalString("Backup Restore"),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path));
				document.AddLink(GetLocalString("Back"),this.ServerHomePage,"cancel");
				return document;
			}
			catch(COMException ex)
			{
				// Both failures return 400 with a popup that leads back to the server home page.
				this.StatusCode = 400;
				// Access denied gets its own message. Any other COM error is reported as IIS not
				// being installed.
				if(ex.ErrorCode == unchecked((int)0x80070005)) // E_ACCESSDENIED
				{
					return new XmlPopup(GetLocalString("Access Denied", ServerName), this.ServerHomePage);
				}
				return new XmlPopup(GetLocalString("IIS Not Installed"), this.ServerHomePage);
			}
		}

		/// <summary>
		/// Looks up a backup by version and location by walking the enumeration index from 0 until
		/// a match or the end. On a miss, dateTime holds the DateTime.MinValue left by the failed
		/// call that ended the loop.
		/// </summary>
		private bool GetBackupInfo(int version, String location, out DateTime dateTime)
		{
			IISExt.IISComputer iisComputer = (IISExt.IISComputer)entry.NativeObject;
			int index = 0;
			int resultVersion;
			String resultLocation;
			while(GetBackupInfo(index, out resultVersion, out resultLocation, out dateTime))
			{
				if(resultVersion == version && resultLocation == location)
				{
					return true;
				}
				index++;
			}
			return false;
		}

		/// <summary>
		/// Reads the backup at one enumeration index. The empty location asks EnumBackups for
		/// backups in every location. A COMException, which is how the end of the list shows up,
		/// becomes the -1/null/MinValue sentinels and false.
		/// </summary>
		private bool GetBackupInfo(int index, out int version, out String location, out DateTime dateTime)
		{
			IISExt.IISComputer iisComputer = (IISExt.IISComputer)entry.NativeObject;
			try
			{
				object resultVersion, resultLocation, resultDateTime;
				iisComputer.EnumBackups("", index, out resultVersion, out resultLocation, out resultDateTime);
				version = (int)resultVersion;
				location = (string)resultLocation;
				dateTime = (DateTime)resultDateTime;
				return true;
			}
			catch(COMException)
			{
				version = -1;
				location = null;
				dateTime = DateTime.MinValue;
				return false;
			}
		}

		/// <summary>
		/// Lists named backups first, then on hosts whose OS version starts with "5.2." adds the
		/// automatic history snapshots read over WMI. Each row links to a detail page that looks
		/// the item up again before acting on it.
		/// </summary>
		private MobileAdminDocument DisplayBackupRestore()
		{
			XmlList document = new XmlList(GetLocalString("Backup Restore Title"), false, this.Request, 40, true);
			IISExt.IISComputer iisComputer = (IISExt.IISComputer)entry.NativeObject;
			int index = 0;
			int version;
			String location;
			DateTime dateTime;
			// Index-based enumeration has no count, so the loop runs until GetBackupInfo reports
			// the first missing index.
			while(GetBackupInfo(index, out version, out location, out dateTime))
			{
				// Location and version travel in the URL so DisplayBackupInfo can find this exact
				// backup again.
				document.AddItem(String.Format("{0}-#{1}-{2}", location, version, dateTime),CreateUrl(new MobileAdminCommand(DisplayBackupInfo),"path",entry.Path,"loc",location,"ver",version.ToString()));
				index++;
			}
			// wmiApp is cleared for the operating-system queries and set to "MicrosoftIISv2" only
			// for the IIsComputer history queries below.
			wmiApp = null;
			this.GetManagementObject("Win32_TimeZone");
			ManagementObject mo = this.GetManagementObject("Win32_OperatingSystem");
			// History snapshots are listed only when the OS version string starts with "5.2."; on
			// other versions the page shows named backups only.
			if(((string)mo["Version"]).StartsWith("5.2."))
			{
				wmiApp = "MicrosoftIISv2";
				
				index = 0;
				bool compleete=false;
				// EnumHistory has no count either. Any exception, including the one at the end of
				// the list, stops the loop, so a failure on the first index simply yields no
				// history rows.
				while(!compleete)
				{
					try
					{
						ManagementObject moEnum = this.GetManagementObject("select * from IIsComputer");
						ManagementBaseObject mpEnum = moEnum.GetMethodParameters("EnumHistory");
						mpEnum["MDHistoryLocation"] = @"";
						mpEnum["EnumIndex"] = index;
						ManagementBaseObject mp = moEnum.InvokeMethod("EnumHistory", mpEnum, new InvokeMethodOptions());
						string time = (string)mp["HistoryTime"];
						document.AddItem(String.Format("{0}-{1}",GetLocalString("Automatic Backup"), WMIDateStringToDateTimeAdjusted(time)), 
							CreateUrl(new MobileAdminCommand(DisplayHistoryInfo),"path",entry.Path,"time",time));
						index++;
					}
					catch(Exception)
					{
						compleete = true;
					}
				}
			}

			document.AddBack(GetLocalString("Back"),this.ServiceHomePage);
			return document;
		}
		/// <summary>
		/// Finds the history snapshot whose HistoryTime string equals the "time" query value by
		/// enumerating from index 0. It shows the snapshot's date and a restore button that carries
		/// its location and major and minor versions.
		/// </summary>
		private MobileAdminDocument DisplayHistoryInfo()
		{
			wmiApp = null;
			ManagementObject mo = this.GetManagementObject("Win32_TimeZone");
			// The time zone Bias is read here, but the date shown comes from
			// WMIDateStringToDateTimeAdjusted.
			int timeOffset = (int)mo["Bias"];
			wmiApp = "MicrosoftIISv2";
			int index = 0;
			try
			{
				// The loop ends either by returning the matching page or by the exception that
				// EnumHistory throws past the last entry.
				while(true)
				{
					ManagementObject moEnum = this.GetManagementObject("select * from IIsComputer");
					ManagementBaseObject mpEnum = moEnum.GetMethodParameters("EnumHistory");
					mpEnum["MDHistoryLocation"] = @"";
					mpEnum["EnumIndex"] = index;
					ManagementBaseObject mp = moEnum.InvokeMethod("EnumHistory", mpEnum, new InvokeMethodOptions());
					if(mp["HistoryTime"].ToString() == QueryString["time"])
					{
						XmlForm document = new XmlForm(GetLocalString("Automatic Backup"));
						DateTime dateTime = WMIDateStringToDateTimeAdjusted(mp["HistoryTime"].ToString());
						document.AddLabel(GetLocalString("DateTime"), String.Format("{0:d} {0:t}",dateTime));
						document.AddPost(GetLocalString("Restore"),CreateUrl(new MobileAdminCommand(RestoreHistory),"path",entry.Path,"loc",mp["MDHistoryLocation"].ToString(),"maj",mp["MajorVersion"].ToString(),"min",mp["MinorVersion"].ToString()),"", GetLocalString("Restore Confirm"));
						document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path));
						return document;
					}
					index++;
				}
			}
			catch(Exception)
			{
			}
			// Reached when no snapshot matched or any WMI call failed; the user gets a 400 popup
			// pointing back to the backup list.
			this.StatusCode = 400;
			return new XmlPopup(GetLocalString("Backup Loading Error"), CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path));
		}

		/// <summary>
		/// Restores a history snapshot over WMI with the location and version numbers from the
		/// query string. int.Parse throws if "maj" or "min" is missing or not numeric.
		/// </summary>
		private MobileAdminDocument RestoreHistory()
		{
			wmiApp = "MicrosoftIISv2";
			ManagementObject moRestore = this.GetManagementObject("select * from IIsComputer");
			ManagementBaseObject mpRestore = moRestore.GetMethodParameters("RestoreHistory");
			mpRestore["MDHistoryLocation"] = QueryString["loc"];
			mpRestore["MajorVersion"] = int.Parse(QueryString["maj"]);
			mpRestore["MinorVersion"] = int.Parse(QueryString["min"]);
			mpRestore["MDFlags"] = 0;
			ManagementBaseObject mpr = moRestore.InvokeMethod("RestoreHistory", mpRestore, new InvokeMethodOptions());
			MultipartDocument doc = new MultipartDocument();
			this.LogAudit("Restored IIS metabase");
			// The popup comes first and the re-rendered backup list second, so the client shows
			// the message and then the updated list.
			doc.AddDocument(new XmlPopup(GetLocalString("Restored History"),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path)), "text/xml", null);
			doc.AddDocument(DisplayBackupRestore(), "text/xml", CreateUrl(new MobileAdminCommand(DisplayBackupRestore), "path", entry.Path));
			return doc;
		}

		/// <summary>
		/// Checks again that the requested backup exists before offering restore and delete. A
		/// stale link gets a 400 popup instead of a form. The "ver" value must parse as an int.
		/// </summary>
		private MobileAdminDocument DisplayBackupInfo()
		{
			int version = int.Parse(QueryString["ver"]);
			String location = QueryString["loc"];
			DateTime dateTime;
			if(GetBackupInfo(version, location, out dateTime))
			{
				XmlForm document = new XmlForm(location);
				document.AddLabel(GetLocalString("Location"), location);
				document.AddLabel(GetLocalString("Version"), version.ToString());
				document.AddLabel(GetLocalString("DateTime"), String.Format("{0:d} {0:t}", dateTime));
				document.AddPost(GetLocalString("Restore"),CreateUrl(new MobileAdminCommand(RestoreBackup),"path",entry.Path,"loc",location,"ver",version.ToString()),"", GetLocalString("Restore Confirm"));
				document.AddPost(GetLocalString("Delete"),CreateUrl(new MobileAdminCommand(DeleteBackup),"path",entry.Path,"loc",location,"ver",version.ToString()),"", GetLocalString("Delete Confirm"));
				document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path));
				return document;
			}else
			{
				this.StatusCode = 400;
				return new XmlPopup(GetLocalString("Backup Loading Error"),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path));
			}
		}

		/// <summary>
		/// Restores a named backup through ADSI RestoreWithPassword with flags 0 and the password
		/// from the posted form. When the call fails, it returns a password form whose back link
		/// returns to this backup's detail page.
		/// </summary>
		private MobileAdminDocument RestoreBackup()
		{
			int version = int.Parse(QueryString["ver"]);
			String location = QueryString["loc"];
			DateTime dateTime;
			if(GetBackupInfo(version, location, out dateTime))
			{
				try
				{
					// Invoke wraps the provider's error in TargetInvocationException, which the
					// catch below treats as a password problem. On the first post from
					// DisplayBackupInfo no password field is present, so the form value is null.
					entry.Invoke("RestoreWithPassword", location, version, 0, Form[GetLocalString("Password")]);
					this.LogAudit("Restored IIS metabase from location: {0} version: {1} time: {2}",location, version.ToString(),dateTime.ToString());
					MultipartDocument retdoc = new MultipartDocument();
					retdoc.AddDocument(new XmlPopup(GetLocalString("Restored", location, version, dateTime),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path)), "text/xml", null);
					retdoc.AddDocument(DisplayBackupRestore(), "text/xml", CreateUrl(new MobileAdminCommand(DisplayBackupRestore), "path", entry.Path));
					return retdoc;
				}
				catch(System.Reflection.TargetInvocationException)
				{
					// Every failure of the restore call reaches this form, whatever its cause, and
					// nothing is logged.
					XmlForm document = new XmlForm(GetLocalString("Password Required"));
					document.AddPassword(GetLocalString("Password"), "", true);
					document.AddSubmit(GetLocalString("Save"));
					document.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayBackupInfo), "path", entry.Path, "loc", location, "ver", version.ToString()));
					return document;
				}
			}
			else
			{
				this.StatusCode = 400;
				return new XmlPopup(GetLocalString("Backup Loading Error"), CreateUrl(new MobileAdminCommand(DisplayBackupRestore), "path", entry.Path));
			}
		}

		/// <summary>
		/// Deletes a named backup through the native interface, but only after confirming that the
		/// version and location still exist. A COMException from DeleteBackup is not caught here.
		/// </summary>
		private MobileAdminDocument DeleteBackup()
		{
			int version = int.Parse(QueryString["ver"]);
			String location = QueryString["loc"];
			DateTime dateTime;
			if(GetBackupInfo(version, location, out dateTime))
			{
				IISExt.IISComputer iisComputer = (IISExt.IISComputer)entry.NativeObject;
				iisComputer.DeleteBackup(location, version);
				this.LogAudit("Deleted metabase backup location: {0} version: {1} time: {2}", location,version.ToString(),dateTime.ToString());
				MultipartDocument retdoc = new MultipartDocument();
				retdoc.AddDocument(new XmlPopup(GetLocalString("Deleted", location, version, dateTime),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path)), "text/xml", null);
				retdoc.AddDocument(DisplayBackupRestore(), "text/xml", CreateUrl(new MobileAdminCommand(DisplayBackupRestore), "path", entry.Path));
				return retdoc;
			}
			else
			{
				this.StatusCode = 400;
				return new XmlPopup(GetLocalString("Backup Loading Error"), CreateUrl(new MobileAdminCommand(DisplayBackupRestore), "path", entry.Path));
			}
		}

		/// <summary>
		/// GET renders the backup form; POST creates the backup. "Set Password" must post "true" or
		/// "false", because Boolean.Parse throws on anything else, including a missing field.
		/// </summary>
		private MobileAdminDocument CreateBackup()
		{
			if(this.IsPost())
			{
				if(Boolean.Parse(Form[GetLocalString("Set Password")]))
				{
					// A mismatch returns a popup back to this form and creates nothing.
					if(Form[GetLocalString("Password")] == Form[GetLocalString("Password Confirm")])
					{
						// -1 as the version is the same bit pattern as MD_BACKUP_NEXT_VERSION.
						entry.Invoke("BackupWithPassword", Form[GetLocalString("Location")], -1, 0, Form[GetLocalString("Password")]);
					}else
					{
						return new XmlPopup(GetLocalString("Password Confirm Failed"), CreateUrl(new MobileAdminCommand(CreateBackup), "path", entry.Path));

					}
				}else
				{
					IISExt.IISComputer iisComputer = (IISExt.IISComputer)entry.NativeObject;
					// The unprotected backup uses the native interface with the same -1 version
					// and a flags value of 6.
					iisComputer.Backup(Form[GetLocalString("Location")], -1, 6);
				}
				this.LogAudit("Created metabase backup");
				MultipartDocument retdoc = new MultipartDocument();
				retdoc.AddDocument(new XmlPopup(GetLocalString("Backup Completed"),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path)), "text/xml", null);
				retdoc.AddDocument(DisplayBackupRestore(), "text/xml", CreateUrl(new MobileAdminCommand(DisplayBackupRestore), "path", entry.Path));
				return retdoc;

			}else
			{
				XmlForm document = new XmlForm(GetLocalString("Create Backup"));
				document.AddTextfield(GetLocalString("Location"),"",true);
				document.AddCheckbox(GetLocalString("Set Password"),false);
				document.AddPassword(GetLocalString("Password"),"",false);
				document.AddPassword(GetLocalString("Password Confirm"),"",false);
				document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(DisplayBackupRestore),"path",entry.Path));
				document.AddSubmit(GetLocalString("Create"));
				return document;
			}
		}
		
		/// <summary>
		/// Lists the FTP site nodes under the FTP service in entry. Each site's ServerComment
		/// serves as the display name, so a site without one makes the [0] index throw.
		/// </summary>
		private MobileAdminDocument IIsFtpService()
		{
			XmlList document = new XmlList(GetLocalString("FTP Sites"));
			foreach(DirectoryEntry listItem in entry.Children)
			{
				if(listItem.SchemaClassName=="IIsFtpServer")
				{
					document.AddItem((String)listItem.Properties["ServerComment"][0],CreateUrl(new MobileAdminCommand(IIsFtpServer),"path",listItem.Path),"iis-ftpsite.png");
				}
			}
			document.AddBack(GetLocalString("Back"),this.ServiceHomePage);
			return document;
		
		}

		/// <summary>
		/// Shows one FTP site: its state in the title, its virtual directories under ROOT, and the
		/// state-change buttons allowed in that state.
		/// </summary>
		private MobileAdminDocument IIsFtpServer()
		{
			// 4 and 6 are the stopped and paused states, as the comments further down note; every
			// other value is treated as running.
			int state = (int)entry.Properties["ServerState"][0];

			String path = QueryString["path"];
			// ROOT is opened from the raw query path instead of entry.Path and is disposed once
			// the list is built.
			DirectoryEntry rootPath = new DirectoryEntry(path+"/ROOT",this.ConnectAsUsername,this.ConnectAsPassword);
			String title;
			if(state == 4)
			{
				title = GetLocalString("Webserver Title Stopped", (String)entry.Properties["ServerComment"][0]);
			}else if(state == 6)
			{
				title = GetLocalString("Webserver Title Paused", (String)entry.Properties["ServerComment"][0]);
			}
			else
			{
				title = (String)entry.Properties["ServerComment"][0];
			}
			XmlDocumentBase document;
			// One MoveNext is enough to tell whether ROOT has any children. An empty site gets a
			// form with a label, since a list would have no rows.
			if(rootPath.Children.GetEnumerator().MoveNext())
			{
				document = new XmlList(title,false,Request,40);
				foreach(DirectoryEntry listItem in rootPath.Children)
				{
					if(listItem.SchemaClassName=="IIsFtpVirtualDir")
					{
						((XmlList)document).AddItem(listItem.Name,CreateUrl(new MobileAdminCommand(IIsFtpVirtualDir),"path",listItem.Path),"iis-ftpdir.png",null);
					}
				}
			}else
			{
				document = new XmlForm(title);
				((XmlForm)document).AddLabel(GetLocalString("No Subdirectories"));
			}
			rootPath.Dispose();
			// A stopped site offers only Start, a paused one Resume and Stop, and any other state
			// Stop and Pause.
			if(state == 4) // MD_SERVER_STATE_STOPPED:
			{
				document.AddPost(GetLocalString("Start"),CreateUrl(new MobileAdminCommand(IIsFtpServerStartStop),"path",entry.Path),"command=start",null);
			}else if(state == 6) // MD_SERVER_STATE_PAUSED:
			{
				document.AddPost(GetLocalString("Resume"),CreateUrl(new MobileAdminCommand(IIsFtpServerStartStop),"path",entry.Path),"command=resume",null);
				document.AddPost(GetLocalString("Stop"),CreateUrl(new MobileAdminCommand(IIsFtpServerStartStop),"path",entry.Path),"command=stop",null);
			}else
			{
				document.AddPost(GetLocalString("Stop"),CreateUrl(new MobileAdminCommand(IIsFtpServerStartStop),"path",entry.Path),"command=stop",null);
				document.AddPost(GetLocalString("Pause"),CreateUrl(new MobileAdminCommand(IIsFtpServerStartStop),"path",entry.Path),"command=pause",null);
			}
			
			// The back link goes to the parent node, which is the FTP service listing.
			document.AddLink(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(IIsFtpService),"path",entry.Parent.Path),"cancel");
			return document;
		}

		/// <summary>
		/// Carries out the posted command on the FTP site and logs it. An unrecognised or missing
		/// command does nothing and leaves the popup text empty.
		/// </summary>
		private MobileAdminDocument IIsFtpServerStartStop()
		{
			string text = "";
			string serverName = (string)entry.Properties["ServerComment"][0];
			switch(Form["command"])
			{
				case "start":
					// Start, Continue, Stop and Pause are ADSI methods invoked on the site node
					// itself.
					entry.Invoke("Start");
					this.LogAudit("Started FTP server '{0}'",serverName);
					text = GetLocalString("Started",serverName);
					break;
				case "resume":
					this.LogAudit("Resumed FTP server '{0}'",serverName);
					text = GetLocalString("Resumed",serverName);
					entry.Invoke("Continue");
					break;
				case "stop":
					this.LogAudit("Stopped FTP server '{0}'",serverName);
					text = GetLocalString("Stopped",serverName);
					entry.Invoke("Stop");
					break;
				case "pause":
					this.LogAudit("Paused FTP server '{0}'",serverName);
					text = GetLocalString("Paused",serverName);
					entry.Invoke("Pause");
					break;
			}
			XmlPopup popup = new XmlPopup(text, CreateUrl(new MobileAdminCommand(IIsFtpServer),"path",entry.Path));
			MultipartDocument retdoc = new MultipartDocument();
			retdoc.AddDocument(popup, "text/xml", null);
			// A new DirectoryEntry is assigned so that the re-rendered page reads ServerState
			// again, instead of the value already loaded into the old object's property cache.
			entry = new DirectoryEntry(QueryString["path"],this.ConnectAsUsername,this.ConnectAsPassword);
			retdoc.AddDocument(this.IIsFtpServer(), "text/xml", CreateUrl(new MobileAdminCommand(IIsFtpServer),"path",entry.Path));
			return retdoc;
		}

		private MobileAdminDocument IIsFtpServerProperties()
		{
			return null;
		}

		/// <summary>
		/// Lists the FTP virtual directories below this one. The back link is chosen from the
		/// parent: a parent named ROOT leads to the site page two levels up, and any other FTP
		/// virtual directory parent leads to that parent. Other parents get no back link.
		/// </summary>
		private MobileAdminDocument IIsFtpVirtualDir()
		{
			XmlList document = new XmlList(entry.Name);
			document.EmptyMessage = GetLocalString("No Subdirectories");
			foreach(DirectoryEntry listItem in entry.Children)
			{
				if(listItem.SchemaClassName=="IIsFtpVirtualDir")
				{
					document.AddItem(listItem.Name,CreateUrl(new MobileAdminCommand(IIsFtpVirtualDir),"path",listItem.Path),null);
				}
			}
			if(entry.Parent.Name == "ROOT")
			{
				document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(IIsFtpServer),"path",entry.Parent.Parent.Path));
			}else if(entry.Parent.SchemaClassName == "IIsFtpVirtualDir")
			{
				document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(IIsFtpVirtualDir),"path",entry.Parent.Path));
			}
			return document;
		}
		/// <summary>
		/// Restarts the five IIS-related services concurrently, then polls every 3 seconds until
		/// all report Done or 90 seconds have passed since the start. For example, a restart that
		/// finishes after 20 seconds returns after about 21 seconds.
		/// </summary>
		private MobileAdminDocument DoRestartIIS()
		{
			ServiceRestarter[] sr = new ServiceRestarter[5];
			DateTime d = DateTime.Now;
			sr[0] = new ServiceRestarter("IISADMIN",this);
			sr[0].AsyncRestartService();
			sr[1] = new ServiceRestarter("MSFTPSVC",this);
			sr[1].AsyncRestartService();
			sr[2] = new ServiceRestarter("SMTPSVC",this);
			sr[2].AsyncRestartService();
			sr[3] = new ServiceRestarter("NNTPSVC",this);
			sr[3].AsyncRestartService();
			sr[4] = new ServiceRestarter("W3SVC",this);
			sr[4].AsyncRestartService();
			// After a timeout the loop simply ends, so the audit line and the "Restarted IIS"
			// popup follow even if some services are still restarting.
			while(d.Add(new TimeSpan(0,1,30))>DateTime.Now)
			{
				Thread.Sleep(3000);
				if(sr[0].Done && sr[1].Done && sr[2].Done && sr[3].Done && sr[4].Done)
				{
					break;
				}
			}
			this.LogAudit("Restarted IIS");
			XmlPopup document = new XmlPopup(GetLocalString("Restarted IIS"), this.ServiceHomePage);
			return (MobileAdminDocument)document;

		}
		
		/// <summary>
		/// Lists the web site nodes under the web service in entry, named by their ServerComment,
		/// each linking to IIsWebserver.
		/// </summary>
		private MobileAdminDocument DisplayWebservice()
		{
			XmlList document = new XmlList(GetLocalString("Web Sites"));
			foreach(DirectoryEntry listItem in entry.Children)
			{
				if(listItem.SchemaClassName=="IIsWebServer")
				{
					document.AddItem((String)listItem.Properties["ServerComment"][0],CreateUrl(new MobileAdminCommand(this.IIsWebserver),"path",listItem.Path),"iis-website.png",null);
				}
			}
			document.AddLink(GetLocalString("Back"),this.ServiceHomePage,"cancel");
			return document;
		}

		private void DoWebserverCommand()
		{
		}
		
		/// <summary>
		/// The web counterpart of IIsFtpServer. It lists both virtual directories and plain web
		/// directories under ROOT and adds a Properties link.
		/// </summary>
		private MobileAdminDocument IIsWebserver()
		{
			int state = (int)entry.Properties["ServerState"][0];
			
			String path = QueryString["path"];
			DirectoryEntry rootPath = new DirectoryEntry(path+"/ROOT",this.ConnectAsUsername,this.ConnectAsPassword);
			String title;
			if(state == 4)
			{
				title = GetLocalString("Webserver Title Stopped", (String)entry.Properties["ServerComment"][0]);
			}else if(state == 6)
			{
				title = GetLocalString("Webserver Title Paused", (String)entry.Properties["ServerComment"][0]);
			}
			else
			{
				title = (String)entry.Properties["ServerComment"][0];
			}
			XmlDocumentBase document;
			// An empty ROOT gets a form with a label, because a list page would have nothing to
			// show.
			if(rootPath.Children.GetEnumerator().MoveNext())
			{
				document = new XmlList(title,false,Request,40);
				foreach(DirectoryEntry listItem in rootPath.Children)
				{
					if(listItem.SchemaClassName=="IIsWebVirtualDir")
					{
						((XmlList)document).AddItem(listItem.Name,CreateUrl(new MobileAdminCommand(DisplayWebVirtualDir),"path",listItem.Path),"iis-webdir.png",null);
					}else if(listItem.SchemaClassName=="IIsWebDirectory")
					{
						((XmlList)document).AddItem(listItem.Name,CreateUrl(new MobileAdminCommand(DisplayWebVirtualDir),"path",listItem.Path),"iis-webdir.png",null);
					}
				}
			}else
			{
				document = new XmlForm(title);
				((XmlForm)document).AddLabel(GetLocalString("No Subdirectories"));
			}
			rootPath.Dispose();
			// State 4 is stopped and 6 paused, as the comments say; the buttons offered follow the
			// same rule as for FTP sites.
			if(state == 4) // MD_SERVER_STATE_STOPPED:
			{
				document.AddPost(GetLocalString("Start"),CreateUrl(new MobileAdminCommand(IIsWebServerStartStop),"path",entry.Path),"command=start",null);
			}else if(state == 6) // MD_SERVER_STATE_PAUSED:
			{
				document.AddPost(GetLocalString("Resume"),CreateUrl(new MobileAdminCommand(IIsWebServerStartStop),"path",entry.Path),"command=resume",null);
				document.AddPost(GetLocalString("Stop"),CreateUrl(new MobileAdminCommand(IIsWebServerStartStop),"path",entry.Path),"command=stop",null);
			}else
			{
				document.AddPost(GetLocalString("Stop"),CreateUrl(new MobileAdminCommand(IIsWebServerStartStop),"path",entry.Path),"command=stop",null);
				document.AddPost(GetLocalString("Pause"),CreateUrl(new MobileAdminCommand(IIsWebServerStartStop),"path",entry.Path),"command=pause",null);
			}
			document.AddLink(GetLocalString("Properties"),CreateUrl(new MobileAdminCommand(IIsWebServerProperties),"path",entry.Path));
			// The parent of a site node is the web service node that DisplayWebservice lists.
			document.AddLink(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(DisplayWebservice),"path",entry.Parent.Path),"cancel");
			return document;
		}

		/// <summary>
		/// Runs the posted state change on the web site, logs it, and returns a popup plus the
		/// re-rendered site page. An unknown command changes nothing.
		/// </summary>
		private MobileAdminDocument IIsWebServerStartStop()
		{
			string text = "";
			string serverName = (string)entry.Properties["ServerComment"][0];
			switch(Form["command"])
			{
				case "start":
					entry.Invoke("Start");
					this.LogAudit("Started web server '{0}'",serverName);
					text = GetLocalString("Started",serverName);
					break;
				case "resume":
					text = GetLocalString("Resumed",serverName);
					this.LogAudit("Resumed web server '{0}'",serverName);
					entry.Invoke("Continue");
					break;
				case "stop":
					text = GetLocalString("Stopped",serverName);
					this.LogAudit("Stopped web server '{0}'",serverName);
					entry.Invoke("Stop");
					break;
				case "pause":
					text = GetLocalString("Paused",serverName);
					this.LogAudit("Paused web server '{0}'",serverName);
					entry.Invoke("Pause");
					break;
			}
			XmlPopup popup = new XmlPopup(text, CreateUrl(new MobileAdminCommand(IIsWebserver),"path",entry.Path));
			MultipartDocument retdoc = new MultipartDocument();
			retdoc.AddDocument(popup, "text/xml", null);
			// A fresh entry is assigned so that IIsWebserver reads the new ServerState instead of
			// the cached one.
			entry = new DirectoryEntry(QueryString["path"],this.ConnectAsUsername,this.ConnectAsPassword);
			retdoc.AddDocument(this.IIsWebserver(), "text/xml", CreateUrl(new MobileAdminCommand(IIsWebserver),"path",entry.Path));
			return retdoc;
		}
		/// <summary>
		/// POST writes the Description field into ServerComment and commits it before re-rendering.
		/// Otherwise it only renders the form.
		/// </summary>
		private MobileAdminDocument IIsWebServerProperties()
		{
			if(this.IsPost())
			{
				// changeValue only stages the value in the property cache; nothing reaches the
				// metabase until CommitChanges.
				changeValue(this.entry,"ServerComment",Form[GetLocalString("Description")]);
				entry.CommitChanges();
				this.LogAudit("Edited properties for web server '{0}'",(string)entry.Properties["ServerComment"][0]);
				XmlPopup popup = new XmlPopup(GetLocalString("Saved Changes",entry.Properties["ServerComment"][0]), CreateUrl(new MobileAdminCommand(IIsWebServerProperties),"path",entry.Path));
				MultipartDocument retdoc = new MultipartDocument();
				retdoc.AddDocument(popup, "text/xml", null);
				retdoc.AddDocument(this.DisplayIIsWebServerProperties(), "text/xml", CreateUrl(new MobileAdminCommand(IIsWebServerProperties),"path",entry.Path));
				return retdoc;
			}else
			{
				return this.DisplayIIsWebServerProperties();
			}

		}
		/// <summary>
		/// A single-field form that edits the site's ServerComment and posts back to
		/// IIsWebServerProperties.
		/// </summary>
		private MobileAdminDocument DisplayIIsWebServerProperties()
		{
			XmlForm document = new XmlForm((string)entry.Properties["ServerComment"][0]);
			document.AddTextfield(GetLocalString("Description"),(string)entry.Properties["ServerComment"][0],true);
			document.AddSubmit(GetLocalString("Save"));
			document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(this.IIsWebserver),"path",entry.Path));
			return document;
		}

		/// <summary>
		/// Lists child virtual and web directories and picks the back link from the parent's class.
		/// A ROOT virtual directory parent leads to the site page two levels up, any other virtual
		/// or web directory parent leads to that parent, and other classes get no back link.
		/// </summary>
		private MobileAdminDocument DisplayWebVirtualDir()
		{
			XmlList document = new XmlList(entry.Name);
			document.EmptyMessage = GetLocalString("No Subdirectories");
			foreach(DirectoryEntry listItem in entry.Children)
			{
				if(listItem.SchemaClassName=="IIsWebVirtualDir")
				{
					document.AddItem(listItem.Name,CreateUrl(new MobileAdminCommand(DisplayWebVirtualDir),"path",listItem.Path),null,null);
				}else if(listItem.SchemaClassName=="IIsWebDirectory")
				{
					document.AddItem(listItem.Name,CreateUrl(new MobileAdminCommand(DisplayWebVirtualDir),"path",listItem.Path),null,null);
				}
			}
			switch(entry.Parent.SchemaClassName)
			{
				case "IIsWebVirtualDir":
					if(entry.Parent.Name == "ROOT")
					{
						document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(this.IIsWebserver),"path",entry.Parent.Parent.Path));
					}else
					{
						document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(this.DisplayWebVirtualDir),"path",entry.Parent.Path));
					}
					break;
				case "IIsWebDirectory":
					document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(this.DisplayWebVirtualDir),"path",entry.Parent.Path));
					break;
			}
			document.AddLink(GetLocalString("Properties"),CreateUrl(new MobileAdminCommand(this.WebVirtualDirProperties),"path",entry.Path));
			return document;
		}

		/// <summary>
		/// Handles every post from the properties form. Buttons send a "command" value and make
		/// single changes. The Save button sends no command and falls to the default branch, which
		/// applies the form fields. Every post ends with CommitChanges and a re-rendered form.
		/// </summary>
		private MobileAdminDocument WebVirtualDirProperties()
		{
			bool isRoot = entry.SchemaClassName=="IIsWebVirtualDir";
			if(this.IsPost())
			{
				bool commandDone = true;
				switch(Form["command"])
				{
					// Switching to a local directory clears the redirect. If the stored Path is
					// empty or a UNC path, it is replaced with "C:\" so that the form then shows a
					// local path.
					case "changefile":
						changeValue(entry, "HttpRedirect","");
						
						string path = (String)entry.Properties["Path"][0];
						this.LogAudit("Changed web virtual directory '{0}' to point to directory",entry.Name);
						if(path.Trim().Length == 0 || path.StartsWith(@"\\"))
						{
							
							changeValue(entry, "Path","C:\\");
						}
						break;
					// The reverse of changefile: any Path that is empty or not UNC gets a
					// "\\{server}\{share}" placeholder to edit.
					case "changenetwork":
						changeValue(entry, "HttpRedirect","");
						this.LogAudit("Changed web virtual directory '{0}' to point to network share",entry.Name);
						string path2 = (String)entry.Properties["Path"][0];
						if(path2.Trim().Length == 0 || !path2.StartsWith(@"\\"))
						{
							changeValue(entry, "Path",@"\\{server}\{share}");
						}
						break;
					case "changeredirect":
						// A non-empty HttpRedirect is what makes the properties form switch to its
						// redirect layout.
						changeValue(entry, "HttpRedirect",@"http://");
						this.LogAudit("Changed web virtual directory '{0}' http redirect",entry.Name);
						break;
					case "changedir":
						changeValue(entry, "HttpRedirect","");
						this.LogAudit("Changed web directory '{0}' to point to directory",entry.Name);
						break;
					case "removeapp":
						entry.Invoke("AppDelete"); 
						this.LogAudit("Removed application from web directory '{0}'",entry.Name);
						break;
					case "createapp":
						// After the application is created, its friendly name is set to the
						// directory name.
						entry.Invoke("AppCreate2", 2); // Medium (Pooled Process)
						this.LogAudit("Created application on web directory '{0}'",entry.Name);
						changeValue(entry, "AppFriendlyName", entry.Name);
						break;
					default:
						commandDone = false;
						break;
				}
			
				if(!commandDone)
				{
					// Which fields exist in the post depends on the layout that was rendered. The
					// redirect layout posts "Redirect", and the content layout posts a path and
					// the access fields, so only one branch applies.
					string redirect = Form[GetLocalString("Redirect")];
					
					string localPath = Form[GetLocalString("Local Path")];
					string networkPath = Form[GetLocalString("Network Directory")];
					
					if(redirect != null)
					{
						// All three redirect checkboxes must be present as "true" or "false", or
						// bool.Parse throws.
						bool exactUrl = bool.Parse(Form[GetLocalString("Exact URL")]);
						bool childDir = bool.Parse(Form[GetLocalString("Child Directory")]);
						bool permRedir =bool.Parse(Form[GetLocalString("Permanent Redirection")]);
						if(exactUrl)
						{
							redirect+=", EXACT_DESTINATION";
						}
						if(childDir)
						{
							redirect+=", CHILD_ONLY";
						}
						if(permRedir)
						{
							redirect+=", PERMANENT";
						}
						changeValue(this.entry, "HttpRedirect",redirect);
					}else if(localPath != null || networkPath != null)
					{
						if(localPath != null)
						{
							changeValue(this.entry, "Path",localPath);
						}else
						{
							changeValue(this.entry, "Path",networkPath);
						}
						// The current flags are read and only the bits shown on the form are
						// changed, so any other bits in AccessFlags are kept.
						int flags = (int)entry.Properties["AccessFlags"][0];
						SetFlag(ref flags, MD_ACCESS_SOURCE, Form[GetLocalString("Script Source Access")]);
						SetFlag(ref flags, MD_ACCESS_READ, Form[GetLocalString("Read")]);
						SetFlag(ref flags, MD_ACCESS_WRITE, Form[GetLocalString("Write")]);
						// "executables" turns on both execute and script. "scripts" turns on
						// script and turns off execute. "none" turns off both. For example, flags
						// 0x205 saved with "scripts" becomes 0x201.
						bool setExecute = Form[GetLocalString("Execute Permissions")] == "executables";
						bool setExecuteScript = setExecute | Form[GetLocalString("Execute Permissions")] == "scripts";
						SetFlag(ref flags, MD_ACCESS_SCRIPT, setExecuteScript);
						SetFlag(ref flags, MD_ACCESS_EXECUTE, setExecute);
						changeValue(this.entry, "AccessFlags", flags);
						int browseFlags = (int)entry.Properties["DirBrowseFlags"][0];
						SetFlag(ref browseFlags, MD_DIRBROW_ENABLED, Form[GetLocalString("Directory Browsing")]);
						changeValue(this.entry, "DirBrowseFlags", browseFlags);
						// The form asks whether to log, while the metabase stores DontLog, so the
						// value is inverted.
						changeValue(this.entry, "DontLog", Form[GetLocalString("Log Visits")].ToLower() == "false");
						changeValue(this.entry, "ContentIndexed", Form[GetLocalString("Index This Resource")].ToLower() == "true");
						// These two fields are posted only when the form rendered them as
						// editable, which it does just for an application root.
						if(Form[GetLocalString("Application Name")] != null)
							changeValue(this.entry, "AppFriendlyName", Form[GetLocalString("Application Name")]);
						if(Form[GetLocalString("Application Protection")] != null)
						{
							int protectionLevel = int.Parse(Form[GetLocalString("Application Protection")]);
							changeValue(this.entry, "AppIsolated", protectionLevel);
						}
						
					}

					this.LogAudit("Edited properties for web directory '{0}'",entry.Name);
				}
				// Runs for command and Save posts alike, so each staged change is written in one
				// commit.
				entry.CommitChanges();
				MultipartDocument retdoc = new MultipartDocument();
				XmlPopup popup = new XmlPopup(GetLocalString("Saved Changes",entry.Name), CreateUrl(new MobileAdminCommand(WebVirtualDirProperties),"path",entry.Path));
				retdoc.AddDocument(popup, "text/xml", null);
				retdoc.AddDocument(this.DisplayWebVirtualDirProperties(), "text/xml", CreateUrl(new MobileAdminCommand(WebVirtualDirProperties), "path", entry.Path));
				return retdoc;
			}else
			{
				return this.DisplayWebVirtualDirProperties();
			}
		}

		/// <summary>
		/// A form value of "true" in any case sets the bit, and any other string clears it. A null
		/// value throws on ToLower.
		/// </summary>
		private static void SetFlag(ref int flagsVar, uint flag, string on)
		{
			SetFlag(ref flagsVar, flag, on.ToLower() == "true");
		}

		/// <summary>
		/// Sets with OR only when the bit is clear and clears with XOR only when it is set, so the
		/// XOR never turns a clear bit on. For example, 0x3 with flag 0x2 off gives 0x1, and 0x1
		/// with 0x2 off stays 0x1.
		/// </summary>
		private static void SetFlag(ref int flagsVar, uint flag, bool on)
		{
			if(on)
			{
				if((flagsVar&flag) == 0)
				{
					flagsVar = (int) (flagsVar | flag);
				}
			}else
			{
				if((flagsVar&flag) > 0)
				{
					flagsVar = (int) (flagsVar ^ flag);
				}
			}
		}

		/// <summary>
		/// Builds the properties form in one of two layouts, chosen by whether HttpRedirect is
		/// empty. isRoot separates virtual directories, which have their own Path, from plain web
		/// directories, which get only a label.
		/// </summary>
		private XmlDocumentBase DisplayWebVirtualDirProperties()
		{
			bool isRoot = entry.SchemaClassName=="IIsWebVirtualDir";
			XmlForm document = new XmlForm(entry.Name);
			document.AddSubmit(GetLocalString("Save"));
			document.AddLabel(GetLocalString("Content Source Label"));
			String redirect = (String)entry.Properties["HttpRedirect"][0];
			if(redirect.Length == 0)
			{
				if(isRoot)
				{
					string path = (String)entry.Properties["Path"][0];
					// A leading double backslash marks a UNC share, which decides whether the path
					// is shown as a network or a local field and which switch button is offered.
					if(path.StartsWith(@"\\"))
					{
						document.AddTextfield(GetLocalString("Network Directory"),path,true);
						document.AddPost(GetLocalString("Change To Redirect"),null,"command=changeredirect",null);
						document.AddPost(GetLocalString("Change To File"),null,"command=changefile",null);
					}
					else
					{
						document.AddTextfield(GetLocalString("Local Path"),path,true);
						document.AddPost(GetLocalString("Change To Redirect"),null,"command=changeredirect",null);
						document.AddPost(GetLocalString("Change To Network"),null,"command=changenetwork",null);
					}
				}else
				{
					document.AddLabel(GetLocalString("Designated Directory"),entry.Name);
					document.AddPost(GetLocalString("Change To Redirect"),null,"command=changeredirect",null);
				}
				object f = entry.Properties["AccessFlags"]; // to trigger a property change
				int flags = (int)entry.Properties["AccessFlags"][0];
				int browseFlags = (int)entry.Properties["DirBrowseFlags"][0];
				bool dontLog = (bool)entry.Properties["DontLog"][0];
				bool contentIndexed = (bool)entry.Properties["ContentIndexed"][0];
				document.AddCheckbox(GetLocalString("Script Source Access"),(flags&(uint)MD_ACCESS_SOURCE) > 0);
				document.AddCheckbox(GetLocalString("Read"),(flags&(uint)MD_ACCESS_READ) > 0);
				document.AddCheckbox(GetLocalString("Write"),(flags&(uint)MD_ACCESS_WRITE) > 0);
				document.AddCheckbox(GetLocalString("Directory Browsing"),(browseFlags&(uint)MD_DIRBROW_ENABLED) > 0);
				document.AddCheckbox(GetLocalString("Log Visits"), !dontLog);
				document.AddCheckbox(GetLocalString("Index This Resource"), contentIndexed);
				string appFriendlyName = (string)entry.Properties["AppFriendlyName"][0];
				string appRoot = (string)entry.Properties["AppRoot"][0];
				// Checks whether this node is itself an application root. For AppRoot
				// "/LM/W3SVC/1/ROOT/app", the part from the second slash is "/W3SVC/1/ROOT/app",
				// and it is matched case-insensitively against the end of entry.Path. An AppRoot
				// with no second slash makes Substring throw.
				bool isWebApplicationRoot = entry.Path.ToLower().EndsWith(appRoot.Substring(appRoot.IndexOf("/",1)).ToLower());
				if(isWebApplicationRoot)
				{
					document.AddTextfield(GetLocalString("Application Name"), appFriendlyName, true);
				}else
				{
					document.AddLabel(GetLocalString("Application Name"), appFriendlyName);
				}
				// The text after "root" in AppRoot, so "/LM/W3SVC/1/ROOT/app" yields "/app" and
				// the site root yields "".
				string startingPoint = appRoot.Substring(appRoot.ToLower().IndexOf("root")+4);
				DirectoryEntry parent = entry;
				// Climbs the parents until it reaches the site node, whose ServerComment forms the
				// "<site>/app" starting-point label.
				while(parent.SchemaClassName != "IIsWebServer")
				{
					parent = parent.Parent;
				}
				document.AddLabel(GetLocalString("Starting Point"),"<"+parent.Properties["ServerComment"][0].ToString()+">"+startingPoint);
				int currentValue = 0;
				// these are in a specific order!
				if((flags & (uint)MD_ACCESS_EXECUTE) > 0)
				{
					// Execute is checked before script, so a node with both bits set shows
					// "Scripts And Executables". Index 2, 1 or 0 matches the value order none,
					// scripts, executables.
					currentValue = 2;
				}else if((flags & (uint)MD_ACCESS_SCRIPT) > 0)
				{
					currentValue = 1;
				}
				document.AddSelect(GetLocalString("Execute Permissions"),new string[3] {GetLocalString("None"),GetLocalString("Scripts Only"),GetLocalString("Scripts And Executables")},new string[3] {"none","scripts","executables"}, currentValue);
				//AppIsolated property:
				//	0 Low (IIS Process)
				//	2 Medium (Pooled) - pooled processes
				//	1 High (Isolated process) - out of process
						
				int appIsolated = (int)entry.Properties["AppIsolated"][0];
				if(isWebApplicationRoot)
				{
					// The options are listed in-process, pooled, out-of-process with values "0",
					// "2", "1", so AppIsolated 2 is shown at index 1 and AppIsolated 1 at index 2.
					switch(appIsolated)
					{
						case 0:currentValue=0;break;
						case 2:currentValue=1;break;
						case 1:currentValue=2;break;
					}
					document.AddSelect(GetLocalString("Application Protection"),new string[3] {GetLocalString("App In Process"),GetLocalString("App Pooled Process"),GetLocalString("App Out Of Process")},new string[3] {"0","2","1"}, currentValue);
				}else
				{
					switch(appIsolated)
					{
						case 0:document.AddLabel(GetLocalString("Application Protection"),GetLocalString("App In Process"));break;
						case 2:document.AddLabel(GetLocalString("Application Protection"),GetLocalString("App Pooled Process"));break;
						case 1:document.AddLabel(GetLocalString("Application Protection"),GetLocalString("App Out Of Process"));break;
					}
				}
				if(isWebApplicationRoot)
				{
					document.AddPost(GetLocalString("Remove App"),null,"command=removeapp",null);
				}else
				{
					document.AddPost(GetLocalString("Create App"),null,"command=createapp",null);
				}
				document.AddLink(GetLocalString("Documents"),CreateUrl(new MobileAdminCommand(IIsWebVirtualDirDocuments),"path",entry.Path));
				
			}else
			{
				string[] redirects = redirect.Split(',');
				document.AddURL(GetLocalString("Redirect"),redirects[0],true);
				bool exactUrl = false;
				bool childDir = false;
				bool permRedir = false;
				for(int i = 1; i < redirects.Length; i++)
				{
					if(redirects[i].Trim() == "EXACT_DESTINATION")
					{
						exactUrl = true;
					}else if(redirects[i].Trim() == "CHILD_ONLY")
					{
						childDir = true;
					}else if(redirects[i].Trim() == "PERMANENT")
					{
						permRedir = true;
					}
				}
				document.AddCheckbox(GetLocalString("Exact URL"),exactUrl);
				document.AddCheckbox(GetLocalString("Child Directory"),childDir);
				document.AddCheckbox(GetLocalString("Permanent Redirection"),permRedir);
				if(isRoot)
				{
					document.AddPost(GetLocalString("Change To File"),null,"command=changefile",null);
					document.AddPost(GetLocalString("Change To Network"),null,"command=changenetwork",null);
				}else
				{
					document.AddPost(GetLocalString("Change To Designated Directory"),null,"command=changedir",null);
				}

			}
			// Both layouts end with a back link to the directory listing for this same node.
			document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(DisplayWebVirtualDir),"path",entry.Path));
			return document;
		}

		/// <summary>
		/// Edits the default documents and footer. A POST first normalises and saves the values,
		/// and the form is then rebuilt from the entry, so it shows what was committed. A GET
		/// returns the form alone, and a POST returns a popup followed by the form.
		/// </summary>
		private MobileAdminDocument IIsWebVirtualDirDocuments()
		{
			MultipartDocument retdoc = null;
			if(this.IsPost())
			{
				// Entries are trimmed and joined with bare commas, so "a.htm , b.asp" is stored as
				// "a.htm,b.asp".
				string[] defaultDocs = Form[GetLocalString("Default Document")].Split(',');
				string newDefaultDocs = "";
				for(int i = 0; i < defaultDocs.Length; i++)
				{
					newDefaultDocs+=defaultDocs[i].Trim();
					if(i<defaultDocs.Length-1)
					{
						newDefaultDocs+=",";
					}
				}
				changeValue(this.entry, "DefaultDoc",newDefaultDocs);

				int dirBrowseFlags = (int)this.entry.Properties["DirBrowseFlags"][0];
				// The checkbox controls the load-default-document bit; the other DirBrowseFlags
				// bits are kept.
				SetFlag(ref dirBrowseFlags, MD_DIRBROW_LOADDEFAULT, Form[GetLocalString("Enable Default Document")]);
				changeValue(this.entry, "DirBrowseFlags", dirBrowseFlags);
				changeValue(this.entry, "EnableDocFooter", Form[GetLocalString("Enable Document Footer")].ToLower() == "true");
				changeValue(this.entry, "DefaultDocFooter", Form[GetLocalString("Document Footer")]);

				entry.CommitChanges();
				this.LogAudit("Changed default documents for web directory '{0}'",entry.Name);
				XmlPopup popup = new XmlPopup(GetLocalString("Saved Changes",entry.Name), CreateUrl(new MobileAdminCommand(IIsWebVirtualDirDocuments),"path",entry.Path));
				retdoc = new MultipartDocument();
				retdoc.AddDocument(popup, "text/xml", null);
			}
			XmlForm document = new XmlForm(entry.Name);
			int dirBrowseFlags2 = (int)this.entry.Properties["DirBrowseFlags"][0];
			document.AddCheckbox(GetLocalString("Enable Default Document"), (dirBrowseFlags2&(uint)MD_DIRBROW_LOADDEFAULT)>0);
			// For display the stored list is rejoined with ", ", so "a.htm,b.asp" shows as "a.htm,
			// b.asp". An empty DefaultDoc shows as an empty field.
			string[] defaultDocs2  = ((string)this.entry.Properties["DefaultDoc"][0]).Split(',');
			string defaultDocs2Str = "";
			for(int i = 0; i < defaultDocs2.Length; i++)
			{
				defaultDocs2Str+=defaultDocs2[i].Trim();
				if(i < defaultDocs2.Length-1)
				{
					defaultDocs2Str+=", ";
				}
			}

			document.AddTextfield(GetLocalString("Default Document"),defaultDocs2Str,true);
			bool docFooter = (bool)this.entry.Properties["EnableDocFooter"][0];
			document.AddCheckbox(GetLocalString("Enable Document Footer"), docFooter);
			document.AddTextfield(GetLocalString("Document Footer"),(string)this.entry.Properties["DefaultDocFooter"][0], false);
			document.AddSubmit(GetLocalString("Save"));
			document.AddBack(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(this.WebVirtualDirProperties),"path",entry.Path));
			if(retdoc!=null)
			{
				retdoc.AddDocument(document, "text/xml", CreateUrl(new MobileAdminCommand(IIsWebVirtualDirDocuments),"path",entry.Path));
				return retdoc;
			}else
			{
				return document;
			}
			

		}

		/// <summary>
		/// Stages a single value in the entry's property cache without committing. A null value
		/// clears the property, a property with no values gets the value added, and otherwise only
		/// the first value is replaced, so any later values of a multi-valued property remain.
		/// </summary>
		public static void changeValue(DirectoryEntry entry, string strProp, object value)
		{
			PropertyValueCollection modProps;
			modProps=entry.Properties[strProp];
			if (modProps.Count == 0)
			{
				
				// Clearing an already empty collection just leaves the property without values.
				if(value==null)
				{
					modProps.Clear();
				}else
				{
					modProps.Add(value);
				}


			}
			else
			{
				// The comparison uses object reference equality, so boxed numbers and bools count
				// as different and are rewritten each time.
				if(modProps[0]!=value)
				{
					if(value==null)
					{
						modProps.Clear();
					}else
					{
						modProps[0]=value;
					}
				}
			}
		}
	}
}
