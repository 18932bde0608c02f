/*
 * Serves mobile admin pages that manage user accounts in a profiles database on a Domino server:
 * listing, searching, viewing, editing a PIN and device type, removing, and adding users picked
 * from the server's address book. Each request creates one Notes session lazily the first time
 * notesSession is read. It signs in with a saved "DominoLogin" property or with the connect-as
 * credentials, and DispatchMethod releases the session in its finally block. The target server
 * name comes from the "nserver" query value, or from FindNotesServerName on the home page.
 * CreateNotesUrl puts it into every generated link so that later requests reach the same server.
 * DispatchMethod turns known COM error codes into HTTP 400 popups or a login form.
 */
using System;
using System.Web;
using System.Net;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using Domino;


namespace Quamelor.MobileAdmin
{
    public class BESDomino : BasePage
    {
        /// <summary>
        /// Backing field for notesSession. The getter fills it on first use, and DispatchMethod's
        /// finally block releases it and sets it back to null, so no session carries over between
        /// requests.
        /// </summary>
        private NotesSession _notesSession = null;
        /// <summary>
        /// Cached server name. DisplayServiceHomePage assigns it from FindNotesServerName;
        /// otherwise the first read takes it from the query string.
        /// </summary>
        private string _NotesServerName = null;

		/// <summary>
		/// Creates and signs in the session on first read. Every handler, LogAudit and the error
		/// popups go through this property, so any of them may be the point where sign-in happens
		/// and a COMException is raised.
		/// </summary>
		private NotesSession notesSession
		{
			get
			{
				if (_notesSession == null)
				{
					_notesSession = new NotesSessionClass();
					// A saved login has the form "user:password". When none is saved, the
					// connect-as credentials are used instead.
					string dominoLogin = CurrentUserInfo.GetProperty(ServerName, "DominoLogin", true);
					if (dominoLogin == null)
						_notesSession.InitializeUsingNotesUserName(ConnectAsUsername.Substring(ConnectAsUsername.IndexOf('\\') + 1), ConnectAsPassword);
					else
					{
						// The limit of 2 keeps colons inside the password: "jo:a:b" splits into
						// "jo" and "a:b".
						string[] loginParts = dominoLogin.Split(new char[] { ':' }, 2);
						_notesSession.InitializeUsingNotesUserName(loginParts[0], loginParts[1]);
					}
				}
				return _notesSession;
			}
			set { _notesSession = value; }
		}

		private string NotesServerName
		{
			get
			{
				if (_NotesServerName == null)
				{
					// If "nserver" is missing, null is stored, so the next read checks the query
					// string again.
					_NotesServerName = Request.QueryString["nserver"];				
				}

				return _NotesServerName;
			}
			set { _NotesServerName = value; }
		}

        /// <summary>
        /// Returns a command URL with the "nserver" pair placed before the caller's name/value
        /// pairs. For example, ("user", "ABC") becomes ["nserver", server, "user", "ABC"]. This is
        /// how the chosen server name travels from page to page.
        /// </summary>
        protected string CreateNotesUrl(MobileAdminCommand method, params string[] queryParameters)
        {
            string[] notesQueryParameters = new string[queryParameters.Length + 2];

            notesQueryParameters[0] = "nserver";
            notesQueryParameters[1] = NotesServerName;
            
            for (int i = 0; i < queryParameters.Length; i++)
            {
                notesQueryParameters[i+2] = queryParameters[i];
            }
            return CreateUrl(method, notesQueryParameters);
        }

