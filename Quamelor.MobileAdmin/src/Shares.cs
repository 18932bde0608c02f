/*
 * Lists, creates, edits and stops Windows file shares and edits their share-level access lists
 * through WMI, producing XML documents such as lists, forms, tables and popups for a mobile
 * client. GET requests are routed by the query "command" to a builder whose document DoGet writes
 * out. POST requests are routed first by a posted "command" field (stop or remove), then by the
 * query "command". Methods acting on an existing share find it by name with a WQL select on
 * Win32_Share. The permission methods read the DACL through the share's related
 * Win32_LogicalShareSecuritySetting, rebuild or edit the ACE array, and write it back with
 * SetSecurityDescriptor. The query keys share, tname, tdomain and type carry the chosen share and
 * trustee between pages, and later handlers read them back from the current request.
 */
namespace Quamelor.MobileAdmin
{
using System;
using System.Collections;
using System.IO;
using System.Management;
using System.Web;
using System.Web.UI;

using Quamelor.CommonServices;

/// <summary>
/// Page class built on WMIPage; the constructor taking a WMIPage passes it to the base constructor,
/// and the parameterless one relies on the base default.
/// </summary>
public class Shares : WMIPage
{
	/// <summary>
	/// These values travel in the "command" query parameter of URLs made by CreateUrl and are
	/// matched in DoGet and DoPost, so changing one breaks every URL built with the old value.
	/// </summary>
	public const string			CMD_VIEWSHARE	= "view";
	public const string			CMD_NEW			= "new";
	public const string			CMD_PERMISSIONS = "perm";
	/// <summary>
	/// Used for both steps of adding a trustee: GET shows the allow/deny and search form, and POST
	/// either runs the search or adds the chosen trustee.
	/// </summary>
	public const string			CMD_ADDTRUSTEETYPE = "taddt";
	public const string			CMD_ADDTRUSTEE	= "tadd";
	public const string			CMD_TRUSTEE		= "tr";
	
	// See http://msdn.microsoft.com/library/default.asp?url=/library/en-us/wmisdk/wmi/share_permissions.asp
	private const int PERMISSIONS_READ			= 131241;
	/// <summary>
	/// The three masks are OR-ed together in GetAccessMask and tested with (mask &amp; X) == X in
	/// DisplayTrusteePermissions, so a checkbox shows ticked only when every bit of its constant is
	/// present in the ACE.
	/// </summary>
	private const int PERMISSIONS_CHANGE		= 197055;
	private const int PERMISSIONS_FULL			= 983551;

	// WMI's values for Win32_Share Type, Win32_SecurityDescriptor ControlFlags and Win32_ACE AceFlags and AceType.
	private class Share
	{
		/// <summary>
		/// Only this type is compared, in ViewShare, to decide whether the Permissions link is
		/// offered.
		/// </summary>
		public enum STYPE : uint { STYPE_DISKTREE = 0 }
	}

	/// <summary>
	/// The combined flags are written to ControlFlags each time a DACL is written back, and when
	/// the default descriptor is built.
	/// </summary>
	private class SecurityDescriptor
	{
		// SHARE_DACL: SE_SELF_RELATIVE, as a share's stored descriptor is (guess).
		[Flags]
		public enum SDFLAGS { DACL_PRESENT = 0x4, SHARE_DACL = 0x8000 }
	}

	private class ACE
	{
		/// <summary>
		/// Both inherit flags are set only on the default ACE built in DisplaySharePermissions.
		/// </summary>
		[Flags]
		public enum ACEFLAGS { OBJECT_INHERIT_ACE = 1, CONTAINER_INHERIT_ACE = 2 }
		/// <summary>
		/// The numeric values 0 and 1 are what the "type" query parameter carries; ACEs of any
		/// other type are not listed or labelled.
		/// </summary>
		public enum ACETYPE { ACCESS_ALLOWED_ACE_TYPE = 0, ACCESS_DENIED_ACE_TYPE = 1 }
	}

	/// <summary>
	/// With no command the share list is returned; an unrecognised command leaves doc null, so
	/// nothing is written.
	/// </summary>
	public override void DoGet(object oSender, EventArgs oEvent)
	{
		string command = Request.QueryString["command"];
		MobileAdminDocument	doc = null;
		if (command != null)
		{
			switch (command)
			{
				case CMD_VIEWSHARE			: doc = ViewShare(); break;
				case CMD_NEW				: doc = NewShare(); break;
				case CMD_PERMISSIONS		: doc = DisplaySharePermissions(); break;
				case CMD_TRUSTEE			: doc = DisplayTrusteePermissions(); break;
				case CMD_ADDTRUSTEETYPE		: doc = DisplayAddTrusteeType(); break;
				case CMD_ADDTRUSTEE			: doc = DisplayAddTrustee(); break;
			}
		}
		else 
		{
			doc = ListShares();
		}
		// A handler that swallowed a WMIPageException also returns null, which leaves the response
		// body empty.
		if (doc != null)
		{
			doc.WriteResponse(Response);
		}
	}
	
