/*
 * Serves a page-based administration front end for Notes/Domino servers through the Notes COM API.
 * Each handler reads query or form values and works on names.nsf, log.nsf, admin4.nsf, mailbox
 * files, the domadmin.ntf template or the server console, then returns an XML list, form, popup,
 * console or multipart document. Navigation links come from CreateNotesUrl, which carries the
 * chosen server as "nserver", so a request made from one of those links reopens the same target
 * server. One Notes session is opened lazily per request, from the stored "DominoLogin" property
 * or the connect-as account, and DispatchMethod turns COM failures into 400 responses and releases
 * the session afterwards. Item values pass between Notes documents and form fields through
 * GetItemValue, GetFirstItemValue, FormatDN and SetItemValue, which flatten multi-value items to
 * ';'-joined text and rebuild them on save.
 */
using System;
using System.Net;
using System.IO;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using Domino;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Page class whose protected MobileAdminDocument methods are the request handlers, referred to
	/// through the MobileAdminCommand values placed in every link and submit URL it builds;
	/// DispatchMethod below wraps the base dispatch of those handlers.
	/// </summary>
	public class Domino : BasePage
	{
		/// <summary>
		/// ProxyAction codes that ApproveAdminRequest and DisplayAdminRequestEntry recognise; an
		/// admin request whose ProxyAction is not one of these nine gets no approve or reject
		/// buttons and no approval call.
		/// </summary>
		private const int PROXY_REQUEST_DELETE_RESOURCE = 31;
		private const int PROXY_REQUEST_RETRACT_NAME_CHANGE = 114;
		private const int PROXY_REQUEST_DELETE_MAIL_FILE = 22;
		private const int PROXY_REQUEST_DELETE_REPLICA = 82;
		private const int PROXY_REQUEST_DELETE_DESIGN_ELEMENTS = 72;
		private const int PROXY_DELETE_PERSON_IN_DIRECTORY = 58;
		private const int PROXY_DELETE_SERVER_IN_DIRECTORY = 59;
		private const int PROXY_RENAME_PERSON_IN_DIRECTORY = 60;
		private const int PROXY_RENAME_SERVER_IN_DIRECTORY = 61;

		/// <summary>
		/// Backing field for the lazy session; DispatchMethod's finally block releases the COM
		/// object and resets this to null, so the next request opens a fresh session with whatever
		/// login is stored by then.
		/// </summary>
		private NotesSession _notesSession = null;
		private NotesSession notesSession
		{
			get
			{
				// Opens the session on first use in a request, so pages that never touch Notes do
				// not log in.
				if(_notesSession == null)
				{
					_notesSession = new NotesSessionClass();
					// The stored login has the form "user:password", written by DoLogin; when it
					// is absent the connect-as account of the page is used instead.
					string login = CurrentUserInfo.GetProperty( ServerName, "DominoLogin", true ) as string;
					if ( login == null )
					{
						// The domain prefix is cut off the connect-as name: "CORP\jdoe" gives
						// "jdoe"; a name with no backslash gives IndexOf -1, so Substring(0) keeps
						// the whole name.
						_notesSession.InitializeUsingNotesUserName( 
							ConnectAsUsername.Substring(ConnectAsUsername.IndexOf('\\')+1), 
							ConnectAsPassword );
					}
					else
					{
						// The stored value is split on ':'; element 0 is the Notes user name and
						// element 1 the password passed to InitializeUsingNotesUserName.
						string[] login2 = login.Split( new char[] { ':' } );
						_notesSession.InitializeUsingNotesUserName( login2[0], login2[1] );
					}
					// A login failure in InitializeUsingNotesUserName throws a COMException here,
					// which DispatchMethod turns into the login form or the "Invalid username or
					// password" popup.
					LogAudit( "Authenticated as: " + _notesSession.UserName, MobileAdminSettings.LogLevelEnum.Verbose );
				}
				return _notesSession;
			}
			set
			{
				// Lets a caller drop or replace the cached session; the getter will reinitialize
				// on its next read if this is set to null.
				_notesSession = value;
			}
		}

		private string _NotesServerName = null;
		/// <summary>
		/// Name of the target Domino server, read once per page instance from the "nserver" query
		/// value; it is null when the request has none, as on the service home page before a server
		/// is picked.
		/// </summary>
		private string NotesServerName
		{
			get
			{
				if(_NotesServerName == null)
				{
					// Only assigned when still null, so a value set through the setter is kept for
					// the rest of the request.
					_NotesServerName = Request.QueryString["nserver"];
				}
				return _NotesServerName;
			}
			set
			{
				_NotesServerName = value;
			}
		}

		/// <summary>
		/// Builds a URL for a handler with the target server prepended as the first query pair; for
		/// example queryParameters ("noteid", "2F6") become ("nserver", NotesServerName, "noteid",
		/// "2F6") before CreateUrl sees them. Parameters are name/value pairs, so callers pass an
		/// even count.
		/// </summary>
		protected string CreateNotesUrl( BasePage.MobileAdminCommand method, params string[] queryParameters )
		{
			// Two extra slots hold the "nserver" name and value ahead of the caller's pairs.
			string[] notesQueryParameters = new string[queryParameters.Length+2];
			notesQueryParameters[0] = "nserver";
			notesQueryParameters[1] = NotesServerName;
			for ( int i = 0; i < queryParameters.Length; i++ )
			{
				notesQueryParameters[i+2] = queryParameters[i];
			}
			return CreateUrl( method, notesQueryParameters );
		}

		/// <summary>
		/// Escapes text for embedding inside a double-quoted Notes formula string literal.
		/// Backslashes are doubled before quotes are escaped; for input x" this gives x\", whereas
		/// the reverse order would turn it into x\\\" and end the literal early. Null is returned
		/// unchanged.
		/// </summary>
		private static string EscapeFormulaString( string value )
		{
			if ( value == null )
				return value;
			return value.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" );
		}

		#region Protected Methods
		/// <summary>
		/// Runs the base dispatch and maps COM failures from any handler onto 400 responses: a
		/// login form or popup for credential errors, localized popups for known server, rights and
		/// client conditions, and a wrapped rethrow for everything else. The finally block releases
		/// the Notes session whether the handler succeeded or failed.
		/// </summary>
		protected override void DispatchMethod()
		{
			try
			{
				base.DispatchMethod();
			}
			catch(Exception e)
			{
				// The COMException may arrive either directly or as the InnerException of whatever
				// base.DispatchMethod throws, so both places are checked before the error code is
				// read.
				if(e.InnerException is System.Runtime.InteropServices.COMException || e is System.Runtime.InteropServices.COMException)
				{
					System.Runtime.InteropServices.COMException comException = null;
					if(e is System.Runtime.InteropServices.COMException)
						comException = (System.Runtime.InteropServices.COMException)e;
					else
						comException = (System.Runtime.InteropServices.COMException)e.InnerException;

					#region if(comException.ErrorCode == -2147217018 || -2147217013)  Display Login Form
					// Credential failures: if no login is stored yet the user gets the login form
					// prefilled with the connect-as name; if a stored login failed, a popup links
					// back to DisplayLogin to enter another.
					if ( comException.ErrorCode == -2147217018 || comException.ErrorCode == -2147217013 )
					{
						string login = CurrentUserInfo.GetProperty( ServerName, "DominoLogin", true ) as string;
						if ( login == null )
						{
							// The 400 status marks the reply as an error even though its body is a
							// normal form document.
							Response.StatusCode = 400; // Bad Request
							XmlForm loginForm = GetLoginForm();
							loginForm.WriteResponse( Response );
						}
						else
						{
							Response.StatusCode = 400; // Bad Request
							XmlPopup popup = new XmlPopup(	
								GetLocalString("Invalid username or password"),
								CreateNotesUrl(new MobileAdminCommand(DisplayLogin)) );
							popup.WriteResponse(Response);
						}
						LogAudit( comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose );
					}
						#endregion
					#region else if error == -2147467259 // Server error returned from COM  Display Try again alert
					else if (comException.ErrorCode == -2147467259)
					{
						Response.StatusCode = 400; // Bad Request
						XmlPopup popup = new XmlPopup( 
							GetLocalString("COM Error: Try again") );
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion
					#region -2147217321  Unrestricted Operation
					else if (comException.ErrorCode == -2147217321) // Unrestricted list error for sendconsolecommand
					{
						// The session's own server and user names are still usable here because
						// the finally block that releases the session has not run yet; reading
						// them after a COM failure may itself reinitialize the session if it was
						// never opened.
						Response.StatusCode = 400; // Bad Request
						XmlPopup popup = new XmlPopup( 
							GetLocalString("Error: Unrestricted methods and operations",
							FormatDN(notesSession.ServerName), 
							FormatDN(notesSession.UserName)) );
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion
					#region -2147217504 && Message contains "not authorized"  Server admin Error
					else if (comException.ErrorCode == -2147217504 && comException.Message.IndexOf("not authorized") >= 0) // Server security error for sendconsolecommand
					{
						// This code is tested twice; the message check here must stay ahead of the
						// plain code test below, otherwise the server-administrator popup would
						// never be shown.
						Response.StatusCode = 400; // Bad Request
						XmlPopup popup = new XmlPopup( 
							GetLocalString("Error: Server not Administrator",
							FormatDN(notesSession.ServerName),
							NotesServerName));
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion
					#region else if (-2147217504)  Error: not authorized.. for sendconsolecommand
					else if (comException.ErrorCode == -2147217504) // not authorized...
					{
						// Reached only when the same code comes without "not authorized" in its
						// message; the raw COM message is shown as is.
						Response.StatusCode = 400; // Bad Request
						XmlPopup popup = new XmlPopup(comException.Message);
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion
					#region else if ( -2147221164 || -2147217015 || -2147216891 ) ERR_SERVER_NOT_RUNNING
					else if (comException.ErrorCode == -2147221164 ||		// ERR_NO_NOTESDIR
						comException.ErrorCode == -2147217015 || //  ERR_SERVER_NOT_RUNNING -#Filter
						comException.ErrorCode == -2147216891)  // ERR_XP_SERVERNOTFOUND_V6
					{
						// Three different codes share one popup, listed in the comments beside the
						// condition.
						Response.StatusCode = 400; // Bad Request
						XmlPopup popup = new XmlPopup( 
							GetLocalString("Error: No Local Domino Server"));
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion
					#region else if ( -2147216872 )  Notes Client
					else if (comException.ErrorCode == -2147216872) // Domino client not installed
					{
						Response.StatusCode = 400; // Bad Request
						XmlPopup popup = new XmlPopup( 
							GetLocalString("Error: Domino client"));
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion
					#region else if (-2147217016) Server not responding
					else if( comException.ErrorCode == -2147217016 ) // server not responding...
					{
						Response.StatusCode = 400; // Bad Request
						// The server's own message text is shown, not a localized string.
						XmlPopup popup = new XmlPopup( comException.Message);
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion
					#region  else if (-2147217340) unable to invoke sendconsolecommand on the specified server
					else if (comException.ErrorCode == -2147217340) // can't invoke sendconsolecommand...
					{
						Response.StatusCode = 400; // Bad Request
						XmlPopup popup = new XmlPopup( 
							GetLocalString("Error: Domino server must be trusted",
							FormatDN(notesSession.ServerName),
							NotesServerName));
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion

					#region  else if (-2147217444)  -2147217444 Error: Path name too long
					else if (comException.ErrorCode == -2147217444) // Path name too long -- on sendconsolecommand done by: load fixup
					{
						Response.StatusCode = 400; // Bad Request
						XmlPopup popup = new XmlPopup( 
							GetLocalString("Error:", comException.Message) );
						popup.WriteResponse(Response);
						LogAudit(comException.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					}
						#endregion 

						#region else Log unknown COM error

					else
					{
						// Any COM code not matched above is rethrown wrapped, with the original
						// exception kept as InnerException so the base page sees the details.
						throw new Exception("Mobile Admin Domino COMException", e);
					}
					#endregion
				}
				else
				{
					// Non-COM failures are wrapped the same way and not turned into a popup here.
					throw new Exception("Mobile Admin Domino exception", e); 
				}
			}
			finally
			{
				// Runs after every dispatch, including the branches above that read notesSession;
				// the COM reference is released explicitly instead of waiting for garbage
				// collection, and the field is cleared so no later code reuses a released object.
				if(_notesSession != null)
				{
					if(Marshal.IsComObject(_notesSession))
						Marshal.ReleaseComObject(_notesSession);
					_notesSession = null;
				}
			}
		}

		#endregion

		/// <summary>
		/// Writes an audit event tagged "Domino" with the portal user, the Notes user and the
		/// target server. Reading notesSession.UserName opens the session if this request has not
		/// done so yet, so this overload needs working Notes credentials.
		/// </summary>
		protected void LogAudit( string message )
		{
			AuditLog.LogEvent( 0, "Domino",
				 "{0} [Domino Username: {1}] - {2} - {3}",
				 CurrentUserInfo.Username,
				 notesSession.UserName,
				 NotesServerName,
				 message );
		}

		/// <summary>
		/// Debug-level dump of the nine address items that IsServerDocAddress checks, one line per
		/// item name and one per non-null value numbered from 1; used by the home page to trace why
		/// a server document did or did not match.
		/// </summary>
		protected void LogServerDoc( int docNum, NotesDocument serverDoc )
		{
			string[] itemNames = { "NetAddresses", 
									 "NetAddr_0", "NetAddr_1", "NetAddr_2", "NetAddr_3", 
									 "NetAddr_4", "NetAddr_5", "NetAddr_6", "NetAddr_7"
								 };

			for ( int i = 0; i < itemNames.Length; i++ )
			{
				LogAudit( string.Format( "ServerDoc {0} entries for {1}", docNum, itemNames[i] ), MobileAdminSettings.LogLevelEnum.Debug );
				// An item that is missing or does not come back as an array gives null here and
				// only the header line is logged for it.
				object[] values = serverDoc.GetItemValue( itemNames[i] ) as object[];

				if ( values != null )
				{
					for ( int j = 0; j < values.Length; j++ )
					{
						if ( values[j] != null )
							LogAudit( string.Format( "{0} entry {1}: {2}", 
								itemNames[i],
								j+1, 
								values[j].ToString() ), MobileAdminSettings.LogLevelEnum.Debug );
					}
				}
			}
		}

		/// <summary>
		/// Reports whether address appears, compared case-insensitively through IndexOf, in
		/// NetAddresses or any of NetAddr_0 to NetAddr_7 of a server document. The chain of ||
		/// stops at the first item holding the address; a null address never matches because
		/// IndexOf returns -1 for it.
		/// </summary>
		public static bool IsServerDocAddress( NotesDocument serverDoc, string address )
		{
			int hostEntryItemIndex = -1;
			if ((hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddresses") as object[], address)) != -1 
				|| (hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddr_0") as object[], address )) != -1 
				|| (hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddr_1") as object[], address )) != -1 
				|| (hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddr_2") as object[], address )) != -1 
				|| (hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddr_3") as object[], address )) != -1 
				|| (hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddr_4") as object[], address )) != -1 
				|| (hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddr_5") as object[], address )) != -1 
				|| (hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddr_6") as object[], address )) != -1 
				|| (hostEntryItemIndex = IndexOf(serverDoc.GetItemValue("NetAddr_7") as object[], address )) != -1 
				)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Resolves a server given by IP address or by name. An address without a reverse DNS record
		/// gives an entry that holds just that address.
		/// </summary>
		public static System.Net.IPHostEntry GetHostEntry( string serverName )
		{
			// First try resolving as an IP So that we don't have to prepend the 
			// domain argument when attempting to resolve by ip.
			System.Net.IPHostEntry hostEntry = null;
			// Parsing as an IP address first means a dotted address goes straight to reverse
			// lookup; a host name makes IPAddress.Parse throw FormatException, which routes it to
			// forward lookup.
			try
			{
				hostEntry = System.Net.Dns.GetHostByAddress( System.Net.IPAddress.Parse(serverName) );
			}
			catch ( FormatException )
			{
				// Forward lookup by name; a SocketException raised here is not caught by the
				// sibling catch below and propagates to the caller.
				hostEntry = System.Net.Dns.GetHostByName( serverName );
			}
			catch ( System.Net.Sockets.SocketException )
			{
				// Only reached when Parse succeeded but the reverse lookup failed, so parsing
				// again here cannot throw; the synthesized entry has the address as host name, one
				// address and no aliases.
				hostEntry = new System.Net.IPHostEntry();
				hostEntry.HostName = serverName;
				hostEntry.AddressList = new System.Net.IPAddress[] { System.Net.IPAddress.Parse(serverName) };
				hostEntry.Aliases = new string[0];
			}
			return hostEntry;
		}

		#region -  ServerHomePage
		/// <summary>
		/// Lists the server documents in the local names.nsf whose network addresses match the host
		/// this page was reached through. Each non-conflict Server document is tried against
		/// ServerName, then the resolved host name, then each resolved IP, then each alias,
		/// stopping at the first match; matches link to DisplayNotesServer with their ServerName as
		/// "nserver".
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			XmlList document = new XmlList(GetLocalString("Domino Select Server Title"), false, Request, 40, true, null, "domino.png");
			// An empty server name opens the local names.nsf, since no target server has been
			// chosen yet on this page.
			NotesDatabase namesDB = notesSession.GetDatabase("","names.nsf",false);
			NotesDocumentCollection serverDocs = namesDB.Search("Form = \"Server\"", null, 0); 
			NotesDocument serverDoc = serverDocs.GetFirstDocument();

			// Resolved once before the loop so every server document is compared against the same
			// host name, address list and aliases.
			System.Net.IPHostEntry hostEntry = GetHostEntry( ServerName );
			// Running 1-based document counter used only in the debug log lines.
			int DocNum = 1;
			while (serverDoc != null) 
			{
				// We don't want to display the servers in Conflict.
				if ( !serverDoc.HasItem( "$Conflict" ) ) 
				{
					LogServerDoc( DocNum, serverDoc );

					bool addDoc = false;

					// Cheapest check first: the literal name the portal knows the server by.
					if ( IsServerDocAddress( serverDoc, ServerName ) )
					{
						addDoc = true;
						LogAudit( string.Format( "doc {0} IsServerDocAddress matchs ServerName:{1}", DocNum, ServerName ), MobileAdminSettings.LogLevelEnum.Debug );
					}
					else
					{
						LogAudit( string.Format( "doc {0} IsServerDocAddress does not match ServerName:{1}", DocNum, ServerName ), MobileAdminSettings.LogLevelEnum.Debug );
					}

					if ( !addDoc )
					{
						if ( IsServerDocAddress( serverDoc, hostEntry.HostName ) )
						{
							addDoc = true;
							LogAudit( string.Format( "doc {0} IsServerDocAddress matchs hostEntry.HostName:{1}", DocNum, hostEntry.HostName ), MobileAdminSettings.LogLevelEnum.Debug );
						}
						else
						{
							LogAudit( string.Format( "doc {0} IsServerDocAddress does not match hostEntry.HostName:{1}", DocNum, hostEntry.HostName ), MobileAdminSettings.LogLevelEnum.Debug );
						}
					}

					if ( !addDoc )
					{
						// Tried only when neither name matched; the loop stops at the first IP
						// address found in the document.
						foreach ( IPAddress ad in hostEntry.AddressList )
						{
							if ( IsServerDocAddress( serverDoc, ad.ToString() ) )
							{
								addDoc = true;
								LogAudit( string.Format( "doc {0} IsServerDocAddress matchs hostEntry.AddressList ip:{1}", DocNum, ad.ToString() ), MobileAdminSettings.LogLevelEnum.Debug );
								break;
							}
							else
							{
								LogAudit( string.Format( "doc {0} IsServerDocAddress does not match hostEntry.AddressList ip:{1}", DocNum, ad.ToString() ), MobileAdminSettings.LogLevelEnum.Debug );
							}
						}
					}
						
					if ( !addDoc )
					{
						foreach ( string alias in hostEntry.Aliases )
						{
							if ( IsServerDocAddress( serverDoc, alias ) )
							{
								addDoc = true;
								LogAudit( string.Format( "doc {0} IsServerDocAddress matchs hostEntry.Aliases alias ip:{1}", DocNum, alias ), MobileAdminSettings.LogLevelEnum.Debug );
								break;
							}
							else
							{
								LogAudit( string.Format( "doc {0} IsServerDocAddress does not match hostEntry.Aliases alias ip:{1}", DocNum, alias ), MobileAdminSettings.LogLevelEnum.Debug );
							}
						}
					}

					// CreateUrl is used instead of CreateNotesUrl because NotesServerName is still
					// unset here; the server name becomes "nserver" for the next page.
					if ( addDoc )
						document.AddItem( GetItemValue( serverDoc, "ServerName" ), 
							CreateUrl(new MobileAdminCommand(DisplayNotesServer), "nserver", GetItemValue( serverDoc, "ServerName" ) ),
							"domino.png" );
				}
				else
				{
					LogAudit( string.Format( "doc {0} contains $Conflict", DocNum ), MobileAdminSettings.LogLevelEnum.Debug );
				}

				// Advance and count even for conflict documents so DocNum keeps matching the
				// collection position.
				serverDoc = serverDocs.GetNextDocument(serverDoc);
				DocNum++;
			}

			// Switch ID leads to the login form, where another Notes user name and password can be
			// stored.
			document.AddLink(GetLocalString("Switch ID"), CreateNotesUrl(new MobileAdminCommand(DisplayLogin)) );
			document.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
			return document;
		}
		#endregion

		/// <summary>
		/// Entry menu for one server. The "show mem" console call runs first with its result
		/// discarded; if it raises a COMException the menu is never built and DispatchMethod
		/// answers with the matching error popup instead.
		/// </summary>
		protected MobileAdminDocument DisplayNotesServer()
		{
			this.notesSession.SendConsoleCommand( this.NotesServerName, 
					"show mem" );

			XmlList document = new XmlList(GetLocalString("Domino Title", NotesServerName), false, Request, 40, true, null, "domino.png");
			document.AddItem(GetLocalString("People & Groups"), CreateNotesUrl(new MobileAdminCommand(DisplayPeopleGroups)), "person.png");
			document.AddItem(GetLocalString("Files"), CreateNotesUrl(new MobileAdminCommand(DisplayFiles)), "dom_folder.png");
			document.AddItem(GetLocalString("Server..."), CreateNotesUrl(new MobileAdminCommand(DisplayServer)), "dom_server.png");
			document.AddItem(GetLocalString("Messaging..."), CreateNotesUrl(new MobileAdminCommand(DisplayMessaging)), "dom_messaging.png");
			document.AddItem(GetLocalString("Configuration"), CreateNotesUrl(new MobileAdminCommand(DisplayConfiguration)), "dom_conf.png");

			document.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
			return document;	
		}

		#region -  DisplayLogin
		/// <summary>
		/// Shows the login form with a 400 status, the same response the credential-error branch of
		/// DispatchMethod produces.
		/// </summary>
		protected MobileAdminDocument DisplayLogin()
		{
			Response.StatusCode = 400; // Bad Request
			return GetLoginForm();
		}

		/// <summary>
		/// Builds the login form; the user name field is prefilled from the stored login when there
		/// is one, otherwise from the connect-as name with its domain prefix removed, as in the
		/// session getter. The password field always starts empty.
		/// </summary>
		private XmlForm GetLoginForm()
		{
			XmlForm document = new XmlForm(GetLocalString("Login Title"));
			string login = CurrentUserInfo.GetProperty( ServerName, "DominoLogin", true ) as string;
			if ( login == null )
				document.AddTextfield(GetLocalString("User name"), ConnectAsUsername.Substring(ConnectAsUsername.IndexOf('\\')+1), true );
			else
			{
				// Only the user part of the stored "user:password" value is shown.
				string[] login2 = login.Split( new char[] { ':' } );
				document.AddTextfield(GetLocalString("User name"), login2[0], true );
			}
			document.AddPassword(GetLocalString("Password"), "", true );
			document.AddSubmit( GetLocalString("Login"),
				CreateNotesUrl(new MobileAdminCommand(DoLogin)),
				GetLocalString("Logging in") );
			document.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
			return document;
		}

		/// <summary>
		/// Stores the submitted credentials as "user:password" (each trimmed) in the per-server
		/// "DominoLogin" property and saves it; later session creation reads this value.
		/// </summary>
		protected MobileAdminDocument DoLogin()
		{
			CurrentUserInfo.SetProperty( ServerName, "DominoLogin", 
					Request.Form[GetLocalString("User name")].Trim() +
					":" +
					Request.Form[GetLocalString("Password")].Trim(),
					true );
			CurrentUserInfo.Save();
			// Reading CommonUserName opens the session if this request has none yet, so bad
			// credentials surface here as a COMException and reach the login handling in
			// DispatchMethod instead of the success popup.
			return new XmlPopup(
				GetLocalString("Logged in", notesSession.CommonUserName),
				ServiceHomePage );
		}
		#endregion

#region - People & Group Methods
		/// <summary>
		/// Directory menu titled with the title of the target server's names.nsf.
		/// </summary>
		protected MobileAdminDocument DisplayPeopleGroups()
		{
			NotesDatabase db = notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			XmlList document = new XmlList(db.Title, 
				false, Request, 40, true, null, "dom_directory.png");
			document.AddItem(GetLocalString("People"), CreateNotesUrl(new MobileAdminCommand(DisplayPeople)), "person.png");
			document.AddItem(GetLocalString("Groups"), CreateNotesUrl(new MobileAdminCommand(DisplayGroups)), "dom_group.png");
			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayNotesServer) ), "cancel");

			return document;
		}

		/// <summary>
		/// Lists every Person document in the target names.nsf, each linking to DisplayPerson by
		/// note ID. Documents that throw while being read are skipped silently, and the walk
		/// continues by position when stepping to the next document fails.
		/// </summary>
		protected MobileAdminDocument DisplayPeople()
		{
			XmlList document = new XmlList(GetLocalString("People"), 
				true, Request, 40, true, null, "person.png");

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			LogAudit( "Searching people...", 3 );
			NotesDocumentCollection dc 
				= db.Search("Form = \"Person\"", null, 0 ); 
			LogAudit( "Done search.", 3 );

			LogAudit( "Result Count:" + dc.Count, 3 );

			NotesDocument doc = dc.GetFirstDocument();
			int pos = 1;
			while ( doc != null )
			{
				try
				{
					if ( doc.IsValid )
					{
						// Display name is "Last, First Middle": for LastName "Smith", FirstName
						// "Ann" and MiddleInitial "B" it is "Smith, Ann B". If that is blank,
						// FullName is used, then ShortName; a person with all of them blank is
						// left out of the list.
						string name = GetItemValue( doc, "LastName" );
						if ( GetItemValue( doc, "FirstName" ).Length > 0 )
							name += ", " + GetItemValue( doc, "FirstName" );

						if ( GetItemValue( doc, "MiddleInitial" ).Length > 0 )
							name += " " + GetItemValue( doc, "MiddleInitial" );

						if ( name.Trim().Length == 0 )
							name = GetItemValue( doc, "FullName" );

						if ( name.Trim().Length == 0 )
							name = GetItemValue( doc, "ShortName" );

						if ( name.Trim().Length > 0 )
						{
							document.AddItem(
									name,
									CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
									"noteid", doc.NoteID ), 
									"person.png" );
						}
					}
				}
				catch(Exception)
				{
				}
				
				try
				{

					// When the next-document call throws, the collection is indexed directly by
					// the running position pos instead, and the event is logged.
					doc = dc.GetNextDocument(doc);
				}
				catch(Exception)
				{
					LogAudit( "!!!found deleted stub: " + pos, 3 );
					doc = dc.GetNthDocument(pos);
				}
				pos += 1;
			}
			LogAudit( "Done enum.", 3 );

			// Find, Add Person and Back are links below the list, not list items.
			document.AddLink(GetLocalString("Find..."), 
				CreateNotesUrl(new MobileAdminCommand(DisplayPeopleFind)));

			document.AddLink(GetLocalString("Add Person"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayAddPerson)));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPeopleGroups) ), "cancel");

			return document;	
		}

		/// <summary>
		/// Search form whose single Name field is posted to DoPeopleFind.
		/// </summary>
		protected MobileAdminDocument DisplayPeopleFind()
		{
			XmlForm document = new XmlForm(GetLocalString("Find People"));

			document.AddTextfield(GetLocalString("Name"), "", true );
			document.AddSubmit( GetLocalString("Find"),
				CreateNotesUrl(new MobileAdminCommand(DoPeopleFind) ));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPeople) ), "cancel");

			return document;
		}

		protected MobileAdminDocument DoPeopleFind()
		{
			// Request[...] looks the name up in query string and form alike, so both the form post
			// and the list's own refresh URL, which passes the name as a query value, arrive here.
			string searchStr = Request[GetLocalString("Name")].ToLower();
			string formulaStr = EscapeFormulaString( searchStr );

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocumentCollection dc 
				= db.Search("Form = \"Person\" & (" +
					"@Like(@LowerCase(FirstName); \"%" + formulaStr + "%\") | " +
					"@Like(@LowerCase(LastName); \"%" + formulaStr + "%\") | " +
					"@Like(@LowerCase(FullName); \"%" + formulaStr + "%\") | " +
					"@Like(@LowerCase(ShortName); \"%" + formulaStr + "%\"))", null, 40 ); 

			// The list's URL repeats this search with the unescaped lowercased text, so a refresh
			// reruns the same query.
			XmlList document = new XmlList(GetLocalString("Find People"),
					true, Request, 40, true, 
					CreateNotesUrl(new MobileAdminCommand(DoPeopleFind),
									GetLocalString("Name"), searchStr ), "person.png" );

			NotesDocument doc = dc.GetFirstDocument();

			int pos = 1;
			while ( doc != null )
			{
				try
				{
					if ( doc.IsValid )
					{
						// Same display-name rules as in DisplayPeople.
						string name = GetItemValue( doc, "LastName" );
						if ( GetItemValue( doc, "FirstName" ).Length > 0 )
							name += ", " + GetItemValue( doc, "FirstName" );

						if ( GetItemValue( doc, "MiddleInitial" ).Length > 0 )
							name += " " + GetItemValue( doc, "MiddleInitial" );

						if ( name.Trim().Length == 0 )
							name = GetItemValue( doc, "FullName" );

						if ( name.Trim().Length == 0 )
							name = GetItemValue( doc, "ShortName" );

						if ( name.Trim().Length > 0 )
						{
							document.AddItem(
								name,
								CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
												"noteid", doc.NoteID ), 
										"person.png" );
						}
					}
				}
				catch(Exception)
				{
				}

				try
				{
					doc = dc.GetNextDocument(doc);
				}
				catch(Exception)
				{
					doc = dc.GetNthDocument(pos);
				}
				pos += 1;
			}

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPeople) ), "cancel");

			return document;
		}

		/// <summary>
		/// Form for a new person; field labels double as the form keys DoAddPerson reads, so a
		/// label changed here must change there too.
		/// </summary>
		protected MobileAdminDocument DisplayAddPerson()
		{
			XmlForm document = new XmlForm(GetLocalString("Add Person"));
			document.AddTextfield(GetLocalString("First name"), "", false );
			document.AddTextfield(GetLocalString("Middle name"), "", false );
			document.AddTextfield(GetLocalString("Last name"), "", true );
			document.AddTextfield(GetLocalString("User name"), "", false );
			document.AddTextfield(GetLocalString("Short name/UserID"), "", false );
			document.AddTextfield(GetLocalString("Personal title"), "", false );
			document.AddTextfield(GetLocalString("Generational qualifier"), "", false );
			document.AddPassword(GetLocalString("Internet password"), "", false );
			document.AddLabel("");

			document.AddTextfield(GetLocalString("Sametime server"), "", false );

			document.AddLabel("");

			// Labels and choiceValues are parallel arrays: "Notes" posts "1", "cc:Mail" "2",
			// "Other Internet Mail" "5", "POP or IMAP" "6", "X.400" "4", "Other" "3", "None"
			// "100". Index 0 preselects Notes.
			string[] choices = { GetLocalString("Notes"), 
								 GetLocalString("cc:Mail"), 
								 GetLocalString("Other Internet Mail"), 
								 GetLocalString("POP or IMAP"), 
								 GetLocalString("X.400"), 
								 GetLocalString("Other"), 
								 GetLocalString("None") };
			string[] choiceValues = { "1", "2", "5", "6", "4", "3", "100" };
			document.AddSelect( 
				GetLocalString("Mail system"), 
				choices,
				choiceValues, 0 );

			document.AddSubmit(GetLocalString("Save"), 
				CreateNotesUrl(new MobileAdminCommand(DoAddPerson)));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPeople) ), "cancel");

			return document;
		}

		/// <summary>
		/// Creates a Person document in the target names.nsf from the posted fields, runs the
		/// form's formulas, saves it and returns a popup that also clears the cached People list so
		/// the new entry appears.
		/// </summary>
		protected MobileAdminDocument DoAddPerson()
		{
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.CreateDocument();
			SetItemValue( doc, "Form", "Person" );
			SetItemValue( doc, "Type", "Person" );
			// The audit name is "Last, First" when a first-name field was posted at all, even an
			// empty one, giving "Smith, " in that case.
			string logName = Request.Form[GetLocalString("Last name")];
			if ( Request.Form[GetLocalString("First name")] != null )
				logName += ", " + Request.Form[GetLocalString("First name")];

			SetItemValue( doc, "FirstName", Request.Form[GetLocalString("First name")]);
			SetItemValue( doc, "MiddleInitial", Request.Form[GetLocalString("Middle name")]);
			SetItemValue( doc, "LastName", Request.Form[GetLocalString("Last name")]);
			SetItemValue( doc, "Fullname", Request.Form[GetLocalString("User name")]);
			SetItemValue( doc, "ShortName", Request.Form[GetLocalString("Short name/UserID")]);
			SetItemValue( doc, "Title", Request.Form[GetLocalString("Personal title")]);
			SetItemValue( doc, "Suffix", Request.Form[GetLocalString("Generational qualifier")]);
			// The Internet password is only written when one was typed, so an empty field leaves
			// HTTPPassword unset.
			if ( Request.Form[GetLocalString("Internet password")].Length > 0 )
				SetItemValue( doc, "HTTPPassword", Request.Form[GetLocalString("Internet password")]);
			SetItemValue( doc, "SametimeServer", Request.Form[GetLocalString("Sametime server")]);

			// ComputeWithForm runs the Person form's formulas over the new items before saving,
			// with errors raised rather than ignored.
			doc.ComputeWithForm( true, true );
			doc.Save( true, true, true );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Created Person", logName),
				CreateNotesUrl(new MobileAdminCommand(DisplayPeople) ));

			// Clearing the People list cache makes the client refetch it instead of showing the
			// list without the new person.
			popup.AddClearCache(
				CreateNotesUrl(new MobileAdminCommand(DisplayPeople) ) );

			LogAudit( "Added user '" + logName + "'" );
			return popup;
		}

		/// <summary>
		/// Registration form; the certifier ID field is prefilled with a fixed UNC path and the
		/// certifier password field starts empty.
		/// </summary>
		protected MobileAdminDocument DisplayRegisterPerson()
		{
			XmlForm document = new XmlForm(GetLocalString("Register Person"));
			document.AddTextfield("CertifierID:", @"\\domino.example\C$\lotus\domino\data\cert.id", false );
			document.AddTextfield("CertifierPassword:", "", false );
			document.AddTextfield(GetLocalString("First name"), "", false );
			document.AddTextfield(GetLocalString("Middle name"), "", false );
			document.AddTextfield(GetLocalString("Last name"), "", true );
			document.AddTextfield(GetLocalString("Short name"), "", false );
			document.AddTextfield(GetLocalString("Password"), "", true );

			string[] choices = { GetLocalString("Notes"), 
								 GetLocalString("cc:Mail"), 
								 GetLocalString("Other Internet Mail"), 
								 GetLocalString("POP or IMAP"), 
								 GetLocalString("X.400"), 
								 GetLocalString("Other"), 
								 GetLocalString("None") };
			string[] choiceValues = { "1", "2", "5", "6", "4", "3", "100" };
			document.AddSelect( 
				GetLocalString("Mail system"), 
				choices,
				choiceValues, 0 );

			document.AddCheckbox(GetLocalString("Create a Notes ID for this person"), true );
			document.AddSubmit(GetLocalString("Register"),
				CreateNotesUrl(new MobileAdminCommand(DoRegisterPerson) ) );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPeople) ), "cancel");

			return document;
		}

		/// <summary>
		/// Registers a new Notes user on the target server through NotesRegistration with a
		/// hierarchical ID stored in the address book. Only the last, first and middle names and
		/// the password come from the form; the certifier file, ID file path, mail file path and
		/// certifier password argument are fixed literals in the call.
		/// </summary>
		protected MobileAdminDocument DoRegisterPerson()
		{
			NotesRegistration registration = notesSession.CreateRegistration();
			registration.RegistrationServer = NotesServerName;
			registration.CertifierIDFile = @"\\domino.example\C$\lotus\domino\data\cert.id";
			registration.IDType = REG_TYPE.ID_HIERARCHICAL;
			registration.StoreIDInAddressBook = true;
			registration.RegisterNewUser( 
				Request.Form[GetLocalString("Last name")],
				@"c:\usertest2.id",
				NotesServerName, 
				Request.Form[GetLocalString("First name")],
				Request.Form[GetLocalString("Middle name")],
				"CERTIFIER_PASSWORD",
				"",
				"",
				@"mail\usertest.nsf",
				"",
				Request.Form[GetLocalString("Password")],
				"",
				"", 
				USER_TYPE.NOTES_FULL_CLIENT );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Registered Person"),
				CreateNotesUrl(new MobileAdminCommand(DisplayPeople) ) );
			popup.AddClearCache( CreateNotesUrl(new MobileAdminCommand(DisplayPeople) ) );
			return popup;
		}

		/// <summary>
		/// Edit form for one person, located by the "noteid" query value. Fields show GetItemValue
		/// text, so multi-value items appear ';'-joined and hierarchical names in their short form;
		/// the Internet password field always starts empty so the current value is never shown.
		/// </summary>
		protected MobileAdminDocument DisplayPerson()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			// GetFirstItemValue shortens a canonical name, so "CN=Ann Smith/O=Acme" appears in the
			// title as "Ann Smith/Acme".
			XmlForm document = new XmlForm(
				GetLocalString("Person Title", 
						GetFirstItemValue( doc, "FullName" )));
			
			document.AddTextfield(
				GetLocalString("First name"), 
				GetItemValue( doc, "FirstName" ), 
				false );

			document.AddTextfield(
				GetLocalString("Middle name"), 
				GetItemValue( doc, "MiddleInitial" ), 
				false );

			document.AddTextfield(
				GetLocalString("Last name"), 
				GetItemValue( doc, "LastName" ),
				true );

			document.AddTextfield(
				GetLocalString("User name"), 
				GetItemValue( doc, "FullName" ), 
				false );

			// Alternate name is a read-only label; SavePerson does not write AltFullName.
			document.AddLabel(
				GetLocalString("Alternate name"),
				GetItemValue( doc, "AltFullName" ) );

			document.AddTextfield(
				GetLocalString("Short name/UserID"), 
				GetItemValue( doc, "ShortName" ),
				false );

			document.AddTextfield(
				GetLocalString("Personal title"), 
				GetItemValue( doc, "Title" ), 
				false );

			document.AddTextfield(
				GetLocalString("Generational qualifier"),
				GetItemValue( doc, "Suffix" ), 
				false );

			document.AddPassword(
				GetLocalString("Internet password"), 
				"",
				false );

			document.AddLabel("");

			document.AddTextfield(
				GetLocalString("Sametime server"), 
				GetItemValue( doc, "SametimeServer" ),
				false );

			// The delete action posts "command=delete" to DeletePerson with a confirmation text,
			// separate from the Save submit.
			XmlForm deletePersonForm = document;
				deletePersonForm.AddPost( 
					GetLocalString("Delete Person"), 
					CreateNotesUrl(new MobileAdminCommand(DeletePerson),
						"noteid", doc.NoteID ),
					"command=delete",
					GetLocalString("Confirm Delete Person") );

			document.AddLink(GetLocalString("Administration"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPersonAdministration),
									"noteid", doc.NoteID ));

			document.AddLink(GetLocalString("Mail"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPersonMail),
									"noteid", doc.NoteID ));

			document.AddSubmit(GetLocalString("Save"), 
				CreateNotesUrl(new MobileAdminCommand(SavePerson),
									"noteid", doc.NoteID ));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayPeople) ), "cancel");
			return document;

		}

		/// <summary>
		/// Recertification form; the certifier ID path is prefilled with a fixed UNC path and the
		/// certifier password is entered by the user.
		/// </summary>
		protected MobileAdminDocument DisplayRecertifyPerson()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			XmlForm document = new XmlForm(
				GetLocalString("Recertify Person Title", 
				GetFirstItemValue( doc, "FullName" )));

			document.AddTextfield("CertifierID:", @"\\domino.example\C$\lotus\domino\data\cert.id", false);
			document.AddPassword("CertifierPassword:", "", false );

			document.AddSubmit( GetLocalString("Recertify"),
				CreateNotesUrl(new MobileAdminCommand(DoRecertifyPerson),
									"noteid", notesId ) );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
									"noteid", doc.NoteID ), "cancel");

			return document;
		}

		/// <summary>
		/// Recertifies through NotesRegistration using the posted certifier ID and password, with
		/// the target server as registration server; the person document is read only to build the
		/// return URL.
		/// </summary>
		protected MobileAdminDocument DoRecertifyPerson()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			string certifierId = Request.Form["CertifierID:"];
			string certifierPw = Request.Form["CertifierPassword:"];

			NotesRegistration registration = notesSession.CreateRegistration();
			registration.CertifierIDFile = certifierId;
			registration.RegistrationServer = NotesServerName;
			registration.StoreIDInAddressBook = true;
			registration.Recertify( null, certifierPw, "Recertified by Mobile Admin" );


			XmlPopup popup = new XmlPopup(
				GetLocalString("Recertified Person"),
				CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
					"noteid", doc.NoteID) );
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
					"noteid", doc.NoteID) );
				
			return popup;
		}

		/// <summary>
		/// Mail tab of the person page. The MailSystem code picks which fields are shown, and
		/// SavePersonMail branches on the same stored code, so the two if-chains must list the same
		/// fields under the same labels for each code.
		/// </summary>
		protected MobileAdminDocument DisplayPersonMail()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			XmlForm document = new XmlForm(
				GetLocalString("Person Title", 
				GetFirstItemValue( doc, "FullName" )));

			string[] choices = { GetLocalString("Notes"), 
								 GetLocalString("cc:Mail"), 
								 GetLocalString("Other Internet Mail"), 
								 GetLocalString("POP or IMAP"), 
								 GetLocalString("X.400"), 
								 GetLocalString("Other"), 
								 GetLocalString("None") };
			string[] choiceValues = { "1", "2", "5", "6", "4", "3", "100" };
			// The first MailSystem value selects the dropdown entry through IndexOf; a code not in
			// choiceValues gives index -1.
			string mailSystem = GetFirstItemValue(doc, "MailSystem");
			document.AddSelect( 
				GetLocalString("Mail system"), 
				choices,
				choiceValues, IndexOf (choiceValues, mailSystem) );

			if ( mailSystem == "1" ) // Notes
			{
				document.AddTextfield(
					GetLocalString("Domain"), 
					GetItemValue( doc, "MailDomain" ), false );
				document.AddTextfield(
					GetLocalString("Mail server"), 
					GetItemValue( doc, "MailServer" ), false );
				document.AddTextfield(
					GetLocalString("Mail file"), 
					GetItemValue( doc, "MailFile" ), false );
				document.AddTextfield(
					GetLocalString("Forwarding address"), 
					GetItemValue( doc, "MailAddress" ), false );
				document.AddTextfield(
					GetLocalString("Internet address"), 
					GetItemValue( doc, "InternetAddress" ), false );
				// The checkbox state is true only when the item text is exactly "1".
				document.AddCheckbox(
					GetLocalString("Encrypt mail before storing"),
					GetItemValue( doc, "EncryptIncomingMail" ) == "1" );
			}
			else if ( mailSystem == "2" ) // cc:Mail
			{
				document.AddTextfield(
					GetLocalString("Domain"), 
					GetItemValue( doc, "MailDomain" ), false );
				document.AddTextfield(
					GetLocalString("cc:Mail post office"), 
					GetItemValue( doc, "MailServer" ), false );
				document.AddTextfield(
					GetLocalString("cc:Mail user name"), 
					GetItemValue( doc, "ccMailUserName" ), false );

				// "None" maps to an empty value; any stored location other than "Local" or
				// "Remote" preselects it.
				string[] choices2 = { "None", "Local", "Remote" };
				string[] choiceValues2 = { "", "Local", "Remote" };
				int selectedIndex = 0;
				string ccMailLocation = GetFirstItemValue( doc, "ccMailLocation" );
				if ( ccMailLocation == "Local" )
					selectedIndex = 1;
				else if ( ccMailLocation == "Remote" )
					selectedIndex = 2;

				document.AddSelect(
					GetLocalString("cc:Mail location"), 
					choices2,
					choiceValues2, selectedIndex );

				document.AddTextfield(
					GetLocalString("Internet address"), 
					GetItemValue( doc, "InternetAddress" ), false );
			}
			else if ( mailSystem == "5" ) // Other Internet
			{
				document.AddTextfield(
					GetLocalString("Domain"), 
					GetItemValue( doc, "MailDomain" ), false );
				document.AddTextfield(
					GetLocalString("Forwarding address"), 
					GetItemValue( doc, "MailAddress" ), false );
				document.AddTextfield(
					GetLocalString("Internet address"), 
					GetItemValue( doc, "InternetAddress" ), false );
			}
			else if ( mailSystem == "6" ) // POP or IMAP
			{
				document.AddTextfield(
					GetLocalString("Domain"), 
					GetItemValue( doc, "MailDomain" ), false );
				document.AddTextfield(
					GetLocalString("Mail server"), 
					GetItemValue( doc, "MailServer" ), false );
				document.AddTextfield(
					GetLocalString("Mail file"), 
					GetItemValue( doc, "MailFile" ), false );
				document.AddTextfield(
					GetLocalString("Forwarding address"), 
					GetItemValue( doc, "MailAddress" ), false );
				document.AddTextfield(
					GetLocalString("Internet address"), 
					GetItemValue( doc, "InternetAddress" ), false );
				document.AddCheckbox(
					GetLocalString("Encrypt mail before storing"),
					GetItemValue( doc, "EncryptIncomingMail" ) == "1" );
			}
			else if ( mailSystem == "4" ) // X.400
			{
				document.AddTextfield(
					GetLocalString("Domain"), 
					GetItemValue( doc, "MailDomain" ), false );
				document.AddTextfield(
					GetLocalString("X400 foreign server"), 
					GetItemValue( doc, "MailServer" ), false );
				document.AddTextfield(
					GetLocalString("X400 address"), 
					GetItemValue( doc, "InternetAddress" ), false );
			}
			else if ( mailSystem == "3" ) // Other
			{
				document.AddTextfield(
					GetLocalString("Domain"), 
					GetItemValue( doc, "MailDomain" ), false );
				document.AddTextfield(
					GetLocalString("Other address"), 
					GetItemValue( doc, "MailAddress" ), false );
				document.AddTextfield(
					GetLocalString("Internet address"), 
					GetItemValue( doc, "InternetAddress" ), false );
			}
			else if ( mailSystem == "100" ) // None
			{
			}

			document.AddLink(GetLocalString("Administration"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPersonAdministration),
									"noteid", doc.NoteID ));


			document.AddLink(GetLocalString("Basics"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPerson),
									"noteid", doc.NoteID ));

			document.AddSubmit(GetLocalString("Save"), 
				CreateNotesUrl(new MobileAdminCommand(SavePersonMail),
									"noteid", doc.NoteID ));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
									"noteid", doc.NoteID ), "cancel" );

			return document;
		}

		/// <summary>
		/// Administration tab of the person page: password checking mode, change interval, grace
		/// period, digest and the force-change flag, saved by SavePersonAdministration.
		/// </summary>
		protected MobileAdminDocument DisplayPersonAdministration()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			XmlForm document = new XmlForm(
				GetLocalString("Person Title", 
				GetFirstItemValue( doc, "FullName" )));

			// "0", "1" and "2" are the stored CheckPassword values behind the three labels, in the
			// same order.
			string[] choices = { GetLocalString("Dont check password"), 
								 GetLocalString("Check password"), 
								 GetLocalString("Lockout ID") };
			string[] choiceValues = { "0", "1", "2" };
			document.AddSelect( 
				GetLocalString("Check password"), 
				choices,
				choiceValues, IndexOf (choiceValues, GetFirstItemValue(doc, "CheckPassword")) );

			document.AddNumeric( 
				GetLocalString("Required change interval"), 
				GetItemValue( doc, "PasswordChangeInterval" ), false );
			document.AddNumeric( 
				GetLocalString("Grace period"), 
				GetItemValue( doc, "PasswordGracePeriod" ), false );
			// The change dates are read-only labels; SavePersonAdministration does not write them.
			document.AddLabel(
				GetLocalString("Last change date"),
				GetItemValue( doc, "PasswordChangeDate" ) );
			document.AddTextfield(
				GetLocalString("Password digest"),
				GetItemValue( doc, "PasswordDigest" ), false );
			document.AddLabel(
				GetLocalString("Last change date (internet)"),
				GetItemValue( doc, "HTTPPasswordChangeDate" ) );
			document.AddCheckbox(
				GetLocalString("Force user to change Internet Password on next login"),
				GetItemValue( doc, "HTTPPasswordForceChange" ) == "1" );

			document.AddLink(GetLocalString("Mail"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPersonMail),
									"noteid", doc.NoteID ));

			document.AddLink(GetLocalString("Basics"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPerson),
									"noteid", doc.NoteID ));

			document.AddSubmit(GetLocalString("Save"), 
				CreateNotesUrl(new MobileAdminCommand(SavePersonAdministration),
									"noteid", doc.NoteID ));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
									"noteid", doc.NoteID ), "cancel" );

			return document;
		}

		/// <summary>
		/// Writes the Basics tab back to the person document named by "noteid", then recomputes
		/// with the form and saves. SetItemValue skips items whose displayed value is unchanged.
		/// </summary>
		protected MobileAdminDocument SavePerson()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			SetItemValue( doc, "FirstName", Request.Form[GetLocalString("First name")] );
			SetItemValue( doc, "MiddleInitial", Request.Form[GetLocalString("Middle name")] );
			SetItemValue( doc, "LastName", Request.Form[GetLocalString("Last name")] );
			SetItemValue( doc, "Fullname", Request.Form[GetLocalString("User name")] );
			SetItemValue( doc, "ShortName", Request.Form[GetLocalString("Short name/UserID")] );
			SetItemValue( doc, "Title", Request.Form[GetLocalString("Personal title")] );
			SetItemValue( doc, "Suffix", Request.Form[GetLocalString("Generational qualifier")] );
			// As in DoAddPerson, an empty Internet password field leaves the stored HTTPPassword
			// unchanged.
			if ( Request.Form[GetLocalString("Internet password")].Length > 0 )
				SetItemValue( doc, "HTTPPassword", Request.Form[GetLocalString("Internet password")] );
			SetItemValue( doc, "SametimeServer", Request.Form[GetLocalString("Sametime server")] );

			doc.ComputeWithForm( true, true );
			doc.Save( true, true, true );

			LogAudit( "Edited person document for '" + Request.Form[GetLocalString("User name")] + "'" );


			XmlPopup popup = new XmlPopup(
				GetLocalString("Saved Person"),
				CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
									"noteid", doc.NoteID ));
			// Clearing the person page from the client cache forces it to reload with the saved
			// values.
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayPerson),
									"noteid", doc.NoteID ));

			return popup;
		}

		/// <summary>
		/// Saves the Mail tab. The new MailSystem code is written first, but the field block is
		/// chosen by the code stored before the save, because the submitted form was built from
		/// that stored code: changing from "2" to "1" stores "1" yet writes the cc:Mail fields, and
		/// the Notes fields only appear on the next visit.
		/// </summary>
		protected MobileAdminDocument SavePersonMail()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			string mailSystem = GetFirstItemValue(doc, "MailSystem");
			string newMailSys = Request.Form[GetLocalString("Mail system")];
			SetItemValue( doc, "MailSystem", newMailSys );

			if ( mailSystem == "1" ) // Notes
			{
				SetItemValue( doc, "MailDomain", Request.Form[GetLocalString("Domain")] );
				SetItemValue( doc, "MailServer", Request.Form[GetLocalString("Mail server")] );
				SetItemValue( doc, "MailFile", Request.Form[GetLocalString("Mail file")] );
				SetItemValue( doc, "MailAddress", Request.Form[GetLocalString("Forwarding address")] );
				SetItemValue( doc, "InternetAddress", Request.Form[GetLocalString("Internet address")] );
				// Checkboxes post "true" when checked; anything else, including a missing value,
				// is stored as "0".
				SetItemValue( doc, "EncryptIncomingMail", Request.Form[GetLocalString("Encrypt mail before storing")] == "true" ? "1" : "0" );
			}
			else if ( mailSystem == "2" ) // cc:Mail
			{
				SetItemValue( doc, "MailDomain", Request.Form[GetLocalString("Domain")] );
				SetItemValue( doc, "MailServer", Request.Form[GetLocalString("cc:Mail post office")] );
				SetItemValue( doc, "ccMailUserName", Request.Form[GetLocalString("cc:Mail user name")] );
				SetItemValue( doc, "ccMailLocation", Request.Form[GetLocalString("cc:Mail location")] );

				SetItemValue( doc, "InternetAddress", Request.Form[GetLocalString("Internet address")] );
			}
			else if ( mailSystem == "5" ) // Other Internet
			{
				SetItemValue( doc, "MailDomain", Request.Form[GetLocalString("Domain")] );
				SetItemValue( doc, "MailAddress", Request.Form[GetLocalString("Forwarding address")] );
				SetItemValue( doc, "InternetAddress", Request.Form[GetLocalString("Internet address")] );
			}
			else if ( mailSystem == "6" ) // POP or IMAP
			{
				SetItemValue( doc, "MailDomain", Request.Form[GetLocalString("Domain")] );
				SetItemValue( doc, "MailServer", Request.Form[GetLocalString("Mail server")] );
				SetItemValue( doc, "MailFile", Request.Form[GetLocalString("Mail file")] );
				SetItemValue( doc, "MailAddress", Request.Form[GetLocalString("Forwarding address")] );
				SetItemValue( doc, "InternetAddress", Request.Form[GetLocalString("Internet address")] );
				SetItemValue( doc, "EncryptIncomingMail", Request.Form[GetLocalString("Encrypt mail before storing")] == "true" ? "1" : "0" );
			}
			else if ( mailSystem == "4" ) // X.400
			{
				SetItemValue( doc, "MailDomain", Request.Form[GetLocalString("Domain")] );
				SetItemValue( doc, "MailServer", Request.Form[GetLocalString("X400 foreign server")] );
				SetItemValue( doc, "InternetAddress", Request.Form[GetLocalString("X400 address")] );
			}
			else if ( mailSystem == "3" ) // Other
			{
				SetItemValue( doc, "MailDomain", Request.Form[GetLocalString("Domain")] );
				SetItemValue( doc, "MailAddress", Request.Form[GetLocalString("Other address")] );
				SetItemValue( doc, "InternetAddress", Request.Form[GetLocalString("Internet address")] );
			}
			else if ( mailSystem == "100" ) // None
			{
			}

			// Unlike SavePerson, no ComputeWithForm runs before this save.
			doc.Save( true, true, true );

			LogAudit( "Edited mail information for '" + Request.Form[GetLocalString("User name")] + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Saved Person"),
				CreateNotesUrl(new MobileAdminCommand(DisplayPersonMail),
					"noteid", doc.NoteID ));
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayPersonMail),
					"noteid", doc.NoteID ));

			return popup;
		}

		/// <summary>
		/// Saves the Administration tab; the check-password dropdown posts its "0"/"1"/"2" value,
		/// which is stored directly.
		/// </summary>
		protected MobileAdminDocument SavePersonAdministration()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			SetItemValue( doc, "CheckPassword", Request.Form[GetLocalString("Check password")] );
			SetItemValue( doc, "PasswordChangeInterval", Request.Form[GetLocalString("Required change interval")] );
			SetItemValue( doc, "PasswordGracePeriod", Request.Form[GetLocalString("Grace period")] );
			SetItemValue( doc, "PasswordDigest", Request.Form[GetLocalString("Password digest")] );
			SetItemValue( doc, "HTTPPasswordForceChange", Request.Form[GetLocalString("Force user to change Internet Password on next login")] == "true" ? "1" : "0" );

			doc.Save( true, true, true );

			// The audit line reads a "User name" form field, which the Administration form itself
			// does not contain.
			LogAudit( "Edited administration information for '" + Request.Form[GetLocalString("User name")] + "'" );

			XmlPopup popup = new XmlPopup(
			GetLocalString("Saved Person"),
			CreateNotesUrl(new MobileAdminCommand(DisplayPersonAdministration),
									"noteid", doc.NoteID ));
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayPersonAdministration),
									"noteid", doc.NoteID ));

			return popup;
		}

		/// <summary>
		/// Deletes the person document named by "noteid" and clears both the People list and that
		/// person's page from the client cache.
		/// </summary>
		protected MobileAdminDocument DeletePerson()
		{
			string notesId = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.GetDocumentByID( notesId );

			// The name is read before Remove because the document cannot be read for the audit
			// line after deletion.
			string name = GetFirstItemValue( doc, "Fullname" );
			// Remove(true) forces the deletion even if the document was modified since it was
			// opened.
			doc.Remove( true );

			LogAudit( "Deleted person '" + name + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Deleted Person"),
				CreateNotesUrl(new MobileAdminCommand(DisplayPeople) ));
			popup.AddClearCache( CreateNotesUrl(new MobileAdminCommand(DisplayPeople) ) );
			popup.AddClearCache( CreateNotesUrl(new MobileAdminCommand(DisplayPerson), "noteid", notesId ) );
			return popup;
		}