        /// <summary>
        /// Runs the chosen handler and handles COM failures from it, whether thrown directly or
        /// wrapped as an InnerException. Each recognized error code writes a localized popup with
        /// status 400 and is logged at Verbose level. Unrecognized COM codes and all other
        /// exceptions are rethrown, wrapped, with the original kept as the inner exception.
        /// </summary>
        protected override void DispatchMethod()
        {
            try
            {
                base.DispatchMethod();
            }
            catch (Exception ex)
            {
                if (ex.InnerException is COMException || ex is COMException)
                {
                    COMException comException = null;
                    
                    if (ex is COMException)
                        comException = (COMException)ex;
                    else
                        comException = (COMException)ex.InnerException;
                        
                    // When no login is saved, the login form is shown so the user can enter one.
                    // When a saved login was rejected, a popup links to DisplayLogin so it can be
                    // replaced.
                    if (comException.ErrorCode == -2147217018 || comException.ErrorCode == -2147217013)
                    {
                        // The login was rejected.
                        
                        string dominoLogin = CurrentUserInfo.GetProperty(ServerName, "DominoLogin", true);
                        if (dominoLogin == null)
                        {
                            Response.StatusCode = 400;
                            XmlForm loginDocument = GetLoginForm();
                            loginDocument.WriteResponse(Response);
                        }
                        else
                        {
                            Response.StatusCode = 400;
                            XmlPopup accessDeniedDocument = new XmlPopup(GetLocalString("Domino.Invalid username or password"), CreateNotesUrl(new MobileAdminCommand(DisplayLogin)));
                            accessDeniedDocument.WriteResponse(Response);
                        }
                        LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
                    }
                    else if (comException.ErrorCode == -2147217321)
                    {
                        Response.StatusCode = 400;
                        // The message includes the session's server and user names, formatted by
                        // Domino.FormatDN.
                        XmlPopup invalidPrivelegesDocument = new XmlPopup(GetLocalString("Domino.Error: Unrestricted methods and operations", Domino.FormatDN(notesSession.ServerName), Domino.FormatDN(notesSession.UserName)));
                        invalidPrivelegesDocument.WriteResponse(Response);
                        
                        LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
                    }
                    else if (comException.ErrorCode == -2147217504)
                    {
                        // The same error code leads to two messages, chosen by whether the COM
                        // message text contains "not authorized". Any other text is shown to the
                        // user as it stands.
                        if (comException.Message.IndexOf("not authorized") >= 0)
                        {
                            Response.StatusCode = 400;
                            XmlPopup notAdminDocument = new XmlPopup(GetLocalString("Domino.Error: Server not Administrator", Domino.FormatDN(notesSession.ServerName), NotesServerName));
                            notAdminDocument.WriteResponse(Response);

                            LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
                        }
                        else
                        {
                            Response.StatusCode = 400;
                            XmlPopup notAdminDocument = new XmlPopup(comException.Message);
                            notAdminDocument.WriteResponse(Response);

                            LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
                        }
                    }
                    else if (comException.ErrorCode == -2147221164 || comException.ErrorCode == -2147217015 || comException.ErrorCode == -2147216891)
                    {
                        Response.StatusCode = 400;
                        XmlPopup notlocalServerDocument = new XmlPopup(GetLocalString("Domino.Error: No Local Domino Server"));
                        notlocalServerDocument.WriteResponse(Response);

                        LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
                    }
                    else if (comException.ErrorCode == -2147216872)
                    {
                        Response.StatusCode = 400;
                        XmlPopup notDominoServerDocument = new XmlPopup(GetLocalString("Domino.Error: Domino client"));
                        notDominoServerDocument.WriteResponse(Response);

                        LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
                    }
                    else if (comException.ErrorCode == -2147217340)
                    {
                        Response.StatusCode = 400;
                        XmlPopup notDominoServerDocument = new XmlPopup(GetLocalString("Domino.Error: Domino server must be trusted", Domino.FormatDN(notesSession.ServerName), NotesServerName));
                        notDominoServerDocument.WriteResponse(Response);

                        LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
                    }
                    else if (comException.ErrorCode == -2147217444)
                    {
                        Response.StatusCode = 400;
                        // Passes the COM message text into the localized "Domino.Error:" string.
                        XmlPopup notDominoServerDocument = new XmlPopup(GetLocalString("Domino.Error:", comException.Message));
                        notDominoServerDocument.WriteResponse(Response);

                        LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
                    }
                    else
                    {
                        throw new Exception("Mobile Admin Domino COMException", ex);
                    }
                }
                else
                {
                    throw new Exception("Mobile Admin Domino exception", ex);
                }
            }
            finally
            {
                // Release the session.
                if (_notesSession != null)
                {
                    // Releases only true COM objects. Setting the field to null makes the next
                    // request's getter build a new session.
                    if (Marshal.IsComObject(_notesSession))
                        Marshal.ReleaseComObject(_notesSession);
                    _notesSession = null;
                }

            }
        }

		/// <summary>
		/// Shows the login form with status 400, the same status the rejected-login path in
		/// DispatchMethod uses.
		/// </summary>
		protected MobileAdminDocument DisplayLogin()
		{
			Response.StatusCode = 400;
			return GetLoginForm();
		}
		
