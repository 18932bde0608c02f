using System;
using System.DirectoryServices;
using System.Reflection;
using System.Management;
using System.Runtime.InteropServices;
using System.Web;
using ActiveDs;

namespace Quamelor.MobileAdmin
{
	public class LocalUsersGroups : WMIPage
	{	
		private static int SEARCH_TIMEOUT = 50000; 						//! ms wall clock to give up a search
		private DirectoryEntry _entry = null;
      
		// Translate Strings
		const string USERNAME					= "User name:";
		const string GROUPNAME					= "Group name:";
		const string FULLNAME					= "Full name:";
		const string DESCRIPTION				= "Description:";
		const string PASSWORD					= "Password:";
		const string CONFIRM					= "Confirm password:";
		const string MUSTCHANGEPW				= "User must change password at next logon";
		const string CANNOTCHANGEPW				= "User cannot change password";
		const string PWNEVEREXPIRES				= "Password never expires";
		const string DISABLED					= "Account is disabled";
		const string LOCKED						= "Account is locked out";
		
		////////////////////////////////////////////////////////////////////////
		///                          ServiceHomePage                         ///
		////////////////////////////////////////////////////////////////////////
		// Compose the service home page.
		protected override MobileAdminDocument DisplayServiceHomePage() {
			// Create xml popup display
			XmlList xmlList = new XmlList(string.Format(GetLocalString("Title"), ServerName));
			xmlList.AddItem(GetLocalString("Users"), CreateUrl(new MobileAdminCommand(this.ListUsers)), "folder.png");
			xmlList.AddItem(GetLocalString("Groups"), CreateUrl(new MobileAdminCommand(this.ListGroups)), "folder.png");
			xmlList.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
			return xmlList;
		} // End of DisplayServiceHomePage

		////////////////////////////////////////////////////////////////////////
		///                               Users                              ///
		////////////////////////////////////////////////////////////////////////
		private DirectoryEntry entry
		{
			get
			{
				if (_entry == null)
				{
					string path = QueryString["object"];
					if (path == null)
						path = "WinNT://" + ServerName;
					_entry = new DirectoryEntry(path, ConnectAsUsername, ConnectAsPassword);
				}
				return _entry;
			}
		}
 
		// Display the current user list
		private MobileAdminDocument ListUsers()
		{
			XmlList xml = new XmlList(string.Format(GetLocalString("Users Title"), ServerName), false, QueryString, RequestUrl, 40);
			
			// Loop through all users on the server or in the domain
			foreach (DirectoryEntry entry in this.entry.Children)
			{
				if (entry.SchemaClassName.Equals("User"))
				{
					if (!xml.AddItem(entry.Name, CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path), "usr.png"))
						break;
				}
			}

			xml.AddLink(GetLocalString("Search"), CreateUrl(new MobileAdminCommand(this.SearchUsers)));
			xml.AddPost(GetLocalString("Delete"), null, "command=delete", GetLocalString("Confirm Delete User"));
			xml.AddLink(GetLocalString("New User"), CreateUrl(new MobileAdminCommand(this.NewUser)));
			xml.AddBack(GetLocalString("Back"), this.ServiceHomePage);
			return xml;
		}