#endregion

		/// <summary>
		/// Shorthand for the first value of an item with the name shortened by FormatDN.
		/// </summary>
		public static string GetFirstItemValue( NotesDocument doc, string property )
		{
			return GetFirstItemValue( doc, property, true );
		}

		/// <summary>
		/// Returns the first value of an item as text, through FormatDN when formatDN is true, or
		/// "" when the item has no values. The item must come back as an array; unlike GetItemValue
		/// there is no null check before Length is read.
		/// </summary>
		public static string GetFirstItemValue( NotesDocument doc, string property, bool formatDN )
		{
			object[] obj = doc.GetItemValue(property) as object[];
			if ( obj.Length > 0 )
			{
				if ( formatDN )
					return FormatDN(obj[0].ToString());
				else
					return obj[0].ToString();
			}
			else
				return "";
		}

		/// <summary>
		/// Flattens an item to text: every non-null value goes through FormatDN and the results are
		/// joined with ';'. A missing or non-array item gives "". For ["CN=Ann/O=Acme", "Sales"]
		/// the result is "Ann/Acme;Sales".
		/// </summary>
		public static string GetItemValue( NotesDocument doc, string property )
		{
			string str = "";
			object[] obj = doc.GetItemValue(property) as object[];
			if ( obj != null )
				foreach ( object item in obj )
				{
					if ( item != null )
						str = str + ( str.Length > 0 ? ";" : "" ) + FormatDN(item.ToString());
				}
			return str;
		}

		/// <summary>
		/// Shortens a canonical hierarchical name by dropping the "XX=" label of every part:
		/// "CN=Ann Smith/OU=Sales/O=Acme" becomes "Ann Smith/Sales/Acme". Text without '/' and text
		/// where any part lacks '=' after its first character are returned unchanged, so "Ann
		/// Smith/Acme" stays as it is. dn must not be null.
		/// </summary>
		public static string FormatDN( string dn )
		{
			if ( dn.IndexOf("/") < 0 )
				return dn;

			string simpleDN = "";
			foreach ( string part in dn.Split('/') )
			{
				// Part values keep everything after the first '=', so a value that itself contains
				// '=' survives.
				if ( part.IndexOf('=') > 0 )
					simpleDN = simpleDN + ( simpleDN.Length > 0 ? "/" : "" ) + part.Substring(part.IndexOf('=') + 1);
				else
					return dn;
			}
			return simpleDN;
		}

		/// <summary>
		/// Writes a form value back into a Notes item only when it differs from the item's current
		/// GetItemValue text. Strings are split on ';' into a multi-value item and each part with
		/// '/' after its first character is rebuilt as a canonical name, reversing FormatDN for
		/// two-level names. value must not be null, since ToString is called on it.
		/// </summary>
		private void SetItemValue( NotesDocument doc, string property, object value )
		{
			string oldValue = GetItemValue( doc, property );
			// Non-string values compare by their ToString text: an int 60 against a stored "60" is
			// skipped, while an array's ToString is its type name, so arrays are always written.
			if ( oldValue != value.ToString() )
			{
				if ( value is string )
				{
					string[] items = ((string)value).Split(';');


					for ( int i = 0; i < items.Length; i++ )
					{
						// Only the first '/' splits the name: "Ann Smith/Acme" becomes "CN=Ann
						// Smith/O=Acme" and "Ann/Sales/Acme" becomes "CN=Ann/O=Sales/Acme".
						if ( items[i].IndexOf('/') > 0 )
							items[i] = "CN=" + items[i].Substring(0, items[i].IndexOf('/') ) + "/O=" +
								items[i].Substring( items[i].IndexOf('/') + 1 );
					}


					// ReplaceItemValue replaces the whole item, so values not present in the
					// submitted text are dropped.
					doc.ReplaceItemValue( property, items );
				}
				else
					doc.ReplaceItemValue( property, value );
			}
		}