		/// <summary>
		/// Builds the Domino login form. User ID is prefilled with the saved login's user part, or
		/// with the connect-as name minus its domain prefix, and the password is always left blank.
		/// </summary>
		private XmlForm GetLoginForm()
		{
			XmlForm loginForm = new XmlForm(GetLocalString("Domino.Login Title"));

			string dominoLogin = CurrentUserInfo.GetProperty(ServerName, "DominoLogin", true);
			if (dominoLogin == null)
				loginForm.AddTextfield(GetLocalString("Domino.User ID"), ConnectAsUsername.Substring(ConnectAsUsername.IndexOf('\\') + 1), true);
			else
			{
				string[] login = dominoLogin.Split(':');
				loginForm.AddTextfield(GetLocalString("Domino.User ID"), login[0], true);
			}
			loginForm.AddPassword(GetLocalString("Domino.Password"), "", false);
			// Submitting the form posts to DoLogin, which reads the fields back using these same
			// localized labels as keys.
			loginForm.AddSubmit(GetLocalString("Domino.Login"), CreateUrl(new MobileAdminCommand(DoLogin)), GetLocalString("Domino.Logging in"));
			loginForm.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");

			return loginForm;
		}

		/// <summary>
		/// Saves the submitted "user:password" (each part trimmed) before any sign-in is tried.
		/// Reading notesSession.CommonUserName then signs in with the new value if no session
		/// exists yet this request. If sign-in fails with a login code, DispatchMethod shows the
		/// retry popup because a login is now saved.
		/// </summary>
		protected MobileAdminDocument DoLogin()
		{
			CurrentUserInfo.SetProperty(ServerName, "DominoLogin", Request.Form[GetLocalString("Domino.User ID")].Trim() + ":" + Request.Form[GetLocalString("Domino.Password")].Trim(), true);
			CurrentUserInfo.Save();
				
			return new XmlPopup("Logged in '" + notesSession.CommonUserName + "'", ServiceHomePage);
		}

        /// <summary>
        /// Reading notesSession.UserName for the log entry creates the session if the request has
        /// not made one yet.
        /// </summary>
        protected void LogAudit(string message)
        {
            AuditLog.LogEvent(0, "DominoBES",
                "{0} [Domino Username: {1}] - {2} - {3}", CurrentUserInfo.Username, notesSession.UserName, ServerName, message);
        }

        /// This function will compare all internet addresses to see if QueryString["host"] matches
        /// the internet address, or hostname of the host
        ///
        /// This is needed because sometimes, administrators will setup a host without using it's IP address
        private string FindNotesServerName()
        {
            // Resolves ServerName once, before the loop, so its host name, addresses and aliases
            // can be compared with every server document.
            IPHostEntry hostEntry = Domino.GetHostEntry(ServerName);

		    // The empty server name opens names.nsf through the session's own local context rather
		    // than through NotesServerName.
		    NotesDatabase names = notesSession.GetDatabase("", "names.nsf", false);
            NotesDocumentCollection coll = names.Search("Form = \"Server\"", null, 0);
            NotesDocument doc = coll.GetFirstDocument();

            while (doc != null)
            {
                // Conflict documents are skipped so they are never returned as a match.
                if (doc.HasItem("$Conflict"))
                {
                    doc = coll.GetNextDocument(doc); 
                    continue;
                }
            
                // Tries the given name first, then the resolved host name, then each IP address,
                // then each alias. The first server document that matches any of these returns its
                // "ServerName" item. If nothing matches after every document, the method returns
                // null.
                if (Domino.IsServerDocAddress(doc, ServerName))
                {
                    return Domino.GetItemValue(doc, "ServerName");
                } 
                else if (Domino.IsServerDocAddress(doc, hostEntry.HostName))
                {
                    return Domino.GetItemValue(doc, "ServerName");
                }
                else
                {
                    foreach (IPAddress ip in hostEntry.AddressList)
                    {
                        if (Domino.IsServerDocAddress(doc, ip.ToString()))
                        {
                            return Domino.GetItemValue(doc, "ServerName");
                        }
                    }

                    foreach (string alias in hostEntry.Aliases)
                    {
                        if (Domino.IsServerDocAddress(doc, alias))
                        {
                            return Domino.GetItemValue(doc, "ServerName");
                        }
                    }
                }

                doc = coll.GetNextDocument(doc);
            }
            
            return null;
        }
        
