/*
 * Serves a directory admin page over LDAP. GET requests render XML lists, forms and popups for
 * domains, organizational units, containers, users, groups and computers. POST requests apply
 * changes: creating objects, editing attributes, resetting passwords, changing group membership
 * and managing mail settings. DoGet and DoPost each read the object path and command from the
 * query string, open one DirectoryEntry through getDirectoryEntry (which refuses paths outside the
 * configured server), and dispatch first on the command and then on the entry's schema class.
 * Display methods write XmlForm, XmlList, XmlPopup or MultipartDocument output to Response, while
 * do methods change the entry, call CommitChanges and answer with a popup that names cached pages
 * to clear. Every link carries the object's path, URL-encoded, in the object parameter, and that
 * is how the next request finds its entry again.
 */
using System;
using System.DirectoryServices;
using System.Web;
using System.Runtime.InteropServices;
using System.Collections;
using activedsnet;
using LdapException = Novell.Directory.Ldap.LdapException;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Browses and manages Active Directory objects.
	/// </summary>
	public class ActiveDirectory : BasePage
	{

		/// <summary>
		/// Every directory object the page opens goes through here, so checkServerPath runs before
		/// any bind, and a path naming another server throws ArgumentException instead of
		/// connecting. The caller owns the returned entry.
		/// </summary>
		private DirectoryEntry getDirectoryEntry( string path ) {
			checkServerPath(path);
			// The entry binds with the account configured for the page. ServerBind tells the
			// provider that the path names a specific server rather than a domain.
			DirectoryEntry entry = new DirectoryEntry(path, ConnectAsUsername, ConnectAsPassword, AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);
			// EndsWith is case-sensitive here, so only a path ending exactly in "/RootDSE" gets
			// the eager read below. Callers that later index Properties["defaultNamingContext"] or
			// Properties["configurationNamingContext"] on the RootDSE depend on that read having
			// happened.
			if (path.EndsWith("/RootDSE")) {
				string rootName = entry.Name; // Mono reads the root DSE's attributes only on this first call
			}
			return entry;
		}

		private void checkServerPath(string path) {
			string serverPrefix = "LDAP://" + ServerName;
			// Two tests are combined: exact equality covers the server root that DoPost and the
			// searches use, and the "prefix plus slash" test covers every object path below it.
			if (path == null || !(String.Compare(path, serverPrefix, StringComparison.OrdinalIgnoreCase) == 0 || path.StartsWith(serverPrefix + "/", StringComparison.OrdinalIgnoreCase))) {
				throw new ArgumentException("The object path does not refer to the configured directory server.");
			}
		}

		/// <summary>
		/// The COMException Windows' directory services give for the LDAP errors the page tells apart, which Mono's
		/// throw as an LdapException: no such object, logon failure, object already exists.
		/// </summary>
		private static COMException asComException(Exception e) {
			LdapException ldap = e as LdapException;
			if (ldap == null) {
				// Anything that is not an LdapException is cast straight to COMException. Both
				// callers reach this only from a catch filtered to COMException or LdapException,
				// so the cast holds for them.
				return (COMException) e;
			} else if (ldap.ResultCode == LdapException.NO_SUCH_OBJECT) {
				// These are the error codes DoGet and DoPost compare ErrorCode against. An LDAP
				// no-such-object result and an LDAP bad-credentials result therefore reach the
				// same popups as the corresponding Windows errors.
				return new COMException(ldap.Message, -2147016656);
			} else if (ldap.ResultCode == LdapException.INVALID_CREDENTIALS) {
				return new COMException(ldap.Message, -2147023570);
			} else if (ldap.ResultCode == LdapException.ENTRY_ALREADY_EXISTS) {
				// This case keeps the default error code. DoPost recognises it only by the "The
				// object already exists" text in the message, so changing this prefix would send
				// the error to the generic popup instead.
				return new COMException("The object already exists. " + ldap.Message);
			}
			// Any other LDAP result becomes a COMException with a default error code, so it falls
			// through to the generic error popup in both handlers.
			return new COMException(ldap.Message);
		}

		/// <summary>
		/// Converts a binary SID into its "S-1-..." string form, which getPrimaryGroupSid,
		/// getMemberOf and getMembers rely on. Where the library cannot be loaded the call throws
		/// DllNotFoundException, which getMembers catches.
		/// </summary>
		[DllImport("Advapi32.dll")]
		private static extern bool ConvertSidToStringSid([MarshalAs(UnmanagedType.AsAny)]object sid, out string stringSid);

		/// <summary>
		/// Escapes backslash, asterisk, both parentheses and NUL as a backslash plus two hex
		/// digits. User text in find, the add-member and add-member-of searches and the forwarding
		/// lookup is therefore matched literally instead of changing the filter's structure.
		/// </summary>
		private static string escapeLdapFilter(string value) {
			if (value == null) {
				return null;
			}
			// The backslash must be replaced first. Otherwise the backslashes added by the later
			// replacements would be escaped again. For example, "a*b" becomes "a\2ab", while
			// reversing the order would give "a\5c2ab". A null input stays null, so the caller's
			// filter ends up with an empty name value.
			return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
		}

		/// <summary>
		/// The ambiguous name match of an escaped value: names, display names and logon names that start with it.
		/// Written out, because only Active Directory knows the anr shorthand.
		/// </summary>
		private static string anr(string escapedValue) {
			// With escapedValue "smi" this yields
			// (|(name=smi*)(displayName=smi*)(sAMAccountName=smi*)). Callers wrap the result in
			// (&...) to add an objectCategory test. The value is pasted in unchanged, so it must
			// already have gone through escapeLdapFilter.
			return "(|(name=" + escapedValue + "*)(displayName=" + escapedValue + "*)(sAMAccountName=" + escapedValue + "*))";
		}

		/// <summary>
		/// Renders the page for a GET. The object query parameter picks the entry and the command
		/// parameter picks the view. Commands that apply to any object are tested first. Only when
		/// none matches does the entry's SchemaClassName choose a default view, and users and
		/// groups then look at the command again for their own sub-pages. COMException and
		/// LdapException are logged and turned into a 400 popup; other exceptions, such as
		/// checkServerPath's ArgumentException, leave this method.
		/// </summary>
		public override void DoGet(Object oSender, EventArgs oEvent) {

			string objectPath = Request.QueryString["object"];
			string strCommand = Request.QueryString["command"];
						
			DirectoryEntry entry = null;
			try {
				if (objectPath == null) {
					// initial call, we need to find out the default namingcontext to browse
					DirectoryEntry rootDSE = getDirectoryEntry( "LDAP://" + ServerName + "/RootDSE");
					objectPath = "LDAP://" + ServerName + "/" + rootDSE.Properties["defaultNamingContext"][0].ToString();
					// The RootDSE entry is closed at once; only the string path is carried
					// forward.
					rootDSE.Close();
				}
				
				// This is the one entry the finally block closes. Entries opened by the display
				// methods are not tracked here.
				entry = getDirectoryEntry( objectPath );
                            
				// Because these commands are tested before the schema class, a command such as
				// find or move works the same on a domain, an OU, a user or a group.
				if (strCommand == "newuser") { 
					displayNewUser(entry);
				} else if (strCommand == "newgroup") {
					displayNewGroup(entry);
				} else if (strCommand == "newou") {
					displayNewOU(entry);
				} else if (strCommand == "find") {
					// On GET, find has two steps. Without a find parameter it shows the search
					// form; with one it runs the search. The URL that find hands to its result
					// list includes find and findFilter, so following that URL runs the same
					// search again through this branch.
					if (Request.QueryString["find"] == null) {
						displayFind(entry);
					} else {
						find(entry, Request.QueryString["find"], Request.QueryString["findFilter"]);
					}
				} else if (strCommand == "rename") {
					displayRename( entry );
				} else if (strCommand == "move") {
					displayMove( entry );
				} else if (strCommand == "exchange") {
					displayExchangeTasks( entry );
				} else if (strCommand == "exchangemovemailbox") {
					displayExchangeMoveMailbox( entry );
				} else if (strCommand == "exchangeaddresses") {
					displayExchangeAddresses( entry );
				} else if (strCommand == "exchangenewemailaddress") {
					displayNewEmailAddress( entry );
				} else if (strCommand == "exchangeedit") {
					string oldEmail = Request.QueryString["exchangeemail"];
					displayEditEmailAddress( entry, oldEmail );
				} else if (strCommand == "createmailbox") {
					displayCreateMailbox(entry);
				} else if (strCommand == "establishemail") {
					displayEstablishEmail(entry);
				} else if (strCommand == "exchangedelrestrictions") {
					displayExchangeDeliveryRestrictions(entry);
				} else if (strCommand == "exchangedeloptions") {
					displayExchangeDeliveryOptions(entry);
				} else if (strCommand == "exchangelimits") {
					displayExchangeStorageLimits(entry);
				} else if (entry.SchemaClassName == "domainDNS") {
					// display all the OUs in the root
					Response.ContentType = "text/xml";
					// The domain view is the only one whose Back link goes to the server home page
					// instead of a parent object.
					XmlList list = new XmlList(String.Format(GetLocalString("Active Directory"), ServerName),false,Request,40);
					displayChildren(list,entry);
					list.AddLink(GetLocalString("Find"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=find");
					list.AddLink(GetLocalString("New User"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=newuser");
					list.AddLink(GetLocalString("New Organizational Unit"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=newou");
					list.AddLink(GetLocalString("New Group"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=newgroup");
					list.AddLink(GetLocalString("Back"), ServerHomePage,"cancel");
					// Content-Location is set only for the domain view. For the first request,
					// which had no object parameter, this gives the client the page's full URL
					// with the resolved path.
					Response.AddHeader("Content-Location", ServiceHomePage + "&object=" + UrlEncode(entry.Path));
					Response.Write(list.ToString());
				} else if (entry.SchemaClassName == "organizationalUnit") {
					// display new users,contacts and new OU
					Response.ContentType = "text/xml";
					// The OU view offers the same four actions as the domain view, but its Back
					// link goes to the parent's path.
					XmlList list = new XmlList(string.Format(GetLocalString("Organization"), firstProp(entry,"Name")),false,Request,40);
					displayChildren(list,entry);
					list.AddLink(GetLocalString("Find"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=find");
					list.AddLink(GetLocalString("New User"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=newuser");
					list.AddLink(GetLocalString("New Organizational Unit"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=newou");
					list.AddLink(GetLocalString("New Group"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=newgroup");
					list.AddLink(GetLocalString("Back"), ServiceHomePage  + "&object=" + UrlEncode(entry.Parent.Path),"cancel");
					Response.Write(list.ToString());
				} else if (entry.SchemaClassName == "container" || entry.SchemaClassName == "builtinDomain" || entry.SchemaClassName == "lostAndFound" || entry.SchemaClassName == "msExchSystemObjectsContainer") {
					// display containers
					Response.ContentType = "text/xml";
					// These four classes are shown as plain containers. They get Find, New User
					// and New Group, but no New Organizational Unit link.
					XmlList list = new XmlList(firstProp(entry,"Name"),false,Request,40);
					displayChildren(list,entry);
					list.AddLink(GetLocalString("Find"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=find");
					list.AddLink(GetLocalString("New User"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=newuser");
					list.AddLink(GetLocalString("New Group"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=newgroup");
					list.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Parent.Path),"cancel");
					Response.Write(list.ToString());
				} else if (entry.SchemaClassName == "user") {
					// display screen allowing user to look at and manipulate
					// a few properties
					if (strCommand == "memberof") {
						// display the list of groups that the entry belongs to
						displayMemberOf( entry );
					} else if (strCommand == "profile") {
						// display the profile of the user
						displayUserProfile( entry );
					} else if (strCommand == "addmemberof") {
						// display a add memberof for user
						displayAddMemberOf( entry );					
					} else if (strCommand == "password") {
						displayResetPassword( entry );
					} else {
						displayUser( entry );
					}
				} else if (entry.SchemaClassName == "group") {
					// display checkbox of the different group types, email etc.
					if (strCommand == "members") {
						// display group members
						displayMembers( entry );
					} else if (strCommand == "memberof") {
						// display the list of groups that the entry belongs to
						displayMemberOf( entry );
					} else if (strCommand == "addmember") {
						// display a add member for group
						displayAddMember( entry );
					} else if (strCommand == "addmemberof") {
						// display a add memberof for group
						displayAddMemberOf( entry );
					} else {
						displayGroup( entry );
					}
				} else if (entry.SchemaClassName == "computer") {
					// display computer
					displayComputer( entry );
				} else {
					// display other objects
					displayObject( entry );
				}
			} catch (Exception e) when (e is COMException || e is LdapException) {
				// Both runtimes' errors are reduced to one COMException so the codes below can be
				// compared in one place. The full exception is logged at error level before any
				// popup is written.
				COMException com = asComException(e);
				LogAudit(com.ToString(),MobileAdminSettings.LogLevelEnum.Error);
				// This is the code asComException assigns to an LDAP no-such-object result, so a
				// stale or mistyped path from either runtime shows ObjectNotFound.
				if (com.ErrorCode == -2147016656) {
					Response.StatusCode = 400;
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("ObjectNotFound"),CreateUrl());
					xmlPopup.WriteResponse(Response);
				} else if (com.ErrorCode == -2147023570) {
					Response.StatusCode = 400;
					// The popup depends on the configured user name. A backslash after its first
					// character is taken as a domain-qualified name and gets LogonFailure.
					// "CORP\admin" has IndexOf 4, so it gets that message; "admin" gives -1 and
					// "\admin" gives 0, and both get LogonFailureNoDomain.
					if (ConnectAsUsername.IndexOf("\\") > 0) {
						XmlPopup xmlPopup = new XmlPopup(GetLocalString("LogonFailure"));
						xmlPopup.WriteResponse(Response);
					} else {
						XmlPopup xmlPopup = new XmlPopup(GetLocalString("LogonFailureNoDomain"));
						xmlPopup.WriteResponse(Response);
					}
				} else {
					Response.StatusCode = 400;
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("COMException", com.Message));
					xmlPopup.WriteResponse(Response);
					// Only this generic branch also writes to the event log. The not-found and
					// logon cases go only through LogAudit above.
					WriteEventLogException(com);
				}                
			} finally {
				// Close is wrapped so that an error while closing cannot replace the response
				// already written or an exception already in flight.
				try { if (entry != null) 
                    entry.Close();
				} catch (Exception) {
				}
			}
		}
		
		#region Display Pages
		/// <summary>
		/// Adds one list item per child of entry and picks an icon from the child's schema class.
		/// Classes not listed here keep a null image. Users are checked for the disabled bit to
		/// choose between two icons. Enumeration ends as soon as AddItem reports a full list, so
		/// later children are not visited at all.
		/// </summary>
		private void displayChildren(XmlList list, DirectoryEntry entry) {
            string image;
			foreach (DirectoryEntry childEntry in entry.Children) {
				image = null;
				if (childEntry.SchemaClassName == "group") {
					image = "grp.png";
				} else if (childEntry.SchemaClassName == "user") {
					string userAccountControl = firstProp(childEntry,"userAccountControl");
					// firstProp gives "" for a missing userAccountControl, and Convert.ToInt32
					// with base 10 throws on "" or on non-decimal text. The catch leaves uac at 0,
					// so such a user shows as enabled.
					int uac = 0;
					try {
                        uac = Convert.ToInt32(userAccountControl,10);
					} catch(Exception) {}
					// Bit 2 of userAccountControl decides the icon. A value of 514 has it set and
					// shows usr_dis.png; 512 does not and shows usr.png.
					bool disabled = (uac & 0x0002) == 0x0002;
					if (disabled) {
						image = "usr_dis.png";
					} else {
						image = "usr.png";
					}
				} else if (childEntry.SchemaClassName == "computer") {
					image = "comp.png";
				} else if (childEntry.SchemaClassName == "organizationalUnit") {
					image = "ou.png";
				} else if (childEntry.SchemaClassName == "container" || 
						   childEntry.SchemaClassName == "builtinDomain" || 
						   childEntry.SchemaClassName == "msExchSystemObjectsContainer" ||
						   childEntry.SchemaClassName == "infrastructureUpdate" ||
						   childEntry.SchemaClassName == "lostAndFound" ||
						   childEntry.SchemaClassName == "msDS-QuotaContainer" ) {
					image = "folder.png";
				}

				// AddItem returns false once the list is full. The loop then stops.
				if (! list.AddItem(firstProp(childEntry,"Name"),ServiceHomePage + "&object=" + UrlEncode(childEntry.Path), image)) {
					break; // XmlList is full
				}
				// The child is left open: Mono's children share the parent's connection, which Close would end.
			}
		}
		
		/// <summary>
		/// doNewUser reads the posted values by these same localized labels, so a label changed
		/// here must also change there. The Create in label shows entry.Name, the relative name,
		/// not the full path.
		/// </summary>
		private void displayNewUser(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			XmlForm xmlForm = new XmlForm(GetLocalString("New User"));
			xmlForm.AddLabel(GetLocalString("Create in"), entry.Name);
			xmlForm.AddTextfield(GetLocalString("First name"),"",true);
			xmlForm.AddTextfield(GetLocalString("Last name"),"",true);
			xmlForm.AddTextfield(GetLocalString("Logon name"),"",true);
			xmlForm.AddTextfield(GetLocalString("Logon name prew2k"), "", true);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"cancel");
			xmlForm.AddSubmit(GetLocalString("Save"));
			Response.Write(xmlForm.ToString());
		}
	
		private void displayNewGroup(DirectoryEntry entry) {
			// display a selection of the different group types
			Response.ContentType = "text/xml";
			// This title is the literal "New Group" and is not passed through GetLocalString like
			// the other form titles.
			XmlForm xmlForm = new XmlForm("New Group");
			xmlForm.AddLabel(GetLocalString("Create in"), entry.Name);
			xmlForm.AddTextfield(GetLocalString("Group name"),"",true);
			xmlForm.AddTextfield(GetLocalString("Group name prew2k"), "", true);
			// These five localized strings are exactly what doNewGroup compares the posted Group
			// type against. A type added here needs a matching case there, or the group is created
			// with groupType 0.
			string[] selections = new string[] { 
												   GetLocalString("SecurityDomainlocal"),
												   GetLocalString("SecurityGlobal"),
												   GetLocalString("DistributionDomainlocal"),
												   GetLocalString("DistributionGlobal"),
												   GetLocalString("DistributionUniversal")
			};
			xmlForm.AddSelect(GetLocalString("Group type"),selections,null);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path), "cancel");
			xmlForm.AddSubmit(GetLocalString("Save"));
			Response.Write(xmlForm.ToString());
		}
		
		/// <summary>
		/// Shows the create form for an OU. doNewOU reads the posted Name field by the same
		/// localized label and prefixes it with OU=.
		/// </summary>
		private void displayNewOU(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			XmlForm xmlForm = new XmlForm(GetLocalString("New Organizational Unit"));
			xmlForm.AddLabel(GetLocalString("Create in"), entry.Name);
			xmlForm.AddTextfield(GetLocalString("Name"),"",true);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path), "cancel");
			xmlForm.AddSubmit(GetLocalString("Save"));
			Response.Write(xmlForm.ToString());
		}

		private void displayFind(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			XmlForm xmlForm = new XmlForm(GetLocalString("Find"));
			xmlForm.AddLabel(GetLocalString("Find in"), entry.Name);
			xmlForm.AddTextfield(GetLocalString("Name"), "", true);
			// find matches the posted choice by its localized text. The first two select a
			// category, and FindEverything, like any value that matches neither, searches all
			// classes.
			string[] selections = new string[] { GetLocalString("FindUsersAndGroups"),GetLocalString("Computers"),GetLocalString("FindEverything") };
			xmlForm.AddSelect(GetLocalString("Find only"),selections);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path), "cancel");
			xmlForm.AddSubmit(GetLocalString("Find Now"));
			Response.Write(xmlForm.ToString());
		}

		/// <summary>
		/// Builds an LDAP filter from the escaped name and the category choice, searches below
		/// entry with an 80-second server limit, and lists the matches with icons by class. For
		/// name "ann" with Computers the filter is
		/// (&amp;(|(name=ann*)(displayName=ann*)(sAMAccountName=ann*))(objectCategory=computer)). A
		/// null name escapes to null and concatenates as empty, so every object with a name,
		/// display name or logon name matches. An empty result gives a NoResultsFound popup instead
		/// of a list.
		/// </summary>
		private void find(DirectoryEntry entry, string findName, string findFilter) {
			string escapedName = escapeLdapFilter(findName);
			string filter = anr(escapedName);
			if (findFilter == GetLocalString("FindUsersAndGroups")) {
				filter = "(&" + anr(escapedName) + "(|(objectCategory=group)(objectCategory=user)))";
			} else if (findFilter == GetLocalString("Computers")) {
				filter = "(&" + anr(escapedName) + "(objectCategory=computer))";
			} else { // else indicates everything option
				filter = anr(escapedName);
			}
			// TickCount is in milliseconds. The 90000 test in the loop therefore stops enumeration
			// 90 seconds after this point, a wall-clock limit on top of the server's own 80-second
			// limit.
			long now = Environment.TickCount;
			DirectorySearcher search = new DirectorySearcher(entry, filter);
			search.PropertiesToLoad.Add("Name");
			search.ServerTimeLimit = new TimeSpan(0,0,80);
			// When server sorting is available, results arrive ordered by Name ascending;
			// otherwise they keep the order the server returns.
			try { search.Sort = new SortOption("Name",SortDirection.Ascending); } catch (NotImplementedException) {} // Mono cannot sort on the server
			SearchResultCollection results = search.FindAll();

			// The extra URL given to the list carries command, find and findFilter, so requesting
			// it reaches DoGet's find branch and runs this same search again.
			XmlList xmlList = new XmlList(GetLocalString("Find"),false,Request,40,true,ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=find&find=" + UrlEncode(findName) + "&findFilter=" + UrlEncode(findFilter));
			try {
				foreach (SearchResult result in results) {
					// The time check runs before each result is opened, so the result that crosses
					// 90 seconds is not added.
					if (now + 90000 < Environment.TickCount) {
						break; // taking too log to find
					}
					DirectoryEntry resultEntry = result.GetDirectoryEntry();
					string image = null;
					if (resultEntry.SchemaClassName == "group") {
						image = "grp.png";
					} else if (resultEntry.SchemaClassName == "user") {
						image = "usr.png";
					} else if (resultEntry.SchemaClassName == "computer") {
						image = "comp.png";
					}
							
					// The item text comes from the Name property loaded by the searcher and the
					// link from result.Path. The opened resultEntry is used only to pick the icon.
					if (! xmlList.AddItem(result.Properties["Name"][0].ToString(),ServiceHomePage + "&object=" + UrlEncode(result.Path), image)) {
						break; // XmlList is full
					}
				}
			} catch (COMException com) {
				// Only this one code is absorbed, so the items gathered before it are still shown.
				// Any other COMException is rethrown to DoGet's handler.
				if (com.ErrorCode != -2147016670) { // -2147016670 is caused by a timeout (i think)
					throw com;
				}
			}
			// When there are results, Back returns to the search form rather than to the searched
			// object.
			if (xmlList.Count > 0) {
				xmlList.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=find", "cancel");
				xmlList.WriteResponse(Response);
			} else {
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("NoResultsFound"),null);
				xmlPopup.WriteResponse(Response);
			}
			

		}

		/// <summary>
		/// Shows the reset form. doResetPassword parses the posted Change password next logon value
		/// with Boolean.Parse, so the checkbox must post "true" or "false".
		/// </summary>
		private void displayResetPassword(DirectoryEntry entry) {
			XmlForm xmlForm = new XmlForm(GetLocalString("Reset Password"));
			xmlForm.AddLabel(GetLocalString("User Label"), firstProp(entry,"Name"));
			xmlForm.AddPassword(GetLocalString("New password"),"",true);
			xmlForm.AddPassword(GetLocalString("Confirm password"),"",true);
			xmlForm.AddCheckbox(GetLocalString("Change password next logon"), false);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path), "cancel");
			xmlForm.AddSubmit(GetLocalString("Save"));
			xmlForm.WriteResponse(Response);
		}

		/// <summary>
		/// The current name fills the field. doRename prefixes whatever is posted with "CN=", so
		/// the new name is always applied as a CN.
		/// </summary>
		private void displayRename(DirectoryEntry entry) {
			XmlForm xmlForm = new XmlForm(string.Format(GetLocalString("Rename Title"), firstProp(entry,"Name")));
			xmlForm.AddTextfield(GetLocalString("New name"),firstProp(entry,"Name"),true);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path), "cancel");
			xmlForm.AddSubmit(GetLocalString("Save"));
			xmlForm.WriteResponse(Response);
		}

		/// <summary>
		/// Shows the parent's DN next to a field for the target container. doMove prefixes the
		/// typed DN with the configured server, so the user types a DN, not an LDAP path.
		/// </summary>
		private void displayMove(DirectoryEntry entry) {
			XmlForm xmlForm = new XmlForm(string.Format(GetLocalString("Move Title"), firstProp(entry,"Name")));
			string oldContainer = entry.Parent.Path.Substring(7); // remove LDAP://
			// Everything through the first slash, the server part, is then removed, leaving
			// "OU=Staff,DC=x". For a path with no server, IndexOf gives -1, and -1 + 1 keeps the
			// whole remainder.
			oldContainer = oldContainer.Substring(oldContainer.IndexOf('/') + 1);
			xmlForm.AddLabel(GetLocalString("Old Container"),oldContainer);
			xmlForm.AddTextfield(GetLocalString("New Container"),"",true);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path), "cancel");
			xmlForm.AddSubmit(GetLocalString("Move"));
			xmlForm.WriteResponse(Response);
		}

		#region Properties
		/// <summary>
		/// Builds the user properties form that displayUser shows and that several do methods send
		/// back after a change. Besides the text fields, it works out the disabled, locked,
		/// never-expires and cannot-change-password states, change at next logon, account expiry
		/// and dial-in. It then adds actions whose set depends on those states, plus an Exchange
		/// Tasks link only when the configuration partition holds an msExchExchangeServer object.
		/// </summary>
		private XmlForm getUser(DirectoryEntry entry) {
			XmlForm form = new XmlForm(String.Format(GetLocalString("Properties Title"),firstProp(entry,"Name")));
			form.AddTextfield(GetLocalString("First name"),firstProp(entry,"givenname"),false);
			form.AddTextfield(GetLocalString("Last name"),firstProp(entry,"sn"),false);
			form.AddTextfield(GetLocalString("Display name"),firstProp(entry,"displayName"),false);
			form.AddTextfield(GetLocalString("Description"),firstProp(entry,"description"),false);
			form.AddTextfield(GetLocalString("Office"),firstProp(entry,"physicalDeliveryOfficeName"),false);
			form.AddEmail(GetLocalString("Email"),firstProp(entry,"mail"),false);
			form.AddTextfield(GetLocalString("Logon name"),firstProp(entry,"userPrincipalName"),false);
			form.AddTextfield(GetLocalString("Logon name prew2k"), firstProp(entry, "sAMAccountName"), true);
			form.AddTextfield(GetLocalString("Phone"),firstProp(entry,"telephoneNumber"),false);
			form.AddTextfield(GetLocalString("Address"),firstProp(entry,"streetAddress"),false);
			form.AddTextfield(GetLocalString("City"),firstProp(entry,"l"),false);
			form.AddTextfield(GetLocalString("Postal Code"),firstProp(entry,"postalCode"),false);

			// Parsed the same way as in displayChildren: a missing or non-decimal value counts as
			// 0, which means enabled and not never-expiring.
			string userAccountControl = firstProp(entry,"userAccountControl");
			int uac = 0;
			try {
				uac = Convert.ToInt32(userAccountControl,10);
			} catch(Exception) {}
			bool disabled = (uac & 0x0002) == 0x0002;
			if (disabled) {
				form.AddLabel(GetLocalString("Account is Disabled"));
			} else {
				form.AddLabel(GetLocalString("Account is Enabled"));
			}

			// The account counts as locked when LockoutTime's low 32 bits are neither 0 nor -1, or
			// when the native user object reports IsAccountLocked. Either test alone is enough to
			// show Unlock.
			bool locked = false;
			if (entry.Properties["LockoutTime"].Count > 0) {
				LargeInteger a = (LargeInteger) entry.Properties["LockoutTime"][0];
				locked = a.LowPart != -1 && a.LowPart != 0;
			}
			// The cast to IADsUser needs a native object that implements it. Otherwise an
			// InvalidCastException leaves getUser.
			if (((IADsUser) entry.NativeObject).IsAccountLocked) {
				locked = true;
			}
			if (locked) {
				form.AddLabel(GetLocalString("Account is Locked"));
			} else {
				form.AddLabel(GetLocalString("Account is not Locked"));
			}

			// Bit 0x10000 of userAccountControl is read as password never expires. It also decides
			// below whether a zero pwdLastSet is shown as change at next logon.
			bool neverExpires = (uac & 0x10000) == 0x10000;

			// The cannot-change-password checkbox is derived from the DACL. It is ticked when an
			// access-denied object ACE exists whose trustee is SELF or EVERYONE and whose object
			// type is resetPassObjectType. Trustees are compared upper-cased and the GUID
			// lower-cased, so "Everyone" or an upper-case GUID still matches. doEditUser and
			// doResetPassword repeat this exact test, and all three must agree for the checkbox to
			// round-trip.
			bool hasPermissionToResetPass = false;
			string[] reflectPermissions = new String[] { "NT AUTHORITY\\SELF", "EVERYONE"};
			IADsSecurityDescriptor securityDescriptor = (IADsSecurityDescriptor) entry.Properties["ntSecurityDescriptor"].Value;
			IADsAccessControlList accessControlList = (IADsAccessControlList) securityDescriptor.DiscretionaryAcl;
			string resetPassObjectType = "{ab721a53-1e2f-11d0-9819-00aa0040529b}";
			foreach(string permission in reflectPermissions) {
				foreach(IADsAccessControlEntry ace in accessControlList) {
					if (ace.Trustee.ToUpper().Equals(permission) && ace.AceType == (Int32)ActiveDs.ADS_ACETYPE_ENUM.ADS_ACETYPE_ACCESS_DENIED_OBJECT && ace.ObjectType.ToLower().Equals(resetPassObjectType)) {
						hasPermissionToResetPass = true;
						break;
					}
				}
				if (hasPermissionToResetPass) break;
			}

			// When pwdLastSet is absent, the three password option checkboxes are left out
			// entirely. doEditUser then finds them missing in the post and skips its password
			// handling.
			LargeInteger pwdLastSet = (LargeInteger) entry.Properties["pwdLastSet"].Value;
			if (pwdLastSet != null) {
				long lastSetLong = ((long) (pwdLastSet.HighPart) << 32) + pwdLastSet.LowPart;
			
				// The high half is shifted up and the low half added, so only a stored value of 0
				// counts. A value of 0 shows change at next logon only if never-expires is not
				// set.
				bool changePassNextLogon = (lastSetLong == 0) && (! neverExpires);
			

				form.AddLabel(GetLocalString("Account options"));
				form.AddCheckbox(GetLocalString("Change password next logon"), changePassNextLogon);
				form.AddCheckbox(GetLocalString("User cannot change password"), hasPermissionToResetPass);
				form.AddCheckbox(GetLocalString("Password never expires"), neverExpires);
			}

			// An AccountExpirationDate of 1970-01-01 is treated as never expiring. Any exception
			// while reading it also yields an empty date field.
			try {
				IADsUser un = (IADsUser) entry.NativeObject;
				if (un.AccountExpirationDate == new DateTime(1970,1,1)) { // this is here because if its never expire you get an exception
					form.AddDate(GetLocalString("Account expires"),null,true);
				} else {
					// The date is sent as milliseconds since 1970-01-01 minus one day. An expiry
					// of 1970-01-03 00:00 gives (2 days - 1 day) = 86400000. doEditUser adds the
					// day back when saving.
					long dateFromJan = (un.AccountExpirationDate.Ticks - new DateTime(1970,1,1).Ticks - new TimeSpan(1,0,0,0).Ticks) / 10000;
					form.AddDate(GetLocalString("Account expires"),"" + dateFromJan,true);
								
				}
			} catch (Exception) {
				form.AddDate(GetLocalString("Account expires"),null,true);
			}
			// Dial-in is ticked only when msNPAllowDialin's text is "TRUE" in any case. A missing
			// value gives "" and an unticked box.
			form.AddCheckbox(GetLocalString("Allow Dialin"), firstProp(entry,"msNPAllowDialin").ToUpper() == "TRUE");

			form.AddLink(GetLocalString("Move..."), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=move");
			form.AddLink(GetLocalString("Reset Password"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=password");
			form.AddLink(GetLocalString("Rename"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=rename");
			// Enable, Disable, Unlock and Delete post a command form value that DoPost matches
			// through actionName. Disable and Delete carry a confirmation text; Enable and Unlock
			// do not.
			if (disabled) {
				form.AddPost(GetLocalString("Enable"),ServiceHomePage + "&object=" + UrlEncode(entry.Path),"command=enable",null);
			} else {
				form.AddPost(GetLocalString("Disable"),ServiceHomePage + "&object=" + UrlEncode(entry.Path),"command=disable",GetLocalString("ConfirmDisable"));
			}
			if (locked) {
				form.AddPost(GetLocalString("Unlock"),ServiceHomePage + "&object=" + UrlEncode(entry.Path),"command=unlock",null);
			}
			form.AddPost(GetLocalString("Delete"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"command=delete",GetLocalString("ConfirmDelete"));

			// The Exchange probe opens the RootDSE and the configuration partition on every call
			// and asks for one msExchExchangeServer object within 30 seconds. Any failure, not
			// only a timeout, simply leaves the Exchange Tasks link out.
			try {
				// check to see if exchange is here
				DirectoryEntry rootDSE = getDirectoryEntry( "LDAP://" + ServerName + "/RootDSE");
				DirectoryEntry configEntry = getDirectoryEntry( "LDAP://" + ServerName + "/" + rootDSE.Properties["configurationNamingContext"][0].ToString());
			
				DirectorySearcher exchangeSearcher = new DirectorySearcher(configEntry, "(objectCategory=msExchExchangeServer)");
				exchangeSearcher.PropertiesToLoad.Add("Name");
				exchangeSearcher.ServerTimeLimit = new TimeSpan(0,0,30); // only allow 30 seconds to do this search
				SearchResult sr = exchangeSearcher.FindOne();
				if (sr != null) {
					form.AddLink(GetLocalString("Exchange Tasks"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				}
			} catch (Exception) {

			}

			form.AddLink(GetLocalString("Member Of"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=memberof");
			form.AddLink(GetLocalString("Profile"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=profile");
			// Back goes to the parent container, so the user view returns to the list it was
			// opened from.
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Parent.Path),"cancel");
			form.AddSubmit(GetLocalString("Save"));

			return form;
		}

		/// <summary>
		/// Sends two documents in one multipart response: the properties form, and the member-of
		/// list tagged with the memberof view's URL. Both views arrive with one request.
		/// </summary>
		private void displayUser(DirectoryEntry entry) {
			MultipartDocument xmlMulti = new MultipartDocument();
			xmlMulti.AddDocument(getUser(entry),"text/xml",null);
			xmlMulti.AddDocument(getMemberOf(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=memberof");
			xmlMulti.WriteResponse(Response);
		}

		/// <summary>
		/// Shows the profile fields. doSaveUserProfile reads them back under the same labels, and
		/// the posted drive is the select's value, not its label.
		/// </summary>
		private void displayUserProfile(DirectoryEntry entry) {
			XmlForm form = new XmlForm(string.Format(GetLocalString("Profile Title"), firstProp(entry,"Name")));
			form.AddTextfield(GetLocalString("Profile path"),firstProp(entry,"profilePath"),false);
			form.AddTextfield(GetLocalString("Logon script"),firstProp(entry,"scriptPath"),false);
			string[] selectionsLabel = new string[] { 
														"Local", "D:","E:","F:","G:","H:","I:","J:","K:","L:","M:","N:","O:","P:","Q:","R:",
														"S:","T:","U:","V:","W:","X:","Y:","Z:" };
			// Labels and values line up position by position and differ only at index 0. Choosing
			// Local posts "", which changeValue turns into clearing homeDrive, or into no write if
			// it is unset.
			string[] selectionsValue = new string[] { "", "D:","E:","F:","G:","H:","I:","J:","K:","L:","M:","N:","O:","P:","Q:","R:",
														"S:","T:","U:","V:","W:","X:","Y:","Z:" };
			string homeDrive = firstProp(entry,"homeDrive");
			int homeDriveInt = 0;
			if (homeDrive != null && homeDrive.Length > 0) {
				// The stored drive letter picks the select index. 'D' is 68, and 68 - 67 = 1,
				// which is "D:"; 'Z' gives 23, the last entry. An empty homeDrive keeps index 0,
				// Local.
				homeDriveInt = ((int) homeDrive[0]) - 67; // -97 is for lowercase ; - 67 for uppercase
			}
			form.AddSelect(GetLocalString("Home folder drive"),selectionsLabel, selectionsValue, homeDriveInt);
			form.AddTextfield(GetLocalString("Home folder path"),firstProp(entry,"homeDirectory"),false);
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"cancel");
			form.AddSubmit(GetLocalString("Save"));
			form.WriteResponse(Response);
		}

		private void displayExchangeTasks(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			Response.Write(getExchangeTasks(entry).ToString());
		}

		/// <summary>
		/// Chooses between two layouts by mailNickname. Without one, the object is treated as not
		/// enabled for mail and gets a link to establish addresses, and non-groups also get Create
		/// Mailbox. With one, the form shows the alias and the hide flag, and HomeMDB decides
		/// whether mailbox actions or only a delete-addresses action appear. Alias and hide are
		/// posted to DoPost's exchange command, which doEditExchange handles.
		/// </summary>
		private XmlForm getExchangeTasks(DirectoryEntry entry) {
			XmlForm form = new XmlForm(string.Format(GetLocalString("Exchange Title"), firstProp(entry,"Name")));
			bool contIsGroup = isEntryGroup(entry);
			if (entry.Properties["mailNickname"].Count == 0) {
				// NO EXCHANGE ADDRESSES OR MAILBOX
				if (contIsGroup) {
					form.AddLabel(GetLocalString("Group is not enabled for Exchange"));
				} else {
					form.AddLabel(GetLocalString("User is not enabled for Exchange"));
				}
				form.AddLink(GetLocalString("Establish e-mail addresses"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=establishemail");
				// don't display mailbox stuff if a group
				if (!contIsGroup)
					form.AddLink(GetLocalString("Create Mailbox"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=createmailbox");
				form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"cancel");
			} else {
				// EXCHANGE ADDRESSES, MAYBE MAILBOX
				string homeMDB = firstProp(entry,"HomeMDB");
				bool hasMailbox = false;
				if (homeMDB != null && homeMDB.Length > 0) {
					form.AddLabel(GetLocalString("Mailbox store"),formatMailboxName(homeMDB));
					hasMailbox = true;
				}
				form.AddTextfield(GetLocalString("Alias"),firstProp(entry,"mailNickname"),false);
				form.AddCheckbox(GetLocalString("Hide from Exchange address lists"),(firstProp(entry,"msExchHideFromAddressLists").ToUpper() == "TRUE"));
				// A group never gets mailbox actions, even with HomeMDB set. It falls to Delete
				// e-mail addresses, which uses MailDisable.
				if (hasMailbox && !contIsGroup) {
					form.AddPost(GetLocalString("Delete Mailbox"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"command=deletemailbox",GetLocalString("ConfirmDeleteMailbox"));
					form.AddLink(GetLocalString("Move Mailbox"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangemovemailbox");
					form.AddLink(GetLocalString("Storage Limits"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangelimits");
					form.AddLink(GetLocalString("Delivery Options"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangedeloptions");
					form.AddLink(GetLocalString("Delivery Restrictions"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangedelrestrictions");
				} else {
					form.AddPost(GetLocalString("Delete e-mail addresses"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"command=deleteemail",GetLocalString("ConfirmDeleteEmail"));
				}
				form.AddLink(GetLocalString("Email Addresses"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
				form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"cancel");
				form.AddSubmit(GetLocalString("Save"));
			}
			return form;
		}

		/// <summary>
		/// Offers every private mailbox store in the configuration partition except the current
		/// one. The posted value is the store's DN after the last slash, and the label is
		/// formatMailboxName's short form. With no other store, a Cannot Move No Stores popup is
		/// written instead of the form.
		/// </summary>
		private void displayExchangeMoveMailbox(DirectoryEntry entry) {
			string homeMDB = firstProp(entry,"HomeMDB");
			XmlForm form = new XmlForm(string.Format(GetLocalString("Move Mailbox Title"), firstProp(entry,"Name")));
			form.AddLabel(GetLocalString("Current Mailbox Store"),formatMailboxName(homeMDB));
			
			DirectoryEntry rootDSE = getDirectoryEntry( "LDAP://" + ServerName + "/RootDSE");
			DirectoryEntry configEntry = getDirectoryEntry( "LDAP://" + ServerName + "/" + rootDSE.Properties["configurationNamingContext"][0].ToString());
			
			DirectorySearcher exchangeSearcher = new DirectorySearcher(configEntry, "(objectCategory=msExchPrivateMDB)");
			exchangeSearcher.ServerTimeLimit = new TimeSpan(0,0,60); // only allow 60 seconds to do this search
			SearchResultCollection col = exchangeSearcher.FindAll();
			ArrayList list = new ArrayList();
			ArrayList value = new ArrayList();
			foreach (SearchResult result in col) {
				DirectoryEntry mdb = result.GetDirectoryEntry();
				// EndsWith compares each store's full path with the HomeMDB DN, which has no
				// scheme or server. When HomeMDB is missing, firstProp gives "", which every path
				// ends with, so no store is listed.
				if (! mdb.Path.EndsWith(homeMDB)) {
					string shortMDB = mdb.Path.Substring(mdb.Path.LastIndexOf("/") + 1);
					list.Add(formatMailboxName(shortMDB));
					value.Add(shortMDB);
				}	
			}
			if (list.Count == 0) {
				Response.StatusCode = 400;
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("Cannot Move No Stores"));
				xmlPopup.WriteResponse(Response);
			} else {
				Response.StatusCode = 400;
				form.AddSelect(GetLocalString("New Mailbox store"),list.ToArray(),value.ToArray());
				form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange","cancel");
				form.AddSubmit(GetLocalString("Move Mailbox"));
				form.WriteResponse(Response);
			}
		}

		/// <summary>
		/// Reorders the values of the fourth, second and first RDNs into a slash path.
		/// "CN=Store1,CN=SG1,CN=InformationStore,CN=SRV1,CN=Servers,DC=x" gives "SRV1/SG1/Store1".
		/// The DN needs at least four comma-separated parts, or the index throws
		/// IndexOutOfRangeException.
		/// </summary>
		private string formatMailboxName(string dn) {
			// takes the server, storage group and store names out of the distinguished name
			// split on "," then split on "=" and take 1
			string dnOld = dn;
			string[] splitComma = dnOld.Split(',');
			string newDn = splitComma[3].Split('=')[1] + "/" +
				splitComma[1].Split('=')[1] + "/" +
				splitComma[0].Split('=')[1];
			return newDn;
		}

		private void displayExchangeAddresses(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			Response.Write(getExchangeAddresses(entry).ToString());
		}

		/// <summary>
		/// Lists each ProxyAddresses value as an item linking to its edit view, with the whole
		/// address, prefix included, in exchangeemail. The list does not sort the values; they
		/// appear in the order the property holds them.
		/// </summary>
		private XmlList getExchangeAddresses(DirectoryEntry entry) {
			XmlList list = new XmlList(string.Format(GetLocalString("EmailAddresses Title"), firstProp(entry,"Name")),true,Request,40);
			foreach (string email in entry.Properties["ProxyAddresses"]) {
				list.AddItem(email, ServiceHomePage + "&exchangeemail=" + UrlEncode(email) + "&object=" + UrlEncode(entry.Path) + "&command=exchangeedit");
			}
			list.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange","cancel");
			// Set As Primary and Remove Email post command values that DoPost dispatches to
			// doSetExchangePrimaryEmailAddress and doRemoveExchangeEmailAddress. Both read the
			// address from the exchangeemail query parameter.
			list.AddPost(GetLocalString("Set As Primary"),null,"command=exchangesetemailaddressprimary",null);
			list.AddPost(GetLocalString("Remove Email"),null,"command=exchangeremoveemailaddress",GetLocalString("Confirm Remove Exchange Email"));
			list.AddLink(GetLocalString("New Email"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangenewemailaddress");
			return list;
		}
		/// <summary>
		/// The typed address is stored by doAddNewExchangeEmail with a lower-case "smtp:" prefix,
		/// so adding an address never makes it primary.
		/// </summary>
		private void displayNewEmailAddress(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			XmlForm xmlForm = new XmlForm(GetLocalString("Internet Email Properties"));
			xmlForm.AddTextfield(GetLocalString("Email"),"",true);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses","cancel");
			xmlForm.AddSubmit(GetLocalString("Add Email"));
			Response.Write(xmlForm.ToString());
		}
		private void displayEditEmailAddress(DirectoryEntry entry, string editEmail) {
			Response.ContentType = "text/xml";
			// The type is everything before the first colon: "smtp:a@x" gives "smtp". An address
			// with no colon makes IndexOf return -1, and Substring then throws
			// ArgumentOutOfRangeException.
			string type = editEmail.Substring(0,editEmail.IndexOf(':'));
			// Only exactly "smtp" or "SMTP" can be edited; a mixed case such as "Smtp" and any
			// other type get the unsupported popup. The field holds only the part after the colon,
			// and doEditExchangeEmail adds the original type back.
			if (type != "smtp" && type != "SMTP") {
				XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Email Edit Unsupported"),type),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
				Response.Write(xmlPopup.ToString());
				return;
			}
			XmlForm xmlForm = new XmlForm(GetLocalString("Internet Email Properties"));
			xmlForm.AddTextfield(GetLocalString("Email"),editEmail.Substring(editEmail.IndexOf(':') + 1), true);
			xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses","cancel");
			xmlForm.AddSubmit(GetLocalString("Save"));
			Response.Write(xmlForm.ToString());
		}

		/// <summary>
		/// Offers all private mailbox stores, with no exclusion, for doCreateMailbox. The alias is
		/// prefilled with userPrincipalName, and doCreateMailbox writes the posted alias to
		/// mailNickname.
		/// </summary>
		private void displayCreateMailbox(DirectoryEntry entry) {
			XmlForm form = new XmlForm(string.Format(GetLocalString("Create Mailbox Title"), firstProp(entry,"Name")));
			form.AddTextfield(GetLocalString("Alias"),firstProp(entry,"userPrincipalName"),true);
			DirectoryEntry rootDSE = getDirectoryEntry( "LDAP://" + ServerName + "/RootDSE");
			DirectoryEntry configEntry = getDirectoryEntry( "LDAP://" + ServerName + "/" + rootDSE.Properties["configurationNamingContext"][0].ToString());
			DirectorySearcher exchangeSearcher = new DirectorySearcher(configEntry, "(objectCategory=msExchPrivateMDB)");
			exchangeSearcher.ServerTimeLimit = new TimeSpan(0,0,60); // only allow 60 seconds to do this search
			SearchResultCollection col = exchangeSearcher.FindAll();
			ArrayList list = new ArrayList();
			ArrayList value = new ArrayList();
			foreach (SearchResult result in col) {
				DirectoryEntry mdb = result.GetDirectoryEntry();
				// The value is the store DN after the last slash, the same form used for moving a
				// mailbox.
				string shortMDB = mdb.Path.Substring(mdb.Path.LastIndexOf("/") + 1);
				list.Add(formatMailboxName(shortMDB));
				value.Add(shortMDB);
			}
			form.AddSelect(GetLocalString("Mailbox store"),list.ToArray(),value.ToArray());
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange","cancel");
			form.AddSubmit(GetLocalString("Create"));
			form.WriteResponse(Response);
		}

		/// <summary>
		/// Asks for an alias, and for a non-group an external address too. The select is filled
		/// from msExchStorageGroup objects, labelled by entry name and valued by the text after the
		/// path's last slash.
		/// </summary>
		private void displayEstablishEmail(DirectoryEntry entry) {
			bool contIsGroup = isEntryGroup(entry);
			Response.ContentType = "text/xml";
			XmlForm form = new XmlForm(string.Format(GetLocalString("Establish Email Title"), firstProp(entry,"Name")));
			// A group's alias defaults to its name. doEstablishEmail then writes only the alias
			// for a group and never calls MailEnable.
			if (contIsGroup) {
				form.AddTextfield(GetLocalString("Alias"),firstProp(entry,"Name"),true);
			} else {
				form.AddTextfield(GetLocalString("Alias"),firstProp(entry,"userPrincipalName"),true);
				form.AddEmail(GetLocalString("External Email Address"),"",true);
			}

			DirectoryEntry rootDSE = getDirectoryEntry( "LDAP://" + ServerName + "/RootDSE");
			DirectoryEntry configEntry = getDirectoryEntry( "LDAP://" + ServerName + "/" + rootDSE.Properties["configurationNamingContext"][0].ToString());
			DirectorySearcher exchangeSearcher = new DirectorySearcher(configEntry, "(objectCategory=msExchStorageGroup)");
			exchangeSearcher.ServerTimeLimit = new TimeSpan(0,0,60); // only allow 60 seconds to do this search
			SearchResultCollection col = exchangeSearcher.FindAll();
			ArrayList list = new ArrayList();
			ArrayList value = new ArrayList();
			foreach (SearchResult result in col) {
				DirectoryEntry mdb = result.GetDirectoryEntry();
				list.Add(mdb.Name);
				value.Add(mdb.Path.Substring(mdb.Path.LastIndexOf("/") + 1));
			}
			form.AddSelect(GetLocalString("Associated Administrative Group"),list.ToArray(),value.ToArray());
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange","cancel");
			form.AddSubmit(GetLocalString("Create"));
			Response.Write(form.ToString());
		}

		/// <summary>
		/// A primary group is stored as a relative ID, not a DN, so its SID is rebuilt from the
		/// object's own SID: everything up to and including the last dash, then the ID.
		/// "S-1-5-21-1-2-3-1105" with primaryGroupID 1200 gives "S-1-5-21-1-2-3-1200".
		/// primaryGroupID must be a boxed int, or the cast throws InvalidCastException.
		/// </summary>
		private string getPrimaryGroupSid(object objectSID, object primaryGroupID) {
			int pgId = (int) primaryGroupID;
			object objSID = objectSID;
			string objectSidStr;
			ConvertSidToStringSid(objSID, out objectSidStr);
			// LastIndexOf keeps the trailing dash, so the ID is appended directly without adding
			// one.
			string primaryGroupSidStr = objectSidStr.Substring(0, objectSidStr.LastIndexOf('-') + 1);
			return primaryGroupSidStr + pgId;
		}

		/// <summary>
		/// Shows the send and receive size limits as numbers. A field posted back empty makes
		/// doExchangeDeliveryRestrictions write null, which clears that limit.
		/// </summary>
		private void displayExchangeDeliveryRestrictions(DirectoryEntry entry) {
			XmlForm form = new XmlForm(string.Format(GetLocalString("Exchange Delivery Restrictions Title"), firstProp(entry,"Name")));
			form.AddLabel(GetLocalString("Sending max label"));
			form.AddNumeric(GetLocalString("Send max"),firstProp(entry,"submissionContLength"), false);
			form.AddLabel(GetLocalString("Receiving max label"));
			form.AddNumeric(GetLocalString("Receive max"),firstProp(entry,"delivContLength"), false);
			form.AddSubmit(GetLocalString("Save"));
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange","cancel");
			form.WriteResponse(Response);
		}

		/// <summary>
		/// Shows the forwarding target and the deliver-and-redirect flag. altRecipient holds a DN,
		/// which is opened on the configured server to show that object's display name. Posted back
		/// unchanged, that name matches the displayName clause of the search
		/// doExchangeDeliveryOptions runs to resolve it back to a DN.
		/// </summary>
		private void displayExchangeDeliveryOptions(DirectoryEntry entry) {
			XmlForm form = new XmlForm(string.Format(GetLocalString("Exchange Delivery Options Title"), firstProp(entry,"Name")));
			form.AddLabel(GetLocalString("Forwarding label"));
			string altRecipient = firstProp(entry,"altRecipient");
			if (altRecipient != null && altRecipient.Length > 0) {
				// The DN is opened through getDirectoryEntry, so a target it cannot open throws
				// out of this method to DoGet.
				DirectoryEntry forwardingAddress = getDirectoryEntry( "LDAP://" + ServerName + "/" + altRecipient);
				form.AddTextfield(GetLocalString("Forwarding address"),firstProp(forwardingAddress,"displayName"),false);
			} else {
				form.AddTextfield(GetLocalString("Forwarding address"),"",false);
			}
			// Ticked only when deliverAndRedirect's text is "true" in any case; a missing value
			// gives "" and an unticked box.
			form.AddCheckbox(GetLocalString("Deliver and Redirect"), firstProp(entry,"deliverAndRedirect").ToLower() == "true");
			form.AddSubmit(GetLocalString("Save"));
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange","cancel");
			form.WriteResponse(Response);
		}

		/// <summary>
		/// Maps mDBUseDefaults and three quota attributes onto the form. doExchangeStorageLimits
		/// writes each one back, or null when its field is blank.
		/// </summary>
		private void displayExchangeStorageLimits(DirectoryEntry entry) {
			XmlForm form = new XmlForm(string.Format(GetLocalString("Exchange Storage Limits Title"), firstProp(entry,"Name")));
			form.AddCheckbox(GetLocalString("Use Mailbox Store Defaults"), firstProp(entry,"mDBUseDefaults").ToLower() == "true");
			form.AddLabel(GetLocalString("Limits label"));
			form.AddNumeric(GetLocalString("Storage Warning"),firstProp(entry,"mDBStorageQuota"), false);
			form.AddNumeric(GetLocalString("Storage Stop Send"),firstProp(entry,"mDBOverQuotaLimit"), false);
			form.AddNumeric(GetLocalString("Storage Stop Send Receive"),firstProp(entry,"mDBOverHardQuotaLimit"), false);
			form.AddSubmit(GetLocalString("Save"));
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange","cancel");
			form.WriteResponse(Response);
		}

		private void displayMemberOf(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			Response.Write(getMemberOf(entry).ToString());
		}

		/// <summary>
		/// Lists the groups an object belongs to in two passes. The first finds the primary group
		/// by searching every group under the server root and comparing string SIDs. The second
		/// opens each DN in memberOf one at a time. A memberOf group that cannot be opened is
		/// logged at debug level and skipped. Remove appears only if at least one group was listed,
		/// and it posts parent set to this object's path.
		/// </summary>
		private XmlList getMemberOf(DirectoryEntry entry) {
			XmlList list = new XmlList(string.Format(GetLocalString("MemberOf Title"), firstProp(entry,"Name")),true,Request,40);
			
			bool groups = false;

			// Search for primary group 
			if (entry.Properties.Contains("primaryGroupID") && entry.Properties.Contains("objectSID") && entry.Properties["objectSID"].Count > 0 && entry.Properties["primaryGroupID"].Count > 0) {
				string primaryGroupSid = getPrimaryGroupSid(entry.Properties["objectSID"][0],entry.Properties["primaryGroupID"][0]);
				
				DirectoryEntry groupSearcher = getDirectoryEntry("LDAP://" + ServerName);
				DirectorySearcher groupSearch = new DirectorySearcher(groupSearcher);
				groupSearch.Filter = "(objectCategory=Group)";
				groupSearch.ServerTimeLimit = new TimeSpan(0,0,40);
				groupSearch.PropertiesToLoad.Add("Name");
				groupSearch.PropertiesToLoad.Add("objectSid");
				
				try {
					// need to compare SIDs a two steps
					foreach (SearchResult sr in groupSearch.FindAll()) {
						// Each group's binary SID is converted to a string before comparing. The
						// matching group is linked with &primary=true, and doRemoveMember and
						// doRemoveMemberOf refuse to act on such a link.
						if (sr != null && sr.Properties["objectSid"] != null && sr.Properties["objectSid"].Count > 0) {
							string groupObjectSid = null;
							ConvertSidToStringSid(sr.Properties["objectSid"][0], out groupObjectSid);
							if (groupObjectSid != null && groupObjectSid.Equals(primaryGroupSid)) {
								list.AddItem(String.Format(GetLocalString("Primary group"),sr.Properties["Name"][0].ToString()), ServiceHomePage + "&object=" + UrlEncode(sr.Path) + "&primary=true", "grp.png");
								groups = true;
							}
						}
					}
				} catch (COMException com) {
					if (com.ErrorCode != -2147016670) { // -2147016670 is caused by a timeout (i think)
						throw com;
					}
				}
			}

			// Get the rest of the groups using memberOf property
			if (entry.Properties.Contains("memberOf")) {			
				foreach (string dn in entry.Properties["memberOf"]) {
					// memberOf values are bare DNs, so the server prefix is added before opening,
					// and each one passes checkServerPath.
					string nextItem = "LDAP://" + ServerName + "/" + dn;
					try {
						DirectoryEntry groupEntry = getDirectoryEntry(nextItem);
						if (groupEntry != null) {
							list.AddItem(firstProp(groupEntry, "Name"), ServiceHomePage + "&object=" + UrlEncode(groupEntry.Path), "grp.png");
							groups = true;
						}
					} catch (Exception e) {
						LogAudit("Could not load users group: " + nextItem + "\nError: " + e.ToString(),MobileAdminSettings.LogLevelEnum.Debug);
					}
				}
			}
			// groups is set only when an item was actually added, so an object with no groups gets
			// Add and Back but no Remove.
			if (groups) {
				list.AddPost(GetLocalString("Remove"), null, "command=removememberof&parent=" + UrlEncode(entry.Path), GetLocalString("ConfirmRemoveMemberOf"));
			}
			list.AddLink(GetLocalString("Add"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=addmemberof");
			list.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path), "cancel");
			return list;
		}

		private void displayAddMemberOf(DirectoryEntry entry) {
			// display socket search control, which will have a checkbox select for multiple groups
			if (Request.QueryString["name"] != null) {
				displayAddMemberOfFind(entry, Request.QueryString["name"]);
			} else {
				XmlForm xmlForm = new XmlForm(string.Format(GetLocalString("AddMemberOf Title"), firstProp(entry,"Name")));
				xmlForm.AddTextfield(GetLocalString("Name"),"",true);
				xmlForm.AddSubmit(GetLocalString("Add Group"));
				xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=memberof","cancel");
				xmlForm.WriteResponse(Response);
			}
		}

		/// <summary>
		/// Gathers the inputs for the six-argument overload from two entries. From the target it
		/// takes its name, its groupType and its member list reduced to leading RDN values; from
		/// the candidate it takes its class, its name and its groupType, using -1 when there is
		/// none. A COMException while reading counts as not addable. displayAddMemberFind calls
		/// this once per search result.
		/// </summary>
		private bool canAddToGroup(DirectoryEntry add, DirectoryEntry addingTo) {
			try {
				string addingToGroupName = addingTo.Properties["Name"][0].ToString(); // grab name
				int addingToGroupType = Convert.ToInt32(addingTo.Properties["groupType"][0]); // grab type
				PropertyValueCollection member = addingTo.Properties["member"];
				string[] addingToGroupMembers = new string[0];
				if (member != null) {
					addingToGroupMembers = new string[member.Count];
					for (int i = 0; i < member.Count; i++) {
						string strMem = (string) member[i];
						// grab the left hand RDN: CN=Sample User,CN=Users,DC=example,DC=com => Sample User
						int size = strMem.IndexOf(",") > -1 ? strMem.IndexOf(",") - strMem.IndexOf("=") - 1 : strMem.Length - strMem.IndexOf("=") - 1;
						addingToGroupMembers[i] = strMem.Substring(strMem.IndexOf("=") + 1, size);
					}
				}
	
				string addSchemaClassName = add.SchemaClassName;
				string addEntryName = add.Properties["Name"][0].ToString();;
				PropertyValueCollection memberOf = add.Properties["groupType"];
				// -1 has every bit set, but the core overload reads groupType bits only when the
				// class is group. For users and computers this value is never examined.
				int addTypeInt = -1;
				if (memberOf != null && memberOf.Count > 0) {
					addTypeInt = Convert.ToInt32(add.Properties["groupType"][0]);
				}

				return canAddToGroup(addSchemaClassName, addEntryName, addTypeInt, addingToGroupName, addingToGroupMembers, addingToGroupType);
			} catch (COMException) {
				// Cannot get the name thats unacceptable
				return false;
			}

		}

		/// <summary>
		/// Same checks as the entry-pair overload, for a target known only from search results. Its
		/// name, member values and groupType are passed in, so no bind to the target is needed.
		/// displayAddMemberOfFind calls it with the object being added as add and each found group
		/// as the target.
		/// </summary>
		private bool canAddToGroup(DirectoryEntry add, string addingToGroupName, ResultPropertyValueCollection addingToMembersRPVC, int addingToGroupType) {
			try {
				string addSchemaClassName = add.SchemaClassName;
				string addEntryName = add.Properties["Name"][0].ToString();;
				PropertyValueCollection memberOf = add.Properties["groupType"];
				int addTypeInt = -1;
				if (memberOf != null && memberOf.Count > 0) {
					addTypeInt = Convert.ToInt32(add.Properties["groupType"][0]);
				}
				
				string[] addingToGroupMembers = new string[0];
				if (addingToMembersRPVC != null) {
					addingToGroupMembers = new string[addingToMembersRPVC.Count];
					for (int i = 0; i < addingToMembersRPVC.Count; i++) {
						string strMem = (string) addingToMembersRPVC[i];
						// grab the left hand RDN: CN=Sample User,CN=Users,DC=example,DC=com => Sample User
						int size = strMem.IndexOf(",") > -1 ? strMem.IndexOf(",") - strMem.IndexOf("=") - 1 : strMem.Length - strMem.IndexOf("=") - 1;
						addingToGroupMembers[i] = strMem.Substring(strMem.IndexOf("=") + 1, size);
					}
				}

				return canAddToGroup(addSchemaClassName, addEntryName, addTypeInt, addingToGroupName, addingToGroupMembers, addingToGroupType);
			} catch (COMException) {
				// Cannot get the name thats unacceptable
				return false;
			}
		}

		/// <summary>
		/// Decides whether an object may be put into a target group. Any class other than group is
		/// allowed. A group is refused if it has the target's name or already appears among the
		/// target's member names. Otherwise both groupType values are reduced to a scope name and a
		/// security flag and checked against native-mode or mixed-mode rules. The domain mode is
		/// read anew on every call, which opens the RootDSE and the domain entry again for each
		/// candidate.
		/// </summary>
		private bool canAddToGroup(string addSchemaClassName, string addEntryName, int addTypeInt, string addingToGroupName, string[] addingToGroupMembers, int addingToGroupType) {
			string pathName = "LDAP://" + ServerName;

			// determine whether the domain is in mixed mode
			DirectoryEntry rootDSE = getDirectoryEntry( pathName + "/RootDSE");
			DirectoryEntry defaultNCEntry = getDirectoryEntry( pathName + "/" + rootDSE.Properties["defaultNamingContext"][0].ToString());
			// nTMixedDomain text "1" selects the mixed-mode rules; any other value counts as
			// native. The collection must hold a value, or the indexer throws.
			object domainMode = defaultNCEntry.Properties["nTMixedDomain"][0]; // should only be 1 or 0
			bool isMixedModeDomain = false;
			if (domainMode != null && domainMode.ToString().Equals("1")) {
				isMixedModeDomain = true;
			}
						
			// Is this object a group?
			if (addSchemaClassName.Equals("group")) {
				
				// Are these two groups the same?
				if (addEntryName.ToLower().Equals(addingToGroupName.ToLower())) {
					return false;
				}

				// Is this group a member of the group addingTo?
				foreach (string strMem in addingToGroupMembers) {
					if (addEntryName.ToLower().Equals(strMem.ToLower())) {
						return false;
					}
				}

				// Convert Group Types to Strings
				// Group Type Bits
				/* ADS_GROUP_TYPE_GLOBAL_GROUP 			2
				   ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP	4
				   ADS_GROUP_TYPE_LOCAL_GROUP 			1
				   ADS_GROUP_TYPE_UNIVERSAL_GROUP		8
				   ADS_GROUP_TYPE_SECURITY_ENABLED		2147483648L*/
				
				// Convert Group Add
				bool bAddDistSec = false;
				string strAddGroupType = "";
				// The mask is a uint, so the & is done in long. A negative groupType sign-extends
				// and still carries this bit: 0x80000004, stored as -2147483644, tests as
				// security.
				if ((addTypeInt & 0x80000000) == 0x80000000) { // 0x80000000 == 2147483648L (2^31)
					// Sec
					bAddDistSec = true;
				}
				// The scope is the first bit found in the order 2, 1, 4, 8. For example,
				// 0x80000004 gives Domainlocal and 0x00000008 gives Universal. A value with none
				// of these bits leaves the scope empty, and every rule below then refuses it.
				if ((addTypeInt & 0x00000002) == 2) {
					strAddGroupType += "Global";
				} else if ((addTypeInt & 0x00000001) == 1) { // Weird but if this is set, the DomainLocal bit is not set
					strAddGroupType += "Builtinlocal";
				} else if ((addTypeInt & 0x00000004) == 4) {
					strAddGroupType += "Domainlocal";			
				} else if ((addTypeInt & 0x00000008) == 8) {
					strAddGroupType += "Universal";
				}

				// Convert Existing
				bool bExistDistSec = false;
				string strExistGroupType = "";
				if ((addingToGroupType & 0x80000000) == 0x80000000) { // 0x80000000 == 2147483648L (2^31)
					// Sec
					bExistDistSec = true;
				}
				if ((addingToGroupType & 0x00000002) == 2) {
					strExistGroupType += "Global";
				} else if ((addingToGroupType & 0x00000001) == 1) { // Weird but if this is set, the DomainLocal bit is not set
					strExistGroupType += "Builtinlocal";
				} else if ((addingToGroupType & 0x00000004) == 4) {
					strExistGroupType += "Domainlocal";			
				} else if ((addingToGroupType & 0x00000008) == 8) {
					strExistGroupType += "Universal";
				}

				// (1) Security...
				//  (a) {Add} Domain Local to {Exist} Domain Local
				//  (b) {Add} Universal Group to {Exist} Universal Group
				//  (c) {Add} Global Group to {Exist} Domain Local or Universal Group
				//  (d) {Add} Domain Local Group to {Exist} Domain Local Group
				// (2) Distribution...
				//  (a) {Add} Domain Local Group to {Exist} Domain Local or Universal Group
				//  (b) {Add} Global Group to {Exist} Domain Local or Universal Group
				//  (c) {Add} Universal Group to {Exist} Domain Local or Universal Group

				if (! isMixedModeDomain) {
					// Native mode ignores the security flag. Domainlocal may join only
					// Domainlocal, Global may join anything, Universal anything except Global, and
					// Builtinlocal or an unknown scope nothing.
					if (strAddGroupType.Equals("Domainlocal")) { // must be Domainlocal...
						return strExistGroupType.Equals("Domainlocal");
					} else if (strAddGroupType.Equals("Global")) { // must be Global...
						return true;
					} else if (strAddGroupType.Equals("Universal")) { // could be either
						return ! strExistGroupType.Equals("Global");
					} else if (strAddGroupType.Equals("Builtinlocal")) { // must be Builtinlocal...
						return false;
					} else {
						return false;
					}
				} else {
					// Mixed Mode Domain...
					if (bAddDistSec) { // IS SECURITY
						// A security group in mixed mode is settled entirely in this block. Global
						// may join anything except a security Global; Domainlocal may join only a
						// Domainlocal that is not security; Universal, Builtinlocal and an unknown
						// scope are refused.
						if (isMixedModeDomain) {
							// Global Sec Add
							if (strAddGroupType.Equals("Global")) {
								// Can never add Global to Global
								if (strExistGroupType.Equals("Global")) {
									if (bExistDistSec) {
										return false;
									}
								}
								return true; // add a global sec to anything else
							} else if (strAddGroupType.Equals("Domainlocal")) {
								// Domainlocal Sec Add
								// Can only add Domainlocal Sec to Domainlocal Sec
								return strExistGroupType.Equals("Domainlocal") && ! bExistDistSec;
							} else if (strAddGroupType.Equals("Builtinlocal")) {
								return false;
							}
							return false;
						}
					}
					
					// IS DISTRIBUTION
					// Can add Global Dist to anything else
					if (strAddGroupType.Equals("Global")) {
						// Can never add Global to Global
						if (strExistGroupType.Equals("Global")) {
							// Only distribution groups reach this part. A Global distribution
							// group is refused only by a security Global target and accepted by
							// everything else.
							if (bExistDistSec) {
								return false;
							}
						}
						return true; // add a global sec to anything else
					} else if (strAddGroupType.Equals("Universal")) {
						// A Universal distribution group may join a Domainlocal, a Universal, or a
						// security Builtinlocal. Any other target falls through to the final
						// false.
						if (strExistGroupType.Equals("Domainlocal") || (bExistDistSec && strExistGroupType.Equals("Builtinlocal")) || strExistGroupType.Equals("Universal")) {
							return true;
						}
					} else if (strAddGroupType.Equals("Domainlocal")) {
						// Can only add Domainlocal Dist to either Dist Local or Dist Universal
						return strExistGroupType.Equals("Domainlocal") && ! bExistDistSec;
					} else if (strAddGroupType.Equals("Builtinlocal")) {
						// Builtinlocal
						return false;
					}
				}
				// Reached by a Universal distribution group with no allowed target, or by a group
				// whose scope matched none of the four bits.
				return false;
			} 
			// Users, computers and every other non-group class are always allowed; only the
			// member-name check for groups applies above.
			return true; // continue...
		}

		/// <summary>
		/// Sends the group form and its member list together, with the list tagged by the members
		/// view's URL, in the same way displayUser pairs the form with member-of.
		/// </summary>
		private void displayGroup(DirectoryEntry entry) {
			MultipartDocument xmlMulti = new MultipartDocument();
			xmlMulti.AddDocument(getGroup(entry),"text/xml",null);
			xmlMulti.AddDocument(getMembers(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=members");
			xmlMulti.WriteResponse(Response);
		}

		/// <summary>
		/// Builds the group properties form. The type label is Security or Distribution followed by
		/// scope names, and that combined string is looked up as a localized key. 0x80000002 gives
		/// "SecurityGlobal" and 0x08 gives "DistributionUniversal". groupType must have a value, or
		/// the indexer throws.
		/// </summary>
		private XmlForm getGroup(DirectoryEntry entry) {
			XmlForm form = new XmlForm(String.Format(GetLocalString("Properties Title"),firstProp(entry,"Name")));
			form.AddTextfield(GetLocalString("Group name prew2k"), firstProp(entry,"sAMAccountName"), false);
			int groupTypeInt = Convert.ToInt32(entry.Properties["groupType"][0]);
			string groupType = "";
			if ((groupTypeInt & 0x80000000) == 0x80000000) { // 0x80000000 == 2147483648L (2^31)
				// Sec
				groupType = "Security";
			} else {
				// Dist
				groupType = "Distribution";
			}
			// Unlike canAddToGroup, the Global and Universal tests are separate ifs. A value
			// carrying several scope bits gets several names appended, and that combined key is
			// passed to GetLocalString.
			if ((groupTypeInt & 0x00000002) == 2) {
				groupType += "Global";
			}
			if ((groupTypeInt & 0x00000001) == 1) { // Weird but if this is set, the DomainLocal bit is not set
				groupType += "Builtinlocal";
			} else if ((groupTypeInt & 0x00000004) == 4) {
				groupType += "Domainlocal";			
			}
			if ((groupTypeInt & 0x00000008) == 8) {
				groupType += "Universal";
			}
			form.AddLabel(GetLocalString("Group type"),GetLocalString(groupType));
			form.AddTextfield(GetLocalString("Description"),firstProp(entry,"description"),false);
			form.AddEmail(GetLocalString("Email"),firstProp(entry,"mail"),false);			
			
			form.AddLink(GetLocalString("Move..."), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=move");
			form.AddLink(GetLocalString("Rename"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=rename");
			form.AddPost(GetLocalString("Delete"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"command=delete",GetLocalString("Confirm Delete Group"));
			
			// Same Exchange probe as in getUser, except that here only the one COMException code
			// is absorbed. Any other error propagates to DoGet's handler.
			try {
				// check to see if exchange is here
				DirectoryEntry rootDSE = getDirectoryEntry( "LDAP://" + ServerName + "/RootDSE");
				DirectoryEntry configEntry = getDirectoryEntry( "LDAP://" + ServerName + "/" + rootDSE.Properties["configurationNamingContext"][0].ToString());
				DirectorySearcher exchangeSearcher = new DirectorySearcher(configEntry, "(objectCategory=msExchExchangeServer)");
				exchangeSearcher.PropertiesToLoad.Add("Name");
				exchangeSearcher.ServerTimeLimit = new TimeSpan(0,0,30); // only allow 30 seconds to do this search
				SearchResult sr = exchangeSearcher.FindOne();
				if (sr != null) {
					form.AddLink(GetLocalString("Exchange Tasks"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				}
			} catch (COMException com) {
				if (com.ErrorCode != -2147016670) { // -2147016670 is caused by a timeout (i think)
					throw com;
				}
			}

			form.AddLink(GetLocalString("Members"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=members");
			form.AddLink(GetLocalString("Member Of"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=memberof");
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Parent.Path),"cancel");
			form.AddSubmit(GetLocalString("Save"));
			
			return form;

		}

		private void displayMembers(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			Response.Write(getMembers(entry).ToString());
		}

		/// <summary>
		/// Lists a group's members in two passes. First, each DN in member is opened to pick an
		/// icon by class. Second, users whose primary group is this one are found by searching all
		/// users and rebuilding each one's primary-group SID with getPrimaryGroupSid. A member that
		/// cannot be opened is logged at debug level and skipped. Remove appears only when at least
		/// one member was listed.
		/// </summary>
		private XmlList getMembers(DirectoryEntry entry) {
			bool members = false;
			XmlList list = new XmlList(string.Format(GetLocalString("Members Title"), firstProp(entry,"Name")),true,Request,40);
			foreach (string dn in entry.Properties["member"]) {
				try {
					DirectoryEntry memberEntry = getDirectoryEntry("LDAP://" + ServerName + "/" + dn);
					string image = null;
					if (memberEntry.SchemaClassName == "group") {
						image = "grp.png";
					} else if (memberEntry.SchemaClassName == "user") {
						image = "usr.png";
					} else if (memberEntry.SchemaClassName == "computer") {
						image = "comp.png";
					}

					list.AddItem(firstProp(memberEntry,"Name"),ServiceHomePage + "&object=" + UrlEncode(memberEntry.Path), image);
					members = true;
				} catch (Exception) {
					LogAudit("Error reading member: " + dn,MobileAdminSettings.LogLevelEnum.Debug);	
				}
			}

			// Search for primary members
			try {
				string primaryGroupSid = null;
				// The group's own SID in string form is the value every user's rebuilt
				// primary-group SID is compared against.
				ConvertSidToStringSid(entry.Properties["objectSID"][0],out primaryGroupSid);

				DirectoryEntry memberSearcher = getDirectoryEntry("LDAP://" + ServerName);
				DirectorySearcher memberSearch = new DirectorySearcher(memberSearcher);
				memberSearch.Filter = "(objectCategory=User)";
				memberSearch.PropertiesToLoad.Add("Name");
				memberSearch.PropertiesToLoad.Add("objectSID");
				memberSearch.PropertiesToLoad.Add("primaryGroupID");
				memberSearch.ServerTimeLimit = new TimeSpan(0,0,60);
				
				// Each user returned costs a SID conversion. The search has a 60-second server
				// limit, and only its one COMException code is absorbed.
				foreach (SearchResult sr in memberSearch.FindAll()) {
					if (sr.Properties["primaryGroupID"] != null) {
						string srPgId = getPrimaryGroupSid(sr.Properties["objectSID"][0],sr.Properties["primaryGroupID"][0]);
						if (srPgId.Equals(primaryGroupSid)) {
							// Primary members are linked with &primary=true, which doRemoveMember
							// refuses, because this membership is not held in the member
							// attribute.
							list.AddItem(sr.Properties["Name"][0].ToString(), ServiceHomePage + "&object=" + UrlEncode(sr.Path) + "&primary=true", "usr.png");
							members = true;
						}
					}
				}
			} catch (COMException com) {
				if (com.ErrorCode != -2147016670) { // -2147016670 is caused by a timeout (i think)
					throw com;
				}
			}
			catch (Exception e) when (e is DllNotFoundException || e is ArgumentOutOfRangeException) {
				// Mono has no advapi32 to read SIDs with, and slapd gives a new group no SID: no primary members are listed.
			}

			// members is set by either pass, so a group whose only members are primary still gets
			// Remove.
			if (members) {
				list.AddPost(GetLocalString("Remove"), null, "command=removemember&parent=" + UrlEncode(entry.Path), GetLocalString("ConfirmRemoveMemberOf"));
			}
			list.AddLink(GetLocalString("Add"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=addmember");
			list.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path), "cancel");
			return list;
		}

		/// <summary>
		/// With a name query parameter this goes straight to the search. Otherwise it shows the
		/// search form, and an empty name posted from it lists every user and group that may be
		/// added.
		/// </summary>
		private void displayAddMember(DirectoryEntry entry) {
			// display socket search control, which will have a checkbox for multiple
			if (Request.QueryString["name"] != null) {
				displayAddMemberFind(entry, Request.QueryString["name"]);
			} else {
				XmlForm xmlForm = new XmlForm(string.Format(GetLocalString("AddMember Title"), firstProp(entry,"Name")));
				xmlForm.AddTextfield(GetLocalString("Name"),"",false);
				xmlForm.AddSubmit(GetLocalString("Add Member"));
				xmlForm.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=members","cancel");
				xmlForm.WriteResponse(Response);
			}
		}

		/// <summary>
		/// Shows a read-only summary of a computer. userAccountControl must have a value, because
		/// its first value is read directly.
		/// </summary>
		private void displayComputer(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			XmlForm form = new XmlForm(String.Format(GetLocalString("Properties Title"),firstProp(entry,"Name")));
			form.AddLabel(GetLocalString("DNS name"),firstProp(entry,"dNSHostName"));
			int uac = Convert.ToInt32(entry.Properties["userAccountControl"][0]);
			// Bit 0x2000 is labelled Domain Controller and, failing that, bit 0x1000 Workstation
			// or server. With neither bit set, no role row is added.
			if ((uac & 0x2000) == 0x2000) { 
				form.AddLabel(GetLocalString("Role"),"Domain Controller");
			} else if ((uac & 0x1000) == 0x1000) {
				form.AddLabel(GetLocalString("Role"),"Workstation or server");
			}
			form.AddLabel(GetLocalString("Description"),firstProp(entry,"description"));
			form.AddLabel(GetLocalString("OS Name"),firstProp(entry,"operatingSystem"));
			form.AddLabel(GetLocalString("OS Version"),firstProp(entry,"operatingSystemVersion"));
			form.AddLabel(GetLocalString("Service Pack"),firstProp(entry,"operatingSystemServicePack"));
			form.AddLabel(GetLocalString("Location"),firstProp(entry,"location"));
			form.AddLink(GetLocalString("Move..."), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=move");
			form.AddPost(GetLocalString("Delete"), ServiceHomePage + "&object=" + UrlEncode(entry.Path),"command=delete",GetLocalString("Confirm Delete Computer"));
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Parent.Path),"cancel");
			Response.Write(form.ToString());
		}


		/// <summary>
		/// Fallback view for classes without their own page: read-only name, description, full path
		/// and class, with only Move and Back.
		/// </summary>
		private void displayObject(DirectoryEntry entry) {
			Response.ContentType = "text/xml";
			XmlForm form = new XmlForm(String.Format(GetLocalString("Properties Title"),firstProp(entry,"Name")));
			form.AddLabel(GetLocalString("Name"),entry.Name);
			form.AddLabel(GetLocalString("Description"),firstProp(entry,"Description"));
			form.AddLabel(GetLocalString("Fully qualified name"),entry.Path);
			form.AddLabel(GetLocalString("Object Class"),entry.SchemaClassName);
			form.AddLink(GetLocalString("Move..."), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=move");
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Parent.Path),"cancel");
			Response.Write(form.ToString());
		}
		#endregion Properties
	
		/// <summary>
		/// Returns the first value of a property as text, or "" when it has none. Callers rely on
		/// never getting null, for example when they call ToUpper or ToLower on the result
		/// directly.
		/// </summary>
		public static string firstProp(DirectoryEntry entry, string strProp) {
			PropertyValueCollection col = entry.Properties[strProp];
			if (col == null || col.Count == 0) {
				return "";
			} else {
				return col[0].ToString();
			}
		}
		#endregion Display Pages

		#region Handle Commands
		/// <summary>
		/// Applies a change for a POST. The object comes from the query string and defaults to the
		/// server root. The command comes from the query string for form submissions, while
		/// actionName comes from the posted command field for action buttons; both are tested in
		/// one chain, so the order decides which wins when both are set. A user or group that
		/// matches no command is saved from its properties form, and anything else gets a
		/// plain-text reply. Unlike DoGet, every exception is caught and answered with a 400 popup.
		/// </summary>
		public override void DoPost(Object oSender, EventArgs oEvent)
		{
			string objectPath = Request.QueryString["object"];
			string strCommand = Request.QueryString["command"];
			string actionName = Request.Form["command"];

			// The default is the bare server root, which checkServerPath accepts as an exact
			// match.
			if (objectPath == null) {
				objectPath = "LDAP://" + ServerName;
			}

			DirectoryEntry entry = null;
			try {
				entry = getDirectoryEntry(objectPath);
				if (strCommand == "newuser") {
					doNewUser(entry);
				} else if (strCommand == "newgroup") {
					doNewGroup(entry);
				} else if (strCommand == "newou") {
					doNewOU(entry);
				} else if (strCommand == "find") {
					string findName = Request.Form[GetLocalString("Name")];
					string findFilter = Request.Form[GetLocalString("Find only")];
					find(entry, findName, findFilter);
				} else if (strCommand == "rename") {
					doRename(entry);
				} else if (strCommand == "move") {
					doMove(entry);
				} else if (strCommand == "profile") {
					doSaveUserProfile(entry);
				} else if (strCommand == "password") {
					// This rebuilt entry uses Secure only. objectPath was already accepted by
					// checkServerPath when the entry above was opened through getDirectoryEntry.
					entry = new DirectoryEntry(objectPath,ConnectAsUsername,ConnectAsPassword, AuthenticationTypes.Secure);
					doResetPassword(entry); // create a new directory entry that is not bound to a specific server
				} else if (actionName == "delete") {
					doDelete(entry);
				} else if (strCommand == "addmember") {
					doAddMember(entry);
				} else if (strCommand == "addmemberof") {
					doAddMemberOf(entry);
				} else if (strCommand == "exchange") {
					doEditExchange(entry);
				} else if (strCommand == "exchangenewemailaddress") {
					string newEmail = Request.Form[GetLocalString("Email")];
					doAddNewExchangeEmail(entry,newEmail);
				} else if (strCommand == "exchangeedit" && (actionName == null || actionName == "")) {
					string oldEmail = Request.QueryString["exchangeemail"];
					string newEmail = Request.Form[GetLocalString("Email")];
					doEditExchangeEmail(entry,oldEmail,newEmail);
				} else if (actionName == "removemember") {
                    doRemoveMember(entry);
				} else if (actionName == "removememberof") {
					doRemoveMemberOf(entry);
				} else if (actionName == "enable") {
					doEnable(entry);
				} else if (actionName == "disable") {
					doDisable(entry);
				} else if (actionName == "unlock") {
					doUnlock(entry);
				} else if (strCommand == "createmailbox") {
					doCreateMailbox(entry);
				} else if (strCommand == "establishemail") {
					doEstablishEmail(entry);
				} else if (actionName == "deletemailbox") {
					doDeleteMailbox(entry);
				} else if (strCommand == "exchangemovemailbox") {
					doMoveMailbox(entry);
				} else if (actionName == "deleteemail") {
					doDeleteEmailAddresses(entry);
				} else if (actionName == "exchangeremoveemailaddress") {
					// The address to act on comes from the exchangeemail query parameter, which
					// only the items of getExchangeAddresses carry.
					string delEmail = HttpUtility.UrlDecode(Request.QueryString["exchangeemail"]);
					doRemoveExchangeEmailAddress(entry,delEmail);
                } else if (actionName == "exchangesetemailaddressprimary") {
					string exchangesetemailaddressprimary = HttpUtility.UrlDecode(Request.QueryString["exchangeemail"]);
					doSetExchangePrimaryEmailAddress(entry,exchangesetemailaddressprimary);
				} else if (strCommand == "exchangedelrestrictions") {
					doExchangeDeliveryRestrictions(entry);
				} else if (strCommand == "exchangedeloptions") {
					doExchangeDeliveryOptions(entry);
				} else if (strCommand == "exchangelimits") {
					doExchangeStorageLimits(entry);
				} else if (entry.SchemaClassName == "user") {
					doEditUser(entry);
				} else if (entry.SchemaClassName == "group") {
					doEditGroup(entry);
				} else {
					Response.ContentType = "text/plain";
					Response.Write("unknown command:" + strCommand);
					Response.Write("\nobjectname:" + entry.Name);
					Response.Write("\nobjectclass:" + entry.SchemaClassName);
				}
			} catch (Exception e) when (e is COMException || e is LdapException) {
				// The same mapping as in DoGet, so an LDAP error and a Windows error with the same
				// meaning reach the same branch below.
				COMException com = asComException(e);
				LogAudit(com.ToString(),MobileAdminSettings.LogLevelEnum.Error);
				if (com.ErrorCode == -2147016656) {
					Response.StatusCode = 400;
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("ObjectNotFound"),CreateUrl());
					// Unlike DoGet, the not-found popup also tells the client to clear the
					// referring page from its cache.
					xmlPopup.AddClearCache(Request.Headers["Referer"]);
					xmlPopup.WriteResponse(Response);
				} else if (com.Message.IndexOf("The object already exists") >= 0) {
					// Object already exists			
					Response.StatusCode = 400;
					// This text match covers the LDAP case, where asComException puts "The object
					// already exists" at the front of the message.
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("Error: Cannot create new object because an object with that name already exists."));
					xmlPopup.WriteResponse(Response);
				} else if (com.Message.IndexOf("COM object with CLSID") >= 0) {
					// When creating a new mailbox exchangeClient.dll needs to be registered
					Response.StatusCode = 400;
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("ExchangeClientNotInstalledError"));
					xmlPopup.WriteResponse(Response);
				} else if (com.ErrorCode == -2147221164) {
					// 0x80040154 Class not registered
					Response.ContentType = "text/xml";
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("ExchangeComError"));
					xmlPopup.WriteResponse(Response);
				} else {
					Response.StatusCode = 400;
					XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Error"),com.ErrorCode + ":" + com.Message));
					xmlPopup.WriteResponse(Response);
					WriteEventLogException(com);
				}
			} catch (InvalidCastException invEx) {
				// Any failed cast reaches this catch, not only a CDOEXM interface cast, and every
				// one is reported as ExchangeClientNotInstalledError.
				LogAudit(invEx.ToString(), MobileAdminSettings.LogLevelEnum.Error);
				Response.StatusCode = 400;
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("ExchangeClientNotInstalledError"));
				xmlPopup.WriteResponse(Response);
			} catch (UnauthorizedAccessException uaEx) {
				LogAudit(uaEx.ToString(),MobileAdminSettings.LogLevelEnum.Error);
				Response.StatusCode = 400;
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("Error: User does not have valid permissions.",uaEx.ToString()));
				xmlPopup.WriteResponse(Response);
            } catch (Exception exception) {
				// Any other exception also lands here, such as the FormatException from
				// Boolean.Parse or Int32.Parse on bad form input, or a NullReferenceException from
				// a missing field. Each becomes a 400 popup with its message and an event log
				// entry.
				LogAudit(exception.ToString(),MobileAdminSettings.LogLevelEnum.Error);
				Response.StatusCode = 400;
				XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Error"),exception.Message));
				xmlPopup.WriteResponse(Response);
				WriteEventLogException(exception);
			} finally {
				// Only the entry held in entry at this point is closed, which for the password
				// command is the rebuilt one.
				try { if (entry != null) entry.Close(); } catch (Exception) {}
			}
		}

		/// <summary>
		/// Creates a user under entry. The CN is built from the posted first and last names in the
		/// order the display specifier's createDialog asks for: "%&lt;sn&gt;, %&lt;firstName&gt;"
		/// gives "Smith, Ann", and anything else gives "Ann Smith". The object is committed once
		/// with its attributes and again after AccountDisabled is cleared through the native
		/// object. A popup then links to the new user and clears the container's cached page.
		/// </summary>
		private void doNewUser(DirectoryEntry entry) {
			// Figure out what the user wants to name the users name (i.e. FirstName LastName or LastName, FirstName)
			DirectoryEntry rootDSE = getDirectoryEntry( "LDAP://" + ServerName + "/RootDSE");
			// The naming pattern comes from the createDialog attribute of this display specifier
			// in the configuration partition; unset, which is the default, it is empty.
			string configUserPath = "LDAP://" + ServerName + "/CN=user-Display,CN=409,CN=DisplaySpecifiers," + rootDSE.Properties["ConfigurationNamingContext"][0].ToString();
			rootDSE.Close();
			DirectoryEntry configUType = getDirectoryEntry(configUserPath);
			PropertyValueCollection createDialogPvc = configUType.Properties["createDialog"];
			// Convert.ToString maps a null Value to "", so the ToLower call below cannot be made
			// on null.
			string createDialog = Convert.ToString(createDialogPvc.Value);
			configUType.Close();

			LogAudit("CN=user-Display,CN=409,CN=DisplaySpecifiers createDialog Property: " + createDialog);

			string username;

			// The match ignores case on both sides, so the pattern stored in any case selects
			// last-name-first.
			if (createDialog.ToLower() == "%<sn>, %<firstName>".ToLower()) {
				username = Request.Form[GetLocalString("Last name")] + ", " + Request.Form[GetLocalString("First name")];
			} else {
				username =  Request.Form[GetLocalString("First name")] + " " + Request.Form[GetLocalString("Last name")]; //default format: %<firstName> %<sn>
			}

			// The RDN value is wrapped in double quotes, so the comma in "Smith, Ann" stays part
			// of the name instead of splitting the DN.
			DirectoryEntry newUser = entry.Children.Add("CN=\"" + username + "\"","user");
			newUser.Properties["objectClass"].Value = "user"; // as for a new group
			newUser.Properties["objectCategory"].Value = "user";
			// name gets the unquoted text, the same text used for displayName below.
			newUser.Properties["name"].Value = username;
			changeValue(newUser,"displayName",username);
			changeValue(newUser,"sn",Request.Form[GetLocalString("Last name")]);
			changeValue(newUser,"givenname",Request.Form[GetLocalString("First name")]);
			changeValue(newUser,"userPrincipalName",Request.Form[GetLocalString("Logon name")]);
			changeValue(newUser, "sAMAccountName", Request.Form[GetLocalString("Logon name prew2k")]);
			// Enabling is a separate change to the created object, saved by the second commit. If
			// the first commit fails, for example on an existing name, nothing is enabled and
			// DoPost reports the error.
			newUser.CommitChanges();
			((IADsUser) newUser.NativeObject).AccountDisabled = false;
			newUser.CommitChanges();
			LogAudit("Created new User: " + username);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("New User Created"),username),ServiceHomePage + "&object=" + UrlEncode(newUser.Path));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			Response.Write(xmlPopup.ToString());
		}

		/// <summary>
		/// Creates a group from the posted name, pre-Windows 2000 name and type. The type text is
		/// compared with the localized strings displayNewGroup offered and turned into groupType
		/// bits. SecurityGlobal gives 0x80000002, which is -2147483646 as an int, and
		/// DistributionUniversal gives 8. A type that matches none of them leaves 0.
		/// </summary>
		private void doNewGroup(DirectoryEntry entry) {
			string groupName = Request.Form[GetLocalString("Group name")];
			DirectoryEntry newGroup = entry.Children.Add("CN=" + groupName, "group");
			newGroup.Properties["objectClass"].Value = "group"; // Mono's Children.Add sends no object class
			newGroup.Properties["name"].Value = groupName; // nor does slapd, unlike AD, give the new object its name
			newGroup.Properties["objectCategory"].Value = "group"; // or its category, which Find and the member searches match
			changeValue(newGroup,"sAMAccountName",Request.Form[GetLocalString("Group name prew2k")]);
			int toSet = 0;
			// The security bit is combined through unchecked because 0x80000000 does not fit in a
			// signed int.
			if (Request.Form[GetLocalString("Group type")] == GetLocalString("SecurityDomainlocal")) {
				toSet = unchecked((int) 0x80000000) | 0x04;
			} else if (Request.Form[GetLocalString("Group type")] == GetLocalString("SecurityGlobal")) {
				toSet = unchecked((int) 0x80000000) | 0x02;
			} else if (Request.Form[GetLocalString("Group type")] == GetLocalString("DistributionDomainlocal")) {
				toSet = 0x04;
			} else if (Request.Form[GetLocalString("Group type")] == GetLocalString("DistributionGlobal")) {
				toSet = 0x02;
			} else if (Request.Form[GetLocalString("Group type")] == GetLocalString("DistributionUniversal")) {
				toSet = 0x08;
			}
			// groupType is written as the decimal text of the signed value, e.g. "-2147483644" for
			// security domain-local.
			newGroup.Properties["groupType"].Value = toSet.ToString();
			newGroup.CommitChanges();
			LogAudit("Created new Group: " + groupName);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("New Group Created"),groupName),ServiceHomePage + "&object=" + UrlEncode(newGroup.Path));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			Response.Write(xmlPopup.ToString());
		}
		
		/// <summary>
		/// Creates an OU named by the posted text, prefixed with "OU=", and clears the parent's
		/// cached page. The new OU is not given the user or group extras.
		/// </summary>
		private void doNewOU(DirectoryEntry entry) {
			string ouName = Request.Form[GetLocalString("Name")];
			DirectoryEntry newOU = entry.Children.Add("OU=" + ouName, "organizationalUnit");
			newOU.Properties["objectClass"].Value = "organizationalUnit"; // as for a new group
			newOU.Properties["name"].Value = ouName;
			newOU.CommitChanges();
			LogAudit("Created new Organization: " + ouName);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("New OU Created"),ouName),ServiceHomePage + "&object=" + UrlEncode(newOU.Path));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			Response.Write(xmlPopup.ToString());
		}

		/// <summary>
		/// Saves the user properties form. The three password checkboxes are posted only when
		/// getUser could read pwdLastSet. If any of them is missing, only the plain attributes,
		/// expiry and dial-in are saved and the refreshed form is returned. When they are present,
		/// the method also reconciles change at next logon, the cannot-change-password deny ACEs
		/// and the never-expires bit with their current values, and commits a second time only if
		/// one of them changed.
		/// </summary>
		private void doEditUser(DirectoryEntry entry) {
			bool fromPasswordShortFlowAnnoyingnessToDuplicateCode = true;
			string changePassNextLogon = Request.Form[GetLocalString("Change password next logon")];
			string userCannotChangePassword = Request.Form[GetLocalString("User cannot change password")];
			string neverExpires = Request.Form[GetLocalString("Password never expires")];
			if (changePassNextLogon == null || userCannotChangePassword == null || neverExpires == null) {
				fromPasswordShortFlowAnnoyingnessToDuplicateCode = false;
			}

			bool p1 = false, p2 = false, p3 = false;
			if (fromPasswordShortFlowAnnoyingnessToDuplicateCode) {
				// Boolean.Parse accepts "true" or "false" in any case and throws FormatException
				// on anything else; DoPost turns that into an error popup before anything is
				// saved.
				p1 = Boolean.Parse(changePassNextLogon);
				p2 = Boolean.Parse(userCannotChangePassword);
				p3 = Boolean.Parse(neverExpires);
			}

			changeValue(entry,"givenname",Request.Form[GetLocalString("First name")]);
			changeValue(entry,"sn",Request.Form[GetLocalString("Last name")]);
			changeValue(entry,"displayName",Request.Form[GetLocalString("Display name")]);
			changeValue(entry,"description",Request.Form[GetLocalString("Description")]);
			changeValue(entry,"physicalDeliveryOfficeName",Request.Form[GetLocalString("Office")]);
			changeValue(entry,"mail",Request.Form[GetLocalString("Email")]);
			changeValue(entry,"userPrincipalName",Request.Form[GetLocalString("Logon name")]);
			changeValue(entry, "sAMAccountName", Request.Form[GetLocalString("Logon name prew2k")]);
			changeValue(entry,"telephoneNumber",Request.Form[GetLocalString("Phone")]);
			changeValue(entry,"streetAddress",Request.Form[GetLocalString("Address")]);
			changeValue(entry,"l",Request.Form[GetLocalString("City")]);
			changeValue(entry,"postalCode",Request.Form[GetLocalString("Postal Code")]);

			// Set expiration date!
			string accountExp = Request.Form[GetLocalString("Account expires")];
			// When the field is not posted at all, 1970-01-01 is stored, the value getUser reads
			// back as never expiring.
			if (accountExp == null) {
				((IADsUser) entry.NativeObject).AccountExpirationDate = new DateTime(1970,1,1); // GMT
			} else {
				// The posted milliseconds become ticks and the day that getUser subtracted is
				// added back, so 86400000 becomes 1970-01-03. A value that is not a number makes
				// long.Parse throw before anything is committed.
				long longDate = long.Parse(accountExp);
				DateTime date = new DateTime(((longDate*10000) + new DateTime(1970,1,1).Ticks) + new TimeSpan(1,0,0,0).Ticks); // GMT
				// A posted value of 0 or less, which a blank date field posts, is not written: the
				// day added back would make 0 an expiry on 1970-01-02.
				if (longDate > 0) {
					((IADsUser) entry.NativeObject).AccountExpirationDate = date;
				}
			}
			// A missing Allow Dialin field makes ToUpper throw here, before the first commit. The
			// stored text is the posted value upper-cased, e.g. "TRUE".
			changeValue(entry,"msNPAllowDialin",Request.Form[GetLocalString("Allow Dialin")].ToUpper());

			// This commit saves the plain attributes before the password options are looked at, so
			// a conflict reported below still leaves them saved.
			entry.CommitChanges();
						
			Response.ContentType="text/xml";
			if (! fromPasswordShortFlowAnnoyingnessToDuplicateCode) {
				LogAudit("Edited user: " + entry.Name);
				XmlPopup xmlPopup1 = new XmlPopup(GetLocalString("User saved"));
				MultipartDocument xmlMulti = new MultipartDocument();
				xmlMulti.AddDocument(xmlPopup1,"text/xml",null);
				xmlMulti.AddDocument(getUser(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path));
				xmlMulti.WriteResponse(Response);
				return;
			}

			// Ticking both change at next logon and cannot change password is refused with a
			// popup; the attributes committed above stay saved.
			if (p1) {
				if (p2) {
					// OK, thats bad. You cannot change password but must also CHANGE password!
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("Error: Cannot select both Change pass next logon and User cannot change pass."));
                    xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
					xmlPopup.WriteResponse(Response);
					return;
				}
			}
			
			// When never-expires is ticked together with change at next logon, the latter is
			// dropped, and the reply explains the override instead of saying User saved.
			bool neverExpiresOverrides = p1 && p3;
			if (neverExpiresOverrides) {
				p1 = false; // p3, never expires, cancels p1, change password on next logon!
			}
			string userAccountControl = firstProp(entry,"userAccountControl");
			int uac = 0;
			try {
				uac = Convert.ToInt32(userAccountControl,10);
			} catch(Exception) {}
			// The current never-expires state comes from the stored bit, parsed the same way as in
			// getUser.
			bool currentNeverExpires = (uac & 0x10000) == 0x10000;

			bool hasPermissionToResetPass = false;
			string[] reflectPermissions = new String[] { "NT AUTHORITY\\SELF", "EVERYONE"};
			// This is the same ACL read as in getUser, so the result matches what the checkbox
			// showed.
			IADsSecurityDescriptor securityDescriptor = (IADsSecurityDescriptor) entry.Properties["ntSecurityDescriptor"].Value;
			IADsAccessControlList accessControlList = (IADsAccessControlList) securityDescriptor.DiscretionaryAcl;
			string resetPassObjectType = "{ab721a53-1e2f-11d0-9819-00aa0040529b}";
			foreach(string permission in reflectPermissions) {
				foreach(IADsAccessControlEntry ace in accessControlList) {
					if (ace.Trustee.ToUpper().Equals(permission) && ace.AceType == (Int32)ActiveDs.ADS_ACETYPE_ENUM.ADS_ACETYPE_ACCESS_DENIED_OBJECT && ace.ObjectType.ToLower().Equals(resetPassObjectType)) {
						hasPermissionToResetPass = true;
						break;
					}
				}
				if (hasPermissionToResetPass) break;
			}

			LargeInteger pwdLastSet = (LargeInteger) entry.Properties["pwdLastSet"].Value;
			// don't do anything if pwdLastSet is null
			if (pwdLastSet != null) {

				long lastSetLong = ((long) (pwdLastSet.HighPart) << 32) + pwdLastSet.LowPart;

				// Computed as in getUser, but tested against the posted never-expires value p3
				// rather than the stored bit.
				bool changePassNextLogonNow = (lastSetLong == 0) && (! p3);
		

				bool success = false;

				// Set the pwdLastSetProperty
				if (changePassNextLogonNow != p1) {
					// This means that the value went from change_password to no_change_password or rather
					//  that you originally checked the change next logon box and now are unchecking it
					if (p1) { // check in checkbox
						// pwdLastSet is written only when the current state differs from the
						// request. 0 forces a change at next logon, and -1 (0xFFFFFFFF as an int)
						// stamps the current time, which clears a forced change.
						entry.Properties["pwdLastSet"].Value = 0;		
					} else { // uncheck checkbox
						entry.Properties["pwdLastSet"].Value = unchecked((int) 0xFFFFFFFF);
					}
					success = true;
				}

				// Change permissions
				if (hasPermissionToResetPass != p2) {
					// Ticking cannot change password adds one deny object ACE per trustee for
					// resetPassObjectType; unticking removes the matching deny ACEs for both
					// trustees. In either case the whole security descriptor is written back to
					// ntSecurityDescriptor.
					if (p2) { // deny the right to change password
						// Each trustee gets an ACE object of its own.
						foreach(string strPerm in reflectPermissions) {
							// Each trustee gets its own new ACE object, because the same object
							// cannot be added to the list twice with different trustees.
							IADsAccessControlEntry addACE = new AccessControlEntryClass();
							addACE.Trustee = strPerm;
							addACE.AceFlags = 0;
							addACE.AceType = (int) ActiveDs.ADS_ACETYPE_ENUM.ADS_ACETYPE_ACCESS_DENIED_OBJECT;
							addACE.Flags = (int) ActiveDs.ADS_FLAGTYPE_ENUM.ADS_FLAG_OBJECT_TYPE_PRESENT;
							addACE.ObjectType = resetPassObjectType;
							addACE.AccessMask = (int) ActiveDs.ADS_RIGHTS_ENUM.ADS_RIGHT_DS_CONTROL_ACCESS;
							accessControlList.AddAce(addACE);
						}
						securityDescriptor.DiscretionaryAcl = accessControlList;
						entry.Properties["ntSecurityDescriptor"].Value = securityDescriptor;

					} else { // allow the right to change password
						// The removal side uses exactly the match rules of the read loop above, so
						// it removes what getUser counted as cannot change password.
						foreach(string strPerm in reflectPermissions)
						{
							foreach(IADsAccessControlEntry ace in accessControlList) {
								if (ace.Trustee.ToUpper().Equals(strPerm) && ace.AceType == (Int32)ActiveDs.ADS_ACETYPE_ENUM.ADS_ACETYPE_ACCESS_DENIED_OBJECT && ace.ObjectType.ToLower().Equals(resetPassObjectType)) {
									accessControlList.RemoveAce(ace);
								}
							}
						}
						securityDescriptor.DiscretionaryAcl = accessControlList;
						entry.Properties["ntSecurityDescriptor"].Value = securityDescriptor;

					}
					success = true;
				}

				// Set pwd never expires
				if (currentNeverExpires != p3) {
					// userAccountControl must be stored as an int for the cast to work. 0x10000 is
					// ORed in to set never-expires or masked out to clear it, and no other bit is
					// touched.
					if (p3) {
						int uacInt = (int) entry.Properties["userAccountControl"].Value;
						entry.Properties["userAccountControl"].Value = (uacInt | 0x00010000);
					} else {
						int uacInt = (int) entry.Properties["userAccountControl"].Value;
						entry.Properties["userAccountControl"].Value = (uacInt & ~0x00010000);
					}
					success = true;
				}

				// The second commit runs only when at least one of the three changes was made.
				if (success) {
					entry.CommitChanges();
				}
						
				// Tell the user
				XmlPopup xmlPopup;
				// The override popup is sent without an Edited user audit entry; the normal path
				// logs one.
				if (neverExpiresOverrides) {
					xmlPopup = new XmlPopup(GetLocalString("Password never expires overrides Change pass next logon."));
				} else {
					LogAudit("Edited user: " + entry.Name);
					xmlPopup = new XmlPopup(GetLocalString("User saved"));
				}
			
				MultipartDocument xmlMulti = new MultipartDocument();
				xmlMulti.AddDocument(xmlPopup,"text/xml",null);
				xmlMulti.AddDocument(getUser(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path));
				xmlMulti.WriteResponse(Response);
			}
		}

		/// <summary>
		/// Saves the four profile fields through changeValue, so an empty posted value clears an
		/// existing attribute and a missing field leaves it untouched. It then commits once and
		/// clears the profile page from the client cache.
		/// </summary>
		private void doSaveUserProfile(DirectoryEntry entry) {
			changeValue(entry,"profilePath",Request.Form[GetLocalString("Profile path")]);
			changeValue(entry,"scriptPath",Request.Form[GetLocalString("Logon script")]);
			changeValue(entry,"homeDirectory",Request.Form[GetLocalString("Home folder path")]);
			changeValue(entry,"homeDrive",Request.Form[GetLocalString("Home folder drive")]);

			entry.CommitChanges();
			LogAudit("Edited User Profile: " + entry.Name);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Changes saved"));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=profile");
			Response.Write(xmlPopup.ToString());
		}

		private void doEditExchange(DirectoryEntry entry) {
			changeValue(entry,"mailNickname",Request.Form[GetLocalString("Alias")]);
			// The hide checkbox counts as ticked only for the exact posted text "true". The
			// attribute is stored as "TRUE" or "FALSE".
			changeValue(entry,"msExchHideFromAddressLists",(Request.Form[GetLocalString("Hide from Exchange address lists")] == "true").ToString().ToUpper());
			entry.CommitChanges();
			LogAudit("Edited Exchange alias: " + entry.Name);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Changes saved"));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
			Response.Write(xmlPopup.ToString());
		}

		private void doAddNewExchangeEmail(DirectoryEntry entry, string newEmail) {
			// The new address always gets the lower-case "smtp:" type, so it is added as a
			// secondary address. The reply bundles a popup with the refreshed address list.
			entry.Properties["ProxyAddresses"].Add("smtp:" + newEmail);
			entry.CommitChanges();
			LogAudit("Added Exchange email: " + entry.Name);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Changes saved"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
			MultipartDocument mpd = new MultipartDocument();
			mpd.AddDocument(xmlPopup,"text/xml",null);
			mpd.AddDocument(getExchangeAddresses(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
			mpd.WriteResponse(Response);
		}

		/// <summary>
		/// Removes one proxy address by its exact text. A type of exactly "SMTP" is refused,
		/// because the upper-case type marks the primary address. "smtp:..." and other types such
		/// as "X400:..." are removed and committed.
		/// </summary>
		private void doRemoveExchangeEmailAddress(DirectoryEntry entry, string delEmail) {
			string type = delEmail.Substring(0,delEmail.IndexOf(':'));
			Response.ContentType = "text/xml";
			// Both tests together reduce to type == "SMTP", so an upper-case type other than SMTP
			// can be removed.
			if (type == type.ToUpper() && type == "SMTP") {
				// cannot delete SMTP UPPER email address for some reason...
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("Cannot Remove Primary SMTP Address"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
				Response.Write(xmlPopup.ToString());
				return;
			}
			entry.Properties["ProxyAddresses"].Remove(delEmail);
			entry.CommitChanges();
			LogAudit("Removed Exchange email: " + entry.Name);
			XmlPopup xmlPopup2 = new XmlPopup(GetLocalString("Changes saved"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
			MultipartDocument mpd = new MultipartDocument();
			mpd.AddDocument(xmlPopup2,"text/xml",null);
			mpd.AddDocument(getExchangeAddresses(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
			mpd.WriteResponse(Response);
		}

		/// <summary>
		/// Makes a secondary address primary by swapping the case of the type prefixes. An address
		/// whose type is already upper-case is refused as already primary. Otherwise the current
		/// primary of the same type, the first upper-case one found, is rewritten in lower case,
		/// and then the chosen address is rewritten in upper case; each step is a remove and insert
		/// at the same index, committed in between. Finally mail is set to the new address. With
		/// SMTP:a@x and smtp:b@x, choosing smtp:b@x leaves smtp:a@x, SMTP:b@x and mail b@x.
		/// </summary>
		private void doSetExchangePrimaryEmailAddress(DirectoryEntry entry, string newPrimaryAddress) {
			string type = newPrimaryAddress.Substring(0,newPrimaryAddress.IndexOf(':'));
			Response.ContentType = "text/xml";
			// ToUpper of "smtp" is "SMTP", which differs, so a lower-case type goes on; "SMTP"
			// equals its upper-case form and is refused.
			if (type == type.ToUpper()) {
				XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Address Already Primary"),type),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
				Response.Write(xmlPopup.ToString());
				return;
			}

			// The search takes the first value whose type is upper-case and equal to the chosen
			// type upper-cased, so only a primary of the same type is demoted.
			string toChange = null;
			foreach (string email in entry.Properties["ProxyAddresses"]) {
				string emailType = email.Substring(0,email.IndexOf(':'));
				if (emailType == emailType.ToUpper() && emailType == type.ToUpper()) {
					toChange = email;
					break;
				}
			}
			// If no upper-case address of that type exists, toChange is still null and this line
			// throws NullReferenceException, which DoPost reports.
			string currentUpperType = toChange.Substring(0,toChange.IndexOf(':'));
			// First make them lowercase
			int indexToChangeEmails = entry.Properties["ProxyAddresses"].IndexOf(toChange);
			entry.Properties["ProxyAddresses"].RemoveAt(indexToChangeEmails);
			entry.CommitChanges();
			// The old value is reinserted at its original index so the list order stays the same,
			// with only the type's case changed.
			entry.Properties["ProxyAddresses"].Insert(indexToChangeEmails,currentUpperType.ToLower() + toChange.Substring(toChange.IndexOf(':')));
			entry.CommitChanges();
			// Second make them uppercase (the order is important)
			int indexNewPrimary = entry.Properties["ProxyAddresses"].IndexOf(newPrimaryAddress);
			entry.Properties["ProxyAddresses"].RemoveAt(indexNewPrimary);
			entry.CommitChanges();
			entry.Properties["ProxyAddresses"].Insert(indexNewPrimary,type.ToUpper() + newPrimaryAddress.Substring(newPrimaryAddress.IndexOf(':')));
			entry.CommitChanges();
			// Third change the main e-mail attribute
			changeValue(entry,"mail",newPrimaryAddress.Substring(newPrimaryAddress.IndexOf(':') + 1));
			entry.CommitChanges();
			
			LogAudit("Changed primary email: " + entry.Name);
			XmlPopup xmlPopup2 = new XmlPopup(GetLocalString("Changes saved"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
			MultipartDocument mpd = new MultipartDocument();
			mpd.AddDocument(xmlPopup2,"text/xml",null);
			mpd.AddDocument(getExchangeAddresses(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
			mpd.AddDocument(getUser(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			mpd.WriteResponse(Response);
		}

		/// <summary>
		/// Replaces one proxy address in place, keeping its type prefix and position: editing
		/// "smtp:a@x" to "b@x" stores "smtp:b@x". When the old type is exactly "SMTP", the primary,
		/// mail is updated as well. The old address must be present, or IndexOf gives -1 and
		/// RemoveAt throws.
		/// </summary>
		private void doEditExchangeEmail(DirectoryEntry entry, string oldEmail, string newEmail) {
			Response.ContentType = "text/xml";
			// Both the old and new values include their "type:" prefix when compared here; an
			// unchanged submission only shows the saved popup without writing.
			if (oldEmail == newEmail) {
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("Changes saved"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
				Response.Write(xmlPopup.ToString());
				return;
			}
			// The new text is stored after the old type and a colon, so the edit cannot change the
			// type.
			string type = oldEmail.Substring(0,oldEmail.IndexOf(':'));
			int indexOld = entry.Properties["ProxyAddresses"].IndexOf(oldEmail);
			entry.Properties["ProxyAddresses"].RemoveAt(indexOld);
			entry.Properties["ProxyAddresses"].Insert(indexOld,type + ":" + newEmail);
			entry.CommitChanges();
			// Only an upper-case "SMTP" entry also rewrites mail; editing a secondary smtp address
			// leaves mail alone.
			if (type == type.ToUpper() && type == "SMTP") {
				changeValue(entry,"mail",newEmail);
				entry.CommitChanges();
			}
			LogAudit("Edited Exchange email: " + entry.Name);
			XmlPopup xmlPopup2 = new XmlPopup(GetLocalString("Changes saved"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
			xmlPopup2.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchangeaddresses");
			xmlPopup2.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			xmlPopup2.WriteResponse(Response);
		}
			
		/// <summary>
		/// Creates a mailbox through the CDOEXM interface on the native object, passing the posted
		/// store value, which displayCreateMailbox filled with the store's DN. The alias then goes
		/// to mailNickname. A COMException becomes a popup here. A failed cast to the interface is
		/// an InvalidCastException, which DoPost reports as the Exchange client not being
		/// installed.
		/// </summary>
		private void doCreateMailbox(DirectoryEntry entry) {
			try {
				CDOEXM.IMailboxStore mailboxStore = (CDOEXM.IMailboxStore) entry.NativeObject;
				mailboxStore.CreateMailbox(Request.Form[GetLocalString("Mailbox store")]);
				changeValue(entry,"mailNickname",Request.Form[GetLocalString("Alias")]);
				entry.CommitChanges();
				LogAudit("Created Exchange mailbox: " + entry.Name);
				// The reply is a wait screen whose two URLs both lead back to the Exchange tasks
				// view for this object.
				XmlWait xmlWait = new XmlWait(GetLocalString("Creating mailbox"),CreateUrl("object",entry.Path,"command","exchange"),CreateUrl("object",entry.Path,"command","exchange"),60);
				xmlWait.WriteResponse(Response);
			} catch (COMException com) {
				WriteEventLogException(com);
				XmlPopup xmlPopup = new XmlPopup("Error: " + com.Message,ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.WriteResponse(Response);
			}

		}

		/// <summary>
		/// Mail-enables a non-group with the posted external address and then sets the alias. For a
		/// group only the alias is written. A COMException from either step becomes a popup that
		/// clears the Exchange tasks page.
		/// </summary>
		private void doEstablishEmail(DirectoryEntry entry) {
			bool contIsGroup = false;
			try {
				contIsGroup = isEntryGroup(entry);
				// MailEnable is called only for non-groups. The two commits mean a failure while
				// writing the alias leaves the object mail-enabled.
				if (! contIsGroup) {
					// this will return an error if the site is a group because
					// group table entries don't have a AddressSpaces property
					CDOEXM.IMailRecipient recipient = (CDOEXM.IMailRecipient) entry.NativeObject;
					recipient.MailEnable(Request.Form[GetLocalString("External Email Address")]);
					entry.CommitChanges();
				}
				changeValue(entry,"mailNickname",Request.Form[GetLocalString("Alias")]);
				entry.CommitChanges();
				LogAudit("Established Exchange email: " + entry.Name);
				string text = (! contIsGroup) ? GetLocalString("Establishing email address") : GetLocalString("Establishing email addresses for group");
				XmlWait xmlWait = new XmlWait(text,CreateUrl("object",entry.Path,"command","exchange"),CreateUrl("object",entry.Path,"command","exchange"),60);
				xmlWait.WriteResponse(Response);
			} catch (COMException com) {
				WriteEventLogException(com);
				XmlPopup xmlPopup = new XmlPopup("Error: " + com.Message,ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.WriteResponse(Response);
			}

		}

		/// <summary>
		/// Deletes the mailbox through CDOEXM and commits. The one COMException code tested shows
		/// MailboxAlreadyDeleted; every other code is rethrown to DoPost after being written to the
		/// event log.
		/// </summary>
		private void doDeleteMailbox(DirectoryEntry entry) {
			try {
				CDOEXM.IMailboxStore mailboxStore = (CDOEXM.IMailboxStore) entry.NativeObject;
				mailboxStore.DeleteMailbox();
				entry.CommitChanges();
				LogAudit("Deleted Exchange mailbox: " + entry.Name);
				Response.ContentType = "text/xml";
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("Deleted Mailbox"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				Response.Write(xmlPopup.ToString());
			} catch (COMException com) {
				WriteEventLogException(com);
				if (com.ErrorCode == -2147467259) { // this is that the attribute is already deleted so we don't need to worry
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("MailboxAlreadyDeleted"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
					xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
					xmlPopup.WriteResponse(Response);
				} else {
					throw com;
				}
			}
		}

		/// <summary>
		/// Moves the mailbox to the posted store, whose value is the short store DN that
		/// displayExchangeMoveMailbox offered. The reply is a wait screen leading back to the
		/// Exchange tasks view.
		/// </summary>
		private void doMoveMailbox(DirectoryEntry entry) {
			try {
				CDOEXM.IMailboxStore mailboxStore = (CDOEXM.IMailboxStore) entry.NativeObject;
				mailboxStore.MoveMailbox(Request.Form[GetLocalString("New Mailbox store")]);
				entry.CommitChanges();
				LogAudit("Created Exchange mailbox: " + entry.Name);
				XmlWait xmlWait = new XmlWait(GetLocalString("Moving mailbox"),CreateUrl("object",entry.Path,"command","exchange"),CreateUrl("object",entry.Path,"command","exchange"),60);
				xmlWait.WriteResponse(Response);
			} catch (COMException com) {
				WriteEventLogException(com);
				XmlPopup xmlPopup = new XmlPopup("Error: " + com.Message,ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.WriteResponse(Response);
			}
		}

		/// <summary>
		/// Removes the object's mail settings through MailDisable. Unlike the mailbox methods, it
		/// lets every exception reach DoPost.
		/// </summary>
		private void doDeleteEmailAddresses(DirectoryEntry entry) {
				CDOEXM.IMailRecipient mailRecipient = (CDOEXM.IMailRecipient) entry.NativeObject;
				mailRecipient.MailDisable();
				entry.CommitChanges();
				LogAudit("Deleted Exchange email: " + entry.Name);
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("Deleted e-mail addresses"),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=exchange");
				xmlPopup.WriteResponse(Response);
		}

		/// <summary>
		/// Each limit is cleared when its field is empty. Otherwise Int32.Parse checks for a whole
		/// number and the normalised text is saved, so " 12" is stored as "12" and "1.5" throws
		/// FormatException to DoPost's popup. A field missing from the post makes Length throw
		/// NullReferenceException.
		/// </summary>
		private void doExchangeDeliveryRestrictions(DirectoryEntry entry) {
			string sendMax = Request.Form[GetLocalString("Send max")];
			string receiveMax = Request.Form[GetLocalString("Receive max")];
			if (sendMax.Length == 0) {
				entry.Properties["submissionContLength"].Value = null;
			} else {
				changeValue(entry,"submissionContLength",Int32.Parse(sendMax).ToString());
			}
			if (receiveMax.Length == 0) {
				entry.Properties["delivContLength"].Value = null;
			} else {
				changeValue(entry,"delivContLength",Int32.Parse(receiveMax).ToString());
			}
			entry.CommitChanges();
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Saved"),CreateUrl("object",entry.Path,"command","exchangedelrestrictions"));
			xmlPopup.AddClearCache(CreateUrl("object",entry.Path,"command","exchangedelrestrictions"));
			xmlPopup.WriteResponse(Response);
		}

		/// <summary>
		/// A blank forwarding field clears altRecipient and sets deliverAndRedirect to FALSE.
		/// Otherwise the text is looked up as a user with the same name-prefix filter that find
		/// uses. The first match becomes altRecipient; when there is no match, a Forwarding Not
		/// Found popup is shown and nothing is committed.
		/// </summary>
		private void doExchangeDeliveryOptions(DirectoryEntry entry) {
			string forwardingAddress = Request.Form[GetLocalString("Forwarding address")];
			string deliverAndRedirect = Request.Form[GetLocalString("Deliver and Redirect")];
			try {
				// Trim means a field holding only spaces also clears forwarding.
				if (forwardingAddress.Trim().Length == 0) {
					entry.Properties["altRecipient"].Value = null;
					changeValue(entry,"deliverAndRedirect","FALSE");
				} else {
					// The search starts at the configured server's default root.
					DirectorySearcher userSearch = new DirectorySearcher(getDirectoryEntry("LDAP://" + ServerName), "(&" + anr(escapeLdapFilter(forwardingAddress)) + "(objectCategory=user))");
					// Only distinguishedName is requested, but the DN is taken from the result
					// path below.
					userSearch.ServerTimeLimit = new TimeSpan(0,0,60);
					userSearch.PropertiesToLoad.Add("distinguishedName");
					SearchResult searchResult = userSearch.FindOne();
					if (searchResult != null) {
						// The DN is the path after the server: Mono hands back no distinguishedName.
						changeValue(entry,"altRecipient",searchResult.Path.Substring(searchResult.Path.IndexOf('/', 7) + 1));
						changeValue(entry,"deliverAndRedirect",(deliverAndRedirect.ToLower() == "true").ToString().ToUpper());
					} else {
						// This early return skips the commit, so clearing or changing nothing on a
						// failed lookup.
						XmlPopup xmlPopup = new XmlPopup(GetLocalString("Forwarding Not Found"));
						xmlPopup.WriteResponse(Response);
						return;
					}
				}
				entry.CommitChanges();
				XmlPopup xmlPopup2 = new XmlPopup(GetLocalString("Saved"),CreateUrl("object",entry.Path,"command","exchangedeloptions"));
				xmlPopup2.AddClearCache(CreateUrl("object",entry.Path,"command","exchangedeloptions"));
				xmlPopup2.WriteResponse(Response);
			} catch (COMException com) {
				if (com.ErrorCode == unchecked((int) 0x8007202F)) { // forwarding address could not be used
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("Forwarding Not Found"),CreateUrl("object",entry.Path,"command","exchangedeloptions"));
					xmlPopup.WriteResponse(Response);
				} else {
					throw com;
				}
			}
		}		

		/// <summary>
		/// Writes mDBUseDefaults as "TRUE" or "FALSE" from the checkbox, and each quota from its
		/// field with the same empty-means-null and Int32.Parse rules as the delivery limits.
		/// Everything is committed once.
		/// </summary>
		private void doExchangeStorageLimits(DirectoryEntry entry) {
			string mailStoreDefaults = Request.Form[GetLocalString("Use Mailbox Store Defaults")];
			changeValue(entry,"mDBUseDefaults",(mailStoreDefaults.ToLower() == "true").ToString().ToUpper());
			string storageWarning = Request.Form[GetLocalString("Storage Warning")];
			if (storageWarning.Length == 0) {
				entry.Properties["mDBStorageQuota"].Value = null;
			} else {
				changeValue(entry,"mDBStorageQuota",Int32.Parse(storageWarning).ToString());
			}
			string storageStopSend = Request.Form[GetLocalString("Storage Stop Send")];
			if (storageStopSend.Length == 0) {
				entry.Properties["mDBOverQuotaLimit"].Value = null;
			} else {
				changeValue(entry,"mDBOverQuotaLimit",Int32.Parse(storageStopSend).ToString());
			}
			string storageStopBoth = Request.Form[GetLocalString("Storage Stop Send Receive")];
			if (storageStopBoth.Length == 0) {
				entry.Properties["mDBOverHardQuotaLimit"].Value = null;
			} else {
				changeValue(entry,"mDBOverHardQuotaLimit",Int32.Parse(storageStopBoth).ToString());
			}
			entry.CommitChanges();
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Saved"),CreateUrl("object",entry.Path,"command","exchangelimits"));
			xmlPopup.AddClearCache(CreateUrl("object",entry.Path,"command","exchangelimits"));
			xmlPopup.WriteResponse(Response);
		}
			
		/// <summary>
		/// Saves the group form through changeValue, so an emptied field clears its attribute, then
		/// commits once and clears the group's cached page.
		/// </summary>
		private void doEditGroup(DirectoryEntry entry) {
			changeValue(entry,"description",Request.Form[GetLocalString("Description")]);
			changeValue(entry, "sAMAccountName", Request.Form[GetLocalString("Group name prew2k")]);
			changeValue(entry,"mail",Request.Form[GetLocalString("Email")]);
			entry.CommitChanges();
			LogAudit("Edited Group: " + entry.Name);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Group saved"));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			Response.Write(xmlPopup.ToString());
		}
		
		private void doAddMember(DirectoryEntry entry) {
			// we don't want to do something like this if they selected <cancel>
			string memberPath = Request.Form[String.Format(GetLocalString("AddMember Title"),firstProp(entry,"Name"))];
			if (memberPath == null) {
				string findName = Request.Form[GetLocalString("Name")];
				displayAddMemberFind(entry, findName);
			} else {
				// adding the selected member
				addMember(entry, memberPath);
			}
		}

		/// <summary>
		/// Searches the whole server for users and groups matching the name and keeps the ones
		/// canAddToGroup allows into entry. A single allowed result is added at once, several give
		/// a selectable list, and none gives a popup. A blank name searches all users and groups.
		/// </summary>
		private void displayAddMemberFind(DirectoryEntry entry, string findName) {
			string filter = null;
			if (findName == null || findName.Trim().Length == 0) {
				filter = "(|(objectCategory=user)(objectCategory=group))";
			} else {
				filter = "(&" + anr(escapeLdapFilter(findName)) + "(|(objectCategory=user)(objectCategory=group)))";
			}

			XmlList xmlList = new XmlList(String.Format(GetLocalString("AddMember Title"), firstProp(entry,"Name")),false,Request,40,false,ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=addmember&name=" + UrlEncode(findName));
			// The search starts at the server root, not at entry, so candidates come from the
			// whole directory.
			DirectoryEntry searchPath = getDirectoryEntry("LDAP://" + ServerName);
			DirectorySearcher search = new DirectorySearcher(searchPath,filter);
			search.PropertiesToLoad.Add("Name");
			search.ServerTimeLimit = new TimeSpan(0,0,80);
			try { search.Sort = new SortOption("Name",SortDirection.Ascending); } catch (NotImplementedException) {} // Mono cannot sort on the server
			SearchResultCollection results = search.FindAll();
			string lastAddedPath = null;
			try {
				foreach (SearchResult result in results) {
					DirectoryEntry resultEntry = result.GetDirectoryEntry();
					// Every result is opened as an entry for canAddToGroup, which also rereads the
					// domain mode for each group candidate.
					if (canAddToGroup(resultEntry, entry)) {
						string image = null;
						if (resultEntry.SchemaClassName == "group") {
							image = "grp.png";
						} else if (resultEntry.SchemaClassName == "user") {
							image = "usr.png";
						} else if (resultEntry.SchemaClassName == "computer") {
							image = "comp.png";
						}
						
						// The result's full path is passed as the item's value, and addMember
						// expects such a full LDAP path.
						xmlList.AddItem(result.Properties["Name"][0].ToString(),ServiceHomePage + "&object=" + UrlEncode(result.Path), image, result.Path);
						lastAddedPath = result.Path;
					}
				}
			} catch (COMException com) {
				if (com.ErrorCode != -2147016670) { // -2147016670 is caused by a timeout (i think)
					throw com;
				}
			}
			// Exactly one allowed result is added without asking; lastAddedPath holds its path.
			if (xmlList.Count == 1) {
				addMember(entry,lastAddedPath);
			} else if (xmlList.Count > 1) {
				xmlList.AddSubmit(GetLocalString("Add Member"));
				xmlList.AddLink("Back", ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=addmember","cancel");
				xmlList.WriteResponse(Response);
			} else {
				// The no-match text is not localized and repeats the searched name.
				XmlPopup popUp = new XmlPopup("Sorry no matching names were found for '" + findName + "'.",ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=addmember");
				popUp.WriteResponse(Response);
			}
		}

		/// <summary>
		/// Adds a member by its DN, cut from its LDAP path. The member is opened first, so a path
		/// getDirectoryEntry rejects fails before the group is touched. COMExceptions other than
		/// the one handled code are rethrown to DoPost.
		/// </summary>
		private void addMember(DirectoryEntry entry, string strAddMember) {
			try {
				DirectoryEntry member = getDirectoryEntry(strAddMember);
				entry.Properties["member"].Add(strAddMember.Substring(entry.Path.IndexOf('=') - 2));
				entry.CommitChanges();
				LogAudit("Added member: " + entry.Name);
				XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Added Member"),firstProp(member,"Name"), firstProp(entry, "Name")),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=members");
				// Both the group's member list and the added object's member-of list are cleared
				// from the client cache.
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=members");
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(strAddMember) + "&command=memberof");
				xmlPopup.WriteResponse(Response);
			} catch (COMException com) {
				if (com.ErrorCode == -2147016651) { //-2147016651,The right to add this kind of entry does not exist for this parent entry.
					XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("CannotAddMemberType"), firstProp(entry,"Name")),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=members");
					xmlPopup.WriteResponse(Response);
				} else {
					throw com;
				}
			}
		}

		/// <summary>
		/// Mirror of doAddMember for the member-of side. A posted group selection adds entry to
		/// that group; otherwise the posted Name is searched for groups.
		/// </summary>
		private void doAddMemberOf(DirectoryEntry entry) {
			// we don't want to do something like this if they selected <cancel>
			string groupPath = Request.Form[String.Format(GetLocalString("AddMemberOf Title"),firstProp(entry,"Name"))];
			if (groupPath == null) { // whoops, not BTN_LISTADD, its BTN_FIND, so do the find!
				string findName = Request.Form[GetLocalString("Name")];
				displayAddMemberOfFind(entry, findName);
			} else {
				// adding to the selected group
				addMemberOf(entry, groupPath);
			}
		}

		/// <summary>
		/// Searches groups across the whole server and keeps those canAddToGroup lets entry join.
		/// It uses only the name, member and groupType loaded with each result, so no extra bind is
		/// made per group. One match joins at once, several give a list, and none gives a popup.
		/// </summary>
		private void displayAddMemberOfFind(DirectoryEntry entry, string findName) {
			// we can only get things that are groups
			DirectoryEntry searchPath = getDirectoryEntry("LDAP://" + ServerName);
			string filter = null;
			if (findName == null || findName.Trim().Length == 0) {
				filter = "(objectCategory=group)";
			} else {
				filter = "(&" + anr(escapeLdapFilter(findName)) + "(objectCategory=group))";
			}
			DirectorySearcher search = new DirectorySearcher(searchPath,filter);
			search.PropertiesToLoad.Add("Name");
			search.PropertiesToLoad.Add("member");
			search.PropertiesToLoad.Add("groupType");
			search.ServerTimeLimit = new TimeSpan(0,0,60);
			try { search.Sort = new SortOption("Name",SortDirection.Ascending); } catch (NotImplementedException) {} // Mono cannot sort on the server
			XmlList xmlList = new XmlList(String.Format(GetLocalString("AddMemberOf Title"), firstProp(entry,"Name")),false,Request,40,false,ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=addmemberof&name=" + UrlEncode(findName));
			SearchResultCollection results = search.FindAll();
			string lastAddedPath = null;
			try {
				foreach (SearchResult result in results) {
					// Every result must carry Name and groupType values, because both are read by
					// index before the check.
					if (canAddToGroup(entry, result.Properties["Name"][0].ToString(), result.Properties["member"], Convert.ToInt32(result.Properties["groupType"][0]))) {
						xmlList.AddItem(result.Properties["Name"][0].ToString(),null,"grp.png",result.Path);
						lastAddedPath = result.Path;
					}
				}
			} catch (COMException com) {
				if (com.ErrorCode != -2147016670) { // -2147016670 is caused by a timeout (i think)
					throw com;
				}
			}
			// As in displayAddMemberFind, a single allowed group is joined without a confirmation
			// step.
			if (xmlList.Count == 1) {
				addMemberOf(entry,lastAddedPath);
			} else if (xmlList.Count > 1) {
				xmlList.AddLink(GetLocalString("Back"), ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=addmemberof","cancel");
				xmlList.AddSubmit(GetLocalString("Add Group"));
				xmlList.WriteResponse(Response);
			} else {
				XmlPopup popUp = new XmlPopup("Sorry no matching names were found for '" + findName + "'.",ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=addmemberof");
				popUp.WriteResponse(Response);
			}
		}

		/// <summary>
		/// Adds entry's DN to the chosen group's member attribute, cutting it from entry's own path
		/// with the same "two before the first =" rule as addMember. The popup names the member
		/// first and the group second.
		/// </summary>
		private void addMemberOf(DirectoryEntry entry, string strAddMemberOf) {
			try {
				DirectoryEntry member = getDirectoryEntry(strAddMemberOf);
				// Here the index comes from entry's own path, so the cut is right whenever entry's
				// first RDN type has two letters.
				member.Properties["member"].Add(entry.Path.Substring(entry.Path.IndexOf('=') - 2));
				member.CommitChanges();
				LogAudit("Added memberof : " + entry.Name);
				Response.ContentType = "text/xml";
				XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Added Member"),firstProp(entry,"Name"), firstProp(member, "Name")),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=memberof");
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=memberof");
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(strAddMemberOf) + "&command=members");
				Response.Write(xmlPopup.ToString());
			} catch (COMException com) {
				if (com.ErrorCode == -2147016651) { // The right to add this kind of entry does not exist for this parent entry
					XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("CannotAddMemberOfType"),firstProp(entry,"Name")),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=memberof");
					xmlPopup.WriteResponse(Response);
				} else {
					throw com;
				}
			}
		}

		/// <summary>
		/// Removes a member from a group. entry is the member chosen in the list, from the query
		/// string, and the posted parent is the group. A member reached through a primary-group
		/// link is refused.
		/// </summary>
		private void doRemoveMember(DirectoryEntry entry) {
			string primary = Request.QueryString["primary"];
			string parent = Request.Form["parent"];
			XmlPopup xmlPopup;
			// Any value of primary, not only "true", triggers the refusal.
			if (primary != null) {
				Response.ContentType = "text/xml";
				xmlPopup = new XmlPopup(GetLocalString("ErrorPrimaryGroup"));
				Response.Write(xmlPopup.ToString());
				return;
			}

			// parent is opened through getDirectoryEntry, so it must lie on the configured server;
			// the member is then removed by passing its full path to the group's native Remove.
			DirectoryEntry group = getDirectoryEntry(parent);
			group.Invoke("Remove",new Object[] {entry.Path});
			group.CommitChanges();
			LogAudit("Removed member: " + entry.Name);
			Response.ContentType = "text/xml";
			xmlPopup = new XmlPopup(String.Format(GetLocalString("Removed Member"),firstProp(entry,"Name"),firstProp(group,"Name")));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(group.Path) + "&command=members");
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=memberof");
			Response.Write(xmlPopup.ToString());
		}

		/// <summary>
		/// Removes a membership listed by getMemberOf. There, the query object is the chosen item,
		/// a group, and the posted parent is the object whose memberships were shown. The item's
		/// native Remove therefore drops parent from that group. A primary-group link is refused
		/// with ErrorPrimaryGroup2.
		/// </summary>
		private void doRemoveMemberOf(DirectoryEntry entry) {
			string primary = Request.QueryString["primary"];
			string parent = Request.Form["parent"];
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup;
			if (primary != null) {
				xmlPopup = new XmlPopup(GetLocalString("ErrorPrimaryGroup2"));
				Response.Write(xmlPopup.ToString());
				return;
			}
			DirectoryEntry group = getDirectoryEntry(parent);
			// The variable named group holds the parent entry, used only for its name and cache
			// URL in the popup.
			entry.Invoke("Remove",new Object[] {parent});
			entry.CommitChanges();
			LogAudit("Removed memberof: " + entry.Name);
			xmlPopup = new XmlPopup(String.Format(GetLocalString("Removed Member"),firstProp(group,"Name"),firstProp(entry,"Name")));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(group.Path) + "&command=memberof");
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=members");
			Response.Write(xmlPopup.ToString());
		}

		/// <summary>
		/// Clears AccountDisabled through the native user interface. On an entry that is not a user
		/// the cast throws InvalidCastException, which DoPost reports as the Exchange client error.
		/// </summary>
		private void doEnable(DirectoryEntry entry) {
			((IADsUser) entry.NativeObject).AccountDisabled = false;
			entry.CommitChanges();
			LogAudit("Enabled: " + entry.Name);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Account Enabled"));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			Response.Write(xmlPopup.ToString());
		}

		/// <summary>
		/// Sets AccountDisabled through the native user interface and commits; the user page is
		/// cleared from the cache so it shows Enable next time.
		/// </summary>
		private void doDisable(DirectoryEntry entry) {
			((IADsUser) entry.NativeObject).AccountDisabled = true;
			entry.CommitChanges();
			LogAudit("Disabled: " + entry.Name);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Account Disabled"));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			Response.Write(xmlPopup.ToString());
		}

		/// <summary>
		/// Tries the native IsAccountLocked setter first. Only when that is refused with
		/// UnauthorizedAccessException is LockoutTime written directly as a zero LargeInteger,
		/// reusing the existing value's object when there is one.
		/// </summary>
		private void doUnlock(DirectoryEntry entry)
		{
			try {
				((IADsUser) entry.NativeObject).IsAccountLocked = false;
				entry.CommitChanges();
			} catch (UnauthorizedAccessException) {
				// fall back to clearing the lockout time directly
				if (entry.Properties["LockoutTime"].Count > 0) {
					// Both halves are set to 0, which getUser reads as not locked by its
					// LockoutTime test.
					LargeInteger big = (LargeInteger) entry.Properties["LockoutTime"][0];
					big.LowPart = 0;
					big.HighPart = 0;
					entry.Properties["LockoutTime"].Value = big;
				} else {
					LargeInteger big = new LargeIntegerClass();
					big.LowPart = 0;
					big.HighPart = 0;
					entry.Properties["LockoutTime"].Value = big;
				}
				entry.CommitChanges();
			}
			LogAudit("Unlocked account: " + entry.Name);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Account Unlocked"));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			Response.Write(xmlPopup.ToString());
		}

		private void doRename(DirectoryEntry entry) {
			// The posted name always gets "CN=", whatever the object's current RDN type, and
			// entry.Path is read after the rename for the popup links.
			entry.Rename("CN=" + Request.Form[GetLocalString("New name")]);
			entry.CommitChanges();
			LogAudit("Renamed: " + entry.Name);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Renamed"),ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Path));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entry.Parent.Path));
			Response.Write(xmlPopup.ToString());
		}

		private void doMove(DirectoryEntry entry) {
			// The typed DN is placed on the configured server, the same form displayMove shows as
			// Old Container.
			string newContainer = "LDAP://" + ServerName + "/" + Request.Form[GetLocalString("New Container")];
			string oldContainer = entry.Parent.Path;
			string oldObj = entry.Path;
			try {
				DirectoryEntry containerEntry = getDirectoryEntry(newContainer);
				IADsContainer ads = (IADsContainer) containerEntry.NativeObject;
				// MoveHere is given a null new name, so the object keeps its RDN. The returned
				// object's ADsPath becomes the popup link, and the old object path, the old
				// container and the new container are all cleared from the cache.
				IADs adsResult = (IADs) ads.MoveHere(entry.Path,null);
				string newObj = adsResult.ADsPath;
				LogAudit("Moved: " + oldObj + " to: " + newContainer);
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("Moved"),ServiceHomePage + "&object=" + UrlEncode(newObj));
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(newContainer));
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(oldContainer));
				xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(oldObj));
				xmlPopup.WriteResponse(Response);
			} catch (COMException com) {
				// Either of the two tested codes gives Container not found. Other COMExceptions
				// show their message in a popup instead of going to DoPost.
				if (com.ErrorCode == unchecked((int) 0x80072030) || com.ErrorCode == unchecked((int) 0x80072020)) { // container does not exist
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("Container not found"));
					xmlPopup.WriteResponse(Response);
				} else {
					XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Could not move, error:"), com.Message));
					xmlPopup.WriteResponse(Response);
				}

			}
		}
		/// <summary>
		/// Resets a password after three checks: new and confirm must match exactly, and change at
		/// next logon is refused if the cannot-change-password deny ACE is present or if
		/// never-expires is set. SetPassword is invoked on the native object, pwdLastSet is set,
		/// and the entry is committed. If the first attempt fails with an inner message containing
		/// "network path was not found", it is retried once on a ServerBind entry from
		/// getDirectoryEntry, with the same error mapping.
		/// </summary>
		private void doResetPassword(DirectoryEntry entry) {
			string newPass = Request.Form[GetLocalString("New password")];
			string confirmPass = Request.Form[GetLocalString("Confirm password")];
			// A missing New password field makes Equals throw NullReferenceException, and DoPost
			// reports it.
			if (! newPass.Equals(confirmPass)) {
				Response.StatusCode = 400;
				Response.ContentType = "text/xml";
				XmlPopup xmlPopup = new XmlPopup(GetLocalString("Confirm password must match new password"));
				Response.Write(xmlPopup.ToString());
				return;
			}

			// determine if user has never expires flag so we can still set change pass next logon
			PropertyValueCollection uac = entry.Properties["userAccountControl"];
			bool changePassNextLogon = false;
			// A missing or non-boolean value throws here, before anything is changed.
			changePassNextLogon = Boolean.Parse(Request.Form[GetLocalString("Change password next logon")]);
			bool neverExpires = false;
			if (uac != null && uac.Count > 0) {
				// The stored userAccountControl text must be decimal, or Convert throws; a missing
				// value leaves never-expires false.
				neverExpires = (Convert.ToInt32(uac[0].ToString(),10) & 0x10000) == 0x10000;
			}

			// determine if user cannot change password is needed so we can reset that
			bool hasPermissionToResetPass = false;
			string[] reflectPermissions = new String[] { "NT AUTHORITY\\SELF", "EVERYONE"};
			IADsSecurityDescriptor securityDescriptor = (IADsSecurityDescriptor) entry.Properties["ntSecurityDescriptor"].Value;
			IADsAccessControlList accessControlList = (IADsAccessControlList) securityDescriptor.DiscretionaryAcl;
			string resetPassObjectType = "{ab721a53-1e2f-11d0-9819-00aa0040529b}";
			foreach(string permission in reflectPermissions) {
				foreach(IADsAccessControlEntry ace in accessControlList) {
					if (ace.Trustee.ToUpper().Equals(permission) && ace.AceType == (Int32)ActiveDs.ADS_ACETYPE_ENUM.ADS_ACETYPE_ACCESS_DENIED_OBJECT && ace.ObjectType.ToLower().Equals(resetPassObjectType)) {
						hasPermissionToResetPass = true;
						break;
					}
				}
				if (hasPermissionToResetPass) break;
			}

			// test to make sure user doesn't want to do this!
			if (changePassNextLogon) {
				// This uses the same deny-ACE test as getUser, so the refusal matches what the
				// user form showed.
				if (hasPermissionToResetPass) {
					Response.ContentType = "text/xml";
					XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Error: Cannot select both Change pass next logon and User cannot change pass."),firstProp(entry,"Name")),ServiceHomePage + "&object=" + UrlEncode(entry.Path) + "&command=password");
					Response.Write(xmlPopup.ToString());
					return;
				}
			}
			if (changePassNextLogon) {
				// Unlike the conflict popup, this one links back to the user rather than to the
				// password form.
				if (neverExpires) {
					Response.ContentType = "text/xml";
					XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Password for user does not expire and will not be forced to change."),firstProp(entry,"Name")),ServiceHomePage + "&object=" + UrlEncode(entry.Path));
					Response.Write(xmlPopup.ToString());
					return;
				}
			}

			int passModifier;
			// These are the same pwdLastSet values as in doEditUser: 0 forces a change and -1
			// stamps the current time.
			if (changePassNextLogon) {
				passModifier = 0;
			} else {
				passModifier = -1;
			}

			try {
				// The password is set before pwdLastSet is written. If SetPassword fails, neither
				// change is committed.
				entry.Invoke("SetPassword",new String[] {newPass});
				entry.Properties["pwdLastSet"].Value = passModifier;
				entry.CommitChanges();
				LogAudit("Reset password for: " + entry.Name);
				MultipartDocument xmlMulti = new MultipartDocument();
				XmlPopup pwdMsg = new XmlPopup(GetLocalString("Password changed"),ServiceHomePage + "&object=" + UrlEncode(entry.Path));
				xmlMulti.AddDocument(pwdMsg,"text/xml",null);
				xmlMulti.AddDocument(getUser(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path));
				xmlMulti.WriteResponse(Response);
			} catch (Exception exception) {
				// The retry is chosen only by this inner message text. Other failures go straight
				// to the mapping below.
				if (exception.InnerException != null && exception.InnerException.Message.IndexOf("network path was not found") != -1) {
					try {
					    // the object we have here might be an SSL
						string objectPath = Request.QueryString["object"];
						// The retry reopens the original query path through getDirectoryEntry,
						// which adds ServerBind and checks the server again.
						entry = getDirectoryEntry(objectPath);
						entry.Invoke("SetPassword",new String[] {newPass});
						entry.Properties["pwdLastSet"].Value = passModifier;
						entry.CommitChanges();
						LogAudit("Reset password for: " + entry.Name);
						MultipartDocument xmlMulti = new MultipartDocument();
						XmlPopup pwdMsg = new XmlPopup(GetLocalString("Password changed"),ServiceHomePage + "&object=" + UrlEncode(entry.Path));
						xmlMulti.AddDocument(pwdMsg,"text/xml",null);
						xmlMulti.AddDocument(getUser(entry),"text/xml",ServiceHomePage + "&object=" + UrlEncode(entry.Path));
						xmlMulti.WriteResponse(Response);
					} catch (Exception exception3) {
						if (exception3.InnerException != null && exception3.InnerException.Message.IndexOf("network path was not found") != -1) {
							// Neither works! What should we do?
							Response.StatusCode = 400;
							XmlPopup xmlPopup = new XmlPopup(GetLocalString("Password not secure error"));
							xmlPopup.WriteResponse(Response);
						} else if (exception3 is COMException && ((COMException) exception3).ErrorCode == unchecked((int) 0x800708C5)) { // user must meet complexity requirements
							Response.StatusCode = 400;
							XmlPopup xmlPopup = new XmlPopup(GetLocalString("Password complexity error"));
							xmlPopup.WriteResponse(Response);
						} else {
							Response.StatusCode = 400;
							// The popup shows the inner exception's message when there is one,
							// otherwise the exception's own message.
							string message = (exception3.InnerException == null) ? exception3.Message.ToString() : exception3.InnerException.Message.ToString();
							XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Password error"),message));
							xmlPopup.WriteResponse(Response);
						}
						LogAudit("Reset password error (no ssl): " + exception3.ToString(),MobileAdminSettings.LogLevelEnum.Debug);
					}
				} else if (exception.InnerException != null && exception.InnerException is System.UnauthorizedAccessException) {
					// Yes status code are needed for IE
					Response.StatusCode = 400;
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("Reset password needs security"));
					xmlPopup.WriteResponse(Response);
				} else if (exception is COMException && ((COMException) exception).ErrorCode == unchecked((int) 0x800708C5)) { // user must meet complexity requirements
					Response.StatusCode = 400;
					XmlPopup xmlPopup = new XmlPopup(GetLocalString("Password complexity error"));
					xmlPopup.WriteResponse(Response);
				} else {
					Response.StatusCode = 400;
					string message = (exception.InnerException == null) ? exception.Message.ToString() : exception.InnerException.Message.ToString();
					XmlPopup xmlPopup = new XmlPopup(String.Format(GetLocalString("Password error"),message));
					xmlPopup.WriteResponse(Response);
				}
				// Every first-attempt failure is logged at debug level, including those that led
				// to a retry with its own log line.
				LogAudit("Reset password error (ssl): " + exception.ToString(),MobileAdminSettings.LogLevelEnum.Debug);
			}
		}

		/// <summary>
		/// Deletes the object with everything below it. The name, path and parent path are captured
		/// first so the audit text and the popup links can still use them once the object is gone.
		/// </summary>
		private void doDelete(DirectoryEntry entry) {
			string entryName = entry.Name;
			string entryPath = entry.Path;
			string parentpath = entry.Parent.Path;
			// DeleteTree removes the whole subtree in one call, so deleting an OU also removes the
			// users and groups inside it.
			entry.DeleteTree();
			LogAudit("Deleted: " + entryName);
			Response.ContentType = "text/xml";
			XmlPopup xmlPopup = new XmlPopup(GetLocalString("Deleted"),ServiceHomePage + "&object=" + UrlEncode(parentpath));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(entryPath));
			xmlPopup.AddClearCache(ServiceHomePage + "&object=" + UrlEncode(parentpath));
			Response.Write(xmlPopup.ToString());
		}

		/// <summary>
		/// Writes a property only when needed. A null value leaves it untouched. With no current
		/// value, an empty string is skipped and anything else is set. With a current value, an
		/// equal value is skipped, an empty string clears it, and anything else replaces it. "" for
		/// an unset description does nothing, while "" for the description "Temp" removes it.
		/// Equality uses the stored value's Equals, so a stored int compared with a posted string
		/// counts as different and is rewritten.
		/// </summary>
		public static void changeValue(DirectoryEntry entry, string strProp, Object value) {
			if (value != null) {
				PropertyValueCollection propCol = entry.Properties[strProp];
				// A property with no values is created through Value; assigning an empty string
				// there would try to store an empty attribute, so it is skipped instead.
				if (propCol.Count == 0) {
					// then this property doesn't exist, so you have to add it via value!
					if (value.ToString().Length == 0) {
						return;
					} else {
						propCol.Value = value;
					}
				} else if (! propCol.Value.Equals(value)) { // only write when the value has changed
					// Setting Value to null clears the attribute, which is how emptied form fields
					// remove data.
					if (value.ToString().Length == 0) {
						propCol.Value = null;
					} else {
						propCol.Value = value;
					}
				}
			}
		}

		/// <summary>
		/// Determine if a DirectoryEntry is a group
		/// </summary>
		/// <param name="entry">The DirectoryEntry to test</param>
		/// <returns>true if the entry is a group, false otherwise</returns>
		public bool isEntryGroup(DirectoryEntry entry) {
			// The class name is lower-cased before comparing, so "Group" and "group" both count as
			// a group.
			string contClass = entry.SchemaClassName;
			if (contClass.ToLower() != "group") {
				return false;
			} else {
				return true;
			}
		}
		#endregion Handle Commands
	}
}
