/*
 * Base class for the pages of a web-based server administration tool. ExecuteWorkProcessRequest
 * drives each request: it records the login user, the Windows credentials, the target server and
 * the UI language, and chooses which account to connect to the server as. It then checks that the
 * server is still in the user's list and routes the HTTP verb to a Do* handler. GET and POST use
 * reflection to call a parameterless page method named by the "method" query value, and the
 * MobileAdminDocument it returns is written to the response. Exceptions are turned into 400 or 500
 * XML popups. Helpers cover localized strings, URL building, permission checks, audit logging and
 * Active Directory lookups.
 */
using System;
using System.Data;
using System.Security;
using System.Web;
using System.Threading;
using System.Resources;
using System.Web.UI;
using System.Globalization;
using System.Management;
using System.Text;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Quamelor.MobileAdmin;
using System.Reflection;
using System.Security.Permissions;
using System.Data.Common;
using System.Data.SqlClient;
using System.ComponentModel;

namespace Quamelor.MobileAdmin
{
    /// <summary>
    /// Request, user, server and credential state is kept in instance fields that
    /// ExecuteWorkProcessRequest fills before dispatching. Members that read them give meaningful
    /// values only after that call, or, for a sub-page, after the copying constructor.
    /// </summary>
    public class BasePage 
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order so they marshal onto the native
        /// network-resource structure. Because this is a class, it is passed to native code by
        /// reference, so reordering or adding fields breaks the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected class NetResource
        {
            public const int RESOURCE_GLOBALNET = 0x00000002;
            public const int RESOURCETYPE_DISK = 0x00000001;
            public const int RESOURCEDISPLAYTYPE_SHARE = 0x00000003;
            public const int RESOURCEUSAGE_CONNECTABLE = 0x00000001;

            public int dwScope = 0;
            public int dwType = 0;
            public int dwDisplayType = 0;
            public int dwUsage = 0;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        /// <summary>
        /// P/Invoke into mpr.dll to map a network resource with the given credentials. The int
        /// result is the native status code, where zero means success.
        /// </summary>
        [DllImport("mpr.dll")]
        protected static extern int WNetAddConnection2( NetResource netResource, string password, string Username, int Flag );

        /// <summary>
        /// Settings are created fresh for each page; WriteEventLogException reads SendErrors from
        /// them.
        /// </summary>
        public MobileAdminSettings Settings = new MobileAdminSettings();

        private string sServer;
        private string sServerPath;
        private string sConnectAsUsername;
        private string sConnectAsPassword;
        private string windowsUsername;
        private string windowsPassword;
        private string sMethod;

        /// <summary>
        /// Starts at -1, and DispatchMethod copies it to the response only when it is positive, so
        /// by default the status set during dispatch is kept.
        /// </summary>
        private int _statusCode = -1;

        /// <summary>
        /// Looked up from ServerSettings by ServerName on first use and cached afterwards. A null
        /// lookup result is not cached, so the lookup is retried on the next access. ServerName
        /// must already be set.
        /// </summary>
        protected ManagedServerInfo CurrentServerInfo
        {
            get
            {
                if ( currentServerInfo == null )
                {
                    currentServerInfo = ServerSettings.Instance.GetServerInfo( ServerName );
                }

                return currentServerInfo;
            }
        }

        /// <summary>
        /// Null until ExecuteWorkProcessRequest loads it, and a sub-page never sets it.
        /// </summary>
        protected ManagedUserInfo CurrentUserInfo
        {
            get
            {
                return currentUserInfo;
            }
        }

        protected void LogAudit( string title )
        {
            LogAudit( title, 0 );
        }

        /// <summary>
        /// When the account used to reach the server differs from the logged-in user, the entry
        /// records both. For example, user "alice" managing as "svc" on "srv" gives "alice
        /// [Managing server as: svc] - srv - title". Otherwise the three values are passed to the
        /// log unformatted.
        /// </summary>
        protected void LogAudit( string title, int level )
        {
            if ( ConnectAsUsername != CurrentUserInfo.Username )
            {
                AuditLog.LogEvent( level, this.GetType().Name, "{0} [Managing server as: {1}] - {2} - {3}", new object[] { CurrentUserInfo.Username, ConnectAsUsername, ServerName, title } );
            }
            else
            {
                AuditLog.LogEvent( level, this.GetType().Name, ConnectAsUsername, ServerName, title );
            }
        }

        /// <summary>
        /// Formats the title with the string args and then logs at level 0. A call such as
        /// LogAudit("x", 2) binds to the int-level overload, not to this one.
        /// </summary>
        protected void LogAudit( string title, params string[] args )
        {
            LogAudit( String.Format( title, args ) );
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls are removed from non-DEBUG builds, and their
        /// arguments are not evaluated either.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void LogDebug( string message, params object[] args ) 
        {
            if ( ConnectAsUsername != CurrentUserInfo.Username )
            {
            }
        }


        private HttpRequestWrapper requestWrapper = null;
        private HttpResponseWrapper responseWrapper = null;
        private ManagedServerInfo currentServerInfo = null;
        private ManagedUserInfo currentUserInfo = null;

        protected bool _isPost = false;

        /// <summary>
        /// QueryString, Form and RequestUrl forward to Request, which stays null until
        /// ExecuteWorkProcessRequest sets it. Reading them earlier throws a NullReferenceException.
        /// </summary>
        public NameValueCollection QueryString
        {
            get
            {
                return Request.QueryString;
            }
        }

        public NameValueCollection Form
        {
            get
            {
                return Request.Form;
            }
        }

        public Uri RequestUrl
        {
            get
            {
                return Request.Url;
            }
        }

        /// <summary>
        /// Write-only; it sets the status on the response directly and leaves _statusCode
        /// unchanged.
        /// </summary>
        protected int StatusCode
        {
            set
            {
                Response.StatusCode = value;
            }
        }

        public HttpRequestWrapper Request
        {
            get
            {
                return requestWrapper;
            }
        }

        /// <summary>
        /// Created on demand so code that runs outside a request still has a response.
        /// ExecuteWorkProcessRequest replaces it with a new wrapper for each request.
        /// </summary>
        public HttpResponseWrapper Response
        {
            get
            {
                if ( responseWrapper == null )
                {
                    responseWrapper = new HttpResponseWrapper();
                }

                return responseWrapper;
            }
        }

        public string UrlEncode( string s )
        {
            return HttpUtility.UrlEncode( s );
        }

        private ResourceManager resourceManager;
        protected ResourceManager rm { get { return resourceManager; } }

        /// <summary>
        /// A neutral culture such as "fr" carries no region data for formatting, so a specific
        /// culture is created from it, for example "fr" becomes "fr-FR".
        /// </summary>
        public CultureInfo CurrentCulture
        {
            get
            {
                CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
                if (uiCulture.IsNeutralCulture)
                {
                    return CultureInfo.CreateSpecificCulture(uiCulture.Name);
                }

                return uiCulture;
            }
        }

        /// <summary>
        /// Tries the most specific key first. It looks up "TypeName.key" for the runtime page type,
        /// then for each base type in turn, and finally the bare key. For a page class ServersPage
        /// asking for "Title", it tries "ServersPage.Title", then "BasePage.Title" and so on, then
        /// "Title". Arguments are passed to String.Format only when some are given, so a resource
        /// with literal braces is fine when used without args. A miss returns "&lt;Unknown String :
        /// key&gt;" instead of null, and lookups ignore case (see the constructor).
        /// </summary>
        public string GetLocalString( string key, params object[] args )
        {
            Type type = GetType();
            string result = null;
            while ( (result == null) && (type != Type.GetType("System.Web.IHttpHandler")) ) {
                result = rm.GetString( type.Name + "." + key );
                if ( result != null ) {
                    if (args.Length == 0)
                    {
                        return result;
                    }
                    else 
                    {
                        return String.Format(result, args);
                    }
                }
                type = type.BaseType;
            }
            // Fallback after the type-qualified keys: the key as written, shared by all pages.
            result = rm.GetString( key );

            if ( result == null )
            {
                return "<Unknown String : " + key + ">";
            }
            else
            {
                if (args.Length == 0)
                {
                    return result;
                }
                else 
                {
                    return String.Format(result, args);
                }
            }
        }

        /// <summary>
        /// Tries the browser's languages in order and stops at the first name that builds a
        /// CultureInfo. Names the runtime rejects with an ArgumentException are skipped. The UI
        /// culture is always switched, but the formatting culture only for specific cultures,
        /// because CurrentCulture cannot be neutral. If nothing matches, the thread keeps its
        /// existing cultures. The change stays on the current thread.
        /// </summary>
        private void SetRequestLanguage( string[] languages )
        {
            CultureInfo culture = null;
            if ( languages != null && languages.Length > 0 )
            {
                for ( int i = 0; culture == null && i < languages.Length; i++ )
                {
                    try
                    {
                        culture = new CultureInfo( languages[ i ] );
                        Thread.CurrentThread.CurrentUICulture = culture;
                        if ( !culture.IsNeutralCulture )
                        {
                            Thread.CurrentThread.CurrentCulture = culture;
                        }
                    }
                    catch ( ArgumentException )
                    {
                        culture = null;
                    }
                }
            }
        }

        public string ServerName
        {
            get
            {
                return sServer;
            }
        }

        public string ServerPath
        {
            get
            {
                return sServerPath;
            }
        }

        /// <summary>
        /// Links back to the server page with the full server path, including any '|'-separated
        /// prefix. ServiceHomePage uses only the final ServerName.
        /// </summary>
        public string ServerHomePage
        {
            get
            {
                return "Servers.cs?server=" + UrlEncode( sServerPath );
            }
        }

        protected string EncodedServerName
        {
            get
            {
                return HttpUtility.UrlEncode( ServerName );
            }
        }

        public virtual string ServiceHomePage
        {
            get
            {
                return "?server=" + EncodedServerName;
            }
        }

        protected string LoginUsername
        {
            get
            {
                return CurrentUserInfo.Username;
            }
        }

        protected string WindowsUsername
        {
            get
            {
                return windowsUsername;
            }
        }

        protected string WindowsPassword
        {
            get
            {
                return windowsPassword;
            }
        }

        public string ConnectAsUsername
        {
            get
            {
                return sConnectAsUsername;
            }
        }

        public string ConnectAsPassword
        {
            get
            {
                return sConnectAsPassword;
            }
        }

        /// <summary>
        /// A null server means this machine. The name comparison ignores case by lowercasing both
        /// sides, so "WEB01" matches "web01".
        /// </summary>
        public bool IsLocalServer
        {
            get
            {
                return ServerName == null || Environment.MachineName.ToLower() == ServerName.ToLower();
            }
        }

        /// <summary>
        /// Takes alternating name/value strings. A pair is skipped when either item is null, and a
        /// trailing odd item is ignored because the loop stops before Length-1. Values are
        /// URL-encoded but names are not. The URL starts with ServiceHomePage plus "&amp;" when a
        /// server is set, or "?" otherwise, and the final character is cut off. For example, with
        /// server "srv" and ("id","a b"), "?server=srv&amp;id=a+b&amp;" becomes
        /// "?server=srv&amp;id=a+b". With no server and no pairs, "?" becomes "".
        /// </summary>
        protected string CreateUrl( params string[] parameters )
        {
            string urlResult = null;

            if ( ServerName != null )
            {
                urlResult = ServiceHomePage + "&";
            }
            else
            {
                urlResult = "?";
            }

            for ( int i = 0; i < parameters.Length - 1; i += 2 )
            {
                if ( parameters[ i ] != null && parameters[ i + 1 ] != null )
                {
                    urlResult += parameters[ i ] + "=" + HttpUtility.UrlEncode( parameters[ i + 1 ] ) + "&";
                }
            }

            return urlResult.Substring( 0, urlResult.Length - 1 );
        }

        protected delegate MobileAdminDocument MobileAdminCommand();
        /// <summary>
        /// Prepends "method" set to the delegate target's method name, so the link dispatches back
        /// to that page method through DispatchMethodWork. For example, CreateUrl(ShowInfo, "id",
        /// "7") gives "...method=ShowInfo&amp;id=7".
        /// </summary>
        protected string CreateUrl( MobileAdminCommand method, params string[] queryParameters )
        {
            string[] parameters = new string[ queryParameters.Length + 2 ];
            parameters[ 0 ] = "method";
            parameters[ 1 ] = method.Method.Name;

            for ( int i = 0; i < queryParameters.Length; i++ )
            {
                parameters[ i + 2 ] = queryParameters[ i ];
            }

            return CreateUrl( parameters );
        }

        /// <summary>
        /// Names and values are parallel arrays. parameterValues must be at least as long as
        /// parameterNames, or indexing throws. Null entries skip that pair, and the prefix and
        /// trailing-character rules match the params overload.
        /// </summary>
        protected string CreateUrl( string[] parameterNames, string[] parameterValues )
        {
            string urlResult = null;

            if ( ServerName != null )
            {
                urlResult = ServiceHomePage + "&";
            }
            else
            {
                urlResult = "?";
            }

            for ( int i = 0; i < parameterNames.Length; i++ )
            {
                if ( parameterNames[ i ] != null && parameterValues[ i ] != null )
                {
                    urlResult += parameterNames[ i ] + "=" + UrlEncode( parameterValues[ i ] ) + "&";
                }
            }

            return urlResult.Substring( 0, urlResult.Length - 1 );
        }

        /// <summary>
        /// Binds to the LDAP root with the connect-as credentials and searches for a child whose
        /// objectClass includes "domain" and whose name ends with the server's domain, ignoring
        /// case. Under that domain it finds the "Domain Controllers" container and returns the Name
        /// of its first child. It returns null when no such path exists.
        /// </summary>
        public string GetDomainController()
        {
            System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry( "LDAP:", ConnectAsUsername, ConnectAsPassword );
            string domain = GetDomain();

            foreach ( System.DirectoryServices.DirectoryEntry entry1 in entry.Children )
            {
                foreach ( string type in entry1.Properties[ "objectClass" ] )
                {
                    if ( type.Equals( "domain" ) && entry1.Name.ToLower().EndsWith( domain.ToLower() ) )
                    {
                        foreach ( System.DirectoryServices.DirectoryEntry entry2 in entry1.Children )
                        {
                            if ( entry2.Properties[ "name" ][ 0 ].ToString().Equals( "Domain Controllers" ) )
                            {
                                foreach ( System.DirectoryServices.DirectoryEntry entry3 in entry2.Children )
                                {
                                    return entry3.Properties[ "Name" ][ 0 ].ToString();
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Binds to the server through the WinNT provider. The parent of a computer object there is
        /// its domain or workgroup, so that parent's Name is returned. A COM error, such as an
        /// unreachable server or denied access, gives null.
        /// </summary>
        public string GetDomain()
        {
            System.DirectoryServices.DirectoryEntry entry;
            entry = new System.DirectoryServices.DirectoryEntry( "WinNT://" + ServerName, ConnectAsUsername, ConnectAsPassword );

            string result = null;
            try
            {
                result = entry.Parent.Name;
            }
            // UriFormatException: no WinNT provider (Mono's directory services speak LDAP only).
            catch ( Exception e ) when ( e is System.Runtime.InteropServices.COMException || e is UriFormatException )
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Gets called when the HTTP DELETE method is called. Returns 405 Method Not Supported.
        /// </summary>
        public virtual void DoDelete( Object oSender, EventArgs oEvent )
        {
            DoUnsupported( oSender, oEvent );
        }

        /// <summary>
        /// Gets called when the HTTP GET method is called. This method
        /// evaluates the method QueryString variable to determine which method to call on this class.
        /// </summary>
        public virtual void DoGet( Object oSender, EventArgs oEvent )
        {
            DispatchMethod();
        }

        /// <summary>
        /// Returns the page shown when no method is requested.
        /// </summary>
        protected virtual MobileAdminDocument DisplayServiceHomePage()
        {
            // The default null makes DispatchMethodWork answer with a 400 error popup, so pages
            // reachable without a "method" value must override this.
            return null;
        }

        /// <summary>
        /// Gets called when the HTTP HEAD method is called. Returns 405 Method Not Supported.
        /// Inheriting classes may choose to override.
        /// </summary>
        public virtual void DoHead( Object oSender, EventArgs oEvent )
        {
            DoUnsupported( oSender, oEvent );
        }

        /// <summary>
        /// Handles the non-standard MONITOR verb that ExecuteWorkProcessRequest routes here; by
        /// default it answers 405 like the other unsupported verbs.
        /// </summary>
        public virtual void DoMonitor( Object oSender, EventArgs oEvent )
        {
            DoUnsupported( oSender, oEvent );
        }

        /// <summary>
        /// Gets called when the HTTP POST method is called. This method
        /// evaluates the method QueryString variable to determine which method to call on this class.
        /// </summary>
        public virtual void DoPost( Object oSender, EventArgs oEvent )
        {
            DispatchMethod();
        }

        /// <summary>
        /// Gets called when an unsupported HTTP method is called. Returns 405 Method Not Supported for all unsupported calls.
        /// </summary>
        public virtual void DoUnsupported( Object oSender, EventArgs oEvent )
        {
            // Sets 405 and ends the response, so callers should not write anything afterwards.
            Response.StatusCode = 405;
            Response.End();
        }

        /// <summary>
        /// This method is called by DispatchMethod. It invokes the method named in the method QueryString
        /// variable, or the service home page when none is given.
        /// </summary>
        private MobileAdminDocument DispatchMethodWork()
        {
            string method = QueryString[ "method" ];
            MobileAdminDocument result = null;

            if ( method != null )
            {
                // Finds an instance method, public or not, with exactly that case-sensitive name
                // and no parameters. Special-name methods such as property accessors are refused,
                // as is any method whose return type is not MobileAdminDocument or a subclass. For
                // example, "?method=ShowDetails" calls ShowDetails(), while a name that matches
                // only an overload with parameters finds nothing.
                MethodInfo methodInfo = GetType().GetMethod( method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[ 0 ], new ParameterModifier[ 0 ] );
                if ( methodInfo != null && !methodInfo.IsSpecialName && typeof( MobileAdminDocument ).IsAssignableFrom( methodInfo.ReturnType ) )
                {
                    try
                    {
                        result = (MobileAdminDocument) methodInfo.Invoke( this, new object[ 0 ] );
                    }
                    catch ( TargetInvocationException e )
                    {
                        // the page's handlers look for the method's own exception
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
                    }
                }
            }
            else
            {
                result = DisplayServiceHomePage();
            }

            // Reached for an unknown or ineligible method name, or when the invoked method
            // returned null. The result is a 400 and a popup that quotes the raw URL and links to
            // ServiceHomePage.
            if ( result == null )
            {
                StatusCode = 400;
                result = new XmlPopup( "Error: The URL " + Request.RawUrl + " does not map to a page", ServiceHomePage );
            }

            return result;
        }

        /// <summary>
        /// Called by DoGet and DoPost. This method evaluates the method QueryString variable to determine which method to
        /// call on this class. If no page results, the method returns 400 with an error popup.
        /// </summary>
        protected virtual void DispatchMethod()
        {
            MobileAdminDocument result = DispatchMethodWork();

            // The override is applied after the page method ran, so a positive _statusCode wins
            // over any status that method set, and it is applied before the body is written.
            if ( _statusCode > 0 )
            {
                Response.StatusCode = _statusCode;
            }

            result.WriteResponse( Response );
        }

        protected bool IsPost()
        {
            return _isPost;
        }

        protected uint FormGetUint( string key )
        {
            // The posted field is looked up under the localized text of key, not under key itself.
            // Parse throws when the field is missing or not numeric, and that exception reaches
            // the generic 500 handler in ExecuteWorkProcessRequest.
            return uint.Parse( Form[ GetLocalString( key ) ] );
        }

        protected string FormGetString( string key )
        {
            return Form[ GetLocalString( key ) ];
        }

        protected bool FormGetBool( string key )
        {
            string value = FormGetString( key );

            // Only the text "true", in any case, counts as true. A missing field or any other
            // value, such as "on" or "1", gives false.
            return value != null && value.ToLower() == "true";
        }

        protected int FormGetInt( string key )
        {
            return int.Parse( Form[ GetLocalString( key ) ] );
        }

        private void BadRequest()
        {
            BadRequest( "Bad Request" );
        }

        /// <summary>
        /// Writes a small HTML page with the message, sets status 403 with the description "Bad
        /// Request", and ends the response.
        /// </summary>
        private void BadRequest( string sMessage )
        {
            Response.StatusDescription = "Bad Request";
            Response.StatusCode = 403;
            Response.Write( "<html><head><title>403 - Bad Request</title></head><body>" );
            Response.Write( sMessage );
            Response.Write( "</body></html>" );
            Response.End();
        }

        protected void Log( string sMessage )
        {
            // Goes to the configured Trace listeners, not to the audit log or event log.
            Trace.WriteLine( sMessage );
        }

        private bool IsServerInList( string strServer )
        {
            // A null server, or no loaded user, passes the check. A server missing from the user's
            // list gets a localized "removed" popup that links to Servers.cs and tells the client
            // to clear that page from its cache, plus status 400. The false result stops
            // ExecuteWorkProcessRequest from running any verb handler.
            if ( strServer != null &&  CurrentUserInfo != null && !CurrentUserInfo.Servers.ContainsServer( strServer ) )
            {
                XmlPopup popup = new XmlPopup( String.Format( GetLocalString( "Server Removed Error" ), strServer ), "Servers.cs" );
                popup.AddClearCache( "Servers.cs" );
                popup.WriteResponse( Response );
                Response.StatusCode = 400;
                return false;
            }
            return true;
        }

        public BasePage()
        {
            // Resources named "Quamelor.MobileAdmin.Common" are read from the assembly of the
            // concrete page type, so a page class in another assembly needs that resource embedded
            // there too.
            resourceManager = new ResourceManager(
                "Quamelor.MobileAdmin.Common",
                this.GetType().Assembly);
            // Keys that differ only in case ("User name", "User Name") share one entry in the compiled resources.
            resourceManager.IgnoreCase = true;
        }

        /// <summary>
        /// Constructor for creating sub-pages.
        /// </summary>
        public BasePage(BasePage parentPage) : this() 
        {
            // A sub-page reuses the parent's resource manager instead of the one this() created.
            // It also copies the server name and connect-as credentials, but not the request, user
            // info, server path or Windows credentials, so members that need those fail on a
            // sub-page.
            resourceManager = parentPage.resourceManager;
            this.sServer = parentPage.sServer;
            this.sConnectAsPassword = parentPage.sConnectAsPassword;
            this.sConnectAsUsername = parentPage.sConnectAsUsername;
        }


        /// <summary>
        /// Runs one request end to end and always ends and returns the response wrapper. The order
        /// matters: user info and the server name must be set before LoadCredentials and
        /// IsServerInList read them.
        /// </summary>
        public HttpResponseWrapper ExecuteWorkProcessRequest( string loginUsername, string windowsUsername, string windowsPassword, HttpRequestWrapper request )
        {
            this.windowsUsername = windowsUsername;
            this.windowsPassword = windowsPassword;

            currentUserInfo = ServerSettings.Instance.GetUserInfo( loginUsername );

            requestWrapper = request;
            sMethod = request.HttpMethod;
            sServerPath = request.QueryString[ "server" ];
            // A server path may hold '|'-separated segments, and the target server is the last
            // one. For example, "grp|sub|srv01" gives ServerName "srv01", while ServerPath keeps
            // the whole string.
            if ( sServerPath != null && sServerPath.IndexOf( "|" ) >= 0 )
            {
                sServer = sServerPath.Substring( sServerPath.LastIndexOf( "|" ) + 1 );
            }
            else
            {
                sServer = sServerPath;
            }
            _isPost = request.HttpMethod == "POST";
            SetRequestLanguage( request.UserLanguages );

            // Replaces any response created on demand before this call, so output starts empty for
            // this request.
            responseWrapper = new HttpResponseWrapper();

            LoadCredentials();

            try
            {
                object oSender = null;
                EventArgs e = null;


                if ( IsServerInList( ServerName ) )
                {
                    // Verb names are compared case-sensitively, so a lowercase "get" falls through
                    // to DoUnsupported.
                    if ( sMethod.Equals( "GET" ) )
                    {
                        DoGet( oSender, e );
                    }
                    else if ( sMethod.Equals( "POST" ) )
                    {
                        DoPost( oSender, e );
                    }
                    else if ( sMethod.Equals( "DELETE" ) )
                    {
                        DoDelete( oSender, e );
                    }
                    else if ( sMethod.Equals( "HEAD" ) )
                    {
                        DoHead( oSender, e );
                    }
                    else if ( sMethod.Equals( "MONITOR" ) )
                    {
                        DoMonitor( oSender, e );
                    }
                    else
                    {
                        DoUnsupported( oSender, e );
                    }
                }
            }
            catch ( WMIPageException )
            {
                // swallow this; Response.End() has been called.
            }
            catch ( MobileAdminPermissionException e )
            {
                // A failed AutoVerifyPermission lands here: the popup built by VerifyPermission is
                // sent with status 400.
                Response.StatusCode = 400;
                e.PermissionFailDescription.WriteResponse( Response );
            }
            catch ( Exception ex )
            {
                // Any other failure gets a generic localized popup with status 500. The full
                // exception goes to WriteEventLogException after the popup has been written.
                Response.ContentType = "text/xml";
                Response.StatusCode = 500;
                XmlPopup popup = new XmlPopup( GetLocalString( "Unexpected Error" ) );
                popup.WriteResponse( Response );

                WriteEventLogException( ex );
            }

            Response.End();

            return responseWrapper;
        }

        /// <summary>
        /// Throws so the running page method stops at the first missing permission;
        /// ExecuteWorkProcessRequest turns the exception into a 400 response.
        /// </summary>
        protected void AutoVerifyPermission( string permission )
        {
            XmlPopup permissionFail = VerifyPermission( permission );
            if (permissionFail != null)
            {
                throw new MobileAdminPermissionException( permissionFail );
            }
        }

        protected XmlPopup VerifyPermission( string permission )
        {
            // A server with no policy allows everything. Otherwise a missing permission yields a
            // popup naming the permission and its description from ServerSettings, and null means
            // granted.
            if ( CurrentServerInfo.Policy != null && !CurrentServerInfo.Policy.HasPermission( CurrentUserInfo, permission ) )
            {
                XmlPopup result = new XmlPopup( String.Format( "Missing required permission {0} ({1})", permission, ServerSettings.Instance.GetPermissionDescription( permission ) ) );
                return result;
            }
            return null;
        }

        protected bool HasPermission( string permission )
        {
            // Same rule as VerifyPermission: no policy means granted. A single string argument
            // binds to this overload, not the params one.
            if ( CurrentServerInfo.Policy == null )
                return true;

            return CurrentServerInfo.Policy.HasPermission( CurrentUserInfo, permission );
        }

        protected bool HasPermission( params string[] permission )
        {
            if ( CurrentServerInfo.Policy == null )
                return true;

            // How several permissions combine is decided by the policy's own overload.
            return CurrentServerInfo.Policy.HasPermission( CurrentUserInfo, permission );
        }

        protected void LoadCredentials()
        {
            // With no server selected, the user's Windows credentials are used. Otherwise the
            // credentials stored for that server in the user's settings are used, falling back to
            // the Windows credentials when none are stored. CurrentUserInfo must be loaded when a
            // server is named.
            if ( ServerName == null )
            {
                sConnectAsUsername = windowsUsername;
                sConnectAsPassword = windowsPassword;
            }
            else
            {
                if ( !CurrentUserInfo.GetCredentials( ServerName, out sConnectAsUsername, out sConnectAsPassword ) )
                {
                    sConnectAsUsername = windowsUsername;
                    sConnectAsPassword = windowsPassword;
                }
            }
        }

        public XmlForm GetServerLogin( string message )
        {
            return GetServerLogin( this, message );
        }

        /// <summary>
        /// Builds the access-denied form shown when the connect-as account is refused. It shows
        /// which account failed on which server, pre-fills the account and password, and submits to
        /// ServerHomePage so the server page is requested again. A Back link returns to Servers.cs.
        /// </summary>
        public static XmlForm GetServerLogin( BasePage page, string message )
        {
            XmlForm result = new XmlForm( String.Format( page.GetLocalString( "Service Unauthorized" ), message ) );

            string connectedUsernameDetail = String.Format( page.GetLocalString( "AccessDeniedComputer" ), page.ConnectAsUsername, page.ServerName );

            result.AddLabel( connectedUsernameDetail );
            result.AddTextfield( page.GetLocalString( "Connect as" ), page.ConnectAsUsername, true );
            result.AddPassword( page.GetLocalString( "Password" ), page.ConnectAsPassword, false );
            result.AddSubmit( page.GetLocalString( "Connect" ), page.ServerHomePage );
            result.AddLink( page.GetLocalString( "Back" ), "Servers.cs", "cancel" );

            return result;
        }


        /// <summary>
        /// Writes all exception messages to the EventLog.
        /// </summary>
        protected void WriteEventLogException( Exception ex )
        {
            // Builds one text block from the exception's ToString and appends each inner
            // exception's ToString after a blank line. For example, an exception with one inner
            // exception gives two blocks separated by "\n\n".
            string message = ex.ToString();

            Exception current = ex.InnerException;
            while ( current != null )
            {
                message = message + "\n\n" + current.ToString();
                current = current.InnerException;
            }

            try
            {
                // A failure writing the event log, such as a missing source or no rights, adds its
                // message to the text, and any other exception is ignored. Logging therefore never
                // breaks the request, and the error report below still includes the failure.
                EventLog.WriteEntry( "Quamelor Mobile Admin", message, EventLogEntryType.Error );
            }
            catch ( Win32Exception w )
            {
                message += w.Message;
            }
            catch ( Exception )
            {
                // not likely
            }

            // Only when SendErrors is on is the assembled text sent through ErrorReporter as well.
            if ( Settings.SendErrors )
            {
                ErrorReporter.SendError( message );
            }
        }
    }
}
