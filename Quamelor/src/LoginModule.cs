/*
 * Base for a chain of login steps, each wrapping the next. A module built on another shares that
 * module's user IDs, passwords, extra info and string resources, so every step in the chain reads
 * and writes the same credentials. Setting Context passes the request down the chain, and only the
 * innermost module reads the X-SessionID request header. That header holds space-separated
 * MODULEID:encoded tokens; each module reads and writes its own token through sessionID, which
 * resolves to the innermost module's copy. A subclass's Authenticate ends by calling
 * SubAuthenticate, which either continues into the wrapped module or writes the tokens back as a
 * response header.
 */
using System;
using System.Security.Principal;
using System.Management;
using System.Resources;
using System.Text;
using System.Web;
using System.Collections;
using System.Collections.Specialized;
using System.Net.NetworkInformation;

namespace Quamelor
{
    public abstract class LoginModule
    {
        /// <summary>
        /// Module IDs, used as keys in UserIDs and as token prefixes in the session ID.
        /// </summary>
        public const string RSA = "ACE";
        public const string Windows = "WIN";
        public const string PasswordFile = "PWFILE";
        public const string DeviceID = "DEVICE";
        public const string LDAP = "LDAP";
        public const string Password = "MAPW";
        public const string RADIUS = "RADIUS";
        public const string ServerVerification = "SRV";

        protected NameValueCollection _userIDs = null;
        protected NameValueCollection _passwords = null;
        protected ListDictionary _extraInfo = null;

        protected System.Resources.ResourceManager resourceManager;

        private HttpContext _context;
        private string _sessionID;

        protected LoginModule _subModule = null;

        public LoginModule(LoginModule module)
        {
            _subModule = module;

            // if a subModule was not provided then we will have to do the following
            if (_subModule == null)
            {
                resourceManager = new System.Resources.ResourceManager("Quamelor.AuthProxy",
                    typeof(LoginModule).Assembly);// loads the string resources

                _extraInfo = new ListDictionary();
                _passwords = new NameValueCollection();
                _userIDs = new NameValueCollection();
            }

                // if the subModule was provided then we copy the collection objects
            // from the subModule object received from the constructor
            // this allows the modules to share credentails
            else
            {
                resourceManager = _subModule.resourceManager;

                _extraInfo = _subModule._extraInfo;
                _userIDs = _subModule._userIDs;
                _passwords = _subModule._passwords;
            }
                      
        }

        /// <summary>
        /// On success the wrapped module runs next and its result replaces this one, so the chain
        /// succeeds only if every module does. The innermost module, or any module that fails,
        /// writes the header.
        /// </summary>
        protected bool SubAuthenticate(bool result)
        {
            if (result)
            {
                if (_subModule != null)
                    return _subModule.Authenticate();
            }
            // Reads this instance's own field, not the shared property. After ClearSessionID the
            // value <clear> has no colon, so the X-SessionID header is sent empty.
            if (_sessionID != null)
            {
                string[] cookies = _sessionID.Split(' ');

                string c = ""; // this string object will hold all the cookies that carry a moduleID

                foreach (string cookie in cookies)
                {
                    if (cookie.IndexOf(":") >= 0) 
                    {
                        c += cookie + " ";
                    }
                }
                // For WIN:a DEVICE:b the header is that same string; tokens without a colon are
                // dropped and the trailing space is cut.
                context.Response.AppendHeader("X-SessionID", c.Length > 0 ? c.Substring(0, c.Length - 1) : c); // this will append the cookie and remove the trailing space (this makes it compliant with the http standards)
            }
            return result;
        }

        public abstract string ModuleID { get; }

        public abstract bool Authenticate();
        protected MobileAdminSettings Settings
        {
            get { return MobileAdminSettings.Instance; }
        }

        /// <summary>
        /// Decode and Encode are inverses: the text travels as UTF-8 bytes, is encoded by the
        /// settings helper and is carried as ASCII.
        /// </summary>
        public string Decode(string encodedString)
        {                        
            return Encoding.UTF8.GetString(MobileAdminSettings.GetBase64DecodedValue(Encoding.ASCII.GetBytes(encodedString)));            
        }

