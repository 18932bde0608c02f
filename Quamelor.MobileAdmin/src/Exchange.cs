/*
 * Serves a mobile Exchange administration UI as pages that each return an XML list, form or popup,
 * and that link to one another through URLs built by CreateUrl. Directory pages read and write
 * Active Directory through a DirectoryEntry that is bound lazily to the "path" query parameter.
 * Each link passes the next object's LDAP path, so the next request can bind to it again. Queue
 * and message pages use WMI, and the wmiApp field must name the right namespace before any query
 * helper is called. Store and server details go through CDOEXM objects opened on the same LDAP
 * path, and DispatchMethod turns COM failures into popups and closes the bound entry at the end of
 * each request.
 */
namespace Quamelor.MobileAdmin   
{
	using System;
	using System.DirectoryServices;
	using Microsoft.Win32;
	using CDOEXM;
	using System.Security.Principal;
	using System.Management;
	using System.Collections;

	/// <summary>
	/// Page class whose handler methods are passed as MobileAdminCommand delegates into generated
	/// URLs. The inherited dispatch runs the chosen handler, and most handlers depend on the entry
	/// property, so their URLs must carry a "path" parameter.
	/// </summary>
	public class Exchange : WMIPage
	{
		/// <summary>
		/// Backing field for entry. It stays null until first use and is closed in the finally
		/// block of DispatchMethod, so a handler must not keep it beyond the current request.
		/// </summary>
		DirectoryEntry _entry = null;
		/// <summary>
		/// Binds lazily to the directory object named by the request's "path" parameter, using the
		/// page's connect credentials with secure, server-bound authentication. It returns null
		/// when the request has no "path", so any handler that dereferences it needs that parameter
		/// in its URL.
		/// </summary>
		private DirectoryEntry entry
		{
			get
			{
				if (_entry == null)
				{
					// The query string is read only on the first access. Later accesses in the
					// same request return the cached _entry.
					string strPath = Request.QueryString["path"];
					if (strPath != null)
					{
						// Creating the DirectoryEntry does not contact the server. A bad path or
						// bad credentials only show up when a property or child is first read,
						// inside whichever handler reads it.
						_entry = new DirectoryEntry(strPath,
							this.ConnectAsUsername,this.ConnectAsPassword,AuthenticationTypes.Secure|AuthenticationTypes.ServerBind);
					}
				}
				return _entry;
			}
			// Lets a handler replace the cached binding. The finally block in DispatchMethod
			// closes whatever object is held here at the end of the request.
			set
			{
				_entry = value;
			}
		}

		/// <summary>
		/// Wraps the inherited dispatch so that COM errors raised by directory or CDOEXM calls in
		/// any handler become localized 400 popups. Other exceptions pass through unchanged, and
		/// the lazily bound entry is released however the handler ends.
		/// </summary>
		protected override void DispatchMethod()
		{
			try
			{
				base.DispatchMethod();	
			}
			catch (Exception e)
			{
				// A COMException can arrive as is or as the InnerException of the exception that
				// reaches this catch. Both forms take the same path, and any other exception goes
				// to the rethrow below.
				if (e.InnerException is System.Runtime.InteropServices.COMException
					|| e is System.Runtime.InteropServices.COMException)
				{
					// Unwraps to the COMException itself, so the message and ErrorCode checks
					// below see the COM error and not a wrapper around it.
					System.Runtime.InteropServices.COMException ce = null;
					if (e is System.Runtime.InteropServices.COMException)
					{
						ce = (System.Runtime.InteropServices.COMException)e;
					}
					else
					{
						ce = (System.Runtime.InteropServices.COMException)e.InnerException;
					}

					// code for exchange not installed
					// From http://m2.mcse.ms/archive/55/71071.asp:  "Class not registered. This error is caused from CDOEXM not being registered. If this is the case, you can correct this error by re-registering the CDO libraries on the server being managed:  regsvr32 cdoex.dll. "
					if (ce.Message.IndexOf("COM object with CLSID") >= 0)
					{
						// Every recognized COM case answers with status 400 and a localized
						// XmlPopup written straight to the response, instead of letting the
						// exception reach the framework.
						Response.StatusCode = 400;
						XmlPopup p = new XmlPopup(this.GetLocalString("ExchangeClientNotInstalledError"));
						p.WriteResponse(Response);
					}
					else if (ce.ErrorCode == -2147221164) // ADDITIONAL INFO REQUIRED
					{
						// Two specific HRESULT values get their own localized messages. They are
						// matched by exact ErrorCode, so any other code falls through to the
						// generic branch.
						Response.StatusCode = 400;
						XmlPopup p = new XmlPopup(this.GetLocalString("ExchangeComError"));
						p.WriteResponse(Response);
					}
					else if (ce.ErrorCode == -2147016661) 
					{
						Response.StatusCode = 400;
						XmlPopup p = new XmlPopup(this.GetLocalString("ExchangeWrongDomain"));
						p.WriteResponse(Response);
					}
					else
					{
						// Only unrecognized COM errors are written to the event log. Their message
						// text is also passed into the localized string, so the user sees it in
						// the popup.
						WriteEventLogException(ce);
						Response.StatusCode = 400;
						XmlPopup p = new XmlPopup(this.GetLocalString("ExchangeComException",ce.Message));
						p.WriteResponse(Response);
					}
				}
				else
				{
					// Exceptions that are not COM errors are rethrown to whatever called
					// DispatchMethod.
					throw e;
				}
			}
			finally
			{
				// Runs on success, after a popup has been written and on rethrow, but only when
				// the entry property was actually used in this request. Errors from Close are
				// ignored, so they cannot replace the response or the original exception.
				if (this._entry != null)
				{
					try
					{
						this._entry.Close();
					}
					catch(Exception)
					{
						// don't worry about it
					}
				}
			}
			
		}


		/// <summary>
		/// Returns the server we are using as the directory server for the local exchange server. 55Update-WMI
		/// </summary>
		private string GetExchangeDirectoryServer()
		{
			// Returns the Name of the first Exchange_DSAccessDC instance, in WMI enumeration
			// order, whose Type is "0" or "1". It returns null when the set is empty or no
			// instance matches.
			string directoryServer;
			// The namespace stays set on the page after this call, so later WMI calls in the same
			// request use it unless they set their own.
			wmiApp = "MicrosoftExchangeV2";

			// we know the wmi namespace and class,
			// so just get all objects in the set and return the first one
			ManagementObjectCollection mngObjs = GetManagementObjectSet("select * from Exchange_DSAccessDC");

			// if nothing found, could not find server!
			foreach(ManagementObject mngObj in mngObjs)
			{

				// we want the first one of type 1 (config)
				// but if none, first one of type 0 (local)
				if( mngObj["Type"].ToString() == "0" || mngObj["Type"].ToString() == "1" )
				{
					directoryServer = mngObj["Name"].ToString();
					return directoryServer;
				}
			}

			return null; // If you get here, could not find any information from WMI
		}

		/// <summary>
		/// Escapes a value for use inside a quoted WQL string literal.
		/// </summary>
		private static string WqlEscape(object value)
		{
			// Backslashes are doubled before quotes are escaped, so the backslash added in front
			// of a quote is not doubled again: O'Ne\il becomes O\'Ne\\il. A null value stays null,
			// and concatenating it into a query gives an empty literal such as LinkName=''.
			if (value == null)
				return null;
			return value.ToString().Replace("\\", "\\\\").Replace("'", "\\'");
		}

		// 55Update-WMI
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			// Sets inherited status fields before the WMI lookup. Nothing below resets them on any
			// return path.
			serviceHandleStatus = true;
			serviceHandleStatusCode = ManagementStatus.InvalidNamespace;

			string directoryServer = null;

			try
			{
				// The LDAP binds below go to the server that Exchange_DSAccessDC reports, not to a
				// server taken from the request.
				directoryServer = GetExchangeDirectoryServer(); // 55Update-WMI
			}
			catch(ManagementException me)
			{
				// Only ManagementException is caught here. Any other failure goes to the handling
				// in DispatchMethod.
				this.Response.StatusCode = 400;
				return new XmlPopup(GetLocalString("Exchange55WMIError"));
			}

			// check if directory server was found
			if(directoryServer == null || directoryServer.Length == 0)
			{
				// Both a null result (no matching instance) and an empty Name end here with status
				// 400. This message is not localized.
				this.Response.StatusCode = 400;
				return new XmlPopup("Unable to find Directory Server for this Exchange server");
			}

			// directory server found
			this.LogAudit("Exchange connecting to directory server: " + directoryServer,  MobileAdminSettings.LogLevelEnum.Verbose);