        /// <summary>
        /// Finds the Domino server name before anything else. That value then goes into every link
        /// built here through CreateNotesUrl.
        /// </summary>
        protected override MobileAdminDocument DisplayServiceHomePage()
        {
            NotesDatabase profiles = null;
            NotesServerName = FindNotesServerName();
            // Get Users
            profiles = notesSession.GetDatabase(NotesServerName, "BES/BlackBerryProfiles.nsf", false);
			// A missing profiles database ends the request with a 400 popup that points back to
			// the server home page.
			if (profiles == null)
			{
				StatusCode = 400;
				XmlPopup titleUnavailablePopup = new XmlPopup(GetLocalString("Unable To Locate BlackBerryProfiles"), ServerHomePage);
				return titleUnavailablePopup;
			}

			XmlList userList = new XmlList(GetLocalString("Main Title", NotesServerName));
			NotesDocumentCollection documents = profiles.Search("Form = \"Account\"", null, 0);
			NotesDocument document = documents.GetFirstDocument();
       
			// With no Account documents, a form containing an Add User link is returned instead of
			// an empty list.
			if (document == null)
			{
				XmlForm noUsersForm = new XmlForm(GetLocalString("Main Title", NotesServerName));
				noUsersForm.AddLabel(GetLocalString("No Users"));
				noUsersForm.AddLink(GetLocalString("Add User"), CreateNotesUrl(new MobileAdminCommand(DisplayAddUser)));
				noUsersForm.AddBack(GetLocalString("Back"), ServerHomePage);
				
				return noUsersForm;
			}

			while (document != null)
			{
				string username = Domino.GetFirstItemValue(document, "Username");
				// Each entry links to DisplayUser, carrying the document's universal ID as "user".
				userList.AddItem(username, CreateNotesUrl(new MobileAdminCommand(DisplayUser), "user", document.UniversalID));
				document = documents.GetNextDocument(document);
			}

			userList.AddLink(GetLocalString("Add User"), CreateNotesUrl(new MobileAdminCommand(DisplayAddUser)));
			userList.AddLink(GetLocalString("Find User"), CreateNotesUrl(new MobileAdminCommand(DisplayFindUser)));
			userList.AddBack(GetLocalString("Back"), ServerHomePage);

			return userList;
		}

		/// <summary>
		/// Runs a search for both a posted form and a GET whose query string carries "search". The
		/// list's own links carry "search", so following them runs the search again.
		/// </summary>
		private MobileAdminDocument DisplayFindUser()
		{
			if (IsPost() || QueryString["search"] != null)
			{
				NotesDatabase BESDatabase = notesSession.GetDatabase(NotesServerName, "BES/BlackBerryProfiles.nsf", false);
				NotesDocumentCollection documents = BESDatabase.Search("Form = \"Account\"", null, 0);
				NotesDocument document = documents.GetFirstDocument();
				// FormGetString gives null when the field was not posted, so the query value is
				// used instead.
				string criteria = FormGetString("Find");
				if (criteria == null)
					criteria = QueryString["search"];

				// Lowercased before it goes into the list URL, so searches run again from links
				// compare the same way. Matching is a case-insensitive substring test, and an
				// empty criterion matches every account.
				criteria = criteria.ToLower();

				XmlList documentList = new XmlList(GetLocalString("Search Results"), false, Request, 40, true, CreateNotesUrl(new MobileAdminCommand(DisplayFindUser), "search", criteria));

				while (document != null)
				{
					string username = Domino.GetFirstItemValue(document, "Username");
					if (username.ToLower().IndexOf(criteria) >= 0)
						documentList.AddItem(username, CreateNotesUrl(new MobileAdminCommand(DisplayUser), "user", document.UniversalID));
					
					document = documents.GetNextDocument(document); 
				}

				// A search with no matches returns a form with a "No Users" label and a Back link
				// to the search page, not an empty list.
				if (documentList.Empty)
				{
					XmlForm noUsersFound = new XmlForm(GetLocalString("Search Results"));
					noUsersFound.AddLabel(GetLocalString("No Users"));
					noUsersFound.AddBack(GetLocalString("Back"), CreateNotesUrl(new MobileAdminCommand(DisplayFindUser)));
					return noUsersFound;
				}

				documentList.AddBack(GetLocalString("Back"), CreateNotesUrl(new MobileAdminCommand(DisplayFindUser)));

				return documentList;
			}

			XmlForm searchForm = new XmlForm(GetLocalString("Search Title"));
			searchForm.AddTextfield(GetLocalString("Find"), "", true);
			searchForm.AddSubmit(GetLocalString("Search"));
			searchForm.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");

			return searchForm;
		}

