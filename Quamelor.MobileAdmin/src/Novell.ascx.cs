/*
 * Serves an administration page for an LDAP directory. Each request reads the entry named by the
 * "object" query parameter and returns an XML document: a list, form, text view or popup. The
 * connection property binds lazily with the "user:password" pair stored in the current user's
 * properties. The entry property lazily reads that one entry, and both are cached only until
 * DispatchMethod's finally block disconnects and clears them. DisplayServiceHomePage chooses a
 * view from the entry's objectClass values. The Do* handlers write changes back, mostly as
 * LdapModification lists built by changeValue, and answer with popups that clear the affected
 * cached pages. Volume entries are browsed as a Windows share that connectNovellShare maps with
 * the same stored credentials.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Novell.Directory.Ldap;
using System.Collections;
using Quamelor.MobileAdmin;


using System.Runtime.InteropServices;



namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Relies on inherited members such as ServerName, CurrentUserInfo, Request, Response,
	/// CreateUrl, GetLocalString and LogAudit. Each handler is reached through a MobileAdminCommand
	/// built into a URL by CreateUrl.
	/// </summary>
	public class Novell : Quamelor.MobileAdmin.BasePage
	{				
		/// <summary>
		/// Cached result of the entry getter for the current request, cleared in DispatchMethod's
		/// finally block so the next request reads the entry again.
		/// </summary>
		private LdapEntry _entry = null;
		/// <summary>
		/// Bound connection created on the first read of the connection property, and disconnected
		/// and nulled in DispatchMethod's finally block.
		/// </summary>
		private LdapConnection _connection = null;
		/// <summary>
		/// Source of the search time limit and maximum result count copied into cons.
		/// </summary>
		private MobileAdminSettings settings = new MobileAdminSettings();
		/// <summary>
		/// Constraints object passed to all three Search calls in this class: the base read, the
		/// child listing and the subtree find.
		/// </summary>
		private LdapSearchConstraints cons = new LdapSearchConstraints();
		

		/// <summary>
		/// Returns null when the user has no stored login. DisplayServiceHomePage tests for that to
		/// show the login form; other callers dereference the result directly.
		/// </summary>
		private LdapConnection connection
		{
			get
			{
				// Copied on every read, including reads that return the cached connection, so cons
				// holds the current settings before any search that uses it.
				cons.TimeLimit = settings.LdapSearchTimeLimit;
				cons.MaxResults = settings.LdapSearchMaxResults;
				
				if (_connection == null)
				{
					// Holds the value DoLogin writes, the bind DN and password joined by a colon.
					string login = CurrentUserInfo.GetProperty(ServerName, "NovellLogin", true);
					
					if (login != null)
					{
						// A count of 2 splits only at the first colon, so a password containing
						// colons stays whole: "cn=admin,o=org:pa:ss" gives "cn=admin,o=org" and
						// "pa:ss". A value without a colon gives one part, and parts[1] then
						// throws IndexOutOfRangeException, which the catch below rethrows.
						string [] parts = login.Split(new char[] {':'}, 2);
						
						try
						{
									
							_connection = new LdapConnection();
							// The first attempt uses a plain connection on port 389. If it binds,
							// the SSL branch below is never tried.
							_connection.Connect(ServerName, 389);
							_connection.Bind(parts[0], parts[1]);
							LogAudit(GetLocalString("port 389 clear text bind for Username: {0}", new object[] {parts[0]}), 3);
						}
						catch (Exception exc)
						{
							LogAudit(GetLocalString("could not clear text bind ", new object[] {}) + exc.Message, MobileAdminSettings.LogLevelEnum.Verbose);
							// Only a confidentiality-required result leads to a retry over SSL.
							// Every other failure is rethrown, reaches DispatchMethod and is
							// turned into a popup there.
							if(exc is LdapException && ((LdapException) exc).ResultCode == LdapException.CONFIDENTIALITY_REQUIRED)
							{
								// The rejected connection is closed before the field is replaced,
								// so it is not left open.
								_connection.Disconnect();
								_connection = new LdapConnection();
								_connection.SecureSocketLayer = true;
								// Failures of the SSL connect or bind are not caught in this
								// getter and propagate to DispatchMethod like any other LDAP
								// error.
								_connection.Connect(ServerName, 636);
								_connection.Bind(parts[0], parts[1]);
								LogAudit(GetLocalString("port 636 SSL bind for Username: {0}", new object[] {parts[0]}), 3);
							}
							else
							{
								throw exc;
							}
						}
					}
				}
				
				return _connection;
			}
			set	
			{
				_connection = value;
			}
		}
		
		/// <summary>
		/// Reads the single entry named by the "object" query parameter with a base-scope search. A
		/// missing parameter becomes the empty DN, which reads the directory's root entry. Reading
		/// this property triggers the connection getter.
		/// </summary>
		private LdapEntry entry
		{
			get
			{
				if (_entry == null)
				{
					string objectDN = Request.QueryString["object"];
					
					if (objectDN == null)
					{
						objectDN = "";
					}
					
					LdapSearchResults results = connection.Search(objectDN, LdapConnection.SCOPE_BASE, "(objectclass=*)", null, false, cons);
					// Takes the first result; a base-scope search names exactly one entry.
					_entry = results.next();
				}
				
				return _entry;
			}
			set
			{
				_entry = value;
			}
		}
	
		/// <summary>
		/// Runs the selected command through the base dispatcher and converts failures into popup
		/// responses. The finally block guarantees the connection is closed after success or
		/// failure.
		/// </summary>
		protected override void DispatchMethod()
		{
			try
			{
				base.DispatchMethod();
			}
			catch (Exception rexc)
			{
				LogAudit(rexc.ToString(),MobileAdminSettings.LogLevelEnum.Verbose);
				// Finds the LDAP error either as the exception itself or as its direct inner
				// exception; deeper nesting is not searched.
				LdapException exc = null;
				if (rexc is LdapException)
				{
					exc = (LdapException)rexc;
				}
				else if(rexc.InnerException is LdapException)
				{
					exc = (LdapException)rexc.InnerException;
				}

				if (exc != null)
				{
					LogAudit(string.Format("Novell LDAP error: {0}",exc.Message),MobileAdminSettings.LogLevelEnum.Verbose);	
					// These result codes, together with the raw code 113, discard the stored
					// login. The popup then links to the login form, and the next request asks for
					// credentials again.
					if (	exc.ResultCode == LdapException.INVALID_DN_SYNTAX ||
							exc.ResultCode == LdapException.NO_SUCH_OBJECT ||
							exc.ResultCode == LdapException.INVALID_CREDENTIALS ||
							exc.ResultCode == LdapException.CONFIDENTIALITY_REQUIRED ||
							exc.ResultCode == 113)
					{
						// Removing and saving the property makes the connection getter return
						// null, so DisplayServiceHomePage shows DisplayLogin.
						CurrentUserInfo.RemoveProperty(ServerName, "NovellLogin");
						CurrentUserInfo.Save();
						Response.StatusCode = HttpStatus.BAD_REQUEST;
						XmlPopup pop = new XmlPopup(GetLocalString("5LDAP Error", new object[] {exc.Message}),
							CreateUrl(new MobileAdminCommand(DisplayLogin)));
						// Clears the cached root page so it is fetched again after the next login.
						pop.AddClearCache(CreateUrl("object", ""));
						pop.WriteResponse(Response);
					}
					else
					{
						// Other LDAP failures only report the message and keep the stored login.
						Response.StatusCode = HttpStatus.BAD_REQUEST;
						XmlPopup pop = new XmlPopup(GetLocalString("LDAP Error", new object[] {exc.Message}));
						pop.WriteResponse(Response);
					}
				}
				else if (rexc is System.Net.Sockets.SocketException)
				{
						Response.StatusCode = HttpStatus.BAD_REQUEST;
						XmlPopup pop = new XmlPopup(GetLocalString("Connection Timed Out", new object[] {ServerName}) + " " + rexc.Message);
						pop.WriteResponse(Response);
				}
				else
				{
					// Anything that is neither an LDAP nor a socket error is rethrown to the
					// caller of DispatchMethod; the finally block still runs first.
					throw rexc;
				} 
			}
			finally
			{
				// Clearing both caches here means no entry or connection survives into another
				// dispatch of this page object.
				_entry = null;
				if (_connection != null)
				{
					_connection.Disconnect();
				}
				_connection = null;
			}
		}

		/// <summary>
		/// Compares the requested class against every objectClass value case-insensitively, so
		/// "Organization" matches "organization". It returns false for a null entry or a missing
		/// objectClass attribute.
		/// </summary>
		private bool hasObjectClass(LdapEntry entry, string attribName) 
		{
			if (entry == null) 
			{
				return false;
			}
			
			LdapAttribute objClassAttrib = entry.getAttribute("objectClass");
			
			if (objClassAttrib == null) 
			{
				return false;
			}
			
			for(int i=0; i < objClassAttrib.size(); i++) 
			{
				if (objClassAttrib.StringValueArray[i].ToLower() == attribName.ToLower()) 
				{
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Routes the request to a view. DoFind is checked before anything else because the paging
		/// URL built in DoFind points back at the service home page with command=DoFind. After
		/// that, the entry's classes are tested in a fixed order.
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			string command = Request.QueryString["command"];
			if (command == "DoFind")
			{
				return DoFind();
			}

			// The || short-circuits, so the entry getter, which dereferences connection, is not
			// reached without a stored login. A null entry also leads to the login form.
			if (connection == null || entry == null)
			{
				return DisplayLogin();
			}
			
			if(entry == null)
			{
				Response.StatusCode = HttpStatus.BAD_REQUEST;
				return new XmlPopup(GetLocalString("Object Not Found", new object[] {Request.QueryString["object"]}));
			}
			
			if(entry.getAttribute("objectClass") == null || entry.DN.Length == 0) // the root DSE, which has an object class on slapd
			{
				// The tree name is shown only if the root entry carries directoryTreeName;
				// otherwise the title gets an empty string.
				string tree = "";
				if(entry.getAttribute("directoryTreeName") != null)
				{
					tree = entry.getAttribute("directoryTreeName").StringValue;
				}
				
				XmlList list = new XmlList(GetLocalString("Novell Title", new object[] {tree}), false, Request, 40, true, null, "nds-tree.png");
				
				displayChildren(list);
				
				list.AddLink(GetLocalString("Find", new object[0]), CreateUrl(new MobileAdminCommand(DisplayFind), "object", entry.DN));
				// Posts to DoLogout after a confirmation, which drops the stored login.
				list.AddPost("Re-authenticate", CreateUrl(new MobileAdminCommand(DoLogout), new string[0]), "command=logout", "Are you sure you want to re-authenticate?");
				list.AddLink(GetLocalString("Back", new object[0]), ServerHomePage, "cancel");
				
				return list;
			}
			
			// Containers are tested first, so an entry that is both a container and, for example,
			// a group is shown as a container listing.
			if (hasObjectClass(entry, "organization") || hasObjectClass(entry, "ndsContainerLoginProperties") || hasObjectClass(entry, "organizationalUnit"))
			{
				return DisplayObjectChildren();
			} 
			
			if (hasObjectClass(entry, "volume")) 
			{
				return DisplayVolume();
			}
			
			if (hasObjectClass(entry,"groupOfNames"))
			{
				return DisplayGroup();
			}
			
			if (hasObjectClass(entry,"inetOrgPerson"))
			{
				return DisplayUser();
			}
			
			return DisplayObject();
		}

		/// <summary>
		/// The field labels "Username:" and "Password:" are the exact keys DoLogin reads from
		/// Request.Form. The response status is set to BAD_REQUEST whenever this form is returned.
		/// </summary>
		private MobileAdminDocument DisplayLogin()
		{
			XmlForm form = new XmlForm("Novell Console Login");
			
			form.AddLabel("Please enter your Novell Console username and password");
			form.AddTextfield("Username:","", true);
			form.AddPassword("Password:","", true);
			form.AddLink(GetLocalString("Back", new object[0]), ServerHomePage, "cancel");

			form.AddSubmit("Login", CreateUrl(new MobileAdminCommand(DoLogin)));

			Response.StatusCode = HttpStatus.BAD_REQUEST;

			return form;
		}
		
		private MobileAdminDocument DoLogin()
		{
			// Stores the trimmed username and password joined by a colon, the format the
			// connection getter splits. A missing form field makes Get return null, and Trim then
			// throws.
			CurrentUserInfo.SetProperty(ServerName, "NovellLogin", Request.Form.Get("Username:").Trim() + ":" + Request.Form.Get("Password:").Trim(), true);
			CurrentUserInfo.Save();
			
			// Reading the property forces the bind during this request. Bad credentials therefore
			// throw here, and DispatchMethod reports them and removes the login just stored.
			LdapConnection test = connection;
			
			// On success the popup leads to the root view and clears its cached copy.
			XmlPopup pop = new XmlPopup(GetLocalString("Connected", new object[0]), CreateUrl("object", ""));
			pop.AddClearCache(CreateUrl("object", ""));
			return pop;
		}
		
		
		/// <summary>
		/// Lists the direct children of the current entry with a one-level search. Null query
		/// values make each item a plain browse link.
		/// </summary>
		private void displayChildren(XmlList list)
		{
			LdapSearchResults resultset = connection.Search(entry.DN, LdapConnection.SCOPE_ONE, "(objectclass=*)", null, false, cons);
			
			while (resultset.hasMore())
			{
				addEntryToList(list, resultset.next(), null, null);
			}
		}

		/// <summary>
		/// Chooses an icon from the first matching class in a fixed order, with a generic icon as
		/// the fallback. Children without objectClass are skipped. The query and entryDN values are
		/// carried in each item's URL so that createBackUrl can return to the search results.
		/// </summary>
		private void addEntryToList(XmlList list, LdapEntry child, string query, string entryDN)
		{
			
			if (child != null && child.getAttribute("objectClass") != null)
			{
				if(hasObjectClass(child, "groupOfNames"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-grp.png");
				}
				else if(hasObjectClass(child, "inetOrgPerson"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-user.png");
				}
				else if (hasObjectClass(child, "computer"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "proc.png");
				}
				else if (hasObjectClass(child, "Organization"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-o.png");
				}
				else if(hasObjectClass(child, "organizationalUnit"))					
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-ou.png");
				}
				else if(hasObjectClass(child, "sASSecurity"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-security.png");
				}
				else if(hasObjectClass(child, "ncpServer"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-srv.png");
				}
				else if(hasObjectClass(child, "ldapGroup") || hasObjectClass(child, "ldapServer"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-ldap.png");
				}
				else if(hasObjectClass(child, "volume"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-vol.png");
				}
				else if(hasObjectClass(child, "nDSPKIKeyMaterial"))
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "key.png");
				}
				else 
				{
					list.AddItem(getName(child), CreateUrl("object", child.DN, "query", query, "entryDN", entryDN), "nds-obj.png");
				}
			}
		}
		
		/// <summary>
		/// The localized title is fetched with no arguments and then formatted with the container's
		/// name.
		/// </summary>
		private MobileAdminDocument DisplayObjectChildren()
		{
			XmlList list = new XmlList(string.Format(GetLocalString("Novell Title", new object[0]), getName(entry)), true, Request, 40);
			
			displayChildren(list);
			
			list.AddLink(GetLocalString("Find", new object[0]), CreateUrl(new MobileAdminCommand(DisplayFind), "object", entry.DN));
			list.AddLink(GetLocalString("New Organizational Unit", new object[0]), CreateUrl(new MobileAdminCommand(DisplayNewOrganizationalUnit), "object", entry.DN));
			list.AddLink(GetLocalString("New Group", new object[0]), CreateUrl(new MobileAdminCommand(DisplayNewGroup), "object", entry.DN));
			list.AddLink(GetLocalString("New User", new object[0]), CreateUrl(new MobileAdminCommand(DisplayNewUser), "object", entry.DN));
			list.AddPost(GetLocalString("Delete", new object[0]), CreateUrl(new MobileAdminCommand(DeleteEntry), "object", entry.DN), "command=delete", string.Format(GetLocalString("Confirm Delete", new object[0]),getName(entry)));
			list.AddLink(GetLocalString("Properties", new object[0]), CreateUrl(new MobileAdminCommand(Properties), "object", entry.DN));
			// createBackUrl returns to the parent container, or to the search results when the
			// page was opened from DoFind.
			list.AddLink(GetLocalString("Back", new object[0]), createBackUrl(), "cancel");

			return list;
		}
		
		/// <summary>
		/// Organizational units get their own editable properties form; any other entry gets a
		/// read-only view with Delete and Rename. StringValue shows only the first objectClass
		/// value.
		/// </summary>
		private MobileAdminDocument Properties()
		{
			if(hasObjectClass(entry, "organizationalUnit"))
			{
				return DisplayOUProperties();
			}
			
			XmlForm form = new XmlForm(string.Format(GetLocalString("Properties Of", new object[0]), getName(entry)));
			form.AddLabel(GetLocalString("Fully qualified name", new object[0]), entry.DN);
			form.AddLabel(GetLocalString("Object Class", new object[0]), entry.getAttribute("objectClass").StringValue);
			
			form.AddPost(GetLocalString("Delete", new object[0]), CreateUrl(new MobileAdminCommand(DeleteEntry), "object", entry.DN), "command=delete", string.Format(GetLocalString("Confirm Delete", new object[0]), getName(entry)));
			form.AddLink(GetLocalString("Rename", new object[0]), CreateUrl(new MobileAdminCommand(DisplayRename), "object", entry.DN));
			
			form.AddLink(GetLocalString("Back", new object[0]), createBackUrl(), "cancel");
			
			return form;
		}
		
		/// <summary>
		/// Each editable field's localized label is also the Request.Form key DoSaveUser reads, so
		/// a label change here must be matched there. Fields added with AddLabel, such as Mailbox
		/// ID and Other name, are not saved.
		/// </summary>
		private MobileAdminDocument DisplayUser()
		{	
			XmlForm form = new XmlForm(string.Format(GetLocalString("Properties Of", new object[0]), getName(entry)));
			
			form.AddLabel(GetLocalString("DN", new object[0]), entry.DN);
			form.AddTextfield(GetLocalString("Given name", new object[0]), firstProp(entry, "givenName"), false);
			form.AddTextfield(GetLocalString("Last name", new object[0]), firstProp(entry, "sn"), true);
			form.AddTextfield(GetLocalString("Full name", new object[0]), firstProp(entry, "fullName"), false);
			
			form.AddTextfield(GetLocalString("Qualifier", new object[0]), firstProp(entry, "generationQualifier"), false);
			
			form.AddTextfield(GetLocalString("Middle Initial", new object[0]), firstProp(entry, "initials"), false);
			
			form.AddLabel(GetLocalString("Mailbox ID", new object[0]), firstProp(entry, "nGWObjectID"));
			

			// Shows the second cn value when the attribute holds more than one, in the order the
			// server returned them; otherwise the label is empty.
			LdapAttribute cn = entry.getAttribute("cn");
			if ((cn != null) && (cn.size() > 1))
			{
				form.AddLabel(GetLocalString("Other name", new object[0]), cn.StringValueArray[1]);
			}
			else
			{
				form.AddLabel(GetLocalString("Other name", new object[0]), "");
			}
			
			form.AddTextfield(GetLocalString("Title", new object[0]), firstProp(entry, "title"), false);
			form.AddTextfield(GetLocalString("Location", new object[0]), firstProp(entry, "l"), false);
			form.AddTextfield(GetLocalString("Department", new object[0]), firstProp(entry, "ou"), false);
			
			form.AddTextfield(GetLocalString("Telephone", new object[0]), firstProp(entry, "telephoneNumber"), false);
			
			form.AddTextfield(GetLocalString("Fax Number", new object[0]), firstProp(entry, "facsimileTelephoneNumber"), false);
			
			form.AddTextfield(GetLocalString("E-Mail Address", new object[0]), firstProp(entry, "mail"), false);
			
			form.AddTextfield(GetLocalString("Description", new object[0]), firstProp(entry, "description"), false);

			form.AddPost(GetLocalString("Delete",new object[0]),CreateUrl(new MobileAdminCommand(DeleteEntry),"object",entry.DN),"command=delete",string.Format(GetLocalString("Confirm Delete",new object[0]),getName(entry)));
			form.AddLink(GetLocalString("Rename",new object[0]),CreateUrl(new MobileAdminCommand(DisplayRename),"object",entry.DN));
			form.AddLink(GetLocalString("Logon Script",new object[0]),CreateUrl(new MobileAdminCommand(LogonScript),"object",entry.DN));
			form.AddLink(GetLocalString("Group Membership",new object[0]),CreateUrl(new MobileAdminCommand(DisplayMembership),"object",entry.DN));
			form.AddLink(GetLocalString("Restrictions",new object[0]),CreateUrl(new MobileAdminCommand(DisplayRestrictions),"object",entry.DN));
			form.AddLink(GetLocalString("Back",new object[0]),createBackUrl(),"cancel");
			
			form.AddSubmit(GetLocalString("Save",new object[0]),CreateUrl(new MobileAdminCommand(DoSaveUser),"object",entry.DN));
			
			return form;
		}

		/// <summary>
		/// Without a "query" parameter this goes to the parent container. With one, it reruns
		/// DoFind with the original search base. Example: entry "cn=bob,ou=sales,o=acme" with query
		/// "bob" and entryDN "o=acme" gives DoFind with object "ou=sales,o=acme", query "bob" and
		/// entryDN "o=acme", and DoFind searches under entryDN.
		/// </summary>
		private string createBackUrl()
		{
			string query = Request.QueryString["query"];
			string entryDN = Request.QueryString["entryDN"];
			
			if(query == null)
			{
				return CreateUrl("object", getParent(entry.DN));
			}
			else
			{
				return CreateUrl(new MobileAdminCommand(DoFind), "object", getParent(entry.DN), "query", query, "entryDN", entryDN);
			}
		}

		/// <summary>
		/// Each read of an attribute is wrapped separately, so one badly formed value only drops or
		/// defaults its own field. A missing attribute makes firstProp return "", and
		/// Boolean.Parse("") throws FormatException.
		/// </summary>
		private MobileAdminDocument DisplayRestrictions()
		{
			XmlForm form = new XmlForm(string.Format(GetLocalString("Restrictions Title", new object[0]), getName(entry)));
			
			try
			{
				form.AddCheckbox(GetLocalString("Account Disabled", new object[0]), Boolean.Parse(firstProp(entry, "loginDisabled")));
			}
			catch (FormatException)
			{
				// A missing or unparsable loginDisabled value shows the box unchecked.
				form.AddCheckbox(GetLocalString("Account Disabled", new object[0]), false);
			}
			
			form.AddLabel(GetLocalString("Last login:", new object[0]), firstProp(entry, "lastLoginTime"));
			
			try
			{
				// The locked box appears only when the value parses as true. DoSaveRestrictions
				// writes the attribute only when the box is posted as false.
				bool locked = Boolean.Parse(firstProp(entry, "lockedByIntruder"));
				if (locked)
				{
					form.AddCheckbox(GetLocalString("Account locked", new object[0]), true);
				}
			}
			catch (FormatException)
			{}
			
			try
			{
				// The value is read as fixed positions: characters 0-3 are the year, 4-5 the
				// month, 6-7 the day, 8-9 the hour, 10-11 the minute and 12-13 the second. A value
				// shorter than 14 characters throws IndexOutOfRangeException, which this
				// FormatException catch does not handle.
				if(firstProp(entry,"passwordExpirationTime").Trim().Length != 0)
				{
					char [] sptChars = firstProp(entry, "passwordExpirationTime").ToCharArray();
				

					string year = sptChars[0].ToString() + sptChars[1].ToString() + sptChars[2].ToString() + sptChars[3].ToString();
					string month = sptChars[4].ToString() + sptChars[5].ToString();
					string day = sptChars[6].ToString() + sptChars[7].ToString();
					string hour = sptChars[8].ToString() + sptChars[9].ToString();
					string minute = sptChars[10].ToString() + sptChars[11].ToString();
					string second = sptChars[12].ToString() + sptChars[13].ToString();
					// The DateTime is built with kind Unspecified, and ToLocalTime treats such a
					// value as UTC when converting to server local time.
					DateTime dtExpiration = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day), int.Parse(hour),int.Parse(minute), int.Parse(second), 0);
					DateTime localDT = dtExpiration.ToLocalTime();

					// The untranslated label "Password Expires" is the literal form key
					// DoSaveRestrictions reads, which parses the text back and converts it to UTC.
					form.AddTextfield("Password Expires", localDT.ToShortDateString() + " " + localDT.ToShortTimeString(), true);
				}
			}
			catch (FormatException)
			{}
			
			try 
			{
				if(firstProp(entry, "passwordExpirationInterval").Trim().Length != 0)
				{
					// Converts seconds to whole days by integer division: 2592000 gives 30, and
					// 100000 gives 1.
					int expTime = (int.Parse(firstProp(entry, "passwordExpirationInterval")) / 86400);
					form.AddLabel("Days between forced changes", expTime.ToString());
				}
			}
			catch (FormatException)
			{}
			
			try
			{
				if(firstProp(entry, "loginGraceLimit").Trim().Length != 0)
				{
					// The remaining-grace field is shown only when a grace limit exists. Its label
					// "Remaining grace logins" is the literal key DoSaveRestrictions reads.
					form.AddLabel("Grace logins allowed", firstProp(entry, "loginGraceLimit"));
					form.AddTextfield("Remaining grace logins", firstProp(entry, "loginGraceRemaining"), true);
				}
			}
			catch (FormatException)
			{}
			
			try 
			{
				form.AddCheckbox(GetLocalString("Allow change password", new object[0]), Boolean.Parse(firstProp(entry, "passwordAllowChange")));
			}
			catch (FormatException)
			{
				// A missing or unparsable passwordAllowChange value shows the box checked.
				form.AddCheckbox(GetLocalString("Allow change password", new object[0]), true);
			}
			
			form.AddLabel("To set a new password enter it below, or leave it blank for no change.");
			
			// Both password fields are compared in DoSaveRestrictions. A blank new password means
			// the password is not changed.
			form.AddPassword(GetLocalString("New Password", new object[0]), "", false);
			form.AddPassword(GetLocalString("Retype Password", new object[0]), "", false);

			form.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN), "cancel");
			form.AddSubmit(GetLocalString("Save", new object[0]), CreateUrl(new MobileAdminCommand(DoSaveRestrictions), "object", entry.DN));
			
			return form;
		}

		/// <summary>
		/// The typed object name is used directly as the DN to modify in DoAddMember, so it must be
		/// a full distinguished name.
		/// </summary>
		private MobileAdminDocument DisplayAddMember()
		{
			XmlForm form = new XmlForm(string.Format(GetLocalString("Add Member Title", new object[0]), getName(entry)));
			
			form.AddTextfield(GetLocalString("Object name:", new object[0]), "", true);
			
			form.AddLink(GetLocalString("Cancel", new object[0]), CreateUrl(new MobileAdminCommand(DisplayMembers), "object", entry.DN), "cancel");
			form.AddSubmit(GetLocalString("Add", new object[0]), CreateUrl(new MobileAdminCommand(DoAddMember), "object", entry.DN));
			
			return form;
		}

		/// <summary>
		/// The typed name is used by DoAddMembership as the group's full DN.
		/// </summary>
		private MobileAdminDocument DisplayAddMembership()
		{
			XmlForm form = new XmlForm(string.Format(GetLocalString("Add Membership Title", new object[0]), getName(entry)));
			
			form.AddTextfield(GetLocalString("Object name:", new object[0]), "", true);
			
			form.AddLink(GetLocalString("Cancel", new object[0]), CreateUrl(new MobileAdminCommand(DisplayMembership), "object", entry.DN), "cancel");
			form.AddSubmit(GetLocalString("Add", new object[0]), CreateUrl(new MobileAdminCommand(DoAddMembership), "object", entry.DN));
			
			return form;
		}

		/// <summary>
		/// Lists the groups named in the current entry's groupMembership attribute. Each item links
		/// to DoRemoveMembership with that group's DN in the "membership" parameter.
		/// </summary>
		private MobileAdminDocument DisplayMembership()
		{
			XmlList list = new XmlList(string.Format(GetLocalString("Memberships Title", new object[0]), getName(entry)), true, Request, 40, false);
			
			if (entry.getAttribute("groupMembership") != null)
			{
				string[] members = entry.getAttribute("groupMembership").StringValueArray;
				
				string member;
				for(int i = 0; i < members.Length; i++)
				{
					member = members[i];
					
					list.AddItem(getName(member), CreateUrl(new MobileAdminCommand(DoRemoveMembership), "object", entry.DN, "membership", member), "nds-grp.png");
				}
			}
			
			// The Delete action is added only when at least one membership is listed.
			if (list.Count > 0)
			{
				list.AddPost(GetLocalString("Delete", new object[0]), null, "command=removeMembership", GetLocalString("Confirm remove membership", new object[0]));
			}
			
			list.AddLink(GetLocalString("Add", new object[0]), CreateUrl(new MobileAdminCommand(DisplayAddMembership), "object", entry.DN));
			list.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN), "cancel");
			
			return list;
		}
		
		/// <summary>
		/// A POST saves the raw request body as loginScript; any other request shows the current
		/// script for editing.
		/// </summary>
		private MobileAdminDocument LogonScript()
		{
			if ( IsPost() )
			{
				System.IO.Stream stream = Request.InputStream;

				byte [] buf = new byte [stream.Length];
				stream.Read(buf, 0, buf.Length);

				ArrayList modList = new ArrayList();
				// The body bytes are decoded as ASCII, so bytes outside that range become '?'.
				// changeValue decides whether the script is added, replaced or deleted.
				changeValue(modList, "loginScript", System.Text.Encoding.ASCII.GetString(buf));

				LdapModification[] modAry = new LdapModification[modList.Count];
				System.Type.GetType("Novell.Directory.LdapModification");

				modAry = (LdapModification[]) modList.ToArray(typeof(LdapModification));

				connection.Modify(entry.DN, modAry);


				// After saving, the popup reopens this script view and clears its cached copy.
				XmlPopup pop = new XmlPopup(GetLocalString("Logon Script Saved", new object[0]), CreateUrl(new MobileAdminCommand(LogonScript), "object", entry.DN));
				pop.AddClearCache(CreateUrl(new MobileAdminCommand(LogonScript), "object", entry.DN));

				return pop;
			}

			string script = "";
			if (entry.getAttribute("loginScript") != null)
			{
				script = entry.getAttribute("loginScript").StringValue;
			}
			
			XmlText text = new XmlText(string.Format(GetLocalString("Logon Script Title", new object[0]), getName(entry)), script, false);

			// An organizational unit reaches this view from its properties form, so Cancel returns
			// there; other entries return to their main view.
			if(hasObjectClass(entry, "organizationalUnit"))
			{
				text.AddLink(GetLocalString("Cancel", new object[0]), CreateUrl(new MobileAdminCommand(Properties), "object", entry.DN), "cancel");
			}
			else
			{
				text.AddLink(GetLocalString("Cancel", new object[0]), CreateUrl("object", entry.DN), "cancel");
			}
			
			text.AddSubmit(GetLocalString("Save", new object[0]));
			
			return text;
		}

		/// <summary>
		/// The localized labels of the editable fields are the keys DoSaveGroup reads back. The
		/// Other name label shows the second cn value when there is one.
		/// </summary>
		private MobileAdminDocument DisplayGroup()
		{
			XmlForm form = new XmlForm(string.Format(GetLocalString("Properties Of", new object[0]), getName(entry)));
			
			LdapAttribute cn = entry.getAttribute("cn");
			if ((cn != null) && (cn.size() > 1))
			{
				form.AddLabel(GetLocalString("Other name", new object[0]), cn.StringValueArray[1]);
			}
			else
			{
				form.AddLabel(GetLocalString("Other name", new object[0]), "");
			}
			
			form.AddTextfield(GetLocalString("Owner", new object[0]), firstProp(entry, "owner"), false);
			
			form.AddTextfield(GetLocalString("Location", new object[0]), firstProp(entry, "l"), false);
			form.AddTextfield(GetLocalString("Department", new object[0]), firstProp(entry, "ou"), false);
			form.AddTextfield(GetLocalString("Organization", new object[0]), firstProp(entry, "o"), false);
			form.AddTextfield(GetLocalString("Description", new object[0]), firstProp(entry, "description"), false);
			
			form.AddPost(GetLocalString("Delete", new object[0]), CreateUrl(new MobileAdminCommand(DeleteEntry), "object", entry.DN), "command=delete", string.Format(GetLocalString("Confirm Delete", new object[0]), getName(entry)));
			form.AddLink(GetLocalString("Rename", new object[0]), CreateUrl(new MobileAdminCommand(DisplayRename), "object", entry.DN));
			// The Members link opens DisplayMembers, which lists uniqueMember values and links to
			// add and remove members.
			form.AddLink(GetLocalString("Members", new object[0]), CreateUrl(new MobileAdminCommand(DisplayMembers), "object", entry.DN));
			form.AddLink(GetLocalString("Back", new object[0]), createBackUrl(), "cancel");
			
			form.AddSubmit(GetLocalString("Save", new object[0]), CreateUrl(new MobileAdminCommand(DoSaveGroup), "object", entry.DN));
			
			return form;
		}

		/// <summary>
		/// Each listed member links to DoRemoveMember with the member DN in the "member" parameter.
		/// </summary>
		private MobileAdminDocument DisplayMembers()
		{
			XmlList list = new XmlList(string.Format(GetLocalString("Members Title", new object[0]), getName(entry)), true, Request, 40, false);
			
			if (entry.getAttribute("uniqueMember") != null) // the members DoAddMember writes
			{
				string[] members = entry.getAttribute("uniqueMember").StringValueArray;
				
				string member;
				for(int i = 0; i < members.Length; i++)
				{
					member = members[i];
					
					list.AddItem(getName(member), CreateUrl(new MobileAdminCommand(DoRemoveMember), "object", entry.DN, "member", member));
				}
			}
			
			if (list.Count > 0)
			{
				list.AddPost(GetLocalString("Delete", new object[0]), null, "command=removeMember", GetLocalString("Confirm remove member", new object[0]));
			}
			
			list.AddLink(GetLocalString("Add", new object[0]), CreateUrl(new MobileAdminCommand(DisplayAddMember), "object", entry.DN));
			list.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN), "cancel");
			
			return list;
		}
		
		/// <summary>
		/// For units, the second ou value is shown as Other name, and the four editable fields
		/// match the keys DoSaveOrganizationalUnit reads.
		/// </summary>
		private MobileAdminDocument DisplayOUProperties()
		{
			XmlForm form = new XmlForm(string.Format(GetLocalString("Properties Of", new object[0]), getName(entry)));
			
			LdapAttribute ou = entry.getAttribute("ou");
			if ((ou != null) && (ou.size() > 1))
			{
				form.AddLabel(GetLocalString("Other name", new object[0]), ou.StringValueArray[1]);
			}
			else
			{
				form.AddLabel(GetLocalString("Other name", new object[0]), "");
			}
			
			form.AddTextfield(GetLocalString("Location", new object[0]), firstProp(entry, "l"), false);
			
			form.AddTextfield(GetLocalString("Telephone", new object[0]), firstProp(entry, "telephoneNumber"), false);
			
			form.AddTextfield(GetLocalString("Fax Number", new object[0]), firstProp(entry, "facsimileTelephoneNumber"), false);
			
			form.AddTextfield(GetLocalString("Description", new object[0]), firstProp(entry, "description"), false);
			
			form.AddPost(GetLocalString("Delete",new object[0]),CreateUrl(new MobileAdminCommand(DeleteEntry),"object",entry.DN),"command=delete", string.Format(GetLocalString("Confirm Delete",new object[0]),getName(entry)));
			form.AddLink(GetLocalString("Rename", new object[0]), CreateUrl(new MobileAdminCommand(DisplayRename), "object", entry.DN));
			form.AddLink(GetLocalString("Logon Script", new object[0]), CreateUrl(new MobileAdminCommand(LogonScript), "object", entry.DN));
			form.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN), "cancel");
			
			form.AddSubmit(GetLocalString("Save", new object[0]), CreateUrl(new MobileAdminCommand(DoSaveOrganizationalUnit), "object", entry.DN));
			
			return form;
		}
		
		/// <summary>
		/// The fallback view for classes that DisplayServiceHomePage does not route elsewhere. It
		/// guards against a missing objectClass before showing the first value.
		/// </summary>
		private MobileAdminDocument DisplayObject()
		{
			XmlForm form = new XmlForm(string.Format(GetLocalString("Properties Of", new object[0]), getName(entry)));
			
			form.AddLabel(GetLocalString("Fully qualified name", new object[0]), entry.DN);
			if (entry.getAttribute("objectClass") != null)
			{
				form.AddLabel(GetLocalString("Object Class", new object[0]), entry.getAttribute("objectClass").StringValue);
			}
			
			form.AddPost(GetLocalString("Delete", new object[0]), CreateUrl(new MobileAdminCommand(DeleteEntry), "object", entry.DN), "command=delete", string.Format(GetLocalString("Confirm Delete", new object[0]), getName(entry)));
			form.AddLink(GetLocalString("Rename", new object[0]), CreateUrl(new MobileAdminCommand(DisplayRename), "object", entry.DN));
			form.AddLink(GetLocalString("Back", new object[0]), createBackUrl(), "cancel");
			
			return form;
		}

		/// <summary>
		/// Drops everything up to and including the first comma: "cn=bob,ou=sales,o=acme" gives
		/// "ou=sales,o=acme". A DN without a comma gives "", which the entry getter reads as the
		/// root.
		/// </summary>
		private string getParent(string dn)
		{
			if (dn.IndexOf(',') < 0)
			{
				return "";
			}
			
			return dn.Substring(dn.IndexOf(',') + 1);
		}
		
		/// <summary>
		/// The localized labels Name, Surname, Unique ID, Password and Retype Password are the keys
		/// DoNewUser reads. The new user is created under the current entry.
		/// </summary>
		private MobileAdminDocument DisplayNewUser()
		{
			XmlForm form = new XmlForm(GetLocalString("New User", new object[0]));
			
			form.AddTextfield(GetLocalString("Name", new object[0]), "", true);
			form.AddTextfield(GetLocalString("Surname", new object[0]), "", true);
			form.AddTextfield(GetLocalString("Unique ID", new object[0]), "", false);
			form.AddPassword(GetLocalString("Password", new object[0]), "", false);
			form.AddPassword(GetLocalString("Retype Password", new object[0]), "", false);
			
			form.AddSubmit(GetLocalString("Save", new object[0]), CreateUrl(new MobileAdminCommand(DoNewUser), "object", entry.DN));
			form.AddLink(GetLocalString("Cancel", new object[0]), CreateUrl("object", entry.DN), "cancel");
			
			return form;
		}
		
		/// <summary>
		/// The created group is placed directly under the current entry's DN, which is passed in
		/// the Save URL.
		/// </summary>
		private MobileAdminDocument DisplayNewGroup()
		{
			XmlForm form = new XmlForm(GetLocalString("New Group", new object[0]));
			
			form.AddTextfield(GetLocalString("Name", new object[0]), "", true);
			
			form.AddSubmit(GetLocalString("Save", new object[0]), CreateUrl(new MobileAdminCommand(DoNewGroup), "object", entry.DN));
			form.AddLink(GetLocalString("Cancel", new object[0]), CreateUrl("object", entry.DN), "cancel");
			
			return form;
		}
		
		/// <summary>
		/// The new unit's DN is built in DoNewOrganizationalUnit from the typed name and this
		/// entry's DN.
		/// </summary>
		private MobileAdminDocument DisplayNewOrganizationalUnit()
		{
			XmlForm form = new XmlForm(GetLocalString("New Organizational Unit", new object[0]));
			
			form.AddTextfield(GetLocalString("Name", new object[0]), "", true);
			form.AddLabel(GetLocalString("Parent", new object[0]), getName(entry));
			
			form.AddSubmit(GetLocalString("Save", new object[0]), CreateUrl(new MobileAdminCommand(DoNewOrganizationalUnit), "object", entry.DN));
			form.AddLink(GetLocalString("Cancel", new object[0]), CreateUrl("object", entry.DN), "cancel");
			
			return form;
		}

		/// <summary>
		/// DoRename keeps the current RDN's attribute type and parent, and replaces only the value.
		/// </summary>
		private MobileAdminDocument DisplayRename()
		{
			XmlForm form = new XmlForm(string.Format(GetLocalString("Rename title", new object[0]), getName(entry)));
			
			form.AddTextfield(GetLocalString("New name", new object[0]), "", true);
			
			form.AddSubmit(GetLocalString("Save", new object[0]), CreateUrl(new MobileAdminCommand(DoRename), "object", entry.DN));
			form.AddLink(GetLocalString("Cancel", new object[0]), CreateUrl("object", entry.DN), "cancel");
			
			return form;
		}
		
		/// <summary>
		/// DoFind compares the posted type with these same localized strings. "All Types", or any
		/// other value, gives a name-only filter.
		/// </summary>
		public MobileAdminDocument DisplayFind()
		{
			XmlForm form = new XmlForm(string.Format(GetLocalString("Find title", new object[0]), getName(entry)));
			
			form.AddTextfield(GetLocalString("Name", new object[0]), "", true);
			
			string [] objectTypes = new string [] { GetLocalString("All Types", new object[0]), GetLocalString("Users", new object[0]), GetLocalString("Groups", new object[0]) };
			form.AddSelect(GetLocalString("Object type", new object[0]), (object []) objectTypes);
			
			form.AddSubmit(GetLocalString("Find", new object[0]), CreateUrl(new MobileAdminCommand(DoFind), "object", entry.DN));
			form.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN), "cancel");
			
			return form;
		}
		
		/// <summary>
		/// Maps a share with the stored login and returns the Windows WNetAddConnection2 result,
		/// where 0 means success. The username is reduced to the first RDN's value:
		/// "cn=bob,ou=sales,o=acme" becomes "bob". With no stored login, login is null and Split
		/// throws.
		/// </summary>
		public int connectNovellShare(string share)
		{
			string login = CurrentUserInfo.GetProperty(ServerName, "NovellLogin", true);

			string username = null;
			string password = null;
			String[] loginParts = login.Split(new char[] {':'}, 2);

			username = loginParts[0];
			if (username.IndexOf(',') >= 0)
			{
				username = username.Substring(0, username.IndexOf(','));
			}
			if (username.IndexOf('=') >= 0)
			{
				username = username.Substring(username.IndexOf('=') + 1);
			}
			password = loginParts[1];			

			NetResource netRes = new NetResource();
			netRes.dwScope = 0x2;
			netRes.dwType = 0x1;
			netRes.dwDisplayType = 0x3;
			netRes.dwUsage = 0x1;
			// A null local name connects to the share without assigning a local device to it.
			netRes.LocalName = null;
			netRes.RemoteName = share;
			netRes.Provider = null;

			int lastErr;
			try
			{
				// WNetAddConnection2 takes the password before the username.
				lastErr = WNetAddConnection2(netRes, password, username, 0);
			}
			catch (DllNotFoundException)
			{
				lastErr = 1222; // ERROR_NO_NETWORK: no Windows networking (mpr) where the server does not run on Windows
			}
			// A nonzero result is written to the Windows event log as a warning, and the code is
			// returned to the caller.
			if(lastErr != 0)
			{
				System.Diagnostics.EventLog.WriteEntry("Quamelor Mobile Admin", "Could not connect to share, error: " + lastErr, System.Diagnostics.EventLogEntryType.Warning);
			}
			return lastErr;
		}

		/// <summary>
		/// Browses the volume as the share \\ServerName\hostResourceName; for example, server "fs1"
		/// and volume "DATA" give \\fs1\DATA. A "file" parameter shows file properties. A "path"
		/// parameter is used only when isInsideFolder places it within the share.
		/// </summary>
		public MobileAdminDocument DisplayVolume()
		{
			string volumeName = firstProp(entry,"hostResourceName");
			string folderToBrowse = @"\\" + ServerName + @"\" + volumeName;
			

			if(connectNovellShare(folderToBrowse) != 0)
			{
				// A failed share connection ends the request with status 400 before any directory
				// listing is attempted.
				Response.StatusCode = 400;
				XmlPopup pop = new XmlPopup(GetLocalString("Error", new object[0]), string.Format(GetLocalString("UnableToConnect", new object[0]), folderToBrowse, System.Environment.MachineName), null);
				return pop;
			}

			string path = Request.QueryString["path"];
			
			if (Request.QueryString["file"] != null)
			{
				return DisplayFileProperties();
			}
			else if (path != null)
			{
				if (!isInsideFolder(folderToBrowse, path))
				{
					Response.StatusCode = 400;
					return new XmlPopup(GetLocalString("Error", new object[0]));
				}
				folderToBrowse = path;  
			}
			
			XmlList list = new XmlList(folderToBrowse);
				
			string[] dirs = Directory.GetDirectories(folderToBrowse);
			
			foreach (string d in dirs)
			{
				// Each item shows only the text after the last backslash and carries the full
				// directory path in its "path" parameter.
				list.AddItem(d.Substring(d.LastIndexOf('\\') + 1), CreateUrl("object", entry.DN, "path", d), "folder.png");
			}
				
			string[] files = Directory.GetFiles(folderToBrowse);
			
			foreach (string f in files)
			{
				list.AddItem(f.Substring(f.LastIndexOf('\\') + 1), CreateUrl("object", entry.DN, "file", f), "nds-file.png");
			}
			
			// Back leads to the parent directory entry at the share root, to the volume root one
			// level down, and to the parent folder deeper. For example, \\fs1\DATA\a\b goes back
			// to \\fs1\DATA\a.
			if (path == null || path == @"\\" + ServerName + @"\" + volumeName)
			{
				list.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", getParent(entry.DN)), "cancel");
			}
			else
			{
				string pathUp = path.Substring(0, path.LastIndexOf('\\'));
				
				if (pathUp == @"\\" + ServerName + @"\" + volumeName)
				{
					list.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN), "cancel");
				}
				else
				{
					list.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN, "path", pathUp), "cancel");
				}
			}
			
			return list;
		}
		
		/// <summary>
		/// Maps the share again, ignoring the result, then shows name, folder, size and last write
		/// time of the file in the "file" parameter after checking it lies inside the share.
		/// </summary>
		public MobileAdminDocument DisplayFileProperties()
		{
			string volumeName = firstProp(entry,"hostResourceName");
			string folderToBrowse = @"\\" + ServerName + @"\" + volumeName;
			
			connectNovellShare(folderToBrowse);

			string file = Request.QueryString["file"];
			if (!isInsideFolder(folderToBrowse, file))
			{
				Response.StatusCode = 400;
				return new XmlPopup(GetLocalString("Error", new object[0]));
			}
			FileInfo info = new FileInfo(file);

			XmlForm form = new XmlForm(string.Format(GetLocalString("Properties Of", new object[0]), info.Name));
			form.AddLabel(GetLocalString("Name", new object[0]), info.Name);
			form.AddLabel(GetLocalString("Location", new object[0]), info.DirectoryName);
			form.AddLabel(GetLocalString("Size", new object[0]), info.Length.ToString());
			form.AddLabel(GetLocalString("Last Modified", new object[0]), info.LastWriteTime.ToString());
			
			// The parent is compared to the share root by exact string, while isInsideFolder
			// ignores case, so a differently cased root links back through "path" instead.
			string pathUp = file.Substring(0, file.LastIndexOf('\\'));
			
			if (pathUp == folderToBrowse)
			{
				form.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN), "cancel");
			}
			else
			{
				form.AddLink(GetLocalString("Back", new object[0]), CreateUrl("object", entry.DN, "path", pathUp), "cancel");
			}
			
			return form;
		}
		
		/// <summary>
		/// Takes the text after the last "/", then the part before the first comma, then the part
		/// after the first "=". For example, "cn=bob,ou=sales" gives "bob". Text without "=" is
		/// kept whole, because IndexOf returns -1 and the substring starts at 0.
		/// </summary>
		public string getName(string dn)
		{
			string result = dn.Substring(dn.LastIndexOf("/") + 1);
			
			if(result.IndexOf(",") >= 0)
			{
				result = result.Substring(0, result.IndexOf(","));
			}
			
			result = result.Substring(result.IndexOf("=") + 1);
			
			return result;
		}

		public string getName(LdapEntry entry)
		{
			return getName(entry.DN);
		}

		/// <summary>
		/// Returns "" for a missing attribute or one with no values, otherwise the first value, so
		/// callers can fill text fields without null checks.
		/// </summary>
		public static string firstProp (LdapEntry entry, String strProp)
		{
			LdapAttribute attr = entry.getAttribute(strProp);

			if (attr == null || (attr.size () == 0))
				return "";

			return attr.StringValue;
		}
		
		/// <summary>
		/// After the login is removed, the next root request finds no connection and shows the
		/// login form.
		/// </summary>
		public MobileAdminDocument DoLogout()
		{
			CurrentUserInfo.RemoveProperty(ServerName, "NovellLogin");
			CurrentUserInfo.Save();
			
			XmlPopup pop = new XmlPopup(GetLocalString("Logged out of Novell", new object[0]), CreateUrl("object", ""));
			pop.AddClearCache(CreateUrl("object", ""));
			return pop;
		}
		
		/// <summary>
		/// Creates an inetOrgPerson under the current entry, named by cn. A password mismatch
		/// returns a popup before anything is written. Uid and password are added only when
		/// supplied, and passwordAllowChange is set to "true" in every case.
		/// </summary>
		private MobileAdminDocument DoNewUser()
		{
			// String != compares values; two missing fields are both null and count as matching.
			if (Request.Form[GetLocalString("Password", new object[0])] != Request.Form[GetLocalString("Retype Password", new object[0])])
			{
				return new XmlPopup(GetLocalString("Passwords do not match", new object[0]));
			}
			
			string name = Request.Form[GetLocalString("Name", new object[0])];
			
			LdapAttributeSet attribs = new LdapAttributeSet();
			
			attribs.Add(new LdapAttribute("objectclass", "inetOrgPerson"));
			attribs.Add(new LdapAttribute("cn", name));
			attribs.Add(new LdapAttribute("sn", Request.Form[GetLocalString("Surname", new object[0])]));
			
			if (Request.Form[GetLocalString("Unique ID", new object[0])] != null && Request.Form[GetLocalString("Unique ID", new object[0])].Length > 0)
			{
				attribs.Add(new LdapAttribute("uid", Request.Form[GetLocalString("Unique ID", new object[0])]));
			}
			
			// A whitespace-only password is skipped; any other password is stored as typed,
			// without trimming.
			if (Request.Form[GetLocalString("Password", new object[0])] != null && Request.Form[GetLocalString("Password", new object[0])].Trim().Length > 0)
			{
				attribs.Add(new LdapAttribute("userpassword", Request.Form[GetLocalString("Password", new object[0])]));
			}

			attribs.Add(new LdapAttribute("passwordAllowChange", "true"));
			
			// The name is escaped for the DN but stored unescaped in cn. For example, "Smith, J"
			// under "ou=sales,o=acme" gives "cn=Smith\, J,ou=sales,o=acme".
			LdapEntry child = new LdapEntry("cn=" + escapeDNValue(name) + "," + entry.DN, attribs);
			connection.Add(child);

			XmlPopup pop = new XmlPopup(string.Format(GetLocalString("New User Created", new object[0]), name), CreateUrl("object", child.DN));
			// Clears the parent's cached listing so the new child appears there.
			pop.AddClearCache(CreateUrl("object", entry.DN));

			return pop;
		}

		/// <summary>
		/// Creates a groupOfNames under the current entry with the typed name as cn and as the
		/// escaped RDN value. The group is added with no members.
		/// </summary>
		private MobileAdminDocument DoNewGroup()
		{
			string name = Request.Form[GetLocalString("Name", new object[0])];

			LdapAttributeSet attribs = new LdapAttributeSet();

			attribs.Add(new LdapAttribute("objectclass", "groupOfNames"));
			attribs.Add(new LdapAttribute("cn", name));
			
			LdapEntry child = new LdapEntry("cn=" + escapeDNValue(name) + "," + entry.DN, attribs);
			connection.Add(child);

			XmlPopup pop = new XmlPopup(string.Format(GetLocalString("New Group Created",new object[0]), name), CreateUrl("object", child.DN));
			pop.AddClearCache(CreateUrl("object", entry.DN));

			return pop;
		}

		/// <summary>
		/// Only objectclass is sent as an attribute; the unit's name appears solely in the "ou="
		/// RDN of the new DN.
		/// </summary>
		private MobileAdminDocument DoNewOrganizationalUnit()
		{
			string name = Request.Form[GetLocalString("Name", new object[0])];

			LdapAttributeSet attribs = new LdapAttributeSet();

			attribs.Add(new LdapAttribute("objectclass", "organizationalUnit"));
			
			LdapEntry child = new LdapEntry("ou=" + escapeDNValue(name) + "," + entry.DN, attribs);
			connection.Add(child);

			XmlPopup pop = new XmlPopup(string.Format(GetLocalString("New Organizational Unit Created", new object[0]), name), CreateUrl("object", child.DN));
			pop.AddClearCache(CreateUrl("object", entry.DN));

			return pop;
		}

		/// <summary>
		/// Deletes the current entry, then sends the user to the parent and clears the cached pages
		/// of both.
		/// </summary>
		private MobileAdminDocument DeleteEntry()
		{
			string dn = entry.DN;
			string parentDN = getParent(entry.DN);
			
			connection.Delete(dn);
			
			XmlPopup pop = new XmlPopup(GetLocalString("Deleted", new object[0]), CreateUrl("object", parentDN));
			pop.AddClearCache(CreateUrl("object", dn));
			pop.AddClearCache(CreateUrl("object", parentDN));

			return pop;
		}

		/// <summary>
		/// Builds the new RDN from the attribute type of the old one and the escaped new name. For
		/// example, "cn=bob,ou=sales,o=acme" renamed to "robert" passes "cn=robert" with parent
		/// "ou=sales,o=acme". The true argument asks the server to drop the old RDN value.
		/// </summary>
		private MobileAdminDocument DoRename()
		{
			string oldDN = entry.DN;
			string parentDN = getParent(entry.DN);
			string oldName = getName(entry.DN);
			
			string newDN = oldDN.Substring(0, oldDN.IndexOf('=') + 1) + escapeDNValue(Request.Form[GetLocalString("New name", new object[0])]);
			
			connection.Rename(oldDN, newDN, parentDN, true);
			
			string newObjectDN = newDN;
			
			// Rebuilds the full new DN for the popup link; an entry directly under the root has no
			// parent to append.
			if (parentDN.Length > 0)
			{
				newObjectDN = newObjectDN + "," + parentDN;
			}

			XmlPopup pop = new XmlPopup(GetLocalString("Renamed", new object[0]), CreateUrl("object", newObjectDN));
			pop.AddClearCache(CreateUrl("object", oldDN));
			pop.AddClearCache(CreateUrl("object", parentDN));

			return pop;
		}

		/// <summary>
		/// Escapes filter metacharacters. The backslash is replaced first, so the escapes added
		/// afterwards are not escaped again. '*' is left alone, so wildcards in a search still
		/// work: "a(b)*" becomes "a\28b\29*".
		/// </summary>
		private static string escapeFilterValue(string value)
		{
			if (value == null)
			{
				return null;
			}
			
			return value.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
		}

		/// <summary>
		/// Escapes a value for use in a DN. The backslash goes first so later escapes are not
		/// doubled, then the special characters are escaped, then a trailing space, then a leading
		/// '#' or space. For example, " a,b " becomes "\ a\,b\ ".
		/// </summary>
		private static string escapeDNValue(string value)
		{
			if (value == null)
			{
				return null;
			}
			
			// Checked on the original value. The replacements never add or remove a final space,
			// so the last character of result is still that space and can be swapped for "\ ".
			bool trailingSpace = value.EndsWith(" ");
			string result = value.Replace("\\", "\\\\").Replace(",", "\\,").Replace("+", "\\+").Replace("\"", "\\\"").Replace("<", "\\<").Replace(">", "\\>").Replace(";", "\\;").Replace("=", "\\=");
			if (trailingSpace)
			{
				result = result.Substring(0, result.Length - 1) + "\\ ";
			}
			if (result.StartsWith("#") || result.StartsWith(" "))
			{
				result = "\\" + result;
			}
			return result;
		}

		/// <summary>
		/// Normalizes both paths with GetFullPath, which resolves ".." segments, then trims
		/// trailing backslashes and lowercases. A match is equality or a prefix followed by a
		/// backslash, so \\fs1\DATA2 is not inside \\fs1\DATA and \\fs1\DATA\a\..\..\x resolves
		/// outside it. A null candidate is never inside.
		/// </summary>
		private static bool isInsideFolder(string folder, string candidate)
		{
			if (candidate == null)
			{
				return false;
			}
			
			string root = Path.GetFullPath(folder).TrimEnd('\\').ToLower();
			string full = Path.GetFullPath(candidate).TrimEnd('\\').ToLower();
			return full == root || full.StartsWith(root + "\\");
		}

		/// <summary>
		/// The name comes from the posted form, or from the "query" parameter when returning
		/// through a paging or back URL. The search base is "entryDN", or the current entry. On
		/// those returning URLs no type is posted, so findType is null and the search covers all
		/// types.
		/// </summary>
		private MobileAdminDocument DoFind()
		{
			string name = Request.Form[GetLocalString("Name", new object[0])];
			
			if(name == null)
			{
				name = Request.QueryString["query"];
			}
			
			string entryDN = Request.QueryString["entryDN"];
			if(entryDN == null)
			{
				entryDN = entry.DN;
			}
			
			string search;
			string filterName = escapeFilterValue(name);
			string findType = Request.Form[GetLocalString("Object type", new object[0])];
			
			// The type choice wraps the escaped name test in an objectClass condition; without a
			// choice the filter is the name test alone.
			if (findType == GetLocalString("Users", new object[0]))
			{
				search = "(&(objectClass=iNetOrgPerson)(name=" + filterName + "))";
			}
			else if (findType == GetLocalString("Groups", new object[0]))
			{
				search = "(&(objectClass=groupOfNames)(name=" + filterName + "))";
			}
			else
			{
				search = "(name=" + filterName + ")";
			}

			// The list carries a URL with command=DoFind plus the encoded query and base, so
			// further pages route back here through DisplayServiceHomePage.
			XmlList list = new XmlList(GetLocalString("Find results", new object[0]), true, Request, 40, true, ServiceHomePage + "&command=DoFind&query=" + UrlEncode(name) + "&entryDN=" + UrlEncode(entryDN));
			
			LogAudit("ldap DoFind query " + search + " in " + entryDN, MobileAdminSettings.LogLevelEnum.Debug);
			// A subtree search from the base, so matches at any depth below entryDN are returned,
			// limited by cons.
			LdapSearchResults resultset = connection.Search(entryDN, LdapConnection.SCOPE_SUB, search, null, false, cons);
			
			while (resultset.hasMore())
			{
				LdapEntry child = resultset.next();
				
				addEntryToList(list, child, name, entryDN);
			}
			
			// With no matches, a popup is returned in place of an empty list.
			if (list.Count == 0)
			{
				return new XmlPopup(GetLocalString("No results found", new object[0]));
			}

			list.AddLink(GetLocalString("Back", new object[0]), CreateUrl(new MobileAdminCommand(DisplayFind), "object", entryDN), "cancel");
			
			return list;
		}

		/// <summary>
		/// Links a user, named by the typed DN, to the current group in both directions. The user
		/// gets groupMembership and securityEquals, and the group gets uniqueMember and
		/// equivalentToMe. The two Modify calls are separate, so a failure in the second leaves the
		/// first in place. LDAP errors become a 400 popup here.
		/// </summary>
		public MobileAdminDocument DoAddMember()
		{
			string name = Request.Form[GetLocalString("Object name:", new object[0])];
			string groupDN = entry.DN;
			
			try
			{
				LdapModification [] mods = new LdapModification[2];
				LdapAttribute attr = new LdapAttribute("groupMembership", groupDN);
				mods[0] = new LdapModification( LdapModification.ADD, attr  );
				LdapAttribute attr2 = new LdapAttribute("securityEquals", groupDN);
				mods[1] = new LdapModification( LdapModification.ADD, attr2);
				
				connection.Modify(name, mods);
				
				
				LdapModification [] mods2 = new LdapModification[2];
				LdapAttribute uniqueMembers = new LdapAttribute("uniqueMember", name);
				mods2[0] = new LdapModification( LdapModification.ADD, uniqueMembers  );
				LdapAttribute equivalentToMe = new LdapAttribute("equivalentToMe", name);
				mods2[1] = new LdapModification( LdapModification.ADD, equivalentToMe );
				
				connection.Modify(groupDN, mods2);
				

				// Clears the user's membership list and the group's member list so both show the
				// new link.
				XmlPopup pop = new XmlPopup(string.Format(GetLocalString("Added member", new object[0]), getName(name), getName(entry)), CreateUrl(new MobileAdminCommand(DisplayMembers), "object", entry.DN));
				pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayMembership), "object", name));
				pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayMembers), "object", entry.DN));

				return pop;
			}
			catch(LdapException exc)
			{
				Response.StatusCode = 400;
				XmlPopup pop = new XmlPopup(GetLocalString("LDAP Error", new object[] {exc.Message}));
				return pop;
			}
		}

		/// <summary>
		/// Reverses DoAddMember for the member DN taken from the query string, with DELETE
		/// modifications on both sides. LDAP errors are not caught here and reach DispatchMethod.
		/// </summary>
		public MobileAdminDocument DoRemoveMember()
		{
			string name = Request.QueryString["member"];
			
			string groupDN = entry.DN;
			
			LdapModification [] mods = new LdapModification[2];
			LdapAttribute attr = new LdapAttribute("groupMembership", groupDN);
			mods[0] = new LdapModification( LdapModification.DELETE, attr  );
			LdapAttribute attr2 = new LdapAttribute("securityEquals", groupDN);
			mods[1] = new LdapModification( LdapModification.DELETE, attr2);
			
			connection.Modify(name, mods);

			LdapModification [] mods2 = new LdapModification[2];
			LdapAttribute uniqueMembers = new LdapAttribute("uniqueMember", name);
			mods2[0] = new LdapModification( LdapModification.DELETE, uniqueMembers  );
			LdapAttribute equivalentToMe = new LdapAttribute("equivalentToMe", name);
			mods2[1] = new LdapModification( LdapModification.DELETE, equivalentToMe );
			
			connection.Modify(groupDN, mods2);

			XmlPopup pop = new XmlPopup(string.Format(GetLocalString("Removed Member", new object[0]), getName(name), getName(entry.DN)), CreateUrl(new MobileAdminCommand(DisplayMembers), "object", entry.DN));
			pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayMembership), "object", name));
			pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayMembers), "object", entry.DN));
			return pop;
		}
		
		/// <summary>
		/// Here the current entry is the user, so the variable groupDN holds the user's DN and name
		/// is the typed group DN. The same four attributes as in DoAddMember are written with the
		/// two sides swapped.
		/// </summary>
		public MobileAdminDocument DoAddMembership()
		{
			string name = Request.Form[GetLocalString("Object name:", new object[0])];

			string groupDN = entry.DN;

			try
			{
				LdapModification [] mods = new LdapModification[2];
				LdapAttribute attr = new LdapAttribute("groupMembership", name);
				mods[0] = new LdapModification( LdapModification.ADD, attr  );
				LdapAttribute attr2 = new LdapAttribute("securityEquals", name);
				mods[1] = new LdapModification( LdapModification.ADD, attr2);
				
				connection.Modify(groupDN, mods);

				LdapModification [] mods2 = new LdapModification[2];
				LdapAttribute uniqueMembers = new LdapAttribute("uniqueMember", groupDN);
				mods2[0] = new LdapModification( LdapModification.ADD, uniqueMembers);
				LdapAttribute equivalentToMe = new LdapAttribute("equivalentToMe", groupDN);
				mods2[1] = new LdapModification( LdapModification.ADD, equivalentToMe);
				
				connection.Modify(name, mods2);

				// The message arguments are in the opposite order from DoAddMember so that both
				// messages name the member and the group in the same positions.
				XmlPopup pop = new XmlPopup(string.Format(GetLocalString("Added member", new object[0]), getName(entry.DN), getName(name)), CreateUrl(new MobileAdminCommand(DisplayMembership), "object", entry.DN));
				pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayMembership), "object", entry.DN));
				pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayMembers), "object", name));

				return pop;
			}
			catch(LdapException exc)
			{
				Response.StatusCode = 400;
				XmlPopup pop = new XmlPopup(GetLocalString("LDAP Error", new object[] {exc.Message}));
				return pop;
			}
		}
		
		/// <summary>
		/// Reverses DoAddMembership for the group DN in the "membership" parameter. Failures
		/// propagate to DispatchMethod.
		/// </summary>
		public MobileAdminDocument DoRemoveMembership()
		{
			string name = Request.QueryString["membership"];
			
			string groupDN = entry.DN;
			
			LdapModification [] mods = new LdapModification[2];
			LdapAttribute attr = new LdapAttribute("groupMembership", name);
			mods[0] = new LdapModification( LdapModification.DELETE, attr  );
			LdapAttribute attr2 = new LdapAttribute("securityEquals", name);
			mods[1] = new LdapModification( LdapModification.DELETE, attr2);
			
			connection.Modify(groupDN, mods);

			LdapModification [] mods2 = new LdapModification[2];
			LdapAttribute uniqueMembers = new LdapAttribute("uniqueMember", groupDN);
			mods2[0] = new LdapModification( LdapModification.DELETE, uniqueMembers  );
			LdapAttribute equivalentToMe = new LdapAttribute("equivalentToMe", groupDN);
			mods2[1] = new LdapModification( LdapModification.DELETE, equivalentToMe );
			
			connection.Modify(name, mods2);

			XmlPopup pop = new XmlPopup(string.Format(GetLocalString("Removed Member", new object[0]), getName(entry), getName(name)), CreateUrl(new MobileAdminCommand(DisplayMembership), "object", entry.DN));
			pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayMembership), "object", entry.DN));
			pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayMembers), "object", name));
			return pop;
		}
		
		/// <summary>
		/// Appends at most one modification comparing the posted value with the entry's current
		/// first value. Null means the field was not posted, and nothing happens. A missing
		/// attribute with text gives ADD; an attribute with no values gives REPLACE. A differing
		/// first value gives DELETE when the text is empty, otherwise REPLACE, which keeps only the
		/// new value. For example, title "Manager" posted as "Director" gives REPLACE, and as ""
		/// gives DELETE.
		/// </summary>
		public void changeValue(ArrayList modList, string name, string newValue)
		{
			if (newValue != null)
			{
				LdapAttribute attr = entry.getAttribute(name);
			
				if (attr == null)
				{
					if (newValue.ToString().Length > 0)
					{
						attr = new LdapAttribute(name, newValue);
						modList.Add(new LdapModification(LdapModification.ADD, attr));
					}
				}
				else if (attr.size() == 0)
				{
					if (newValue.ToString().Length > 0)
					{
						attr = new LdapAttribute(name, newValue);
						modList.Add(new LdapModification(LdapModification.REPLACE, attr));
					}
				}
				else if (attr.StringValue != newValue)
				{
					if (newValue.ToString().Length == 0)
					{
						modList.Add(new LdapModification(LdapModification.DELETE, attr));
					}
					else
					{
						attr = new LdapAttribute(name, newValue);
						modList.Add(new LdapModification(LdapModification.REPLACE, attr));
					}
				}
			}
		}
		
		/// <summary>
		/// Saves the twelve editable user fields, using the same localized labels DisplayUser used
		/// as form keys. All changes go to the server in one Modify call.
		/// </summary>
		private MobileAdminDocument DoSaveUser()
		{
			ArrayList modList = new ArrayList();
			
			changeValue(modList, "givenName", Request.Form[GetLocalString("Given name", new object[0])]);
			changeValue(modList, "sn", Request.Form[GetLocalString("Last name", new object[0])]);
			changeValue(modList, "fullName", Request.Form[GetLocalString("Full name", new object[0])]);
			changeValue(modList, "generationQualifier", Request.Form[GetLocalString("Qualifier", new object[0])]);
			changeValue(modList, "initials", Request.Form[GetLocalString("Middle Initial", new object[0])]);
			changeValue(modList, "title", Request.Form[GetLocalString("Title", new object[0])]);
			changeValue(modList, "l", Request.Form[GetLocalString("Location", new object[0])]);
			changeValue(modList, "ou", Request.Form[GetLocalString("Department", new object[0])]);
			changeValue(modList, "telephoneNumber", Request.Form[GetLocalString("Telephone", new object[0])]);
			changeValue(modList, "facsimileTelephoneNumber", Request.Form[GetLocalString("Fax Number", new object[0])]);
			changeValue(modList, "mail", Request.Form[GetLocalString("E-Mail Address", new object[0])]);
			changeValue(modList, "description", Request.Form[GetLocalString("Description", new object[0])]);
			
			LdapModification [] modAry = new LdapModification[modList.Count];
			
			System.Type.GetType("Novell.Directory.LdapModification");
			modAry = (LdapModification[]) modList.ToArray(typeof(LdapModification));

			connection.Modify(entry.DN, modAry);
			
			XmlPopup pop = new XmlPopup(GetLocalString("Saved", new object[0]), CreateUrl("object", entry.DN));
			pop.AddClearCache(CreateUrl("object", entry.DN));

			return pop;
		}

		public MobileAdminDocument DoSaveRestrictions()
		{
			ArrayList modList = new ArrayList();
			
			XmlPopup pop;
			
			// The posted checkbox text is passed through unchanged as the new loginDisabled value.
			string disabled = Request.Form[GetLocalString("Account Disabled", new object[0])];
			if (disabled != null)
			{
				changeValue(modList, "loginDisabled", disabled);
			}

			string lockedByIntruder = Request.Form[GetLocalString("Account locked", new object[0])];
			// The lock is only ever cleared, never set. Text that Boolean.Parse rejects throws
			// FormatException, which is not caught here.
			if (lockedByIntruder != null && !Boolean.Parse(lockedByIntruder))
			{
				changeValue(modList, "lockedByIntruder", "false");
			}
			
			string allowChange = Request.Form[GetLocalString("Allow change password", new object[0])];
			if (allowChange != null)
			{
				changeValue(modList, "passwordAllowChange", allowChange);
			}
			
			string passwordExpire = Request.Form["Password Expires"];
			if (passwordExpire != null && passwordExpire.Trim().Length != 0)
			{
				DateTime dt = new DateTime();
				try
				{
					// Parses the text as server local time and converts it to UTC. The "u" format
					// gives "yyyy-MM-dd HH:mm:ssZ", and removing ':', '-' and ' ' leaves
					// "yyyyMMddHHmmssZ", the layout DisplayRestrictions reads.
					dt = DateTime.Parse(passwordExpire);
					DateTime toGMT = dt.ToUniversalTime();
					string formattedDT = toGMT.ToString("u");
					formattedDT = formattedDT.Replace(":","").Replace("-","").Replace(" ","");
					changeValue(modList, "passwordExpirationTime", formattedDT);
				}
				catch(Exception exc)
				{
					// Only a parse failure returns to the form; other exceptions are swallowed,
					// and the save continues without an expiration change.
					if(exc is System.FormatException)
					{
						pop = new XmlPopup("Invalid Date Time Specification", CreateUrl(new MobileAdminCommand(DisplayRestrictions), "object", entry.DN));
						pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayRestrictions), "object", entry.DN));
						return pop;
					}
				}
			}

			string loginGraceRemaining = Request.Form["Remaining grace logins"];
			if (loginGraceRemaining != null && loginGraceRemaining.Trim().Length != 0)
			{
				changeValue(modList, "loginGraceRemaining", loginGraceRemaining);
			}
			
			// A non-blank new password must match the retyped one. A mismatch returns a popup
			// before any change is written.
			if (Request.Form[ GetLocalString("New Password", new object[0]) ].Trim().Length != 0)
			{
				if (Request.Form[GetLocalString("New Password", new object[0])] != Request.Form[GetLocalString("Retype Password", new object[0])])
				{
					pop = new XmlPopup(GetLocalString("Confirm password does not match new password", new object[0]), null);
					return pop;
				}
				else
				{
					LdapAttribute attr = new LdapAttribute("userPassword", Request.Form[GetLocalString("New Password", new object[0])]);
					// The password is sent as an ADD of userPassword in the same Modify call as
					// the other restriction changes.
					modList.Add(new LdapModification(LdapModification.ADD, attr));
				}
			}
			
			LdapModification [] modAry = new LdapModification[modList.Count];
			
			System.Type.GetType("Novell.Directory.LdapModification");
			modAry = (LdapModification[]) modList.ToArray(typeof(LdapModification));

			connection.Modify(entry.DN, modAry);
			
			pop = new XmlPopup(GetLocalString("Saved", new object[0]), CreateUrl(new MobileAdminCommand(DisplayRestrictions), "object", entry.DN));
			pop.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayRestrictions), "object", entry.DN));

			return pop;
		}

		/// <summary>
		/// Saves the five editable group fields in one Modify call. LDAP errors are answered here
		/// with a 400 popup instead of going through DispatchMethod.
		/// </summary>
		private MobileAdminDocument DoSaveGroup()
		{
			ArrayList modList = new ArrayList();
			
			try
			{
				changeValue(modList, "owner", Request.Form[GetLocalString("Owner", new object[0])]);
				changeValue(modList, "l", Request.Form[GetLocalString("Location", new object[0])]);
				changeValue(modList, "ou", Request.Form[GetLocalString("Department", new object[0])]);
				changeValue(modList, "o", Request.Form[GetLocalString("Organization", new object[0])]);
				changeValue(modList, "description", Request.Form[GetLocalString("Description", new object[0])]);
				
				LdapModification [] modAry = new LdapModification[modList.Count];
				
				System.Type.GetType("Novell.Directory.LdapModification");
				modAry = (LdapModification[]) modList.ToArray(typeof(LdapModification));

				connection.Modify(entry.DN, modAry);

				XmlPopup pop = new XmlPopup(GetLocalString("Saved", new object[0]), CreateUrl("object", entry.DN));
				pop.AddClearCache(CreateUrl("object", entry.DN));

				return pop;
			}
			catch (LdapException exc)
			{
				Response.StatusCode = 400;
				XmlPopup pop = new XmlPopup(GetLocalString("LDAP Error", new object[] {exc.Message}));
				return pop; 
			}
		}

		/// <summary>
		/// Saves the four editable unit fields. The popup returns through Properties, which routes
		/// units back to DisplayOUProperties.
		/// </summary>
		private MobileAdminDocument DoSaveOrganizationalUnit()
		{
			ArrayList modList = new ArrayList();
			
			changeValue(modList, "l", Request.Form[GetLocalString("Location", new object[0])]);
			changeValue(modList, "telephoneNumber", Request.Form[GetLocalString("Telephone", new object[0])]);
			changeValue(modList, "facsimileTelephoneNumber", Request.Form[GetLocalString("Fax Number", new object[0])]);
			changeValue(modList, "description", Request.Form[GetLocalString("Description", new object[0])]);
			
			LdapModification [] modAry = new LdapModification[modList.Count];
			
			System.Type.GetType("Novell.Directory.LdapModification");
			modAry = (LdapModification[]) modList.ToArray(typeof(LdapModification));

			connection.Modify(entry.DN, modAry);
			
			XmlPopup pop = new XmlPopup(GetLocalString("Saved", new object[0]), CreateUrl(new MobileAdminCommand(Properties), "object", entry.DN));
			pop.AddClearCache(CreateUrl(new MobileAdminCommand(Properties), "object", entry.DN));

			return pop;
		}
	}
}