	/// <summary>
	/// The posted field is checked before the query command because buttons post to URLs of other
	/// pages. Stop Sharing, for example, posts command=stop to the view-share URL, and without this
	/// check it would fall through to SaveChanges.
	/// </summary>
	public override void	DoPost(object oSender, EventArgs oEvent)
	{
		string	command = Request.QueryString["command"];
		string	action = Request.Form["command"];
		string	strShare = Request.QueryString["share"];
		// Set before any branch writes, so every POST reply goes out as XML.
		Response.ContentType = "text/xml";

		// A posted command other than stop or remove does nothing and returns an empty body.
		if ( action != null ) 
		{
			if ( action == "stop" )
			{
				DeleteShare(strShare);
			}
			else if ( action == "remove" )
			{
				DeleteTrustee();
			}
		}
		else 
		{
			if ( command == CMD_NEW )
			{
				CreateShare();
			}
			else if ( command == CMD_ADDTRUSTEETYPE )
			{
				// When the Search Name field is present, the submission comes from the
				// trustee-type form and runs a search. Without it, the post is taken as a
				// selection, and AddTrustee adds the chosen trustee.
				if ( Request.Form[GetLocalString("Search Name")] == null )
				{
					AddTrustee();
				}
				else 
				{
					DisplayAddTrustee().WriteResponse(Response);
				}
			}
			else if ( command == CMD_TRUSTEE ) 
			{
				SaveTrusteePermissions();
			}
			else	
			{
				// Any other or missing query command saves Description and Maximum Users for the
				// share, which is how the view-share form's Save is handled.
				SaveChanges(strShare);
			}
		}
	}
	
	public Shares(WMIPage basePage) : base(basePage)
	{
	}

	public Shares()
	{
	}

	/// <summary>
	/// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
	/// doubled again: O'Brien\x becomes O\'Brien\\x. A null value stays null, and concatenating it
	/// into a query gives Name=''.
	/// </summary>
	private static string EscapeWql(string value)
	{
		if ( value == null )
		{
			return null;
		}
		return value.Replace("\\", "\\\\").Replace("'", "\\'");
	}

	/// <summary>
	/// Without drive and path every share of the listed types is shown; with them, only shares
	/// whose Path equals drive+path. The Type condition limits rows to four type codes.
	/// </summary>
	public XmlDocumentBase		ListShares()
	{
		string strDrive = Request.QueryString["drive"];
		string strPath = null;
		if ( strDrive != null )
		{
			strPath = strDrive + Request.QueryString["path"];
		}
		string strQuery = "select Name, Path from Win32_Share where (Type=0 or Type=2147483648 or Type=3 or Type=2147483651)";

		if ( strPath != null )
		{
			// One trailing backslash is removed before the comparison, for example C:\Data\
			// becomes C:\Data and C:\ becomes C:.
			if ( strPath.EndsWith("\\") )
			{
				strPath = strPath.Substring(0, strPath.Length - 1);
			}
			strQuery = strQuery + " and Path='" + EscapeWql(strPath) + "'";
		}

		ManagementObjectCollection coll = GetManagementObjectSet(strQuery);
		// The localised title has the path appended and is then used as the format string, so
		// ServerName fills any {0} it contains; with no path only a trailing space is added.
		XmlList	list = new XmlList(string.Format(GetLocalString("Shares Title") + " " + strPath, this.ServerName ), true);
		foreach ( ManagementObject share in coll )
		{
			// Each row shows "Name - Path" and links to the view page for that share name.
			list.AddItem(share["Name"].ToString() + " - " + share["Path"].ToString(),
						CreateUrl("share", (string)share["Name"], "command", CMD_VIEWSHARE), "shrs.png");
		}
		// With a folder filter, the New Share and Back links keep drive and path so the new-share
		// form starts on that folder.
		if ( strPath == null )
		{
			list.AddLink(GetLocalString("New Share"), CreateUrl("command", CMD_NEW));
			list.AddLink(GetLocalString("Back"), this.ServerHomePage, "cancel");
		}
		else 
		{
			list.AddLink(GetLocalString("New Share"), CreateUrl("drive", Request.QueryString["drive"], "path", Request.QueryString["path"], "command", CMD_NEW));
			list.AddLink(GetLocalString("Back"), CreateUrl("drive", Request.QueryString["drive"], "path", Request.QueryString["path"]), "cancel");
		}

		return (list);
	}


	/// <summary>
	/// When drive is given, the folder appears as a fixed label instead of a field, so the post has
	/// no Folder value and CreateShare rebuilds it from the drive and path query values.
	/// </summary>
	public XmlDocumentBase		NewShare()
	{
		XmlForm	form = new XmlForm( GetLocalString("Create Shared Folder"));
		form.AddLabel( GetLocalString("Computer"), ServerName );

		string strFolder = "";
		string strDrive = Request.QueryString["drive"];
		if ( strDrive != null ) 
		{
			strFolder = strDrive + Request.QueryString["path"];
			form.AddLabel(GetLocalString("Folder"), strFolder);
		}
		else 
		{
			form.AddTextfield(GetLocalString("Folder"), "", true);
		}

		// Form fields are keyed by localised labels, and CreateShare and SaveChanges read
		// Request.Form with the same GetLocalString keys, so a label and its read must stay
		// identical.
		form.AddTextfield(GetLocalString("Share Name"), "", true);
		form.AddTextfield(GetLocalString("Description"), "", false);
		form.AddNumeric(GetLocalString("Maximum Users"), "", false);
		form.AddLink( GetLocalString("Back"), this.ServiceHomePage, "cancel");
		form.AddSubmit(GetLocalString("Save"));

		return (form);
	}