		/// <summary>
		/// Looks up the account by the universal ID in "user". The label shows the name formatted
		/// by FormatDN, but the raw value is used for the statistics query.
		/// </summary>
		private MobileAdminDocument DisplayUser ()
		{
			NotesDatabase BESDatabase = notesSession.GetDatabase(NotesServerName, "BES/BlackBerryProfiles.nsf", false);
			NotesDocument document = BESDatabase.GetDocumentByUNID(QueryString["user"]);
			
			string fixedUserName = Domino.GetFirstItemValue(document, "Username", false);
			string username = Domino.FormatDN(fixedUserName);
			XmlForm userForm = new XmlForm(username);

			userForm.AddLabel(GetLocalString("User Name"), username);
			string Pin = Domino.GetFirstItemValue(document, "PIN");
			userForm.AddLabel(GetLocalString("Handheld PIN"), (Pin.Length > 0) ? (Pin) : "N/A");
			string disabled = Domino.GetFirstItemValue(document, "Disabled");
			string adminDisabled = Domino.GetFirstItemValue(document, "AdminDisabled");
			// The account shows as disabled if either "Disabled" or "AdminDisabled" starts with
			// "1".
			userForm.AddLabel("Enabled:", (disabled.StartsWith("1") || adminDisabled.StartsWith("1")) ? ("No") : ("Yes"));
			
			// Get Statistics information		
			string query = "Username = \"" + EscapeFormulaString(fixedUserName) + "\" & Form=\"Statistics\"";
			// Only the first matching Statistics document is read. "Last Key Date" comes from the
			// account document and appears only when statistics exist.
			NotesDocumentCollection collection = BESDatabase.Search(query, null, 0);
			NotesDocument userRecord = collection.GetFirstDocument();
			if (userRecord == null)
				userForm.AddLabel(GetLocalString("No Statistics", username));
			else
			{
				userForm.AddLabel("Messages Forwarded:", Domino.GetFirstItemValue(userRecord, "MessagesForwarded"));
				userForm.AddLabel("Messages Filtered:", Domino.GetFirstItemValue(userRecord, "Messagesfiltered"));
				userForm.AddLabel("Messages Pending:", Domino.GetFirstItemValue(userRecord, "MessagesPending"));
				userForm.AddLabel("Messages Sent from Handheld:", Domino.GetFirstItemValue(userRecord, "MessagesSentFromHandheld"));
				userForm.AddLabel("Messages Expired:", Domino.GetFirstItemValue(userRecord, "MessagesExpired"));
				userForm.AddLabel("Errors:", Domino.GetFirstItemValue(userRecord, "MessagesErrorsFromHandheld"));
				userForm.AddLabel("Last Time In Cradle:", GetDateString(Domino.GetFirstItemValue(userRecord, "LastTimeInCradle")));
				userForm.AddLabel("Last Mailbox Scan:", GetDateString(Domino.GetFirstItemValue(userRecord, "LastAccessed")));
				userForm.AddLabel("Last Forwarded:", GetDateString(Domino.GetFirstItemValue(userRecord, "LastMessageForwarded")));
				string lastKeyDate = Domino.GetFirstItemValue(document, "KeyDate");
				if (lastKeyDate.Length > 0)
					userForm.AddLabel("Last Key Date:", lastKeyDate);
				else
					userForm.AddLabel("Last Key Date:", "Never");
			}
				
			userForm.AddBack(GetLocalString("Back"), ServiceHomePage);
			// Removal is sent as a POST with "command=delete", after the user confirms the
			// localized prompt.
			userForm.AddPost(GetLocalString("Remove User"), CreateNotesUrl(new MobileAdminCommand(DeleteUser), "user", document.UniversalID), "command=delete", GetLocalString("Remove Confirm"));
			userForm.AddLink(GetLocalString("Edit PIN"), CreateNotesUrl(new MobileAdminCommand(DisplayEditUser), "user", document.UniversalID));

			return userForm;
		}