#region - Group Methods

		/// <summary>
		/// Lists every Group document in the target names.nsf by ListName, each linking to
		/// DisplayGroup. Errors while reading a document are skipped and stepping falls back to a
		/// positional lookup, as in DisplayPeople.
		/// </summary>
		protected MobileAdminDocument DisplayGroups()
		{
			XmlList document = new XmlList(GetLocalString("Groups"), false, Request, 40, true, null, "dom_group.png");

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocumentCollection dc 
				= db.Search("Form = \"Group\"", null, 0 ); 

			NotesDocument doc = dc.GetFirstDocument();

			int pos = 1;
			while ( doc != null )
			{
				try
				{
					if ( doc.IsValid )
					{
						document.AddItem(
								GetItemValue( doc, "ListName" ),
								CreateNotesUrl(new MobileAdminCommand(DisplayGroup),
									"noteid", doc.NoteID ), 
								"dom_group.png" );
					}
				}
				catch(Exception)
				{
				}
				
				try
				{

					doc = dc.GetNextDocument(doc);
				}
				catch(Exception)
				{
					doc = dc.GetNthDocument(pos);
				}
				pos += 1;
			}
			document.AddLink(GetLocalString("Find..."), 
				CreateNotesUrl(new MobileAdminCommand(DisplayGroupsFind)));

			document.AddLink(GetLocalString("Add Group"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayAddGroup) ));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayPeopleGroups) ), "cancel");

			return document;
		}

		/// <summary>
		/// Case-insensitive position of value in astr, comparing each non-null element's ToString;
		/// returns -1 when either argument is null or nothing matches. Used both for item arrays
		/// and for dropdown value arrays.
		/// </summary>
		public static int IndexOf( object[] astr, string value )
		{
			if ( astr != null && value != null )
			{
				for ( int i = 0; i < astr.Length; i++ )
				{
					if ( astr[i] != null && astr[i].ToString().ToLower() == value.ToLower() )
						return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Edit form for one group, located by "noteid", with delete, members and save actions.
		/// </summary>
		protected MobileAdminDocument DisplayGroup()
		{
			string noteid = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocument doc = db.GetDocumentByID( noteid );

			XmlForm document = new XmlForm(
				GetLocalString("Group Title", GetItemValue( doc, "ListName" )));

			document.AddTextfield(GetLocalString("Group name"), 
				GetItemValue(doc, "ListName"), true );

			// Labels and stored GroupType codes are parallel: "Multi-purpose" is "0", "Access
			// Control List only" "2", "Mail only" "1", "Servers only" "4", "Deny List only" "3".
			string[] choices = { "Multi-purpose", 
								 "Access Control List only", 
								 "Mail only", 
								 "Servers only", 
								 "Deny List only" };
			string[] choiceValues = { "0", "2", "1", "4", "3" };
			document.AddSelect(GetLocalString("Group type"), 
				choices,
				choiceValues, 
				IndexOf( choiceValues, GetFirstItemValue( doc, "GroupType" ) ));

			document.AddTextfield(GetLocalString("Category"), 
				GetItemValue(doc, "ListCategory"), false );
			document.AddTextfield(GetLocalString("Description"), 
				GetItemValue(doc, "ListDescription"), false );
			document.AddTextfield(GetLocalString("Mail Domain"), 
				GetItemValue(doc, "MailDomain"), false );
			document.AddTextfield(GetLocalString("Internet address"), 
				GetItemValue(doc, "InternetAddress"), false );

			document.AddPost(
					GetLocalString("Delete Group"), 
					CreateNotesUrl(new MobileAdminCommand(DeleteGroup),
						"noteid", doc.NoteID ),
					"command=delete",
					GetLocalString("Confirm Delete Group") );

			document.AddLink(GetLocalString("Members"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayGroupMembers),
												"noteid", noteid ) );
			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayGroups) ), "cancel");

			document.AddSubmit(GetLocalString("Save"), 
				CreateNotesUrl(new MobileAdminCommand(SaveGroup),
								"noteid", doc.NoteID ) );

			return document;
		}

		/// <summary>
		/// Writes the group's properties from the posted form through SetItemValue and saves;
		/// unchanged fields are not rewritten.
		/// </summary>
		protected MobileAdminDocument SaveGroup()
		{
			string noteid = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocument doc = db.GetDocumentByID( noteid );

			SetItemValue( doc, "ListName", Request.Form[GetLocalString("Group name")] );
			SetItemValue( doc, "GroupType", Request.Form[GetLocalString("Group type")] );
			SetItemValue( doc, "ListCategory", Request.Form[GetLocalString("Category")] );
			SetItemValue( doc, "ListDescription", Request.Form[GetLocalString("Description")] );
			SetItemValue( doc, "MailDomain", Request.Form[GetLocalString("Mail Domain")] );
			SetItemValue( doc, "InternetAddress", Request.Form[GetLocalString("Internet address")] );

			doc.Save( true, true, true );

			LogAudit( "Edited group properties for '" + Request.Form[GetLocalString("Group name")] + "'" );


			XmlPopup popup = new XmlPopup(
			GetLocalString("Saved Group"),
			CreateNotesUrl(new MobileAdminCommand(DisplayGroup),
								"noteid", doc.NoteID ));
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayGroup),
								"noteid", doc.NoteID ));

			return popup;
		}

		/// <summary>
		/// Deletes the group named by "noteid" after reading its ListName for the audit line, then
		/// clears both the group list and the group page from the client cache.
		/// </summary>
		protected MobileAdminDocument DeleteGroup()
		{
			string noteid = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocument doc = db.GetDocumentByID( noteid );

			string name = GetFirstItemValue( doc, "ListName" );
			doc.Remove( true );

			LogAudit( "Removed group '" + name + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Deleted Group"),
				CreateNotesUrl(new MobileAdminCommand(DisplayGroups) ));
			popup.AddClearCache( CreateNotesUrl(new MobileAdminCommand(DisplayGroups) ) );
			popup.AddClearCache( CreateNotesUrl(new MobileAdminCommand(DisplayGroup), "noteid", noteid ) );
			return popup;
		}
		
		/// <summary>
		/// Lists the Members item of a group, one entry per non-empty value, each labelled with the
		/// short form but linking to DoRemoveMember with the raw stored value so removal compares
		/// against the exact text.
		/// </summary>
		protected MobileAdminDocument DisplayGroupMembers()
		{
			string noteid = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocument doc = db.GetDocumentByID( noteid );

			XmlList document = new XmlList(GetLocalString("Members", GetItemValue( doc, "ListName" )), false, Request, 40, false, null, "dom_group.png");

			object[] values = doc.GetItemValue( "Members" ) as object[];
			foreach ( object value in values )
			{
				if ( value != null && value.ToString().Length > 0 )
					document.AddItem( 
						FormatDN( value.ToString() ),
						CreateNotesUrl(new MobileAdminCommand( DoRemoveMember ), "noteid", noteid, "member",
						value.ToString() ) );
			}

			// The remove action is added only when the group has at least one member shown.
			if ( document.Count > 0 )
			{
				document.AddPost(GetLocalString("Remove Member"),
					null,
					"command=remove",
					GetLocalString("Confirm Remove Member" ) );
			}

			document.AddLink(GetLocalString("Add Member..."),
				CreateNotesUrl(new MobileAdminCommand(DisplayAddMember),
					"noteid", noteid ) );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayGroup),
					"noteid", noteid ), "cancel");

			return document;
		}

		/// <summary>
		/// Rebuilds the Members item without the first value that equals the "member" query text
		/// exactly (case-sensitive), then saves. Later equal values are kept: removing "A" from
		/// ["A", "B", "A"] leaves ["B", "A"].
		/// </summary>
		protected MobileAdminDocument DoRemoveMember()
		{
			string noteid = Request.QueryString["noteid"];
			string member = Request.QueryString["member"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocument doc = db.GetDocumentByID( noteid );

			object[] values = doc.GetItemValue( "Members" ) as object[];
			System.Collections.ArrayList valuesNoMember = new ArrayList();
			bool remove = false;
			foreach ( object value in values )
			{
				// Once the first match has been dropped, the remove flag makes every later value
				// pass through unchanged.
				if ( remove || (value != null && value.ToString() != member ))
					valuesNoMember.Add( value.ToString() );
				else if ( value.ToString() == member )
					remove = true;
			}

			// The item is replaced with a string array, so all member values are stored as text.
			doc.ReplaceItemValue( "Members", (string[])valuesNoMember.ToArray(typeof(string)));
			doc.Save( true, true, true );

			string name = FormatDN(member );
			string groupName = GetFirstItemValue( doc, "ListName" );

			LogAudit( "Removed member '" + member + "' from group '" + groupName + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Removed Member", name, groupName),
				CreateNotesUrl(new MobileAdminCommand(DisplayGroupMembers),
				"noteid", doc.NoteID ) );
		   popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayGroupMembers),
				"noteid", doc.NoteID ) );

			return popup;
		}

		/// <summary>
		/// Asks for a partial or full name; DoAddMember resolves it against the directory.
		/// </summary>
		protected MobileAdminDocument DisplayAddMember()
		{
			string noteid = Request.QueryString["noteid"];

			XmlForm document = new XmlForm(GetLocalString("Add Member"));
			document.AddLabel(GetLocalString("Enter the partial name or the full name of the member which you would like to add to this group"));
			document.AddTextfield(GetLocalString("Name"), "", true );

			document.AddSubmit( GetLocalString("Add"),
				CreateNotesUrl(new MobileAdminCommand(DoAddMember),
									"noteid", noteid ) );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayGroupMembers),
									"noteid", noteid ), "cancel");

			return document;
		}

		/// <summary>
		/// Appends member to the group's Members item, keeping existing non-null values, saves, and
		/// returns a popup that clears the member list cache. No check is made for an existing
		/// equal entry, so the same name can be added twice.
		/// </summary>
		private MobileAdminDocument AddMember( NotesDocument doc, string member )
		{
			object[] values = doc.GetItemValue( "Members" ) as object[];
			System.Collections.ArrayList valuesNoMember = new ArrayList();
			for ( int i = 0; i < values.Length; i++ )
			{
				if ( values[i] != null )
					valuesNoMember.Add( values[i].ToString() );
			}
			valuesNoMember.Add( member );

			doc.ReplaceItemValue( "Members", (string[])valuesNoMember.ToArray(typeof(string)));
			doc.Save( true, true, true );

			string groupName = GetFirstItemValue( doc, "ListName" );

			LogAudit( "Added member '" + member + "' to group '" + groupName + "'" );

			XmlPopup popup = new XmlPopup(
						GetLocalString("Added Member", member, groupName),
						CreateNotesUrl(new MobileAdminCommand(DisplayGroupMembers),
									"noteid", doc.NoteID ) );
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayGroupMembers),
									"noteid", doc.NoteID ) );
			return popup;
		}

		/// <summary>
		/// Adds a member in up to two steps. A post carrying an "Add Member" value adds it
		/// directly; otherwise the posted Name is searched, case-insensitively, in group, person,
		/// server and database documents, with at most 40 results.
		/// </summary>
		protected MobileAdminDocument DoAddMember()
		{
			string noteid = Request.QueryString["noteid"];
			string addMember = Request.Form[GetLocalString("Add Member")];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocument doc = db.GetDocumentByID( noteid );

			if ( addMember != null )
			{
				// This branch handles the second step, where the chosen candidate's stored name
				// arrives as the "Add Member" value.
				return AddMember( doc, addMember );
			}

			string searchStr = Request.Form[GetLocalString("Name")].ToLower();
			string formulaStr = EscapeFormulaString( searchStr );

			NotesDocumentCollection dc 
				= db.Search("(Form=\"Group\" & " +
					"@Like(@LowerCase(ListName);\"%" + formulaStr + "%\")) | " +
					"(Form=\"Person\" & " +
					"@Like(@LowerCase(FullName);\"%" + formulaStr + "%\")) | " +
					"(Form=\"Server\" & " +
					"@Like(@LowerCase(ServerName);\"%" + formulaStr + "%\")) | " +
					"(Form=\"Database\" & " +
					"@Like(@LowerCase(FullName);\"%" + formulaStr + "%\"))", null, 40 ); 

			if ( dc.Count == 0 )
			{
				// No directory match: the typed text is added as it was posted but lowercased, so
				// "Ann" is stored as "ann".
				return AddMember( doc, searchStr );
			}
			else if ( dc.Count == 1 )
			{
				// Exactly one match: its stored first name value is added, unshortened, so a
				// person is stored in canonical form.
				NotesDocument matchdoc = dc.GetFirstDocument();

				string name = null;
				// The Form item chooses which item holds the name; a form not listed leaves name
				// null.
				switch ( GetItemValue( matchdoc, "Form"  ) )
				{
					case "Group":
						name = ((object[])matchdoc.GetItemValue("ListName"))[0].ToString();
						break;
					case "Person":
						name = ((object[])matchdoc.GetItemValue("FullName"))[0].ToString();
						break;
					case "Server":
						name = ((object[])matchdoc.GetItemValue("ServerName"))[0].ToString();
						break;
					case "Database":
						name = ((object[])matchdoc.GetItemValue("FullName"))[0].ToString();
						break;
				}

				return AddMember( doc, name );
			}

			// Several matches: a choice list is returned instead of a popup, where each item shows
			// the short name and carries the raw stored name as its value.
			XmlList document = new XmlList( GetLocalString("Add Member"), 
					true, Request, 40, false, null, "dom_group.png" );

			NotesDocument matchDoc = dc.GetFirstDocument();

			int pos = 1;
			while ( matchDoc != null )
			{
				try
				{
					if ( matchDoc.IsValid )
					{
						string name = null;
						string memberName = null;
						string imgSrc = null;
						switch ( GetItemValue( matchDoc, "Form"  ) )
						{
							case "Group":
								name = GetFirstItemValue( matchDoc, "ListName" );
								memberName = ((object[])matchDoc.GetItemValue("ListName"))[0].ToString();
								imgSrc = "dom_group.png";
								break;
							case "Person":
								name = GetFirstItemValue( matchDoc, "FullName" );
								memberName = ((object[])matchDoc.GetItemValue("FullName"))[0].ToString();
								imgSrc = "person.png";
								break;
							case "Server":
								name = GetFirstItemValue( matchDoc, "ServerName" );
								memberName = ((object[])matchDoc.GetItemValue("ServerName"))[0].ToString();
								imgSrc = "dom_server.png";
								break;
							case "Database":
								name = GetFirstItemValue( matchDoc, "FullName" );
								memberName = ((object[])matchDoc.GetItemValue("FullName"))[0].ToString();
								imgSrc = "dom_db.png";
								break;
						}
						// Documents whose Form is not one of the four cases are not listed.
						if ( name != null )
						{
							document.AddItem(
								name,
								null, imgSrc, memberName );
						}
					}
				}
				catch(Exception)
				{
				}

				try
				{
					matchDoc = dc.GetNextDocument(matchDoc);
				}
				catch(Exception)
				{
					matchDoc = dc.GetNthDocument(pos);
				}
				pos += 1;
			}

			document.AddSubmit( GetLocalString("Add") );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayAddMember),
									"noteid", noteid ), "cancel");
			return document;
		}

		protected MobileAdminDocument DisplayGroupsFind()
		{
			XmlForm document = new XmlForm(GetLocalString("Find Groups"));

			document.AddTextfield(GetLocalString("Name"), "", true );
			document.AddSubmit( GetLocalString("Find"),
				CreateNotesUrl(new MobileAdminCommand(DoGroupsFind) ));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayGroups) ), "cancel");

			return document;
		}

		/// <summary>
		/// Case-insensitive substring search over group ListName, capped at 40 results, with the
		/// same escaping and refresh URL scheme as DoPeopleFind.
		/// </summary>
		protected MobileAdminDocument DoGroupsFind()
		{
			string searchStr = Request[GetLocalString("Name")].ToLower();
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocumentCollection dc 
				= db.Search("Form = \"Group\" & @Like(@LowerCase(ListName);\"%" + EscapeFormulaString( searchStr ) + "%\")", 
				null, 40 ); 

			XmlList document = new XmlList(GetLocalString("Find Groups"),
					true, Request, 40, true, 
					CreateNotesUrl(new MobileAdminCommand(DoGroupsFind),
								GetLocalString("Name"), searchStr ), "domino.png");

			NotesDocument doc = dc.GetFirstDocument();

			int pos = 1;
			while ( doc != null )
			{
				try
				{
					if ( doc.IsValid )
					{
						document.AddItem(
							GetItemValue( doc, "ListName" ),
							CreateNotesUrl(new MobileAdminCommand(DisplayGroup),
							"noteid", doc.NoteID ),
							"domino.png" );
					}
				}
				catch(Exception)
				{
				}
				
				try
				{

					doc = dc.GetNextDocument(doc);
				}
				catch(Exception)
				{
					doc = dc.GetNthDocument(pos);
				}
				pos += 1;
			}
			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayGroups) ), "cancel");

			return document;
		}
		/// <summary>
		/// Form for a new group with the same fields and GroupType codes as DisplayGroup, posted to
		/// DoAddGroup.
		/// </summary>
		protected MobileAdminDocument DisplayAddGroup()
		{
			XmlForm document = new XmlForm(GetLocalString("New Group"));
			document.AddTextfield(GetLocalString("Group name"), "", true );

			string[] choices = { "Multi-purpose",
								 "Access Control List only", 
								 "Mail only", 
								 "Servers only", 
								 "Deny List only" };
			string[] choiceValues = { "0", "2", "1", "4", "3" };
			document.AddSelect( GetLocalString("Group type"), 
				choices,
				choiceValues, 0 );

			document.AddTextfield(GetLocalString("Category"), "", false );
			document.AddTextfield(GetLocalString("Description"), "", false );
			document.AddTextfield(GetLocalString("Mail Domain"), "", false );
			document.AddTextfield(GetLocalString("Internet address"), "", false );
			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayGroups)), "cancel" );

			document.AddSubmit(GetLocalString("Save"), 
				CreateNotesUrl(new MobileAdminCommand(DoAddGroup)) );

			return document;
		}

		/// <summary>
		/// Creates a Group document from the posted fields and saves it without running form
		/// formulas, then clears the cached group list.
		/// </summary>
		protected MobileAdminDocument DoAddGroup()
		{
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);

			NotesDocument doc = db.CreateDocument();
			SetItemValue( doc, "Form", "Group" );
			SetItemValue( doc, "Type", "Group" );
			string name = Request.Form[GetLocalString("Group name")];
			SetItemValue( doc, "ListName", name );
			SetItemValue( doc, "GroupType", Request.Form[GetLocalString("Group type")] );
			SetItemValue( doc, "ListCategory", Request.Form[GetLocalString("Category")] );
			SetItemValue( doc, "ListDescription", Request.Form[GetLocalString("Description")] );
			SetItemValue( doc, "MailDomain", Request.Form[GetLocalString("Mail Domain")] );
			SetItemValue( doc, "InternetAddress", Request.Form[GetLocalString("Internet address")] );

			doc.Save( true, true, true );

			LogAudit( "Created group '" + name + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Created Group", name),
				CreateNotesUrl(new MobileAdminCommand(DisplayGroups) ));
			popup.AddClearCache( CreateNotesUrl(new MobileAdminCommand(DisplayGroups) ) );
			return popup;
		}