	/// <summary>
	/// Calls the static Win32_Share.Create with positional arguments: path, name, type, maximum
	/// users, description. The returned code decides between a success popup that opens the new
	/// share and a generic failure popup.
	/// </summary>
	public void 			CreateShare()
	{
		// Class handle with a one-minute timeout; the same options are used wherever Win32_Share
		// or Win32_SecurityDescriptor is opened here.
		ManagementClass  clsShare = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_Share"), new ObjectGetOptions(null, new System.TimeSpan(0, 1, 0), true));

		object[] inParams = new Object[5];
		// Add the input parameters.
		inParams[0] = Request.Form[GetLocalString("Folder")];
		if ( inParams[0] == null) 
		{
			inParams[0] = Request.QueryString["drive"] + Request.QueryString["path"];
		}
		inParams[1] = Request.Form[GetLocalString("Share Name")];
		// 0 is the disk-tree type, the same value ViewShare checks before offering permissions.
		inParams[2] = 0; // Share Type

		string	strMaxUsers = Request.Form[GetLocalString("Maximum Users")];
		try 
		{
			// A blank or non-numeric entry makes uint.Parse throw, and null is passed instead. For
			// example "10" becomes 10 and "" becomes null.
			inParams[3] = uint.Parse(strMaxUsers);
		}
		catch (Exception)
		{
			inParams[3] = null ;
		}
		inParams[4] = Request.Form[GetLocalString("Description")];

		// InvokeMethod with an argument array returns the WMI method's return value; 0 means
		// success, and any other code shows only the generic failure text.
		object retVal = clsShare.InvokeMethod("Create", inParams);
		XmlPopup popup = null;
		uint	result = (uint) retVal;
		if ( result == 0 ) 
		{
			LogAudit( "Created new share : " + (string)inParams[1] );
			popup = new XmlPopup(GetLocalString("Share Created"),
				CreateUrl("share", (string)inParams[1], 
				"command", CMD_VIEWSHARE));
			 // Clears the cached service home page so the next list includes the new share.
			 popup.AddClearCache(ServiceHomePage);
		}
		else 
		{
			popup = new XmlPopup(GetLocalString("Create Failure"));
		}
		Response.Write(popup.ToString());
	}


	/// <summary>
	/// Deletes the share whose name is in the query and returns a popup pointing back to the
	/// service home page, clearing its cache on success.
	/// </summary>
	private void DeleteShare(string strShare)
	{
		ManagementObject share = GetManagementObject("select * from Win32_Share where Name='" + EscapeWql(strShare) + "'");
		object retVal = share.InvokeMethod("Delete", null);
		XmlPopup popup = null;
		uint	result = (uint) retVal;
		if ( result == 0 ) 
		{
			LogAudit( "Deleted share : " + strShare );
			popup = new XmlPopup(GetLocalString("Share Deleted"), ServiceHomePage);
			popup.AddClearCache(ServiceHomePage);
		}
		else 
		{
			popup = new XmlPopup(GetLocalString("Delete Failure"));
		}
		Response.Write(popup.ToString());
	}


	/// <summary>
	/// Updates only Maximum Users and Description through SetShareInfo; a blank or non-numeric
	/// maximum is passed as null, just as in CreateShare.
	/// </summary>
	private void SaveChanges(string strShare)
	{
		ManagementObject share = GetManagementObject("select * from Win32_Share where Name='" + EscapeWql(strShare) + "'");

		object[] inParams = new Object[2];
		
		string	strMaxUsers = Request.Form[GetLocalString("Maximum Users")];
		try 
		{
			inParams[0] = uint.Parse(strMaxUsers);
		}
		catch (Exception)
		{
			inParams[0] = null ;
		}

		inParams[1] = Request.Form[GetLocalString("Description")];


		object retVal = share.InvokeMethod("SetShareInfo", inParams);
		XmlPopup popup = null;
		uint	result = (uint) retVal;
		if ( result == 0 ) 
		{
			LogAudit( "Edited share : " + strShare );

			popup = new XmlPopup(GetLocalString("Changes Saved"), CreateUrl("share", strShare, "command", CMD_VIEWSHARE));
			// The view page for this share is cleared from the cache so reopening it shows the
			// saved values.
			popup.AddClearCache( CreateUrl("share", strShare, "command", CMD_VIEWSHARE));
		}
		else 
		{
			popup = new XmlPopup(GetLocalString("Save Failed"));
		}
		Response.Write(popup.ToString());
	}

	/// <summary>
	/// Builds the edit form for one share. Convert.ToString turns a null Description into "", and a
	/// null MaximumAllowed shows as an empty field.
	/// </summary>
	private XmlDocumentBase		ViewShare()
	{
		string	strShare = Request.QueryString["share"];
		ManagementObject share = GetManagementObject("select * from Win32_Share where Name='" + EscapeWql(strShare) + "'");
		XmlForm	form = new XmlForm("Share '" + strShare + "'");
		form.AddLabel(GetLocalString("Share Name"), share["Name"].ToString());

		form.AddLabel(GetLocalString("Path"), share["Path"].ToString());

		form.AddTextfield(GetLocalString("Description"), Convert.ToString(share["Description"]), false);
		object objUsers = share["MaximumAllowed"];
		form.AddNumeric(GetLocalString("Maximum Users"), objUsers == null ? "" : objUsers.ToString() , false);
		// Posts command=stop in the body to the view URL, which DoPost routes to DeleteShare after
		// the confirmation text.
		form.AddPost(GetLocalString("Stop Sharing"), CreateUrl("share", strShare, "command", CMD_VIEWSHARE), "command=stop", "Are you sure you want to stop sharing '" + strShare + "' ?" );
		form.AddSubmit(GetLocalString("Save"));
		if ( ((uint)share["Type"]) == (uint)Share.STYPE.STYPE_DISKTREE )
		{
			form.AddLink(GetLocalString("Permissions"), CreateUrl("share", strShare, "command", CMD_PERMISSIONS));
		}
		form.AddLink(GetLocalString("Back"), this.ServiceHomePage, "cancel");
		return (form);
	}