        /// <summary>
        /// Removes an account together with its statistics document and its state database. The
        /// state database name and the statistics document are read before the account is removed,
        /// because they are found through the account's items.
        /// </summary>
        private MobileAdminDocument DeleteUser()
        {
			NotesDatabase BESDatabase = notesSession.GetDatabase(NotesServerName, "BES/BlackBerryProfiles.nsf", false);
			NotesDocument document = BESDatabase.GetDocumentByUNID(QueryString["user"]);
			
			string username = Domino.GetFirstItemValue(document, "Username");
			string statedb = Domino.GetFirstItemValue(document, "StateDBName", false);

			NotesDocumentCollection documents = BESDatabase.Search("Username = \"" + EscapeFormulaString(Domino.GetFirstItemValue(document, "Username", false)) + "\" & Form =\"Statistics\"", null, 0);
			NotesDocument staleDocument = documents.GetFirstDocument();

			// The related data is deleted only when removing the account returns true. If it
			// fails, a failure popup is returned and nothing else is touched.
			if (document.Remove(false))
			{
				NotesDatabase stateDatabase = notesSession.GetDatabase(NotesServerName, statedb, false);
				// The state database is removed only when GetDatabase returns a database for the
				// stored name.
				if (stateDatabase != null)
					stateDatabase.Remove();

				if (staleDocument != null)
					staleDocument.Remove(true);
				
				LogAudit("Removed user '" + username + "'");

				XmlPopup deleteCompletePage = new XmlPopup(GetLocalString("Remove Success", username), ServiceHomePage);
				// Tells the client to clear its cached home page so the removed user no longer
				// appears in the list.
				deleteCompletePage.AddClearCache(ServiceHomePage);

				return deleteCompletePage;
			}
			
			XmlPopup deleteFailedPage = new XmlPopup(GetLocalString("Remove Fail", username), ServiceHomePage);
			return deleteFailedPage;
        }

		/// <summary>
		/// A GET shows the current PIN and device type. A POST saves the new values and returns a
		/// popup that links back to DisplayUser.
		/// </summary>
		private MobileAdminDocument DisplayEditUser()
		{
			NotesDatabase BESDatabase = notesSession.GetDatabase(NotesServerName, "BES/BlackBerryProfiles.nsf", false);
			NotesDocument document = BESDatabase.GetDocumentByUNID(QueryString["user"]);

			if (IsPost())
			{
                string networkType = FormGetString("Device Type");
                string deviceIdType = "0";
                // Maps the chosen network type to DeviceIdType values "1" to "5" in select order.
                // "unknown" and any unlisted value keep "0".
                switch (networkType)
                {
                    case "mobitex":
                        deviceIdType = "1";
                        break;
                    case "datatac":
                        deviceIdType = "2";
                        break;
                    case "gprs":
                        deviceIdType = "3";
                        break;
                    case "cdma":
                        deviceIdType = "4";
                        break;
                    case "iden":
                        deviceIdType = "5";
                        break;
                }

				document.ReplaceItemValue("PIN", FormGetString("Handheld PIN"));
				document.ReplaceItemValue("NetworkType", networkType);
                document.ReplaceItemValue("DeviceIdType", deviceIdType);
				
				// The return value of Save decides whether the success or failure popup is shown,
				// and only a successful save is audited. Both popups clear the cached user page.
				if (document.Save(false, true, false))
				{
					string username = Domino.GetFirstItemValue(document, "Username");
					LogAudit("Edited user properties '" + username + "'");

					XmlPopup savedPage = new XmlPopup(GetLocalString("Save Success", username), CreateNotesUrl(new MobileAdminCommand(DisplayUser), "user", QueryString["user"]));
					savedPage.AddClearCache(CreateNotesUrl(new MobileAdminCommand(DisplayUser), "user", QueryString["user"]));
					return savedPage;
				}

				XmlPopup failedPage = new XmlPopup(GetLocalString("Save Fail", Domino.GetFirstItemValue(document, "Username")), CreateNotesUrl(new MobileAdminCommand(DisplayUser), "user", QueryString["user"]));
				failedPage.AddClearCache(CreateNotesUrl(new MobileAdminCommand(DisplayUser), "user", QueryString["user"]));
				return failedPage;
			}

			XmlForm userForm = new XmlForm(GetLocalString("Edit User Title"));

			userForm.AddLabel(GetLocalString("User Name"), Domino.GetFirstItemValue(document, "Username"));
			userForm.AddTextfield(GetLocalString("Handheld PIN"), Domino.GetFirstItemValue(document, "PIN", false), false);
			
			string currentDeviceIdType = Domino.GetFirstItemValue(document, "DeviceIdType", false);
			// Stored values 1 to 5 select options 0 to 4; for example "3" selects index 2, which
			// is GPRS. A stored 0 becomes 6, which selects index 5, "Unknown".
			int index = int.Parse(currentDeviceIdType);
			if (index == 0) // unknown, the last choice
				index = 6;

			// The labels and values must stay in the same order as the switch above, because the
			// selected index is derived from DeviceIdType.
			userForm.AddSelect(GetLocalString("Device Type"), new object[] { GetLocalString("Mobitex"), GetLocalString("DataTAC"), GetLocalString("GPRS"), GetLocalString("CDMA"), GetLocalString("iDEN"), GetLocalString("Unknown") }, new string[] { "mobitex", "datatac", "gprs", "cdma", "iden", "unknown" }, index - 1);
			userForm.AddBack(GetLocalString("Back"), CreateNotesUrl(new MobileAdminCommand(DisplayUser), "user", QueryString["user"]));
			userForm.AddSubmit(GetLocalString("Save"));

			return userForm;
		}


