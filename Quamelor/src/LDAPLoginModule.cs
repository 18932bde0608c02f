/*
 * Authenticates web users against an LDAP server whose host, port and secure flag come from
 * MobileAdminSettings. On each call, Authenticate binds again with the "user:password" string held
 * through the session credential methods. Without working credentials it shows a login form. A
 * submitted form with auth=loginLDAP binds with the posted values and stores them on success.
 * Reading the entry's Name is what forces each bind.
 */
using System;
using System.Web;
using System.DirectoryServices;

namespace Quamelor
{
	public class LDAPLoginModule : LoginModule
	{
		public LDAPLoginModule(LoginModule module) : base(module) {}

		public override bool Authenticate()
		{
			string ldapUserID;
			
			ldapUserID = GetSessionIDCredentials();
			if (ldapUserID != null && !CanBind(ldapUserID))
				ldapUserID = null;
			if (ldapUserID == null)
			{
				string str2;
				
				str2 = context.Request.QueryString["auth"];
				if (str2 != null)
				{
					// Only auth=loginLDAP runs the login; any other value, or none, falls through
					// to the form. Both paths pass false to SubAuthenticate, so a login yields
					// true only on a later call whose stored credentials bind.
					switch (string.IsInterned(str2))
					{
						case "loginLDAP":
							doLoginLDAP(context.Request, context.Response);
							return SubAuthenticate(false);
					}
				}
				displayLoginLDAP(context.Request, context.Response);
				return SubAuthenticate(false);
			}
			// CanBind has confirmed a colon here, so the user name is everything before the first
			// one.
			UserIDs[this.ModuleID] = ldapUserID.Substring(0, ldapUserID.IndexOf(":"));

			return SubAuthenticate(true);
		}

		public override string ModuleID
		{
			get { return LDAP; }
		}
	
		private void doLoginLDAP(HttpRequest request, HttpResponse response)
		{
			string username;
			string password;
			DirectoryEntry dir;

			// Fields are read by the same localized labels that displayLoginLDAP gives them, so
			// changing one label without the other loses the values.
			username = request.Form[GetLocalString("User name:")];
			password = request.Form[GetLocalString("Password:")];
			if (password == null || password.Length == 0)
			{
				popupError(response, GetLocalString("LDAP Invalid Credentials"));
				return;
			}
			
			// With automatic adding off, only users already known to ServerSettings may log in.
			if (!MobileAdminSettings.Instance.AutoAddUsers)
			{
				if (ServerSettings.Instance.GetUserInfo(username, false) == null)
				{
					popupError(response, string.Format(GetLocalString("User doesn't exist"), username));
					return;
				}
			}
							
			dir = new DirectoryEntry();
			dir.Path = "LDAP://" + Server + ":" + Port;
			dir.Username = username;
			dir.Password = password;
			if (Secure)
				dir.AuthenticationType = AuthenticationTypes.Secure;
			else
				dir.AuthenticationType = AuthenticationTypes.ServerBind;
			
			try
			{
				// Reading Name forces the bind, which is when bad credentials or an unreachable
				// server surface as exceptions.
				dir.Name.ToString();
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				// Two specific COM error codes get the invalid-credentials and unable-to-contact
				// messages. Any other code shows the server, the code and the message.
				if (e.ErrorCode == -2147023570)
				{
					popupError(response, GetLocalString("LDAP Invalid Credentials"));
				}
				else if (e.ErrorCode == -2147016646)
				{
					popupError(response, string.Format(GetLocalString("LDAP Unable To Contact Server"), Server, Port));
				}
				else
				{
					popupError(response, string.Format(GetLocalString("LDAP Unknown Error"), Server, e.ErrorCode, e.Message));
				}
				return;
			}
			catch (Novell.Directory.Ldap.LdapException e) // what Mono's DirectoryEntry throws
			{
				if (e.ResultCode == Novell.Directory.Ldap.LdapException.INVALID_CREDENTIALS)
					popupError(response, GetLocalString("LDAP Invalid Credentials"));
				else if (e.ResultCode == Novell.Directory.Ldap.LdapException.CONNECT_ERROR)
					popupError(response, string.Format(GetLocalString("LDAP Unable To Contact Server"), Server, Port));
				else
					popupError(response, string.Format(GetLocalString("LDAP Unknown Error"), Server, e.ResultCode, e.Message));
				return;
			}
			finally
			{
				// The entry is disposed on every path. Credentials are stored only after a bind
				// that raised nothing.
				dir.Dispose();
			}
			SetSessionIDCredentials(username + ":" + password);
			popupError(response, string.Format(GetLocalString("Logged in!"), Server));	
		}

		/// <summary>
		/// The session carries "user:password" as the login bound it; it is bound again on each request, so
		/// a session stands only for a user who can log in. An empty password would bind anonymously.
		/// </summary>
		private static bool CanBind(string credentials)
		{
			int colon = credentials.IndexOf(":");
			// Rejects a missing colon, an empty user name or an empty password: "bob:" has its
			// colon at the last index and ":pw" has it at zero. Splitting on the first colon lets
			// a password contain colons.
			if (colon <= 0 || colon == credentials.Length - 1)
				return false;

			DirectoryEntry dir = new DirectoryEntry("LDAP://" + Server + ":" + Port, credentials.Substring(0, colon), credentials.Substring(colon + 1),
				Secure ? AuthenticationTypes.Secure : AuthenticationTypes.ServerBind);
			try
			{
				dir.Name.ToString();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				dir.Dispose();
			}
		}

		private void displayLoginLDAP(HttpRequest request, HttpResponse response)
		{
			XmlForm form;
			
			// Status 400 goes out with the form, and the form posts back to ?auth=loginLDAP.
			response.StatusCode = 400;
			form = new XmlForm(GetLocalString("LDAP Login Title"));
			form.AddImage(null,null, "quamelor.png");
			form.AddLabel(string.Format(GetLocalString("LDAP Login Message"), Server));
			form.AddTextfield(GetLocalString("User name:"), "", true);
			form.AddPassword(GetLocalString("Password:"), "", true);
			form.AddSubmit(GetLocalString("Login"), "?auth=loginLDAP");
			form.WriteResponse(response);
		}

		public static string Server
		{
			get 
			{ 
				string server;
				
				server = (string)MobileAdminSettings.Instance.GetRegValue("LDAPServer", typeof(string));
				if (server == null) 
					server = "localhost";

				return server;
			}
			set 
			{ 
				// A blank or whitespace value clears the setting, so the getter falls back to
				// localhost.
				if (value.Trim().Length == 0)
				{
					MobileAdminSettings.Instance.SetRegValue("LDAPServer", null, true);
				}
				else
				{
					MobileAdminSettings.Instance.SetRegValue("LDAPServer", value, true); 
				}
			}
		}

		public static int Port
		{
			get 
			{ 
				object temp;
				
				temp = (object)MobileAdminSettings.Instance.GetRegValue("LDAPPort", typeof(string));
				// An unset port gives 389. A stored value must parse as an integer, or the getter
				// throws.
				if (temp == null)
					return 389;

				return int.Parse((string)temp);
			}
			set 
			{ 
				MobileAdminSettings.Instance.SetRegValue("LDAPPort", value.ToString());
			}
		}

		public static bool Secure
		{
			get { return MobileAdminSettings.Instance.GetRegBoolValue("LDAPSecure", false); }
			set { MobileAdminSettings.Instance.SetRegBoolValue("LDAPSecure", value); }
		}
	}
}