	// Display the list of trusted ACEs
	private XmlDocumentBase		DisplaySharePermissions()
	{
		try 
		{
			string	strShare = Request.QueryString["share"];
			ManagementObject share = GetManagementObject("select * from Win32_Share where Name='" + EscapeWql(strShare) + "'");

			XmlTable	table = new XmlTable(string.Format(GetLocalString("Permissions Title"), strShare), 0, 2, "80,80", true, true, Request, 40, null);

			ManagementObject securitySetting = null;
			// When the share has no related security setting, the share is deleted and recreated
			// with an explicit descriptor. That descriptor holds one allow ACE for the fixed SID
			// 'S-1-1-0' with the full mask, inheritable by containers and objects.
			IEnumerator enumerator = share.GetRelated("Win32_LogicalShareSecuritySetting").GetEnumerator();
			if ( !enumerator.MoveNext() )
			{
				// resend the Create to get the security setting
				string strPath = (string) share["Path"];
				// Every property needed by Create is copied to locals before Delete, because the
				// share object cannot supply them afterwards.
				string strName = (string) share["Name"];
				uint   strType = (uint) share["Type"];
				uint	iMaxAllowed = 0;
				object objMaxAllowed = share["MaximumAllowed"];
				if ( objMaxAllowed != null ) 
				{
					iMaxAllowed = (uint) objMaxAllowed;
				}
				string strDescription = (string )share["Description"];

				share.InvokeMethod("Delete", null);
				ManagementObject	clsSD = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_SecurityDescriptor"), new ObjectGetOptions(null, new System.TimeSpan(0, 1, 0), true)).CreateInstance();
				clsSD["ControlFlags"] = (int) (SecurityDescriptor.SDFLAGS.SHARE_DACL | SecurityDescriptor.SDFLAGS.DACL_PRESENT);
				ManagementObject clsACE = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_ACE"), null).CreateInstance();
				clsACE["AccessMask"] = PERMISSIONS_FULL;
				clsACE["AceFlags"] = (int)(ACE.ACEFLAGS.CONTAINER_INHERIT_ACE | ACE.ACEFLAGS.OBJECT_INHERIT_ACE);
				clsACE["AceType"] = (int)ACE.ACETYPE.ACCESS_ALLOWED_ACE_TYPE;
				ManagementObject clsTrustee = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_Trustee"), null).CreateInstance();
				// Win32_SID is opened by its SID string, and its binary form is copied into the
				// trustee, which identifies the account by those bytes.
				ManagementObject sid = new ManagementObject(this.GetServerScope(), new ManagementPath("Win32_SID.SID='S-1-1-0'"), null);
				clsTrustee["SID"] = (byte[]) sid["BinaryRepresentation"];
				clsACE["Trustee"] = clsTrustee;
				ManagementBaseObject[] dacl = new ManagementBaseObject[] { clsACE };
				clsSD["DACL"] = dacl;

				// Create takes, in order, Path, Name, Type, MaximumAllowed, Description, Password
				// and Access; the last slot carries the new descriptor.
				object[] inParams = new Object[7];
				inParams[0] = strPath; // Path
				inParams[1] = strName; // Name
				inParams[2] = strType; // Type
				// An unset maximum stays null instead of becoming 0, so the recreated share keeps
				// the same limit setting.
				inParams[3] = (objMaxAllowed == null ? null : (object)iMaxAllowed ); // MaxAllowed
				inParams[4] = strDescription;
				inParams[5] = null; // Password
				inParams[6] = clsSD;
				ManagementClass	clsShare = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_Share"), new ObjectGetOptions(null, new System.TimeSpan(0, 1, 0), true)); 
				clsShare.InvokeMethod("Create", inParams);

				// The related setting is looked up again on the same share object, and its first
				// entry is used below.
				enumerator = share.GetRelated("Win32_LogicalShareSecuritySetting").GetEnumerator();
				enumerator.MoveNext();
			}
			// Only the first related security setting is read.
			securitySetting = (ManagementObject) enumerator.Current;
			System.Console.WriteLine("SecuritySetting {0}", securitySetting);
			ManagementBaseObject outParams = securitySetting.InvokeMethod("GetSecurityDescriptor",  null, null);
			ManagementBaseObject descriptor = (ManagementBaseObject)outParams["Descriptor"];
			ManagementBaseObject[] dacl2 = (ManagementBaseObject[]) descriptor["DACL"];
			// A null DACL produces a table with no rows but still offers Remove, Back and Add.
			if ( dacl2 != null ) 
			{
				foreach ( ManagementBaseObject ace in dacl2 ) 
				{
					ManagementBaseObject trustee = (ManagementBaseObject) ace["Trustee"];
					string domain = (string) trustee["Domain"];
					uint type = (uint) ace["AceType"];
					// The row link carries trustee name, domain and numeric ACE type;
					// DisplayTrusteePermissions, SaveTrusteePermissions and DeleteTrustee match an
					// ACE by these three values.
					string strLink = CreateUrl(new string[] { "share", "tname", "tdomain", "type", "command" },
								new string[] { strShare, (string) trustee["Name"], domain, type.ToString(), CMD_TRUSTEE });
					if ( type == (uint)ACE.ACETYPE.ACCESS_ALLOWED_ACE_TYPE  ) 
					{
						table.AddRow( new string[] { (string) trustee["Name"] , GetLocalString("FileBrowser.Allow") }, strLink, false);
					}
					else if ( type == (uint)ACE.ACETYPE.ACCESS_DENIED_ACE_TYPE )
					{
						table.AddRow( new string[] { (string) trustee["Name"] , GetLocalString("FileBrowser.Deny") }, strLink, false);
					}
				}
			}
			// DeleteTrustee reads the trustee from the query string of the request, not from the
			// posted body.
			table.AddPost(GetLocalString("Remove"), null, "command=remove", 
					"Are you sure you want to delete this permission entry?");
			table.AddLink(GetLocalString("Back"), CreateUrl("share", strShare, "command", CMD_VIEWSHARE), "cancel");
			table.AddLink(GetLocalString("Add"), CreateUrl("share", strShare, "command", CMD_ADDTRUSTEETYPE));
			return table;
		}
		catch (WMIPageException)
		{
		}
		// Reached only after a WMIPageException, so the caller writes nothing.
		return null;
	}

