/*
 * Runs an interactive loop that registers the server's serial number, asking the user for a serial
 * and proxy details and offering browser activation when the direct request fails. RegisterServer
 * reads the proxy from the settings and calls Registration.RegisterServer with the chosen serial.
 * It then sorts each WebException into a message and decides whether to offer the browser path.
 * The loop repeats until registration succeeds, the browser dialog returns OK or the user cancels.
 * The same MobileAdminSettings object is changed in place throughout, including its proxy fields
 * and Path.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Resources;
using Quamelor.CommonServices;


namespace Quamelor.DesktopInterface
{
    public class InstallRegister : ApplicationContext
    {
        /// <summary>
        /// Writes an audit entry tagged with this class name and the current user and machine;
        /// every call in this class passes level 2.
        /// </summary>
        private static void LogMessage(string message, int level)
        {
            AuditLog.LogEvent(level, "InstallRegister", System.Environment.UserName, System.Environment.MachineName,
                              message);
        }

        /// <summary>
        /// Delegates to Registration.CancelRegistrationRequest and holds no state of its own.
        /// </summary>
        public static void CancelRegistration()
        {
            Registration.CancelRegistrationRequest();
        }

        /// <summary>
        /// Returns false only when the serial dialog is cancelled; all other exits through return
        /// give true.
        /// </summary>
        public static bool RegisterServer(InstallStatusDialog statusDialog, MobileAdminSettings settings)
        {
            string proxyHost;
            int proxyPort;
            bool didRegister;
            bool didBrowserRegister;

            try
            {
                proxyHost = null;
                proxyPort = -1;

                didRegister = false;
                // A serial already in the settings skips the serial dialog on the first pass, so
                // the stored serial is tried directly; any failure clears this so the dialog
                // appears on the next pass.
                didBrowserRegister = settings.Serial != null;

                while (!didRegister)
                {
                    LogMessage("Getting proxy settings", 2);
                    // Proxy settings are read again on every pass, so values saved by
                    // SetProxySettings on an earlier pass feed the next dialog.
                    WebProxy proxy = Registration.GetProxySettings(settings);
                    string serial = settings.Serial;

                    if (proxy.Address != null)
                    {
                        LogMessage("Proxy information - host: " + proxy.Address.Host +
                                   " port: " + proxy.Address.Port, 2);
                        proxyHost = proxy.Address.Host;
                        proxyPort = proxy.Address.Port;
                    }
                    else
                    {
                        proxyHost = null;
                        proxyPort = -1;
                    }

                    if (!didBrowserRegister)
                    {
                        SerialNumberDialog snd =
                            new SerialNumberDialog(serial, proxyHost, proxyPort, settings.ProxyUsername,
                                                   settings.ProxyPassword);
                        if (snd.ShowDialog(statusDialog) == DialogResult.Cancel)
                        {
                            return false;
                        }

                        if (snd.DidBrowserRegistration)
                        {
                            // Browser registration inside the dialog ends the method at once,
                            // skipping the success message and the Path default below.
                            return true;
                        }

                        serial = snd.SerialNumber;
                        // Choosing no proxy clears all three proxy fields, so a proxy from an
                        // earlier pass is not reused.
                        if (snd.UseProxy == true)
                        {
                            UriBuilder builder = new UriBuilder("http", snd.ProxyHost, snd.ProxyPort);
                            SetProxySettings(settings, builder.Uri, snd.ProxyUsername, snd.ProxyPassword);
                        }
                        else
                        {
                            settings.ProxyURI = null;
                            settings.ProxyUsername = null;
                            settings.ProxyPassword = null;
                        }
                    }

                    try
                    {
                        LogMessage("Registering server", 2);
                        Registration.RegisterServer(serial, settings, false);
                        DateTime expirDate = settings.ExpiryDate;
                        // A serial that registers but has already expired is treated as a failure:
                        // the flags are reset so the loop runs again and shows the serial dialog.
                        if (expirDate < DateTime.Now)
                        {
                            MessageBox.Show(statusDialog,
                                            "Your serial number has expired.  Please contact sales@vendor.example.",
                                            "Serial number expired");
                            didBrowserRegister = false;
                            didRegister = false;
                        }
                        else
                        {
                            didRegister = true;
                        }

                        LogMessage("Register server success", 2);
                    }
                    catch (WebException exception)
                    {
                        // Any web failure sends the next pass through the serial dialog, even when
                        // the serial came from the settings.
                        didBrowserRegister = false;
                        HttpWebResponse response = (HttpWebResponse) exception.Response;
                        didRegister = false;
                        bool doBrowserRegister = false;
                        // A cancelled request shows a notice and loops back without offering
                        // browser activation.
                        if (exception.Status == WebExceptionStatus.RequestCanceled)
                        {
                            MessageBox.Show(statusDialog, "Registration request cancelled", "Request cancelled");
                            doBrowserRegister = false;
                            didRegister = false;
                        }
                        else if (response == null)
                        {
                            if (exception.Message.IndexOf("Invalid Serial Number") != -1)
                            {
                                MessageBox.Show(statusDialog, exception.Message, "Unable to register server");
                            }
                            else if (exception.Message.IndexOf("Trial period") != -1)
                            {
                                MessageBox.Show(statusDialog, exception.Message, "Unable to register server");
                            }
                            else
                            {
                                MessageBox.Show(statusDialog, "Unable to connect to Quamelor server.",
                                                "Unable to register server");
                                doBrowserRegister = true;
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            MessageBox.Show(statusDialog,
                                            "Proxy authentication failed.\nPlease check your proxy username and password and try again",
                                            "Unable to register server");
                            doBrowserRegister = true;
                        }
                        else
                        {
                            // For other HTTP errors the response body is shown to the user.
                            // Browser activation is offered only when the body mentions neither
                            // "Invalid Serial Number" nor, ignoring case, "trial period".
                            StreamReader sr = new StreamReader(response.GetResponseStream());
                            string didYouKnowString = sr.ReadToEnd();
                            if (didYouKnowString.IndexOf("Invalid Serial Number") == -1 &&
                                didYouKnowString.ToLower().IndexOf("trial period") == -1)
                            {
                                doBrowserRegister = true;
                            }

                            MessageBox.Show(statusDialog, didYouKnowString, "Unable to register server");
                        }

                        if (doBrowserRegister)
                        {
                            if (MessageBox.Show(statusDialog,
                                                "Do you want to attempt to activate Mobile Admin using your Web browser?",
                                                "Attempt Browser Activation", MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                BrowserRegister br = new BrowserRegister(serial, false);

                                // Only an OK result ends the loop; a No answer or any other dialog
                                // result loops back to the serial dialog.
                                if (br.ShowDialog(statusDialog) == DialogResult.OK)
                                {
                                    didRegister = true;
                                }
                            }
                        }
                    }
                }

                // After a browser activation from the catch block this flag is false, so the
                // success message is shown in that case too.
                if (!didBrowserRegister)
                {
                    MessageBox.Show(statusDialog, "Successfully registered server", "Quamelor Mobile Admin");
                }

                // A missing Path defaults to the parent of the application base folder, for
                // example a base of C:\App\bin gives C:\App.
                if (settings.Path == null)
                {
                    DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                    settings.Path = dir.Parent.FullName;
                }

                return true;
            }
            finally
            {
                // Runs on every exit, including cancels, early returns and exceptions, so the
                // status dialog is always hidden.
                statusDialog.Undisplay();
            }
        }

        private static void SetProxySettings(MobileAdminSettings settings, Uri uri, string username, string password)
        {
            settings.ProxyURI = uri.ToString();
            if (username != null)
            {
                settings.ProxyUsername = username;
                settings.ProxyPassword = password;
            }
        }
    }
}