        public string Encode(string plainText)
        {            
            return Encoding.ASCII.GetString(MobileAdminSettings.GetBase64EncodedValue(Encoding.UTF8.GetBytes(plainText)));            
        }

        protected string GetLocalString(string key)
        {
            try
            {
                return resourceManager.GetString(key);
            }
            catch (Exception)
            {
                // A lookup that throws yields a placeholder that names the key instead of an
                // exception.
                return string.Format("Unknown String {0}", key);
            }
        }
                 
        protected void popupError(HttpResponse response, string error)
        {
            // All three helpers answer with status 400 and an XML popup body; exitApp passes no
            // next URL.
            response.StatusCode = 400;
            XmlPopup p = new XmlPopup(error, "Servers.cs");
            p.WriteResponse(response);
        }
        protected void exitApp(HttpResponse response, string error)
        {
            response.StatusCode = 400;
            XmlPopup p = new XmlPopup(error);
            p.WriteResponse(response);
        }
        protected void popupError(HttpResponse response, string error, string nextURL)
        {
            response.StatusCode = 400;
            XmlPopup p = new XmlPopup(error, nextURL);
            p.WriteResponse(response);
        }

        public virtual string LastMessage { get { return null; } }
        public IDictionary ExtraInfo { get { return _extraInfo; } }
        public NameValueCollection UserIDs { get { return _userIDs; } }
        public NameValueCollection Passwords { get { return _passwords; } }

        protected string sessionID
        {
            get
            {
                // Get and set both reach the innermost module, so every module in the chain sees
                // one session ID; the setter also keeps each outer copy in step.
                if (_subModule != null)
                    return _subModule.sessionID;
                else
                    return _sessionID;
            }

            set
            {
                if (_subModule != null)
                    _subModule.sessionID = value;

                _sessionID = value;
            }
        }

        /// <summary>
        /// Does nothing until Context has been set.
        /// </summary>
        protected void SetSessionIDCredentials(string creds)
        {
            if (_context!= null)
            {
                if (sessionID == null)
                {
                    sessionID = ModuleID + ":" + Encode(creds);
                }
                else
                {                                       
                    // This substring test only chooses between appending and rebuilding; the
                    // rebuild below matches tokens by prefix.
                    if (sessionID.IndexOf(ModuleID + ":") == -1)
                    {
                        sessionID = sessionID + " " + ModuleID + ":" + Encode(creds);
                    }
                    else
                    {                                  
                        // An existing token for this module is replaced: with module DEVICE, WIN:a
                        // DEVICE:b becomes WIN:a DEVICE:c, keeping the other tokens in order and
                        // putting the new one last.
                        string[] cookies = sessionID.Split(' ');
                        sessionID = "";
                        foreach (string cookie in cookies)
                        {
                            if (!cookie.StartsWith(ModuleID + ":"))
                            {
                                sessionID = sessionID + cookie + " ";
                            }
                        }
                        sessionID = sessionID + ModuleID + ":" + Encode(creds);
                    }
                }
            }
        }
        protected string GetSessionIDCredentials()
        {
            if (sessionID != null)
            {
                string[] cookies = sessionID.Split(' ');
                foreach (string cookie in cookies)
                {
                    if (cookie.StartsWith(ModuleID + ":"))
                    {
                        // Takes the text between the first and second colon, so the encoded form
                        // must contain no colon or space to come back intact.
                        string enc = cookie.Split(':')[1];
                        return Decode(enc);
                    }
                }
            }
            return null;
        }
        protected void ClearSessionID()
        {
            // Sets only this instance's field, which SubAuthenticate reads when it writes the
            // header.
            _sessionID = "<clear>";
        }

        public HttpContext Context
        {
            set
            {
                // The context is passed down the chain, so every module works on the same request.
                _context = value;
                if (_subModule != null)
                    _subModule.Context = value;

                if (_context != null && _subModule == null)
                {
                    // we only need to do this if this module is at the top of the stack                    
                    _sessionID = _context.Request.Headers["X-SessionID"];                    
                    // only top module will read the cookie to avoid confusion
                                                                  
                }
            }
        }
        protected HttpContext context
        {
            get { return _context; }
        }
    }
}