	// Display the trustee permissions
	private XmlDocumentBase	DisplayTrusteePermissions()
	{
		// Shows the Full Control, Change and Read checkboxes for the first ACE whose trustee name,
		// domain and ACE type all equal the query values.
		try
		{
			string	strShare = Request.QueryString["share"];
			string	strTrusteeName = Request.QueryString["tname"];
			string  strTrusteeDomain = Request.QueryString["tdomain"];
			// A missing or non-numeric type makes uint.Parse throw an exception that the
			// WMIPageException handler does not catch.
			uint	iAceType = uint.Parse(Request.QueryString["type"]);
			ManagementObject share = GetManagementObject("select * from Win32_Share where Name = '" + EscapeWql(strShare) + "'");
			XmlForm	form = new XmlForm(string.Format(GetLocalString("FileBrowser.Permission Entry Title"), strShare));
			form.AddLabel(GetLocalString("FileBrowser.Trustee Name"), strTrusteeName);
			if ( iAceType == (uint)ACE.ACETYPE.ACCESS_ALLOWED_ACE_TYPE )
			{
				form.AddLabel(GetLocalString("FileBrowser.Allow Title"));
			}
			else if (iAceType == (uint)ACE.ACETYPE.ACCESS_DENIED_ACE_TYPE )
			{
				form.AddLabel(GetLocalString("FileBrowser.Deny Title"));
			}
			bool	bFound = false;
			foreach ( ManagementObject securitySetting in share.GetRelated("Win32_LogicalShareSecuritySetting") )
			{
				ManagementBaseObject outParams = securitySetting.InvokeMethod("GetSecurityDescriptor",  null, null);
				ManagementBaseObject descriptor = (ManagementBaseObject)outParams["Descriptor"];
				ManagementBaseObject[] dacl = (ManagementBaseObject[]) descriptor["DACL"];
				foreach ( ManagementBaseObject ace in dacl ) 
				{
					ManagementBaseObject trustee = (ManagementBaseObject) ace["Trustee"];
					// Strings are compared with ==, so a null domain in the query matches a null
					// Domain on the trustee.
					if ( (string) trustee["Name"] == strTrusteeName &&
						 iAceType == (uint) ace["AceType"] &&
						 (string) trustee["Domain"] == strTrusteeDomain ) 
					{
						uint accessMask = (uint) ace["AccessMask"];
						// Each box is ticked only when all bits of its constant are set in the ACE
						// mask, so one mask can tick more than one box.
						form.AddCheckbox( GetLocalString("Full Control"), (accessMask & PERMISSIONS_FULL) == PERMISSIONS_FULL );
						form.AddCheckbox( GetLocalString("Change"), (accessMask & PERMISSIONS_CHANGE) == PERMISSIONS_CHANGE);
						form.AddCheckbox( GetLocalString("Read"),	(accessMask & PERMISSIONS_READ) == PERMISSIONS_READ);
						bFound = true;
						break;
					}
				}
				// Stops after the first matching ACE, even if other settings or ACEs would also
				// match.
				if ( bFound )
				{
					break;
				}
			}
			// With no match all three boxes are unticked, and saving them gives GetAccessMask a
			// result of 0.
			if ( !bFound ) 
			{
				form.AddCheckbox( GetLocalString("Full Control"),	false);
				form.AddCheckbox( GetLocalString("Change"),			false);
				form.AddCheckbox( GetLocalString("Read"),			false);
			}
			form.AddSubmit(GetLocalString("Save"));
			form.AddLink(GetLocalString("Back"), CreateUrl("share", strShare, "command", CMD_PERMISSIONS), "cancel");
			return form;
		}
		catch (WMIPageException)
		{
		}
		return null;
	}

	//
	// Add a new trustee to this ACL
	//
	private void		AddTrustee()
	{
		string	strShare = Request.QueryString["share"];
		string	strSelection = Request.Form[GetLocalString("Add Trustee Title")];
		string[] tokens = strSelection.Split(',');
		MobileAdminDocument doc = DoAddTrustee(strShare, tokens[0], tokens[1]);
		if ( doc != null )
		{
			doc.WriteResponse(Response);
		}
	}

