using System;
using System.Web;
using System.Management;
using System.Runtime.InteropServices;
using Net = System.Net;

namespace Quamelor.MobileAdmin
{
    public class RADIUSLoginModule : LoginModule
    {
        public RADIUSLoginModule( LoginModule module )
            : base( module )
        { }

        public override string ModuleID
        {
            get
            {
                return "RADIUS";
            }
        }

        public override bool Authenticate()
        {
            string username = GetSessionIDCredentials();
            if( username == null )
            {
                switch( context.Request.QueryString["auth"] )
                {
                    case "AuthenticateRadius":
                        doRadiusLogin( context.Request, context.Response );
                        break;
                    case "RadiusChallenge":
                        doRadiusLogin( context.Request, context.Response );
                        break;
                    default:
                    displayRADIUSLogin( context.Response );
                    break;
                }
                return SubAuthenticate( false );
            }
            else
            {
                UserIDs[ModuleID] = username;
                return SubAuthenticate( true );
            }
        }

        private void displayRADIUSLogin( HttpResponse response )
        {
            response.StatusCode = 400;
            XmlForm loginForm = new XmlForm( GetLocalString( "Quamelor Mobile Admin" ) );
            loginForm.AddLabel( GetLocalString( "RADIUS Authentication" ) );
            loginForm.AddTextfield( GetLocalString( "UserName:" ), "", true );
            loginForm.AddPassword( GetLocalString( "Password:" ), "", false );
            loginForm.AddLabel( GetLocalString( "Leave Password blank for challenge" ) );
            loginForm.AddSubmit( GetLocalString( "Login" ), "Servers.cs?auth=AuthenticateRadius", GetLocalString( "Verifying Password..." ) );
            loginForm.WriteResponse( response );
            return;
        }

        private void displayRadiusChallenge( HttpResponse response, string challenge, string state, string username )
        {
            response.StatusCode = 400;
            XmlForm passwordChange = new XmlForm( GetLocalString( "Quamelor Mobile Admin" ) );
            passwordChange.AddLabel( GetLocalString( "Challenge:" ), challenge );
            passwordChange.AddTextfield( GetLocalString( "Enter response:" ), "", true );
            passwordChange.AddSubmit( GetLocalString( "Done" ), "Servers.cs?auth=RadiusChallenge&state=" + state + "&username=" + username );
            passwordChange.WriteResponse( response );
        }

        private void doRadiusLogin( HttpRequest request, HttpResponse response )
        {
            try
            {
                string username = request.Form[GetLocalString( "UserName:" )];
                string passwd = request.Form[GetLocalString( "Password:" )];
                string auth = request.QueryString["auth"];
                string proxyStateString = "";
                byte[] proxyState = new byte[0];
                if (auth == "RadiusChallenge")
                {
                    proxyStateString = request.QueryString["state"];
                    if (proxyStateString != "" && proxyStateString != null)
                    {
                        string[] octets = proxyStateString.Split('-');
                        proxyState = new byte[octets.Length];
                        for (int i = 0; i < proxyState.Length; i++)
                        {
                            proxyState[i] = byte.Parse(octets[i], System.Globalization.NumberStyles.HexNumber);
                        }
                    }
                    passwd = request.Form[GetLocalString("Enter response:")];
                    username = request.QueryString["username"];
                    AuditLog.LogEvent( 2, "Authentication", "Answering an ACCESS_CHALLENGE for {0}", username );
                }
                else
                {
                    AuditLog.LogEvent( 2, "Authentication", "Sending ACCESS_REQUEST for {0}", username );
                }
                string serverName = MobileAdminSettings.Instance.RADIUSServer;
                string secretKey = MobileAdminSettings.Instance.RADIUSSharedSecret;
                if( passwd == "" )
                {
                    passwd = "not entered";
                }
                // Create a new RadiusClient object
                Net.Radius.RadiusClient client = new Net.Radius.RadiusClient( serverName, secretKey );
                Net.Radius.RadiusPacket reply;
                Net.Radius.RadiusPacket request_packet = client.Authenticate( username, passwd );
                // Sometimes needed to respond to a challenge.
                if( auth == "RadiusChallenge" && proxyStateString != "" )
                    request_packet.SetAttributes( Net.Radius.RadiusAttributeType.STATE, proxyState );

                bool alldone = false;
                for (int sendCount = 0; sendCount < 10 && !alldone; sendCount++)
                {
                    reply = client.SendAndReceivePacket( request_packet, 10 );
                    if( reply == null )
                    {
                        throw new Exception( "Can't contact remote radius server!" );
                    }

                    //Check to see if the reply is to our request.
                    if( reply.Identifier == request_packet.Identifier )
                    {

                        switch( reply.Type )
                        {
                            case Net.Radius.RadiusPacketType.ACCESS_ACCEPT:
                                // Authentication accepted
                                response.StatusCode = 400;
                                XmlPopup loginOk = new XmlPopup( GetLocalString( "Password Accepted." ), "Servers.cs" );
                                SetSessionIDCredentials( username );
                                loginOk.WriteResponse( response );
                                AuditLog.LogEvent( 2, "Authentication", "Received an ACCESS_ACCEPT" );
                                alldone = true;
                                break;
                            case Net.Radius.RadiusPacketType.ACCESS_CHALLENGE:
                                string state = "";
                                string message = "";
                                foreach( Net.Radius.RadiusAttribute attr in reply.Attributes )
                                {
                                    if( attr.Type == Net.Radius.RadiusAttributeType.STATE )
                                        state = attr.Value;
                                    if( attr.Type == Net.Radius.RadiusAttributeType.REPLY_MESSAGE )
                                        message = attr.Value;
                                }
                                AuditLog.LogEvent( 2, "Authentication", "Received an ACCESS_CHALLENGE" );
                                displayRadiusChallenge( response, message, state, username );
                                alldone = true;
                                break;
                            default:
                                response.StatusCode = 400;
                                alldone = true;
                                popupError( response, GetLocalString( "Rejected" ) );
                                break;
                        }
                    }
                    else
                    {
                        AuditLog.LogEvent( 2, "Authentication", "Received an ACCESS_CHALLENGE not for us" );
                    }
                }
            }
            catch( Exception e )
            {
                popupError( response, e.Message );
            }
        }

    }
    public class RSALoginModule : LoginModule
    {
        [DllImport( "aceclnt.dll", CharSet = CharSet.Ansi )]
        private static extern int AceGetPinParams( int SdiHandle, IntPtr pin );

