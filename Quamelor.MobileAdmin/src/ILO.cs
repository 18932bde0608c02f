/*
 * Serves mobile admin pages for a server's remote management board, reached over TLS on port 443
 * of ServerName. Each page that shows device data calls iLOQuery. iLOQuery opens a fresh
 * connection through the lazy sslClient property, writes one RIBCL XML request with the login
 * stored as "login:password" in CurrentUserInfo, reads the whole reply, closes the connection and
 * cuts out the fragment the caller wants. FormatQueryResponse flattens that fragment into "NAME
 * value" lines, which the pages search by plain string matching. DoLogin stores the credential,
 * and DispatchMethod turns any exception into a 400 popup, dropping the stored credential when the
 * message mentions authentication.
 */
using System;
using System.Security;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web;
using Org.Mentalis.Security.Ssl;
using System.Xml;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Page handlers are the parameterless methods returning MobileAdminDocument. They link to each
	/// other through CreateUrl and pass state only in query string values such as "info" and
	/// "newState".
	/// </summary>
	public class ILO : BasePage { 
		MobileAdminSettings settings = new MobileAdminSettings();

        /// <summary>
        /// Each iLOQuery call reassigns sslStream, sslReader and request to the connection that
        /// call opened.
        /// </summary>
        SecureNetworkStream sslStream;
        StreamReader sslReader;
        Org.Mentalis.Security.Ssl.SecureTcpClient _sslClient = null;

        /// <summary>
        /// Opens the connection on first read and keeps it until the property is set. Setting it
        /// closes the current client first, so "sslClient = null" in iLOQuery ends the connection
        /// and the next read opens a new one. The setter needs a client to exist, which holds in
        /// iLOQuery because the getter ran earlier in the same call.
        /// </summary>
        private Org.Mentalis.Security.Ssl.SecureTcpClient sslClient
        {
            get
            {
                if (_sslClient == null)
                {
                    LogAudit("Establishing ssl", MobileAdminSettings.LogLevelEnum.Debug);

                    // Client-side options using the Tls1 protocol, with no client certificate and
                    // every algorithm allowed; the SecureTcpClient constructor two lines below
                    // makes the connection.
                    SecureProtocol protocol = (SecureProtocol)(SecureProtocol.Tls1);
                    SecurityOptions options = new SecurityOptions(protocol);
                    options.Certificate = null;
                    options.Entity = ConnectionEnd.Client;
                    options.VerificationType = CredentialVerification.None;
                    options.Verifier = null;
                    options.Flags = SecurityFlags.Default;
                    options.AllowedAlgorithms = SslAlgorithms.ALL;
                    _sslClient = new Org.Mentalis.Security.Ssl.SecureTcpClient(ServerName, 443, options);
                    LogAudit("Done establishing ssl", MobileAdminSettings.LogLevelEnum.Debug);
                }
                return _sslClient;
            }
            set { _sslClient.Close(); _sslClient = value; }
        }

        XmlTextWriter request;
        /// <summary>
        /// Shortcut for commands whose reply element has the same name as the command, e.g.
        /// GET_NETWORK_SETTINGS.
        /// </summary>
        protected string iLOQuery(string commandGroup, string command, string[] ops)
        {
            return iLOQuery(commandGroup, command, ops, command);
        }
        /// <summary>
        /// Sends one command and returns one of three XML fragments: the first response element
        /// with a non-zero STATUS, the element named resultName, or a made-up RESPONSE element
        /// saying the response was not found. When ops is given it must hold at least two items:
        /// ops[0] becomes an attribute name on the command element and ops[1] its value.
        /// </summary>
        protected string iLOQuery(string commandGroup, string command, string[] ops, string resultName)
        {
            string logData = String.Format("iLOQuery commandGroup:{0}, command:{1} ", commandGroup, command);
            // ops[1] is read here too, so a one-item array throws before any request is sent.
            if (ops != null)
            {
                logData += String.Format("ops[0]:{0}, ops[1]:{1} ", ops[0], ops[1]);
            }
            logData += String.Format("resultName:{0}", resultName);
            LogAudit(logData, MobileAdminSettings.LogLevelEnum.Debug);

            // A null credential raises the "Authentication Incomplete" exception, which
            // DispatchMethod recognizes by the word "Authentication".
            string iLOCredent = CurrentUserInfo.GetProperty(ServerName, "iLOLogin", true);
            if (iLOCredent == null)
            {
                throw new Exception("Authentication Incomplete");
            }
            sslStream = sslClient.GetStream();
            sslReader = new StreamReader(sslStream);

            // cred[0] is the login and cred[1] is the text between the first and second colon.
            string[] cred = iLOCredent.Split(':');
            request = new XmlTextWriter(sslStream, null);
            {
                // Builds RIBCL > LOGIN > commandGroup > command. WriteEndElement closes only the
                // command element, and WriteEndDocument closes the three elements still open.
                request.WriteStartDocument();
                request.WriteStartElement("RIBCL");
                request.WriteAttributeString("VERSION", "2.22");
                request.WriteStartElement("LOGIN");
                request.WriteAttributeString("USER_LOGIN", cred[0]);
                request.WriteAttributeString("PASSWORD", cred[1]);
                request.WriteStartElement(commandGroup);
                request.WriteAttributeString("MODE", "write");
                request.WriteStartElement(command);
                if (ops != null)
                {
                    request.WriteAttributeString(ops[0], ops[1]);
                }
                request.WriteEndElement();
                request.WriteEndDocument();
                // The trailing line break and Flush push the full request onto the TLS stream
                // before anything is read.
                request.WriteRaw("\r\n");
                request.Flush();
            }
            // ReadToEnd returns only when the remote side closes the stream, so the whole reply is
            // in memory before parsing. Clearing sslClient then closes this connection.
            String result = sslReader.ReadToEnd();
            sslClient = null;
            LogAudit(String.Format("iLOQuery result:{0}", result), MobileAdminSettings.LogLevelEnum.Debug);
            // Splitting on '/' and '>' cuts the reply into pieces that each end just before an
            // element closes. The first piece with a STATUS= line that does not trim to exactly
            // STATUS="0x0000" is returned as the error answer. Adding "/>" turns that piece back
            // into a self-closing element that FormatQueryResponse can parse. For example, a piece
            // ending in a line STATUS="0x0001" fails the check and is returned with "/>" added.
            string[] results = result.Split(new char[] { '/', '>' });
            for (int i = 0; i < results.Length; i++)
            {
                string curResult = results[i];
                string[] curResultLine = curResult.Split(new char[] { '\n' });
                for (int j = 0; j < curResultLine.Length; j++)
                {
                    if (curResultLine[j].IndexOf("STATUS=") != -1 && curResultLine[j].Trim().CompareTo(@"STATUS=""0x0000""") != 0)
                    {
                        return results[i] + "/>";
                    }
                }
            }

            // Stepping back one character keeps the '<' of the start tag. For a paired element the
            // result runs through the closing tag plus the one character after it. For a
            // self-closing element it ends at the first "/>" after the match, e.g. <GET_HOST_POWER
            // HOST_POWER="ON"/>. When resultName is "No error", the fragment still contains that
            // text, which is what DoUIDToggle and DoPowerToggle test for.
            if (result.IndexOf(resultName) != -1)
            {
                result = result.Substring(result.IndexOf(resultName) - 1);
                string closeTag = "</" + resultName + ">";
                if (result.IndexOf(closeTag) != -1)
                {
                    int tagStart = result.IndexOf(closeTag) + 1;
                    return result.Substring(0, tagStart + closeTag.Length);
                }
                else
                {
                    int tagEnd = result.IndexOf("/>");
                    return result.Substring(0, tagEnd + 2);
                }
            }
            // Has the same shape as an error element, so callers that flatten it show the MESSAGE
            // text instead of failing in XmlTextReader.
            return @"<RESPONSE MESSAGE=""" + command + @" response not found""/>";
        }

        /// <summary>
        /// Flattens XML to text. Each element adds a line with its name (Value is empty for
        /// elements), and each attribute adds "name value". For example, &lt;GET_HOST_POWER
        /// HOST_POWER="ON"/&gt; becomes "GET_HOST_POWER\nHOST_POWER ON\n", which is why callers
        /// look for " ON" and " OFF". Text nodes and end tags add nothing. Malformed input makes
        /// XmlTextReader throw, and the exception reaches DispatchMethod.
        /// </summary>
        private string FormatQueryResponse(string result)
        {
            XmlTextReader reader = new XmlTextReader(new StringReader(result));
            result = "";
            while (reader.Read())
            {
                XmlNodeType nType = reader.NodeType;
                if (nType == XmlNodeType.Element)
                {
                    result += reader.Name + reader.Value + "\n";
                    while (reader.MoveToNextAttribute())
                    {
                        result += reader.Name + " " + reader.Value + "\n";
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps every page call: any exception from a handler becomes a 400 response holding a
        /// popup with the exception message, and the full exception text goes to the debug audit
        /// log.
        /// </summary>
        protected override void DispatchMethod()
        {
            try
            {
                base.DispatchMethod();
            }
            catch (Exception e)
            {
                Response.StatusCode = (int)HttpStatusCode.BadRequest;
                XmlPopup xmlMessage;
                if (e.Message.IndexOf("Authentication") == -1)
                {
                    xmlMessage = new XmlPopup(String.Format("Exception: {0}", e.Message));
                }
                else
                {
                    // Authentication failures, including the missing-credential case from
                    // iLOQuery, link the user to the login form and discard the stored credential,
                    // so the next visit asks again.
                    xmlMessage = new XmlPopup(String.Format("Exception: {0}", e.Message), CreateUrl(DisplayLogin));
                    CurrentUserInfo.RemoveProperty(ServerName, "iLOLogin");
                    CurrentUserInfo.Save();
                }
                xmlMessage.WriteResponse(Response);
                LogAudit("iLO Exception " + e.ToString(), MobileAdminSettings.LogLevelEnum.Debug);
            }
            finally
            {
                // Closes a client left open when a query failed between connecting and reading;
                // after a normal query _sslClient is already null.
                if (_sslClient != null) _sslClient.Close();
            }
        }

        /// <summary>
        /// Without a stored credential this shows the login form. Otherwise it runs four queries in
        /// sequence (power, network, UID, firmware), each on its own connection, and adds a label
        /// for each.
        /// </summary>
        protected override MobileAdminDocument DisplayServiceHomePage()
        {
            string iLOCredent = CurrentUserInfo.GetProperty(ServerName, "iLOLogin", true);
            if (iLOCredent == null)
            {
                LogAudit("No iLO Credentials", MobileAdminSettings.LogLevelEnum.Debug);
                return DisplayLogin();
            }
            XmlForm form = new XmlForm(GetLocalString("iLO {0}", ServerName), "ilo.png");
            form.AddBack(GetLocalString("Back"), ServerHomePage);
            form.AddLink(GetLocalString("Authenticate"), CreateUrl(DisplayLogin));

            string[] cred = iLOCredent.Split(':');
            form.AddLabel(GetLocalString("iLO User: ") + cred[0]);
            string result = iLOQuery("SERVER_INFO", "GET_HOST_POWER_STATUS", null, "GET_HOST_POWER");
            result = FormatQueryResponse(result);
            // These two message texts count as a rejected login. In the "not found" case the query
            // is sent once more. Either way, the form reports an authentication error with status
            // 400.
            if (result.IndexOf("User login name was not found") != -1 || result.IndexOf("Line #0: syntax error near") != -1)
            {
                if (result.IndexOf("User login name was not found") != -1)
                {
                    LogAudit("Repeating login attempt", MobileAdminSettings.LogLevelEnum.Debug);
                    result = iLOQuery("SERVER_INFO", "GET_HOST_POWER_STATUS", null, "GET_HOST_POWER");
                }
                form.AddLabel(GetLocalString("User Authentication error"));
                Response.StatusCode = (int)HttpStatusCode.BadRequest;
                return form;
            }
            string powerState;
            // " ON" is tested before " OFF". Anything else, including an error fragment, shows
            // Unknown.
            if (result.IndexOf(" ON") != -1)
            {
                powerState = "On";
            }
            else if (result.IndexOf(" OFF") != -1)
            {
                powerState = "Off";
            }
            else
            {
                powerState = "Unknown";
            }
            form.AddLabel(GetLocalString("Server Power Status: ") + powerState);

            result = iLOQuery("RIB_INFO", "GET_NETWORK_SETTINGS", null);
            result = FormatQueryResponse(result);
            // Removing "VALUE" turns "IP_ADDRESS\nVALUE abc\n" into "IP_ADDRESS\n abc\n", so the
            // value is the whole next line, leading space included.
            result = result.Replace("VALUE", "");
            string ip = result.Substring(result.IndexOf("IP_ADDRESS\n") + "IP_ADDRESS\n".Length);
            ip = ip.Substring(0, ip.IndexOf("\n"));
            form.AddLabel(GetLocalString("iLO IP Address: ")+ip);
            string name = result.Substring(result.IndexOf("DNS_NAME\n") + "DNS_NAME\n".Length);
            name = name.Substring(0, name.IndexOf("\n"));
            form.AddLabel(GetLocalString("iLO Name: ") + name);

			result = iLOQuery("SERVER_INFO", "GET_UID_STATUS", null);
			result = FormatQueryResponse(result);
			if (result.IndexOf(" ON")!=-1) {
                powerState = "ON";
			}
			else if (result.IndexOf(" OFF")!=-1) {
                powerState = "OFF";
			} else {
				powerState = "Unknown";
			}
            form.AddLabel(GetLocalString("UID Status: ") + powerState);

            result = iLOQuery("RIB_INFO", "GET_FW_VERSION", null);
            result = FormatQueryResponse(result);
            // FIRMWARE_VERSION is read as an attribute, so the version is the rest of the
            // "FIRMWARE_VERSION x" line.
            string fw = result.Substring(result.IndexOf("FIRMWARE_VERSION ") + "FIRMWARE_VERSION ".Length);
            fw = fw.Substring(0, fw.IndexOf("\n"));
            form.AddLabel("iLO FirmWare Version: "+fw);

            form.AddLink(GetLocalString("UID Control"), CreateUrl(DisplayUIDControl));
            form.AddLink(GetLocalString("Power Control"), CreateUrl(DisplayPowerControl));
            form.AddLink(GetLocalString("Logs"), CreateUrl(DisplayLogs));
            form.AddLink(GetLocalString("Settings"), CreateUrl(DisplaySettings));
            form.AddLink(GetLocalString("User Info"), CreateUrl(DisplayGetUserInfo));
            return form;
        }

        /// <summary>
        /// Sends the stored login as the USER_LOGIN attribute of GET_USER and shows the flattened
        /// reply without its element-name line.
        /// </summary>
        MobileAdminDocument DisplayGetUserInfo()
        {
            string iLOCredent = CurrentUserInfo.GetProperty(ServerName, "iLOLogin", true);
            string[] cred = iLOCredent.Split(':');
            string result = iLOQuery("USER_INFO", "GET_USER", new string[] { "USER_LOGIN", cred[0] });
            result = FormatQueryResponse(result);
            result = result.Replace("GET_USER\n", "");
            XmlText text = new XmlText(GetLocalString("iLO {0}", ServerName), result, false);
            text.AddBack(GetLocalString("Back"), ServiceHomePage);
            return text;
        }

        MobileAdminDocument DisplayLogs()
        {
            XmlList form = new XmlList(GetLocalString("iLO Logs {0}", ServerName), "ilo.png");
            form.AddItem(GetLocalString("iLO Event Log"), CreateUrl(DisplayiLOEventLog));
            form.AddItem(GetLocalString("Integrated Management Log"), CreateUrl(DisplayIManEventLog));
            form.AddBack(GetLocalString("Back"), ServiceHomePage);
            return form;
        }
        MobileAdminDocument DisplaySettings()
        {
            XmlList form = new XmlList(String.Format(GetLocalString("iLO Settings") + " {0}", ServerName), "ilo.png");
            form.AddItem(GetLocalString("Global Settings"), CreateUrl(DisplayGlobalSettings));
            form.AddItem(GetLocalString("Network Settings"), CreateUrl(DisplayNetworkSettings));
            form.AddBack(GetLocalString("Back"), ServiceHomePage);
            return form;
        }

        /// <summary>
        /// Takes the last "EVENT\n" in the flattened reply, then cuts the text off before it, and
        /// repeats, so entries are listed from the end of the reply backwards. "EVENT_LOG\n" never
        /// matches because an underscore follows EVENT.
        /// </summary>
        MobileAdminDocument DisplayIManEventLog()
        {
            string result = iLOQuery("SERVER_INFO", "GET_EVENT_LOG", null, "EVENT_LOG");
            result = FormatQueryResponse(result);
            XmlList form = new XmlList(String.Format(GetLocalString("Integrated Management Log") + " {0}", ServerName), false, Request, 40, true, null, "ilo.png");
            int lastEvent = 0;
            while ((lastEvent = result.LastIndexOf("EVENT\n")) != -1)
            {
                string events = result.Substring(lastEvent);
                // The list label is everything after "DESCRIPTION" in this slice, leading space
                // included.
                string desc = events.Substring(events.IndexOf("DESCRIPTION") + "DESCRIPTION".Length);
                // Stripping the field names leaves six values, one per line. For example,
                // "EVENT\nSEVERITY a\nCLASS b\n..." becomes "a\nb\n...", which DisiManLog reads by
                // position.
                events = events.Replace("EVENT\nSEVERITY ", "").Replace("CLASS ", "").Replace("LAST_UPDATE ", "").Replace("INITIAL_UPDATE ", "").Replace("COUNT ", "").Replace("DESCRIPTION ", "");
                form.AddItem(desc, CreateUrl(DisiManLog, "info", events));
                result = result.Substring(0, lastEvent);
            }
            form.AddBack(GetLocalString("Back"), CreateUrl(DisplayLogs));
            return form;
        }

        /// <summary>
        /// Expects six newline-separated values in "info": severity, class, last update, initial
        /// update, count, description. Fewer values raise IndexOutOfRangeException, which is logged
        /// and leaves the page text empty. Any other exception is rethrown to DispatchMethod.
        /// </summary>
        MobileAdminDocument DisiManLog()
        {
            string info = Request.QueryString["info"];
            string[] events = info.Split('\n');
            string results = "";
            try
            {
                results = "Severity: " + events[0] + "\nClass: " + events[1] + "\nLast Update: " + events[2] + "\nInitial Update: " + events[3] + "\nCount: " + events[4] + "\nDescription: " + events[5];
            }
            catch (Exception e)
            {
                if (e is IndexOutOfRangeException)
                {
                    LogAudit(String.Format("iMan Log Entry Construct error, info:{0}", Request.QueryString["info"]), MobileAdminSettings.LogLevelEnum.Debug);
                }
                else
                {
                    throw e;
                }
            }
            XmlText text = new XmlText(String.Format(GetLocalString("Integrated Management Log Entry") + " {0}", ServerName), results, false);
            text.AddBack(GetLocalString("Back"), CreateUrl(DisplayIManEventLog));
            return text;
        }

        MobileAdminDocument DisplayiLOEventLog()
        {
            string result = iLOQuery("RIB_INFO", "GET_EVENT_LOG", null, "EVENT_LOG");
            result = FormatQueryResponse(result);
            // Removing the "CLASS iLO" line leaves five values per event, matching the five
            // positions DisiLOLog reads.
            result = result.Replace("CLASS iLO\n", "");
            XmlList form = new XmlList(String.Format(GetLocalString("iLO Event Log") + " {0}", ServerName), false, Request, 40, true, null, "ilo.png");
            int lastEvent = 0;
            while ((lastEvent = result.LastIndexOf("EVENT\n")) != -1)
            {
                string events = result.Substring(lastEvent);
                string desc = events.Substring(events.IndexOf("DESCRIPTION") + "DESCRIPTION".Length);
                events = events.Replace("EVENT\nSEVERITY ", "").Replace("LAST_UPDATE ", "").Replace("INITIAL_UPDATE ", "").Replace("COUNT ", "").Replace("DESCRIPTION ", "");
                form.AddItem(desc, CreateUrl(DisiLOLog, "info", events));
                result = result.Substring(0, lastEvent);
            }
            form.AddBack(GetLocalString("Back"), CreateUrl(DisplayLogs));
            return form;
        }

        /// <summary>
        /// Works like DisiManLog but reads five positions and has no class field.
        /// </summary>
        MobileAdminDocument DisiLOLog()
        {
            string info = Request.QueryString["info"];
            string[] events = info.Split('\n');
            string results = "";
            try
            {
                results = "Severity: " + events[0] + "\nLast Update: " + events[1] + "\nInitial Update: " + events[2] + "\nCount: " + events[3] + "\nDescription: " + events[4];
            }
            catch (Exception e)
            {
                if (e is IndexOutOfRangeException)
                {
                    LogAudit(String.Format("iMan Log Entry Construct error, info:{0}", Request.QueryString["info"]), MobileAdminSettings.LogLevelEnum.Debug);
                }
                else
                {
                    throw e;
                }
            }
            XmlText text = new XmlText(String.Format(GetLocalString("iLO Log Entry") + " {0}", ServerName), results, false);
            text.AddBack(GetLocalString("Back"), CreateUrl(DisplayiLOEventLog));
            return text;
        }

        /// <summary>
        /// Drops the element-name line and joins each "NAME\nVALUE x" pair into "NAME x".
        /// </summary>
        MobileAdminDocument DisplayGlobalSettings()
        {
            string result = iLOQuery("RIB_INFO", "GET_GLOBAL_SETTINGS", null);
            result = FormatQueryResponse(result);
            result = result.Replace("GET_GLOBAL_SETTINGS\n", "");
            result = result.Replace("\nVALUE", "");
            XmlText text = new XmlText(GetLocalString("iLO {0}", ServerName), result, false);
            text.AddBack(GetLocalString("Back"), CreateUrl(DisplaySettings));
            return text;
        }

        /// <summary>
        /// Joins pairs the same way as DisplayGlobalSettings but keeps the GET_NETWORK_SETTINGS
        /// line.
        /// </summary>
        MobileAdminDocument DisplayNetworkSettings()
        {
            string result = iLOQuery("RIB_INFO", "GET_NETWORK_SETTINGS" , null);
            result = FormatQueryResponse(result);
            result = result.Replace("\nVALUE", "");
            XmlText text = new XmlText(GetLocalString("iLO {0}", ServerName), result, false);
            text.AddBack(GetLocalString("Back"), CreateUrl(DisplaySettings));
            return text;
        }

        /// <summary>
        /// Reads the UID state and offers the opposite action: off leads to newState "Yes", on
        /// leads to "No". " OFF" is checked first here. If neither matches, the flattened reply is
        /// shown as plain text.
        /// </summary>
        MobileAdminDocument DisplayUIDControl()
        {
            string result = iLOQuery("SERVER_INFO", "GET_UID_STATUS", null);
            result = FormatQueryResponse(result);
            result = result.Replace("GET_NETWORK_SETTINGS\n", "");
            string oldState;
            string newState;
            if (result.IndexOf(" OFF") != -1)
            {
                oldState = GetLocalString("UID is Off");
                newState = "Yes";
                result = GetLocalString("Turn UID On");
            }
            else if (result.IndexOf(" ON") != -1)
            {
                oldState = GetLocalString("UID is On");
                newState = "No";
                result = GetLocalString("Turn UID Off");
            }
            else
            {
                XmlText text = new XmlText(GetLocalString("iLO {0}", ServerName), result, false);
                text.AddBack(GetLocalString("Back"), ServiceHomePage);
                return text;
            }
			XmlForm form = new XmlForm(String.Format(GetLocalString("iLO UID Control") + " {0}", ServerName), "ilo.png");
            form.AddLabel(oldState);
            // newState travels in the URL, and DoUIDToggle sends it unchanged as the UID attribute
            // value.
            form.AddSubmit(result, CreateUrl(DoUIDToggle, "newState", newState));
            form.AddBack(GetLocalString("Back"), ServiceHomePage);
            return form;
        }
        /// <summary>
        /// ops is built before newState is rewritten, so the device gets the raw "Yes" or "No"
        /// while the popup shows "On" or "Off". Any value other than "No" displays as "On".
        /// </summary>
        MobileAdminDocument DoUIDToggle()
        {
            string newState = Request.QueryString["newState"];
            String[] ops = new String[] { "UID", newState };

            if (newState == "No")
            {
                newState = "Off";
            }
            else
            {
                newState = "On";
            }
            // With "No error" as resultName, a successful reply comes back as the fragment
            // containing that text; a non-zero STATUS comes back as the error element instead.
            string result = iLOQuery("SERVER_INFO", "UID_CONTROL", ops, "No error");
            if (result.IndexOf("No error") == -1)
            {
                return new XmlPopup(FormatQueryResponse(result), CreateUrl(DisplayUIDControl));
            }

            XmlPopup popup = new XmlPopup(String.Format(GetLocalString("iLO UID turned {0}", newState) + " {0}", ServerName), CreateUrl(DisplayUIDControl));
            // Clearing the cached UID page makes it read the state again after the change.
            popup.AddClearCache(CreateUrl(DisplayUIDControl));
            return popup;
        }

        /// <summary>
        /// Follows the DisplayUIDControl pattern for host power, with GET_HOST_POWER as the reply
        /// element and DoPowerToggle as the action.
        /// </summary>
        MobileAdminDocument DisplayPowerControl()
        {
            string result = iLOQuery("SERVER_INFO", "GET_HOST_POWER_STATUS", null, "GET_HOST_POWER");
            result = FormatQueryResponse(result);
            string oldState;
            string newState;
            if (result.IndexOf(" OFF") != -1)
            {
                oldState = GetLocalString("Host Power is Off");
                newState = "Yes";
                result = GetLocalString("Turn Host Power On");
            }
            else if (result.IndexOf(" ON") != -1)
            {
                oldState = GetLocalString("Host Power is On");
                newState = "No";
                result = GetLocalString("Turn Host Power Off");
            }
            else
            {
                XmlText text = new XmlText(String.Format("iLO {0}", ServerName), result, false);
                text.AddBack(GetLocalString("Back"), ServiceHomePage);
                return text;
            }
            XmlForm form = new XmlForm("iLO Host Power Control", "ilo.png");
            form.AddLabel(oldState);
            form.AddSubmit(result, CreateUrl(DoPowerToggle, "newState", newState));
            form.AddBack(GetLocalString("Back"), ServiceHomePage);
            return form;
        }
        /// <summary>
        /// Follows the DoUIDToggle flow: the raw "Yes" or "No" goes out as the HOST_POWER
        /// attribute, and only the popup text uses "On" or "Off".
        /// </summary>
        MobileAdminDocument DoPowerToggle()
        {
            string newState = Request.QueryString["newState"];
            String[] ops = new String[] { "HOST_POWER", newState };

            if (newState == "No")
            {
                newState = "Off";
            }
            else
            {
                newState = "On";
            }
            // A refusal comes back as the response whose STATUS is not 0, without "No error".
            string result = iLOQuery("SERVER_INFO", "SET_HOST_POWER", ops, "No error");
            if (result.IndexOf("No error") == -1)
            {
                return new XmlPopup(FormatQueryResponse(result), CreateUrl(DisplayPowerControl));
            }

            XmlPopup popup = new XmlPopup("Host Power turned " + newState, CreateUrl(DisplayPowerControl));
            popup.AddClearCache(CreateUrl(DisplayPowerControl));
            return popup;
        }

        /// <summary>
        /// The two field captions are also the form keys DoLogin reads back, so renaming one needs
        /// a matching change there. The page is returned with status 400.
        /// </summary>
        MobileAdminDocument DisplayLogin()
        {
            XmlForm form = new XmlForm(GetLocalString("iLO Login {0}", ServerName));
            form.AddLabel(GetLocalString("Please enter your ILO Login name and password"));
            form.AddTextfield("Login name", "", true);
            form.AddPassword("Password", "", true);
            form.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
            form.AddSubmit(GetLocalString("Save"), CreateUrl(DoLogin));
            Response.StatusCode = (int)HttpStatusCode.BadRequest;
            return form;
        }

        MobileAdminDocument DoLogin()
        {
            // Login and password are trimmed and joined with ':', the format that iLOQuery and
            // DisplayServiceHomePage split apart again.
            CurrentUserInfo.SetProperty(ServerName, "iLOLogin", Request.Form.Get("Login name").Trim() + ":" + Request.Form.Get("Password").Trim(), true);
            CurrentUserInfo.Save();
            XmlPopup popup = new XmlPopup(GetLocalString("iLO Login name and Password saved."), CreateUrl(DisplayServiceHomePage));
            // Clearing the cached home page makes it run its queries again with the new
            // credential.
            popup.AddClearCache(CreateUrl(DisplayServiceHomePage));
            return popup;
        }
    }
}
