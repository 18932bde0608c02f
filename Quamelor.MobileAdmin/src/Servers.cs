 using System;
 using System.DirectoryServices;
 using System.IO;
 using System.Runtime.InteropServices;
 using System.Web;
 using System.Web.Caching;
 using System.Web.Configuration;
 using System.Web.Security;
 using System.Collections;
 using Quamelor.CommonServices;
 namespace Quamelor.MobileAdmin {
   public class Servers : BasePage {
     private const int RESOURCE_CONNECTED = 0x00000001;
     private const int RESOURCE_GLOBALNET = 0x00000002;
     private const int RESOURCE_REMEMBERED = 0x00000003;
     private const int RESOURCE_RECENT = 0x00000004;
     private const int RESOURCE_CONTEXT = 0x00000005;
 
     private const int RESOURCETYPE_ANY = 0x00000000;
     private const int RESOURCETYPE_DISK = 0x00000001;
     private const int RESOURCETYPE_PRINT = 0x00000002;
     private const int RESOURCETYPE_RESERVED = 0x00000008;
 
     private const int RESOURCEUSAGE_CONNECTABLE = 0x00000001;
     private const int RESOURCEUSAGE_CONTAINER = 0x00000002;
     private const int RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004;
     private const int RESOURCEUSAGE_SIBLING = 0x00000008;
     private const int RESOURCEUSAGE_ATTACHED = 0x00000010;
     private const int RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED);
 
     private const int RESOURCEDISPLAYTYPE_GENERIC = 0x00000000;
     private const int RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001;
     private const int RESOURCEDISPLAYTYPE_SERVER = 0x00000002;
     private const int RESOURCEDISPLAYTYPE_SHARE = 0x00000003;
     private const int RESOURCEDISPLAYTYPE_FILE = 0x00000004;
     private const int RESOURCEDISPLAYTYPE_GROUP = 0x00000005;
     private const int RESOURCEDISPLAYTYPE_NETWORK = 0x00000006;
     private const int RESOURCEDISPLAYTYPE_ROOT = 0x00000007;
     private const int RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008;
     private const int RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009;
     private const int RESOURCEDISPLAYTYPE_TREE = 0x0000000a;
     private const int RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000b;
 
     [StructLayout(LayoutKind.Sequential)]
     protected class NetResource {
       public int dwScope;
       public int dwType;
       public int dwDisplayType;
       public int dwUsage;
 
       public string LocalName;
       public string RemoteName;
       public string Comment;
       public string Provider;
     }
 
     [DllImport("mpr.dll")]
       protected static extern int WNetOpenEnum(int scope, int type, int usage, NetResource netResource, out int hEnum);
 
     [DllImport("mpr.dll")]
       protected static extern int WNetEnumResource(int hEnum, ref int count, IntPtr buffer, ref int bufferSize);
 
     [DllImport("mpr.dll")]
       protected static extern int WNetGetResourceParent(NetResource netResource, IntPtr buffer, ref int bufferSize);
 
     [DllImport("mpr.dll")]
       protected static extern int WNetCloseEnum(int hEnum);
 
     [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
       protected class SHFILEINFO {
       public int hIcon ;// out: icon
       public int iIcon ;// out: icon index
       public int dwAttributes ; // out: SFGAO_ flags
       [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
         public string szDisplayName ;
       [MarshalAs(UnmanagedType.ByValTStr, SizeConst=80)]
         public string typeName ;
     }
 
     [DllImport("shell32", CharSet = CharSet.Auto)]
       protected static extern int SHGetFileInfo(
       string path,
       int dwFileAttributes,
       SHFILEINFO info,
       uint fileInfo,
       uint uFlags
       );
 
 
 
 
     private void DisplayCredentials() {
       XmlForm form = new XmlForm(GetLocalString("Credentials"));
 
       form.AddLabel(GetLocalString("Hostname or IP") , ServerName);
       form.AddTextfield(GetLocalString("Connect as"), ConnectAsUsername, true);
       form.AddPassword(GetLocalString("Password"), ConnectAsPassword, false);
 
       form.AddLink(GetLocalString("Back"), "?server=" + UrlEncode(ServerName),"cancel");
 
       form.AddSubmit(GetLocalString("Save"));
       form.WriteResponse(Response);
     }
 
     private MobileAdminDocument DisplayGlobalCredentials() {
       XmlForm form = new XmlForm(GetLocalString("Global Credentials"));
       String userName;
       String password;
 
       if (!CurrentUserInfo.GetDefaultWindowsCredentials(out userName, out password)) {
         userName = WindowsUsername;
         password = WindowsPassword;
       }
 
       form.AddLabel(GetLocalString("Change Global Windows Credentials"));
       form.AddTextfield(GetLocalString("Connect as"), userName, false);
       form.AddPassword(GetLocalString("Password"), password, false);
 
       form.AddSubmit(GetLocalString("Save"));
       form.AddBack(GetLocalString("Back"), ServiceHomePage);
       return form;
     }
 
     private MobileAdminDocument DoSaveGlobalCredentials() {
       String username = FormGetString("Connect as");
       String password = FormGetString("Password");
 
       if (username == MobileAdminSettings.Instance.DefaultWindowsUsername && password == MobileAdminSettings.Instance.DefaultWindowsPassword) {
         CurrentUserInfo.RemoveDefaultWindowsCredentials();
       }
 
       CurrentUserInfo.SetDefaultWindowsCredentials(username, password);
       ServerSettings.Instance.SetUserInfo(CurrentUserInfo);
 
       XmlPopup popup = new XmlPopup(GetLocalString("Credentials Saved"), ServiceHomePage);
       popup.AddClearCache("?command=globalcreds");
 
       return popup;
     }
 
     public override string ServiceHomePage {
       get {return "Servers.cs";}
     }
 
     private MobileAdminDocument DisplayMain() {
       MultipartDocument response = new MultipartDocument();
       response.AddDocument(GetServersList(), "text/xml", null);
       response.AddDocument(GetAddServerForm(), "text/xml", "?command=add");             					
       return response;
     }
 
     public override void DoGet(object oSender, EventArgs oEvent) 
     {
       Response.ContentType="text/xml";
 
       String Command = Request.QueryString["command"];
 
       if (Command == "credentials") 
       {
         DisplayCredentials();
       }
 
       else if (ServerName != null) 
       {
         try 
         {
           MobileAdminDocument document = GetServerHome();
           document.WriteResponse(Response);
         } 
         catch (WMIPageException) 
         {
           //Ok to ignore - page says whats wrong
         }
       }           
       else if (Command == "find") 
       {
         DisplayFind();
       }
       else if (Command == "findmore") 
       {
         DoFind(Request.QueryString["match"]);
       }
       else if(Command == "add") 
       {
         GetAddServerForm().WriteResponse(Response);
       }
       else if(Command == "browse") 
       {
         ShowBrowseNetwork();
       }
       else if(Request.QueryString["command"] == "group") 
       {
         DisplayGroup().WriteResponse(Response);
       }
       else if(Request.QueryString["command"] == "addgroup") 
       {
         DisplayAddGroup().WriteResponse(Response);
       }
       else if(Command == "globalcreds") 
       {
         DisplayGlobalCredentials().WriteResponse(Response);
       }
       else 
       {
         DisplayMain().WriteResponse(Response);
       }
     }
 
 
     private static NetResource getParent(NetResource netResource) {
       int bufSize = 0x4000; // 16K
       IntPtr buffer = Marshal.AllocHGlobal(bufSize);
       int result = WNetGetResourceParent(netResource, buffer, ref bufSize);
 
       // check for error
       if (result != 0) {
         Marshal.FreeHGlobal(buffer);
         return null;
       }
 
       NetResource netr = (NetResource) Marshal.PtrToStructure(buffer, typeof(NetResource));
       Marshal.FreeHGlobal(buffer);
       return netr;
     }
 
     private static NetResource[] enumResource(NetResource netResource) {
       int hEnum;
       int result = WNetOpenEnum(RESOURCE_GLOBALNET, RESOURCETYPE_ANY, RESOURCEUSAGE_ALL, netResource, out hEnum);
       if(result == 0) {
         int entriesRead = -1;
         
         int bufSize = 0x4000; // 16K
         IntPtr buffer = Marshal.AllocHGlobal(bufSize);
 
         result = WNetEnumResource(hEnum, ref entriesRead, buffer, ref bufSize);
 
         // check for error
         if (result == 0) {
           NetResource[] netr = new NetResource[entriesRead];
 
           for (int i = 0; i < entriesRead; i++) 
           {
             IntPtr ptr = new IntPtr(buffer.ToInt64() + i *  Marshal.SizeOf(typeof(NetResource)));
             netr[i] = (NetResource) Marshal.PtrToStructure(ptr, typeof (NetResource));
           }
 
           Marshal.FreeHGlobal(buffer);
           result = WNetCloseEnum(hEnum);
           return netr;
         } else {
           Marshal.FreeHGlobal(buffer);
           WNetCloseEnum(hEnum);
           return null;
         }
       } else {
         return null;
       }
     }
 
     private void ShowBrowseNetwork() {
       NetResource root = new NetResource();
       
       root.dwScope = RESOURCE_GLOBALNET;
       root.dwType = RESOURCETYPE_ANY;
      
       if (Request.QueryString["type"] != null) {
         root.dwDisplayType = Int32.Parse(Request.QueryString["type"]);
       }
       if (Request.QueryString["usage"] != null) {
         root.dwUsage = Int32.Parse(Request.QueryString["usage"]);
       }
       root.RemoteName = Request.QueryString["name"];
       root.Provider = Request.QueryString["provider"];
       
      XmlList list = new XmlList((Request.QueryString["name"] == null ? GetLocalString("Browse Network") : Request.QueryString["name"]), true, Request, 40, root.dwDisplayType != RESOURCEDISPLAYTYPE_DOMAIN);
       
       NetResource[] resources = enumResource(root);
       
       if (resources != null) {
         for (int i=0; i<resources.Length; i++) {
           string name = resources[i].RemoteName;
           if(name.StartsWith("\\\\")) {
             name = name.Substring(2);
           }
           
           switch(resources[i].dwDisplayType) {
             case RESOURCEDISPLAYTYPE_SERVER:
               list.AddItem(name, null, "comp.png", name);
               break;
             default:
               list.AddItem(name, "?command=browse&name=" + UrlEncode(resources[i].RemoteName) + "&provider=" + UrlEncode(resources[i].Provider) + "&type=" + UrlEncode(resources[i].dwDisplayType.ToString()) + "&usage=" + UrlEncode(resources[i].dwUsage.ToString()), "domain.png");
               break;
           }
         }
       }
         
       if (root.dwDisplayType == RESOURCEDISPLAYTYPE_DOMAIN) {
         list.AddSubmit(GetLocalString("Add"));
       }
       list.AddLink(GetLocalString("Find..."), "?command=find&name=" + UrlEncode(root.RemoteName) + "&provider=" + UrlEncode(root.Provider) + "&type=" + UrlEncode(root.dwDisplayType.ToString()) + "&usage=" + UrlEncode(root.dwUsage.ToString()));
       if(Request.QueryString["provider"] == null) {
         list.AddLink(GetLocalString("Back"), "?command=add", "cancel");
       } else {
         NetResource parent = getParent(root);
         if(parent == null) {
           list.AddLink(GetLocalString("Back"), "?command=browse", "cancel");
         } else {
           if(parent.RemoteName == null) {
             parent.RemoteName = parent.Provider;
           }
           if(parent.dwUsage == RESOURCEUSAGE_CONTAINER) {
             parent.dwUsage = RESOURCEUSAGE_CONTAINER | unchecked((int)0x80000000);
           }
           list.AddLink(GetLocalString("Back"), "?command=browse&name=" + UrlEncode(parent.RemoteName) + "&provider=" + UrlEncode(parent.Provider) + "&type=" + UrlEncode(parent.dwDisplayType.ToString()) + "&usage=" + UrlEncode(parent.dwUsage.ToString()), "cancel");
         }
       }
       list.WriteResponse(Response);
     }
     
     private void DoRemoveServer() {
       String server = Request.QueryString.Get("server");
      
       if (server != null) 
       {         
         ManagedServerGroup group = CurrentUserInfo.Servers;
 
        String[] path = server.Split('|');
        for(int i=0; i<path.Length-1; i++)
        {
          group = group[path[i]];
        }
        
        group.RemoveServer(path[path.Length - 1]);
 
         ServerSettings.Instance.SetUserInfo(CurrentUserInfo);
         LogAudit("Removed server: " + server + " user: " + LoginUsername);
         
         if(server.IndexOf("|") >= 0) {
           string gpath = server.Substring(0, server.LastIndexOf("|"));
           XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Removed Server"), path[path.Length - 1]),
                                         "?command=group&grp=" + UrlEncode(gpath));
           popup.AddClearCache("Servers.cs?server=" + UrlEncode(server));
           MultipartDocument resp = new MultipartDocument();
           resp.AddDocument(popup, "text/xml", null);
           resp.AddDocument(DisplayGroupImpl(gpath), "text/xml", "?command=group&grp=" + UrlEncode(gpath));
           resp.WriteResponse(Response);
         } 
         else 
         {
           XmlPopup popup = new XmlPopup(String.Format(GetLocalString("Removed Server"), server),
                                         "Servers.cs");
           popup.AddClearCache("Servers.cs?server=" + server);
           MultipartDocument r = new MultipartDocument();
           r.AddDocument(popup, "text/xml", null);
           r.AddDocument(GetServersList(), "text/xml", "Servers.cs");
           r.WriteResponse(Response);
         }                
       } 
       
       else 
       {
         String group = Request.QueryString["grp"];
         ManagedServerGroup current = CurrentUserInfo.Servers;
         String[] groups = group.Split('|');
         for(int i=0; i<groups.Length-1; i++)
           {
             current = current[groups[i]];
           }
         string name = current[groups[groups.Length - 1]].Name;
         current.RemoveServerGroup(groups[groups.Length - 1]);        
         
         LogAudit("Removed group: " + name + " user: " + LoginUsername);
         ServerSettings.Instance.SetUserInfo(CurrentUserInfo);
         if(group.IndexOf("|") >= 0) {
           string gpath = group.Substring(0, group.LastIndexOf("|"));
           XmlPopup popup = new XmlPopup(
                                         GetLocalString("Removed Group", name), "?command=group&grp=" + UrlEncode(gpath));
           popup.AddClearCache("?command=group&grp=" + UrlEncode(group));
           MultipartDocument resp = new MultipartDocument();
           resp.AddDocument(popup, "text/xml", null);
           resp.AddDocument(DisplayGroupImpl(gpath), "text/xml", "?command=group&grp=" + UrlEncode(gpath));
           resp.WriteResponse(Response);
         } 
         else 
         {
           XmlPopup popup = new XmlPopup(
                                         GetLocalString("Removed Group", name), "Servers.cs");
           popup.AddClearCache("?command=group&grp=" + UrlEncode(group));
           MultipartDocument r = new MultipartDocument();
           r.AddDocument(popup, "text/xml", null);
           r.AddDocument(GetServersList(), "text/xml", "Servers.cs");
           r.WriteResponse(Response);
         }                
       }              
     }
 
     private void DisplayFind() {
       XmlForm response = new XmlForm(GetLocalString("Find"));
       
       response.AddTextfield(GetLocalString("Name"), "", true);
       response.AddLabel(GetLocalString("Search Base"), (Request.QueryString["name"].Length == 0 ? GetLocalString("Entire Network") : Request.QueryString["name"]));
       response.AddSubmit(GetLocalString("Find"));
       
       if(Request.QueryString["provider"].Length == 0) {
         response.AddLink(GetLocalString("Back"), "?command=browse", "cancel");
       } else {
         response.AddLink(GetLocalString("Back"), "?command=browse&name=" + UrlEncode(Request.QueryString["name"]) + "&provider=" + UrlEncode(Request.QueryString["provider"]) + "&type=" + UrlEncode(Request.QueryString["type"]) + "&usage=" + UrlEncode(Request.QueryString["usage"]), "cancel");
       }
       
       response.WriteResponse(Response);
     }
     
     private void DoFind(String find) {
       
       NetResource root = new NetResource();
       
       root.dwScope = RESOURCE_GLOBALNET;
       root.dwType = RESOURCETYPE_ANY;
       if (Request.QueryString["type"] != null) {
         root.dwDisplayType = Int32.Parse(Request.QueryString["type"]);
       }
       if (Request.QueryString["usage"] != null) {
         root.dwUsage = Int32.Parse(Request.QueryString["usage"]);
       }
       
       root.LocalName = null;
       root.RemoteName = Request.QueryString["name"];
       root.Provider = Request.QueryString["provider"];
       
       XmlList results = new XmlList(GetLocalString("Find Results"), true, Request, 40, false, "?command=findmore&match=" + UrlEncode(find) + "&name=" + UrlEncode(Request.QueryString["name"]) + "&provider=" + UrlEncode(Request.QueryString["provider"]) + "&type=" + UrlEncode(Request.QueryString["type"]) + "&usage=" + UrlEncode(Request.QueryString["usage"]));
       AddFindResults(results, root, find, Environment.TickCount);
       if(results.Count == 0) {
         Response.StatusCode = 400;
         XmlPopup popup = new XmlPopup(GetLocalString("No Find Results", find));
         popup.WriteResponse(Response);
       } else {          
         Response.StatusCode = 400;
         results.AddSubmit(GetLocalString("Add"));
         results.AddLink(GetLocalString("Back"), "?command=find&name=" + UrlEncode(Request.QueryString["name"]) + "&provider=" + UrlEncode(Request.QueryString["provider"]) + "&type=" + UrlEncode(Request.QueryString["type"]) + "&usage=" + UrlEncode(Request.QueryString["usage"]), "cancel");
         results.WriteResponse(Response);
       }
     }
     
     private void AddFindResults(XmlList list, NetResource root, string match, int starttime) {
       NetResource[] resources = enumResource(root);
       if (resources != null) {
         for (int i=0; i<resources.Length; i++) {
           if(starttime + 90000 < Environment.TickCount) {
             return;
           }
           
           switch(resources[i].dwDisplayType) {
             case RESOURCEDISPLAYTYPE_SERVER:
               String name = resources[i].RemoteName;
               if(name.StartsWith("\\\\")) {
                 name = name.Substring(2);
               }
               
               if(name.ToLower().IndexOf(match) >= 0) {
                 list.AddItem(name, null, "comp.png", name);
               }
               break;
             default:
               AddFindResults(list, resources[i], match, starttime);
               break;
           }
         }
       }
     }
 
     private void DoSaveCredentials() {
       if (WindowsUsername.ToLower() == Request.Form[GetLocalString("Connect as")].ToLower() && WindowsPassword == Request.Form[GetLocalString("Password")]) 
       {
           CurrentUserInfo.RemoveCredentials(ServerName);
         CurrentUserInfo.Save();
       } 
       else 
       {
         CurrentUserInfo.SetCredentials(ServerName, Request.Form[GetLocalString("Connect as")], Request.Form[GetLocalString("Password")]);
         CurrentUserInfo.Save();
       }
       LogAudit("User '" + LoginUsername + "' changed credentials for '" + ServerName + "' to '" + Request.Form.Get(GetLocalString("Connect as")) + "'");
       
       XmlPopup popup = new XmlPopup(GetLocalString("Credentials Saved"),
         "Servers.cs?server=" + UrlEncode(ServerName));
       popup.AddClearCache("Servers.cs?server=" + UrlEncode(ServerName));
       popup.AddClearCache("Servers.cs?server=" + UrlEncode(ServerName) + "&command=credentials");
       popup.WriteResponse(Response);              
       
     }
 
     public override void DoPost(object oSender, EventArgs oEvent) 
     {
       Response.ContentType="text/xml";
       
       String Command = Request.Form["command"];
       String QueryCommand = Request.QueryString["command"];
 
       if (QueryCommand == "credentials") {
         DoSaveCredentials();
         return;
       }
       
       if (QueryCommand == "add") {
         DoAddServer(Request.Form[GetLocalString("Hostname or IP")]);
         return;
       }
       
       if (QueryCommand == "find") {          
         if(Request.Form[GetLocalString("Find Results")] != null) {
           DoAddServer(Request.Form[GetLocalString("Find Results")]);
         } else {
           DoFind(Request.Form[GetLocalString("Name")].ToLower());
         }
         return;
       }
       
       if (QueryCommand == "browse") {
         string name = Request.Form[Request.QueryString["name"]];
         DoAddServer(name);
         return;
       }
       
       if(QueryCommand == "addgroup") {
         DoAddGroup();
         return;
       }
 
       if(QueryCommand == "globalcreds")
       {
         DoSaveGlobalCredentials().WriteResponse(Response);
         return;
       }
 
       if (Command == "remove") {
         DoRemoveServer();
         return;
       }
       
       if (Request.Form[GetLocalString("Connect as")] != null) {
         DoSaveCredentials();
       }
    }
 
 
     private XmlDocumentBase GetServerHome() {
       ManagedServerInfo info = ServerSettings.Instance.GetServerInfo(ServerName);
 
       if (info == null) {
         info = new ManagedServerInfo(ServerName);
         info.ServerType = 1;
       }
       
       ServerTester tester = new ServerTester(info);
       tester.doCheck(ConnectAsUsername, ConnectAsPassword, CurrentUserInfo);
       LogAudit(tester.GetLog(), 3);
 
       if (tester.loginError != null && !info.IsType(32) && !info.IsType(128) && !info.IsType(256) && !info.IsType(8)) {
         Response.StatusCode = 400;
         return GetServerLogin(tester.loginError);
       }    
 
       XmlIconList list = new XmlIconList(string.Format(GetLocalString("Manage Title"), ServerName), true, "comp.png");
 
       if(IsLocalServer && (string) MobileAdminSettings.Instance.GetRegValue("ITunes", typeof(String)) == "true") {
         list.AddItem("ITunes", "ITunes.cs?server=" + UrlEncode(ServerName), "mobileadmin.png", "comp.png");
       }
 
       if(info.IsType(2)) { //server
         if(HasPermission("Server", "Windows", "CommandPrompt")) {
           list.AddItem(GetLocalString("Command Prompt"), "CommandPrompt.cs?server=" + UrlEncode(ServerName), "cmd_big.png", "term_sml.png");
         }
         
         if(HasPermission("Server", "Windows", "EventLogViewer")) { 
 	          list.AddItem(GetLocalString("Event Viewer"), "EventLogViewer.cs?server=" + UrlEncode(ServerName), "evt_big.png",  "evt.png");
         }
         
         if(HasPermission("Server", "Windows", "FileExplorer")) {
           list.AddItem(GetLocalString("File Explorer"), "FileBrowser.cs?server=" + UrlEncode(ServerName), "expl_big.png", "expl.png");
         }
         
         if(HasPermission("Server", "Windows", "NetSend")) {
           list.AddItem(GetLocalString("Net Send"), "NetSend.cs?server=" + UrlEncode(ServerName), "netsend_big.png", "netsend.png");
         }
         
         if(HasPermission("Server", "Windows", "Ping")) {
           list.AddItem(GetLocalString("Ping"), "Ping.cs?server=" + UrlEncode(ServerName), "ping_big.png", "ping.png");
         }
         
         if(HasPermission("Server", "Windows", "NSLookup")) {
 	          list.AddItem(GetLocalString("NSLookup"), "NSLookup.cs?server=" + UrlEncode(ServerName), "nslookup_big.png", "nslookup.png");
         }
         
         if(HasPermission("Server", "Windows", "Printers")) {
 	          list.AddItem(GetLocalString("Printers"), "PrintJob.cs?server=" + UrlEncode(ServerName), "prntr_big.png", "prntr.png");
         }
         
         if(HasPermission("Server:Windows:Restart")) {
           list.AddItem(GetLocalString("Restart"), "PCRestart.cs?server=" + UrlEncode(ServerName), "rstrt_big.png", "rstrt.png");
         }
         
         if(HasPermission("Server:Windows:RunProgram")) {
           list.AddItem(GetLocalString("Run"), "RunProgram.cs?server=" + UrlEncode(ServerName), "run_big.png", "hrgl.png");
         }
         
         if(HasPermission("Server", "Windows", "ScheduledTasks")) {
           list.AddItem(GetLocalString("Scheduled Tasks"), "TaskSchedulerPage.cs?server=" + UrlEncode(ServerName), "tasks_big.png", "tasks.png");
         }
         
         if(HasPermission("Server:Windows:Services")) {
           list.AddItem(GetLocalString("Services"), "ServiceManager.cs?server=" + UrlEncode(ServerName), "srvs_big.png", "srvs.png");
         }
         
         if(HasPermission("Server:Windows:Shares")) {
           list.AddItem(GetLocalString("Shared Folders"), "Shares.cs?server=" + UrlEncode(ServerName), "shrs_big.png", "shrs.png");
         }
         
         if(HasPermission("Server:Windows:SystemInformation")) { 
           list.AddItem(GetLocalString("System Information"), "SystemInformation.cs?server=" + UrlEncode(ServerName), "info_big.png", "info.png");
         }
         
         if(HasPermission("Server:Windows:TaskManager")) { 
           list.AddItem(GetLocalString("Task Manager"), "TaskManager.cs?server=" + UrlEncode(ServerName), "proc_big.png", "proc.png");
         }
         
         if(HasPermission("Server:Windows:TraceRoute")) { 
           list.AddItem(GetLocalString("Trace Route"), "TraceRoute.cs?server=" + UrlEncode(ServerName), "tracert_big.png", "tracert.png");
         }
         
         if (info.IsType(4) || CurrentUserInfo.GetProperty(ServerName, "BRKPath", false) != null) {
           list.AddItem(GetLocalString("BES Management"), "BESManager.cs?server=" + UrlEncode(ServerName), "bes_big.png", "bes.png");
         }
       }
 
       if(info.IsType(1024))
       {
         list.AddItem(GetLocalString("RSA ACE Administration"), "SecurID.cs?server=" + UrlEncode(ServerName), "ace_big.png", "ace.png");
       }
 
 
       if (info.IsType(256)) {
         list.AddItem(GetLocalString("Active Directory"), "ActiveDirectory.cs?server=" + UrlEncode(ServerName), "ad_big.png", "ad.png");
       }
       
       if (!info.IsType(256) && info.IsType(8)) {
         list.AddItem(GetLocalString("User and Group Manager"), "LocalUsersGroups.cs?server=" + UrlEncode(ServerName), "lug_big.png", "lug.png");
       }
 
       if (info.IsType(65536)) {
         list.AddItem(GetLocalString("Dial-Up Connections"), "DialUpConnections.cs?server=" + UrlEncode(ServerName), "network_big.png" , "network.png");
       }
 
       if (info.IsType(131072)) {
         list.AddItem(GetLocalString("OracleManager"), "OracleClient.cs?server=" + UrlEncode(ServerName), "oracle_big.png" , "oracle.png");
       }
 
       if (info.IsType(16)) {
         list.AddItem(GetLocalString("SQL Server"), "MSSQLClient.cs?server=" + UrlEncode(ServerName), "sql_big.png" , "sql.png");
       }
       
       if (info.IsType(32)) { //Domino
         list.AddItem(GetLocalString("Domino Administrator"), "Domino.cs?server=" + UrlEncode(ServerName), "domino_big.png", "domino.png");
         if (info.IsType(64) ) {
           list.AddItem(GetLocalString("BES Management"), "BESDomino.cs?server=" + UrlEncode(ServerName), "bes_big.png", "bes.png");
         }
       }
       
       if (info.IsType(128)) { //LDAP
         list.AddItem(GetLocalString("Novell Console"), "Novell.cs?server=" + UrlEncode(ServerName) + "&object=", "nds_big.png", "nds.png");
       }
 
       if (info.IsType(1048576)) { //iLO
         list.AddItem(GetLocalString("iLO"), "ilo.cs?server=" + UrlEncode(ServerName) + "&object=", "ilo_big.png", "ilo.png");
       }
 
       if (info.IsType(512)) {
         list.AddItem(GetLocalString("Terminal Services"), "TerminalServices.cs?server=" + UrlEncode(ServerName), "tsrv_big.png", "tsrv.png");
       }
 
       if (info.IsType(2048)) {
         list.AddItem(GetLocalString("Internet Information Services"), "IISManager.cs?server=" + UrlEncode(ServerName), "iis_big.png", "iis.png");
       }
 
       if (info.IsType(4096)) {
         list.AddItem(GetLocalString("Cluster Administrator"), "ClusterManager.cs?server=" + UrlEncode(ServerName), "clus_big.png", "clus.png");
       }
 
       if (info.IsType(8192)) {
         list.AddItem(GetLocalString("Exchange System Manager"), "Exchange.cs?server=" + UrlEncode(ServerName), "exchange_big.png", "exchange.png");
       }
       
       if (info.IsType(16384)) {
         list.AddItem(GetLocalString("DNS"), "DNSManager.cs?server=" + UrlEncode(ServerName), "dns_big.png", "dns.png");
       }
 
       if (info.IsType(32768)) {
         list.AddItem(GetLocalString("DHCP Manager"), "DHCPManager.cs?server=" + UrlEncode(ServerName), "dhcp_big.png", "dhcp.png");
       }
 
       if (info.IsType(262144)) {
         list.AddItem(GetLocalString("Citrix Administrator"), "Citrix.cs?server=" + UrlEncode(ServerName), "citrix_big.png", "citrix.png");
       }
 
       if (info.IsType(524288)) {
         list.AddItem(GetLocalString("Backup Exec"), "BackupExec.cs?server=" + UrlEncode(ServerName), "be_big.png", "be.png");
       }
 
       if (info.IsType(2097152)) {
         list.AddItem(GetLocalString("VMware"), "VmRun.cs?server=" + UrlEncode(ServerName), "vmware_big.png", "vmware.png");
       }
 
       list.AddLink(GetLocalString("Credentials"), "Servers.cs?server=" + UrlEncode(ServerName) + "&command=credentials");
       if(ServerPath.IndexOf("|") >= 0) {
         list.AddBack(GetLocalString("Back"), "?command=group&grp=" + UrlEncode(ServerPath.Substring(0, ServerPath.LastIndexOf("|"))));
       } else {
         list.AddBack(GetLocalString("Back"), "Servers.cs");
       }
       
       if (list.Count == 0) {
         Response.StatusCode = 400;
         XmlForm error;
         if (tester.WasPermissionDenied) {
           error = new XmlForm(GetLocalString("Permission Denied Title"));
           error.AddLabel(GetLocalString("Permission Denied Message"));
         } else {
           error = new XmlForm(GetLocalString("Cannot Contact Title"));
           error.AddLabel(GetLocalString("Cannot Contact", ServerName));
         }
         error.AddLink(GetLocalString("Credentials"), "Servers.cs?server=" + UrlEncode(ServerName) + "&command=credentials");
         if(ServerPath.IndexOf("|") >= 0) {
           error.AddBack(GetLocalString("Back"), "?command=group&grp=" + UrlEncode(ServerPath.Substring(0, ServerPath.LastIndexOf("|"))));
         } else {
           error.AddBack(GetLocalString("Back"), "Servers.cs");
         }
         return error;
       }
     
       return list;
     }
   
     private String GroupPath {
       get {
         return Request.QueryString["grp"];
       }
     }
 
     private ManagedServerGroup GetCurrentGroup() {
       ManagedServerGroup group = CurrentUserInfo.Servers;
       if(GroupPath != null) {
         string[] gpath = GroupPath.Split('|');
         foreach(string g in gpath) {
           group = group[g];
         }
       }
       return group;
     }
 
     
     private void DoAddGroup() {
       ManagedServerGroup group = GetCurrentGroup();
       string name = Request.Form[GetLocalString("Group Name")];
       ManagedServerGroup add = new ManagedServerGroup(name, CurrentUserInfo.Username);
       
       if(name.IndexOf("|") > 0) {
         XmlPopup popup = new XmlPopup(GetLocalString("Invalid Name"));
         popup.WriteResponse(Response);     
         return;
       }
       
       if(CurrentUserInfo.Servers.ContainsGroup(add)) {
         XmlPopup popup = new XmlPopup(string.Format(GetLocalString("Group Exists"), name));
         popup.WriteResponse(Response);          
         return;
       }
 
       group.AddServerGroup(add);
       ServerSettings.Instance.SetUserInfo(CurrentUserInfo);
       XmlPopup popup1 = new XmlPopup(string.Format(GetLocalString("Added Group"), name), (GroupPath == null ? "Servers.cs" : "?command=group&grp=" + UrlEncode(GroupPath)));
       MultipartDocument resp = new MultipartDocument();
       resp.AddDocument(popup1, "text/xml", null);
       if(GroupPath != null) {
         resp.AddDocument(DisplayGroup(), "text/xml", "?command=group&grp=" + UrlEncode(GroupPath));
       } else {
         resp.AddDocument(GetServersList(), "text/xml", "Servers.cs");
       }
       resp.WriteResponse(Response);
     }
     
     private MobileAdminDocument DisplayAddGroup() {
       XmlForm response = new XmlForm(GetLocalString("Add Group"));
       response.AddTextfield(GetLocalString("Group Name"), null, true);  
       if(GroupPath == null) {
         response.AddLink(GetLocalString("Back"), "Servers.cs", "cancel");
       } else {
         response.AddLink(GetLocalString("Back"), "?command=group&grp=" + UrlEncode(GroupPath), "cancel");
       }
       response.AddSubmit(GetLocalString("Add"));
       return response;
     }
 
     
     private XmlForm GetAddServerForm() {
       XmlForm response = new XmlForm(GetLocalString("Add Server"));
       string group = Request.QueryString["grp"];
       if(Request.QueryString["addserver"] != null) {
         response.AddTextfield(GetLocalString("Hostname or IP"), Request.QueryString["addserver"], true);
       } else {
         response.AddTextfield(GetLocalString("Hostname or IP"), null, true);
       }
 
       response.AddLink(GetLocalString("Browse Network"), "?command=browse" + (group == null ? "" : "&grp=" + UrlEncode(group)));
       if(group == null) {
         response.AddLink(GetLocalString("Back"), "Servers.cs", "cancel");
       } else {
         response.AddLink(GetLocalString("Back"), "?command=group&grp=" + UrlEncode(group), "cancel");
       }
       response.AddSubmit(GetLocalString("Add"));
 
       return response;
     }
 
     private void DoAddServer(string server) {
       ManagedServerGroup group = CurrentUserInfo.Servers;
       string groupPath = Request.QueryString["grp"];
       if(groupPath != null) {
         string[] groups = groupPath.Split('|');
         for(int i=0; i<groups.Length; i++) {
           group = group[groups[i]];
         }
       }
       IList allServers = ServerSettings.Instance.GetManagedServerNames(LoginUsername);
       
       XmlPopup popup = null;
       
       if(group.ContainsServer(server)) {
           popup = new XmlPopup(string.Format(GetLocalString("Server Exists Error"), server), "Servers.cs");
           popup.WriteResponse(Response);          
           return;
       }
       
       ManagedServerInfo serverInfo = ServerSettings.Instance.GetServerInfo(server);
 
       if(serverInfo == null) {
       
         if (server.Length > 255) {
           Response.StatusCode = 400;
           popup = new XmlPopup(GetLocalString("Hostname Too Long", server));
           popup.WriteResponse(Response);
           return;
         } 
 
         if(!ManagedServerInfo.IsValidHostOrIP(server)) {
           popup = new XmlPopup(GetLocalString("Invalid Host Or IP", server), (groupPath == null ? "Servers.cs" : "?command=group&grp=" + UrlEncode(groupPath)));
         }
 
         serverInfo = new ManagedServerInfo(server);
         serverInfo.Default = false;
         serverInfo.ServerType = 1;
         if (!ServerSettings.Instance.SetServerInfo(serverInfo)) {
           Response.StatusCode = 400;
           popup = new XmlPopup(GetLocalString("License Limit Text", Settings.LicensedServers));
           popup.WriteResponse(Response);
           return;
         }
       }
       
       group.AddServer(server);
       ServerSettings.Instance.SetUserInfo(CurrentUserInfo);
       
       if(popup == null) {
         popup = new XmlPopup(string.Format(GetLocalString("Added Server"), server), (groupPath == null ? "Servers.cs" : "?command=group&grp=" + UrlEncode(groupPath)));
       }
       MultipartDocument resp = new MultipartDocument();
       resp.AddDocument(popup, "text/xml", null);
       if(groupPath != null) {
         resp.AddDocument(DisplayGroup(), "text/xml", "?command=group&grp=" + UrlEncode(groupPath));
       } else {
         resp.AddDocument(GetServersList(), "text/xml", "Servers.cs");
       }
       resp.WriteResponse(Response);
     }
     
     private void DisplayAddServerFind() {
       string search = Request.Form[GetLocalString("Hostname or IP")];
       System.Collections.IList servers = ServerSettings.Instance.GetAllServers(LoginUsername);
       XmlList results =new XmlList(GetLocalString("Find Results"), true, Request, 40, false, "?command=addfind&search=" + UrlEncode(search));
       foreach(ManagedServerInfo info in servers) {
         if(info.Managed) {
           continue;
         }
         if(info.Hostname.ToLower() == search.ToLower()) {
           DoAddServer(info.Hostname);
           return;
         } else if(info.Hostname.ToLower().IndexOf(search.ToLower()) >= 0) {
           results.AddItem(info.Hostname, null, "srv.png");
         }
       }
       
       if(results.Count == 0) {
         XmlForm response = new XmlForm(GetLocalString("Find Results"));
         response.AddLink(GetLocalString("Back"), "?command=add&addserver=" + UrlEncode(search), "cancel");
         response.AddLabel(GetLocalString("No Results"));
         response.WriteResponse(Response);
         return;
       } else {        
         results.AddSubmit(GetLocalString("Add"));
       }
       results.AddLink(GetLocalString("Back"), "?command=add&addserver=" + UrlEncode(search), "cancel");
       results.WriteResponse(Response);
     }
 
     private XmlDocumentBase DisplayGroup() 
     {
       String group = Request.QueryString["grp"];
 
       return DisplayGroupImpl(group);
     }
 
     private XmlDocumentBase DisplayGroupImpl(String groupPath) 
     {
 
      String[] groups = groupPath.Split('|');
      ManagedServerGroup current = CurrentUserInfo.Servers;
      for(int i=0; i<groups.Length; i++) 
      {
        current = current[groups[i]];
      }
      
      XmlList list = new XmlList(current.Name, true, Request, 40, true);
 
      foreach(ManagedServerGroup g in current.ServerGroups) 
      {
        list.AddItem(g.Name, "?command=group&grp=" + UrlEncode(groupPath + "|" + g.UID), "folder.png");
      }
      
      foreach(string server in current.Servers) 
      {
        ManagedServerInfo info = ServerSettings.Instance.GetServerInfo(server);
        if(info != null) 
        {
          String s = (info.Name == null ?  info.Hostname : info.Name + " [" + info.Hostname + "]");
          list.AddItem(s, "?server=" + UrlEncode(groupPath + "|" + info.Hostname), "comp.png");
        }
      }
      
      if (groupPath.IndexOf("|") < 0) 
      {
        list.AddBack(GetLocalString("Back"), "Servers.cs");
      } 
      else 
      {
        list.AddBack(GetLocalString("Back"), "?command=group&grp=" + UrlEncode(groupPath.Substring(0, groupPath.LastIndexOf("|"))));
      }
      
      if (CurrentUserInfo.HasRight("AddRemoveServers")) 
      {
        if (list.Count > 0) 
        {
          list.AddPost(GetLocalString("Remove"), null, "command=remove", GetLocalString("Confirm Remove Server"), "delete");
        }
        
        list.AddLink(GetLocalString("Add Group"), "?command=addgroup&grp=" + UrlEncode(groupPath));
        list.AddLink(GetLocalString("Add Server"), "?command=add&grp=" + UrlEncode(groupPath));
      }
      return list;
    }
 
 
     private XmlDocumentBase GetServersList() 
     {
       XmlList list = new XmlList(GetLocalString("Title"), true, Request, 40, true, "Servers.cs");
       
       foreach(ManagedServerGroup current in CurrentUserInfo.Servers.ServerGroups) 
       {
         list.AddItem(current.Name, "?command=group&grp=" + UrlEncode(current.UID), "folder.png");
       }
       
       foreach(string server in CurrentUserInfo.Servers.Servers) 
       {
         ManagedServerInfo info = ServerSettings.Instance.GetServerInfo(server);
         if(info != null) 
         {
           String s = (info.Name == null ?  info.Hostname : info.Name + " [" + info.Hostname + "]");
           list.AddItem(s, "?server=" + UrlEncode(info.Hostname), "comp.png");
         }
       }
       if (list == null) 
       {
         XmlForm form = new XmlForm(GetLocalString("Title"));
         form.AddLabel(GetLocalString("Invalid User"));
         return form;
       }
 
       list.AddLink(GetLocalString("Credentials"), "?command=globalcreds");
       
       if (CurrentUserInfo.HasRight("AddRemoveServers")) 
       {
         if (list.Count > 0) 
         {
           list.AddPost(GetLocalString("Remove"), null, "command=remove", GetLocalString("Confirm Remove Server"), "delete");
         }
 
         list.AddLink(GetLocalString("Add Group"), "?command=addgroup");
         list.AddLink(GetLocalString("Add Server"), "?command=add");
       }
       
       return list;
 
 
     }
   }
 }