	/// <summary>
	/// Appends one ACE for the given SID and type to the first security setting's DACL and writes
	/// it back. The result is a multipart reply holding a popup and the refreshed permissions
	/// table. If the trustee already has an ACE of that type, nothing is written, and the result
	/// still reads as success.
	/// </summary>
	private MobileAdminDocument	DoAddTrustee(string strShare, string strSID, string type)
	{
		try 
		{
			ManagementObject share = GetManagementObject("select * from Win32_Share where Name='" + EscapeWql(strShare) + "'");

			foreach ( ManagementObject securitySetting in share.GetRelated("Win32_LogicalShareSecuritySetting") )
			{
				ManagementBaseObject outParams = securitySetting.InvokeMethod("GetSecurityDescriptor",  null, null);
				ManagementBaseObject descriptor = (ManagementBaseObject)outParams["Descriptor"];
				ManagementBaseObject[] dacl = (ManagementBaseObject[]) descriptor["DACL"];

				// insert the new ACE
				ManagementBaseObject[] newdacl = new ManagementBaseObject[dacl.Length + 1];
				int j = 0;
				// The SID is escaped before being placed in the WMI object path, as it is for WQL
				// queries.
				ManagementObject sid = new ManagementObject(this.GetServerScope(), new ManagementPath("Win32_SID.SID='" + EscapeWql(strSID) + "'"), null);
				ManagementObject clsTrustee = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_Trustee"), null).CreateInstance();
				clsTrustee["SID"] = (byte[]) sid["BinaryRepresentation"];
				ManagementObject clsACE = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_ACE"), null).CreateInstance();
				clsACE["Trustee"] = clsTrustee;
				// The new ACE gets only a trustee and an AceType; no AccessMask is set here.
				clsACE["AceType"] = int.Parse(type);
					
				bool bFound = false;
				foreach ( ManagementBaseObject ace in dacl ) 
				{
					// Every existing ACE is copied until a duplicate is found, so without a match
					// j ends at dacl.Length, the last free slot.
					newdacl[j++] = ace;

					// attempt to find the trustee within the correct ACE
					if ( ace["AceType"].ToString() == Request.QueryString["type"]  ) /* allowed or denied does match */
					{
						ManagementBaseObject trustee = (ManagementBaseObject) ace["Trustee"];
						if ( ((System.String)trustee["SIDString"])  == strSID ) 
						{
							bFound = true;
							break;
						}
					}
				}
				uint result = 0;
				if ( !bFound )
				{
					newdacl[j] = clsACE;
					descriptor["DACL"] = newdacl;
					descriptor["ControlFlags"] = (int) (SecurityDescriptor.SDFLAGS.DACL_PRESENT | SecurityDescriptor.SDFLAGS.SHARE_DACL);
					// ControlFlags are rewritten so the stored descriptor keeps the DACL-present
					// and share flags.
					result = (uint) securitySetting.InvokeMethod("SetSecurityDescriptor", new Object [] { descriptor } );
				}
				if ( result == 0 )
				{
					LogAudit("Added new trustee to ACL for '{0}'", strShare);
					XmlDocumentBase popup = new XmlPopup(GetLocalString("FileBrowser.Trustee Add Success"), CreateUrl("share", strShare, "command", CMD_PERMISSIONS));
					MultipartDocument	multi = new MultipartDocument();
					multi.AddDocument(popup, "text/xml", null);
					// DisplaySharePermissions reads "share" from the current request's query, so
					// the refreshed table is for the same share.
					multi.AddDocument(DisplaySharePermissions(), "text/xml", CreateUrl("share", strShare, "command", CMD_PERMISSIONS));
					return multi;
				}
				else
				{
					// The code is appended to the localised text and also passed as {0}, so a
					// format placeholder shows it a second time.
					XmlPopup popup = new XmlPopup(string.Format(GetLocalString("FileBrowser.Trustee Add Failure") + " " + result, result));
					return popup;
				}
			}
		}
		catch (WMIPageException)
		{
		}
		// Also reached when the share has no related security setting, because the return happens
		// inside the loop.
		return null;
	}

	/// <summary>
	/// The Look In choice has value "---" for the local server or the domain controller's name.
	/// DisplayAddTrustee maps "---" to a null server, and when GetDomain returns null only labels
	/// are shown.
	/// </summary>
	private XmlDocumentBase DisplayAddTrusteeType()
	{
			string	strShare = Request.QueryString["share"];
			XmlForm	form = new XmlForm(string.Format(GetLocalString("Add Trustee Type Title"), strShare));
			form.AddSelect(GetLocalString("Trustee Type"), new string[] { GetLocalString("Allow"), GetLocalString("Deny") });
			form.AddTextfield(GetLocalString("Search Name"), "", false);
			string domain = GetDomain(); // dns domain
			if ( domain != null ) 
			{
				form.AddSelect(GetLocalString("Look In"), new string[] { ServerName, GetDomain() }, new string[] { "---", GetDomainController() });
			}
			else 
			{
				form.AddLabel(GetLocalString("Look In"));
				form.AddLabel(ServerName);
			}
			form.AddSubmit(GetLocalString("Add Entry"));
			form.AddLink(GetLocalString("Back"), CreateUrl("share", strShare, "command", CMD_PERMISSIONS), "cancel");
			return form;
	}


