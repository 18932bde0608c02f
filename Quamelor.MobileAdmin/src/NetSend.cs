/*
 * Sends a typed message to the managed server, first through the netapi32 NetMessageBufferSend
 * call and, if that does not return 0, by running a "net send" command and reading an error code
 * from its output. The home page form posts to SendMessage, which reads the text, chooses the
 * call's arguments from the OS caption and version, and shows a popup. Error codes from either
 * path go through one switch.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;

namespace Quamelor.MobileAdmin
{
    public class NetSend : WMIPage
    {
        /// <summary>
        /// The message goes in as UTF-16 bytes with its length in bytes; SendMessage treats a
        /// return of 0 as success.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetMessageBufferSend(
        string servername, // [in] DNS or NetBIOS name of remote server 
        string msgname, // [in] messaging name (the to name)
        string from,    // [in] sender's messaging name (from name)
        byte[] message, // [in] message text
        int length);     // [in] message length (in bytes)

        protected override MobileAdminDocument DisplayServiceHomePage()
        {
            XmlForm form = new XmlForm(GetLocalString("Send Message"));
            // SendMessage reads Request.Form by this same localized label, so both must resolve to
            // the same text.
            form.AddTextfield(GetLocalString("Message"), "", true);
            form.AddSubmit(GetLocalString("Send"),CreateUrl(SendMessage), GetLocalString("Sending Message"));
            form.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");

            return form;
        }

        protected MobileAdminDocument SendMessage()
        {
            string message = Request.Form[GetLocalString("Message")];
            ManagementObject objOSDetails = GetManagementObject("Win32_OperatingSystem");
            // Only when the caption starts with "Microsoft Windows NT" and the version with "4.0"
            // is the sender's name put into the text and the machine name used as sender.
            bool bWin2kOn = (objOSDetails["Caption"].ToString().StartsWith("Microsoft Windows NT") && objOSDetails["Version"].ToString().StartsWith("4.0"));
            int result = -1;
            try
            {
                if (bWin2kOn)
                {
                    string strName = this.ConnectAsUsername.Substring(this.ConnectAsUsername.LastIndexOf("\\") + 1);
                    string strMsg = string.Format(GetLocalString("NT Message"), strName, message);
                    byte[] buf = Encoding.Unicode.GetBytes(strMsg);
                    result = NetMessageBufferSend(null, this.ServerName, System.Environment.MachineName, buf, buf.Length);
                }
                else
                {
                    string strName = this.ConnectAsUsername.Substring(this.ConnectAsUsername.LastIndexOf("\\") + 1);
                    byte[] buf = Encoding.Unicode.GetBytes(message);
                    result = NetMessageBufferSend(null, this.ServerName, strName, buf, buf.Length);
                }
            }
            catch (DllNotFoundException)
            {
                // netapi32 is missing where the server does not run on Windows: net send is tried.
            }
            // The net send path runs only when result is not 0, including when the DLL was missing
            // and result stayed -1, and sendWMI then overwrites result.
            if (result == 0 || sendWMI(message,out result))
            {
                return new XmlPopup(GetLocalString("Send Success"));
            }
            else
            {
                string strMessage = "";
                // The two listed codes get a message naming the server; any other code, such as -1
                // or 0, shows the raw number.
                switch (result)
                {
                    case 2273:
                        strMessage = string.Format(GetLocalString("Name Not Found"), this.ServerName);
                        break;
                    case 2136:
                        strMessage = string.Format(GetLocalString("Network Error"), this.ServerName);
                        break;
                    default:
                        strMessage = string.Format(GetLocalString("Send Failed"), result);
                        break;
                }
    
                return new XmlPopup(strMessage);        

            }
        }

        private bool sendWMI(string strMessage, out int returnCode)
        {
            returnCode = 0;

            try
            {
                string strName = ConnectAsUsername.Substring(ConnectAsUsername.LastIndexOf("\\") + 1);
                string strMsg = string.Format(GetLocalString("NT Message"), strName, strMessage);

                // The server name and the text each go through StripQuotes and are wrapped in
                // double quotes.
                string strResult = runProgram("net send \"" + StripQuotes(this.ServerName) + "\" \"" + StripQuotes(strMsg) + "\"");

                if (strResult.IndexOf("NET HELPMSG") > 0)
                {
                    // Substring the returned error code
                    string strCode = strResult.Substring(strResult.IndexOf("NET HELPMSG") + 12, 4).Trim();
                    try
                    {
                        returnCode = int.Parse(strCode);
                    }
                    catch (FormatException)
                    {
                        // A code that is not a number becomes -1.
                        returnCode = -1;
                    }
                    return false;
                }
                else
                {
                    // Output without the marker counts as success.
                    return true;
                }

            }
            catch (Exception)
            {
                // Any exception, such as output too short for the four-character substring,
                // returns false with returnCode still 0.
                return false;
            }
        }
    }
}