#endregion

#region - Database Methods
		/// <summary>
		/// Lists every database and template in the target server's data directory, with an icon
		/// chosen by file extension (.ntf, .nsf, .box, or none); every entry links to
		/// DisplayDatabase by its FilePath.
		/// </summary>
		protected MobileAdminDocument DisplayFiles()
		{
			XmlList document = new XmlList(GetLocalString("Files"), true, Request, 40, true, null, "dom_folder.png");

			NotesDbDirectory dbDirectory = notesSession.GetDbDirectory(this.NotesServerName);
			// TEMPLATE_CANDIDATE is the enumeration type used here so both templates and databases
			// appear in the list.
			NotesDatabase db = dbDirectory.GetFirstDatabase( DB_TYPES.TEMPLATE_CANDIDATE );
			while (db != null) 
			{
				string dbPath = db.FilePath;
				if ( dbPath.ToLower().EndsWith( ".ntf" ) )
					document.AddItem( 
						dbPath,
						CreateNotesUrl( new MobileAdminCommand(DisplayDatabase), 
							"path", dbPath ),
						"dom_tmp.png" );
				else if ( dbPath.ToLower().EndsWith( ".nsf" ) )
					document.AddItem( 
						dbPath,
						CreateNotesUrl( new MobileAdminCommand(DisplayDatabase), 
							"path", dbPath ),
						"dom_db.png" );
				else if ( dbPath.ToLower().EndsWith( ".box" ) )
					document.AddItem( 
						dbPath,
						CreateNotesUrl( new MobileAdminCommand(DisplayDatabase), 
							"path", dbPath ),
						"db.png" );
				else
					document.AddItem( 
						dbPath,
						CreateNotesUrl( new MobileAdminCommand(DisplayDatabase), 
							"path", dbPath ) );

				// GetNextDatabase keeps its position in the directory object, so the same
				// dbDirectory must be used for the whole walk.
				db = dbDirectory.GetNextDatabase();
			}
			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayNotesServer) ), "cancel");

			return document;
		}

		/// <summary>
		/// Read-only properties page for the database at the "path" query value, with delete, fixup
		/// and compact actions; a null database gives a 400 popup naming the path and server.
		/// </summary>
		protected MobileAdminDocument DisplayDatabase()
		{
			string path = Request.QueryString["path"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,path,false);
			
			if (db == null)
			{
				Response.StatusCode = 400;
				string message = GetLocalString("File not found", path, NotesServerName);
				return new XmlPopup( message );
			}

			XmlForm document = new XmlForm(path);
			if ( db.Title != null )
				document.AddLabel(GetLocalString("Title"), db.Title);
			if ( db.FileName != null )
				document.AddLabel(GetLocalString("Filename"), db.FileName);
			document.AddLabel(GetLocalString("Physical Path"), path);
			// FileFormat is sorted into three labelled bands by the two thresholds, and the raw
			// number is shown after the label with ":0" appended.
			if ( db.FileFormat < 41 ) // Format65:41
				document.AddLabel(GetLocalString("File Format"), "R4 (" + db.FileFormat + ":0)");
			else if ( db.FileFormat < 43 ) // Format70:43
				document.AddLabel(GetLocalString("File Format"), "R5 (" + db.FileFormat + ":0)");
			else
				document.AddLabel(GetLocalString("File Format"), "R6 (" + db.FileFormat + ":0)");
			// "n" formatting adds group separators and two decimals, and the last three characters
			// are cut off: a size of 1234567 prints "1,234,567.00" and is shown as "1,234,567
			// bytes".
			document.AddLabel(GetLocalString("Size"), 
				db.Size.ToString("n").Substring(0,db.Size.ToString("n").Length-3) + " bytes" );
			// Files below the first format threshold always show a fixed maximum; a MaxSize equal
			// to the large constant is shown as "No limit"; any other value is trimmed the same
			// way as Size and labelled KB.
			if ( db.FileFormat < 41 ) // Format:65
				document.AddLabel(GetLocalString("Max Size"), "1 GB" );
			else if ( db.MaxSize == 4294967295D )
				document.AddLabel(GetLocalString("Max Size"), GetLocalString("No limit") );
			else
				document.AddLabel(GetLocalString("Max Size"), 
					db.MaxSize.ToString("n").Substring(0,db.MaxSize.ToString("n").Length-3) + " KB");
			document.AddLabel(GetLocalString("Quota"), db.SizeQuota+"" );
			document.AddLabel(GetLocalString("Warning"), db.SizeWarning+"" );
			if ( db.Created != null )
				document.AddLabel(GetLocalString("Created"), db.Created.ToString() );
			if ( db.LastFixup != null )
				document.AddLabel(GetLocalString("Last Fixup"), db.LastFixup.ToString() );
			else
				document.AddLabel(GetLocalString("Last Fixup"), "");
			if ( db.DesignTemplateName != null )
				document.AddLabel(GetLocalString("Template"), db.DesignTemplateName );
			if ( db.FileFormat < 41 ) // Format65:41
				document.AddLabel(GetLocalString("Space Used"), "N/A");
			else
				document.AddLabel(GetLocalString("Space Used"), db.PercentUsed + "%" );
			document.AddPost( GetLocalString("Delete"),
					CreateNotesUrl(new MobileAdminCommand(DoDeleteDatabase),
						"path", path),
					"command=delete",
					GetLocalString("Confirm Delete Database") );
			document.AddPost( GetLocalString("Fixup"),
					CreateNotesUrl(new MobileAdminCommand(DoFixupDatabase),
						"path", path),
					"command=fixup" );
			document.AddPost( GetLocalString("Compact"),
					CreateNotesUrl(new MobileAdminCommand(DoCompactDatabase),
						"path", path),	
					"command=compact" );

			// All labels already hold copied strings, so the database COM object is released
			// before returning.
			document.AddBack( GetLocalString("Back"), CreateNotesUrl(new MobileAdminCommand(DisplayFiles)) );

			// Release the database.
			if(Marshal.IsComObject(db))
				Marshal.ReleaseComObject(db);

			return document;
		}

		/// <summary>
		/// Starts compaction with a "load compact &lt;path&gt;" console command; the command
		/// returns as soon as the server accepts it, so the popup only reports that it was issued.
		/// </summary>
		protected MobileAdminDocument DoCompactDatabase()
		{
			string path = Request.QueryString["path"];

			this.notesSession.SendConsoleCommand( this.NotesServerName, 
				"load compact " + path );

			LogAudit( "Compacted database '" + path + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Compacted Database", path),
				CreateNotesUrl(new MobileAdminCommand(DisplayDatabase),
					"path", path));
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayDatabase),
					"path", path));
			return popup;
		}

		/// <summary>
		/// Starts a fixup through "load fixup &lt;path&gt;"; a too-long path comes back as a
		/// COMException that DispatchMethod shows with its message.
		/// </summary>
		protected MobileAdminDocument DoFixupDatabase()
		{
			string path = Request.QueryString["path"];

			this.notesSession.SendConsoleCommand( this.NotesServerName, "load fixup " + path );

			LogAudit( "Performed fixup on database '" + path + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Fixedup Database"),
				CreateNotesUrl(new MobileAdminCommand(DisplayDatabase),
					"path", path));
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayDatabase),
					"path", path));
			return popup;
		}

		/// <summary>
		/// Deletes the database whose FilePath equals the "path" query value exactly. The directory
		/// is walked because the removal goes through the NotesDatabase object the directory
		/// returns.
		/// </summary>
		protected MobileAdminDocument DoDeleteDatabase()
		{
			string path = Request.QueryString["path"];
			
			NotesDbDirectory dbDirectory = notesSession.GetDbDirectory(this.NotesServerName);
			NotesDatabase db = dbDirectory.GetFirstDatabase( DB_TYPES.DATABASE );
			while (db != null) 
			{
				// String equality here is case-sensitive, so the path must be passed exactly as
				// DisplayFiles listed it.
				if (db.FilePath == path)
				{
					db.Remove();

					LogAudit( "Deleted database '" + path + "'" );
					
					XmlPopup popup = new XmlPopup(
						GetLocalString("Deleted Database"),
						CreateNotesUrl( new MobileAdminCommand(DisplayFiles)));
					// Both the deleted database's page and the file list are cleared from the
					// client cache.
					popup.AddClearCache(
						CreateNotesUrl( new MobileAdminCommand(DisplayDatabase),
						"path", path));
					popup.AddClearCache( 
						CreateNotesUrl( new MobileAdminCommand(DisplayFiles)));
					return popup;
				}

				db = dbDirectory.GetNextDatabase();
			}

			// No match: the same cache clearing runs so a stale entry for the missing file is
			// dropped too.
			XmlPopup popup1 = new XmlPopup(
				GetLocalString("Database not found"),
				CreateNotesUrl( new MobileAdminCommand(DisplayFiles)));
			popup1.AddClearCache(
				CreateNotesUrl( new MobileAdminCommand(DisplayDatabase),
				"path", path));
			popup1.AddClearCache( 
				CreateNotesUrl( new MobileAdminCommand(DisplayFiles)));
			return popup1;
		}
