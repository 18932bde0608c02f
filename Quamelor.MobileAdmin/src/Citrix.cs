/*
 * Builds the pages of a mobile admin screen for a Citrix server by querying WMI classes through
 * the inherited WMIPage helpers. Each handler reads its keys (SessionID, pid, path, serial) from
 * the query string and fetches the matching objects. It renders an XmlList or XmlForm whose links
 * and posts name the next handler through MobileAdminCommand. Handlers that run actions return an
 * XmlPopup: on a zero return code it clears cached pages, otherwise it shows "Error: " plus the
 * code. The wmiApp and scope fields are shared with the base class and are reassigned inside
 * handlers, so the order of queries around those assignments matters.
 */
using System;
using System.Management;
using System.Text.RegularExpressions;


namespace Quamelor.MobileAdmin
{
    public class Citrix: WMIPage
    {
        /// <summary>
        /// Sets wmiApp before handing over to the base dispatcher, so any handler it calls starts
        /// with "Citrix" selected; several handlers below switch it to another value.
        /// </summary>
        protected override void DispatchMethod()
        {
            wmiApp = "Citrix";
            base.DispatchMethod();
        }

        /// <summary>
        /// Keeps only the digits of a value that is spliced into a WQL query unquoted, so "12a"
        /// becomes "12". Null passes through unchanged.
        /// </summary>
        private static string WqlNumber(string value)
        {
            if (value == null)
                return value;
            return Regex.Replace(value, "[^0-9]", "");
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted WQL literal. Backslashes are doubled
        /// before quotes are escaped; in the other order, the backslash added for a quote would be
        /// doubled too. For example, O'Brien becomes O\'Brien.
        /// </summary>
        private static string WqlString(string value)
        {
            if (value == null)
                return value;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        protected override MobileAdminDocument DisplayServiceHomePage()
        {
            ManagementObject os;

            try
            {
                // The server object is fetched before the menu is built, so a ManagementException
                // turns the whole page into an error popup instead of a menu.
                os = GetManagementObject("MetaFrame_Server");

                XmlList list = new XmlList(GetLocalString("Citrix Title", ServerName));

                list.AddItem(GetLocalString("Sessions"), CreateUrl(new MobileAdminCommand(DisplaySessions)), "comp.png");
                list.AddItem(GetLocalString("Licenses"), CreateUrl(new MobileAdminCommand(DisplayLicensePools)), "citrix_lic.png");

                list.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");

                return list;
            }
            catch (ManagementException)
            {
                // Marks the response as failed as well as showing the popup text.
                Response.StatusCode = 400;
                return new XmlPopup(GetLocalString("Cannot connect to Citrix server"));
            }

        }
        protected MobileAdminDocument DisplaySessions()
        {
            ManagementObjectCollection coll = GetManagementObjectSet("MetaFrame_Session");
            XmlList list = new XmlList(GetLocalString("Citrix Sessions", ServerName));

            foreach (ManagementObject session in coll)
            {
                // SessionUser holds a path string. Skipping the 9 characters of "UserName=" plus
                // the opening quote (10 in all), then cutting at the next quote, turns
                // ...UserName="bob" into bob.
                string user = session["SessionUser"].ToString();
                user = user.Substring(user.IndexOf("UserName=") + 10);
                user = user.Substring(0, user.IndexOf("\""));
                string image = null;

                int id = int.Parse(session["SessionID"].ToString());
                // Session 0 gets one icon when a user is attached and another when it is not; all
                // other sessions end up with "citrix_sess.png".
                if (id == 0 && user.Length > 0)
                    image = "tsrv-con.png";
                else if (id == 0)
                    image = "comp.png";
                else
                {
                    image = "citrix_act.png";
                    image = "citrix_sess.png";
                }
                // The label reads like "3 - ICA-tcp#2 (bob)", and the parentheses are left out
                // when no user name was parsed. The link carries the numeric id for
                // DisplaySession.
                list.AddItem(id + " - " + session["SessionName"].ToString() + ((user.Length > 0) ? " (" + user + ")" : ""), CreateUrl(new MobileAdminCommand(DisplaySession), "SessionID", id.ToString()), image);

            }

            list.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
            return list;
        }
        protected MobileAdminDocument DisplaySession()
        {
            // int.Parse rejects non-numeric input with an exception, so the id concatenated into
            // the query below is always a number.
            int id = int.Parse(Request.QueryString["SessionID"]);

            ManagementObject session = GetManagementObject("select * from MetaFrame_Session where SessionID=" + id);
            int state = (int)session["SessionState"];

            XmlForm form = new XmlForm(GetLocalString("Session Title", session["SessionName"].ToString()));

            form.AddLabel(GetLocalString("Session Name"), session["SessionName"].ToString());
            string user = session["SessionUser"].ToString();
            user = user.Substring(user.IndexOf("UserName=") + 10);
            user = user.Substring(0, user.IndexOf("\""));
            form.AddLabel(GetLocalString("User"), user);
            form.AddLabel(GetLocalString("Session ID"), id.ToString());
            // The state number selects a localized text key such as "SessionState-0", and the same
            // number decides which actions are offered further down.
            form.AddLabel(GetLocalString("State"), GetLocalString("SessionState-" + state));

            // Switches off the Citrix selection and clears the cached scope before the date
            // conversion. The next block restores "Citrix" so that GetApplication queries the
            // Citrix classes again.
            scope = null;
            wmiApp = null;

            DateTime logon = WMIDateStringToDateTimeAdjusted(session["LogonTime"].ToString());
            // Dates that convert to year 1900 or earlier are not shown.
            if (logon.Year > 1900)
            {
                form.AddLabel(GetLocalString("Logon Time"), logon.ToString());
            }

            scope = null;
            wmiApp = "Citrix";

            // The application lookup is only made when the session reports at least one running
            // app.
            if (int.Parse(session["NumberOfApps"].ToString()) > 0)
            {
                form.AddLabel(GetLocalString("Application"), GetApplication(session.Path.ToString()));
            }

            scope = null;
            wmiApp = null;

            // Idle time is the session's own CurrentTime minus LastInputTime, so the server clock
            // is used rather than the web server's.
            DateTime input = WMIDateStringToDateTimeAdjusted(session["LastInputTime"].ToString());
            if (input.Year > 1900)
            {
                DateTime current = WMIDateStringToDateTimeAdjusted(session["CurrentTime"].ToString());
                TimeSpan idle = current - input;

                // The first five characters of the TimeSpan text give hours and minutes, e.g.
                // 01:23:45 shows as 01:23.
                form.AddLabel(GetLocalString("Idle Time"), idle.ToString().Substring(0, 5));
            }

            // Session 0 never gets the information, processes, logoff, reset or disconnect
            // actions; only Send Message is offered for it, when its state is 0 or 1.
            if (state == 0 && id != 0)
            {
                form.AddLink(GetLocalString("Session Information"), CreateUrl(new MobileAdminCommand(DisplaySessionInfo), "SessionID", id.ToString()));
                form.AddLink(GetLocalString("Session Processes"), CreateUrl(new MobileAdminCommand(DisplaySessionProcesses), "SessionID", id.ToString()));
            }

            if (state == 0 || state == 4)
            {
                if (id != 0)
                {
                    // Logoff is offered in state 0 or 4, while reset below is offered for any
                    // non-zero session regardless of state.
                    form.AddPost(GetLocalString("Logoff Session"), CreateUrl(new MobileAdminCommand(LogoffSession), "SessionID", id.ToString()), "command=logoff", GetLocalString("Confirm Logoff"), null, GetLocalString("Loging off"));
                }
            }

            if (id != 0)
            {
                form.AddPost(GetLocalString("Reset"), CreateUrl(new MobileAdminCommand(ResetSession), "SessionID", id.ToString()), "command=reset", GetLocalString("Confirm Reset"), null, GetLocalString("Resetting"));
            }

            if (state == 0 || state == 1)
            {
                form.AddLink(GetLocalString("Send Message"), CreateUrl(new MobileAdminCommand(DisplaySendMessage), "SessionID", id.ToString()));
            }

            if (state == 0 && id != 0)
            {
                form.AddPost(GetLocalString("Disconnect"), CreateUrl(new MobileAdminCommand(DisconnectSession), "SessionID", id.ToString()), "command=disconnect", GetLocalString("Confirm Disconnect"), null, GetLocalString("Disconnecting"));
            }

            form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySessions)), "cancel");

