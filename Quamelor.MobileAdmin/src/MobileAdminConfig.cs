/*
 * Serves the mobile admin configuration screens: users, user groups, servers, server policies with
 * their permission trees, general options and authentication options. Each screen is a private
 * method returning a MobileAdminDocument, and links reach it by passing a MobileAdminCommand
 * wrapping that method to CreateUrl, with extra name/value pairs that come back as QueryString
 * values. A GET builds an XmlForm or XmlList, and a POST to the same command reads form fields
 * keyed by the labels the form showed. The post writes through ServerSettings.Instance or the
 * settings objects, then answers with a popup, often with AddClearCache for screens it changed, or
 * with a MultipartDocument holding the popup and the rebuilt screen. Per-request context (policy,
 * user, group, prm, msi) is read from QueryString by private properties, and the policy group is
 * looked up once and cached in _policy.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Web;
using System.Security.Cryptography;

using Microsoft.Win32;
using Quamelor.Components.Persistence;
using Quamelor.Secure;
using Org.Mentalis.Security.Certificates;
using Org.Mentalis.Security.Cryptography;
using Org.Mentalis.Security.Ssl;

using Quamelor.CommonServices;

using Quamelor.MobileAdmin;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Every handler here depends on the base page's IsPost, Form, QueryString, CreateUrl and
	/// GetLocalString, and a handler's name in CreateUrl is how one screen links to another.
	/// </summary>
	public class MobileAdminConfig: BasePage
	{
		/// <summary>
		/// Filled on the first read of the policy property and reused afterwards. Permission edits
		/// change objects inside this cached group, so they persist only when the same instance is
		/// passed to SetPolicyGroup.
		/// </summary>
		PermissionPolicyGroup _policy = null;

		#region Display

		/// <summary>
		/// Used as the Back target of the top-level screens, so those screens return to this menu.
		/// </summary>
		public override string ServiceHomePage 
		{
			get { return "MobileAdminConfig.cs"; }
		}

		/// <summary>
		/// Builds the top menu, with one list item per configuration area, each linked to its
		/// handler through CreateUrl. Back leaves the configuration section for "Servers.cs".
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			XmlList list = new XmlList("Mobile Admin Configuration");
			
			list.AddItem("Users", CreateUrl(new MobileAdminCommand(Users)), "usr.png");
			list.AddItem("User Groups", CreateUrl(new MobileAdminCommand(UserGroups)), "grp.png");
			list.AddItem(GetLocalString("Servers"), CreateUrl(new MobileAdminCommand(Servers)), "comp.png");
			list.AddItem(GetLocalString("Server Policies"), CreateUrl(new MobileAdminCommand(Permissions)), "comp.png");
			list.AddItem("General Options", CreateUrl(new MobileAdminCommand(GeneralOptions)));
			list.AddItem(GetLocalString("Authentication Options"), CreateUrl(new MobileAdminCommand(LoginOptions)));
			
			list.AddBack(GetLocalString("Back"), "Servers.cs");

			return list;
		}

		private MobileAdminDocument LoginOptions()
		{
			// Stays null on a plain view. After a save it holds the confirmation popup, and the
			// form is appended to it below, so the device shows the popup and then the refreshed
			// form.
			MultipartDocument multipart = null;
			
			if (IsPost() && QueryString["method"] == "LoginOptions")
			{
                // Only this screen's own post saves (ChangeLoginModule shows it after its post). Read from
                // the posted checkbox under its localized label, as the form below shows it.
                MobileAdminSettings.Instance.DeviceBasedAuthentication = FormGetBool("Enable Device Authentication");
				MobileAdminSettings.Instance.SecurID = FormGetBool("Enable RSA SecurID");

				XmlPopup popup = new XmlPopup(GetLocalString("Saved Login Options"));
				multipart = new MultipartDocument();
				multipart.AddDocument(popup, "text/xml", null);
			}

			// Built after any save, so the checkboxes read the settings as they stand at this
			// point.
			XmlForm form = new XmlForm(GetLocalString("Authentication Options"));
			form.AddCheckbox(GetLocalString("Enable Device Authentication"), Settings.DeviceBasedAuthentication);
			form.AddCheckbox(GetLocalString("Enable RSA SecurID"), Settings.SecurID);

			form.AddBack(GetLocalString("Back"), ServiceHomePage);
			form.AddLink(GetLocalString("Device ID Options"), CreateUrl(new MobileAdminCommand(LoginDeviceIDOptions)));
			form.AddLink(GetLocalString("Change Login Module"), CreateUrl(new MobileAdminCommand(ChangeLoginModule)));
			form.AddSubmit(GetLocalString("Save"));

			if (multipart != null)
			{
				// The form goes in with its own command URL, so the client can file the refreshed
				// screen under the LoginOptions address.
				multipart.AddDocument(form, "text/xml", CreateUrl(new MobileAdminCommand(LoginOptions)));
				return multipart;
			}
			else
				return form;
		}

		/// <summary>
		/// On a post, stores the chosen module ID under the "AuthenticationModule" registry value,
		/// then returns the popup followed by the login options screen. A GET shows a two-entry
		/// select.
		/// </summary>
		private MobileAdminDocument ChangeLoginModule()
		{
			if (IsPost())
			{
				Settings.SetRegValue("AuthenticationModule", FormGetString("Login Module"));
				XmlPopup popup1 = new XmlPopup(GetLocalString("Changed Login Module"), CreateUrl(new MobileAdminCommand(LoginOptions)));
				MultipartDocument multipart = new MultipartDocument();
				multipart.AddDocument(popup1, "text/xml", null);
				// The popup is followed by the login options screen.
				multipart.AddDocument(LoginOptions(), "text/xml", CreateUrl(new MobileAdminCommand(LoginOptions)));
				return multipart;
			}
			
			XmlForm form = new XmlForm(GetLocalString("Change Login Module"));
			// Any stored module other than "LDAP", null included, preselects the first entry
			// ("WIN").
			int selectedIndex = Settings.AuthenticationModule == "LDAP" ? 1 : 0;
			// Labels are localized names from LoginModuleName, while the posted values are the raw
			// IDs "WIN" or "LDAP" that get stored.
			form.AddSelect(GetLocalString("Login Module"),
				new string[] { LoginModuleName("WIN"), LoginModuleName("LDAP") },
				new string[] { "WIN", "LDAP" }, selectedIndex);
			form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(LoginOptions)));
			form.AddSubmit(GetLocalString("Save"));
			return form;
		}
		
		/// <summary>
		/// Maps a login module ID to its localized display name. An ID not in the switch yields
		/// null.
		/// </summary>
		private string LoginModuleName(string loginModuleID)
		{
			switch (loginModuleID)
			{
				case "ACE":
					return GetLocalString("Login Module RSA"); 
				case "WIN":
					return GetLocalString("Login Module Windows"); 
				case "PWFILE":
					return GetLocalString("Login Module Password File"); 
				case "SRV":
					return GetLocalString("Login Module Server Verification"); 
				case "DEVICE":
					return GetLocalString("Login Module Device ID"); 
				case "LDAP":
					return GetLocalString("Login Module LDAP"); 
			}
			return null;
		}
		
		/// <summary>
		/// Same save-then-redisplay pattern as LoginOptions: a post updates the auto-add flag and
		/// puts a popup first in a multipart, and the form is always rebuilt afterwards.
		/// </summary>
		private MobileAdminDocument LoginDeviceIDOptions()
		{
			MultipartDocument multipart = null;

			if (IsPost())
			{
				// The checkbox value is compared to "true" without regard to case, so any other
				// posted text turns auto-add off.
				DeviceIDLoginModule.CanAutoAddDevice = FormGetString("Auto Add Devices").ToLower() == "true";
				XmlPopup popup = new XmlPopup(GetLocalString("Saved Device ID Options"));
				multipart = new MultipartDocument();
				multipart.AddDocument(popup, "text/xml");
			}

			XmlForm form = new XmlForm(GetLocalString("Device ID Options"));
			form.AddCheckbox(GetLocalString("Auto Add Devices"), DeviceIDLoginModule.CanAutoAddDevice);
			form.AddLink(GetLocalString("Device ID List"), CreateUrl(new MobileAdminCommand(LoginDeviceIDList)));
			form.AddSubmit(GetLocalString("Save"));
			form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(LoginOptions)));

			if (multipart != null)
			{
				multipart.AddDocument(form, "text/xml", CreateUrl(new MobileAdminCommand(LoginDeviceIDOptions)));
				return multipart;
			}
			else
				return form;
		}

		/// <summary>
		/// Reached from an item of the device ID list, whose URL carries the ID in "device".
		/// Removes that ID, then returns a popup pointing back at the list, followed by the rebuilt
		/// list so the removal shows at once.
		/// </summary>
		private MobileAdminDocument LoginDeviceID()
		{
			DeviceIDLoginModule.RemoveDeviceID(QueryString["device"]);
			
			XmlPopup popup1 = new XmlPopup(GetLocalString("Removed Device ID",
				QueryString["device"]), CreateUrl(new MobileAdminCommand(LoginDeviceIDList)));
			MultipartDocument multipart = new MultipartDocument();
			multipart.AddDocument(popup1, "text/xml");
			multipart.AddDocument(LoginDeviceIDList(), "text/xml", CreateUrl(new MobileAdminCommand(LoginDeviceIDList)));
			return multipart;
		}

		/// <summary>
		/// Each item's URL sends its device ID as the "device" value to LoginDeviceID, so following
		/// an item removes that device.
		/// </summary>
		private MobileAdminDocument LoginDeviceIDList()
		{
			XmlList list = new XmlList(GetLocalString("Device ID List"), true, Request);
			
			foreach (string deviceid in DeviceIDLoginModule.DeviceIDList)
				list.AddItem(deviceid, CreateUrl(new MobileAdminCommand(LoginDeviceID), "device", deviceid));
			
			list.AddLink(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(LoginDeviceIDAdd)));
			list.AddPost(GetLocalString("Remove"), null, "command=remove", null);
			list.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(LoginDeviceIDOptions)));
			return list;
		}

		/// <summary>
		/// The text field is handed to AddDeviceID as entered, and the popup echoes the same text.
		/// The rebuilt list follows the popup so the new entries appear.
		/// </summary>
		private MobileAdminDocument LoginDeviceIDAdd()
		{
			if (IsPost())
			{
				DeviceIDLoginModule.AddDeviceID(FormGetString("Device IDs"), true);
				XmlPopup popup1 = new XmlPopup(GetLocalString("Added Device IDs", FormGetString("Device IDs")),
					CreateUrl(new MobileAdminCommand(LoginDeviceIDList)));

				MultipartDocument multipart = new MultipartDocument();
				multipart.AddDocument(popup1, "text/xml");
				multipart.AddDocument(LoginDeviceIDList(), "text/xml", CreateUrl(new MobileAdminCommand(LoginDeviceIDList)));
				return multipart;
			}
			
			XmlForm form = new XmlForm(GetLocalString("Add Device IDs"));
			form.AddTextfield(GetLocalString("Device IDs"), "", true);
			form.AddSubmit(GetLocalString("Add"));
			form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(LoginDeviceIDList)));
			return form;
		}
		
		/// <summary>
		/// A post stores the numeric log level and returns a popup that clears this screen's cached
		/// copy. A GET shows the current level.
		/// </summary>
		private MobileAdminDocument GeneralOptions()
		{
			if (IsPost())
			{
                // The field key "Log level:" has to match the label given to AddNumeric below.
                // int.Parse throws on empty or non-numeric input.
                int logLevel = int.Parse(Form["Log level:"]);
				// Negative levels are clamped to 0: "-3" is stored as 0 and "5" as 5. No upper
				// bound is applied.
				Settings.LogLevel = logLevel < 0 ? 0 : logLevel;

				XmlPopup popup = new XmlPopup("Saved options");
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(GeneralOptions)));
				return popup;
			}

			XmlForm form = new XmlForm("Options");
			form.AddNumeric("Log level:", Settings.LogLevel, true);
			form.AddSubmit(GetLocalString("Save"));
			form.AddBack(GetLocalString("Back"), ServiceHomePage);
			return form;
		}

		/// <summary>
		/// Lists every policy group. Each item passes the group name as "policy" to PolicyGroup,
		/// and the post with command=remove is handled there.
		/// </summary>
		private MobileAdminDocument Permissions()
		{
			XmlList list = new XmlList(GetLocalString("Server Policies"));
			
			ArrayList policyGroups = ServerSettings.Instance.GetPolicyGroups();
			foreach (PermissionPolicyGroup policyGroup in policyGroups)
				list.AddItem(policyGroup.Name, CreateUrl(new MobileAdminCommand(PolicyGroup), "policy", policyGroup.Name));

			list.AddPost(GetLocalString("Remove"), null, "command=remove",
				"Remove this policy group?  Any servers which this policy is assigned to will be assigned to the default policy.");
			list.AddLink(GetLocalString("New Policy Group"), CreateUrl(new MobileAdminCommand(AddPolicyGroup)));
			list.AddBack(GetLocalString("Back"), ServiceHomePage);
			return list;
		}

		/// <summary>
		/// A post creates an empty policy group under the posted name unless GetPolicyGroup already
		/// finds one, in which case only an error popup is returned and nothing is stored.
		/// </summary>
		private MobileAdminDocument AddPolicyGroup()
		{
			if (IsPost())
			{
				string policyGroupName = Form["Name:"];
				
				if (ServerSettings.Instance.GetPolicyGroup(policyGroupName) != null)
					return new XmlPopup(string.Format("Policy Group {0} already exists", policyGroupName));

				PermissionPolicyGroup policyGroup = new PermissionPolicyGroup(policyGroupName);
				ServerSettings.Instance.SetPolicyGroup(policyGroup);
				
				XmlPopup popup = new XmlPopup(string.Format("Created new policy group {0}", policyGroupName), 
					CreateUrl(new MobileAdminCommand(Permissions)));
				// Clearing the cached policy list lets the new group appear when the popup returns
				// to it.
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(Permissions)));
				return popup;
			}
			
			XmlForm form = new XmlForm("New Policy Group");
			form.AddTextfield("Name:", "", true);
			form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(Permissions)));
			form.AddSubmit(GetLocalString("Add"));
			return form;
		}

		/// <summary>
		/// Works on the group named by the "policy" query value. A remove post deletes the whole
		/// group. A GET lists the users, then the groups, that have permission sets in the policy,
		/// each linking to its own permission tree screen.
		/// </summary>
		private MobileAdminDocument PolicyGroup()
		{
			if (IsPost())
			{
				if (Form["command"] == "remove")
				{
					ServerSettings.Instance.RemovePolicyGroup(policy.Name);
					XmlPopup popup = new XmlPopup(string.Format("Removed policy group '{0}'", policy.Name),
						CreateUrl(new MobileAdminCommand(Permissions)));
					popup.AddClearCache(CreateUrl(new MobileAdminCommand(Permissions)));
					return popup;
				}
				else
					return null;
			}
			
			XmlList list = new XmlList(string.Format("'{0}' policy", policy.Name));

			// User items go to PolicyGroupUser with a "user" value, and group items go to
			// PolicyGroupGroup with a "group" value. The principal properties below decide between
			// the two from whichever value is present.
			foreach (string user in policy.UserPermissions.Keys)
				list.AddItem(user, CreateUrl(new MobileAdminCommand(PolicyGroupUser), "policy", policy.Name, "user", user), "usr.png");

			foreach (string group in policy.GroupPermissions.Keys)
				list.AddItem(group, CreateUrl(new MobileAdminCommand(PolicyGroupGroup), "policy", policy.Name, "group", group), "grp.png");

			list.AddPost("Remove", null, "command=remove", "Are you sure you want to remove this user or group?");
			
			list.AddLink("Add User", CreateUrl(new MobileAdminCommand(PolicyGroupAddUser), "policy", policy.Name));
			list.AddLink("Add Group", CreateUrl(new MobileAdminCommand(PolicyGroupAddGroup), "policy", policy.Name));
			list.AddLink("Assigned Servers", PolicyServersUrl(policy.Name));
			
			list.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(Permissions)));
			return list;
		}

		/// <summary>
		/// Builds the address of the assigned-servers screen for the given policy name.
		/// </summary>
		private string PolicyServersUrl(string pName)
		{
			return CreateUrl(new MobileAdminCommand(PolicyServers), "policy", pName);
		}

		/// <summary>
		/// Shows one checkbox per managed server, checked when the server's PolicyName equals this
		/// policy. A post reconciles those checkboxes against the stored assignments.
		/// </summary>
		private MobileAdminDocument PolicyServers()
		{
			if (IsPost())
			{
				// Only real changes are saved. A checked server gets this policy. An unchecked
				// server loses its policy only if it was this one, so a server on "Ops" left
				// unchecked on the "Dev" page stays on "Ops".
				foreach (ManagedServerInfo msi in ServerSettings.Instance.GetServerList())
				{
					// The checkbox field is keyed by the server's DisplayName, the label used when
					// the form was built.
					bool state = Form[msi.DisplayName].ToLower() == "true";
					if (state == true && msi.PolicyName != policyName)
					{
						msi.PolicyName = policyName;
						ServerSettings.Instance.SetServerInfo(msi);
					}
					else if (state == false && msi.PolicyName == policyName)
					{
						msi.PolicyName = null;
						ServerSettings.Instance.SetServerInfo(msi);
					}
				}

				XmlPopup popup = new XmlPopup(string.Format("Updated servers for policy '{0}'", policyName), PolicyServersUrl(policyName));
				popup.AddClearCache(PolicyServersUrl(policyName));
				return popup;
			}
			else
			{
				XmlForm form = new XmlForm(string.Format("'{0}' assigned servers", policyName));
				foreach (ManagedServerInfo msi in ServerSettings.Instance.GetServerList())
				{
					form.AddCheckbox(msi.DisplayName, msi.PolicyName == policyName);
				}
				
				form.AddSubmit(GetLocalString("Save"));
				form.AddBack(GetLocalString("Back"), PolicyGroupUrl());

				return form;
			}
		}

		/// <summary>
		/// Returns to the policy group screen and clears its cache, so the removed user or group no
		/// longer shows in the list.
		/// </summary>
		private XmlPopup GetRemovePolicyUserGroupSuccessPopup(string name)
		{
			XmlPopup popup = new XmlPopup("Removed '" + name + "'", PolicyGroupUrl());
			popup.AddClearCache(PolicyGroupUrl());
			return popup;
		}

		/// <summary>
		/// Handles the remove command for the user in the query by dropping it from the policy and
		/// saving the whole group. Any other post saves the checkbox tree, and a GET shows the
		/// tree.
		/// </summary>
		private MobileAdminDocument PolicyGroupUser()
		{
			if (IsPost())
			{
				if (Form["command"] == "remove")
				{
					policy.RemoveUser(userName);
					ServerSettings.Instance.SetPolicyGroup(policy);
					return GetRemovePolicyUserGroupSuccessPopup(userName);
				}
				else
				{
					return SavePolicyGroupPermissionTree();
				}
			}
			else
				return PolicyGroupPermissionTree();
		}

		/// <summary>
		/// Gives the tree screen's address for the current principal: the user form when a "user"
		/// value is present, otherwise the group form.
		/// </summary>
		private string PolicyGroupPermissionTreeUrl()
		{
			if (userName == null)
				return CreateUrl(new MobileAdminCommand(PolicyGroupGroup), "policy", policyName, "group", groupName);
			else
				return CreateUrl(new MobileAdminCommand(PolicyGroupUser), "policy", policyName, "user", userName);
		}

		/// <summary>
		/// Drops the leading "Server:" (7 characters) and turns the remaining separators into
		/// backslashes, so "Server:Files:Read" becomes "Files\Read". The result is both the
		/// checkbox label and the form field name, so AddSubPermissions and ReadPermissions must
		/// derive it the same way. A path shorter than 7 characters makes Substring throw.
		/// </summary>
		private string GetPermissionLabel(string fullPermissionPath)
		{
			return fullPermissionPath.Substring("Server".Length + ":".Length).Replace(":", "\\");
		}

		/// <summary>
		/// Walks the permission hierarchy depth first from the given node, in the same order as
		/// AddSubPermissions. It writes ALLOW for every checked box and writes nothing for
		/// unchecked ones. Recursion stops at permissions that have no listed children.
		/// </summary>
		private void ReadPermissions(PermissionSet permissionSet, string permissionName)
		{
			NameValueCollection permissions = ServerSettings.Instance.GetPermissionList(permissionName);
			foreach (string permission in permissions.AllKeys)
			{
				string fullPermissionName = permissionName + ":" + permission;
				string formState = Form[GetPermissionLabel(fullPermissionName)];
				if (formState != null && formState.ToLower() == "true")
					permissionSet[fullPermissionName] = PermissionSet.PermissionState.ALLOW;

				ReadPermissions(permissionSet, fullPermissionName);
			}
		}

		/// <summary>
		/// Renders the principal's whole permission tree under "Server" as one flat form of
		/// checkboxes, where a box is checked only for an explicit Allow.
		/// </summary>
		private MobileAdminDocument PolicyGroupPermissionTree()
		{
			XmlForm form = new XmlForm(GetLocalString("Policy Principal Title", policyName, principalName));
			form.AddLabel(GetLocalString("Policy Principal Title", policyName, principalName));

			PermissionSet.PermissionState serverPermissions = permissionSet["Server"];
			AddSubPermissions(form, "Server", "");
			form.AddSubmit(GetLocalString("Save"));
			form.AddBack(GetLocalString("Back"), PolicyGroupUrl());
			return form;
		}

		/// <summary>
		/// Saves the tree form and returns a popup followed by the rebuilt tree, so the checkboxes
		/// show what was stored.
		/// </summary>
		private MobileAdminDocument SavePolicyGroupPermissionTree()
		{
			MultipartDocument multipart = new MultipartDocument();

			// Clearing first means the saved set holds only Allow entries for the boxes that were
			// checked. permissionSet returns the object stored inside the cached policy, so
			// clearing and refilling it changes the policy that is saved next.
			permissionSet.Clear();
			ReadPermissions(permissionSet, "Server");
			ServerSettings.Instance.SetPolicyGroup(policy);
			XmlPopup popup = new XmlPopup(GetLocalString("Saved Policy Principal", policyName, principalName));
			multipart.AddDocument(popup, "text/xml");
			multipart.AddDocument(PolicyGroupPermissionTree(), "text/xml", PolicyGroupPermissionTreeUrl());
			return multipart;
		}

		/// <summary>
		/// Adds one checkbox per permission below permissionName, recursing into each child right
		/// after it, so "Server:Files" is followed by "Server:Files:Read" before its next sibling.
		/// </summary>
		private void AddSubPermissions(XmlForm form, string permissionName, string indent)
		{
			NameValueCollection permissions = ServerSettings.Instance.GetPermissionList(permissionName);
			foreach (string permission in permissions.AllKeys)
			{
				string fullPermissionName = permissionName + ":" + permission;
				PermissionSet.PermissionState state = permissionSet[fullPermissionName];

				form.AddCheckbox(GetPermissionLabel(fullPermissionName), state == PermissionSet.PermissionState.ALLOW);

				AddSubPermissions(form, fullPermissionName, indent);
			}
		}

		/// <summary>
		/// The group counterpart of PolicyGroupUser, driven by the "group" query value.
		/// </summary>
		private MobileAdminDocument PolicyGroupGroup()
		{
			if (IsPost())
			{
				if (Form["command"] == "remove")
				{
					policy.RemoveGroup(groupName);
					ServerSettings.Instance.SetPolicyGroup(policy);
					return GetRemovePolicyUserGroupSuccessPopup(groupName);
				}
				else
				{
					return SavePolicyGroupPermissionTree();
				}
			}
			else
				return PolicyGroupPermissionTree();
		}

		#endregion

		#region Permissions

		#region Utility

		/// <summary>
		/// Name shown for the principal being edited. The user takes precedence when both values
		/// are present.
		/// </summary>
		private string principalName
		{
			get {
				if (userName == null)
					return groupName;
				else
					return userName;
			}

		}

		/// <summary>
		/// Null when the request carries no "user" value. Several URL builders use that null to
		/// choose the group variant instead.
		/// </summary>
		private string userName
		{
			get { return QueryString["user"];	}
		}

		private string groupName
		{
			get { return QueryString["group"]; }
		}

		private string permissionFullName
		{
			get { return QueryString["prm"]; }
		}

		/// <summary>
		/// Strips the last segment of the "prm" path, so "Server:Files:Read" gives "Server:Files"
		/// and "Server" gives null. A "prm" value must be present, or IndexOf is called on null.
		/// </summary>
		private string parentPermissionFullName
		{
			get
			{ 
				if (permissionFullName.IndexOf(":") >= 0)
					return permissionFullName.Substring(0, permissionFullName.LastIndexOf(":"));
				else
					return null; 
			}
		}

		private string policyName
		{
			get { return QueryString["policy"];	}
		}

		/// <summary>
		/// Resolved from the "policy" query value on first use and then served from _policy.
		/// </summary>
		private PermissionPolicyGroup policy
		{
			get {
				if (_policy == null)
					_policy = ServerSettings.Instance.GetPolicyGroup(policyName);
				return _policy;
			}
		}

		/// <summary>
		/// The principal's permission set inside the cached policy, looked up by user name if one
		/// is given, otherwise by group name.
		/// </summary>
		private PermissionSet permissionSet
		{
			get {
				if (userName != null)
					return (PermissionSet)policy.UserPermissions[userName];
				else
					return (PermissionSet)policy.GroupPermissions[groupName];
			}
		}

		#endregion

		/// <summary>
		/// Builds the address of the child-permission list for one permission path, keeping the
		/// policy and principal in the URL.
		/// </summary>
		private string PolicyGroupPermissionListUrl(string permission)
		{
			if (userName != null)
				return CreateUrl(new MobileAdminCommand(PolicyGroupPermissionList), "policy", policyName, "user", userName, "prm", permission);
			else
				return CreateUrl(new MobileAdminCommand(PolicyGroupPermissionList), "policy", policyName, "group", groupName, "prm", permission);
		}

		/// <summary>
		/// Lists the direct children of the "prm" permission, each prefixed with its explicit state
		/// for this principal and linked to its details screen.
		/// </summary>
		private MobileAdminDocument PolicyGroupPermissionList()
		{
			XmlList list = new XmlList(permissionFullName + " - " + (userName == null ? groupName : userName));
			
			NameValueCollection permissions = ServerSettings.Instance.GetPermissionList(permissionFullName);
			foreach (string permission in permissions.AllKeys)
			{
				string fullPermissionName = permissionFullName + ":" +  permission;
				PermissionSet.PermissionState state = permissionSet[fullPermissionName];
				
				string url = PolicyGroupPermissionDetailsUrl(fullPermissionName);

				if (state == PermissionSet.PermissionState.ALLOW)
					list.AddItem("[Allow] " + permission, url);
				else if (state == PermissionSet.PermissionState.DENY)
					list.AddItem("[Deny] " + permission, url);
				else
					list.AddItem("[Not Set] " + permission, url);
			}
			
			// A nested path such as "Server:Files" goes back to its own details screen, while the
			// top-level "Server" goes back to the principal's tree.
			if (parentPermissionFullName != null)
				list.AddBack(GetLocalString("Back"), PolicyGroupPermissionDetailsUrl(permissionFullName));
			else if (userName != null)
				list.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(PolicyGroupUser), "policy", policyName, "user", userName));
			else
				list.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(PolicyGroupGroup), "policy", policyName, "group", groupName));
			return list;
		}

		/// <summary>
		/// Builds the address of the details screen for one permission path, keeping the policy and
		/// principal in the URL.
		/// </summary>
		private string PolicyGroupPermissionDetailsUrl(string permission)
		{
			if (userName != null)
				return CreateUrl(new MobileAdminCommand(PolicyGroupPermissionDetails), "policy", policyName, "user", userName, "prm", permission);
			else
				return CreateUrl(new MobileAdminCommand(PolicyGroupPermissionDetails), "policy", policyName, "group", groupName, "prm", permission);
		}

		/// <summary>
		/// A post saves the chosen state. The popup clears both the details and tree caches,
		/// because the tree's checkboxes are read from the same permission set.
		/// </summary>
		private MobileAdminDocument PolicyGroupPermissionDetails()
		{
			if (IsPost())
			{
				DoSavePolicyPermission(permissionFullName);

				XmlPopup popup = new XmlPopup("Changed permission state",
					PolicyGroupPermissionDetailsUrl(permissionFullName));
				popup.AddClearCache(PolicyGroupPermissionDetailsUrl(permissionFullName));
				popup.AddClearCache(PolicyGroupPermissionTreeUrl());
				return popup;
			}
			
			XmlForm form = GetPolicyGroupPermissionDetailsForm(permissionFullName);
			form.AddBack(GetLocalString("Back"), PolicyGroupPermissionTreeUrl());
			return form;
		}

		/// <summary>
		/// Maps the posted select value to a state: "Allow" or "Deny" set that state explicitly,
		/// and "Undefined" or any other text stores UNDEFINED. The whole policy is then saved.
		/// </summary>
		private void DoSavePolicyPermission(string permissionFullName)
		{
			string state = Form["State:"];
			PermissionSet.PermissionState permissionState = PermissionSet.PermissionState.UNDEFINED;
			switch(state)
			{
				case "Allow":
					permissionState = PermissionSet.PermissionState.ALLOW;
					break;
				case "Deny":
					permissionState = PermissionSet.PermissionState.DENY;
					break;
				default:
					permissionState = PermissionSet.PermissionState.UNDEFINED;
					break;
			}
			

			permissionSet[permissionFullName] = permissionState;
			ServerSettings.Instance.SetPolicyGroup(policy);
		}

		/// <summary>
		/// Builds the details form. The select index reflects only the explicit state (0 undefined,
		/// 1 Allow, 2 Deny), while the first option's text reports what the permission would
		/// inherit.
		/// </summary>
		private XmlForm GetPolicyGroupPermissionDetailsForm(string permissionFullName)
		{
			XmlForm form = new XmlForm(permissionFullName + " - " + (userName != null ? userName : groupName));
			
			form.AddLabel("Policy:", policyName);
			if (userName != null)
				form.AddLabel("User:", userName);
			else
				form.AddLabel("Group:", groupName);
			form.AddLabel("Permission:", permissionFullName.Replace(":", "\\"));
			form.AddLabel("Description:", ServerSettings.Instance.GetPermissionDescription(permissionFullName));

			PermissionSet.PermissionState state = permissionSet[permissionFullName];
			int selectedIndex = 0;
			if (state == PermissionSet.PermissionState.ALLOW)
				selectedIndex = 1;
			else if (state == PermissionSet.PermissionState.DENY)
				selectedIndex = 2;

			// Don't show inherit state, so we can do it for them
			// User can set explicit Allow/Deny
			// Inherit From _ : Allow / Inherit from _ : Deny
			string selectedText = null;
			// For an undefined state, walks up through the ancestors until one has a defined state
			// or "Server" has been checked. For example, "Server:Files:Read" undefined under
			// "Server:Files" set to DENY labels the first option "Inherit from parent (Deny)".
			if (state == PermissionSet.PermissionState.UNDEFINED)
			{
				string parentPermission = permissionFullName;
				while (state == PermissionSet.PermissionState.UNDEFINED && parentPermission.IndexOf(":") >= 0)
				{
					parentPermission = parentPermission.Substring(0, parentPermission.LastIndexOf(":"));
					state = permissionSet[parentPermission];
				}
			}

			switch (state)
			{
				case PermissionSet.PermissionState.ALLOW:
					selectedText = "Inherit from parent (Allow)";
					break;
				case PermissionSet.PermissionState.DENY:
					selectedText = "Inherit from parent (Deny)";
					break;
				// When no ancestor up to "Server" is defined, the first option is labelled as
				// inheriting Allow.
				case PermissionSet.PermissionState.UNDEFINED:
					selectedText = "Inherit from parent (Allow)";
					break;
			}

			// The option values "Undefined", "Allow" and "Deny" are the strings
			// DoSavePolicyPermission switches on. Their order matches selectedIndex.
			form.AddSelect("State:",
				new string[] { selectedText, "Allow", "Deny" }, 
				new string[] { "Undefined", "Allow", "Deny" }, selectedIndex);
			
			// Only users get an effective-permission line, worked out by the policy from the
			// user's stored info, since a group has no ManagedUserInfo to test.
			if (userName != null)
			{
				ManagedUserInfo userInfo = ServerSettings.Instance.GetUserInfo(userName);
				form.AddLabel(string.Format("Effective permission for {0}:", userName), policy.HasPermission(userInfo, permissionFullName) ? "[Allow]" : "[Deny]");
			}

			form.AddSubmit("Save");
			return form;
		}

		private XmlPopup GetAddPolicyUserGroupSuccessPopup(string name)
		{
			XmlPopup popup = new XmlPopup("Added '" + name + "'", PolicyGroupUrl());
			popup.AddClearCache(PolicyGroupUrl());
			return popup;
		}

		/// <summary>
		/// Builds the address of the policy group screen for the "policy" value in the current
		/// request.
		/// </summary>
		private string PolicyGroupUrl()
		{
			return CreateUrl(new MobileAdminCommand(PolicyGroup), "policy", policyName);
		}

		/// <summary>
		/// A GET shows every known user as a selectable list. A post adds the chosen name to the
		/// policy and saves the whole group.
		/// </summary>
		private MobileAdminDocument PolicyGroupAddUser()
		{
			if (IsPost())
			{
				// string.Format with no placeholder yields "Add user", the same text used as the
				// list title below, and the selection is read under that key.
				string userPrincipalName = Request.Form[string.Format("Add user", policyName)];
				policy.AddUser(userPrincipalName);
				ServerSettings.Instance.SetPolicyGroup(policy);
				return GetAddPolicyUserGroupSuccessPopup(userPrincipalName);
			}
			
			XmlList list = new XmlList(string.Format("Add user", policyName), true, Request);

			foreach (string username in ServerSettings.Instance.GetUsers())
				list.AddItem(username, null, "usr.png", username);

			list.AddSubmit(GetLocalString("Add"));
			list.AddBack(GetLocalString("Back"), PolicyGroupUrl());
			return list;
		}

		/// <summary>
		/// Same flow as PolicyGroupAddUser for groups. The local groupName hides the query-backed
		/// property inside this method.
		/// </summary>
		private MobileAdminDocument PolicyGroupAddGroup()
		{
			if (IsPost())
			{
				string groupName = Form["Add group"];
				policy.AddGroup(groupName);
				ServerSettings.Instance.SetPolicyGroup(policy);
				return GetAddPolicyUserGroupSuccessPopup(groupName);
			}
			
			XmlList list = new XmlList("Add group", true, Request);

			foreach (ManagedUserGroup group in ServerSettings.Instance.GetUserGroups())
				list.AddItem(group.Name, null, "grp.png", group.Name);

			list.AddSubmit(GetLocalString("Add"));
			list.AddBack(GetLocalString("Back"), PolicyGroupUrl());
			return list;
		}

		#endregion

		/// <summary>
		/// Lists the managed servers by display name. Each item passes the host name as "msi" to
		/// ServerInfo.
		/// </summary>
		private MobileAdminDocument Servers()
		{
			XmlList servers = new XmlList(GetLocalString("Servers"), false, Request, 40, true);
			
			foreach (ManagedServerInfo msi in ServerSettings.Instance.GetServerList())
				servers.AddItem(msi.DisplayName, ServerInfoUrl(msi.Hostname), "comp.png");

			servers.AddBack(GetLocalString("Back"), ServiceHomePage);
			return servers;
		}

		private string ServerInfoUrl(string serverHostname)
		{
			return CreateUrl(new MobileAdminCommand(ServerInfo), new string[] { "msi", serverHostname });
		}

		/// <summary>
		/// Loads the server named by "msi". A post updates its friendly name and policy, and a GET
		/// shows them with a link to the server's users.
		/// </summary>
		private MobileAdminDocument ServerInfo()
		{
			ManagedServerInfo msi = ServerSettings.Instance.GetServerInfo(QueryString["msi"]);

			if (IsPost())
			{
				bool changed = false;

				// Friendly name
				string friendlyName = FormGetString("Friendly Name");
				// A missing or empty friendly name clears the stored name, so the display name
				// reverts to the host name.
				if (string.IsNullOrEmpty(friendlyName))
				{
					if (msi.Name != null)
					{
						msi.Name = null;
						changed = true;
					}
				}
				else if (msi.Name != friendlyName)
				{
					msi.Name = friendlyName;
					changed = true;
				}

				// Policy
				string policy = FormGetString("Policy");
				// The localized "None Policy" entry is stored as null. Any other posted text is
				// stored as the policy name, so posting "Dev" for a server on "Ops" moves it to
				// "Dev".
				if (policy != msi.PolicyName)
				{
					if (policy == GetLocalString("None Policy"))
						msi.PolicyName = null;
					else
						msi.PolicyName = policy;
					changed = true;
				}

				// SetServerInfo runs only if a field changed. The popup and cache clears happen
				// either way, so both this screen and the server list refresh.
				if (changed)
					ServerSettings.Instance.SetServerInfo(msi);

				XmlPopup popup = new XmlPopup(GetLocalString("Saved Server", msi.DisplayName), ServerInfoUrl(msi.Hostname));
				popup.AddClearCache(ServerInfoUrl(msi.Hostname));
				popup.AddClearCache(CreateUrl(new MobileAdminCommand(Servers)));
				return popup;
			}
			else
			{
				XmlForm form = new XmlForm(msi.Hostname);
				form.AddTextfield(GetLocalString("Friendly Name"), msi.Name);
				IList policyGroups = ServerSettings.Instance.GetPolicyGroups();
				// Slot 0 is the localized None entry and policies fill slots 1..Count. With groups
				// [A, B] and PolicyName "B", the values are [None, A, B] and the index is 2. The
				// index stays 0 when no name matches.
				object[] selectableValues = new object[policyGroups.Count + 1];
				int policySelectedIndex = 0;
				selectableValues[0] = GetLocalString("None Policy");
				for (int i = 1; i <= policyGroups.Count; i++)
				{
					selectableValues[i] = ((PermissionPolicyGroup)policyGroups[i - 1]).Name;
					if (msi.PolicyName == (string)selectableValues[i])
						policySelectedIndex = i;
				}
				// The same array is passed as labels and values, so the post carries either a
				// policy name or the localized None text that the post branch checks for.
				form.AddSelect(GetLocalString("Policy"), selectableValues, selectableValues, policySelectedIndex);

				form.AddLink(GetLocalString("Server Users"), ServerUsersUrl());
				form.AddSubmit(GetLocalString("Save"));
				form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(Servers)));
				return form;
			}
		}

		private string ServerUsersUrl()
		{
			return CreateUrl(new MobileAdminCommand(ServerUsers), new string[] { "msi", QueryString["msi"] });
		}

		/// <summary>
		/// Lists the users assigned to the server in "msi". Remove posts command=remove, and the
		/// same "msi" is carried into every link.
		/// </summary>
		private MobileAdminDocument ServerUsers()
		{
			ManagedServerInfo msi = ServerSettings.Instance.GetServerInfo(QueryString["msi"]);
			XmlList list = new XmlList(GetLocalString("Server Users Title", msi.DisplayName), false, Request, 40);
			foreach(string user in ServerSettings.Instance.GetServerUsers(msi.Hostname))
				list.AddItem(user, ServerUserInfoUrl(user), "usr.png"); 
			
			list.AddLink(GetLocalString("Add"), ServerUserAddUrl());
			list.AddPost(GetLocalString("Remove"), null, "command=remove", null);
			list.AddBack(GetLocalString("Back"), ServerInfoUrl(msi.Hostname));
			
			return list;
		}

		private string ServerUserInfoUrl(string serverUser)
		{
			return CreateUrl(new MobileAdminCommand(ServerUserInfo), new string[] { "msi", QueryString["msi"], "user", serverUser });
		}

		/// <summary>
		/// Only the remove post is handled: it removes the user from the server using the query
		/// values, then shows a popup followed by the rebuilt user list.
		/// </summary>
		private MobileAdminDocument ServerUserInfo()
		{
			if (IsPost() && Form["command"] == "remove")
			{
				ServerSettings.Instance.RemoveServerUser(QueryString["user"], QueryString["msi"]);
				MultipartDocument multipart = new MultipartDocument();
				multipart.AddDocument(new XmlPopup(
					GetLocalString("Removed Server User", 
						QueryString["user"], QueryString["msi"]),
					ServerUsersUrl()), "text/xml");
				multipart.AddDocument(ServerUsers(), "text/xml", ServerUsersUrl());
				return multipart;
			}
			return null;
		}

		private string ServerUserAddUrl()
		{
			return CreateUrl(new MobileAdminCommand(ServerUserAdd), new string[] { "msi", QueryString["msi"] });
		}

		/// <summary>
		/// A GET shows all known users as a selectable list. A post assigns the selected user to
		/// the server and then shows the refreshed server user list.
		/// </summary>
		private MobileAdminDocument ServerUserAdd()
		{
			ManagedServerInfo msi = ServerSettings.Instance.GetServerInfo(QueryString["msi"]);
			
			if (IsPost())
			{
				// The field key is the localized list title with the server's display name filled
				// in, the same string used to build the list below.
				string userName = Form[GetLocalString("Server User Add", msi.DisplayName)];
				ServerSettings.Instance.AddServerUser(userName, msi.Hostname);

				XmlPopup popup = new XmlPopup(
					GetLocalString("Added User To Server", 
						userName, msi.DisplayName),
					ServerUsersUrl());
				MultipartDocument multipart = new MultipartDocument();
				multipart.AddDocument(popup, "text/xml");
				multipart.AddDocument(ServerUsers(), "text/xml", ServerUsersUrl());
				return multipart;
			}
			
			XmlList list = new XmlList(GetLocalString("Server User Add", msi.DisplayName), false, Request, 40);
			foreach(string user in ServerSettings.Instance.GetUsers())
				list.AddItem(user, "", "usr.png", user);

			list.AddSubmit(GetLocalString("Add"));
			list.AddBack(GetLocalString("Back"), ServerUsersUrl());

			return list;
		}

		/// <summary>
		/// Lists all users. Each item passes the user name as "user" to UserProperties.
		/// </summary>
		private MobileAdminDocument Users()
		{
			XmlList users = new XmlList("Users");
			
			IList userList = ServerSettings.Instance.GetUsers();
			foreach(string user in userList)
				users.AddItem(user, CreateUrl(new MobileAdminCommand(UserProperties), "user", user), "usr.png");
			
			users.AddBack(GetLocalString("Back"), ServiceHomePage);
			return users;
		}

		#region User Groups
		
		/// <summary>
		/// A post rebuilds the user's rights from the checkboxes, and a GET shows one checkbox per
		/// right defined in the settings.
		/// </summary>
		private MobileAdminDocument UserProperties() 
		{
			ManagedUserInfo userInfo = ServerSettings.Instance.GetUserInfo(userName);

			if (IsPost())
			{
				NameValueCollection rights = ServerSettings.Instance.GetUserRights();
				
				userInfo.UserRights.Clear();
				// Each field key is "name (description)" as built in the form below. For a right
				// "Admin" described as "Full access", the key is "Admin (Full access)". The rights
				// are cleared first, so unchecked ones are removed.
				foreach (string right in rights.AllKeys)
					if (Form[right + " (" + rights[right] + ")"].ToLower() == "true")
						userInfo.UserRights.Add(right);

				ServerSettings.Instance.SetUserInfo(userInfo);
				XmlPopup popup = new XmlPopup(string.Format("Saved user {0}", userName), UserPropertiesUrl());
				popup.AddClearCache(UserPropertiesUrl());
				return popup;
			} 
			else 
			{
				XmlForm form = new XmlForm(userName);
				form.AddLabel("User:", userName);
				form.AddLabel("Rights:");

				NameValueCollection rights = ServerSettings.Instance.GetUserRights();
				foreach (string right in rights.AllKeys)
					form.AddCheckbox(right + " (" + rights[right] + ")", userInfo.UserRights.Contains(right));

				form.AddSubmit("Save");
				form.AddLink("Groups", UserGroupsForUserUrl());
				form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(Users)));
				return form;
			}
		}

		private string UserPropertiesUrl()
		{
			return CreateUrl(new MobileAdminCommand(UserProperties), new string[] { "user", userName });
		}

		private string UserServersUrl()
		{
			return CreateUrl(new MobileAdminCommand(UserServers), new string[] { "user", userName });
		}

		/// <summary>
		/// Builds a list titled with the user's name that offers only a Back link to the user's
		/// properties.
		/// </summary>
		private MobileAdminDocument UserServers()
		{
			XmlList list = new XmlList(string.Format("Servers for '{0}'", userName));

			ManagedUserInfo userInfo = ServerSettings.Instance.GetUserInfo(userName);
			
			ArrayList servers = ServerSettings.Instance.GetServerList();

			list.AddBack(GetLocalString("Back"), UserPropertiesUrl());
			return list;
		}

		/// <summary>
		/// Builds the address of the group-membership screen for the named user.
		/// </summary>
		private string UserGroupsForUserUrl(string name)
		{
			return CreateUrl(new MobileAdminCommand(UserGroupsForUser), new string[] { "user", name });
		}

		/// <summary>
		/// Uses the "user" value from the current request.
		/// </summary>
		private string UserGroupsForUserUrl()
		{
			return UserGroupsForUserUrl(userName);
		}

		/// <summary>
		/// A post replaces the user's memberships with the checked groups, and a GET shows one
		/// checkbox per group.
		/// </summary>
		private MobileAdminDocument UserGroupsForUser()
		{
			ManagedUserInfo userInfo = ServerSettings.Instance.GetUserInfo(userName);
			
			if (IsPost())
			{
				userInfo.UserGroups.Clear();

				// Each group's checkbox is keyed by the group's name. Memberships are cleared
				// first, so unchecked groups are dropped.
				foreach (ManagedUserGroup group in ServerSettings.Instance.GetUserGroups())
					if (Request.Form[group.Name].ToLower() == "true")
						userInfo.AddUserGroup(group.Name);

				ServerSettings.Instance.SetUserInfo(userInfo);

				XmlPopup popup = new XmlPopup(string.Format("Saved changes to '{0}'", userName),
					UserGroupsForUserUrl());
				popup.AddClearCache(UserGroupsForUserUrl());
				return popup;
			}
			else 
			{
				XmlForm form = new XmlForm("Groups for " + userName);
				form.AddLabel("User is a member of:");

				// The membership check looks up the lower-cased group name.
				foreach (ManagedUserGroup group in ServerSettings.Instance.GetUserGroups())
					form.AddCheckbox(group.Name, userInfo.UserGroups.Contains(group.Name.ToLower()));

				form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(UserProperties), new string[] { "user", userName }));
				form.AddSubmit(GetLocalString("Save"));
				return form;
			}
		}

		/// <summary>
		/// Lists all user groups, each linked to its properties screen. The command=delete post is
		/// acted on in UserGroupProperties.
		/// </summary>
		private MobileAdminDocument UserGroups()
		{
			XmlList list = new XmlList("User Groups");
			
			foreach (ManagedUserGroup group in ServerSettings.Instance.GetUserGroups())
				list.AddItem(group.Name, UserGroupPropertiesUrl(group.Name));

			list.AddLink(GetLocalString("Add"), AddUserGroupUrl());
			list.AddPost(GetLocalString("Delete"), null, "command=delete", GetLocalString("Confirm Delete User Group"));
			list.AddBack(GetLocalString("Back"), ServiceHomePage);
			return list;
		}

		private string AddUserGroupUrl()
		{
			return CreateUrl(new MobileAdminCommand(AddUserGroup));
		}

		/// <summary>
		/// A post refuses a name that GetUserGroup already finds. Otherwise it creates the group
		/// with the checked rights and shows a popup followed by the refreshed group list.
		/// </summary>
		private MobileAdminDocument AddUserGroup()
		{
			if (IsPost())
			{
				string groupName = FormGetString("User Group Name");
				ManagedUserGroup newGroup = ServerSettings.Instance.GetUserGroup(groupName);
				if (newGroup != null)
					return new XmlPopup(GetLocalString("User Group Exists", groupName));

				newGroup = new ManagedUserGroup(groupName);
				// Enumerating a NameValueCollection yields its keys, so the checkbox labels here
				// are bare right names, unlike the "name (description)" labels on the properties
				// screens.
				foreach (string value in ServerSettings.Instance.GetUserRights())
					if (Form[value].ToLower() == "true")
						newGroup.Rights.Add(value);
				ServerSettings.Instance.SetUserGroup(newGroup);

				XmlPopup popup = new XmlPopup(GetLocalString("Created User Group", groupName),
					CreateUrl(new MobileAdminCommand(UserGroups)));
				MultipartDocument multipart = new MultipartDocument();
				multipart.AddDocument(popup, "text/xml");
				multipart.AddDocument(UserGroups(), "text/xml", CreateUrl(new MobileAdminCommand(UserGroups)));

				return multipart;
			}
			else
			{
				XmlForm form = new XmlForm(GetLocalString("Add User Group"));
				form.AddTextfield(GetLocalString("User Group Name"), "", true);
				foreach(string usergroup in ServerSettings.Instance.GetUserRights())
					form.AddCheckbox(usergroup, false);

				form.AddSubmit(GetLocalString("Save"));
				return form;
			}
		}
		
		private string UserGroupUsersUrl(string name)
		{
			return CreateUrl(new MobileAdminCommand(UserGroupUsers), new string[] { "group", name});
		}

		/// <summary>
		/// Shows the members of the group in "group" as a selectable list whose Remove submit posts
		/// the chosen name under the list title. That post removes the user from the group before
		/// the list is rebuilt.
		/// </summary>
		private MobileAdminDocument UserGroupUsers()
		{
			MultipartDocument multipart = null;

			// A post of another screen that shows this list afterwards carries no user to remove.
			if (IsPost() && Form[GetLocalString("User Group Users", groupName)] != null)
			{
				// Remove
				string user = Form[GetLocalString("User Group Users", groupName)];
				
				ManagedUserInfo userInfo = ServerSettings.Instance.GetUserInfo(user);
				userInfo.RemoveUserGroup(groupName);
				ServerSettings.Instance.SetUserInfo(userInfo);

				XmlPopup popup = new XmlPopup(GetLocalString("Removed User From Group", user, groupName));

				multipart = new MultipartDocument();
				multipart.AddDocument(popup, "text/xml");
			}
			
			XmlList list = new XmlList(GetLocalString("User Group Users", groupName), true, Request, 40);
			// Membership is found by loading each user's info and testing whether UserGroups
			// contains the group name, which means one lookup per user.
			foreach (string user in ServerSettings.Instance.GetUsers())
			{
				ManagedUserInfo userInfo = ServerSettings.Instance.GetUserInfo(user);
				if (userInfo.UserGroups.Contains(groupName))
					list.AddItem(user, null, "usr.png", user);
			}
			
			list.AddLink(GetLocalString("Add"), UserGroupAddUserUrl(groupName));
			list.AddSubmit(GetLocalString("Remove"));
			list.AddBack(GetLocalString("Back"), UserGroupPropertiesUrl(groupName));

			if (multipart != null)
			{
				multipart.AddDocument(list, "text/xml", UserGroupUsersUrl(groupName));
				return multipart;
			}
			else
				return list;
		}

		private string UserGroupAddUserUrl(string group)
		{
			return CreateUrl(new MobileAdminCommand(UserGroupAddUser), new string[] {"group", group});
		}

		/// <summary>
		/// Adds a user to the group in two passes. The first post carries search text. Its matches
		/// are resolved, or offered in a "Users Found" list, and that list's post carries a "Users
		/// Found" field, which sends the second pass down the else branch.
		/// </summary>
		private MobileAdminDocument UserGroupAddUser()
		{
			if (IsPost())
			{
				string username = null;
				if (Form[GetLocalString("Users Found")] == null)
				{
					// This is a first pass form with a user name search string.
					ArrayList possibleUsers = new ArrayList();
					// Matching is a case-insensitive substring test. Searching "an" among [Ann,
					// Dan, Bob] offers a list of two, "bo" adds Bob at once, and empty text
					// matches every user.
					string searchString = FormGetString("User Name Search").ToLower();
					foreach (string user in ServerSettings.Instance.GetUsers())
						if (user.ToLower().IndexOf(searchString) >= 0)
							possibleUsers.Add(user);

					if (possibleUsers.Count == 0)
						return new XmlPopup(GetLocalString("No Users Found"));
					else if (possibleUsers.Count == 1)
					{
						username = (string)possibleUsers[0];
					}
					else
					{
						XmlList targetList = new XmlList(GetLocalString("Users Found"), true, Request, 40);
						foreach (string user in possibleUsers)
							targetList.AddItem(user, "", "usr.png", user);

						targetList.AddSubmit(GetLocalString("Add"));
						targetList.AddBack(GetLocalString("Back"), UserGroupAddUserUrl(groupName));

						return targetList;
					}
				}
				else
				{
					username = FormGetString("Users Found");
				}

				// Save
				ManagedUserInfo userInfo = ServerSettings.Instance.GetUserInfo(username);
				userInfo.AddUserGroup(groupName);
				ServerSettings.Instance.SetUserInfo(userInfo);

				XmlPopup popup = new XmlPopup(GetLocalString("Added User To Group", username, groupName),
					UserGroupUsersUrl(groupName));
				// Clears the user's group-membership screen so it shows the new group. The rebuilt
				// member list follows the popup.
				popup.AddClearCache(UserGroupsForUserUrl(username));
				MultipartDocument multipart = new MultipartDocument();
				multipart.AddDocument(popup, "text/xml");
				multipart.AddDocument(UserGroupUsers(), "text/xml", UserGroupUsersUrl(groupName));
				return multipart;
			}
			else
			{
				XmlForm form = new XmlForm(GetLocalString("Add User To Group", groupName));
				form.AddTextfield(GetLocalString("User Name Search"), "", true);
				form.AddSubmit(GetLocalString("Add"));
				form.AddBack(GetLocalString("Back"), UserGroupUsersUrl(groupName));
				return form;
			}
		}
		
		private string UserGroupPropertiesUrl(string name)
		{
			return CreateUrl(new MobileAdminCommand(UserGroupProperties), new string[] { "group", name });
		}

		/// <summary>
		/// A delete post removes the group and returns to the group list. Any other post rebuilds
		/// the group's rights from the checkboxes and then falls through to show the form after a
		/// popup.
		/// </summary>
		private MobileAdminDocument UserGroupProperties()
		{
			MultipartDocument multipart = null;
			ManagedUserGroup userGroup = ServerSettings.Instance.GetUserGroup(groupName);
			NameValueCollection rights = ServerSettings.Instance.GetUserRights();

			if (IsPost())
			{
				if (Form["command"] == "delete")
				{
					ServerSettings.Instance.RemoveUserGroup(groupName);

					XmlPopup popup = new XmlPopup(GetLocalString("Deleted User Group", groupName),
						CreateUrl(new MobileAdminCommand(UserGroups)));
					multipart = new MultipartDocument();
					multipart.AddDocument(popup, "text/xml");
					multipart.AddDocument(UserGroups(), "text/xml", CreateUrl(new MobileAdminCommand(UserGroups)));
					return multipart;
				}
				
				// Rights are rebuilt from the checkbox fields, labelled "name (description)" as in the form below.
				userGroup.Rights.Clear();
				foreach (string right in rights.AllKeys)
					if (Form[right + " (" + rights[right] + ")"].ToLower() == "true")
						userGroup.Rights.Add((string)right);

				// The group was loaded before the post branch, so its cleared and refilled Rights
				// are saved, and the form below reads the updated state.
				ServerSettings.Instance.SetUserGroup(userGroup);
				XmlPopup popup2 = new XmlPopup(string.Format("Saved changed to '{0}'", groupName), UserGroupPropertiesUrl(groupName));
				multipart = new MultipartDocument();
				multipart.AddDocument(popup2, "text/xml");
			}

			XmlForm form = new XmlForm(groupName);
			form.AddLabel(GetLocalString("User Group Name"), groupName);

			form.AddLabel(GetLocalString("Group Rights Label"));
			foreach (string right in rights.AllKeys)
				form.AddCheckbox(right + " (" + rights[right] + ")", userGroup.Rights.Contains(right));

			form.AddLink(GetLocalString("User Group Members"), UserGroupUsersUrl(groupName));
			form.AddSubmit(GetLocalString("Save"));
			form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(UserGroups)));

			if (multipart != null)
			{
				multipart.AddDocument(form, "text/xml", UserGroupPropertiesUrl(groupName));
				return multipart;
			}
			else
				return form;
		}
	}
		#endregion
}