#endregion - Database Methods

#region - Server Methods
		/// <summary>
		/// Server menu leading to the status and analysis pages.
		/// </summary>
		protected MobileAdminDocument DisplayServer()
		{
			XmlList document = new XmlList(GetLocalString("Server"), false, Request, 40, true, null, "dom_server.png");

			document.AddItem(GetLocalString("Status"),
				CreateNotesUrl( new MobileAdminCommand(DisplayStatus) ), 
				"srvs.png" );

			document.AddItem(GetLocalString("Analysis"),
				CreateNotesUrl( new MobileAdminCommand(DisplayAnalysis) ),
				"dom_server.png" );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayNotesServer) ), "cancel");

			return document;
		}
#region - Status
		protected MobileAdminDocument DisplayStatus()
		{
			XmlList document = new XmlList(GetLocalString("Status"), false, Request, 40, true, null, "srvs.png");
			document.AddItem(GetLocalString("Server Tasks"),
				CreateNotesUrl( new MobileAdminCommand(DisplayServerTasks) ), 
				"srvs.png" );
			document.AddItem(GetLocalString("Server Console"),
				CreateNotesUrl( new MobileAdminCommand(DisplayServerConsole) ),
				"console.png" );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayServer) ), "cancel");
			return document;
		}

		/// <summary>
		/// Stops the port named in "port" through the console; the popup returns to the task list.
		/// </summary>
		protected MobileAdminDocument StopPort()
		{
			string port = Request.QueryString["port"];
			this.notesSession.SendConsoleCommand( this.NotesServerName, 
				"stop port " + port );
			LogAudit( "Stopped port '" + port + "'" );
			XmlPopup popup = new XmlPopup(
				string.Format( GetLocalString("Stopping"), port ),
				CreateNotesUrl(new MobileAdminCommand(DisplayServerTasks)) );
			return popup;
		}

		protected MobileAdminDocument RestartPort()
		{
			string port = Request.QueryString["port"];
			this.notesSession.SendConsoleCommand( this.NotesServerName, 
				"restart port " + port );
			LogAudit( "Restarted port '" + port + "'" );
			XmlPopup popup = new XmlPopup(
				string.Format( GetLocalString("Restarting"), port ),
				CreateNotesUrl(new MobileAdminCommand(DisplayServerTasks)) );
			return popup;
		}

		/// <summary>
		/// Detail page for one port from the task list, with stop and restart actions that each ask
		/// for confirmation.
		/// </summary>
		protected MobileAdminDocument DisplayPort()
		{
			string port = Request.QueryString["port"];
			XmlForm document = new XmlForm(port);
			document.AddBack(GetLocalString("Back"), CreateNotesUrl(new MobileAdminCommand(DisplayServerTasks)));
			document.AddLabel(GetLocalString("Port"), port );
			document.AddLabel(GetLocalString("Activity"), 
				string.Format( GetLocalString("Activity port"), port ) );

			document.AddPost(
					GetLocalString("Stop port"),
					CreateNotesUrl( new MobileAdminCommand(StopPort), "port", port ),
					"command=stopport",
					GetLocalString("Confirm Stop Port"));
			document.AddPost(
					GetLocalString("Restart port"),
					CreateNotesUrl( new MobileAdminCommand(RestartPort), "port", port ),
					"command=restartport",
					GetLocalString("Confirm Restart Port"));

			return document;
		}

		/// <summary>
		/// Builds the task list from two console replies. Ports come from "show config ports";
		/// tasks come from "show tasks debug", parsed line by line into name, activity and a
		/// process id that DisplayServerTask uses for restart, stop and tell.
		/// </summary>
		protected MobileAdminDocument DisplayServerTasks()
		{
			XmlList combinedElement = new XmlList(GetLocalString("Server Tasks") );

			string rawPorts = this.notesSession.SendConsoleCommand( 
				this.NotesServerName, "show config ports" ) as string;
			if ( rawPorts != null )
			{
				// Everything after the first '=' is taken as a comma-separated port list:
				// "x=TCPIP, LAN0" gives "TCPIP" and "LAN0"; with no '=', IndexOf gives -1 and the
				// whole reply is split.
				rawPorts = rawPorts.Substring( rawPorts.IndexOf("=")+1 );
				string[] ports = rawPorts.Split( new char[]{','} );
				foreach ( string port in ports )
				{
					string portValue = port.Trim();
					combinedElement.AddItem( string.Format( GetLocalString("Port list item"), portValue ), 
								CreateNotesUrl( new MobileAdminCommand(DisplayPort), 
							"port", portValue),
								"port.png", null );
				}
			}

			string rawTasks = this.notesSession.SendConsoleCommand( 
				this.NotesServerName, "show tasks debug" ) as string;

			// Filled from domadmin.ntf only when the first add-in task line is met, and reused for
			// the rest of the lines.
			ArrayList details = null;
			
			if ( rawTasks != null )
			{
				string[] lines = rawTasks.Split( '\n' );
				// The first two lines of the reply are skipped.
				for ( int i = 2; i < lines.Length; i++ )
				{
					string rawProcess = null;
					string name = null;
					string activity = null;
					string pid = null;
					string line = lines[i];

					try
					{
						// Lines shorter than 11 characters after trimming, and lines that do not
						// start with a space, are not task rows.
						if ( line.Trim().Length < 11 )
							continue;
						else if ( line[0] != ' ' ) // filter out any error messages
							continue;
						else
						{
							int dblSpaceIndex;
							// A ':' that comes before the first double space marks a standard task
							// row.
							if ( (dblSpaceIndex = line.IndexOf(":")) > 0  && dblSpaceIndex < line.IndexOf("  ") ) // standard tasks
							{
								// Moves right until the character five places past the index is a
								// space, so the process column ends there; a row with no such
								// space runs past the end and is dropped by the
								// ArgumentOutOfRangeException catch.
								while ( line[dblSpaceIndex+5] != ' ' )
								{
									dblSpaceIndex++;
								};
								rawProcess = line.Substring(0,dblSpaceIndex+5).Trim();
								line = line.Substring(dblSpaceIndex+6);
								int dblSpaceIndex2 = line.IndexOf("  ");
								name = line.Substring(0, dblSpaceIndex2 );
								// A name that contains "Database Server" but does not start with
								// it loses its first word: "xx Database Server" becomes "Database
								// Server".
								if ( name.IndexOf("Database Server") >= 0 && !name.StartsWith("Database Server") )
									name = name.Substring( name.IndexOf(" ") + 1 );
								activity = line.Substring(dblSpaceIndex2).Trim();
								int bracketIndex = activity.IndexOf('[');
								// A bracketed value in the activity replaces the process column:
								// "Waiting [1F4:0002]" gives rawProcess "1F4:0002" and activity
								// "Waiting".
								if ( bracketIndex >= 0 ) // server task
								{
									rawProcess = activity.Substring( bracketIndex ).Trim();
									rawProcess = rawProcess.Trim(new char[]{'[',']'});
									activity = activity.Substring( 0, bracketIndex ).Trim();
								}
								else
								{
									activity = activity.Trim();
									// Without brackets there is no process id, so
									// DisplayServerTask shows no actions for the task.
									rawProcess = null;
								}
							}
							else if ( line[9] == ' ' && line[10] != ' ' ) // add-in tasks
							{
								if ( details == null )
									details = GetTaskDetails();

								int dblSpaceIndex2 = line.IndexOf("  ", 10 );
								pid = line.Substring( 10, dblSpaceIndex2 - 10 );
								name = pid;
								foreach ( ServerTask task in details )
								{
									// The lowercased name is looked up among Task_name values from
									// domadmin.ntf, and the matching Task_filename becomes the
									// process id; no match leaves it null.
									if ( task.name == name.ToLower() )
									{
										rawProcess = task.filename;
										break;
									}
								}
								activity = line.Substring( dblSpaceIndex2 ).Trim();
							}
							else
								continue;
						}
					}
					catch(ArgumentOutOfRangeException)
					{
						continue;
					}

					// Thread-pool and idle rows are hidden, and so are Database Server rows whose
					// activity is listening for connections.
					if ( !activity.StartsWith("Thread pool member") &&
							!activity.StartsWith("Idle task") )
					{
						if ( !name.StartsWith("Database Server") ||
							!activity.StartsWith("Listen for connection") )
						{
							combinedElement.AddItem( 
								GetLocalString("Task item", name, activity ), 
								CreateNotesUrl( new MobileAdminCommand(DisplayServerTask), 
								"process", rawProcess, "name", name, "description", activity),
								"srvs.png" );
						}
					}
				}
			}

			combinedElement.AddLink(GetLocalString("Start task"), CreateNotesUrl(new MobileAdminCommand(DisplayStartTask)) );
			combinedElement.AddBack(
				GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayStatus) ) );
			return combinedElement;
		}

		/// <summary>
		/// Detail page for one task, built only from the query values passed by the task list.
		/// Tell, Restart and Stop are offered only when a process id was passed.
		/// </summary>
		protected MobileAdminDocument DisplayServerTask()
		{
			string name = QueryString["name"];
			XmlForm document = new XmlForm(name);
			document.AddLabel(GetLocalString("Task"),name);
			document.AddLabel(GetLocalString("Activity"),QueryString["description"]);
			document.AddBack(
				GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayServerTasks) ) );

			string process = QueryString["process"];
			if ( process != null )
			{
				string processId = process;
				// Only the tell link strips a leading "n": "nrouter" becomes "router" there, while
				// Restart and Stop receive the process value unchanged.
				if ( process.StartsWith("n") )
					processId = process.Substring(1);
				document.AddLink( GetLocalString("Tell menu"), 
					CreateNotesUrl(new MobileAdminCommand(DisplayTellTask),
					"process", processId, "name", name,
					"description", QueryString["description"]) );
				document.AddPost(
					GetLocalString("Restart"),
					CreateNotesUrl( new MobileAdminCommand(RestartTask), "process", process, "name", name ),
					"command=restart",
					GetLocalString("Confirm Restart Task"));
				document.AddPost(
					GetLocalString("Stop"),
					CreateNotesUrl( new MobileAdminCommand(StopTask), "process", process, "name", name ),
					"command=stop",
					GetLocalString("Confirm Stop Task"));
			}

			return document;
		}

		/// <summary>
		/// GET shows a one-field form for a tell command; POST sends "tell &lt;process&gt;
		/// &lt;command&gt;" to the console and shows the reply in a popup that leads back to the
		/// task page.
		/// </summary>
		protected MobileAdminDocument DisplayTellTask()
		{
			if ( IsPost() )
			{
				string command = Request.Form[GetLocalString("Tell command")];
				string process = Request.QueryString["process"];

				LogAudit( "Sent command '" + Request.Form[GetLocalString("Tell command")]
							+ "' to '" + process + "'" );

				string result = notesSession.SendConsoleCommand( this.NotesServerName, 
					"tell " + process + " " + command ) as string;

				string message = string.Format( GetLocalString("Result popup"), result );
				XmlPopup popup = new XmlPopup(
					message,
					CreateNotesUrl(new MobileAdminCommand(DisplayServerTask), 
						"process", QueryString["process"], 
						"name", QueryString["name"],
						"description", QueryString["description"] ) );
				return popup;
			}
			else
			{
				XmlForm document = new XmlForm(string.Format( GetLocalString("Tell title"), 
					QueryString["name"] ));
				document.AddBack(
					GetLocalString("Back"), 
					CreateNotesUrl( new MobileAdminCommand(DisplayServerTask), 
					"process", QueryString["process"], 
					"name", QueryString["name"],
					"description", QueryString["description"] ));
				document.AddTextfield(GetLocalString("Tell command"), "", true );
				document.AddSubmit(GetLocalString("Send") );
				return document;
			}
		}

		/// <summary>
		/// Issues "restart task &lt;process&gt;" and answers with two parts: the popup, and a fresh
		/// task list registered under the task-list URL so the client can replace its cached copy.
		/// </summary>
		protected MobileAdminDocument RestartTask()
		{
			string process = Request.QueryString["process"];
			this.notesSession.SendConsoleCommand( this.NotesServerName, 
				"restart task " + process );
			LogAudit( "Restarted task '" + process + "'" );
			XmlPopup popup = new XmlPopup(
				string.Format( GetLocalString("Restarting"), Request.QueryString["name"] ),
				CreateNotesUrl(new MobileAdminCommand(DisplayServerTasks)) );

			MultipartDocument document = new MultipartDocument();
			document.AddDocument( popup, "text/xml" );
			document.AddDocument( DisplayServerTasks(), "text/xml", 
				CreateNotesUrl(new MobileAdminCommand(DisplayServerTasks)) );
			return document;
		}

		/// <summary>
		/// Stops a task by sending it "quit" through tell, then returns the same
		/// popup-plus-task-list pair as RestartTask.
		/// </summary>
		protected MobileAdminDocument StopTask()
		{
			string process = Request.QueryString["process"];
			this.notesSession.SendConsoleCommand( this.NotesServerName, 
				"tell " + process + " quit" );
			LogAudit( "Stopped task '" + process + "'" );
			XmlPopup popup = new XmlPopup(
				string.Format( GetLocalString("Stopping"), Request.QueryString["name"] ),
				CreateNotesUrl(new MobileAdminCommand(DisplayServerTasks)) );

			MultipartDocument document = new MultipartDocument();
			document.AddDocument( popup, "text/xml" );
			document.AddDocument( DisplayServerTasks(), "text/xml", 
				CreateNotesUrl(new MobileAdminCommand(DisplayServerTasks)) );
			return document;
		}

		/// <summary>
		/// Reads task names and load file names from the task_ forms in the target server's
		/// domadmin.ntf. For each matching form a scratch document is created, its Form set, and
		/// ComputeWithForm evaluates the form's formulas into Task_name and Task_filename; the
		/// scratch document is never saved.
		/// </summary>
		protected ArrayList GetTaskDetails()
		{
			ArrayList taskDetails = new ArrayList();
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"domadmin.ntf",false);

			Array forms = (Array)db.Forms;
			foreach ( NotesForm form in forms )
			{
				Array aliases = (Array)form.Aliases;
				string name = null;
				if (aliases.Length > 0)
				{
					// The loop keeps only the last alias, so a form is matched by its final alias,
					// or by its name when it has none.
					foreach ( string alias in aliases )
					{
						name = alias;
					}
				}
				else
				{
					name = form.Name;
				}

				if ( name.StartsWith("task_") )
				{
					NotesDocument doc = db.CreateDocument();
					doc.ReplaceItemValue( "Form", form.Name );
					// Both arguments false: data types are not validated and formula errors are
					// not raised.
					doc.ComputeWithForm( false, false );

					ServerTask task = new ServerTask();
					Array things = (Array)doc.GetItemValue( "Task_name" );
					// Only the first value of each item is used.
					task.name = (string)things.GetValue(0);
					things = (Array)doc.GetItemValue( "Task_filename" );
					task.filename = (string)things.GetValue(0);
					taskDetails.Add(task);
				}
			}
			return taskDetails;
		}

		/// <summary>
		/// Lists every task_ form in domadmin.ntf by its Task_name, linking to
		/// DisplayStartTaskDetails with its load file name; the scratch-document evaluation is the
		/// same as in GetTaskDetails.
		/// </summary>
		protected MobileAdminDocument DisplayStartTask()
		{
			XmlList combinedElement = new XmlList(GetLocalString("Start task title"));

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"domadmin.ntf",false);

			Array forms = (Array)db.Forms;
			foreach ( NotesForm form in forms )
			{
				Array aliases = (Array)form.Aliases;
				string name = null;
				if (aliases.Length > 0)
				{
					foreach ( string alias in aliases )
					{
						name = alias;
					}
				}
				else
				{
					name = form.Name;
				}

				if ( name.StartsWith("task_") )
				{
					NotesDocument doc = db.CreateDocument();
					doc.ReplaceItemValue( "Form", form.Name );
					doc.ComputeWithForm( false, false );
					Array things = (Array)doc.GetItemValue( "Task_name" );
					string taskName = (string)things.GetValue(0);
					things = (Array)doc.GetItemValue( "Task_filename" );
					string filename = (string)things.GetValue(0);
					combinedElement.AddItem( taskName, 
						CreateNotesUrl(new MobileAdminCommand(DisplayStartTaskDetails), "filename", 
												filename) );
				}
			}
			combinedElement.AddBack(
					GetLocalString("Back"), 
					CreateNotesUrl( new MobileAdminCommand(DisplayServerTasks) ) );

			return combinedElement;
		}

		/// <summary>
		/// Start page for one task. GET finds the task_ form whose Task_filename matches "filename"
		/// and shows its name, description and a Start submit, plus an advanced-options checkbox
		/// when Task_hasLoadUI is "1". POST either loads the task or shows an options form.
		/// </summary>
		protected MobileAdminDocument DisplayStartTaskDetails()
		{
			string filename = QueryString["filename"];

			if ( IsPost() )
			{
				string advanced = Request.Form[GetLocalString("Select advanced options")];
				// An absent or "false" advanced checkbox loads the task at once, appending any
				// posted Options text: "load <filename> <options>".
				if( advanced == null || advanced == "false" ) // no advanced details
				{
					string options = Request.Form[GetLocalString("Options")];
					this.notesSession.SendConsoleCommand( this.NotesServerName, 
						"load " + filename	+ (options != null ? " " + options : "")	 );
					LogAudit( "Started task '" + filename + "'" );
					XmlPopup popup = new XmlPopup(
						string.Format( GetLocalString("Starting"), filename ),
						CreateNotesUrl(new MobileAdminCommand(DisplayServerTasks)) );

					popup.AddClearCache( CreateNotesUrl( new MobileAdminCommand(DisplayServerTasks) ) );
					return popup;

				}
				else // need to display advanced details
				{
					// The options form has no advanced checkbox, so when it is posted back here
					// the first branch runs with its Options text.
					XmlForm details = new XmlForm(GetLocalString("Advanced options"));
					details.AddTextfield(GetLocalString("Options"), "", false );

					details.AddLink( 
						GetLocalString("Back"), 
						CreateNotesUrl( new MobileAdminCommand(DisplayStartTask), 
							"task", filename, "command", "starttaskdetails" ),
						"cancel" );
					details.AddSubmit( GetLocalString("Start") );
					return details;
				}
			}

			XmlForm document = null; 
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"domadmin.ntf",false);

			Array forms = (Array)db.Forms;
			foreach ( NotesForm form in forms )
			{
				Array aliases = (Array)form.Aliases;
				string name = null;
				if (aliases.Length > 0)
				{
					foreach ( string alias in aliases )
					{
						name = alias;
					}
				}
				else
				{
					name = form.Name;
				}

				if ( name.StartsWith("task_") )
				{
					NotesDocument doc = db.CreateDocument();
					doc.ReplaceItemValue( "Form", form.Name );
					doc.ComputeWithForm( false, false );
					Array things = (Array)doc.GetItemValue( "Task_filename" );
					string filename2 = (string)things.GetValue(0);
					// Every task_ form is evaluated until one with this load file name is found; a
					// later match would overwrite the document built for an earlier one.
					if ( filename2 == filename )
					{
						things = (Array)doc.GetItemValue( "Task_name" );
						string name2 = (string)things.GetValue(0);
						things = (Array)doc.GetItemValue( "Task_description" );
						string description = (string)things.GetValue(0);
						things = (Array)doc.GetItemValue( "Task_hasLoadUI" );
						string hasLoadUI = (string)things.GetValue(0);

						document = new XmlForm(name2);
						document.AddLabel(name2);
						document.AddLabel(description);
						document.AddSubmit("Start");
						document.AddBack( GetLocalString("Back"), 
							CreateNotesUrl( new MobileAdminCommand(DisplayStartTask) ) );
						if ( hasLoadUI == "1")
							document.AddCheckbox( GetLocalString("Select advanced options"), true );
					}
				}
			}
			// Null when no task_ form has this file name.
			return document;
		}