        [StructLayout( LayoutKind.Sequential )]
        protected class SD_PIN
        {
            public char Min;
            public char Max;
            public char Selectable;
            public char Alphanumeric;
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 18 )]
            public string System;
        }

        [DllImport( "aceclnt.dll", CharSet = CharSet.Ansi )]
        private static extern int SD_Init( ref Int32 SdiHandle );

        [DllImport( "aceclnt.dll", CharSet = CharSet.Ansi )]
        private static extern int SD_Lock( Int32 SdiHandle, String username );

        [DllImport( "aceclnt.dll", CharSet = CharSet.Ansi )]
        private static extern int SD_Check( Int32 SdiHandle, String passcode, String username );

        [DllImport( "aceclnt.dll", CharSet = CharSet.Ansi )]
        private static extern int SD_ClientCheck( Int32 SdiHandle, String passcode, String username, long client_addr );

        [DllImport( "aceclnt.dll", CharSet = CharSet.Ansi )]
        private static extern int SD_Pin( Int32 SdiHandle, String pin );

        [DllImport( "aceclnt.dll", CharSet = CharSet.Ansi )]
        private static extern int SD_Next( Int32 SdiHandle, String next );

        [DllImport( "aceclnt.dll", CharSet = CharSet.Ansi )]
        private static extern int SD_Close( Int32 SdiHandle );

        public struct AceResults
        {
            public const int ACE_SUCCESS = 1;
            public const int ACE_ERR_START = 100;
            public const int ACE_ERR_INVALID_HANDLE = 101;
            public const int ACE_ERR_NOT_INITIALIZED = 102;
            public const int ACE_PROCESSING = 150;
            public const int ACE_START = 200;
            public const int ACE_CFGFILE_NOT_FOUND = 201;
            public const int ACE_CFGFILE_READ_FAIL = 202;
            public const int ACE_EVENT_CREATE_FAIL = 203;
            public const int ACE_SEMAPHORE_CREATE_FAIL = 204;
            public const int ACE_THREAD_CREATE_FAIL = 205;
            public const int ACE_SOCKET_LIB_NOT_FOUND = 206;
            public const int ACE_PTHREAD_FAIL = 207;
            public const int ACE_PTHREAD_CREATE_FAIL = 208;
            public const int ACE_PTHREADATTR_FAIL = 209;
            public const int ACE_PTHREADATTR_CREATE_FAIL = 210;
            public const int ACE_PTHREADCONDVAR_CREATE_FAIL = 211;
            public const int ACE_PTHREADMUTEX_CREATE_FAIL = 212;
            public const int ACE_NET_START = 300;
            public const int ACE_NET_SEND_PACKET_FAIL = 301;
            public const int ACE_NET_WAITING_TIMEOUT = 302;
            public const int ACE_INIT_START = 400;
            public const int ACE_INIT_NO_RESOURCE = 402;
            public const int ACE_INIT_SOCKET_FAIL = 403;
            public const int ACE_INIT_SYNCRONIZE_FAIL = 404;
            public const int ACE_CHECK_START = 500;
            public const int ACE_CHECK_PIN_REQ_NOT_KNOWN = 502;
            public const int ACE_TOO_MANY_CALLERS = 700;
            public const int ACE_NOT_ENOUGH_STORAGE = 750;
            public const int ACE_INVALID_ARG = 800;
            public const int ACE_UNDEFINED = 900;
            public const int ACE_UNDEFINED_USERNAME = 901;
            public const int ACE_UNDEFINED_PASSCODE = 902;
            public const int ACE_UNDEFINED_NEXT_PASSCODE = 903;
            public const int ACE_UNDEFINED_PIN = 904;
            public const int ACE_UNDEFINED_CLIENTADDR = 905;
        }

        public struct AceResponse
        {
            public const int ACM_OK = 0;
            public const int ACM_ACCESS_DENIED = 1;
            public const int ACM_NEXT_CODE_REQUIRED = 2;
            public const int ACM_NEXT_CODE_BAD = 4;
            public const int ACM_NEW_PIN_REQUIRED = 5;
            public const int ACM_NEW_PIN_ACCEPTED = 6;
            public const int ACM_NEW_PIN_REJECTED = 7;
            public const int ACM_SHELL_OK = 8;
            public const int ACM_SHELL_BAD = 9;
            public const int ACM_TIME_OK = 10;
            public const int ACM_SUSPECT_ACK = 13;
            public const int ACM_LOG_ACK = 16;
            public const int ACM_NO_SERVER = 23;
            public const int ACM_INVALID_SERVER = 24;
            public const int ACM_OK_2 = 25;
            public const int ACM_DOWNGRADE = 26;
            public const int ACM_ACK_NAMELOCK = 27;
            public const int ACM_ENTRY_ERR = -1;
        }


        public RSALoginModule( LoginModule module ) :
            base( module )
        {
        }
        public override string ModuleID
        {
            get
            {
                return "ACE";
            }
        }

        private void doSecurIDNewPIN( HttpRequest request, HttpResponse response )
        {
            try
            {
                int handle = int.Parse( request.QueryString["handle"] );
                String pin = request.Form[GetLocalString( "PIN:" )];
                string confirm = request.Form[GetLocalString( "Confirm:" )];
                String login = request.QueryString["login"];
                SD_PIN pininfo = getPinInfo( handle );

                if( pin.CompareTo( confirm ) != 0 )
                {
                    popupError( response, GetLocalString( "ConfirmPINNoMatch" ), "?auth=displaySecurIDNewPIN&handle=" + handle + "&login=" + login );
                    return;
                }
                else if( pin.Length < pininfo.Min || pin.Length > pininfo.Max )
                {
                    popupError( response,
                        String.Format( GetLocalString( "InvalidPINLength" ), ((int)pininfo.Min).ToString(), ((int)pininfo.Max).ToString() ),
                        "?auth=displaySecurIDNewPIN&handle=" + handle + "&login=" + login );
                    return;
                }

                int retval = SD_Pin( handle, pin );

                switch( retval )
                {
                    case RSALoginModule.AceResults.ACE_ERR_INVALID_HANDLE:
                        popupError( response, GetLocalString( "Invalid handle." ) );
                        SD_Close( handle );
                        break;
                    case RSALoginModule.AceResponse.ACM_NEW_PIN_ACCEPTED:
                        popupError( response, GetLocalString( "New PIN accepted." ), "?auth=displaySecurIDLogin&login=" + login );
                        SD_Close( handle );
                        break;
                    case RSALoginModule.AceResponse.ACM_NEW_PIN_REJECTED:
                        popupError( response, GetLocalString( "New PIN rejected." ) );
                        SD_Close( handle );
                        break;
                    case RSALoginModule.AceResults.ACE_INVALID_ARG:
                        popupError( response, GetLocalString( "Invalid arguments." ), "?auth=displaySecurIDNewPIN&handle=" + handle + "&login=" + login );
                        break;
                    default:
                        popupError( response, String.Format( GetLocalString( "AceUnexpectedError" ), retval ) );
                        SD_Close( handle );
                        break;
                }
            }
            catch( DllNotFoundException )
            {
                popupError( response, GetLocalString( "AceAgentNotFound" ) );
            }
        }

        private void doSecurIDGeneratePIN( HttpRequest request, HttpResponse response )
        {
            try
            {
                String login = request.QueryString["login"];
                int handle = int.Parse( request.QueryString["handle"] );
                SD_PIN pininfo = getPinInfo( handle );
                int retval = SD_Pin( handle, pininfo.System );

                switch( retval )
                {
                    case RSALoginModule.AceResults.ACE_ERR_INVALID_HANDLE:
                        popupError( response, GetLocalString( "Invalid handle." ) );
                        break;
                    case RSALoginModule.AceResponse.ACM_NEW_PIN_ACCEPTED:
                        popupError( response, string.Format( GetLocalString( "NewPINValue" ), pininfo.System ), "?auth=displaySecurIDLogin&login=" + login );
                        break;
                    case RSALoginModule.AceResponse.ACM_NEW_PIN_REJECTED:
                        popupError( response, GetLocalString( "New PIN rejected." ) );
                        break;
                    case RSALoginModule.AceResults.ACE_INVALID_ARG:
                        popupError( response, GetLocalString( "Invalid arguments." ), "?auth=displaySecurIDNewPIN&handle=" + handle + "&login=" + login );
                        break;
                    default:
                        popupError( response, String.Format( GetLocalString( "AceUnexpectedError" ), retval ) );
                        break;
                }
                SD_Close( handle );
            }
            catch( DllNotFoundException )
            {
                popupError( response, GetLocalString( "AceAgentNotFound" ) );
            }
            catch( Exception e )
            {
                popupError( response, string.Format( GetLocalString( "Error:" ), e.Message ) );
            }
        }

        public override bool Authenticate()
        {
            string username = GetSessionIDCredentials();
            if( username == null )
            {
                switch( context.Request.QueryString["auth"] )
                {
                    case "displaySecurIDNewPIN":
                        int handle = int.Parse( context.Request.QueryString["handle"] );
                        displaySecurIDNewPIN( context.Response, handle, context.Request.QueryString["login"] );
                        break;
                    case "loginSecurID":
                        doSecurIDLogin( context.Request, context.Response );
                        break;
                    case "securIDNextToken":
                        doSecurIDNextToken( context.Request, context.Response );
                        break;
                    case "securIDNewPIN":
                        doSecurIDNewPIN( context.Request, context.Response );
                        break;
                    case "securIDGeneratePIN":
                        doSecurIDGeneratePIN( context.Request, context.Response );
                        break;
                    default:
                        displaySecurIDLogin( context.Response, context.Request.QueryString["login"] );
                        break;
                }
                return SubAuthenticate( false );
            }
            else
            {
                UserIDs[ModuleID] = username;
                return SubAuthenticate( true );
            }
        }

        private void doSecurIDNextToken( HttpRequest request, HttpResponse response )
        {
            try
            {
                int handle = int.Parse( request.QueryString["handle"] );
                Object passcode = request.Form[GetLocalString( "EnterNextToken" )];
                Object login = request.QueryString["login"];
                int retval = SD_Next( handle, passcode as string );

                switch( retval )
                {
                    case RSALoginModule.AceResponse.ACM_OK:
                        SD_Close( handle );
                        response.StatusCode = 400;
                        XmlPopup loginOk = new XmlPopup( GetLocalString( "PASSCODE Accepted." ), "?auth=displayWindowsLogin&login=" + login );
                        SetSessionIDCredentials( login as string );
                        loginOk.WriteResponse( response );
                        break;
                    case RSALoginModule.AceResults.ACE_UNDEFINED_NEXT_PASSCODE:
                        popupError( response, GetLocalString( "Invalid Size" ) );
                        break;
                    case RSALoginModule.AceResults.ACE_ERR_INVALID_HANDLE:
                        popupError( response, GetLocalString( "Invalid handle." ) );
                        break;
                    case RSALoginModule.AceResponse.ACM_ACCESS_DENIED:
                        popupError( response, GetLocalString( "Access denied." ) );
                        break;
                    default:
                        popupError( response, String.Format( GetLocalString( "AceUnexpectedError" ), retval ) );
                        break;
                }
            }
            catch( DllNotFoundException )
            {
                popupError( response, GetLocalString( "AceAgentNotFound" ) );
            }
        }

        private void displaySecurIDNextToken( HttpResponse response, int handle, string username )
        {
            response.StatusCode = 400;
            XmlForm loginForm = new XmlForm( GetLocalString( "Quamelor Mobile Admin" ) );
            loginForm.AddImage(null, null, "securid.png");
            loginForm.AddPassword( GetLocalString( "EnterNextToken" ), "", true );
            loginForm.AddSubmit( GetLocalString( "Login" ), "Servers.cs?auth=securIDNextToken&handle=" + handle + "&login=" + username, GetLocalString( "Verifying PASSCODE..." ) );
            loginForm.WriteResponse( response );
        }

        private void displaySecurIDLogin( HttpResponse response, string login )
        {
            response.StatusCode = 400;
            XmlForm loginForm = new XmlForm( GetLocalString( "Quamelor Mobile Admin" ) );
            loginForm.AddImage(null, null, "securid.png");
            loginForm.AddTextfield( GetLocalString( "Enter USERNAME:" ), login, true );
            loginForm.AddPassword( GetLocalString( "Enter PASSCODE:" ), "", true );
            loginForm.AddSubmit( GetLocalString( "Login" ), "Servers.cs?auth=loginSecurID", GetLocalString( "Verifying PASSCODE..." ) );
            loginForm.WriteResponse( response );
        }

        private SD_PIN getPinInfo(int handle)
        {
            IntPtr ptr = Marshal.AllocHGlobal( Marshal.SizeOf( typeof( SD_PIN ) ) );
            AceGetPinParams( handle, ptr );
            SD_PIN pininfo = (SD_PIN)Marshal.PtrToStructure( ptr, typeof( SD_PIN ) );
            Marshal.FreeHGlobal( ptr );
            return pininfo;
        }

        private void displaySecurIDNewPIN( HttpResponse response, int handle, string username )
        {
            SD_PIN pininfo = getPinInfo( handle );

            response.StatusCode = 400;

            XmlForm loginForm = new XmlForm( GetLocalString( "Quamelor Mobile Admin" ) );
            loginForm.AddImage(null, null, "securid.png");
            switch( (int)pininfo.Selectable )
            {
                case 0:   // System picks PIN
                    loginForm.AddLabel( GetLocalString( "PromptCannotChoosePIN" ), "" );
                    loginForm.AddPost( GetLocalString( "Generate PIN" ), "?auth=securIDGeneratePIN&handle=" + handle + "&login=" + username, "", GetLocalString( "ConfirmGeneratePIN" ) );
                    break;
                case 1:   // Prompt no require
                    if( pininfo.Min == pininfo.Max )
                        loginForm.AddLabel( string.Format( GetLocalString( "PromptChoosePINFixed" ), ((int)pininfo.Min).ToString() ), "" );
                    else
                        loginForm.AddLabel( string.Format( GetLocalString( "PromptChoosePIN" ), ((int)pininfo.Min).ToString(), ((int)pininfo.Max).ToString() ), "" );
                    loginForm.AddPassword( GetLocalString( "PIN:" ), "", false );
                    loginForm.AddPassword( GetLocalString( "Confirm:" ), "", false );
                    loginForm.AddPost( GetLocalString( "Generate PIN" ), "?auth=securIDGeneratePIN&handle=" + handle + "&login=" + username, "", GetLocalString( "ConfirmGeneratePIN" ) );
                    loginForm.AddSubmit( GetLocalString( "Save" ), "Servers.cs?auth=securIDNewPIN&handle=" + handle + "&login=" + username, GetLocalString( "Saving new PIN..." ) );
                    break;
                case 2:   // Prompt required, cannot generate
                    if( pininfo.Min == pininfo.Max )
                        loginForm.AddLabel( string.Format( GetLocalString( "PromptMustChoosePINFixed" ), ((int)pininfo.Min).ToString() ), "" );
                    else
                        loginForm.AddLabel( string.Format( GetLocalString( "PromptMustChoosePIN" ), ((int)pininfo.Min).ToString(), ((int)pininfo.Max).ToString() ), "" );
                    loginForm.AddPassword( GetLocalString( "PIN:" ), "", false );
                    loginForm.AddPassword( GetLocalString( "Confirm:" ), "", false );
                    loginForm.AddSubmit( GetLocalString( "Save" ), "Servers.cs?auth=securIDNewPIN&handle=" + handle + "&login=" + username, GetLocalString( "Saving new PIN..." ) );
                    break;
            }
            loginForm.WriteResponse( response );
        }

        private void doSecurIDLogin( HttpRequest request, HttpResponse response )
        {
            int retval = 0;
            try
            {
                Int32 handle = 0;
                retval = SD_Init( ref handle );

                if( retval == AceResponse.ACM_NO_SERVER )
                    popupError( response, GetLocalString( "AceCannotContactServer" ) );
                else if( retval != AceResponse.ACM_OK )
                    popupError( response, String.Format( GetLocalString( "AceErrorInitializing" ), retval ) );
                else
                {
                    string username = request.Form[GetLocalString( "Enter USERNAME:" )];
                    retval = SD_Lock( handle, username );
                    if( retval == AceResponse.ACM_ACCESS_DENIED )
                        popupError( response, GetLocalString( "AceCannotContactServer" ) );
                    else if( retval != AceResponse.ACM_OK )
                        popupError( response, String.Format( GetLocalString( "AceNameLockFailed" ), retval ) );
                    else
                    {
                        string passcode = request.Form[GetLocalString( "Enter PASSCODE:" )];
                        retval = SD_Check( handle, passcode, username );
                        switch( retval )
                        {
                            case RSALoginModule.AceResponse.ACM_OK:
                                SD_Close( handle );
                                response.StatusCode = 400;
                                XmlPopup loginOk;
                                loginOk = new XmlPopup( GetLocalString( "PASSCODE Accepted." ), "Servers.cs" );
                                SetSessionIDCredentials( username );
                                loginOk.WriteResponse( response );
                                break;
                            case RSALoginModule.AceResponse.ACM_ACCESS_DENIED:
                                SD_Close( handle );
                                popupError( response, GetLocalString( "Access denied." ) );
                                AuditLog.LogEvent( 0, "Authentication", "SecurID logon failed for user {0}", username);
                                break;
                            case RSALoginModule.AceResponse.ACM_INVALID_SERVER:
                                SD_Close( handle );
                                popupError( response, GetLocalString( "Invalid server." ) );
                                break;
                            case RSALoginModule.AceResponse.ACM_NEXT_CODE_REQUIRED:
                                displaySecurIDNextToken( response, handle, username );
                                break;
                            case RSALoginModule.AceResponse.ACM_NEW_PIN_REQUIRED:
                                displaySecurIDNewPIN( response, handle, username );
                                break;
                            default:
                                SD_Close( handle );
                                popupError( response, String.Format( GetLocalString( "AceUnexpectedError" ), retval ) );
                                AuditLog.LogEvent( 0, "Authentication", "SecurID unexpected error for user {0}.  Error {1}", username, retval );
                                break;
                        }
                    }
                }
            }
            catch( DllNotFoundException )
            {
                popupError( response, GetLocalString( "AceAgentNotFound" ) );
            }
        }
    }

    public class RunProgram : WMIPage
    {
        protected override MobileAdminDocument DisplayServiceHomePage()
        {
            string commandError = Request.QueryString["command"];

            XmlForm f = new XmlForm( string.Format( GetLocalString( "Title" ), this.ServerName ) );
            f.AddLabel( GetLocalString( "Directions" ) );
            f.AddLabel( GetLocalString( "Program Not Visible" ) );
            f.AddTextfield( GetLocalString( "Program Name" ), "", true );
            f.AddLink( GetLocalString( "Back" ), ServerHomePage, "cancel" );
            f.AddSubmit(
                GetLocalString( "Run" ),
                CreateUrl( new MobileAdminCommand( Run ) ),
                GetLocalString( "Running program" ) );
            return f;
        }

        protected MobileAdminDocument Run()
        {
            string command = Request.Form[GetLocalString( "Program Name" )];
            MobileAdminDocument document;
            try
            {
                int processid = createProcess( command, null, null );
                string str = "Ran program '{0}' PID: {1}";
                string[] strArray1 = new string[] { command, processid.ToString() };
                this.LogAudit( str, strArray1 );
                document = new XmlPopup( string.Format( GetLocalString( "Success" ), command, processid ) );
            }
            catch( WMIPageException )
            {
                throw;
            }
            catch( Exception ex )
            {
                document = new XmlPopup( ex.Message );
            }
            return document;
        }
    }
}