			// connect to directory server
			DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + directoryServer + "/RootDSE",this.ConnectAsUsername,this.ConnectAsPassword,AuthenticationTypes.Secure|AuthenticationTypes.ServerBind);
			string rootName = rootEntry.Name; // Mono reads the root DSE's attributes only on this first call
			// The RootDSE's configurationNamingContext gives the DN of the configuration
			// partition. The services path is built by putting CN=Microsoft Exchange,CN=Services,
			// in front of it, for example CN=Microsoft
			// Exchange,CN=Services,CN=Configuration,DC=corp,DC=local. Indexing [0] assumes the
			// attribute is present.
			this.LogAudit("Found configuration naming context: " + rootEntry.Properties["configurationNamingContext"][0].ToString(),  MobileAdminSettings.LogLevelEnum.Verbose);
			// This local variable named entry hides the entry property, so this method never sets
			// _entry.
			DirectoryEntry entry = new DirectoryEntry("LDAP://" + directoryServer + "/CN=Microsoft Exchange,CN=Services," +
				rootEntry.Properties["configurationNamingContext"][0].ToString(),this.ConnectAsUsername,this.ConnectAsPassword,AuthenticationTypes.Secure|AuthenticationTypes.ServerBind);

			// Only the first child of class msExchOrganizationContainer is used. The method
			// returns from inside the loop, so a second organization would not be listed.
			foreach (DirectoryEntry org in entry.Children)
			{
				if (org.SchemaClassName == "msExchOrganizationContainer")
				{
					// The organization's name attribute fills the localized Title format string.
					XmlList list = new XmlList(String.Format(this.GetLocalString("Title"),firstProp(org,"name")));
					foreach(DirectoryEntry grp in org.Children)
					{
						// Admin group containers link to AdminGroupContainer, and a child whose
						// display name is exactly "Global Settings" links to GlobalSettings. All
						// other children of the organization are left out.
						if (grp.SchemaClassName == "msExchAdminGroupContainer")
						{
							list.AddItem(getDisplayName(grp),this.CreateUrl(new BasePage.MobileAdminCommand(this.AdminGroupContainer),"path",grp.Path),"folder.png");
						}
						else if (getDisplayName(grp) == "Global Settings")
						{
							list.AddItem(getDisplayName(grp),this.CreateUrl(new BasePage.MobileAdminCommand(this.GlobalSettings),"path",grp.Path),"exchange_settings.png");
						}
					}
					// Back leaves the Exchange pages and returns to the inherited server home
					// page.
					list.AddLink(this.GetLocalString("Back"),this.ServerHomePage,"cancel");
					return list;
				}
			}
			// Reached when the services container holds no organization container. It is returned
			// without setting a status code.
			return new XmlPopup("Error: Exchange not found");
		}

		private MobileAdminDocument GlobalSettings()
		{
			// Lists the msExchMessageDeliveryConfig children of the Global Settings object named
			// by "path" and skips other setting objects. Back goes to the service home page rather
			// than to a path-based page.
			XmlList list = new XmlList(getDisplayName(entry));
			foreach(DirectoryEntry setting in entry.Children)
			{
				if (setting.SchemaClassName == "msExchMessageDeliveryConfig")
				{
					list.AddItem(getDisplayName(setting),this.CreateUrl(new BasePage.MobileAdminCommand(this.DeliveryConfig),"path",setting.Path),"exchange_smtp.png");
				}
			}
			list.AddLink(this.GetLocalString("Back"),this.ServiceHomePage,"cancel");
			return list;
		}

		private MobileAdminDocument DeliveryConfig()
		{
			// GET shows the form and POST saves it. The three numeric fields are named by their
			// localized labels, so the POST branch must read Request.Form with the same
			// GetLocalString keys. If a key differed between the two branches, the save would read
			// null and changeValue would leave that attribute untouched.
			if (!IsPost())
			{
				XmlForm form = new XmlForm(getDisplayName(entry));
				form.AddLabel(this.GetLocalString("Delivery Label"));
				// firstProp returns "" for an unset attribute, so its field starts empty.
				form.AddNumeric(this.GetLocalString("Delivery Max Out"),firstProp(entry,"submissionContLength"),false);
				form.AddNumeric(this.GetLocalString("Delivery Max In"),firstProp(entry,"delivContLength"),false);
				form.AddNumeric(this.GetLocalString("Delivery Max Recipients"),firstProp(entry,"msExchRecipLimit"),false);
				form.AddSubmit(this.GetLocalString("Save"),null,this.GetLocalString("Saving Settings"));
				// Back returns to the Global Settings object, which is the parent of this delivery
				// configuration entry.
				form.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.GlobalSettings),"path",entry.Parent.Path),"cancel");
				return form;
			}
			else
			{
				// changeValue only stages edits in the entry's property cache, and nothing reaches
				// the directory until CommitChanges. A field missing from the post gives null and
				// leaves its attribute unchanged, while a blank field clears the attribute.
				changeValue(entry,"submissionContLength",Request.Form[this.GetLocalString("Delivery Max Out")]);
				changeValue(entry,"delivContLength",Request.Form[this.GetLocalString("Delivery Max In")]);
				changeValue(entry,"msExchRecipLimit",Request.Form[this.GetLocalString("Delivery Max Recipients")]);
				// Writes all three staged changes in one call. A COM failure here is turned into a
				// popup by DispatchMethod.
				entry.CommitChanges();
				this.LogAudit("Changed delivery configuration");
				XmlPopup popup = new XmlPopup(this.GetLocalString("Saved"));
				// Marks this same page's URL for cache clearing, so the next visit shows the saved
				// values instead of the earlier form.
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.DeliveryConfig),"path",entry.Path));
				return popup;
			}
		}

		private MobileAdminDocument AdminGroupContainer()
		{
			// Lists every child of the admin group container without filtering by class. Each
			// child links to AdminGroup.
			XmlList list = new XmlList(getDisplayName(entry));
			foreach(DirectoryEntry grp in entry.Children)
			{
				list.AddItem(getDisplayName(grp),CreateUrl(new BasePage.MobileAdminCommand(this.AdminGroup),"path",grp.Path),"folder.png");
			}
			list.AddLink(this.GetLocalString("Back"),this.ServiceHomePage,"cancel");
			return list;
		}

		private MobileAdminDocument AdminGroup()
		{
			XmlList list = new XmlList(getDisplayName(entry));
			foreach(DirectoryEntry sc in entry.Children)
			{
				// Only msExchServersContainer children are listed. Other contents of the admin
				// group are not shown.
				if (sc.SchemaClassName == "msExchServersContainer")
					list.AddItem(getDisplayName(sc),CreateUrl(new BasePage.MobileAdminCommand(this.ServersContainer),"path",sc.Path),"exchange_servers.png");
			}
			// Back goes to the admin group container, which is this group's parent.
			list.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.AdminGroupContainer),"path",entry.Parent.Path),"cancel");
			return list;

		}

		private MobileAdminDocument ServersContainer()
		{
			// Every child of a servers container is treated as a server and linked to Server.
			XmlList list = new XmlList(getDisplayName(entry));
			foreach(DirectoryEntry ex in entry.Children)
				list.AddItem(getDisplayName(ex),CreateUrl(new BasePage.MobileAdminCommand(this.Server),"path",ex.Path),"exchange_server.png");
			list.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.AdminGroup),"path",entry.Parent.Path),"cancel");
			return list;
		}

		private MobileAdminDocument Server()
		{
			XmlList list = new XmlList(getDisplayName(entry));
			// The Queues link carries this server's path. Queues uses that path only to build its
			// own links, including the link back to this page.
			list.AddItem(this.GetLocalString("Queues"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path),"exchange_queues.png");
			foreach(DirectoryEntry sub in entry.Children)
			{
				// Storage groups sit two levels down: the groups of each msExchInformationStore
				// child are merged into this one list. This is why the Back link in StorageGroup
				// goes to entry.Parent.Parent.
				if (sub.SchemaClassName == "msExchInformationStore")
				{
					foreach(DirectoryEntry sg in sub.Children)
					{
						list.AddItem(getDisplayName(sg),CreateUrl(new BasePage.MobileAdminCommand(this.StorageGroup),"path",sg.Path),"exchange_storagegroup.png");
					}
				}
			}

			list.AddLink(this.GetLocalString("Properties"),CreateUrl(new BasePage.MobileAdminCommand(this.ServerProperties),"path",entry.Path));
			list.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.ServersContainer),"path",entry.Parent.Path),"cancel");
			return list;
		}
		
		private MobileAdminDocument ServerProperties()
		{
			XmlForm form= new XmlForm(string.Format(this.GetLocalString("Properties Title"),getDisplayName(entry)));
			// Opens a CDOEXM ExchangeServer on the server's LDAP path with the connect
			// credentials, in read/write mode, failing if the object does not exist. Only its
			// ExchangeVersion is shown. Open failures are COM errors and are handled by
			// DispatchMethod.
			CDOEXM.ExchangeServer srv = new CDOEXM.ExchangeServerClass();
			srv.DataSource.Open(entry.Path, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenAsync, this.ConnectAsUsername, this.ConnectAsPassword);
			form.AddLabel(srv.ExchangeVersion);
			form.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.Server),"path",entry.Path),"cancel");
			return form;
		}

		private MobileAdminDocument Queues()
		{
			// Queues and Queue read the ExchangeLink class in cimv2\Applications\Exchange. The
			// freeze, thaw, delete and message pages use Exchange_Link and related classes in
			// MicrosoftExchangeV2, so the link name passed as "q" must match in both namespaces.
			wmiApp = @"cimv2\Applications\Exchange";

			// GetSortedManagementObjectSet returns the links ordered by LinkName. The title shows
			// their number, for example "Queues (7)".
			ArrayList mngObjs = GetSortedManagementObjectSet("ExchangeLink", "LinkName");
			XmlList list = new XmlList(
				this.GetLocalString("Queues")+" (" + mngObjs.Count + ")", true, Request, 100, true);
			
			for(int i = 0; i < mngObjs.Count; i++)
			{
				ManagementObject mngObj = (ManagementObject) mngObjs[i];

				string linkName = mngObj["LinkName"].ToString();

				// The label defaults to the raw link name. The checks below run in order and the
				// first true type flag picks a localized label. The two system queue names are
				// compared only when no type flag is set.
				string itemName = linkName;
				if ((bool)mngObj["TypeLocalDelivery"])
				{
					itemName = this.GetLocalString("Local delivery");
				}
				else if ((bool)mngObj["TypeRemoteDelivery"])
				{
					// remote delivery keeps the link name
				}
				else if ((bool)mngObj["TypeDeferredDelivery"])
				{
					itemName = this.GetLocalString("Messages queued for deferred delivery");
				}
				else if ((bool)mngObj["TypePendingRouting"])
				{
					itemName = this.GetLocalString("Messages waiting to be routed");
				}
				else if ((bool)mngObj["TypePendingCategorization"])
				{
					itemName = this.GetLocalString("Messages awaiting directory lookup");
				}
				else if ((bool)mngObj["TypePendingSubmission"])
				{
					itemName = this.GetLocalString("Messages pending submission");
				}
				else if (linkName.Equals("PostDSNGenerationQueue"))
				{
					itemName = this.GetLocalString("DSN messages pending submission");
				}
				else if (linkName.Equals("FailedMessageQueue"))
				{
					itemName = this.GetLocalString("Failed message retry queue");
				}

				// Each item reads "label - protocol (message count)", for example "Local delivery
				// - SMTP (3)". It links to Queue with the raw link name as "q", not the label.
				// SMTP links get the queue icon and others get the folder icon.
				list.AddItem(itemName + " - " + mngObj["ProtocolName"].ToString()
									+ " (" + mngObj["NumberOfMessages"] + ")",
					this.CreateUrl(new BasePage.MobileAdminCommand(this.Queue),"path",entry.Path,"q",linkName),
					mngObj["ProtocolName"].ToString().Equals("SMTP")? "exchange_queue.png" : "folder.png");
			}
			
			list.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.Server),"path",entry.Path),"cancel");

			return list;
		}

		private MobileAdminDocument Queue()
		{
			wmiApp = @"cimv2\Applications\Exchange";

			// "q" holds the link name chosen in Queues and is escaped before it goes into the WQL
			// literal. A null result means no link of that name exists at the moment.
			string qid = Request.QueryString["q"];
			ManagementObject mngObj = GetManagementObject("select * from ExchangeLink where LinkName='" + WqlEscape(qid) + "'");
			
			if (mngObj == null)
			{
				// When the queue is gone, the popup points back to Queues and marks the message
				// list, this page and the queue list for cache clearing, so none of them keeps
				// showing the vanished queue.
				this.Response.StatusCode = 400;
				XmlPopup popup = new XmlPopup(this.GetLocalString("Queue Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queues), "path", entry.Path));
				return popup;
			}

			// The count is parsed as an int so it can decide below whether the message actions are
			// offered.
			int count = int.Parse(mngObj["NumberOfMessages"].ToString());
			int size = int.Parse(mngObj["SizeOfQueue"].ToString());
			XmlForm queue = new XmlForm(qid);

			queue.AddLabel(this.GetLocalString("Queue name"),qid);
			queue.AddLabel(this.GetLocalString("NumberOfMessages"),count.ToString());
			queue.AddLabel(this.GetLocalString("SizeOfQueue"),size.ToString());
			if ((bool)mngObj["StateFrozen"])
				queue.AddLabel(this.GetLocalString("Status"),this.GetLocalString("StatusFrozen"));

			// Delete and enumerate actions appear only when the link holds messages, so an empty
			// queue shows just its labels and its state actions.
			if (count > 0)
			{
				// The two delete posts differ only in which handler runs, DeleteNDR or
				// DeleteNoNDR. Both ask for the same confirmation and act on every message in
				// every queue of this link.
				queue.AddPost(this.GetLocalString("DeleteNDR"),
					CreateUrl(new BasePage.MobileAdminCommand(this.DeleteNDR),"path",entry.Path,"q",qid),
					"command=deletemsg",
					this.GetLocalString("ConfirmDeleteAllMessages"));
				queue.AddPost(this.GetLocalString("DeleteNoNDR"),
					CreateUrl(new BasePage.MobileAdminCommand(this.DeleteNoNDR),"path",entry.Path,"q",qid),
					"command=deletemsgndr",
					this.GetLocalString("ConfirmDeleteAllMessages"));
				queue.AddLink(this.GetLocalString("EnumerateMessages"),
					CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages),"path",entry.Path,"q",qid));
			}

			// The force-connection, freeze and unfreeze buttons follow the Action flags that WMI
			// reports. StateFrozen decides between freeze and unfreeze, so at most one of those
			// two is shown.
			if ((bool)mngObj["ActionKick"])
				queue.AddPost(this.GetLocalString("Force Connection"),
					CreateUrl(new BasePage.MobileAdminCommand(this.ForceConnection),"path",entry.Path,"q",qid),
					"command=forceconnection",
					null);
			if ((bool)mngObj["StateFrozen"])
			{
				if ((bool)mngObj["ActionThaw"])
					queue.AddPost(this.GetLocalString("Unfreeze"),
						CreateUrl(new BasePage.MobileAdminCommand(this.Unfreeze),"path",entry.Path,"q",qid),
						"command=unfreeze",
						null);
			}
			else
			{
				if ((bool)mngObj["ActionFreeze"])
					queue.AddPost(this.GetLocalString("Freeze"),
						CreateUrl(new BasePage.MobileAdminCommand(this.Freeze),"path",entry.Path,"q",qid),
						"command=freeze",
						null);
			}
			queue.AddLink(this.GetLocalString("Back"),
				CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path),
				"cancel");

			return queue;
		}

		private MobileAdminDocument Freeze()
		{
			// Looks up the link by name in Exchange_Link and calls its Freeze method. Unfreeze and
			// ForceConnection below have the same shape with a different WMI method or class.
			string qid = Request.QueryString["q"];
			wmiApp = "MicrosoftExchangeV2";
			try
			{
				ManagementObject mngObj = GetManagementObject("select * from Exchange_Link where LinkName='" + WqlEscape(qid) + "'");

				// A null result means no link of that name exists, for example when the action is
				// posted again after the queue has gone. A WMI error anywhere in this block
				// returns a localized popup without a 400 status.
				if (mngObj == null) // if no objects, could not find queue
				{	
					this.Response.StatusCode = 400;

					// queue was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Queue Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queues), "path", entry.Path));
					return popup;
				}
				
				mngObj.InvokeMethod("Freeze", null);
			}
			catch (ManagementException me)
			{
				return new XmlPopup(this.GetLocalString("Error_WMI2003"));
			}

			// The audit entry and the success popup are reached only after InvokeMethod returns
			// without a ManagementException. The Queue page is marked for clearing so it shows the
			// new state. The success text is not localized.
			this.LogAudit("Froze queue '{0}'", qid);
			XmlPopup xmlPopup = new XmlPopup("Frozen");
			xmlPopup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue),"path",entry.Path,"q",qid));
			return xmlPopup;
		}

		private MobileAdminDocument Unfreeze()
		{
			string qid = Request.QueryString["q"];
			wmiApp = "MicrosoftExchangeV2";

			try
			{
				ManagementObject mngObj = GetManagementObject("select * from Exchange_Link where LinkName='" + WqlEscape(qid) + "'");

				if (mngObj == null) // if no objects, could not find queue
				{
					this.Response.StatusCode = 400;

					// queue was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Queue Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queues), "path", entry.Path));
					return popup;
				}

				// Thaw is the WMI method that reverses Freeze on the same Exchange_Link instance.
				mngObj.InvokeMethod("Thaw", null);
			}
			catch (ManagementException me)
			{
				return new XmlPopup(this.GetLocalString("Error_WMI2003"));
			}

			this.LogAudit("Unfroze queue '{0}'", qid);
			XmlPopup xmlPopup = new XmlPopup("Unfrozen");
			xmlPopup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue),"path",entry.Path,"q",qid));
			return xmlPopup;			
		}

		private MobileAdminDocument ForceConnection()
		{
			string qid = Request.QueryString["q"];
			wmiApp = "MicrosoftExchangeV2";
			
			try
			{
				// Looks the link up in Exchange_SMTPLink, so a link name that is not an SMTP link
				// reports Queue Not Found.
				ManagementObject mngObj = GetManagementObject("select * from Exchange_SMTPLink where LinkName='" + WqlEscape(qid) + "'");

				if (mngObj == null) // if no objects, could not find queue
				{
					this.Response.StatusCode = 400;

					// queue was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Queue Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queues), "path", entry.Path));
					return popup;
				}

				mngObj.InvokeMethod("ForceConnection", null);
			}
			catch (ManagementException me)
			{
				return new XmlPopup(this.GetLocalString("Error_WMI2003"));
			}

			this.LogAudit("Forced connection for '{0}'", qid);
			XmlPopup xmlPopup = new XmlPopup("Connection Forced");
			xmlPopup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue),"path",entry.Path,"q",qid));
			return xmlPopup;
		}

		private MobileAdminDocument DeleteNoNDR()
		{
			// Fetches each Exchange_Queue under the link, finds that queue's messages by matching
			// all seven of its key properties, and invokes DeleteNoNDR on each message. The count
			// is the number of messages processed, so an empty link reports "0 Messages Deleted!".
			// A failure partway leaves earlier deletions in place and returns the error popup
			// without an audit entry.
			string qid = Request.QueryString["q"];
			wmiApp = "MicrosoftExchangeV2";

			try
			{
				ManagementObjectCollection mngObjs = GetManagementObjectSet("select * from Exchange_Queue where LinkName='" + WqlEscape(qid) + "'");
				
				int count = 0;
				foreach(ManagementObject mngObj in mngObjs)
				{
					// The key values are copied from the Exchange_Queue instance, so only messages
					// of that exact queue on that virtual server match.
					ManagementObjectCollection mngObjs2 = GetManagementObjectSet("select * from Exchange_QueuedSMTPMessage where " +
						"LinkId='" + mngObj["LinkId"] + "' and LinkName='" + mngObj["LinkName"] +
						"' and ProtocolName='" + mngObj["ProtocolName"] + "' and QueueId='" + mngObj["QueueId"] +
						"' and QueueName='" + mngObj["QueueName"] + "' and VirtualMachine='" + mngObj["VirtualMachine"] +
						"' and VirtualServerName='" + mngObj["VirtualServerName"] + "'");

					foreach(ManagementObject mngObj2 in mngObjs2)
					{
						mngObj2.InvokeMethod("DeleteNoNDR", null);
						count++;
					}
				}

				this.LogAudit("Deleted {0} messages from '{1}'",count.ToString(),qid);
				XmlPopup popup = new XmlPopup(count + " Messages Deleted!");
				// The queue page and the message list are marked for clearing because both show
				// the message count or the messages just removed.
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue),"path",entry.Path,"q",Request.QueryString["q"]));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages),"path",entry.Path,"q",Request.QueryString["q"]));
				return popup;
			}
			catch (ManagementException me)
			{
				return new XmlPopup(this.GetLocalString("Error_WMI2003"));
			}
		}

		private MobileAdminDocument DeleteNDR()
		{
			// Same steps as DeleteNoNDR; only the WMI method invoked on each message differs.
			string qid = Request.QueryString["q"];
			wmiApp = "MicrosoftExchangeV2";

			try
			{
				ManagementObjectCollection mngObjs = GetManagementObjectSet("select * from Exchange_Queue where LinkName='" + WqlEscape(qid) + "'");
				
				int count = 0;
				foreach(ManagementObject mngObj in mngObjs)
				{
					ManagementObjectCollection mngObjs2 = GetManagementObjectSet("select * from Exchange_QueuedSMTPMessage where " +
						"LinkId='" + mngObj["LinkId"] + "' and LinkName='" + mngObj["LinkName"] +
						"' and ProtocolName='" + mngObj["ProtocolName"] + "' and QueueId='" + mngObj["QueueId"] +
						"' and QueueName='" + mngObj["QueueName"] + "' and VirtualMachine='" + mngObj["VirtualMachine"] +
						"' and VirtualServerName='" + mngObj["VirtualServerName"] + "'");

					foreach(ManagementObject mngObj2 in mngObjs2)
					{
						mngObj2.InvokeMethod("DeleteNDR", null);
						count++;
					}
				}

				this.LogAudit("Deleted {0} messages from '{1}'",count.ToString(),qid);
				XmlPopup popup = new XmlPopup(count + " Messages Deleted!");
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue),"path",entry.Path,"q",Request.QueryString["q"]));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages),"path",entry.Path,"q",Request.QueryString["q"]));
				return popup;
			}
			catch (ManagementException me)
			{
				return new XmlPopup(this.GetLocalString("Error_WMI2003"));
			}
		}

		private MobileAdminDocument EnumerateMessages()
		{
			// Builds the message list for the link named by "q", grouping the messages of every
			// Exchange_Queue under that link into one list.
			string qid = Request.QueryString["q"];
			wmiApp = "MicrosoftExchangeV2";

			try
			{
				XmlList list = new XmlList(qid, true, Request, 40, true);

				ManagementObjectCollection mngObjs = GetManagementObjectSet("select * from Exchange_Queue where LinkName='" + WqlEscape(qid) + "'");
				// An empty queue set means the link name no longer exists. Only the queue list is
				// marked for clearing here.
				if (mngObjs.Count == 0) // if no objects, could not find queue
				{
					this.Response.StatusCode = 400;

					// queue was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Queue Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queues), "path", entry.Path));
					return popup;
				}
				
				foreach(ManagementObject mngObj in mngObjs)
				{
					// Messages are matched on all seven key properties of their queue, as in the
					// delete handlers.
					ManagementObjectCollection mngObjs2 = GetManagementObjectSet("select * from Exchange_QueuedSMTPMessage where " +
						"LinkId='" + mngObj["LinkId"] + "' and LinkName='" + mngObj["LinkName"] +
						"' and ProtocolName='" + mngObj["ProtocolName"] + "' and QueueId='" + mngObj["QueueId"] +
						"' and QueueName='" + mngObj["QueueName"] + "' and VirtualMachine='" + mngObj["VirtualMachine"] +
						"' and VirtualServerName='" + mngObj["VirtualServerName"] + "'");
					foreach(ManagementObject mngObj2 in mngObjs2)
					{
						// Each item shows "sender - subject" and links to ViewMessage with the
						// link name as "q", the owning queue's QueueId as "qid" and the message id
						// as "mid". ViewMessage needs these three values to find the message
						// again.
						list.AddItem(mngObj2["Sender"] + " - " + mngObj2["Subject"],
							this.CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage),
								"path",entry.Path,
								"q",Request.QueryString["q"],
								"qid",mngObj["QueueId"].ToString(),
								"mid",mngObj2["MessageId"].ToString()),
							"netsend.png");
					}
				}

			
				list.AddLink(this.GetLocalString("Back"),
					CreateUrl(new BasePage.MobileAdminCommand(this.Queue),"path",entry.Path,"q",Request.QueryString["q"]),
					"cancel");
				return list;
			}
			catch (ManagementException me)
			{
				// Unlike Freeze and Unfreeze, a WMI failure here also sets status 400.
				this.Response.StatusCode = 400;
				return new XmlPopup(this.GetLocalString("Error_WMI2003"));
			}
		}

		private MobileAdminDocument ViewMessage()
		{
			wmiApp = "MicrosoftExchangeV2";
			try
			{
				
				// First finds the queue from the link name and queue id, then finds the message
				// from the queue's key properties plus the escaped "mid". Each lookup has its own
				// not-found popup.
				string qid = Request.QueryString["q"];
				string msgQid = Request.QueryString["qid"];
				ManagementObject mngObj = GetManagementObject("select * from Exchange_Queue where LinkName='" + WqlEscape(qid) + "' and QueueId='" + WqlEscape(msgQid) + "'");

				if (mngObj == null)
				{
					this.Response.StatusCode = 400;

					// queue was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Queue Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queues), "path", entry.Path));
					return popup;
				}

				// Queries Exchange_QueuedMessage, while EnumerateMessages lists
				// Exchange_QueuedSMTPMessage. The message id from the list must therefore match in
				// both classes.
				ManagementObject mngObj2 = GetManagementObject("select * from Exchange_QueuedMessage where " +
					"LinkId='" + mngObj["LinkId"] + "' and LinkName='" + mngObj["LinkName"] +
					"' and ProtocolName='" + mngObj["ProtocolName"] + "' and QueueId='" + mngObj["QueueId"] +
					"' and QueueName='" + mngObj["QueueName"] + "' and VirtualMachine='" + mngObj["VirtualMachine"] +
					"' and MessageId='" + WqlEscape(Request.QueryString["mid"]) + "' and VirtualServerName='" + mngObj["VirtualServerName"] + "'");
				
				if (mngObj2 == null)
				{
					this.Response.StatusCode = 400;

					// message was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Message Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					return popup;
				}

				XmlForm message = new XmlForm(this.GetLocalString("Message Properties"));
				message.AddLabel(this.GetLocalString("Message ID"),mngObj2["MessageId"].ToString());
				message.AddLabel(this.GetLocalString("Sender"),mngObj2["Sender"].ToString());
				message.AddLabel(this.GetLocalString("Subject"),mngObj2["Subject"].ToString());
				// Priority shows the first of the three flags that is true, and no priority label
				// is shown when none of them is set.
				if ((bool)mngObj2["HighPriority"])
					message.AddLabel(this.GetLocalString("Priority"),this.GetLocalString("PriorityHigh"));
				else if ((bool)mngObj2["NormalPriority"])
					message.AddLabel(this.GetLocalString("Priority"),this.GetLocalString("PriorityNormal"));
				else if ((bool)mngObj2["LowPriority"])
					message.AddLabel(this.GetLocalString("Priority"),this.GetLocalString("PriorityLow"));
				message.AddLabel(this.GetLocalString("Message size"),mngObj2["Size"].ToString());
				message.AddLabel(this.GetLocalString("RecipientCount"),mngObj2["RecipientCount"].ToString());
				message.AddLabel(this.GetLocalString("Recipients"),mngObj2["Recipients"].ToString());
				// Times arrive as WMI datetime strings and are converted by
				// WMIPage.WMIDateStringToDateTime before display.
				message.AddLabel(this.GetLocalString("Time of submission"),WMIPage.WMIDateStringToDateTime(mngObj2["Submission"].ToString()).ToString());
				message.AddLabel(this.GetLocalString("Time received by server"),WMIPage.WMIDateStringToDateTime(mngObj2["Received"].ToString()).ToString());
				message.AddLabel(this.GetLocalString("Time expires"),WMIPage.WMIDateStringToDateTime(mngObj2["Expiry"].ToString()).ToString());
				message.AddLabel(this.GetLocalString("Delivery failures"),mngObj2["Version"].ToString());
				// Status shows frozen first, then retrying, and falls back to queued when neither
				// flag is set.
				if ((bool)mngObj2["StateFrozen"])
					message.AddLabel(this.GetLocalString("Status"),this.GetLocalString("StatusFrozen"));
				else if ((bool)mngObj2["StateRetry"])
					message.AddLabel(this.GetLocalString("Status"),this.GetLocalString("StatusRetrying"));
				else
					message.AddLabel(this.GetLocalString("Status"),this.GetLocalString("StatusQueued"));
				if ((bool)mngObj2["ActionDeleteNDR"])
				{
					// The delete URLs carry all eight key properties of the message, with
					// QueueName as "q". This lets MessageNDR and MessageNoNDR query the message
					// directly without looking up the queue first.
					message.AddPost(this.GetLocalString("DeleteMessageNDR"),
						CreateUrl(new BasePage.MobileAdminCommand(this.MessageNDR),
						"path",entry.Path,
						"lid",mngObj2["LinkId"].ToString(),
						"ln",mngObj2["LinkName"].ToString(),
						"pn",mngObj2["ProtocolName"].ToString(),
						"q",mngObj2["QueueName"].ToString(),
						"qid",mngObj2["QueueId"].ToString(),
						"vm",mngObj2["VirtualMachine"].ToString(),
						"vsn",mngObj2["VirtualServerName"].ToString(),
						"mid",mngObj2["MessageId"].ToString()),
						"command=ndr",
						this.GetLocalString("ConfirmDeleteMessage"));
				}
				if ((bool)mngObj2["ActionDeleteNoNDR"])
				{
					message.AddPost(this.GetLocalString("DeleteMessageNoNDR"),
						CreateUrl(new BasePage.MobileAdminCommand(this.MessageNoNDR),
						"path",entry.Path,
						"lid",mngObj2["LinkId"].ToString(),
						"ln",mngObj2["LinkName"].ToString(),
						"pn",mngObj2["ProtocolName"].ToString(),
						"q",mngObj2["QueueName"].ToString(),
						"qid",mngObj2["QueueId"].ToString(),
						"vm",mngObj2["VirtualMachine"].ToString(),
						"vsn",mngObj2["VirtualServerName"].ToString(),
						"mid",mngObj2["MessageId"].ToString()),
						"command=nondr",
						this.GetLocalString("ConfirmDeleteMessage"));
				}
				
				// The freeze and unfreeze URLs carry the original link name as "q" and the queue
				// id as "qid", because MessageFreeze and MessageUnfreeze repeat the two-step
				// lookup done here.
				if ((bool)mngObj2["StateFrozen"])
				{
					if ((bool)mngObj2["ActionThaw"])
					{
						message.AddPost(this.GetLocalString("Unfreeze"),
							CreateUrl(new BasePage.MobileAdminCommand(this.MessageUnfreeze),
							"path",entry.Path,
							"q",qid,
							"qid",msgQid,
							"mid",mngObj2["MessageId"].ToString()),
							"command=unfreeze",
							null);
					}
				}
				else
				{
					if ((bool)mngObj2["ActionFreeze"])
					{
						message.AddPost(this.GetLocalString("Freeze"),
							CreateUrl(new BasePage.MobileAdminCommand(this.MessageFreeze),
							"path",entry.Path,
							"q",qid,
							"qid",msgQid,
							"mid",mngObj2["MessageId"].ToString()),
							"command=freeze",
							null);
					}
				}
				// Back returns to the message list of the link.
				message.AddLink(this.GetLocalString("Back"),
					CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages),"path",entry.Path,"q",qid),
					"cancel");

				return message;
			}
			catch (ManagementException me)
			{
				this.Response.StatusCode = 400;
				return new XmlPopup(this.GetLocalString("Error_WMI2003"));
			}
		}

		public MobileAdminDocument MessageUnfreeze()
		{
			// Repeats the two lookups from ViewMessage and then calls Thaw on the message. WMI
			// errors are reported with the full exception text, unlike the queue-level handlers.
			wmiApp = "MicrosoftExchangeV2";
			
			try
			{

				string qid = Request.QueryString["q"];
				string msgQid = Request.QueryString["qid"];
				ManagementObject mngObj = GetManagementObject("select * from Exchange_Queue where LinkName='" + WqlEscape(qid) + "' and QueueId='" + WqlEscape(msgQid) + "'");

				if (mngObj == null)
				{
					this.Response.StatusCode = 400;

					// queue was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Queue Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queues), "path", entry.Path));
					return popup;
				}

				ManagementObject mngObj2 = GetManagementObject("select * from Exchange_QueuedMessage where " +
					"LinkId='" + mngObj["LinkId"] + "' and LinkName='" + mngObj["LinkName"] +
					"' and ProtocolName='" + mngObj["ProtocolName"] + "' and QueueId='" + mngObj["QueueId"] +
					"' and QueueName='" + mngObj["QueueName"] + "' and VirtualMachine='" + mngObj["VirtualMachine"] +
					"' and MessageId='" + WqlEscape(Request.QueryString["mid"]) + "' and VirtualServerName='" + mngObj["VirtualServerName"] + "'");
				
				if (mngObj2 == null)
				{
					this.Response.StatusCode = 400;

					// message was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Message Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));	
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					// Besides the list and queue pages, the view of this exact message is marked
					// for clearing. Its URL is built from the request's own q, qid and mid.
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage), "path", entry.Path, "q", qid, "qid", msgQid, "mid", Request.QueryString["mid"]));
					return popup;
				}

				// On success only the message view is marked for clearing, since the message list
				// shows just sender and subject, not per-message state.
				mngObj2.InvokeMethod("Thaw", null);
				this.LogAudit("Unfroze message from '{0}'", qid);
				XmlPopup popup2 = new XmlPopup(this.GetLocalString("MessageUnfrozen"));
				popup2.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage),"path",entry.Path,"q",qid,"qid",msgQid,"mid",mngObj2["MessageId"].ToString()));
				return popup2;
			}
			catch (ManagementException me)
			{
				return new XmlPopup("Error: "+me.ToString());
			}
		}

		public MobileAdminDocument MessageFreeze()
		{
			// Same as MessageUnfreeze except that it calls Freeze on the message.
			wmiApp = "MicrosoftExchangeV2";
			
			try
			{

				string qid = Request.QueryString["q"];
				string msgQid = Request.QueryString["qid"];
				ManagementObject mngObj = GetManagementObject("select * from Exchange_Queue where LinkName='" + WqlEscape(qid) + "' and QueueId='" + WqlEscape(msgQid) + "'");

				if (mngObj == null)
				{
					this.Response.StatusCode = 400;

					// queue was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Queue Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.Queues),"path",entry.Path));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queues), "path", entry.Path));
					return popup;
				}

				ManagementObject mngObj2 = GetManagementObject("select * from Exchange_QueuedMessage where " +
					"LinkId='" + mngObj["LinkId"] + "' and LinkName='" + mngObj["LinkName"] +
					"' and ProtocolName='" + mngObj["ProtocolName"] + "' and QueueId='" + mngObj["QueueId"] +
					"' and QueueName='" + mngObj["QueueName"] + "' and VirtualMachine='" + mngObj["VirtualMachine"] +
					"' and MessageId='" + WqlEscape(Request.QueryString["mid"]) + "' and VirtualServerName='" + mngObj["VirtualServerName"] + "'");
				
				if (mngObj2 == null)
				{
					this.Response.StatusCode = 400;

					// message was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Message Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));	
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", qid));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage), "path", entry.Path, "q", qid, "qid", msgQid, "mid", Request.QueryString["mid"]));
					return popup;
				}

				mngObj2.InvokeMethod("Freeze", null);
				this.LogAudit("Froze message from '{0}'", qid);
				XmlPopup popup2 = new XmlPopup(this.GetLocalString("MessageFrozen"));
				popup2.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage),"path",entry.Path,"q",qid,"qid",msgQid,"mid",mngObj2["MessageId"].ToString()));
				return popup2;
			}
			catch (ManagementException me)
			{
				return new XmlPopup("Error: "+me.ToString());
			}
		}

		public MobileAdminDocument MessageNDR()
		{
			// Rebuilds the message query from the eight parameters that ViewMessage put in the
			// delete URL, escaping each one. A missing parameter becomes an empty literal in the
			// comparison.
			wmiApp = "MicrosoftExchangeV2";

			try
			{
				string linkId = Request.QueryString["lid"];
				string linkName = Request.QueryString["ln"];
				string protocolName = Request.QueryString["pn"];
				// Here "q" is the QueueName taken from ViewMessage's URL. The same value is passed
				// as "q" to the pages linked or cleared below.
				string queueName = Request.QueryString["q"];
				string queueId = Request.QueryString["qid"];
				string virtualMachine = Request.QueryString["vm"];
				string virtualServerName = Request.QueryString["vsn"];
				string messageId = Request.QueryString["mid"];

				ManagementObject mngObj = GetManagementObject("select * from Exchange_QueuedMessage where " +
					"LinkId='" + WqlEscape(linkId) + "' and LinkName='" + WqlEscape(linkName) +
					"' and ProtocolName='" + WqlEscape(protocolName) + "' and QueueId='" + WqlEscape(queueId) +
					"' and QueueName='" + WqlEscape(queueName) + "' and VirtualMachine='" + WqlEscape(virtualMachine) +
					"' and MessageId='" + WqlEscape(messageId) + "' and VirtualServerName='" + WqlEscape(virtualServerName) + "'");

				if (mngObj == null)
				{
					this.Response.StatusCode = 400;

					// message was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Message Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", queueName));					
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", queueName));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", queueName));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage), "path", entry.Path, "q", queueName, "qid", queueId, "mid", messageId));
					return popup;
				}

				// Invokes DeleteNDR on the single matched message.
				mngObj.InvokeMethod("DeleteNDR", null);

				this.LogAudit("Deleted message from '{0}'", queueName);
				// The popup links back to the message list and clears the list, queue and message
				// pages, since each of them shows this message or the queue's count.
				XmlPopup popup3 = new XmlPopup(this.GetLocalString("MessageDeleted"),
					CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages),"path",entry.Path,"q",queueName));
				popup3.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", queueName));
				popup3.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", queueName));
				popup3.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage), "path", entry.Path, "q", queueName, "qid", queueId, "mid", messageId));
				return popup3;

			}
			catch (ManagementException me)
			{
				return new XmlPopup("Error: "+me.ToString());
			}
		}

		public MobileAdminDocument MessageNoNDR()
		{
			// Same as MessageNDR except that it invokes DeleteNoNDR.
			wmiApp = "MicrosoftExchangeV2";

			try
			{
				string linkId = Request.QueryString["lid"];
				string linkName = Request.QueryString["ln"];
				string protocolName = Request.QueryString["pn"];
				string queueName = Request.QueryString["q"];
				string queueId = Request.QueryString["qid"];
				string virtualMachine = Request.QueryString["vm"];
				string virtualServerName = Request.QueryString["vsn"];
				string messageId = Request.QueryString["mid"];
				ManagementObject mngObj = GetManagementObject("select * from Exchange_QueuedMessage where " +
					"LinkId='" + WqlEscape(linkId) + "' and LinkName='" + WqlEscape(linkName) +
					"' and ProtocolName='" + WqlEscape(protocolName) + "' and QueueId='" + WqlEscape(queueId) +
					"' and QueueName='" + WqlEscape(queueName) + "' and VirtualMachine='" + WqlEscape(virtualMachine) +
					"' and MessageId='" + WqlEscape(messageId) + "' and VirtualServerName='" + WqlEscape(virtualServerName) + "'");

				if (mngObj == null)
				{
					this.Response.StatusCode = 400;

					// message was not found (probably refreshed from browser)
					XmlPopup popup = new XmlPopup(this.GetLocalString("Message Not Found"),this.CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", queueName));	
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", queueName));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", queueName));
					popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage), "path", entry.Path, "q", queueName, "qid", queueId, "mid", messageId));
					return popup;
				}

				mngObj.InvokeMethod("DeleteNoNDR", null);

				this.LogAudit("Deleted message from '{0}'", queueName);
				XmlPopup popup3 = new XmlPopup(this.GetLocalString("MessageDeleted"),
					CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages),"path",entry.Path,"q",queueName));
				popup3.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.EnumerateMessages), "path", entry.Path, "q", queueName));
				popup3.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Queue), "path", entry.Path, "q", queueName));
				popup3.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.ViewMessage), "path", entry.Path, "q", queueName, "qid", queueId, "mid", messageId));
				return popup3;
			}
			catch (ManagementException me)
			{
				return new XmlPopup("Error: "+me.ToString());
			}
		}

		private MobileAdminDocument StorageGroup()
		{
			// Lists the private and public databases of the storage group named by "path" and
			// leaves out its other children.
			XmlList list = new XmlList(getDisplayName(entry));
			foreach(DirectoryEntry store in entry.Children)
			{
				if (store.SchemaClassName == "msExchPrivateMDB" || store.SchemaClassName == "msExchPublicMDB")
					list.AddItem(getDisplayName(store),this.CreateUrl(new BasePage.MobileAdminCommand(this.Store),"path",store.Path),"exchange_mailbox_store.png");
			}
			// The storage group's parent is the information store, and that store's parent is the
			// server, so Back goes two levels up to Server.
			list.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.Server),"path",entry.Parent.Parent.Path),"cancel");
			return list;
		}

		private MobileAdminDocument Store()
		{
			// For a private database, adds links to its mailboxes and properties. Both kinds of
			// database are then opened through CDOEXM to choose between dismount and mount from
			// Status. Statuses other than online and offline show neither action.
			XmlList list = new XmlList(getDisplayName(entry));
			if (entry.SchemaClassName == "msExchPrivateMDB")
			{
				list.AddItem(this.GetLocalString("Mailboxes"),
					this.CreateUrl(new BasePage.MobileAdminCommand(this.Mailboxes),"path",entry.Path),
					"exchange_mailboxes.png");
				list.AddLink(this.GetLocalString("Properties"),CreateUrl(new BasePage.MobileAdminCommand(this.PrivateStoreProperties),"path",entry.Path));
				CDOEXM.MailboxStoreDB store = new CDOEXM.MailboxStoreDBClass();
				// The store is opened with the connect credentials each time this page is built.
				// An open failure becomes a COM popup through DispatchMethod.
				store.DataSource.Open(entry.Path, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenAsync, this.ConnectAsUsername, this.ConnectAsPassword);
				if (store.Status == CDOEXM.CDOEXMStoreDBStatus.cdoexmOnline) 
				{
					list.AddPost(this.GetLocalString("Dismount Store"),
						CreateUrl(new BasePage.MobileAdminCommand(this.DisountMailboxStore),"path",entry.Path),
						"command=dismount",
						this.GetLocalString("Confirm dismount"));
				}
				else if (store.Status == CDOEXM.CDOEXMStoreDBStatus.cdoexmOffline)
				{
					list.AddPost(this.GetLocalString("Mount Store"),
						CreateUrl(new BasePage.MobileAdminCommand(this.MountMailboxStore),"path",entry.Path),
						"command=mount",
						null);
				}
			}
			else if (entry.SchemaClassName == "msExchPublicMDB")
			{
				CDOEXM.PublicStoreDB store = new CDOEXM.PublicStoreDBClass();
				store.DataSource.Open(entry.Path, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenAsync, this.ConnectAsUsername, this.ConnectAsPassword);
				if (store.Status == CDOEXM.CDOEXMStoreDBStatus.cdoexmOnline) 
				{
					list.AddPost(this.GetLocalString("Dismount Store"),
						CreateUrl(new BasePage.MobileAdminCommand(this.DisountPublicStore),"path",entry.Path),
						"command=dismount",
						this.GetLocalString("Confirm dismount"));
				}
				else if (store.Status == CDOEXM.CDOEXMStoreDBStatus.cdoexmOffline)
				{
					list.AddPost(this.GetLocalString("Mount Store"),
						CreateUrl(new BasePage.MobileAdminCommand(this.MountPublicStore),"path",entry.Path),
						"command=mount",
						null);
				}
			}
			// Back goes to the storage group that holds this database.
			list.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.StorageGroup),"path",entry.Parent.Path),"cancel");
			return list;
		}

		private MobileAdminDocument Mailboxes()
		{
			// Builds the mailbox list from the store's homeMDBBL back-link attribute, which lists
			// the DNs of objects whose homeMDB points at this store.
			XmlList list = new XmlList(getDisplayName(entry),false,Request,40);
			string parentPath = entry.Path.Substring(0,entry.Path.IndexOf('/',7) + 1);
			ArrayList boxes = new ArrayList();
			foreach(object obj in entry.Properties["homeMDBBL"])
			{
				DirectoryEntry box = new DirectoryEntry(parentPath + obj.ToString(),this.ConnectAsUsername,this.ConnectAsPassword,AuthenticationTypes.Secure|AuthenticationTypes.ServerBind);
				try
				{
					// Reading the display name forces a bind. Entries that cannot be read are
					// logged at debug level and left out, so one bad DN does not fail the whole
					// page.
					string displayName = getDisplayName(box);
					LogAudit(string.Format("Mailboxes, adding display Name '{0}'", displayName), 6);
					boxes.Add(box);
				}
				catch(Exception)
				{
					LogAudit(string.Format("Mailboxes, could not get display Name for '{0}'", obj.ToString()), MobileAdminSettings.LogLevelEnum.Debug);
					// couldn't get the display name, so don't add it
				}
			}
			// Sorted by display name, ignoring case, through MailboxComparerClass, which reads
			// each name again on every comparison.
			boxes.Sort(new MailboxComparerClass());
			foreach(DirectoryEntry box in boxes)
			{
				list.AddItem(getDisplayName(box),
					CreateUrl(new BasePage.MobileAdminCommand(this.Mailbox),"path",box.Path),
					"exchange_mailbox.png");
			}
			// Find opens a search form over the same store.
			list.AddLink(this.GetLocalString("Find"),
				CreateUrl(new BasePage.MobileAdminCommand(this.DisplayMailboxFind),"path",entry.Path));

			// Back goes to Store with the same path, the store this list was built from.
			list.AddLink(this.GetLocalString("Back"),
				CreateUrl(new BasePage.MobileAdminCommand(this.Store),"path",entry.Path),
				"cancel");
			return list;
		}

		private MobileAdminDocument DisplayMailboxFind()
		{
			// The text field is named by the localized "Find Label", which DoMailboxFind reads
			// back from the posted form.
			XmlForm form = new XmlForm(
				GetLocalString("Find Mailbox Title", getDisplayName(entry)));
			form.AddTextfield(GetLocalString("Find Label"),"", true);
			form.AddSubmit(GetLocalString("Find"),
				CreateUrl(new BasePage.MobileAdminCommand(DoMailboxFind),
					"path",entry.Path),
				GetLocalString("Finding mailboxes"));
			form.AddLink(GetLocalString("Back"),
				CreateUrl(new BasePage.MobileAdminCommand(Mailboxes),
					"path",entry.Path),
				"cancel");
			return form;
		}

		private MobileAdminDocument DoMailboxFind()
		{
			// Reads the search text under the same localized field name that DisplayMailboxFind
			// gave the text field.
			string str = Request.Form[GetLocalString("Find Label")];
			XmlList list = new XmlList(
				GetLocalString("Find Results",
					str,
					getDisplayName(entry)), 
				false);
			// Same prefix derivation as in Mailboxes, applied to the store path.
			string parentPath = entry.Path.Substring(0,entry.Path.IndexOf('/',7) + 1);
			// The match is a case-insensitive substring test on display names: "an" matches "Anna
			// Smith" and "Jordan Lee", and an empty search matches every readable mailbox.
			str = str.ToLower();
			ArrayList boxes = new ArrayList();
			foreach(object obj in entry.Properties["homeMDBBL"])
			{
				DirectoryEntry box = new DirectoryEntry(parentPath + obj.ToString(),this.ConnectAsUsername,this.ConnectAsPassword,AuthenticationTypes.Secure|AuthenticationTypes.ServerBind);
				try
				{
					string displayName = getDisplayName(box);
					if (displayName.ToLower().IndexOf(str) >= 0)
					{
						LogAudit(string.Format("DoMailboxFind, adding display Name '{0}'", displayName), 6);
						boxes.Add(box);
					}
				}
				catch(Exception)
				{
					LogAudit(string.Format("Could not get display Name for '{0}'", obj.ToString()), MobileAdminSettings.LogLevelEnum.Debug);
					// couldn't get the display name, so don't add it
				}
			}
			boxes.Sort(new MailboxComparerClass());

			foreach(DirectoryEntry box in boxes)
			{
				list.AddItem(getDisplayName(box),
					CreateUrl(new BasePage.MobileAdminCommand(this.Mailbox),"path",box.Path),
					"exchange_mailbox.png");
			}
			// Back returns to the search form rather than to the full list.
			list.AddLink(this.GetLocalString("Back"),
				CreateUrl(new BasePage.MobileAdminCommand(this.DisplayMailboxFind),"path",entry.Path),
				"cancel");
			return list;
		}

		/// <summary>
		/// Orders DirectoryEntry objects by getDisplayName using CaseInsensitiveComparer, so "bob"
		/// and "Bob" compare equal. ArrayList.Sort is not stable, so such entries keep no fixed
		/// order.
		/// </summary>
		public class MailboxComparerClass : IComparer
		{
			int IComparer.Compare(object x, object y)
			{
				// The nested class can call getDisplayName without an instance because that method
				// is static.
				return (new CaseInsensitiveComparer()).Compare(getDisplayName((DirectoryEntry)x),getDisplayName((DirectoryEntry)y));
			}
		}

		private MobileAdminDocument DisountMailboxStore()
		{
			try
			{
				// Opens the mailbox database named by "path" through CDOEXM and dismounts it.
				// Every exception, COM or not, is caught here and shown with its message and the
				// type name of the entry's native object, so the handling in DispatchMethod is
				// never reached.
				CDOEXM.MailboxStoreDB store = new CDOEXM.MailboxStoreDBClass();
				store.DataSource.Open(entry.Path, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenAsync, this.ConnectAsUsername, this.ConnectAsPassword);
				store.Dismount(60);

				LogAudit("Dismounted mailbox store");
				XmlPopup popup = new XmlPopup(GetLocalString("Dismounted"));
				// The Store page is marked for clearing so its mount or dismount button follows
				// the new status.
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Store),"path",entry.Path));
				return popup;

			}
			catch (Exception e)
			{
				return new XmlPopup(GetLocalString("Error") + e.Message + entry.NativeObject.GetType().ToString());
			}
		}

		private MobileAdminDocument MountMailboxStore()
		{
			try
			{
				// Mount counterpart of the mailbox dismount handler. Its error popup shows only
				// the exception message.
				CDOEXM.MailboxStoreDB store = new CDOEXM.MailboxStoreDBClass();
				store.DataSource.Open(entry.Path, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenAsync, this.ConnectAsUsername, this.ConnectAsPassword);
				store.Mount(60);

				LogAudit("Mounted mailbox store");
				XmlPopup popup = new XmlPopup(GetLocalString("Mounted"));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Store),"path",entry.Path));
				return popup;

			}
			catch (Exception e)
			{
				return new XmlPopup(GetLocalString("Error") + e.Message);
			}
		}

		private MobileAdminDocument DisountPublicStore()
		{
			try
			{
				// Same steps as the mailbox dismount handler, using CDOEXM's PublicStoreDB for
				// public databases.
				CDOEXM.PublicStoreDB store = new CDOEXM.PublicStoreDBClass();
				store.DataSource.Open(entry.Path, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenAsync, this.ConnectAsUsername, this.ConnectAsPassword);
				store.Dismount(60);

				LogAudit("Dismounted public store");
				XmlPopup popup = new XmlPopup(GetLocalString("Dismounted"));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Store),"path",entry.Path));
				return popup;

			}
			catch (Exception e)
			{
				return new XmlPopup(GetLocalString("Error") + e.Message + entry.NativeObject.GetType().ToString());
			}
		}

		private MobileAdminDocument MountPublicStore()
		{
			try
			{
				// Mount counterpart for public databases. Its error popup shows only the exception
				// message.
				CDOEXM.PublicStoreDB store = new CDOEXM.PublicStoreDBClass();
				store.DataSource.Open(entry.Path, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenAsync, this.ConnectAsUsername, this.ConnectAsPassword);
				store.Mount(60);

				LogAudit("Mounted public store");
				XmlPopup popup = new XmlPopup(GetLocalString("Mounted"));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.Store),"path",entry.Path));
				return popup;

			}
			catch (Exception e)
			{
				return new XmlPopup(GetLocalString("Error") + e.Message);
			}
		}

		private MobileAdminDocument PrivateStoreProperties()
		{
			// GET shows the database file names as labels and the quota and retention values as
			// editable numbers. POST writes back only the editable values.
			if (!IsPost())
			{
				XmlForm form = new XmlForm(string.Format(this.GetLocalString("Properties Title"),getDisplayName(entry)));
				form.AddLabel(this.GetLocalString("Exchange database"),firstProp(entry,"msExchEDBFile"));
				form.AddLabel(this.GetLocalString("Exchange streaming database"),firstProp(entry,"msExchSLVFile"));
				form.AddLabel(this.GetLocalString("Storage Limits"));
				form.AddNumeric(this.GetLocalString("Issue warning at"),firstProp(entry,"mDBStorageQuota"),false);
				form.AddNumeric(this.GetLocalString("Prohibit send at"),firstProp(entry,"mDBOverQuotaLimit"),false);
				form.AddNumeric(this.GetLocalString("Prohibit send and receive at"),firstProp(entry,"mDBOverHardQuotaLimit"),false);
				form.AddLabel(this.GetLocalString("Deletion settings"));
				// The code treats garbageCollPeriod and msExchMailboxRetentionPeriod as seconds
				// and shows them in whole days using integer division. For example, 2592000 /
				// 86400 = 30, and 100000 seconds shows as 1, so the remainder is lost if the form
				// is saved again.
				form.AddNumeric(this.GetLocalString("Keep deleted items for"),(int.Parse(firstProp(entry,"garbageCollPeriod")) / (24*3600)).ToString(),false);
				form.AddNumeric(this.GetLocalString("Keep deleted mailboxes for"),(int.Parse(firstProp(entry,"msExchMailboxRetentionPeriod")) / (24*3600)).ToString(),false);
				form.AddSubmit(this.GetLocalString("Save"));
				form.AddLink(this.GetLocalString("Back"),CreateUrl(new BasePage.MobileAdminCommand(this.Store),"path",entry.Path),"cancel");
				return form;
			}
			else
			{
				// The three quota values are passed through as typed. changeValue stores them as
				// strings and leaves an attribute alone when its field is missing from the post.
				changeValue(entry,"mDBStorageQuota",Request.Form[this.GetLocalString("Issue warning at")]);
				changeValue(entry,"mDBOverQuotaLimit",Request.Form[this.GetLocalString("Prohibit send at")]);
				changeValue(entry,"mDBOverHardQuotaLimit",Request.Form[this.GetLocalString("Prohibit send and receive at")]);
				string str = Request.Form[this.GetLocalString("Keep deleted items for")];
				// A blank retention field is saved as 0 seconds rather than clearing the
				// attribute, because changeValue clears only on an empty string and 0 converts to
				// "0".
				if (str == null || str.Trim().Length == 0)
				{
					changeValue(entry,"garbageCollPeriod",0);
				}
				else
				{
					// Days are converted back to seconds, so 30 becomes 2592000. int.Parse throws
					// a FormatException on non-numeric text, and day counts above 24855 go beyond
					// the int range when multiplied.
					changeValue(entry,"garbageCollPeriod",int.Parse(str) * (24*3600));
				}
				str = Request.Form[this.GetLocalString("Keep deleted mailboxes for")];
				if (str == null || str.Trim().Length == 0)
				{
					changeValue(entry,"msExchMailboxRetentionPeriod",0);
				}
				else
				{
					changeValue(entry,"msExchMailboxRetentionPeriod",int.Parse(str) * (24*3600));
				}
				// All five staged attributes are written to the directory together here.
				entry.CommitChanges();
				this.LogAudit("Edited store properties");
				XmlPopup popup = new XmlPopup(this.GetLocalString("Saved"));
				popup.AddClearCache(CreateUrl(new BasePage.MobileAdminCommand(this.PrivateStoreProperties),"path",entry.Path));
				return popup;
			}
		}
			
		/// <summary>
		/// Displays the Exchange Mailbox Properties
		/// </summary>
		private MobileAdminDocument Mailbox()
		{
			// Exchange_Mailbox is read from the MicrosoftExchangeV2 namespace and matched on the
			// entry's legacyExchangeDN.
			wmiApp = "MicrosoftExchangeV2";
			try
			{
				// get mailbox WMI instance through LegacyDN
				ManagementObject mobj = GetManagementObject("select * from Exchange_Mailbox where LegacyDN='" + firstProp(entry,"legacyExchangeDN") + "'");

				// The form title comes from the directory entry, so a mailbox without a WMI
				// instance still shows its name and a Back link.
				XmlForm form = new XmlForm(getDisplayName(entry));
				// A mailbox that was never logged on to has no instance, and so no figures to show.
				if (mobj != null)
				{
					// GetString turns missing WMI values into empty labels instead of throwing.
					form.AddLabel(GetLocalString("LastLoginBy"), GetString(mobj["LastLoggedOnUserAccount"]));
					form.AddLabel(GetLocalString("MailboxSize"),GetString(mobj["Size"]));
					form.AddLabel(GetLocalString("TotalItems"),GetString(mobj["TotalItems"]));
					// The logon and logoff times are shown only when WMI supplies them.
					if (mobj["LastLogonTime"] != null)
						form.AddLabel(GetLocalString("LastLogin"),WMIPage.WMIDateStringToDateTime(mobj["LastLogonTime"].ToString()).ToString());
					if (mobj["LastLogoffTime"] != null)
						form.AddLabel(GetLocalString("LastLogoff"),WMIPage.WMIDateStringToDateTime(mobj["LastLogoffTime"].ToString()).ToString());
				}
				
				// Back goes to the Mailboxes page of the store named by the user's homeMDB
				// attribute, prefixed with this entry's scheme and server as in Mailboxes. If
				// homeMDB is unset, the path is just that prefix.
				string parentPath = entry.Path.Substring(0,entry.Path.IndexOf('/',7) + 1);
				form.AddLink(this.GetLocalString("Back"),
					CreateUrl(new BasePage.MobileAdminCommand(this.Mailboxes),
						"path",parentPath + firstProp(entry,"homeMDB")),
					"cancel");	
				return form;
			}
			catch (ManagementException me)
			{
				this.Response.StatusCode = 400;
				return new XmlPopup(this.GetLocalString("Error_WMI2003"));
			}
		}

		public string GetString(object obj)
		{
			// Null becomes "", and any other value becomes its ToString result.
			if (obj != null)
				return obj.ToString();
			else
				return "";
		}

		/// <summary>
		/// Retrieves the display name of the given LDAP entry.  It tries the following
		/// LDAP properties in this order: adminDisplayName (first), displayName (second), and 
		/// name (third)
		/// </summary>
		public static string getDisplayName(DirectoryEntry entry)
		{
			// When none of the three attributes is set, the fallback strips everything up to the
			// first "=" of the relative name. CN=First Storage Group gives First Storage Group,
			// and a name without "=" is returned whole.
			if (entry.Properties["adminDisplayName"].Count > 0)
				return entry.Properties["adminDisplayName"][0].ToString();
			if (entry.Properties["displayName"].Count > 0)
				return entry.Properties["displayName"][0].ToString();
			if (entry.Properties["name"].Count > 0)
				return entry.Properties["name"][0].ToString();
			else
			{
				// smoke and mirrors
				string str = entry.Name;
				return str.Substring(str.IndexOf('=') + 1);
			}
		}

		/// <summary>
		/// Retrieves the given property, converts it using .ToString(), and returns it.
		/// </summary>
		public static string firstProp(DirectoryEntry entry, string strProp)
		{
			// Returns "" both for a missing attribute and for an empty one, so callers cannot tell
			// the two apart. A multi-valued attribute gives only its first value.
			PropertyValueCollection coll = entry.Properties[strProp];
			if (coll == null || coll.Count == 0)
			{
				return "";
			}
			else
			{
				return coll[0].ToString();
			}
		}

		/// <summary>
		/// Changes the given value of the given entry to the given value.
		/// If the value has not been set, add it
		/// </summary>
		public static void changeValue(DirectoryEntry entry, string strProp, object value) 
		{
			// A null value means the field was not posted, and the attribute is left untouched.
			if (value != null)
			{
				PropertyValueCollection coll = entry.Properties[strProp];
				if (coll.Count == 0) // value does not exis, add it
				{
					// With no current value, a blank input changes nothing and any other value is
					// added as its string form, so 0 becomes "0".
					if (value.ToString() == "")
					{
						coll.Clear();
					}
					else
					{
						coll.Add(value.ToString()); // Mono's directory services write strings only
					}
				}
				else
				{
					// if we're actually changing the value
					if (coll[0] != value) 
					{
						// A blank input clears the attribute by setting Value to null. Any other
						// input replaces the attribute with its string form.
						if (value.ToString() == "")
						{
							coll.Value = null; // Mono's DirectoryEntry commits no Clear()
						}
						else
						{
							// Setting Value replaces all existing values with this one string, so
							// a multi-valued attribute is reduced to a single value.
							coll.Value = value.ToString();
						}
					}
				}
			}
		}
	}
}