#endregion

		/// <summary>
		/// Returns the raw request body as ASCII text, read in a single Read call sized by the
		/// stream length.
		/// </summary>
		private string ReadInputStream()
		{
			Stream input = Request.InputStream;
			byte[] buffer = new byte[input.Length];
			input.Read( buffer, 0, buffer.Length );
			return System.Text.Encoding.ASCII.GetString(buffer);
		}

		/// <summary>
		/// Console page: GET returns the console view with a welcome text and prompt; POST treats
		/// the whole request body as one console command and returns plain text with the command
		/// echoed, the server's reply and a new "&gt; " prompt.
		/// </summary>
		protected MobileAdminDocument DisplayServerConsole()
		{
			if ( IsPost() )
			{
				string command = ReadInputStream();

				string response = this.notesSession.SendConsoleCommand( this.NotesServerName, 
					command ) as string;

				LogAudit( "Sent console command '" + command + "'" );

				PlainTextDocument document = new PlainTextDocument();
				document.Write( command + "\n");
				document.Write( response + "\n> ");
				return document;
			}
			else
			{
				XmlConsole document = new XmlConsole(
					GetLocalString("Console Title", NotesServerName ),
					GetLocalString("Console Welcome") + "\n> ",
					null, "console.png");
				document.AddLink(GetLocalString("Back"),
					CreateNotesUrl(new MobileAdminCommand(DisplayStatus)), "cancel" );
				return document;
			}
		}

