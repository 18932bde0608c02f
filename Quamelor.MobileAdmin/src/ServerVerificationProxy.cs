using System;
using System.Web;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Management;
using System.DirectoryServices;


namespace Quamelor.MobileAdmin{
	/// <summary>
	/// Login module that refuses the session when the server is unregistered, expired after a
	/// renewal attempt, or the client's major.minor version differs from the server's.
	/// </summary>
	public class ServerVerificationProxy : LoginModule
	{
		public ServerVerificationProxy(LoginModule module) : base(module)
		{
		}

		private void displayServerExpired(System.Web.HttpRequest request, System.Web.HttpResponse response)
		{
			response.StatusCode = 400;
			XmlForm form = new XmlForm(this.GetLocalString("Quamelor Mobile Admin"));
			form.AddImage(null, null, "quamelor.png");
			form.AddLabel(this.GetLocalString("ServerExpired"));
			form.WriteResponse(response);
		}

		private void displayServerNotActivated(System.Web.HttpRequest request, System.Web.HttpResponse response)
		{
			response.StatusCode = 400;
			XmlForm form = new XmlForm(this.GetLocalString("Quamelor Mobile Admin"));
			form.AddImage(null, null, "quamelor.png");
			form.AddLabel(this.GetLocalString("ServerNotActivated"));
			form.WriteResponse(response);
		}


		/// <summary>
		/// Only the first two dot-separated parts must match as strings, so "2.1.7" and "2.1.0"
		/// pass while "2.01" and "2.1" do not; fewer than two parts always fails.
		/// </summary>
		public static bool CompareVersions(string clientVersion, String serverVersion)
		{
			String[] client = clientVersion.Split('.');
			String[] server = serverVersion.Split('.');

			if (client.Length >= 2 && server.Length >= 2)
			{
				if (client[0].Equals(server[0]) && client[1].Equals(server[1]))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// This function checks the client's version
		/// and blocks if it doesn't match, alerting
		/// the user of the error. This check ignores
		/// the patch version.
		/// </summary>
		/// <returns>
		/// A boolean value indicating whether the
		/// the client is acceptable or not.
		/// </returns>
		private bool CheckVersion(string ServerVersion, System.Web.HttpRequest request, System.Web.HttpResponse response)
		{
			// A missing User-agent header, or one not starting with "Quamelor", is let through
			// without any version check.
			string clientVersion = request.Headers["User-agent"];
			if (clientVersion != null){
				// The header is cut at the first space and then the first comma, so "Quamelor/2.1.3
				// (x)" leaves "Quamelor/2.1.3".
				clientVersion = clientVersion.Split(' ')[0];
				clientVersion = clientVersion.Split(',')[0];
				if (clientVersion.StartsWith("Quamelor")){
					// A '/' is expected after the prefix; a bare "Quamelor" token has no second part
					// and is treated as an empty version.
					string clientVersion2 = clientVersion.IndexOf('/') >= 0 ? clientVersion.Split('/')[1] : "";
					string serverVersion2 = ServerVersion;

					if (!CompareVersions(clientVersion2, serverVersion2)){
						response.StatusCode = 400;
						response.ContentType = "text/xml";
						XmlText text = new XmlText(this.GetLocalString("Invalid Version"), false);
						text.AddText(string.Format(GetLocalString("VersionError"), clientVersion2, serverVersion2));
						text.WriteResponse(response);
						return false;
					}
				}
			}
            return true;
		}

		public override bool Authenticate()
		{
			// Registration is checked before expiry so an unactivated server never attempts
			// renewal.
			if (!Registration.IsRegistered(null))
			{
				this.displayServerNotActivated(this.context.Request,this.context.Response);
				return base.SubAuthenticate(false);
			}
			// An expired licence triggers one renewal call inside the login request; the expiry
			// date is read again afterwards because the call is expected to update Settings.
			if (Settings.ExpiryDate < DateTime.Now){
				System.Net.HttpWebResponse resp;
				try{
					Registration.RegisterServer(Settings.Serial,Settings,true);
					// check that reregistration succeeded
					if (Settings.ExpiryDate < DateTime.Now){
						this.displayServerExpired(this.context.Request,this.context.Response);
						return base.SubAuthenticate(false);
					}
				}
				catch(WebException e){
					// Any web failure during renewal ends the login with a 400 popup; only the
					// message varies with the response.
					resp = (System.Net.HttpWebResponse) e.Response;
					if (resp != null){
						if (resp.StatusCode == (HttpStatusCode)407){ // Failure due to missing or unaccepted proxy authentication credentials
							// NTLM authenticated proxy server rejected the credentials
							this.context.Response.StatusCode = 400;
							XmlPopup popup = new XmlPopup(GetLocalString("Registration Error"));
							popup.WriteResponse(this.context.Response);
						}else if (resp.StatusDescription.ToLower().IndexOf("invalid serial number") >= 0){
							this.context.Response.StatusCode = 400;
							XmlPopup popup = new XmlPopup(GetLocalString("Registration Invalid Serial"));
							popup.WriteResponse(this.context.Response);
						}else{
							this.context.Response.StatusCode = 400;
							XmlPopup popup = new XmlPopup(GetLocalString("Registration Error"));
							popup.WriteResponse(this.context.Response);
						}
					}else{   		
						this.context.Response.StatusCode = 400;
						XmlPopup popup = new XmlPopup(GetLocalString("Registration Error"));
						popup.WriteResponse(this.context.Response);
					}
					return base.SubAuthenticate(false);
				}
			}
			// The version check runs only after licence checks pass, and it writes its own error
			// response when it fails.
			if (!CheckVersion(Settings.ServerVersion, this.context.Request, this.context.Response)){
				return base.SubAuthenticate(false);
			}
			else{
				// The client receives the auto-logout setting only on a successful login.
				this.context.Response.AppendHeader("X-AutoLogout",Settings.AutoLogout.ToString());
				return base.SubAuthenticate(true);
			}  
		}

		public override string ModuleID
		{
			get { return "SRV"; }
		}
	}
}