		/// <summary>
		/// Searches the People view of the address book for candidates to add. A user matches if
		/// any FullName entry (after FormatDN) or any ShortName entry contains the criterion.
		/// </summary>
		private MobileAdminDocument DisplayAddUser()
		{
			if (IsPost() || QueryString["search"] != null)
			{
				string criteria = FormGetString("Find");
				// Only posted input is lowercased here. A query value comes from a link built from
				// an already lowercased posted value.
				if (criteria == null)
					criteria = QueryString["search"];
				else
					criteria = criteria.ToLower();

				NotesDatabase names = notesSession.GetDatabase(NotesServerName, "names.nsf", false);
				NotesView view = names.GetView("People");
				NotesDocument document = view.GetFirstDocument();

				// The list is given a URL carrying the criterion, so its links run the same search
				// again.
				XmlList userList = new XmlList(GetLocalString("Add User Title"), true, Request, 40, true, CreateNotesUrl(new MobileAdminCommand(DisplayAddUser), "search", criteria));

				while (document != null)
				{
					bool userMatches = false;
					object[] fullName = (object[])document.GetItemValue("FullName");
					foreach (string name in fullName)
					{
						if (Domino.FormatDN(name).ToLower().IndexOf(criteria) >= 0)
						{
							userMatches = true;
							break;
						}
					}

					if (!userMatches)
					{
						object[] shortName = (object[])document.GetItemValue("ShortName");
						foreach (string name in shortName)
						{
							if (name.ToLower().IndexOf(criteria) >= 0)
							{
								userMatches = true;
								break;
							}
						}
					}

					if (userMatches)
					{
						// Shows the first FullName entry. The link carries the person's universal
						// ID plus "search", so the PIN page can lead back to these results.
						userList.AddItem(Domino.FormatDN((string)fullName[0]), CreateNotesUrl(new MobileAdminCommand(DisplayAddUserPIN), "user", document.UniversalID, "search", criteria));
					}
					document = view.GetNextDocument(document);
				}

				userList.AddBack(GetLocalString("Back"), CreateNotesUrl(new MobileAdminCommand(DisplayAddUser)));

				return userList;
			}
			else
			{
				XmlForm searchForm = new XmlForm(GetLocalString("Add User Title"));
				searchForm.AddTextfield(GetLocalString("Find"), "", false);
				searchForm.AddSubmit(GetLocalString("Search"));
				searchForm.AddBack(GetLocalString("Back"), ServiceHomePage);

				return searchForm;
			}
		}
	