#endregion

		/// <summary>
		/// Analysis menu. The server log title uses the part of NotesServerName before its first
		/// '/', so "Srv1/Acme" shows "Srv1"; a name without '/' makes Substring throw.
		/// </summary>
		protected MobileAdminDocument DisplayAnalysis()
		{
			XmlList document = new XmlList(GetLocalString("Analysis"), false, Request, 40, true, null, "dom_server.png");
			document.AddItem(GetLocalString("Server log", 
					NotesServerName.Substring(0,NotesServerName.IndexOf('/'))),
				CreateNotesUrl( new MobileAdminCommand(DisplayServerLog) ), 
				"dom_cat.png" );
			document.AddItem(GetLocalString("Administration Requests"),
				CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequests) ),
				"dom_cat.png" );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayServer) ), "cancel");

			return document;
		}

		/// <summary>
		/// Lists four log.nsf event categories; each "log" value is the Form name DisplayEvents
		/// searches for.
		/// </summary>
		protected MobileAdminDocument DisplayServerLog()
		{
			XmlList document = new XmlList(GetLocalString("Server log", 
					NotesServerName.Substring(0,NotesServerName.IndexOf('/'))), 
				false, Request, 40, true, null, "dom_directory.png");

			document.AddItem( GetLocalString("Events-Mail Routing" ),
				this.CreateNotesUrl( new MobileAdminCommand(this.DisplayEvents),
				"log", "Mail Routing" ), "event.png" );
			document.AddItem( GetLocalString("Events-Events" ),
				this.CreateNotesUrl( new MobileAdminCommand(this.DisplayEvents),
				"log", "Events" ), "event.png" );
			document.AddItem( GetLocalString("Events-NNTPEvent" ),
				this.CreateNotesUrl( new MobileAdminCommand(this.DisplayEvents),
				"log", "NNTPEvent" ), "event.png" );
			document.AddItem( GetLocalString("Events-Replication" ),
				this.CreateNotesUrl( new MobileAdminCommand(this.DisplayEvents),
				"log", "Replication" ), "event.png" );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayAnalysis) ), "cancel");
			return document;
		}

		/// <summary>
		/// One handler serves three levels chosen by which query values are present: "noteid" shows
		/// one event, else "date" lists the times on that day, else the dates that have events.
		/// </summary>
		protected MobileAdminDocument DisplayEvents()
		{
			string log = Request.QueryString["log"];
			string date = Request.QueryString["date"];
			string noteid = Request.QueryString["noteid"];

			if ( noteid != null )
			{
				return DisplayEvent( log, date, noteid );
			}
			else if ( date != null )
			{
				return DisplayEventTimes( log, date );
			}
			else
			{
				return DisplayEventDates( log );
			}
		}

		/// <summary>
		/// Shows one log.nsf document: its start time, the finish time when one exists, and every
		/// EventList value on its own line.
		/// </summary>
		private MobileAdminDocument DisplayEvent( string log, string date, string noteid )
		{
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"log.nsf",false);

			NotesDocument doc = db.GetDocumentByID(noteid);

			XmlForm document = new XmlForm(GetLocalString("Events-" + log));
			document.AddLabel(GetLocalString("Name"), NotesServerName);
			// StartTime must exist; the first date-time of the array is used.
			NotesDateTime starttime 
				= (NotesDateTime)((object[])doc.GetItemValueDateTimeArray( "StartTime" ))[0];
			string strTime = starttime.LocalTime;
			if ( doc.GetItemValueDateTimeArray( "FinishTime" ) != null )
			{
				NotesDateTime finishtime 
					= (NotesDateTime)((object[])doc.GetItemValueDateTimeArray( "FinishTime" ))[0];
				strTime += " - " + finishtime.LocalTime;
			}
			document.AddLabel(GetLocalString("Time"), strTime );
			object[] arrValues = doc.GetItemValue( "EventList" ) as object[];
			string strValues = "";
			foreach ( object item in arrValues )
			{
				strValues += item.ToString() + "\n";
			}
			document.AddLabel( GetLocalString("Events" ) + "\n" + strValues, "" );
			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayEvents),
				"log", log, "date", date ), "cancel");
			return document;
		}

		/// <summary>
		/// Lists the events of one log form on one day. The full search is filtered in the loop by
		/// comparing each StartTime's DateOnly text with the date string passed from
		/// DisplayEventDates, so both come from the same formatting.
		/// </summary>
		private MobileAdminDocument DisplayEventTimes( string log, string date )
		{
			XmlList document = new XmlList( GetLocalString("Events-" + log) + " - " + date,
				false, Request, 40, true, null, "dom_directory.png" );

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"log.nsf",false);

			NotesDocumentCollection dc 
				= db.Search("Form = \"" + EscapeFormulaString( log ) + "\"", null, 0 ); 

			NotesDocument doc = dc.GetFirstDocument();

			while ( doc != null )
			{
				NotesDateTime starttime 
					= (NotesDateTime)((object[])doc.GetItemValueDateTimeArray( "StartTime" ))[0];

				if ( starttime.DateOnly == date )
				{
					// With a finish time the item shows "start - finish"; otherwise only the start
					// time.
					if ( doc.GetItemValueDateTimeArray( "FinishTime" ) != null )
					{
						NotesDateTime finishtime 
							= (NotesDateTime)((object[])doc.GetItemValueDateTimeArray( "FinishTime" ))[0];
						document.AddItem( starttime.TimeOnly + " - " + finishtime.TimeOnly, 
							CreateNotesUrl( new MobileAdminCommand(DisplayEvents),
							"noteid", doc.NoteID, "date", date, "log", log ), "event.png" );
					}
					else
					{
						document.AddItem( starttime.TimeOnly, 
							CreateNotesUrl( new MobileAdminCommand(DisplayEvents),
							"log", log, "date", date, "noteid", doc.NoteID ), "event.png" );
					}
				}

				doc = dc.GetNextDocument(doc);
			}

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayEvents),
				"log", log ), "cancel");
			return document;
		}

		/// <summary>
		/// Lists the dates of a log form's documents. dupCheck holds the last date added, so only
		/// adjacent equal dates collapse: documents dated A, A, B, A give the items A, B, A.
		/// </summary>
		private MobileAdminDocument DisplayEventDates( string log )
		{
			XmlList document = new XmlList( GetLocalString("Events-" + log),
				false, Request, 40, true, null, "dom_directory.png" );

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"log.nsf",false);

			NotesDocumentCollection dc 
				= db.Search("Form = \"" + EscapeFormulaString( log ) + "\"", null, 0 ); 

			NotesDocument doc = dc.GetFirstDocument();
			string dupCheck = null;
			while ( doc != null )
			{
				NotesDateTime starttime 
					= (NotesDateTime)((object[])doc.GetItemValueDateTimeArray( "StartTime" ))[0];

				if ( starttime.DateOnly != dupCheck )
				{
					document.AddItem( starttime.DateOnly, 
						CreateNotesUrl( new MobileAdminCommand(DisplayEvents),
						"log", log, "date", starttime.DateOnly ), "event.png" );
					dupCheck = starttime.DateOnly;
				}

				doc = dc.GetNextDocument(doc);
			}

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayServerLog) ), "cancel");
			return document;
		}

		/// <summary>
		/// Lists the views of the target server's admin4.nsf. The views aliased PAAByServer or
		/// PAAByAge are folded into one "Pending Approval" item, added once, and views whose names
		/// start with "(" are left out.
		/// </summary>
		protected MobileAdminDocument DisplayAdminRequests()
		{
			XmlList document = new XmlList(GetLocalString("Administration Requests"), true );

			NotesDatabase db 
				= notesSession.GetDatabase(this.NotesServerName,"admin4.nsf",false);

			Array views = (Array)db.Views;
			bool displayAdminPendingApprovalViews = false;
			foreach ( NotesView view in views )
			{
				object[] aliases = (object[])view.Aliases;
				bool skip = false;
				foreach ( string alias in aliases )
				{
					if ( alias == "PAAByServer" || alias == "PAAByAge" )
					{
						if ( !displayAdminPendingApprovalViews )
						{
							document.AddItem( GetLocalString("Pending Approval"), 
								CreateNotesUrl( new MobileAdminCommand(DisplayAdminPendingApprovalViews) ),
								"dom_folder.png" );
							displayAdminPendingApprovalViews = true;
						}
						// A pending-approval view is never listed by its own name here, even when
						// the "(" rule would allow it.
						skip = true;
						break;
					}
				}

				if ( !skip && !view.Name.StartsWith("(") )
				{
					document.AddItem( view.Name, 
						CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestView),
						"view", view.UniversalID ), "event.png" );
				}
			}

			document.AddBack(
				GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayAnalysis) ) );

			return document;
		}

		/// <summary>
		/// Lists only the two pending-approval views, each by a localized label for its alias.
		/// </summary>
		protected MobileAdminDocument DisplayAdminPendingApprovalViews()
		{
			NotesDatabase db 
				= notesSession.GetDatabase(this.NotesServerName,"admin4.nsf",false);

			Array views = (Array)db.Views;
			XmlList document = new XmlList( GetLocalString("Pending Approval"),
				true );

			foreach ( NotesView view in views )
			{
				object[] aliases = (object[])view.Aliases;
				foreach ( string alias in aliases )
				{
					if ( alias == "PAAByServer" )
					{
						document.AddItem( GetLocalString("PAAByServer"), 
							CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestView),
							"view", view.UniversalID ), "event.png" );
						break;
					}
					else if ( alias == "PAAByAge" )
					{
						document.AddItem( GetLocalString("PAAByAge"), 
							CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestView),
							"view", view.UniversalID ), "event.png" );
						break;
					}
				}
			}

			document.AddBack(
				GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequests) ) );
			return document;
		}

		/// <summary>
		/// Linear search of a database's views by UniversalID; null when none matches.
		/// </summary>
		protected NotesView GetNotesView( string databaseName, string viewID )
		{
			NotesDatabase db 
				= notesSession.GetDatabase(this.NotesServerName, databaseName, false);

			Array views = (Array)db.Views;
			foreach ( NotesView view in views )
			{
				if ( view.UniversalID == viewID )
					return view;
			}
			return null;
		}

		/// <summary>
		/// One flag per view column, true for hidden or icon columns; GetAdminRequestEntryName uses
		/// these flags to build entry labels from visible columns only.
		/// </summary>
		protected bool[] GetNotesViewHiddenColumns( NotesView view )
		{
			Array columns = (Array)view.Columns;

			bool[] hiddenColumns = new bool[view.ColumnCount];

			for ( int i = 0; i < hiddenColumns.Length; i++ )
			{
				NotesViewColumn column = (NotesViewColumn)columns.GetValue(i);
				hiddenColumns[i] = column.IsHidden || column.IsIcon;
			}
			return hiddenColumns;
		}

		/// <summary>
		/// Joins the string column values of a category row, each followed by a space; non-string
		/// columns are skipped.
		/// </summary>
		protected string GetAdminRequestCategoryName( NotesViewEntry category )
		{
			object[] cols = category.ColumnValues as object[];

			string categoryName = "";
			foreach ( object column in cols )
			{
				if ( column is string )
					categoryName += (string)column + " ";
			}
			return categoryName;
		}

		/// <summary>
		/// Builds an entry label from its visible columns, starting at the index equal to its
		/// indent level: with indent 1, values ["cat", "Delete", icon] and flags [false, false,
		/// true], the label is "Delete ". A null flag array gives an empty label.
		/// </summary>
		protected string GetAdminRequestEntryName( NotesViewEntry entry, bool[] hiddenColumns )
		{
			string entryName = "";
			object[] cols = entry.ColumnValues as object[];

			for ( int i = entry.IndentLevel; i < cols.Length; i++ )
			{
				if ( hiddenColumns != null && !hiddenColumns[i] )
					entryName += cols[i].ToString() + " ";
			}
			return entryName;
		}

		/// <summary>
		/// Shows the top level of an admin4.nsf view: categories link to
		/// DisplayAdminRequestCategory by their dotted position, documents to
		/// DisplayAdminRequestEntry by UniversalID. The Back link returns to the pending-approval
		/// list for those two views and to the view list otherwise.
		/// </summary>
		protected MobileAdminDocument DisplayAdminRequestView()
		{
			string viewId = QueryString["view"];
			NotesView view = GetNotesView( "admin4.nsf", viewId );
			if ( view != null )
			{
				bool[] hiddenColumns = GetNotesViewHiddenColumns( view );

				NotesViewNavigator nav = null;
				// Navigation is limited to level 0, so deeper entries are reached through the
				// category page.
				nav = view.CreateViewNavMaxLevel(0, 40);

				XmlList document = new XmlList( view.Name );

				object[] aliases = view.Aliases as object[];
				bool displayedBack = false;
				foreach ( string alias in aliases )
				{
					if ( alias == "PAAByAge" || alias == "PAAByServer" )
					{
						document.AddBack( 
							GetLocalString("Back"), 
							CreateNotesUrl( new MobileAdminCommand(DisplayAdminPendingApprovalViews) ) );
						displayedBack = true;
					}
				}
				if ( !displayedBack )
				{
					document.AddBack( 
						GetLocalString("Back"), 
							CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequests) ) );
				}

				NotesViewEntry entry = nav.GetFirst();
				while ( entry != null )
				{
					int indent = entry.IndentLevel;
					if ( indent == 0 )
					{
						if ( entry.IsCategory )
						{
							document.AddItem( GetAdminRequestCategoryName( entry ),
								CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestCategory),
									"view", viewId,
									"cat", entry.GetPosition(".") ) );
						} 
						else
						{
							document.AddItem( GetAdminRequestEntryName( entry, hiddenColumns ),
								CreateNotesUrl( new MobileAdminCommand(
									DisplayAdminRequestEntry), 
									"view", viewId, "entry", entry.UniversalID ) );
						}
					}
					entry = nav.GetNext(entry);
				}
				return document;
			}
			else
			{
				this.StatusCode = 400;
				return new XmlPopup("Unexpected error: Couldn't find view");
			}
		}

		/// <summary>
		/// Applies the posted command to the admin request "adminreq": "approve" approves it, any
		/// other value rejects it. The answer pairs the popup with a refreshed copy of the view,
		/// which reads the same "view" query value from this request.
		/// </summary>
		protected MobileAdminDocument DoApproveRejectAdminRequest()
		{
			string adminReq = QueryString["adminreq"];
			string view = QueryString["view"];
			string cat = QueryString["cat"];

			string cmd = Form["command"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"admin4.nsf",false);
			NotesDocument doc = db.GetDocumentByUNID( adminReq );

			// The action description and server display text are read before the request is
			// changed, for the audit line.
			string proxyAction = GetFirstItemValue( doc, "ProxyAction" );
			string proxyActionDesc = GetLocalString( "Proxy Action " + proxyAction );
			string serverNameDesc = GetFirstItemValue( doc, "ProxyServerDisplay");
			XmlPopup popup = null;
			string backUrl = "";
			backUrl = CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestView),
				"view", view );

			if ( cmd == "approve" )
			{
				ApproveAdminRequest( doc );
				LogAudit( "Approved admin request '" + proxyActionDesc + "' on server(s) '" + serverNameDesc + "'" );
				popup = new XmlPopup(
					GetLocalString("Approved Admin Request"),
					backUrl );
			}
			else
			{
				RejectAdminRequest( doc );
				LogAudit( "Rejected admin request '" + proxyActionDesc + "' on server(s) '" + serverNameDesc + "'" );
				popup = new XmlPopup(
					GetLocalString("Rejected Admin Request"),
					null );
			}

			MultipartDocument document = new MultipartDocument();
			document.AddDocument( popup, "text/xml" );
			document.AddDocument( DisplayAdminRequestView(), "text/xml", 
				backUrl );

			return document;
		}

		/// <summary>
		/// Marks a request approved before the matching approval call: removes $NoPurge, sets
		/// ApprovalFlag to "1" and saves.
		/// </summary>
		private bool PrepareAdminRequestForApproval( NotesDocument doc )
		{
			doc.RemoveItem( "$NoPurge" );
			SetItemValue( doc, "ApprovalFlag", "1" );
			return doc.Save( true, true, true );
		}

		/// <summary>
		/// Marks a request rejected: sets ApprovalFlag to "0" and RejectedBy to the session's user,
		/// removes $Sig_Action_Information, and saves.
		/// </summary>
		private bool RejectAdminRequest( NotesDocument doc )
		{
			SetItemValue( doc, "ApprovalFlag", "0" );
			SetItemValue( doc, "RejectedBy", notesSession.UserName );
			doc.RemoveItem( "$Sig_Action_Information" );
			
			return doc.Save( true, true, true );
		}

		/// <summary>
		/// Dispatches approval on the request's numeric ProxyAction; a non-numeric value makes
		/// int.Parse throw, and an action not listed here leaves the request untouched. Every
		/// handled case prepares the document first so the saved approval flag is in place before
		/// the administration process call.
		/// </summary>
		private void ApproveAdminRequest( NotesDocument doc )
		{
			int action = int.Parse(GetFirstItemValue( doc, "ProxyAction" ));
			NotesAdministrationProcess procs 
				= this.notesSession.CreateAdministrationProcess(this.NotesServerName);
			switch(action) 
			{
				case PROXY_REQUEST_DELETE_RESOURCE:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveResourceDeletion(doc.NoteID);
					break;
				case PROXY_REQUEST_RETRACT_NAME_CHANGE:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveNameChangeRetraction(doc.NoteID);
					break;
				case PROXY_REQUEST_DELETE_MAIL_FILE:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveMailFileDeletion(doc.NoteID);
					break;
				case PROXY_REQUEST_DELETE_REPLICA:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveReplicaDeletion(doc.NoteID);
					break;
				case PROXY_REQUEST_DELETE_DESIGN_ELEMENTS:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveDesignElementDeletion(doc.NoteID);
					break;
				case PROXY_DELETE_PERSON_IN_DIRECTORY:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveDeletePersonInDirectory(doc.NoteID);
					break;
				case PROXY_DELETE_SERVER_IN_DIRECTORY:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveDeleteServerInDirectory(doc.NoteID);
					break;
				case PROXY_RENAME_PERSON_IN_DIRECTORY:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveRenamePersonInDirectory(doc.NoteID);
					break;
				case PROXY_RENAME_SERVER_IN_DIRECTORY:
					PrepareAdminRequestForApproval(doc);
					procs.ApproveRenameServerInDirectory(doc.NoteID);
					break;
			}
		}


		/// <summary>
		/// Shows the direct children of one category, found by walking categories until the one
		/// whose dotted position equals "cat". Child categories link one level deeper with this
		/// category as "parent"; documents link to the entry page.
		/// </summary>
		protected MobileAdminDocument DisplayAdminRequestCategory()
		{
			string viewId = QueryString["view"];
			string catId = QueryString["cat"];
			string parentCatId = QueryString["parent"];
			NotesView view = GetNotesView( "admin4.nsf", viewId );
			if ( view != null )
			{
				NotesViewNavigator nav = null;
				nav = view.CreateViewNav(40);

				NotesViewEntry entry = nav.GetFirst();
				while ( entry != null )
				{
					if ( entry.IsCategory && entry.GetPosition(".") == catId )
					{
						bool[] hiddenColumns = GetNotesViewHiddenColumns( view );

						XmlList document = new XmlList( view.Name + "\\" + GetAdminRequestCategoryName( entry ) );

						// The navigator is replaced with one over this category's descendants; the
						// indent check below keeps only the next level.
						nav = view.CreateViewNavFromChildren(entry, 40);

						NotesViewEntry entry2 = nav.GetFirst();
						while ( entry2 != null )
						{
							if ( entry2.IndentLevel == entry.IndentLevel + 1 )
							{
								if ( entry2.IsCategory )
								{
									document.AddItem( GetAdminRequestCategoryName( entry2 ),
										CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestCategory),
										"view", viewId,
										"cat", entry2.GetPosition("."),
										"parent", catId ) );
								} 
								else
								{
									document.AddItem( GetAdminRequestEntryName( entry2, hiddenColumns ),
										CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestEntry), 
											"view", viewId, "entry", entry2.UniversalID, "parent", catId ) );
								}
							}
							entry2 = nav.GetNext(entry2);
						}

						// Back goes to the parent category when one was passed, else to the top of
						// the view.
						if ( parentCatId != null )
						{
							document.AddBack( 
								GetLocalString("Back"), 
								CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestCategory),
								"view", viewId,
								"cat", parentCatId ) );
						}
						else
						{
							document.AddBack( 
								GetLocalString("Back"), 
								CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestView),
								"view", viewId ) );
						}

						return document;
					}
					entry = nav.GetNextCategory(entry);
				}
			}
			this.StatusCode = 400;
			return new XmlPopup("Unexpected error: Couldn't find view");
		}

		/// <summary>
		/// Shows one admin4.nsf document found by UniversalID among the view's documents, with a
		/// form chosen by its Form item. For an AdminRequest still holding $NoPurge and carrying
		/// one of the nine known actions, approve and reject buttons post to
		/// DoApproveRejectAdminRequest.
		/// </summary>
		protected MobileAdminDocument DisplayAdminRequestEntry()
		{
			string viewId = QueryString["view"];
			string entryId = QueryString["entry"];
			string parentCatId = QueryString["parent"];
			string parentEntryId = QueryString["parentEntry"];
			NotesView view = GetNotesView( "admin4.nsf", viewId );
			if ( view != null )
			{
				NotesViewNavigator nav = null;
				nav = view.CreateViewNav(40);
				NotesViewEntry entry = nav.GetFirstDocument();

				while ( entry != null )
				{
					if ( entry.UniversalID == entryId )
					{
						XmlForm document = null;

						NotesDocument subEntry = entry.Document;
						string form = GetFirstItemValue( subEntry, "Form" );
						switch ( form )
						{
							case "AdminRequest":
								document = new XmlForm( GetLocalString("Admin Request Form") );
								document.AddLabel( GetLocalString("Admin Request Form") );
								string action = GetFirstItemValue( subEntry, "ProxyAction" );
								document.AddLabel( GetLocalString("Proxy Action"), 
									GetLocalString( "Proxy Action " + action ));
								string serverNameDesc = GetFirstItemValue( subEntry, "ProxyServerDisplay");
								// "*" in ProxyServerDisplay is shown as a localized label;
								// otherwise the ProxyServer item is shown instead of the display
								// text.
								if ( serverNameDesc == "*" )
									serverNameDesc = GetLocalString( "Administration Server For The Domino Directory" );
								else
									serverNameDesc = GetFirstItemValue( subEntry, "ProxyServer");
								document.AddLabel( GetLocalString("Admin Request Servers To Perform Action"), 
									serverNameDesc);
								document.AddLabel( GetLocalString("Admin Request Names To Perform Action On"), 
									GetItemValue( subEntry, "ProxyNameList"));
								document.AddLabel( GetLocalString("Admin Request Requested By"), 
									GetItemValue( subEntry, "ProxyAuthor"));
								document.AddLabel( GetLocalString("Admin Request Name Of Process"), 
									GetItemValue( subEntry, "ProxyProcess"));

								int actionInt = int.Parse(GetFirstItemValue( subEntry, "ProxyAction" ));

								string approveDesc = "";
								string rejectDesc = "";
								// Buttons are offered only while $NoPurge is present;
								// PrepareAdminRequestForApproval removes it, so an approved
								// request shows no buttons afterwards.
								if ( subEntry.HasItem( "$NoPurge" ) )
								{
									switch (actionInt) 
									{
										case PROXY_REQUEST_DELETE_RESOURCE:
											approveDesc = GetLocalString( "Approve Resource Deletion" );
											rejectDesc = GetLocalString( "Reject Resource Deletion" );
											break;
										case PROXY_REQUEST_RETRACT_NAME_CHANGE:
											approveDesc = GetLocalString( "Approve Revert Name Change" );
											rejectDesc = GetLocalString( "Reject Revert Name Change" );
											break;
										case PROXY_REQUEST_DELETE_MAIL_FILE:
											approveDesc = GetLocalString( "Approve Mail File Deletion" );
											rejectDesc = GetLocalString( "Reject Mail File Deletion" );
											break;
										case PROXY_REQUEST_DELETE_REPLICA:
											approveDesc = GetLocalString( "Approve Replica Deletion" );
											rejectDesc = GetLocalString( "Reject Replica Deletion" );
											break;
										case PROXY_REQUEST_DELETE_DESIGN_ELEMENTS:
											approveDesc = GetLocalString( "Approve Deletion Of Private Design Elements" );
											rejectDesc = GetLocalString( "Reject Deletion Of Private Design Elements" );
											break;
										case PROXY_DELETE_PERSON_IN_DIRECTORY:
											approveDesc = GetLocalString( "Approve Delete Person In Domino Directory" );
											rejectDesc = GetLocalString( "Reject Delete Person In Domino Directory" );
											break;
										case PROXY_DELETE_SERVER_IN_DIRECTORY:
											approveDesc = GetLocalString( "Approve Delete Server In Domino Directory" );
											rejectDesc = GetLocalString( "Reject Delete Server In Domino Directory" );
											break;
										case PROXY_RENAME_PERSON_IN_DIRECTORY:
											approveDesc = GetLocalString( "Approve Rename Person In Domino Directory" );
											rejectDesc = GetLocalString( "Reject Rename Person In Domino Directory" );
											break;
										case PROXY_RENAME_SERVER_IN_DIRECTORY:
											approveDesc = GetLocalString( "Approve Rename Server In Domino Directory" );
											rejectDesc = GetLocalString( "Reject Rename Server In Domino Directory" );
											break;
										default:
											approveDesc = null;
											rejectDesc = null;
											break;
									}
									if ( approveDesc != null )
									{
										document.AddPost(
											approveDesc,
											CreateNotesUrl( new MobileAdminCommand(DoApproveRejectAdminRequest), 
												"adminreq", subEntry.UniversalID, 
												"view", viewId,
												"cat", parentCatId ),
											"command=approve",
											GetLocalString("Approve Confirm") );
									}
									if ( rejectDesc != null )
									{
										document.AddPost(
											rejectDesc,
											CreateNotesUrl( new MobileAdminCommand(DoApproveRejectAdminRequest), 
												"adminreq", subEntry.UniversalID,
												"view", viewId,
												"cat", parentCatId ),
											"command=reject",
											GetLocalString("Reject Confirm"));
									}
								}
								break;
							case "AdminLog":
								document = new XmlForm( GetLocalString("Admin Log Form") );
								document.AddLabel( GetLocalString("Admin Log Form") );
								string action2 = GetFirstItemValue( subEntry, "ProxyAction" );
								document.AddLabel( GetLocalString("Proxy Action"), 
									GetLocalString( "Proxy Action " + action2 ));
								break;
							case "CCS Modification Request":
								document = new XmlForm( GetLocalString("CCS Modification Request Form") );
								break;
							case "Certificate Request":
								document = new XmlForm( GetLocalString("Certificate Request Form", "New", "Someone" ) );
								break;
							case "Cross Domain Configuration":
								document = new XmlForm( GetLocalString("Cross Domain Configuration Form") );
								break;
							case "Enrollment Request":
								document = new XmlForm( GetLocalString("Enrollment Request Form") );
								break;
							case "Revocation Request":
								document = new XmlForm( GetLocalString("Revocation Request Form") );
								break;
						}

						// Entries with response documents get a link to list them.
						if ( entry.ChildCount > 0 )
						{
							document.AddLink( GetLocalString("Log Subentries"),
								CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestLogEntries),
								"view", viewId, "entry", entry.UniversalID ) );
						}

						// Back returns to the log-entry list when the entry was opened from one,
						// else to the view.
						if ( parentEntryId != null )
						{
							document.AddBack(GetLocalString("Back"), 
								CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestLogEntries), 
									"view", viewId, "entry", parentEntryId ) );
						}
						else 
						{
							document.AddBack(GetLocalString("Back"), 
								CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestView), 
									"view", viewId ) );
						}
						return document;
					}
					entry = nav.GetNextDocument(entry);
				}
			}
			this.StatusCode = 400;
			return new XmlPopup("Unexpected error: Couldn't find view entry");
		}

		/// <summary>
		/// Lists the response documents of one admin4.nsf entry, each linking back to the entry
		/// page with this entry as "parentEntry".
		/// </summary>
		protected MobileAdminDocument DisplayAdminRequestLogEntries()
		{
			string viewId = QueryString["view"];
			string entryId = QueryString["entry"];

			NotesView view = GetNotesView( "admin4.nsf", viewId );

			if ( view != null )
			{
				bool[] hiddenColumns = GetNotesViewHiddenColumns( view );

				NotesViewNavigator nav = null;
				nav = view.CreateViewNav(40);
				NotesViewEntry entry = nav.GetFirstDocument();

				while ( entry != null )
				{
					if ( entry.UniversalID == entryId )
					{
						XmlList document = new XmlList( GetLocalString("Log Subentries Title") );

						nav = view.CreateViewNavFromChildren(entry, 40);
						NotesViewEntry entry2 = nav.GetFirstDocument();
						while ( entry2 != null )
						{
							document.AddItem( GetAdminRequestEntryName( entry2, hiddenColumns ),
								CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestEntry), 
									"view", viewId, "entry", entry2.UniversalID, 
									"parentEntry", entry.UniversalID ) );
							entry2 = nav.GetNextDocument(entry2);
						}

						document.AddBack(GetLocalString("Back"), 
							CreateNotesUrl( new MobileAdminCommand(DisplayAdminRequestEntry), 
								"view", viewId, "entry", entryId ) );
						return document;
					}
					entry = nav.GetNextDocument(entry);
				}
			}
			this.StatusCode = 400;
			return new XmlPopup("Unexpected error: Couldn't find view entry");
		}

#region - DisplayMessaging
		/// <summary>
		/// Lists the target server's mailbox files. The first ServerConfig document in names.nsf
		/// gives Mail_Number_Of_Mailboxes; more than one mailbox lists mail1.box up to mailN.box,
		/// so 3 gives mail1.box, mail2.box and mail3.box, while 0 or 1 gives mail.box.
		/// </summary>
		protected MobileAdminDocument DisplayMessaging()
		{
			int boxes = 0;

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocumentCollection dColl 
				= db.Search("Form = \"ServerConfig\"", null, 0 ); 

			NotesDocument doc = dColl.GetFirstDocument();

			// Without a ServerConfig document the page is replaced by a 400 popup.
			if ( doc == null )
			{
				LogAudit( "DisplayMessaging: ServerConfig did not open", MobileAdminSettings.LogLevelEnum.Debug );
				this.StatusCode = 400;
				return new XmlPopup( GetLocalString("Could not find ServerConfig") );
			}

			LogAudit( "DisplayMessaging: ServerConfig Opened" );
			
			object results = doc.GetItemValue( "Mail_Number_Of_Mailboxes" );
			if ( results != null )
			{
				object[] arrayResult = (object[])results;
				if ( arrayResult.Length > 0 && arrayResult[0].ToString().Length > 0 )
				{
					// A non-numeric first value makes int.Parse throw.
					boxes = int.Parse(arrayResult[0].ToString());
					LogAudit( String.Format("DisplayMessaging: ServerConfig Mail_Number_Of_Mailboxes:{0}", boxes ), MobileAdminSettings.LogLevelEnum.Debug );
				}
				else
				{
					// The diagnostic lines read arrayResult[0], which throws when the array is
					// empty, so they are wrapped to log that failure instead.
					try
					{
						LogAudit( String.Format("Could not parse Mail_Number_Of_Mailboxes, aobject.length:{0}, aobject[0].ToString().Length:{1}", arrayResult.Length, arrayResult[0].ToString().Length ), MobileAdminSettings.LogLevelEnum.Debug );
						LogAudit( String.Format("aobject[0].ToString():'{0}'", arrayResult[0].ToString() ), MobileAdminSettings.LogLevelEnum.Debug );
					}
					catch(Exception e)
					{
						LogAudit( String.Format("DisplayMessaging: Exception:{0}", e.Message), MobileAdminSettings.LogLevelEnum.Debug );
					}
				}
			}
			else
			{
				LogAudit( "DisplayMessaging: could not GetItemValue Mail_Number_Of_Mailboxes" );
			}

			LogAudit( String.Format("DisplayMessaging: ServerConfig Mail_Number_Of_Mailboxes:{0}", boxes), MobileAdminSettings.LogLevelEnum.Debug );

			XmlList document = new XmlList(GetLocalString("Messaging..."), false, Request, 40, true, null, "dom_messaging.png");

			if ( boxes > 1 )
			{
				for ( int i = 0; i < boxes; i++ )
				{
					string mailboxPath = "mail" + (i+1) + ".box";
					// The mailbox label uses the server name before its first '/', as on the
					// analysis page.
					document.AddItem( GetLocalString("Server Mailbox", NotesServerName.Substring(0,NotesServerName.IndexOf("/")),
						mailboxPath ), 
							CreateNotesUrl( new MobileAdminCommand(DisplayMailbox),
							"mailbox", mailboxPath ),
							"mailbox.png" );
				}
			}
			else
			{
				string mailboxPath = "mail.box";
				document.AddItem( GetLocalString("Server Mailbox", NotesServerName.Substring(0,NotesServerName.IndexOf("/")),
															   mailboxPath ), 
						CreateNotesUrl( new MobileAdminCommand(DisplayMailbox),
						"mailbox", mailboxPath ),
						"mailbox.png" );
			}

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayNotesServer) ), "cancel");

			return document;
		}

		/// <summary>
		/// Lists every document in one mailbox file as "posted time - From - SendTo", or "From -
		/// SendTo" when there is no PostedDate, each linking to the message page.
		/// </summary>
		protected MobileAdminDocument DisplayMailbox()
		{
			string mailboxpath = Request.QueryString["mailbox"];
			XmlList document = new XmlList( 
				GetLocalString("Server Mailbox", 
						NotesServerName.Substring(0,NotesServerName.IndexOf("/")),
						mailboxpath ), 
						false, Request, 40, true, null,
				"mailbox.png" );

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,mailboxpath,false);
			if ( db == null )
			{
				Response.StatusCode = 400;
				XmlPopup popup = new XmlPopup(
					GetLocalString("Could not open mailbox", mailboxpath) );
				return popup;
			}

			NotesDocumentCollection ndc = db.AllDocuments;

			NotesDocument doc = ndc.GetFirstDocument();

			while ( doc != null )
			{
				object[] interm = doc.GetItemValueDateTimeArray( "PostedDate" ) as object[];
				if ( interm != null && interm.Length > 0  && (NotesDateTime)interm[0] != null )
				{
					NotesDateTime notesDateTime = (NotesDateTime)interm[0];
					string from = GetItemValue( doc, "From" );
					string to = GetItemValue( doc, "SendTo" );

					document.AddItem( 
						notesDateTime.LocalTime + " - " +
						from + " - " + to,
						CreateNotesUrl( new MobileAdminCommand(DisplayMailboxMessage),
							"mailbox", mailboxpath,
							"noteid", doc.NoteID ) );
				}
				else
				{
					string from = GetItemValue( doc, "From" );
					string to = GetItemValue( doc, "SendTo" );

					document.AddItem( 
						from + " - " + to,
						CreateNotesUrl( new MobileAdminCommand(DisplayMailboxMessage),
						"mailbox", mailboxpath,
						"noteid", doc.NoteID ) );
				}

				doc = ndc.GetNextDocument(doc);
			}

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayMessaging) ), "cancel");

			return document;
		}

		/// <summary>
		/// Shows From, recipients, subject and posted date of one mailbox message, with a delete
		/// action; a missing note ID gives a 400 popup.
		/// </summary>
		protected MobileAdminDocument DisplayMailboxMessage()
		{
			string mailboxpath = Request.QueryString["mailbox"];
			string noteid = Request.QueryString["noteid"];
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,mailboxpath,false);

			NotesDocument doc = db.GetDocumentByID(noteid);
			if (doc == null)
			{
				Response.StatusCode = 400;
				string message = GetLocalString("Could not find message", noteid);
				XmlPopup popup = new XmlPopup(
					message );
				return popup;
			}

			XmlForm document = new XmlForm(GetLocalString("MailMessage Title"));

			document.AddLabel(GetLocalString("From"),
					GetItemValue( doc, "From" ));

			document.AddLabel(GetLocalString("Recipients"),
					GetItemValue( doc, "SendTo" ));
			document.AddLabel(GetLocalString("Subject"),
					GetItemValue( doc, "Subject" ));

			object[] dateItems = doc.GetItemValueDateTimeArray( "PostedDate" ) as object[];

			if ( dateItems != null && dateItems.Length > 0  && (NotesDateTime)dateItems[0] != null )
				document.AddLabel(GetLocalString("Date"),
					((NotesDateTime)dateItems[0]).LocalTime );

			document.AddPost(
				GetLocalString("Delete"),
				CreateNotesUrl( new MobileAdminCommand(DeleteMailboxMessage),
				"mailbox", mailboxpath, "noteid", doc.NoteID ),
				"command=delete",
				GetLocalString("Confirm Delete") );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayMailbox),
				"mailbox", mailboxpath ), "cancel");

			return document;
		}

		/// <summary>
		/// Deletes one mailbox message. Remove(true) returns whether the deletion happened, and
		/// either way the mailbox list is cleared from the client cache.
		/// </summary>
		protected MobileAdminDocument DeleteMailboxMessage()
		{
			string mailboxpath = Request.QueryString["mailbox"];
			string noteid = Request.QueryString["noteid"];

			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,mailboxpath,false);

			NotesDocument doc = db.GetDocumentByID(noteid);
			if (doc == null)
			{
				Response.StatusCode = 400;
				string message = GetLocalString("Could not find message", noteid);
				XmlPopup popup = new XmlPopup(
					message );
				return popup;
			}
			
			if ( doc.Remove( true ) )
			{
				LogAudit( "Deleted mail message" );
				XmlPopup popup = new XmlPopup(
					GetLocalString("Deleted Message"),
					CreateNotesUrl( new MobileAdminCommand(DisplayMailbox),
					"mailbox", mailboxpath ) );
				popup.AddClearCache(
					CreateNotesUrl( new MobileAdminCommand(DisplayMailbox),
					"mailbox", mailboxpath ) );
				return popup;
			}
			else
			{
				XmlPopup popup = new XmlPopup(
					GetLocalString("Error Deleting Message"),
					CreateNotesUrl( new MobileAdminCommand(DisplayMailbox),
						"mailbox", mailboxpath ));
					popup.AddClearCache(
						CreateNotesUrl( new MobileAdminCommand(DisplayMailbox),
						"mailbox", mailboxpath ));
				return popup;
			}
		}