            return form;

        }
        /// <summary>
        /// Scans every MetaFrame_AppsInSession association for the one whose Antecedent is this
        /// session's path. Double quotes are stripped from both sides so the comparison does not
        /// depend on how each path was quoted.
        /// </summary>
        private string GetApplication(string sessionPath)
        {
            ManagementObjectCollection colApps = GetManagementObjectSet("MetaFrame_AppsInSession");

            foreach (ManagementObject app in colApps)
            {
                if (app["Antecedent"].ToString().Replace("\"", "") == sessionPath.Replace("\"", ""))
                {
                    string program = app["Dependent"].ToString();
                    // Skips the 5 characters of "Name=" plus the opening quote, then cuts at the
                    // closing quote, leaving the bare program name.
                    program = program.Substring(program.IndexOf("Name=") + 6);
                    program = program.Substring(0, program.IndexOf("\""));

                    return program;
                }
            }

            // This fallback text is returned without localization when no association matches.
            return "Not Found";

        }
        protected MobileAdminDocument DisconnectSession()
        {
            string id = Request.QueryString["SessionID"];
            // The id is reduced to digits before being spliced into the WQL, because unlike
            // DisplaySession this handler does not parse it as an integer.
            ManagementObject session = GetManagementObject("select * from MetaFrame_Session where SessionID=" + WqlNumber(id));
            string name = session["SessionName"].ToString();
            // InvokeMethod returns the WMI method's return value; 0 is treated as success and
            // anything else is shown raw.
            int status = int.Parse(session.InvokeMethod("Disconnect", null).ToString());
            if(status == 0)
            {
                XmlPopup popup = new XmlPopup(GetLocalString("Disconnected", name));
                popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySessions)));
                // The cache entries are built from the same raw id the pages were requested with,
                // so the URLs match the ones the client cached and both the list and the detail
                // page are fetched fresh.
                popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySession), "SessionID", id));
                return popup;
            }
            else
            {
                return new XmlPopup("Error: " + status);
            }
        }
        protected MobileAdminDocument LogoffSession()
        {
            string id = Request.QueryString["SessionID"];
            ManagementObject session = GetManagementObject("select * from MetaFrame_Session where SessionID=" + WqlNumber(id));
            string name = session["SessionName"].ToString();
            int status = int.Parse(session.InvokeMethod("Logoff", null).ToString());
            if (status == 0)
            {
                // Unlike DisconnectSession, this popup also takes the session list URL as a second
                // argument, so after logoff the client is pointed back to the list.
                XmlPopup popup = new XmlPopup(GetLocalString("Loged off", name), CreateUrl(new MobileAdminCommand(DisplaySessions)));
                popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySessions)));
                popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySession), "SessionID", id));
                return popup;
            }
            else
            {
                return new XmlPopup("Error: " + status);
            }
        }
        protected MobileAdminDocument ResetSession()
        {
            string id = Request.QueryString["SessionID"];
            ManagementObject session = GetManagementObject("select * from MetaFrame_Session where SessionID=" + WqlNumber(id));
            string name = session["SessionName"].ToString();
            int status = int.Parse(session.InvokeMethod("Reset", null).ToString());
            if (status == 0)
            {
                // As with logoff, the popup sends the client back to the session list and clears
                // both cached pages.
                XmlPopup popup = new XmlPopup(GetLocalString("Session reset", name), CreateUrl(new MobileAdminCommand(DisplaySessions)));
                popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySessions)));
                popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySession), "SessionID", id));
                return popup;
            }
            else
            {
                return new XmlPopup("Error: " + status);
            }
        }
        protected MobileAdminDocument DisplaySendMessage()
        {
            string id = Request.QueryString["SessionID"];
            ManagementObject session = GetManagementObject("select * from MetaFrame_Session where SessionID=" + WqlNumber(id));
            string name = session["SessionName"].ToString();

            XmlForm form = new XmlForm(GetLocalString("Send Message Title", name));
            // The default title is a localized format filled with the connecting user and the
            // current time, using a month abbreviation and a 12-hour clock with AM/PM.
            form.AddTextfield(GetLocalString("Title"), GetLocalString("Send Title Value", ConnectAsUsername, DateTime.Now.ToString("MMM d, yyyy h:mm:ss tt")), true);
            form.AddTextfield(GetLocalString("Message"), "", true);

            // The fields are named by their localized labels, and SendMessage reads the form by
            // the same localized keys, so both requests must resolve those labels to the same
            // strings.
            form.AddSubmit(GetLocalString("Send"), CreateUrl(new MobileAdminCommand(SendMessage), "SessionID", id), GetLocalString("Sending Message"));
            form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySession), "SessionID", id), "cancel");

            return form;

        }
        protected MobileAdminDocument SendMessage()
        {
            string id = Request.QueryString["SessionID"];
            ManagementObject session = GetManagementObject("select * from MetaFrame_Session where SessionID=" + WqlNumber(id));

            // The message goes first and the title second, matching the argument order passed to
            // the WMI SendMessage method.
            string[] param = new string[2];
            param[0] = Request.Form[GetLocalString("Message")];
            param[1] = Request.Form[GetLocalString("Title")];

            int status = int.Parse(session.InvokeMethod("SendMessage", param).ToString());
            if (status == 0)
            {
                // On success the popup leads back to the session's detail page rather than the
                // list, and no cache is cleared.
                XmlPopup popup = new XmlPopup(GetLocalString("Message sent"), CreateUrl(new MobileAdminCommand(DisplaySession), "SessionID", id));
                return popup;
            }
            else
            {
                return new XmlPopup("Error: " + status);
            }
        }
        protected MobileAdminDocument DisplaySessionInfo()
        {
            string id = Request.QueryString["SessionID"];
            ManagementObject session = GetManagementObject("select * from MetaFrame_Session where SessionID=" + WqlNumber(id));

            string user = session["SessionUser"].ToString();
            user = user.Substring(user.IndexOf("UserName=") + 10);
            user = user.Substring(0, user.IndexOf("\""));

            // The session's Client property holds the path of a separate client object, which is
            // opened directly in the server scope.
            ManagementObject client = new ManagementObject(GetServerScope(), new ManagementPath(session["Client"].ToString()), null);

            XmlForm form = new XmlForm(GetLocalString("Session Information Title", id));
            form.AddLabel(GetLocalString("Client Name"), client["ClientName"].ToString());
            form.AddLabel(GetLocalString("Client Build Number"), client["ClientBuild"].ToString());
            form.AddLabel(GetLocalString("Client Directory"), client["ClientDirectory"].ToString());
            form.AddLabel(GetLocalString("Client Product ID"), client["ClientProductIDValue"].ToString());
            // The hardware id is shown in hexadecimal, e.g. 255 becomes FF.
            form.AddLabel(GetLocalString("Client Hardware ID"), long.Parse(client["ClientHardwareID"].ToString()).ToString("X"));
            form.AddLabel(GetLocalString("Client Address"), client["ClientAddress"].ToString());
            // Colour depth is shown through a localized key such as "ColorDepth-" plus the raw
            // value, not as a number.
            form.AddLabel(GetLocalString("Client Color Depth"), GetLocalString("ColorDepth-" + client["ClientColorDepth"].ToString()));
            form.AddLabel(GetLocalString("Client Resolution"), client["ClientHRes"].ToString() + " x " + client["ClientVRes"].ToString());
            form.AddLabel(GetLocalString("User Name"), user);
            form.AddLabel(GetLocalString("Encryption level"), client["ClientEncryption"].ToString());
            form.AddLabel(GetLocalString("Client License"), client["ClientLicense"].ToString());
            form.AddLabel(GetLocalString("Modem Name"), client["ClientModemName"].ToString());

            form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySession), "SessionID", id), "cancel");

            return form;
            
        }
        protected MobileAdminDocument DisplaySessionProcesses()
        {
            string id = Request.QueryString["SessionID"];
            ManagementObjectCollection coll = GetManagementObjectSet("select * from MetaFrame_Process where SessionID=" + WqlNumber(id));
            XmlList list = new XmlList(GetLocalString("Processes", id), false, null, null, -1, false, null, null);

            foreach (ManagementObject process in coll)
            {
                string process_id = process["ProcessID"].ToString();
                // Each process row links to TerminateProcess with both the session id, used for
                // the cache clear and return, and the process id to end.
                list.AddItem(process_id + " - " + process["ProcessName"].ToString(), CreateUrl(new MobileAdminCommand(TerminateProcess), "SessionID", id, "pid", process_id));
            }
            
            list.AddPost(GetLocalString("Terminate"), null, "command=terminate", GetLocalString("Confirm terminate process"));

            list.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySession), "SessionID", id), "cancel");

            return list;
            
            
        }
        protected MobileAdminDocument TerminateProcess()
        {
            string id = Request.QueryString["SessionID"];
            string pid = Request.QueryString["pid"];
            // Win32_Process lives outside the Citrix classes, so the selection is switched to
            // "cimv2" before the query.
            wmiApp = "cimv2";
            ManagementObject process = GetManagementObject("select * from Win32_Process where ProcessID = " + WqlNumber(pid));
            
            int status = int.Parse(process.InvokeMethod("Terminate", null).ToString());
            if (status == 0)
            {
                XmlPopup popup = new XmlPopup(GetLocalString("Process Terminated", pid));
                // Only the process list for this session is cleared from the cache, so it is
                // fetched again without the ended process.
                popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySessionProcesses), "SessionID", id));
                return popup;
            }
            else
            {
                return new XmlPopup("Error: " + status);
            }
        }

        protected MobileAdminDocument DisplayLicensePools()
        {
            // License classes are queried under the "CitrixLicensing" selection, which this
            // handler and the three below set for themselves.
            wmiApp = "CitrixLicensing";
            ManagementObjectCollection coll = GetManagementObjectSet("Citrix_GT_License_Pool");
            XmlList list = new XmlList(GetLocalString("License Pools", ServerName));

            foreach (ManagementObject license in coll)
            {
                // Integer division truncates the percentage: 7 in use of 20 gives 35, and 1 of 3
                // gives 33.
                string perUsed = ((long.Parse(license["InUseCount"].ToString())
                                * 100L)
                                / long.Parse(license["Count"].ToString())).ToString();
                list.AddItem(license["PLDFullName"].ToString() + " - " + perUsed + "%",
                             CreateUrl(new MobileAdminCommand(DisplayLicensePool), "path", license.Path.ToString()),
                             null);
            }

            list.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");

            return list;
        }
        protected MobileAdminDocument DisplayLicensePool()
        {
            wmiApp = "CitrixLicensing";
            string path = Request.QueryString["path"];
            // Opens the pool straight from the path handed over by DisplayLicensePools instead of
            // running a query.
            ManagementObject license = new ManagementObject(GetServerScope(), new ManagementPath(path), null);

            XmlForm form = new XmlForm(GetLocalString("License Pool"));
            form.AddLabel(GetLocalString("Product"), license["PLDFullName"].ToString());
            form.AddLabel(GetLocalString("Model"), license["PLD"].ToString());
            form.AddLabel(GetLocalString("Type"), GetLocalString("LicenseType-" + license["LicenseType"].ToString()));
            form.AddLabel(GetLocalString("Installed"), license["Count"].ToString());
            form.AddLabel(GetLocalString("In Use"), license["InUseCount"].ToString());
            form.AddLabel(GetLocalString("Available"), license["PooledAvailable"].ToString());
            // This is the same truncated percentage as on the list, shown here without a percent
            // sign.
            string perUsed = ((long.Parse(license["InUseCount"].ToString())
                                * 100L)
                                / long.Parse(license["Count"].ToString())).ToString();
            form.AddLabel(GetLocalString("Percent In Use"), perUsed);

            form.AddLink(GetLocalString("License Details"), CreateUrl(new MobileAdminCommand(DisplayLicenses), "path", license.Path.ToString()));
            form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayLicensePools)), "cancel");

            return form;
        }
        protected MobileAdminDocument DisplayLicenses()
        {
            wmiApp = "CitrixLicensing";
            string path = Request.QueryString["path"];
            // The licences of the pool given by path: its product and licence type.
            ManagementObject pool = new ManagementObject(GetServerScope(), new ManagementPath(path), null);
            // Both values come from the pool object and are escaped before being placed inside
            // single quotes.
            ManagementObjectCollection coll = GetManagementObjectSet("select * from Citrix_GT_License where PLD = '" + WqlString(pool["PLD"].ToString()) +
                "' and LicenseType = '" + WqlString(pool["LicenseType"].ToString()) + "'");
            // The title shows how many licences the query matched.
            XmlList list = new XmlList(GetLocalString("Licenses Title", coll.Count));

            foreach (ManagementObject license in coll)
            {
                list.AddItem(license["SerialNumber"].ToString(),
                             CreateUrl(new MobileAdminCommand(DisplayLicense), "serial", license["SerialNumber"].ToString(), "path", path),
                             null);
            }

            list.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayLicensePool), "path", path), "cancel");

            return list;
        }
        protected MobileAdminDocument DisplayLicense()
        {
            wmiApp = "CitrixLicensing";
            string path = Request.QueryString["path"];
            string serial = Request.QueryString["serial"];
            // The serial from the query string is escaped and matched exactly.
            ManagementObject license = GetManagementObject("select * from Citrix_GT_License where SerialNumber = '" + WqlString(serial) + "'");
            
            XmlForm form = new XmlForm(GetLocalString("License Details"));
            form.AddLabel(GetLocalString("Serial Number"), serial);
            form.AddLabel(GetLocalString("Product"), license["PLDFullName"].ToString());
            form.AddLabel(GetLocalString("Model"), license["PLD"].ToString());
            form.AddLabel(GetLocalString("Type"), GetLocalString("LicenseType-" + license["LicenseType"].ToString()));

            // The license object is fetched before the Citrix selection and scope are cleared for
            // the date conversion, so this switch does not affect the data already read.
            scope = null;
            wmiApp = null;
            DateTime subDate = WMIDateStringToDateTimeAdjusted(license["SubscriptionDate"].ToString());
            // A converted year of 9999 is shown as "*" instead of a date; the expiration date
            // below follows the same rule.
            form.AddLabel(GetLocalString("Subscription Advantage Date"), subDate.Year == 9999 ? "*" : subDate.ToShortDateString());
            DateTime expireDate = WMIDateStringToDateTimeAdjusted(license["ExpirationDate"].ToString());
            form.AddLabel(GetLocalString("Expiration Date"), expireDate.Year == 9999 ? "*" : expireDate.ToShortDateString());

            form.AddLabel(GetLocalString("Installed"), license["Count"].ToString());

            form.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayLicenses), "path", path), "cancel");

            return form;
        }
    }
}
