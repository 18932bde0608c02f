using System;
using System.Resources;

using System.Web;
using System.Web.UI;
using System.IO;

namespace Quamelor
{
	public class DefaultPage : Page
	{
        MobileAdminSettings settings = new MobileAdminSettings();

		public void DefaultPageUrl()
		{
            string url = "";

            // SSLType 0 means plain http; any other value selects https.
            if (settings.SSLType == 0)
            {
                url = "http://" + Environment.MachineName + ":" + settings.MobileAdminPort + "/";
            }
            else
            {
                url = "https://" + Environment.MachineName + ":" + settings.MobileAdminPort +"/";
            }
            Response.Write(url);
        }

		public void WebInterfaceUrl()
		{
            string url = "";

            if ( settings.SSLType == 0)
            {
                url = "http://";
            }
            else
            {
                url = "https://";
            }

            string tmp = url;
            url = tmp + Environment.MachineName+":"+settings.MobileAdminPort+"/quamelor/web/Default.aspx";
            Response.Write(url);
        }
        
        public void ClientFolderUrl() 
        {
            string url = Path.Combine(settings.Path, "client").Replace("\\", "/");
            Response.Write("file:///" + url);
        }

        public void ClientFolderPath()
        {
            string url = Path.Combine(settings.Path, "client");
            Response.Write(url);
        }

        public void DominoFolderUrl()
        {
            string url = Path.Combine(settings.Path, "domino").Replace("\\", "/");
            Response.Write("file:///" + url);
        }

        public void DominoFolderPath()
        {
            string url = Path.Combine(settings.Path, "domino");
            Response.Write(url);
        }

        public void ServerSettings()
        {
            int port = 0;
            // The Host header carries the name and port the client used, so it is preferred over
            // the machine's own name.
            string host = Request.Headers["Host"];

            if (host == null)
            {
                host = Environment.MachineName;
                port = settings.MobileAdminPort;
            }
            else if (host.IndexOf(':') >= 0)
            {
                // For server:8080 the port becomes 8080; text after the colon that does not parse
                // as a number falls back to the configured port.
                try { port = int.Parse(host.Substring(host.IndexOf(':') + 1)); }
                catch { port = settings.MobileAdminPort; }
                host = host.Substring(0, host.IndexOf(':'));
            }
            else
            {
                // A Host header without a port means the scheme's default port: 443 for https, 80
                // for http.
                port = settings.SSLType != 0 ? 443 : 80;
            }

            Response.Write("Quamelor Server: " + host + "<br />");
            Response.Write("Mobile Admin port: " + port + "<br />");

            bool checkSSLCheckbox = settings.SSLType != 0;
            Response.Write("Connect using HTTPS: (" + (checkSSLCheckbox ? "Checked" : "Unchecked") + ")");
        }
    }
}