	/// <summary>
	/// Each value is read from the posted form first and the query second. This lets both the first
	/// search post and later list-page URLs work, since those carry type, search and container in
	/// the query.
	/// </summary>
	private MobileAdminDocument 	DisplayAddTrustee()
	{
			string	strShare = Request.QueryString["share"];
			string strPath = Request.QueryString["path"];
			string strSearch = Request.Form[GetLocalString("Search Name")];
			if ( strSearch == null )
			{
				strSearch = Request.QueryString["search"];
			}
			string  strContainer = Request.Form[GetLocalString("Look In")];
			if ( strContainer == null )
			{
				strContainer = Request.QueryString["container"];
			}
			if ( strContainer == null )
			{
				strContainer = "---";
			}
			string strServer = null;
			// "---" stands for the local server, so strServer stays null and ListTrustees gets
			// null.
			if ( strContainer != "---" )
			{
				strServer = strContainer;
			}
			int iType = (int) 0;
			string	strTrusteeType = Request.Form[GetLocalString("Trustee Type")];
			if ( strTrusteeType == null ) 
			{
				strTrusteeType = Request.QueryString["type"];
			}
			// The trustee type travels as localised Allow or Deny text; any other text, including
			// null, leaves iType at 0, the allow type.
			if ( strTrusteeType == GetLocalString("Allow") ) 
			{
				iType = (int) ACE.ACETYPE.ACCESS_ALLOWED_ACE_TYPE;
			}
			else if ( strTrusteeType == GetLocalString("Deny") ) 
			{
				iType = (int) ACE.ACETYPE.ACCESS_DENIED_ACE_TYPE;
			}

			// The list's own URL carries type, search and container so its further pages can
			// repeat this search.
			XmlList list = new XmlList( string.Format(GetLocalString("Add Trustee Title"), strShare), true, Request, 40, false, CreateUrl("type", strTrusteeType, "share", strShare, "search", strSearch, "container", strContainer, 
				"command", CMD_ADDTRUSTEE));
			bool err;
			bool	bRedirect = false;
			TrusteeList	trusteeList = new TrusteeList(this);
			// ListTrustees fills the list and records the SID of the last item in lastAddedSID;
			// the path returned through strPath is not used afterwards.
			trusteeList.ListTrustees(strServer, strSearch, iType, list, out err,  out bRedirect, out strPath);
			if ( list.Empty )
			{
				XmlPopup popup = new XmlPopup(GetLocalString("Trustee Search Empty"), CreateUrl("share", strShare, "command", CMD_ADDTRUSTEETYPE));
				return popup;
			}
			// A single result is added at once, using the SID recorded by ListTrustees, without
			// asking the user to choose.
			if ( list.Count == 1 ) // only 1 - or already redirected
			{
				// try to find the trustee
				return DoAddTrustee(strShare, trusteeList.lastAddedSID, iType.ToString());
			}

			list.AddLink( GetLocalString("Back"), CreateUrl("share", strShare, "command", CMD_ADDTRUSTEETYPE), "cancel");
			list.AddSubmit("Add");
			return list;
	}


	/// <summary>
	/// Removes the ACE matching the query's trustee name, domain and type from each related
	/// security setting. Success writes a multipart reply with a popup and the refreshed table and
	/// returns; otherwise a failure popup is written and the reason is audited.
	/// </summary>
	private void DeleteTrustee()
	{
		try 
		{
			string	strShare = Request.QueryString["share"];
			string	strTrusteeName = Request.QueryString["tname"];
			string  strTrusteeDomain = Request.QueryString["tdomain"];
			uint	iAceType = uint.Parse(Request.QueryString["type"]);
			ManagementObject share = GetManagementObject("select * from Win32_Share where Name='" + EscapeWql(strShare) + "'");
			string error = "";
			foreach ( ManagementObject securitySetting in share.GetRelated("Win32_LogicalShareSecuritySetting") )
			{
				ManagementBaseObject outParams = securitySetting.InvokeMethod("GetSecurityDescriptor",  null, null);
				ManagementBaseObject descriptor = (ManagementBaseObject)outParams["Descriptor"];
				ManagementBaseObject[] dacl = (ManagementBaseObject[]) descriptor["DACL"];
				// Sized for removing exactly one ACE; a DACL with one matching ACE fills it
				// exactly.
				ManagementBaseObject[] newdacl = new ManagementBaseObject [ dacl.Length - 1 ];
				int	j = 0;
				try
				{
					foreach ( ManagementBaseObject ace in dacl ) 
					{
						ManagementBaseObject trustee = (ManagementBaseObject) ace["Trustee"];

						// ignore this ACE
						if ( !trustee["Name"].Equals(strTrusteeName)  ||
							 iAceType != (uint) ace["AceType"]  ||
							 (string) trustee["Domain"] != strTrusteeDomain) 
						{
							newdacl[j++] = ace;
						}
					}
					
					descriptor["DACL"] = newdacl;
					descriptor["ControlFlags"] = (int) (SecurityDescriptor.SDFLAGS.DACL_PRESENT | SecurityDescriptor.SDFLAGS.SHARE_DACL);
					uint result = (uint) securitySetting.InvokeMethod("SetSecurityDescriptor", new Object [] { descriptor } );
					if ( result == 0 )
					{
						LogAudit( "Removed trustee from ACL for share '{0}'", strShare);
						XmlDocumentBase deletedPopup = new XmlPopup(GetLocalString("FileBrowser.Trustee Delete Success"));
						MultipartDocument	multi = new MultipartDocument();
						multi.AddDocument(deletedPopup, "text/xml", null);
						multi.AddDocument(DisplaySharePermissions(), "text/xml", CreateUrl("share", strShare, "command", CMD_PERMISSIONS));
						multi.WriteResponse(Response);
						return;
					}
					else
					{
						error="Code: " + result;
					}
				} 
				catch (Exception e) when (e is NullReferenceException || e is IndexOutOfRangeException)
				{
					// every ACE kept: one more than the new list holds
					error = "Trustee '"+ strTrusteeName + "' could not be found";
				}
				XmlPopup	popup = new XmlPopup(GetLocalString("FileBrowser.Trustee Delete Failure"));
				LogAudit("Trustee Delete Failure - " + error);
				popup.WriteResponse(Response);
			}
		}
		catch (WMIPageException)
		{
		}
	}