#endregion

		/// <summary>
		/// Configuration menu with a single entry for server documents.
		/// </summary>
		protected MobileAdminDocument DisplayConfiguration()
		{
			XmlList document = new XmlList(GetLocalString("Configuration"), false, Request, 40, true, null, "dom_conf.png");
			document.AddItem(GetLocalString("Server"),
				CreateNotesUrl( new MobileAdminCommand(DisplayConfigurationServer) ), "dom_server.png" );

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayNotesServer) ), "cancel");

			return document;
		}

		/// <summary>
		/// Offers the current server's document when one is found by name, and always the list of
		/// all server documents.
		/// </summary>
		protected MobileAdminDocument DisplayConfigurationServer()
		{
			XmlList document = new XmlList(GetLocalString("Server"), false, Request, 40, true, null, "dom_server.png");
			string currentServerDocID = getCurrentServerDocumentID();
			if ( currentServerDocID != null )
			{
				document.AddItem(
					GetLocalString("Current Server Document" ), 
					CreateNotesUrl( new MobileAdminCommand(DisplayServerDocument),
					"noteid", currentServerDocID ), 
					"dom_conf.png" );
			}

			document.AddItem(GetLocalString("All Server Documents"),
				CreateNotesUrl(new MobileAdminCommand(DisplayAllServerDocuments) ), 
				"event.png" );
			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayConfiguration) ), "cancel");

			return document;
		}

		/// <summary>
		/// Lists every non-conflict Server document in the target names.nsf by its short server
		/// name.
		/// </summary>
		protected MobileAdminDocument DisplayAllServerDocuments()
		{
			XmlList document = new XmlList( GetLocalString("All Server Documents"), 
				true, Request, 40, true, null, "event.png" );

			NotesDatabase db 
				= notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocumentCollection dColl 
				= db.Search("Form = \"Server\"", null, 0 ); 

			NotesDocument doc = dColl.GetFirstDocument();
			while ( doc != null )
			{
				if ( !doc.HasItem( "$Conflict" ) ) 
				{
					document.AddItem( GetItemValue( doc, "ServerName" ), 
						CreateNotesUrl( new MobileAdminCommand(DisplayServerDocument),
						"noteid", doc.NoteID ), "dom_conf.png" );
				}

				doc = dColl.GetNextDocument(doc);
			}

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl( new MobileAdminCommand(DisplayConfigurationServer) ), "cancel");
			return document;
		}

		/// <summary>
		/// Returns the note ID of the first non-conflict Server document whose GetItemValue
		/// ServerName equals NotesServerName exactly, or null. The comparison works because
		/// "nserver" was itself taken from GetItemValue of ServerName on the home page, so both
		/// sides have the same shortened form.
		/// </summary>
		private string getCurrentServerDocumentID()
		{
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			
			NotesDocumentCollection dColl 
				= db.Search("Form = \"Server\"", null, 0 ); 

			NotesDocument doc = dColl.GetFirstDocument();
			while ( doc != null )
			{
				if ( !doc.HasItem( "$Conflict" ) 
					&& GetItemValue( doc, "ServerName" ) == NotesServerName )
				{
					return doc.NoteID;
				}

				doc = dColl.GetNextDocument(doc);
			}

			return null;
		}

		/// <summary>
		/// Edit form for a Server document, located by "noteid". The routing checkboxes reflect
		/// whether each task name is present in the Tasks item, compared case-insensitively.
		/// </summary>
		protected MobileAdminDocument DisplayServerDocument()
		{
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			string noteid = Request.QueryString["noteid"];
			NotesDocument doc = db.GetDocumentByID( noteid );

			XmlForm document = new XmlForm(
				GetLocalString("Server Document Title", 
						GetItemValue( doc, "ServerName" )));

			document.AddTextfield(
				GetLocalString("Server name"), 
				GetItemValue( doc, "ServerName" ), 
				true );
			document.AddTextfield(
				GetLocalString("Server title"), 
				GetItemValue( doc, "ServerTitle" ), 
				false );
			document.AddTextfield(
				GetLocalString("Domain name"), 
				GetItemValue( doc, "Domain" ), 
				false );
			document.AddTextfield(
				GetLocalString("Fully qualified Internet host name"), 
				GetItemValue( doc, "SMTPFullHostDomain" ), 
				false );
			document.AddLabel(
				GetLocalString("Cluster name"), 
				GetItemValue( doc, "ClusterName" ) );
			document.AddCheckbox(
				GetLocalString("Load Internet configurations from ServerInternet Sites documents"), 
				GetItemValue( doc, "LdlSite" ) == "1" );
			// FormulaTimeout's first value must parse as an integer; otherwise int.Parse throws.
			document.AddNumeric(
				GetLocalString("Maximum formula execution time"), 
				int.Parse(((object[])doc.GetItemValue( "FormulaTimeout" ))[0].ToString()), true );
			document.AddLabel(
				GetLocalString("Server build number"), 
				GetItemValue( doc, "ServerBuildNumber" ) );
			document.AddCheckbox(
				GetLocalString("Mail Routing task"), 
				IndexOf((object[])doc.GetItemValue( "Tasks" ), 
							"Mail Routing" ) >= 0 );
			document.AddCheckbox(
				GetLocalString("X400 Mail Routing task"), 
				IndexOf((object[])doc.GetItemValue( "Tasks" ), 
							"X400 Mail Routing" ) >= 0 );
			document.AddCheckbox(
				GetLocalString("SMTP Mail Routing task"), 
				IndexOf((object[])doc.GetItemValue( "Tasks" ), 
							"SMTP Mail Routing" ) >= 0 );
			document.AddCheckbox(
				GetLocalString("ccMail Routing task"), 
				IndexOf((object[])doc.GetItemValue( "Tasks" ), 
							"ccMail Routing" ) >= 0 );
			document.AddCheckbox(
				GetLocalString("SMTP listener task"), 
				GetItemValue( doc, "SMTPListenerEnabled" ) == "1" );
			document.AddTextfield(
				GetLocalString("Servers phone number(s)"), 
				GetItemValue( doc, "ServerPhoneNumber" ), 
				false );
			document.AddLabel(
				GetLocalString("CPU count"), 
				GetItemValue( doc, "ServerCPUCount" ) );
			document.AddLabel(
				GetLocalString("Operating system"), 
				GetItemValue( doc, "ServerPlatform" ) );
			document.AddCheckbox(
				GetLocalString("Is this a Sametime server"), 
				GetItemValue( doc, "Sametime" ) == "1" );

			document.AddLink( 
				GetLocalString("Security"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayServerDocumentSecurity),
				"noteid", noteid ));

			document.AddSubmit(GetLocalString("Save"), 
				CreateNotesUrl(new MobileAdminCommand(SaveServerDocument),
				"noteid", noteid ));

			// Back returns to the configuration page when this is the current server's document,
			// else to the all-documents list; this costs a second search of names.nsf.
			if ( getCurrentServerDocumentID() == noteid )
			{
				document.AddLink(GetLocalString("Back"), 
					CreateNotesUrl(new MobileAdminCommand(DisplayConfigurationServer) ), "cancel");
			}
			else
			{
				document.AddLink(GetLocalString("Back"), 
					CreateNotesUrl(new MobileAdminCommand(DisplayAllServerDocuments) ), "cancel");
			}
			return document;
		}

		/// <summary>
		/// Saves the Server document fields. FormulaTimeout is stored as a number, and Tasks is
		/// replaced by exactly the checked routing task names, so any other values in that item are
		/// not kept.
		/// </summary>
		protected MobileAdminDocument SaveServerDocument()
		{
			string noteid = Request.QueryString["noteid"];
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			NotesDocument doc = db.GetDocumentByID( noteid );

			SetItemValue( doc, "ServerName", Request.Form[GetLocalString("Server name")] );
			SetItemValue( doc, "ServerTitle", Request.Form[GetLocalString("Server title")] );
			SetItemValue( doc, "Domain", Request.Form[GetLocalString("Domain name")] );
			SetItemValue( doc, "SMTPFullHostDomain", Request.Form[GetLocalString("Fully qualified Internet host name")] );
			SetItemValue( doc, "LdlSite", Request.Form[GetLocalString("Load Internet configurations from ServerInternet Sites documents")] == "true" ? "1" : "0" );
			// A non-numeric posted timeout makes int.Parse throw.
			SetItemValue( doc, "FormulaTimeout", int.Parse(Request.Form[GetLocalString("Maximum formula execution time")] ));
			System.Collections.ArrayList values = new ArrayList();
			if ( Request.Form[GetLocalString("Mail Routing task")] == "true" )
				values.Add( "Mail Routing" );
			if ( Request.Form[GetLocalString("X400 Mail Routing task")] == "true" )
				values.Add( "X400 Mail Routing" );
			if ( Request.Form[GetLocalString("SMTP Mail Routing task")] == "true" )
				values.Add( "SMTP Mail Routing" );
			if ( Request.Form[GetLocalString("ccMail Routing task")] == "true" )
				values.Add( "ccMail Routing" );
			// An array value always passes SetItemValue's change test, so Tasks is rewritten on
			// every save.
			SetItemValue( doc, "Tasks", values.ToArray() );
			SetItemValue( doc, "SMTPListenerEnabled", Request.Form[GetLocalString("SMTP listener task")] == "true" ? "1" : "0" );
			SetItemValue( doc, "ServerPhoneNumber", Request.Form[GetLocalString("Servers phone number(s)")] );
			SetItemValue( doc, "Sametime", Request.Form[GetLocalString("Is this a Sametime server")] == "true" ? "1" : "0" );

			doc.Save( true, true, true );

			LogAudit( "Edited server document for '" + Request.Form[GetLocalString("Server name")] + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Saved Server Document"),
				CreateNotesUrl(new MobileAdminCommand(DisplayServerDocument),
					"noteid", doc.NoteID ));
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayServerDocument),
					"noteid", doc.NoteID ));

			return popup;
		}

		/// <summary>
		/// Security tab of a server document: each access list is shown as ';'-joined short names
		/// for editing.
		/// </summary>
		protected MobileAdminDocument DisplayServerDocumentSecurity()
		{
			string noteid = Request.QueryString["noteid"];
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			NotesDocument doc = db.GetDocumentByID( noteid );

			XmlForm document = new XmlForm(
				GetLocalString("Server Document Title", 
				GetItemValue( doc, "ServerName" )));

			document.AddTextfield(
				GetLocalString("Full Access administrators"), 
				GetItemValue( doc, "FullAdmin" ), false );
			document.AddTextfield(
				GetLocalString("Administrators"), 
				GetItemValue( doc, "Administrator" ), false );
			document.AddTextfield(
				GetLocalString("Database Administrators"), 
				GetItemValue( doc, "DBAdmin" ), false );
			document.AddTextfield(
				GetLocalString("Full Remote Console Administrators"), 
				GetItemValue( doc, "RemoteAdmin" ), false );
			document.AddTextfield(
				GetLocalString("View-only Administrators"), 
				GetItemValue( doc, "VOAdmin" ), false );
			document.AddTextfield(
				GetLocalString("System Administrator"), 
				GetItemValue( doc, "SysAdmin" ), false );
			document.AddTextfield(
				GetLocalString("Restricted System Administrator"), 
				GetItemValue( doc, "ResSysAdmin" ), false );
			document.AddTextfield(
				GetLocalString("Restricted System Commands"), 
				GetItemValue( doc, "ResSystemCmds" ), false );          
			document.AddTextfield(
				GetLocalString("Administer the server from a browser"), 
				GetItemValue( doc, "BrowserAdminAccess" ), false );
                           
			// Empty labels separate the administrator, agent-rights and server-access groups of
			// fields.
			document.AddLabel(""); 
			                           
			document.AddTextfield(
				GetLocalString("Run unrestricted methods and operations"), 
				GetItemValue( doc, "UnrestrictedList" ), false );
			document.AddTextfield(
				GetLocalString("Sign agents to run on behalf of someone else"), 
				GetItemValue( doc, "OnBehalfOfList" ), false );
			document.AddTextfield(
				GetLocalString("Sign agents to run on behalf of the invoker of the agent"), 
				GetItemValue( doc, "OnBehalfOfInvokerList" ), false );
			document.AddTextfield(
				GetLocalString("Run restricted LotusScript/Java agents"), 
				GetItemValue( doc, "RestrictedList" ), false );
			document.AddTextfield(
				GetLocalString("Run Simple and Formula agents"), 
				GetItemValue( doc, "PrivateList" ), false );
			document.AddTextfield(
				GetLocalString("Sign script libraries to run on behalf of someone else"), 
				GetItemValue( doc, "LibsList" ), false );
			document.AddTextfield(
				GetLocalString("Run restricted Java/Javascript/COM"), 
				GetItemValue( doc, "NOIRestrictedList" ), false );
			document.AddTextfield(
				GetLocalString("Run unrestricted Java/Javascript/COM"), 
				GetItemValue( doc, "NOIUnrestrictedList" ), false );

			document.AddLabel(""); 

			document.AddTextfield(
				GetLocalString("Access server"), 
				GetItemValue( doc, "AllowAccess" ), false );
			document.AddTextfield(
				GetLocalString("Not access server"), 
				GetItemValue( doc, "DenyAccess" ), false );
			document.AddTextfield(
				GetLocalString("Create databases and templates"), 
				GetItemValue( doc, "CreateAccess" ), false );
			document.AddTextfield(
				GetLocalString("Trusted servers"), 
				GetItemValue( doc, "TrustedSrvrs" ), false );
			document.AddSubmit(GetLocalString("Save"), 
				CreateNotesUrl(new MobileAdminCommand(SaveServerDocumentSecurity),
				"noteid", noteid ));

			document.AddLink(GetLocalString("Back"), 
				CreateNotesUrl(new MobileAdminCommand(DisplayServerDocument),
				"noteid", noteid ), "cancel");
			return document;
		}

		/// <summary>
		/// Writes every security list back through SetItemValue, which splits on ';' and rebuilds
		/// two-level names in canonical form, then saves and clears this tab from the client cache.
		/// </summary>
		protected MobileAdminDocument SaveServerDocumentSecurity()
		{
			string noteid = Request.QueryString["noteid"];
			NotesDatabase db = 
				notesSession.GetDatabase(this.NotesServerName,"names.nsf",false);
			NotesDocument doc = db.GetDocumentByID( noteid );

			SetItemValue( doc, "FullAdmin", Request.Form[GetLocalString("Full Access administrators")] );
			SetItemValue( doc, "Administrator", Request.Form[GetLocalString("Administrators")] );
			SetItemValue( doc, "DBAdmin", Request.Form[GetLocalString("Database Administrators")] );
			SetItemValue( doc, "RemoteAdmin", Request.Form[GetLocalString("Full Remote Console Administrators")] );
			SetItemValue( doc, "VOAdmin", Request.Form[GetLocalString("View-only Administrators")] );
			SetItemValue( doc, "SysAdmin", Request.Form[GetLocalString("System Administrator")] );
			SetItemValue( doc, "ResSysAdmin", Request.Form[GetLocalString("Restricted System Administrator")] );
			SetItemValue( doc, "ResSystemCmds", Request.Form[GetLocalString("Restricted System Commands")] );
			SetItemValue( doc, "BrowserAdminAccess", Request.Form[GetLocalString("Administer the server from a browser")] );
			SetItemValue( doc, "UnrestrictedList", Request.Form[GetLocalString("Run unrestricted methods and operations")] );
			SetItemValue( doc, "OnBehalfOfList", Request.Form[GetLocalString("Sign agents to run on behalf of someone else")] );
			SetItemValue( doc, "OnBehalfOfInvokerList", Request.Form[GetLocalString("Sign agents to run on behalf of the invoker of the agent")] );
			SetItemValue( doc, "RestrictedList", Request.Form[GetLocalString("Run restricted LotusScript/Java agents")] );
			SetItemValue( doc, "PrivateList", Request.Form[GetLocalString("Run Simple and Formula agents")] );
			SetItemValue( doc, "LibsList", Request.Form[GetLocalString("Sign script libraries to run on behalf of someone else")] );
			SetItemValue( doc, "NOIRestrictedList", Request.Form[GetLocalString("Run restricted Java/Javascript/COM")] );
			SetItemValue( doc, "NOIUnrestrictedList", Request.Form[GetLocalString("Run unrestricted Java/Javascript/COM")] );
			SetItemValue( doc, "AllowAccess", Request.Form[GetLocalString("Access server")] );
			SetItemValue( doc, "DenyAccess", Request.Form[GetLocalString("Not access server")] );
			SetItemValue( doc, "CreateAccess", Request.Form[GetLocalString("Create databases and templates")] );
			SetItemValue( doc, "TrustedSrvrs", Request.Form[GetLocalString("Trusted servers")] );

			doc.Save( true, true, true );

			// The server name for the audit line is read after saving, so it reflects the stored
			// document.
			string serverName = GetFirstItemValue( doc, "ServerName" );
			LogAudit( "Edited security settings for server '" + serverName + "'" );

			XmlPopup popup = new XmlPopup(
				GetLocalString("Saved Server Document"),
				CreateNotesUrl(new MobileAdminCommand(DisplayServerDocumentSecurity),
					"noteid", doc.NoteID ));
			popup.AddClearCache( 
				CreateNotesUrl(new MobileAdminCommand(DisplayServerDocumentSecurity),
					"noteid", doc.NoteID ));

			return popup;
		}

		/// <summary>
		/// Name and load file name of one task form from domadmin.ntf, filled by GetTaskDetails and
		/// matched by DisplayServerTasks against lowercased add-in names.
		/// </summary>
		private class ServerTask
		{
			public string name;
			public string filename;
		}
	}
}