		/// <summary>
		/// The person is read from the address book by the universal ID in "user". A GET shows the
		/// name and a PIN field; a POST creates the account.
		/// </summary>
		private MobileAdminDocument DisplayAddUserPIN()
		{
			NotesDatabase names = notesSession.GetDatabase(NotesServerName, "names.nsf", false);
			NotesDocument document = names.GetDocumentByUNID(QueryString["user"]);

			if (IsPost())
			{
				NotesDatabase BESProfiles = notesSession.GetDatabase(NotesServerName, "BES/BlackBerryProfiles.nsf", false);
				object[] fullName = (object[])document.GetItemValue("FullName");

				// Refuses to create a duplicate when a profile whose Username equals the person's
				// first FullName entry already exists.
				NotesDocumentCollection documents = BESProfiles.Search("Username = \"" + EscapeFormulaString((string)fullName[0]) + "\"", null, 0);
				NotesDocument currentDocument = documents.GetFirstDocument();
				if (currentDocument != null)
				{
                    return new XmlPopup(GetLocalString("User Exists", Domino.FormatDN((string)fullName[0])));
				}

				// A new Account document is filled with default flags, this person's mail details
				// and the entered PIN, and starts with DeviceIdType 0 and NetworkType "unknown".
				NotesDocument temp = BESProfiles.CreateDocument();
				temp.AppendItemValue("UserName", (string)fullName[0]);
				temp.AppendItemValue("AutoGenerateKey", "1");
				temp.AppendItemValue("SecurityKeys", "0");
				temp.AppendItemValue("Disabled", "0");
				temp.AppendItemValue("AdminDisabled", "0");
				temp.AppendItemValue("DontForwardWhenInCradle", "1");
				temp.AppendItemValue("DontSaveInSentItems", "0");
				temp.AppendItemValue("Form", "Account");
				temp.AppendItemValue("ForwardToHandheldByDefault", "1");
				temp.AppendItemValue("LastPagerContact", null);
				temp.AppendItemValue("LastMessageForwarded", null);
				string enterpriseResult = notesSession.SendConsoleCommand(NotesServerName, "SHOW CONFIGURATION RIMUID");
				// Keeps the text after the first "=" in the console reply, trimmed: "X = 123 "
				// gives "123". Without an "=", IndexOf gives -1 and the whole reply is kept,
				// trimmed.
				string enterpriseId = enterpriseResult.Substring(enterpriseResult.IndexOf("=") + 1).Trim();

				temp.AppendItemValue("RoutingInfo", enterpriseId);
				temp.AppendItemValue("ServiceName", ServerName);
				temp.AppendItemValue("DefaultEmailAddress", Domino.GetFirstItemValue(document, "InternetAddress"));
				temp.AppendItemValue("MailServer", Domino.GetFirstItemValue(document, "MailServer"));
				temp.AppendItemValue("MailFile", Domino.GetFirstItemValue(document, "MailFile"));
				temp.AppendItemValue("PIN", FormGetString("Handheld PIN"));
				temp.AppendItemValue("DeviceIdType", 0);
				temp.AppendItemValue("NetworkType", "unknown");
				temp.AppendItemValue("BBUserVersion", 2);
				temp.AppendItemValue("ExternalServices", 1);

				// The document is saved only when computing it with its form succeeds. Otherwise
				// nothing is written and a failure popup is returned.
				bool result = temp.ComputeWithForm(true, false);
				if (result)
				{
					temp.Save(true, false, false);
					LogAudit("Added user '" + Domino.FormatDN((string)fullName[0]) + "'");

					XmlPopup addPage = new XmlPopup(GetLocalString("Add User Success", Domino.FormatDN((string)fullName[0])), ServiceHomePage);
					addPage.AddClearCache(ServiceHomePage);
					return addPage;
				}
				else
				{
					XmlPopup failPage = new XmlPopup(GetLocalString("Add User Fail", Domino.FormatDN((string)fullName[0])), ServiceHomePage);
					failPage.AddClearCache(ServiceHomePage);
					return failPage;
				}
			}

			XmlForm userPinForm = new XmlForm(GetLocalString("Add User Title"));

			userPinForm.AddLabel(GetLocalString("User Name"), Domino.GetFirstItemValue(document, "FullName"));
			userPinForm.AddTextfield(GetLocalString("Handheld PIN"), "", true);
			userPinForm.AddSubmit(GetLocalString("Add"));
			// Back returns to the address book search results, using the criterion carried in the
			// query string.
			userPinForm.AddBack(GetLocalString("Back"), CreateNotesUrl(new MobileAdminCommand(DisplayAddUser), "search", QueryString["search"]));

			return userPinForm;
		}

		/// <summary>
		/// Return "Never" if the date is blank.
		/// Return a trimmed date string otherwise.
		/// </summary>
		/// <param name="date">A date string from a notes field.</param>
		/// <returns>"Never" or a trimmed copy of the original.</returns>
		private string GetDateString (string date)
		{
			// A blank date comes back as 12:00:00 AM.
			if (date.StartsWith("12:00:00 AM"))
				return "Never";

			// Any other value, including an empty one, is returned trimmed.
			return date.Trim();
		}

		/// <summary>
		/// Makes a value safe to place inside a double-quoted string in a Notes formula; null
		/// becomes an empty string. Backslashes are doubled first so the backslashes added before
		/// quotes are not doubled again. For example, a"b\c becomes a\"b\\c.
		/// </summary>
		private static string EscapeFormulaString(string value)
		{
			if (value == null)
				return "";

			return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
		}

    }
}