	/// <summary>
	/// Builds the mask by OR-ing the constant of each checkbox posted as "true". For example,
	/// Change and Read ticked gives PERMISSIONS_CHANGE | PERMISSIONS_READ, and none ticked gives 0.
	/// </summary>
	private uint	GetAccessMask()
	{
		uint	accessMask = 0;
		if ( Request.Form[GetLocalString("Full Control")] == "true" )
		{
			accessMask = accessMask | PERMISSIONS_FULL;
		}
		if ( Request.Form[GetLocalString("Change")] == "true" )
		{
			accessMask = accessMask | PERMISSIONS_CHANGE;
		}
		if ( Request.Form[GetLocalString("Read")] == "true" )
		{
			accessMask = accessMask | PERMISSIONS_READ;
		}
		return accessMask;
	}

	/// <summary>
	/// Writes the mask from GetAccessMask onto the trustee's ACE in the first related security
	/// setting and replies with the refreshed trustee page. When no setting exists, a setting and a
	/// one-ACE descriptor are created instead.
	/// </summary>
	private void	SaveTrusteePermissions()
	{
		try 
		{
			string	strShare = Request.QueryString["share"];
			string	strTrusteeName = Request.QueryString["tname"];
			string  strTrusteeDomain = Request.QueryString["tdomain"];
			uint	iAceType = uint.Parse(Request.QueryString["type"]);
			ManagementObject share = GetManagementObject("select * from Win32_Share where Name='" + EscapeWql(strShare) + "'");
			uint result = 0;
			IEnumerator enumerator = share.GetRelated("Win32_LogicalShareSecuritySetting").GetEnumerator();
			if ( enumerator.MoveNext() )
			{
				ManagementObject securitySetting = (ManagementObject) enumerator.Current;
				ManagementBaseObject outParams = securitySetting.InvokeMethod("GetSecurityDescriptor",  null, null);
				ManagementBaseObject descriptor = (ManagementBaseObject)outParams["Descriptor"];
				ManagementBaseObject[] dacl = (ManagementBaseObject[]) descriptor["DACL"];
				foreach ( ManagementBaseObject ace in dacl ) 
				{
					ManagementBaseObject trustee = (ManagementBaseObject) ace["Trustee"];

					// attempt to find the trustee within the correct ACE
					if ( trustee["Name"].Equals(strTrusteeName) &&
							iAceType == (uint) ace["AceType"] ) 
					{
						// A match needs both domains null, or the query domain equal to the
						// trustee's Domain.
						if ( ( trustee["Domain"] == null && strTrusteeDomain == null ) ||
							 (strTrusteeDomain.Equals(trustee["Domain"])) ) 
						{
							// Every ACE matching name, type and domain is updated, not only the
							// first, and the whole DACL array is then written back.
							ace["AccessMask"] = GetAccessMask();
						}
					}
				}
				descriptor["DACL"] = dacl;
				result = (uint) securitySetting.InvokeMethod("SetSecurityDescriptor", new Object [] { descriptor } );
			}
			else 
			{
				ObjectGetOptions opts = new ObjectGetOptions();
				opts.Timeout = new System.TimeSpan(0,1,0 );
				ManagementClass clsShareSecuritySetting = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_LogicalShareSecuritySetting"), opts); 

				ManagementObject instance = clsShareSecuritySetting.CreateInstance();
				instance["Name"] = share["Name"];
				PutOptions putOptions = new PutOptions();
				// CreateOnly makes Put fail rather than overwrite when a setting of that name
				// already exists.
				putOptions.Type = PutType.CreateOnly;
				putOptions.Timeout = new System.TimeSpan(0, 1, 0); 
				instance.Put(putOptions);

				ManagementClass clsSD = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_SecurityDescriptor"), opts); 
				ManagementObject securityDescriptor = clsSD.CreateInstance();

				ManagementClass clsACE = new ManagementClass(this.GetServerScope(), new ManagementPath("Win32_ACE"), opts); 
				clsACE["AccessMask"] = GetAccessMask();
				clsACE["AceType"] = iAceType;

				ManagementBaseObject[] dacl = new ManagementBaseObject[] { clsACE };
				securityDescriptor["DACL"] = dacl;
				result = (uint) instance.InvokeMethod("SetSecurityDescriptor", new Object [] { securityDescriptor } );
			}

			if ( result == 0 )
			{
				LogAudit("Edited permissions for '{0}' on share '{1}'", strTrusteeName, strShare);
				XmlDocumentBase popup = new XmlPopup(GetLocalString("FileBrowser.Trustee Save Success"));
				MultipartDocument	multi = new MultipartDocument();
				multi.AddDocument(popup, "text/xml", null);
				// DisplayTrusteePermissions reads share, tname, tdomain and type from the current
				// request's query, and the URL uses the same five keys as the row link in
				// DisplaySharePermissions.
				multi.AddDocument(DisplayTrusteePermissions(), "text/xml", CreateUrl(new string[] { "share", "tname", "tdomain", "type", "command" },
									new string[] { strShare, strTrusteeName, strTrusteeDomain, iAceType.ToString(), CMD_TRUSTEE }));
				multi.WriteResponse(Response);
			}
			else
			{
				XmlPopup	popup = new XmlPopup(string.Format(GetLocalString("FileBrowser.Trustee Save Error"), result));
				popup.WriteResponse(Response);
			}
		}
		catch (WMIPageException)
		{
		}
	}

}
}
