using System;
using System.IO;
using System.Net;
using System.Web;

namespace Quamelor
{
	/// <summary>
	/// Registers the server with the registration server that the setting "RegistrationServer"
	/// names (a base URL such as http://host:port). An accepted reply carries the lines
	/// "Servers=&lt;licensed servers&gt;" and "ExpiryDate=&lt;date&gt;", which are stored in the settings;
	/// a refusal comes as a WebException whose response holds the server's reason.
	/// </summary>
	public class Registration
	{
		private static HttpWebRequest currentRequest;

		private static MobileAdminSettings Settings(MobileAdminSettings settings)
		{
			return settings ?? MobileAdminSettings.Instance;
		}

		/// <summary>
		/// True once an accepted reply has been stored for the stored serial number.
		/// </summary>
		public static bool IsRegistered(MobileAdminSettings settings)
		{
			settings = Settings(settings);
			return settings.Serial != null && settings.ExpiryDate != DateTime.MinValue;
		}

		/// <summary>
		/// The proxy the settings name, with its credentials; its Address is null when none is set.
		/// </summary>
		public static WebProxy GetProxySettings(MobileAdminSettings settings)
		{
			settings = Settings(settings);
			WebProxy proxy = new WebProxy();
			if (settings.ProxyURI != null)
			{
				proxy.Address = new Uri(settings.ProxyURI);
				if (settings.ProxyUsername != null)
					proxy.Credentials = new NetworkCredential(settings.ProxyUsername, settings.ProxyPassword);
			}
			return proxy;
		}

		/// <summary>
		/// Aborts a registration request under way; it then fails with WebExceptionStatus.RequestCanceled.
		/// </summary>
		public static void CancelRegistrationRequest()
		{
			HttpWebRequest request = currentRequest;
			if (request != null)
				request.Abort();
		}

		/// <param name="renewal">true when an expired registration is renewed during a login</param>
		public static void RegisterServer(string serial, MobileAdminSettings settings, bool renewal)
		{
			settings = Settings(settings);
			string server = (string)settings.GetRegValue("RegistrationServer", typeof(string));
			if (server == null)
				throw new WebException("No registration server is set (setting RegistrationServer)", WebExceptionStatus.NameResolutionFailure);
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + "/cgi/register.cgi?serial=" + HttpUtility.UrlEncode(serial) +
				"&version=" + HttpUtility.UrlEncode(settings.ServerVersion) + "&host=" + HttpUtility.UrlEncode(Environment.MachineName) + "&renewal=" + renewal);
			request.Proxy = GetProxySettings(settings);
			request.Timeout = 60 * 1000;
			currentRequest = request;
			string reply;
			try
			{
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					reply = reader.ReadToEnd();
			}
			finally
			{
				currentRequest = null;
			}

			int servers = 0;
			DateTime expiryDate = DateTime.MinValue;
			foreach (string line in reply.Split('\n'))
			{
				string[] nameValue = line.Trim().Split(new char[] { '=' }, 2);
				if (nameValue.Length == 2 && nameValue[0] == "Servers")
					int.TryParse(nameValue[1], out servers);
				else if (nameValue.Length == 2 && nameValue[0] == "ExpiryDate")
					DateTime.TryParse(nameValue[1], out expiryDate);
			}
			if (servers < 1 || expiryDate == DateTime.MinValue)
				throw new WebException(reply, WebExceptionStatus.ProtocolError);
			settings.Serial = serial;
			settings.SetRegistrationInfo(expiryDate, servers, settings.ServerVersion);
		}
	}
}
