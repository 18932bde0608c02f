using System;
using System.Web;

namespace Quamelor
{
	/// <summary>
	/// Login module "MAPW": the user logs in with the Mobile Admin password stored for him in the
	/// server settings. The session carries "user:password" and is checked again on each request.
	/// </summary>
	public class PasswordLoginModule : LoginModule
	{
		public PasswordLoginModule(LoginModule module) : base(module) {}

		public override string ModuleID
		{
			get { return Password; }
		}

		public override bool Authenticate()
		{
			string credentials = GetSessionIDCredentials();
			if (credentials != null && credentials.IndexOf(":") > 0)
			{
				string username = credentials.Substring(0, credentials.IndexOf(":"));
				string password = credentials.Substring(credentials.IndexOf(":") + 1);
				if (CheckPassword(ref username, password) == null)
				{
					UserIDs[ModuleID] = username;
					Passwords[ModuleID] = password;
					return SubAuthenticate(true);
				}
			}

			if (context.Request.QueryString["auth"] == "login" + ModuleID)
			{
				doLogin(context.Request, context.Response);
			}
			else
			{
				displayLogin(context.Request.QueryString["login"], context.Response);
			}
			return SubAuthenticate(false);
		}

		/// <summary>
		/// Checks the password; returns null when it is right, else the message to show. A module may
		/// change the user name to the form it hands on.
		/// </summary>
		protected virtual string CheckPassword(ref string username, string password)
		{
			ManagedUserInfo user = ServerSettings.Instance.GetUserInfo(username, false);
			if (user == null)
			{
				return string.Format(GetLocalString("User doesn't exist"), username);
			}
			if (user.MobileAdminPassword == null || user.MobileAdminPassword != password)
			{
				return GetLocalString("Rejected");
			}
			return null;
		}

		private void doLogin(HttpRequest request, HttpResponse response)
		{
			string username = request.Form[GetLocalString("User name:")];
			string password = request.Form[GetLocalString("Password:")];
			string checkedName = username;
			string error;

			if (username == null || password == null)
			{
				error = GetLocalString("Rejected");
			}
			else if (!Settings.AutoAddUsers && ServerSettings.Instance.GetUserInfo(username, false) == null)
			{
				error = string.Format(GetLocalString("User doesn't exist"), username);
			}
			else
			{
				error = CheckPassword(ref checkedName, password);
			}

			if (error != null)
			{
				popupError(response, error);
				return;
			}
			SetSessionIDCredentials(username + ":" + password);
			popupError(response, string.Format(GetLocalString("Logged in!"), Environment.MachineName));
		}

		private void displayLogin(string login, HttpResponse response)
		{
			XmlForm form;

			response.StatusCode = 400;
			form = new XmlForm(GetLocalString("Quamelor Mobile Admin"));
			form.AddImage(null, null, "quamelor.png");
			form.AddTextfield(GetLocalString("User name:"), login == null ? "" : login, true);
			form.AddPassword(GetLocalString("Password:"), "", true);
			form.AddSubmit(GetLocalString("Login"), "?auth=login" + ModuleID);
			form.WriteResponse(response);
		}
	}
}