		// View a single user
		private MobileAdminDocument ViewUser()
		{
			MultipartDocument multipart = null;

			// did we recieve a command to process
			if (IsPost())
			{
				// did we recieve a delete command?
				if (Form["command"] == "delete")
				{
					// Delete object
					DirectoryEntry parent = entry.Parent;
					parent.Children.Remove(entry);
					LogAudit("Deleted user '{0}'", entry.Name);

					multipart = new MultipartDocument();

					// Root page
					multipart.AddDocument(new XmlPopup(
						GetLocalString("Deleted",entry.Name), 
						CreateUrl(new MobileAdminCommand(this.ListUsers))), "text/xml");

					// Save Home Page
					_entry = parent;
					_isPost = false;
					multipart.AddDocument( ListUsers(), "text/xml",	CreateUrl(new MobileAdminCommand(this.ListUsers)));
					return multipart;
				}

				// Changing a user's properties
				try {
					// Get the domain entry's name and path
					ActiveDs.IADsUser user = (ActiveDs.IADsUser)entry.NativeObject;
					changeValue(entry, "FullName", FormGetString("Full Name"));
					changeValue(entry, "Description", FormGetString("Description"));
				
					// account is locked set to false
					string accountLocked = FormGetString("Account Locked");
					if (accountLocked != null && !Boolean.Parse(accountLocked)) user.IsAccountLocked = false;

					// UserFlags - Account disabled
					int userFlags = (int)user.Get("UserFlags");
					string accountDisabled = FormGetString("Account Disabled");
					bool isDisabled = (userFlags & (int)ADS_USER_FLAG.ADS_UF_ACCOUNTDISABLE) == (int) ADS_USER_FLAG.ADS_UF_ACCOUNTDISABLE;
					if (accountDisabled != null)
						isDisabled = Boolean.Parse(accountDisabled);
					if (isDisabled) userFlags = userFlags | (int) ADS_USER_FLAG.ADS_UF_ACCOUNTDISABLE;
					else if ((userFlags & (int) ADS_USER_FLAG.ADS_UF_ACCOUNTDISABLE) == (int) ADS_USER_FLAG.ADS_UF_ACCOUNTDISABLE) userFlags = userFlags ^ (int)ADS_USER_FLAG.ADS_UF_ACCOUNTDISABLE;

					string mustChangePW = FormGetString("Must Change Password");
					bool isChangePw = (int)user.Get("PasswordExpired") == 1;
					if (mustChangePW != null) isChangePw = Boolean.Parse(mustChangePW);

					string cannotChangePW = FormGetString("Cannot Change Password");
					bool cannotPw = (userFlags & (int)ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE) == (int) ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE;
					if (cannotChangePW != null) cannotPw = Boolean.Parse(cannotChangePW);

					string neverExpiresStr = FormGetString("Password Never Expires");
					bool neverExpires = (userFlags & (int)ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD) ==  (int) ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD;
					if (neverExpiresStr != null) neverExpires = Boolean.Parse(neverExpiresStr);

					if ((int)user.Get("PasswordExpired") == 1 != isChangePw) {
						if (isChangePw)
							user.Put("PasswordExpired", 1);
						else
							user.Put("PasswordExpired", 0);
					}

					if (!isChangePw) {
						if (cannotPw) 
							userFlags = userFlags | (int) ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE;
						else
							userFlags = userFlags & ~(int) ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE;
						if (neverExpires) 
							userFlags = userFlags | (int) ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD;
						else
							userFlags = userFlags & ~(int) ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD;
						user.Put("UserFlags", userFlags); 
					} else {
						if ((userFlags & (int) ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE) == (int) ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE) 
							userFlags = userFlags ^ (int) ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE;
						if ((userFlags & (int) ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD) == (int) ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD) 
							userFlags = userFlags ^ (int) ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD;
						user.Put("UserFlags", (int) userFlags);
					}
					entry.CommitChanges();
					LogAudit("Edited user '{0}'", entry.Name);

					XmlPopup popup = null;
					if (isChangePw && (cannotPw || neverExpires))
						popup = new XmlPopup(GetLocalString("Saved Changes", entry.Name), GetLocalString("Saved Changes With Error"), 
							CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path));					
					else
						popup = new XmlPopup(GetLocalString("Saved Changes", entry.Name), 
							CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path));

					multipart = new MultipartDocument();
					multipart.AddDocument(popup, "text/xml");
				}
				catch (COMException e)
				{
					LogAudit(e.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					StatusCode = 400;
					return new XmlPopup(e.Message);
				}
				catch (UnauthorizedAccessException e)
				{
					LogAudit(e.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					StatusCode = 400;
					return new XmlPopup(string.Format(GetLocalString("Save Permission"), entry.Name));
				}
			}

			// get the user object
			XmlForm xml = new XmlForm(string.Format(GetLocalString("User Title"), entry.Name));			
			xml.AddLabel(GetLocalString("User Name"), entry.Name);
			xml.AddTextfield(GetLocalString("Full Name"), ActiveDirectory.firstProp(entry, "FullName"), false);
			xml.AddTextfield(GetLocalString("Description"), ActiveDirectory.firstProp(entry, "Description"), false);

			ActiveDs.IADsUser user2 = (ActiveDs.IADsUser)entry.NativeObject;
			int flags = (int)user2.Get("UserFlags");
			int expired = (int)user2.Get("PasswordExpired");

			xml.AddCheckbox(GetLocalString("Must Change Password"), expired == 1);
			xml.AddCheckbox(GetLocalString("Cannot Change Password"), (flags & (int) ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE) == (int) ADS_USER_FLAG.ADS_UF_PASSWD_CANT_CHANGE);
			xml.AddCheckbox(GetLocalString("Password Never Expires"), (flags & (int) ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD) == (int) ADS_USER_FLAG.ADS_UF_DONT_EXPIRE_PASSWD);	
			xml.AddCheckbox(GetLocalString("Account Disabled"), user2.AccountDisabled);
			if (user2.IsAccountLocked)
				xml.AddCheckbox(GetLocalString("Account Locked"), true);
			xml.AddLink(GetLocalString("Member Of"), CreateUrl(new MobileAdminCommand(this.UserGroups), "object", entry.Path));
			xml.AddLink(GetLocalString("Rename"), CreateUrl(new MobileAdminCommand(this.RenameUser), "object", entry.Path));
			xml.AddLink(GetLocalString("Set Password"), CreateUrl(new MobileAdminCommand(this.UserPassword), "object", entry.Path));
			xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.ListUsers)), "cancel");
			xml.AddSubmit(GetLocalString("Save"));
			
			if (multipart != null) {
				multipart.AddDocument(xml, "text/xml", CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path));
				return multipart;
			}
			else
				return xml;

		}

		// List a user's group membership
		private MobileAdminDocument UserGroups()
		{
			DirectoryEntry user = entry;
			ActiveDs.IADsMembers groups = (ActiveDs.IADsMembers)user.Invoke("Groups", null);
			XmlList xml = new XmlList(string.Format(GetLocalString("User Groups Title"), user.Name), true, QueryString, RequestUrl, 40, false);

			bool hasItem = true;
			foreach (ActiveDs.IADsGroup group in groups)
			{
				hasItem = false;
				string strDisplayName;
				if (IsLocal(group, out strDisplayName)) 
					xml.AddItem(group.Name,	CreateUrl(new MobileAdminCommand(this.UserGroupRemove), "object", group.ADsPath), "grp.png");
				else
					xml.AddItem(strDisplayName,	CreateUrl(new MobileAdminCommand(this.UserGroupRemove), "object", group.ADsPath), "grp.png");
			}
			xml.AddPost(GetLocalString("Remove From Group"), null, "command=remove&parent=" + 
				HttpUtility.UrlEncode(user.Path),	GetLocalString("Remove From Group Confirm"));

			XmlDocumentBase xmlout = xml;
			if (hasItem)
			{
				xmlout = new XmlForm(string.Format(GetLocalString("User Groups Title"), user.Name));
				((XmlForm)xmlout).AddLabel(GetLocalString("No Groups"));
			}
			
			xmlout.AddLink(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(this.UserGroupsAdd), "object", user.Path));
			xmlout.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.ViewUser), "object", user.Path), "cancel");
			return xmlout;
		}

		private bool IsLocal(ActiveDs.IADs entry, out string strDisplayName)
		{
			// Get amount of full path
			string strFullPath = entry.ADsPath.Substring(8);
			int nDomain = strFullPath.IndexOf('/');
			if (nDomain == -1) 
			{
				// Unable to get docimain name, return what we got...
				strDisplayName = strFullPath;
				return false;
			}

			// Get "server/user" and check if the entry is part of the server
			string str = ServerName + "/" + entry.Name;
			if (!entry.ADsPath.ToLower().EndsWith(str.ToLower())) 
			{
				// Domain account
				string strProvider = strFullPath.Substring(0, nDomain + 1);	
				string strNewName = strProvider + entry.Name;
				strDisplayName = strNewName.Replace('/', '\\');
				return false;
			}
			else
			{
				strDisplayName = null;
				return true;
			}
		} // End of  IsLocal



		// Select a group to add a user to
		private MobileAdminDocument UserGroupsAdd()
		{
			XmlForm xml = new XmlForm(string.Format(GetLocalString("Add Group Search"), entry.Name));
			xml.AddTextfield(GetLocalString("Search Name"), "", false);
			xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path), "cancel");
			xml.AddSubmit(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(this.UserGroupsAddList), "object", entry.Path));
			return xml;
		}

		// Add a group to a user object
		private MobileAdminDocument AddGroupToUser() {
			// Get the Account name and group to lookup
			string strUserName = FormGetString("Add User Title");
			return DoAddGroupToUser(entry, strUserName);
		} // End of AddGroupToUser

		// Add a group for a user object, Based on certain parameters
		private MobileAdminDocument DoAddGroupToUser(
			DirectoryEntry user, 
			string			strGroupName) 
		{
			DirectoryEntry parent=null;

			try 
			{
				// Build the parent entry
				parent = new DirectoryEntry("WinNT://" + this.ServerName, ConnectAsUsername, ConnectAsPassword);

				// enumerate all the children found under the computer object
				foreach (DirectoryEntry child in parent.Children) 
				{
					if (child.SchemaClassName.Equals("Group") && child.Name.Equals(strGroupName)) 
					{
						// this is the local service
						try {

							// Add user to the group
							child.Invoke("Add",	new object[]{ user.Path});

							// Audit this
							this.LogAudit("Added group '"+child.Name+"' to user '"+user.Name+"'.");

							// Display a popup message about the status
							XmlPopup popup = new XmlPopup(
								string.Format(GetLocalString("Added Group"), user.Name, child.Name), 
								CreateUrl(new MobileAdminCommand(this.UserGroups), "object", user.Path));
							popup.AddClearCache(CreateUrl(new MobileAdminCommand(this.UserGroups), "object", user.Path));
							return popup;
						}
						catch (System.Reflection.TargetInvocationException) 
						{
							break;
						}
					}
				}

				// Display a popup message
				StatusCode = 400;
				return new XmlPopup(string.Format(GetLocalString("Add Member Failed"), user.Name, strGroupName));

			} 
			finally 
			{
				// Done with parent 
				if (parent != null) 
				{
					parent.Close();
				}
			}
		} // End of  DoAddGroupToUser


		// List the groups for the selected user
		private MobileAdminDocument UserGroupsAddList(
			) 
		{
			// Display group list to the user

			// Check if this is a post or data sent over the query string
			if (IsPost() && FormGetString("Search Name") == null) {
				return AddGroupToUser();
			}

			// Make sure we kept this thru the request
			DirectoryEntry user			= entry;

			// Pattern we will look for
			string strSearch			= FormGetString("Search Name");
			if (strSearch == null) 
			{
				strSearch = QueryString["search"];
			}

			MobileAdminCommand fnList;
			fnList = new MobileAdminCommand(this.UserGroupsAddList);

			string strSearch2 = "";
			if (strSearch == null || strSearch.Length == 0) 
			{
				strSearch = null;
			} else {
				strSearch2	= strSearch;
				strSearch	= strSearch.ToLower();
			}

			// Create entry point
			DirectoryEntry parent = new DirectoryEntry(
				"WinNT://" + ServerName + ",computer", 
				ConnectAsUsername, 
				ConnectAsPassword);

			// Prepare to display this data to user
			XmlList xml = new XmlList(
				GetLocalString("Add User Title"), 
				true, 
				QueryString, 
				RequestUrl, 
				40, 
				false,
				CreateUrl(fnList, 
				"search", strSearch, 
				"object", QueryString["object"])
				);

			// Keep the last group found
			string strUser = null;

			// Loop thru all groups on the computer
			foreach (DirectoryEntry child in parent.Children) 
			{
				// for each type of accounts
				if (child.SchemaClassName.Equals("Group")) 
				{
					// Select any group
					if (strSearch == null || child.Name.ToLower().StartsWith(strSearch)) 
					{
						// Keep this for future use
						strUser = child.Name;
						xml.AddItem(child.Name,null,"grp.png");
					} // end if matched user
				} // end if user
			} // end of for each child of the computer

			// Done with ownership of parent
			parent.Close();
			// Done with search

			// Check to see if we found anything to report
			if (xml.Empty) 
			{
				string strText = String.Format(GetLocalString("No Names Found"), strSearch2);

				// Notify user
				return new XmlPopup(
					strText, 
					CreateUrl(new MobileAdminCommand(this.UserGroupsAdd), 
					"object", user.Path));
			}


			// We only have one entry left
			if (xml.Count == 1)
			{
				// Go ahead add the last user/group found
				return DoAddGroupToUser(user, strUser);
			} // End of we found only one group let's just pick it


			// Several groups found, let the user pick one
			xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.UserGroupsAdd), "object", user.Path), "cancel");
			xml.AddSubmit(GetLocalString("Add To Group"));
			return xml;
		} // End of UserGroupsAddList



		// Remove a group from a user object
		private MobileAdminDocument UserGroupRemove()
		{
			// Get the entries for the group and member
			DirectoryEntry group = new DirectoryEntry(Form["parent"], ConnectAsUsername, ConnectAsPassword);
			DirectoryEntry user = entry;

			try 
			{
				// Remove the member from the group
				user.Invoke("Remove", new object[1] { group.Path });

				// Audit this
				string[] rgstrText = new string[5];
				rgstrText[0] = "Removed member '";
				rgstrText[1] = group.Name;
				rgstrText[2] = "' from group '";
				rgstrText[3] = user.Name;
				rgstrText[4] = "'.";
				this.LogAudit(String.Concat(rgstrText));

				// Clear the post (probably not needed)
				_isPost = false;

				// Notify the user in the UI that this has been done
				XmlPopup popup = new XmlPopup(
					string.Format(GetLocalString("Removed"), group.Name, user.Name)
				);

				// Clear Cache so that it will not remain after we removed the user from the group
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(this.UserGroups), "object", group.Path));
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(this.GroupMembers), "object", user.Path));

				return popup;
			} 
			catch (TargetInvocationException) 
			{
				// operation error
				StatusCode = 400;
				return new XmlPopup(GetLocalString("Remove Failed"));
			}
		} // End of UserGroupRemove



		// Change the user password
		private MobileAdminDocument UserPassword() 
		{
			if (IsPost()) 
			{
				string strNewPass = Form[GetLocalString("New Password")];
				
				// Change password and audit
				if (!strNewPass.Equals(Form[GetLocalString("Confirm Password")])) 
				{
					return new XmlPopup(
						GetLocalString("Password Match Failed"),
						CreateUrl(new MobileAdminCommand(this.UserPassword), "object", entry.Path));
				}

				try 
				{
					entry.Invoke("SetPassword", new object[1] { strNewPass });
					LogAudit("Reset password for user '{0}'", entry.Name);
					return new XmlPopup(
						GetLocalString("Password Changed"), 
						CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path));
				}
				catch (TargetInvocationException e) 
				{
					LogAudit(e.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					if (e.InnerException is COMException) {
						if (((COMException) e.InnerException).ErrorCode == -2147022651) {
							return new XmlPopup(e.InnerException.Message);
						} else if (((COMException) e.InnerException).ErrorCode == -2147022670) {
							return new XmlPopup(e.InnerException.Message);
						}
					}
					StatusCode = 400;
					return new XmlPopup(GetLocalString("Password Change Failed"));
				}
			}

			XmlForm xml = new XmlForm(string.Format(GetLocalString("Set Password Title"), entry.Name));
			xml.AddPassword(GetLocalString("New Password"), "", true);
			xml.AddPassword(GetLocalString("Confirm Password"), "", true);
			xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path), "cancel");
			xml.AddSubmit(GetLocalString("Save"));
			return xml;
		}

		// Search for users by name
		private MobileAdminDocument SearchUsers() {
			string str = QueryString["str"];
			if (IsPost() || str != null) {
				if (str == null) str = FormGetString("Search For").ToLower();

				int startTime = Environment.TickCount;
				XmlList xml = new XmlList(GetLocalString("Find Users"), false, QueryString, RequestUrl, 40, true, CreateUrl(new MobileAdminCommand(this.SearchUsers), "str", str));
				foreach (DirectoryEntry entry in this.entry.Children)
				{
					if (entry.SchemaClassName.Equals("User") && entry.Name.ToLower().StartsWith(str))
					{
						if (!xml.AddItem(entry.Name, CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path), "usr.png")) break;
					}
					if (Environment.TickCount - startTime > SEARCH_TIMEOUT) break;
				}
				xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.SearchUsers)), "cancel");
				return xml;
			}
			XmlForm form = new XmlForm(GetLocalString("Find Users"));
			form.AddTextfield(GetLocalString("Search For"), "", true);
			form.AddSubmit(GetLocalString("Search"));
			form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.ListUsers)));
			return form;
		}

		// Create a new user object
		private MobileAdminDocument NewUser()
		{
			if (IsPost())
			{
				// get user name
				string strUserName = FormGetString("User Name");
				try {
					// see if the user exists alread
					entry.Children.Find(strUserName); 
					return new XmlPopup(GetLocalString("Name Exists"));				}
				catch (COMException) {}

				// Create the object itsel
				DirectoryEntry addNode = entry.Children.Add(strUserName, "User");

				// Add user name
				string fullname = FormGetString("Full Name");
				if (fullname != null && fullname.Length > 0)
					changeValue(addNode, "FullName", fullname);
				else
					changeValue(addNode, "FullName", strUserName);

				// Add description
				if (FormGetString("Description") != null)
					changeValue(addNode, "Description", FormGetString("Description"));

				// Set the password
				string strPassword = FormGetString("Password");
				if (strPassword != FormGetString("Confirm Password"))
				{
					StatusCode = 400;
					return new XmlPopup(
						GetLocalString("Password Match Failed"),
						CreateUrl(new MobileAdminCommand(this.NewUser)));
				}
				if (strPassword != null)
					addNode.Invoke("SetPassword", new object[1] { strPassword }); 

				// Write changes
				try 
				{
					addNode.CommitChanges();
				} 
				catch (COMException e) 
				{
					// Unable to save, continue if we can...
					LogAudit(string.Format("ERROR CODE: {0:x}", e.ErrorCode));
					if (e.ErrorCode == -2147022651) {
						StatusCode = 400;
						return new XmlPopup(e.Message);
					}

					// Other errors, throw back
					throw e;
				}
				
				_entry = new DirectoryEntry(addNode.Path, ConnectAsUsername, ConnectAsPassword);
				LogAudit("Created user '{0}'", strUserName);
				
				// Clea the post
				_isPost = false;

				XmlPopup popup = new XmlPopup(
					GetLocalString("Created User"), 
					CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path));
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(this.ListUsers)));

				// Notify the user in the UI
				MultipartDocument multipart = new MultipartDocument();
				multipart.AddDocument(popup, "text/xml");
				multipart.AddDocument(
					ViewUser(), "text/xml", 
					CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path)
				);

				// Done
				return multipart;
			}
			XmlForm xml = new XmlForm(GetLocalString("New User"));
			xml.AddTextfield(GetLocalString("User Name"), "", true);
			xml.AddTextfield(GetLocalString("Full Name"), "", false);
			xml.AddTextfield(GetLocalString("Description"), "", false);
			xml.AddPassword(GetLocalString("Password"), "", false);
			xml.AddPassword(GetLocalString("Confirm Password"), "", false);
			xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.ListUsers)), "cancel");
			xml.AddSubmit(GetLocalString("Save"));
			return xml;
		}

		////////////////////////////////////////////////////////////////////////
		///                              Groups                              ///
		////////////////////////////////////////////////////////////////////////
		// Display a list of groups
		private MobileAdminDocument ListGroups()
		{
			XmlList xml = new XmlList(string.Format(GetLocalString("Groups Title"), ServerName), false, QueryString, RequestUrl, 40);
			
			foreach (DirectoryEntry entry in this.entry.Children)
			{
				if (entry.SchemaClassName.Equals("Group"))
				{
					if (!xml.AddItem(entry.Name, CreateUrl(new MobileAdminCommand(this.Group), "object", entry.Path), "grp.png"))
						break;
				}
			}
			xml.AddLink(GetLocalString("Search"), CreateUrl(new MobileAdminCommand(this.SearchGroups)));
			xml.AddPost(GetLocalString("Delete"), null, "command=delete", GetLocalString("Confirm Delete Group"));
			xml.AddLink(GetLocalString("New Group"), CreateUrl(new MobileAdminCommand(this.NewGroup)));
			xml.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
			return xml;
		}

		// Create a new group object
		private MobileAdminDocument NewGroup()
		{
			if (IsPost())
			{
				// get group name
				string strGroupName = FormGetString("Group Name");
				try {
					// see if the group exists alread
					entry.Children.Find(strGroupName); 
					return new XmlPopup(GetLocalString("Name Exists"));	
				} catch (COMException) {}

				// Create the object itsel
				DirectoryEntry addNode = entry.Children.Add(strGroupName, "Group");

				// Add description
				if (FormGetString("Description") != null)
					changeValue(addNode, "Description", FormGetString("Description"));

				addNode.CommitChanges();
				LogAudit("Created group '{0}'", strGroupName);

				MultipartDocument multipart = new MultipartDocument();

				XmlPopup popup = new XmlPopup(GetLocalString("Created Group"), CreateUrl(new MobileAdminCommand(this.Group), 
					"object", addNode.Path));
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(this.ListGroups)));
				multipart.AddDocument(popup, "text/xml");

				_isPost = false;
				_entry = addNode;
				multipart.AddDocument(Group(), "text/xml", CreateUrl(new MobileAdminCommand(this.Group), 
					"object", addNode.Path));
				return multipart;
			}
			XmlForm xml = new XmlForm(GetLocalString("New Group"));
			xml.AddTextfield(GetLocalString("Group Name"), "", true);
			xml.AddTextfield(GetLocalString("Description"), "", false);
			xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.ListGroups)), "cancel");
			xml.AddSubmit(GetLocalString("Save"));
			return xml;
		}

		// Allow the user to search for a group by name
		private MobileAdminDocument SearchGroups()
		{
			string str = QueryString["str"];
			if (IsPost() || str != null) {
				if (str == null) str = FormGetString("Search For").ToLower();
				int startTime = Environment.TickCount;
				XmlList xml = new XmlList(GetLocalString("Find Groups"), false, QueryString, RequestUrl, 40, true, CreateUrl(new MobileAdminCommand(this.SearchGroups), "str", str));
				foreach (DirectoryEntry entry in this.entry.Children)
				{
					if (entry.SchemaClassName.Equals("Group")&&entry.Name.ToLower().StartsWith(str))
					{
						if (!xml.AddItem(entry.Name, CreateUrl(new MobileAdminCommand(this.Group), "object", entry.Path), "grp.png")) break;
					}
					if (Environment.TickCount - startTime > SEARCH_TIMEOUT) break;
				}
				xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.SearchGroups)), "cancel");
				return xml;
			}
			XmlForm form = new XmlForm(GetLocalString("Find Groups"));
			form.AddTextfield(GetLocalString("Search For"), "", true);
			form.AddSubmit(GetLocalString("Search"));
			form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.ListGroups)), "cancel");
			return form;
		}

		// Display information about a group
		private MobileAdminDocument Group()
		{
			MultipartDocument multipart = null;

			if (IsPost()) {

				// is this a delete commaind?
				if (Form["command"] == "delete") {
					DirectoryEntry parent = entry.Parent;
					parent.Children.Remove(entry);
					LogAudit("Deleted: " + entry.Name);
					multipart = new MultipartDocument();
					multipart.AddDocument(new XmlPopup(string.Format(GetLocalString("Deleted"), entry.Name), 
						CreateUrl(new MobileAdminCommand(this.ListGroups))), "text/xml");
					_isPost = false;
					_entry = parent;
					multipart.AddDocument(ListGroups(), "text/xml",	CreateUrl(new MobileAdminCommand(this.ListGroups)));
					return multipart;
				}

				// Changing a group's properties
				try {
					changeValue(entry, "Description", FormGetString("Description"));
					entry.CommitChanges();
					LogAudit("Edited group '{0}'", entry.Name);

					multipart = new MultipartDocument();
					XmlPopup popup = new XmlPopup(GetLocalString("Saved Changes", entry.Name),
						CreateUrl(new MobileAdminCommand(this.Group), "object", entry.Path));
					multipart.AddDocument(popup, "text/xml");
					
				} 
				catch (UnauthorizedAccessException)
				{
					StatusCode = 400;
					return new XmlPopup(string.Format(GetLocalString("Save Permission"), entry.Name));
				}
			}

			// Render the current record
			XmlForm xml = new XmlForm(string.Format(GetLocalString("Group Title"), 
				entry.Name));			
			xml.AddLabel(GetLocalString("Group Name"), entry.Name);
			xml.AddTextfield(GetLocalString("Description"), 
				ActiveDirectory.firstProp(entry, "Description"), false);
			xml.AddLink(GetLocalString("Members"), 
				CreateUrl(new MobileAdminCommand(this.GroupMembers), "object", entry.Path));
			xml.AddLink(GetLocalString("Rename"), 
				CreateUrl(new MobileAdminCommand(this.RenameGroup), "object", entry.Path));
			xml.AddLink(GetLocalString("Back"), 
				CreateUrl(new MobileAdminCommand(this.ListGroups)), "cancel");
			xml.AddSubmit(GetLocalString("Save"));

			if (multipart != null) {
				multipart.AddDocument(xml, "text/xml", CreateUrl(new MobileAdminCommand(this.Group), "object", entry.Path));
				return multipart;
			}
			else
				return xml;
		}

		// display the list of group members
		private MobileAdminDocument GroupMembers()
		{
			DirectoryEntry group = entry;
			XmlList xml = new XmlList(string.Format(GetLocalString("Group Members Title"), 
				group.Name), true, QueryString, RequestUrl, 40, false);

			Boolean isWinXP = false;
			LogAudit("Listing Group Members for " + group.Name, MobileAdminSettings.LogLevelEnum.Debug);

			// Operating system versions 5.x are queried through WMI
			ManagementObject system = GetManagementObject("Win32_OperatingSystem");
			string version = system["Version"].ToString();		// 5.2.3790
			if (version.StartsWith("5."))
				isWinXP = true;
			
			// get some objects
			if (isWinXP) 
			{
				// Using WMI to guery group members, will retry with Name only if no match
				ActiveDs.IADsGroup grp = (ActiveDs.IADsGroup) group.NativeObject;
				ManagementObject gr = GetManagementObject(
					"select * from Win32_Group where Name='" + EscapeWql(grp.Name) + "' and Domain='" + EscapeWql(group.Parent.Name) + "'"			
				);
				if (gr == null) 
				{
					// Add only the Name and Check for the rest later
					gr = GetManagementObject(
						"select * from Win32_Group where Name='" + EscapeWql(grp.Name) + "'"			
					);
				}
				ManagementObjectCollection ers = gr.GetRelationships();
				foreach (ManagementObject e in ers) 
				{
					if (e.ClassPath.ClassName == "Win32_GroupUser") 
					{
						bool isWin32UserAccount = false;

						// skip this
						string entryPath = (string) e["PartComponent"];

						// "\\\\SERVER\\root\\cimv2:Win32_Group.Domain=\"SERVER\",Name=\"Network Configuration Operators\""
						int domainBeginPos = entryPath.IndexOf("Win32_Group.Domain=");
						if (domainBeginPos < 0)
						{
							isWin32UserAccount = true;
							domainBeginPos = entryPath.IndexOf("Win32_UserAccount.Domain=");
							domainBeginPos += "Win32_UserAccount.Domain=".Length + 1;
						}
						else
						{
						domainBeginPos += "Win32_Group.Domain=".Length + 1;
						}
						int domainEndPos = entryPath.IndexOf("\"",domainBeginPos);
						string domain = entryPath.Substring(domainBeginPos,domainEndPos-domainBeginPos);

						int groupBeginPos = entryPath.IndexOf("Name=") + "Name=".Length + 1;
						domainEndPos = entryPath.IndexOf("\"",groupBeginPos);
						string name = entryPath.Substring(groupBeginPos,domainEndPos-groupBeginPos);
						bool isLocalServer = domain.ToLower() == this.ServerName.ToLower();

						if (!isWin32UserAccount)
						{
							xml.AddItem(
								(isLocalServer ? "" : domain + "\\") + name, 
								CreateUrl(new MobileAdminCommand(this.GroupMembersRemove), "object", "WinNT://" + domain + "/" + name), 
								"grp.png");
							LogAudit("Found member group: " + name, MobileAdminSettings.LogLevelEnum.Debug);
						}
						else
						{
							xml.AddItem(
								(isLocalServer ? "" : domain + "\\") + name, 
								CreateUrl(new MobileAdminCommand(this.GroupMembersRemove), "object", "WinNT://" + domain + "/" + name), 
								"usr.png");
							LogAudit("Found member user: " + name, MobileAdminSettings.LogLevelEnum.Debug);
						}
					}
				}
				// Done with WMI enumeration
			} 
			else 
			{
				group.RefreshCache();
				ActiveDs.IADsMembers groups = (ActiveDs.IADsMembers)group.Invoke("members", null);
				// Query group here
				// Add group listings
				foreach (object member in groups)
				{
					if (member is ActiveDs.IADsGroup) 
					{
						ActiveDs.IADsGroup grp = (ActiveDs.IADsGroup) member;
						xml.AddItem(
							grp.Name,
							CreateUrl(new MobileAdminCommand(this.GroupMembersRemove), 
							"object", grp.ADsPath), 
							"grp.png");
						LogAudit("Found member group: " + grp.Name, MobileAdminSettings.LogLevelEnum.Debug);
						continue;
					}
					if (member is ActiveDs.IADsUser) 
					{
						string strDisplayName;
						ActiveDs.IADsUser user = (ActiveDs.IADsUser) member;

						if (IsLocal(user, out strDisplayName)) 
						{
							xml.AddItem(
								user.Name,
								CreateUrl(new MobileAdminCommand(this.GroupMembersRemove), 
								"object", user.ADsPath), 
								"usr.png");
							LogAudit("Found member user: " + user.Name, MobileAdminSettings.LogLevelEnum.Debug);
							continue;
						} 
						else 
						{
							xml.AddItem(
								strDisplayName,
								CreateUrl(new MobileAdminCommand(this.GroupMembersRemove), 
								"object", user.ADsPath), 
								"usr.png");
							LogAudit("Found member user: " + strDisplayName, MobileAdminSettings.LogLevelEnum.Debug);
							continue;
						}
					}
					// Show a placeholder for null entries
					if (member == null)
						xml.AddItem("<null>", "");
				}
			}

			// Add remove group
			xml.AddPost(GetLocalString("Remove Member"), null, "command=remove&parent=" + 
				HttpUtility.UrlEncode(group.Path), GetLocalString("Remove From Group Confirm"));

			// Let's check if we have of any
			XmlDocumentBase xmlout = xml;
			if (xml.Empty)
			{
				// No members, complete this
				xmlout = new XmlForm(string.Format(GetLocalString("Group Members Title"), 
					group.Name));
				((XmlForm)xmlout).AddLabel(GetLocalString("No Members"));
			}

			// Links to add new members and to go back
			xmlout.AddLink(GetLocalString("Add Member"), 
				CreateUrl(new MobileAdminCommand(this.GroupMembersAdd), "object", group.Path));
			xmlout.AddLink(GetLocalString("Back"), 
				CreateUrl(new MobileAdminCommand(this.Group), "object", group.Path), "cancel");
			return xmlout;
		}

		// removes a group member
		private MobileAdminDocument GroupMembersRemove()
		{
			DirectoryEntry group = new DirectoryEntry(Form["parent"], ConnectAsUsername, ConnectAsPassword);
			DirectoryEntry member = entry;
			try 
			{
				group.Invoke("Remove", new object[1] { member.Path });
				LogAudit("Removed member '" + member.Name + "' from group '" + group.Name + "'.");
				XmlPopup popup = new XmlPopup(string.Format(GetLocalString("Removed"), member.Name, group.Name), CreateUrl(new MobileAdminCommand(this.GroupMembers), "object", group.Path));
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(this.GroupMembers), "object", group.Path));
				return popup;
			} 
			catch (System.Reflection.TargetInvocationException) 
			{
				StatusCode = 400;
				// operation error
				return new XmlPopup(GetLocalString("Remove Failed"), CreateUrl(new MobileAdminCommand(this.GroupMembers), "object", group.Path));
			}
		}

		// List the users and groups that can be added to the selected group
		private MobileAdminDocument GroupMembersAddList() 
		{
			// Check if this is a post or data sent over the query string
			if (IsPost() && FormGetString("Look In") == null) {
				return AddUserToGroup();
			}

			// Make sure we kept this thru the request
			DirectoryEntry group = entry;

			// Where we will look
			string strLookWhere = FormGetString("Look In");
			if (strLookWhere == null) 
			{
				strLookWhere = QueryString["container"];
			}
			// Everything is default
			if (strLookWhere == null) 
			{
				strLookWhere = "---";
			}
			string strLookWhere2 = strLookWhere;
			
			// Pattern we will look for
			string strSearch = FormGetString("Search Name");
			if (strSearch == null) 
			{
				strSearch = QueryString["search"];
			}

			string strSearch2 = "";
			if (strSearch == null || strSearch.Length == 0) 
			{
				strSearch = null;
			} else {
				strSearch2	= strSearch;
				strSearch	= strSearch.ToLower();
			}

			// Determine if the search is scoped to the local server
			Boolean isLocal = false;
			if (strLookWhere == "---") 
			{
				isLocal = true;

				strLookWhere = ServerName;
			}

			// Create entry point
			DirectoryEntry parent = new DirectoryEntry(
				"WinNT://" + strLookWhere, 
				ConnectAsUsername, 
				ConnectAsPassword);

			// Prepare to display this data to user
			XmlList xml = new XmlList(
				string.Format(GetLocalString("Add Members"), strLookWhere), 
				false, 
				QueryString, 
				RequestUrl, 
				40, 
				false,
				CreateUrl(new MobileAdminCommand(this.GroupMembersAddList), 
					"container", strLookWhere2, 
					"search", strSearch,
					"object", QueryString["object"]));

			// Keep the last name found
			string strUser = null;

			// Loop thru all children of the container
			foreach (DirectoryEntry child in parent.Children) 
			{
				// for each type of accounts
				if (child.SchemaClassName.Equals("User")) 
				{
					// Select only the matching patterns
					if (!isLocal) 
					{
						// Match on full name or account name
						bool isMatch = (strSearch == null);
						string strDisplayName;
						strDisplayName = child.Properties["FullName"].Count > 0 ? child.Properties["FullName"][0].ToString() : null;
						if (!isMatch && strDisplayName != null)
							isMatch = strDisplayName.ToLower().StartsWith(strSearch);
						if (!isMatch) 
						{
							isMatch = child.Name.ToLower().StartsWith(strSearch);
						}
						if (strDisplayName == null || strDisplayName.Length < 1) 
						{
							strDisplayName = child.Name;
						}
						
						// Done with matches, continue
						if (isMatch) 
						{
							strUser = strDisplayName;
							if (!xml.AddItem(strDisplayName, null, "usr.png", strDisplayName + "," + strLookWhere2))
								break;
						}
					} // end if local
					else
					{
						// select only matching patterns
						if (strSearch == null || child.Name.ToLower().StartsWith(strSearch)) 
						{
							// Keep this for future use
							strUser = child.Name;
							if (!xml.AddItem(child.Name,null,"usr.png",child.Name + "," + strLookWhere2))
								break;
						} // end if matched user
					} // end else
				} // end if user
				// for each type of accounts
				if (child.SchemaClassName.Equals("Group")) 
				{
					// select only matching patterns
					if(strSearch == null || child.Name.ToLower().StartsWith(strSearch)) 
					{
					// Select only the matching patterns
						if (!isLocal) 
						{
							// Use bin groups, not domain based
							int iType = (int)child.Properties["groupType"][0];

							// Select wich type of accounts to use...
							bool isBinGroup = false;

							// gtNTDomainGroup
							if ((iType & 0x2) == 0x2) isBinGroup = true;

							// Done with matches, continue
							if (!isBinGroup) continue;

							strUser = child.Name;
							if (!xml.AddItem(child.Name,null,"grp.png",child.Name + "," + strLookWhere2)) break;
						} // end if local
						else
						{
							strUser = child.Name;
							if (!xml.AddItem(child.Name,null,"grp.png",child.Name + "," + strLookWhere2)) break;
						} // end else
					}
				} // end if group
			} // end of for each child of the container

			// Done with ownership of parent
			parent.Close();

			// Check to see if we found anything to report
			if (xml.Empty) 
			{
				string strText = string.Format(GetLocalString("No Names Found"), strSearch2);

				// Notify user
				XmlPopup err = new XmlPopup(
					strText, 
					CreateUrl(new MobileAdminCommand(this.GroupMembersAdd), 
					"object", group.Path)
				);
				StatusCode = 400;
				return err;
			}


			// We only have one entry left
			if (xml.Count == 1)
			{
				// Go ahead add the last user/group found
				return DoAddUserToGroup(group, strLookWhere, strUser, isLocal);
			} // End of we found only one group let's just pick it


			// Several entries found, let the user pick one
			xml.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.GroupMembersAdd), "object", group.Path), "cancel");
			xml.AddSubmit(GetLocalString("Add Member"));
			return xml;
		} // End of GroupMembersAddList


		// Process replay of what priviously Add To Group Member Found
		private MobileAdminDocument AddUserToGroup()
		{
			// Get the selected name and its container
			string strUserName = Form[GetLocalString("Add Members")];
			string[] rgstrUsers;
			rgstrUsers = strUserName.Split(',');
			string strContainer = rgstrUsers[1];
			bool isLocal = false;
			if (strContainer == "---")
			{
				strContainer = this.ServerName;
				isLocal = true;
			}
			return DoAddUserToGroup(entry, strContainer, rgstrUsers[0], isLocal);
		} // End of AddUserToGroup

		// Do Process replay of what priviously Add To Group Member Found
		private MobileAdminDocument DoAddUserToGroup(
			DirectoryEntry			group, 
			string					container,
			string					strUserName,
			bool					local
		) 
		{
			DirectoryEntry parent=null;
			parent = new DirectoryEntry(
				"WinNT://" + container, 
				ConnectAsUsername, 
				ConnectAsPassword);

			// enumerate all the children found under the SAM
			foreach (DirectoryEntry child in parent.Children) 
			{
				// Is this what we are looking for
				if (	child.SchemaClassName.Equals("User") ||
					(	!local && 
						child.SchemaClassName.Equals("Group") 
					) 
					) 
				{
					if (
						child.Name.Equals(strUserName) ||	// User based
						(
						!local && 
						child.Properties.Contains("FullName") && 
						(string) child.Properties["FullName"][0] == strUserName
						) // Match domain accounts by full name
					) 
					{

						try {
							// Add the member to the group
							group.Invoke("Add", new object[1] { child.Path });

							// end of audit
							string[] rgstrText = new string[5];
							rgstrText[0] = "Added member '";
							rgstrText[1] = child.Name;
							rgstrText[2] = "' to group '";
							rgstrText[3] = group.Name;
							rgstrText[4] = "'.";
							this.LogAudit(String.Concat(rgstrText));
							
							XmlPopup ret = new XmlPopup(
								string.Format(GetLocalString("Added Group"), child.Name, group.Name),
								CreateUrl(new MobileAdminCommand(this.GroupMembers), "object", group.Path));
							ret.AddClearCache(CreateUrl(new MobileAdminCommand(this.GroupMembers), "object", group.Path));
							parent.Close();
							return ret;
						} 
						catch (System.Reflection.TargetInvocationException) 
						{
							break;
						}
					}
				}
			}
		

			// Notify user
			parent.Close();
			StatusCode = 400;
			return new XmlPopup(
				string.Format(GetLocalString("Add Member Failed"), strUserName, group.Name)
				);

		}

		// Add a new member to a GROUP
		private MobileAdminDocument GroupMembersAdd()
		{
			XmlForm xml = new XmlForm(string.Format(GetLocalString("Add Member Search"), entry.Name));
			xml.AddTextfield(GetLocalString("Search Name"), "", false);

			string strDomain = GetDomain();
			if (strDomain != null) 
			{
				xml.AddSelect(GetLocalString("Look In"), 
					new object[] { ServerName, strDomain }, 
					new object[] {"---", strDomain}
					);
			} 
			else 
			{
				xml.AddLabel(GetLocalString("Look In"));
				xml.AddLabel(ServerName);
			}

			xml.AddLink(GetLocalString("Back"), 
				CreateUrl(new MobileAdminCommand(this.Group), "object", entry.Path), "cancel");
			xml.AddSubmit(GetLocalString("Add"),
				CreateUrl(new MobileAdminCommand(this.GroupMembersAddList), 
					"object", entry.Path));
			return xml;
		}

		// Issue a rename against the entry
		private MobileAdminDocument RenameUser() {
			if (IsPost()) {
				DirectoryEntry parent = entry.Parent;
				string strNewName = FormGetString("User Name");
				try {
					// Issue the rename
					entry.MoveTo(parent, strNewName);
					entry.CommitChanges();
					LogAudit("Renamed user '{0}'", entry.Name);

					MultipartDocument multipart = new MultipartDocument();
					XmlPopup popup = new XmlPopup
						(GetLocalString("Rename Successful"), 
						CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(this.ListUsers)));
					_isPost = false;
					multipart.AddDocument(popup, "text/xml");
					multipart.AddDocument(ViewUser(), "text/xml",
						CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path));
					return multipart;

				} catch(COMException e) {
					LogAudit(e.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					StatusCode = 400;
					return new XmlPopup(e.Message);
				}
			}

			XmlForm xml = new XmlForm(string.Format(GetLocalString("Rename Title"), entry.Name));
			xml.AddTextfield(GetLocalString("User Name"), entry.Name, true);
			xml.AddLink(GetLocalString("Back"), 
				CreateUrl(new MobileAdminCommand(this.ViewUser), "object", entry.Path), "cancel");
			xml.AddSubmit(GetLocalString("Save"));
			return xml;
		}

		// Issue a rename against the group entry
		private MobileAdminDocument RenameGroup() 
		{
			if (IsPost()) 
			{
				DirectoryEntry parent = entry.Parent;
				string strNewName = FormGetString("Group Name");
				try 
				{
					// Issue the rename
					entry.MoveTo(parent, strNewName);
					entry.CommitChanges();
					LogAudit("Renamed group '{0}'", entry.Name);

					XmlPopup popup = new XmlPopup
						(GetLocalString("Rename Successful"), 
						CreateUrl(new MobileAdminCommand(this.Group), "object", entry.Path));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(this.ListGroups)));
					_isPost = false;

					// Add to post
					MultipartDocument multipart = new MultipartDocument();
					multipart.AddDocument(popup, "text/xml");
					multipart.AddDocument(Group(), "text/xml",
						CreateUrl(new MobileAdminCommand(this.Group), "object", entry.Path));
					return multipart;

				} catch(COMException e) {
					LogAudit(e.ToString(), MobileAdminSettings.LogLevelEnum.Verbose);
					StatusCode = 400;
					return new XmlPopup(e.Message);
				}
			}

			XmlForm xml = new XmlForm(string.Format(GetLocalString("Rename Title"), entry.Name));
			xml.AddTextfield(GetLocalString("Group Name"), entry.Name, true);
			xml.AddLink(GetLocalString("Back"), 
				CreateUrl(new MobileAdminCommand(this.Group), "object", entry.Path), "cancel");
			xml.AddSubmit(GetLocalString("Save"));
			return xml;
		}

		////////////////////////////////////////////////////////////////////////
		///                        Utility functions                         ///
		////////////////////////////////////////////////////////////////////////
		// Change a directory entry value
		private void changeValue(DirectoryEntry entry, string strProp, object value)
		{
			// Get current value
			if (value != null)
			{
				// Current Value
				PropertyValueCollection pcoll = entry.Properties[strProp];
				if (pcoll.Count == 0)
				{
					pcoll.Add(value);
				}
				else // Previous value
				{
					if (pcoll[0] != value)
						pcoll[0] = value;
				}
			}
		}

		// Escape a value for use inside a quoted WQL string
		private static string EscapeWql(string value)
		{
			if (value == null)
				return value;
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}
		
	} // End of Local users and groups

} // End of Quamelor Mobile Admin
