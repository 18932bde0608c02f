/*
 * Sends an error message to a remote report endpoint without blocking the caller: SendError stores
 * the text on a new reporter and posts it from a separate thread. The message goes out as ASCII
 * plain text in a POST, with the settings serial in the query. A failure at any step, including a
 * missing server setting, is swallowed.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Threading;

namespace Quamelor
{
    public class ErrorReporter
    {
        public static void SendError(string message)
        {
            try
            {
                ErrorReporter reporter = new ErrorReporter();
                reporter.error = message;
                Thread senderThread = new Thread(new ThreadStart(reporter.Start));
                senderThread.Start();
            }
            catch (Exception)
            { }
        }

        private string error;
        public void Start()
        {
            try
            {
                // ASCII encoding turns any character outside its range into a question mark.
                byte[] buf = Encoding.ASCII.GetBytes(error);
                MobileAdminSettings settings = new MobileAdminSettings();
                // The vendor's server is named by the setting RegistrationServer; without it nothing is sent.
                string server = (string)settings.GetRegValue("RegistrationServer", typeof(string));
                if (server == null)
                    return;
                // TrimEnd stops a trailing slash in the setting from doubling the slash before
                // /cgi.
                HttpWebRequest postWebRequest = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + "/cgi/error_report.cgi?serial=" + settings.Serial + "&version=3.3.25");
                postWebRequest.Method = "POST";
                postWebRequest.ContentType = "text/plain";
                postWebRequest.ContentLength = buf.Length;
                postWebRequest.Timeout = 60 * 1000;
                Stream streamReq = postWebRequest.GetRequestStream();
                try
                {
                    streamReq.Write(buf, 0, buf.Length);
                }
                finally
                {
                    streamReq.Close();
                }

                // Getting the response completes the exchange; the response is then closed to
                // release the connection.
                HttpWebResponse postWebResponse = (HttpWebResponse)postWebRequest.GetResponse();
                HttpStatusCode postWebStatus = postWebResponse.StatusCode;
                
                postWebResponse.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
