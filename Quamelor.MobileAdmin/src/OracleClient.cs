/*
 * Serves the Oracle section of a mobile administration site: listing saved databases, logging in
 * to them, and browsing or changing instance, security, storage and schema objects. Each request
 * enters DispatchMethod, which reads the dsn query parameter and lets the base page call one
 * private handler; the handler returns a list, form, popup, plain-text or multipart document whose
 * links carry dsn (and other keys) so the next request can rebuild its state. Saved SIDs and ports
 * live in the server settings under "oracle-dbs" and "OraclePort-" keys, while the login post
 * stores a full connection string in the user's settings. ExecuteQuery, ExecuteQueryReader and
 * ExecuteNonQuery log each statement, then run it on one connection opened lazily from that stored
 * string and closed when dispatch ends. Two static helpers double single quotes in literals and
 * wrap identifiers in double quotes, and system privilege names are looked up before they go into
 * GRANT or REVOKE.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Data;
using Quamelor.CommonServices;

using CoreLab.Common;
using CoreLab.Oracle;

namespace Quamelor.MobileAdmin
{
   /// <summary>
   /// Page class whose handlers share two pieces of state during one dispatch: the dsn read from
   /// the query string and a connection that OpenConnection creates on first use and
   /// DispatchMethod's finally block closes.
   /// </summary>
   public class OracleClient : BasePage
   {
      /// <summary>
      /// SID of the database being worked on, read from the query string at the start of
      /// DispatchMethod; it keys the stored credentials ("OracleCredentials-" + dsn) and the saved
      /// port, and most generated URLs pass it on so the next request targets the same database.
      /// </summary>
      private string dsn = null;
      
      /// <summary>
      /// Created on demand by OpenConnection and reused by all three query helpers; it stays null
      /// on pages that run no SQL, such as the service home page, which is why the finally block
      /// tests for null.
      /// </summary>
      private OracleConnection connection;
      
      /// <summary>
      /// Wraps the base dispatch so that an Oracle error thrown anywhere inside a handler becomes a
      /// 400 response with an error popup instead of an unhandled exception.
      /// </summary>
      protected override void DispatchMethod()
      {
         // dsn must be set before base.DispatchMethod runs, because the handlers and the URLs they
         // build read it.
         dsn = Request.QueryString["dsn"];

         try
         {
            base.DispatchMethod();
         }

         catch(Exception e)
         {
            // An OracleException is recognised either as the caught exception itself or as its
            // direct inner exception; an OracleException nested two levels deep does not match, so
            // it falls to the rethrow below.
            OracleException oraEx = null;
            if(e is OracleException)
               oraEx = (OracleException)e;
            else if(e.InnerException is OracleException)
               oraEx = (OracleException)e.InnerException;

            if(oraEx != null)
            {
               // The Oracle message is passed as an argument to the localized "Error" string, so
               // the user sees the server's text inside the popup.
               Response.StatusCode = 400;
               XmlPopup popup = new XmlPopup(GetLocalString("Error", oraEx.Message));
               popup.WriteResponse(Response);
            }
            else
               throw e;
         }

         finally
         {
            // Always close the connection
            if(connection != null && connection.State == System.Data.ConnectionState.Open)
               connection.Close();
         }
      }
      

      #region Home Page

      /// <summary>
      /// Builds the list of databases saved for the current server; each item opens DisplayDatabase
      /// with its SID as dsn, and the Remove and Add entries lead to the delete branch of
      /// DisplayDatabase and to AddDatabase.
      /// </summary>
      protected override MobileAdminDocument DisplayServiceHomePage()
      {
         XmlList homePage = new XmlList(GetLocalString("Databases"), "oracle.png");
            
         // "oracle-dbs" holds SIDs joined by ';', for example "ORCL;TEST" yields two items; a
         // missing or empty value leaves only the navigation entries in the list.
         string dbs = CurrentServerInfo["oracle-dbs"];
         if(dbs != null && dbs.Length > 0)
         {
            string[] dbNames = dbs.Split(';');
            for(int i = 0; i < dbNames.Length; i++)
               homePage.AddItem(dbNames[i], CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dbNames[i]), "ora_db.png");
         }

         homePage.AddBack(GetLocalString("Back"), ServerHomePage);

         // The Remove post carries command=delete; DisplayDatabase handles that value by removing
         // dsn from the saved list, after the confirmation text shown here.
         homePage.AddPost(GetLocalString("Remove"), null, "command=delete", GetLocalString("Confirm remove database"));
                  
         homePage.AddLink(GetLocalString("Add Database"), CreateUrl(new MobileAdminCommand(AddDatabase)));

         return homePage;
      }

      /// <summary>
      /// One handler for four cases chosen by post state and the command field: a delete post
      /// removes the SID from the server settings, a disconnect post drops the stored credentials,
      /// any other post is a login attempt, and a GET shows either the login form or the database
      /// menu depending on whether credentials are stored.
      /// </summary>
      private MobileAdminDocument DisplayDatabase()
      {
            // See if we are removing the database instance
            if(IsPost())
            {
               // A post with no command field is the login form's submit, which is why the else
               // branch below reads the username and password.
               if(Form["command"] != null)
               {
                  if(Form["command"].Equals("delete"))
                  {
                     // Remove from the list of databases
                     ManagedServerInfo serverInfo = ServerSettings.Instance.GetServerInfo(ServerName);
                     string dbs = serverInfo["oracle-dbs"];
                     if(dbs != null)
                     {
                        int pos;
                        string check;

                        // Three patterns are tried in order so the separator is removed together
                        // with the name: "dsn;" first (name at the start or middle), then ";dsn"
                        // (name last), then the bare name (only entry). For "ORCL;TEST;DEV",
                        // removing TEST matches "TEST;" at index 5 and leaves "ORCL;DEV"; removing
                        // DEV matches ";DEV" and leaves "ORCL;TEST".
                        if((pos = dbs.IndexOf(check = dsn + ';')) != -1)
                           dbs = dbs.Remove(pos, check.Length);

                        else if((pos = dbs.IndexOf(check = ';' + dsn)) != -1)
                           dbs = dbs.Remove(pos, check.Length);

                        else if((pos = dbs.IndexOf(dsn)) != -1)
                           dbs = dbs.Remove(pos, dsn.Length);


                        // Only the SID list is rewritten; the "OraclePort-" entry for this SID
                        // stays in the settings, and AddDatabase overwrites it if the same SID is
                        // added again.
                        serverInfo["oracle-dbs"] = dbs;
                        ServerSettings.Instance.SetServerInfo(serverInfo);
                     }

                     // The confirmation popup is returned even when no "oracle-dbs" value existed,
                     // and it names the home page both as the next page and for cache clearing so
                     // the removed entry disappears from the list.
                     XmlPopup removedPopup = new XmlPopup(GetLocalString("Removed Database", dsn), ServiceHomePage);
                     removedPopup.AddClearCache(ServiceHomePage);
                     return removedPopup;
                  }
                     
                     // We are disconnecting
                  else if(Form["command"].Equals("disconnect"))
                  {
                     // Setting the property to null drops the stored connection string, so the
                     // next GET of this page finds connectionInfo null and shows the login form
                     // again.
                     CurrentUserInfo.SetProperty(ServerName, "OracleCredentials-" + dsn, null, true);
                     CurrentUserInfo.Save();

                     XmlPopup disconnectPopup = new XmlPopup(GetLocalString("Disconnected"), ServiceHomePage);
                     disconnectPopup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn)); // Clear cache so that the connect to or disconnect button is displayed

                     return disconnectPopup;
                  }
               }

                  // We are logging on
               else
               {
                  // The fields are read under the same localized strings the login form below uses
                  // as field labels, so changing a label key in one place requires changing it in
                  // the other.
                  string username = Request.Form[GetLocalString("Username Label")];
                  string password = Request.Form[GetLocalString("Password Label")];
                  string connectAs = Request.Form[GetLocalString("Connect As Label")];
               
                  int port = 0;

                  try
                  {
                     // The port comes from the value AddDatabase saved; int.Parse throws on a
                     // missing (null) or non-numeric value, and the catch then falls back to the
                     // first configured Oracle port.
                     port = int.Parse(CurrentServerInfo["OraclePort-" + dsn]);
                  }
                  catch(Exception)
                  {
                     port = MobileAdminSettings.Instance.OraclePorts[0];
                  }

                  // Builds, for example, "Server=db1;SID=ORCL;User ID=ADMIN;Password=pw;Connect
                  // Mode=SYSDBA;Direct=true;Port=1521": Normal adds no mode, SYSOPER adds its own
                  // mode, and any other choice becomes SYSDBA. The server name doubles as the
                  // Oracle host, and GetUsername later relies on ";User ID=" coming before
                  // ";Password=" in this string.
                  string connString = "Server=" + ServerName + ";SID=" + dsn + ";User ID=" + username + ";Password=" + password
                     + (connectAs.Equals("Normal") ? "" : (connectAs.Equals("SYSOPER") ? ";Connect Mode=SYSOPER" : ";Connect Mode=SYSDBA"))
                     + ";Direct=true;Port=" + port;
                  OracleConnection conn = new OracleConnection(connString);

                  // Opening here proves the credentials; a wrong password throws an
                  // OracleException that DispatchMethod turns into the error popup, and the
                  // credentials below are then not stored.
                  conn.Open();

                  // The whole connection string, password included, becomes the stored credentials
                  // that OpenConnection reuses for every later query on this dsn.
                  CurrentUserInfo.SetProperty(ServerName, "OracleCredentials-" + dsn, connString, true);
                  CurrentUserInfo.Save();
               
                  // The popup leads back to this same page, which now finds stored credentials and
                  // shows the database menu; the cache entry for it is cleared so the stale login
                  // form is not shown.
                  XmlPopup popup = new XmlPopup(GetLocalString("Logged In", username.ToUpper()), CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn));
                  popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn));
                  return popup;
               }// End Logging on
            }

            // Show the database menu (if we're connected)
            string connectionInfo = CurrentUserInfo.GetProperty(ServerName, "OracleCredentials-" + dsn, true); 
            // GET path: the stored connection string decides between the login form and the menu.
            if(connectionInfo == null)  
            {
               // We aren't connected show the connect form
               XmlForm loginForm = new XmlForm(GetLocalString("Login"));
               loginForm.AddLabel(GetLocalString("Data Source Label"), dsn);
               loginForm.AddTextfield(GetLocalString("Username Label"), null, true);
               loginForm.AddPassword(GetLocalString("Password Label"), null, true);
               // The three option texts are the exact values the login branch compares against
               // when choosing the Connect Mode.
               loginForm.AddSelect(GetLocalString("Connect As Label"), "Normal", "SYSOPER", "SYSDBA");

               loginForm.AddBack(GetLocalString("Back"), ServiceHomePage);
               loginForm.AddSubmit(GetLocalString("Login"), null);
               return loginForm;
            }

            return GetMainList();
      }

      /// <summary>
      /// Database menu shown once credentials exist; every entry carries dsn, and the Disconnect
      /// post targets DisplayDatabase with command=disconnect, which clears the stored connection
      /// string.
      /// </summary>
      private MobileAdminDocument GetMainList()
      {
         XmlList dbItems = new XmlList(GetLocalString("Database Label") + ' ' + dsn, false, null, -1, true, null, "ora_db.png");
         dbItems.AddItem(GetLocalString("Instance"), CreateUrl(new MobileAdminCommand(DisplayInstance), "dsn", dsn), "ora_inst.png");
         dbItems.AddItem(GetLocalString("Schema"), CreateUrl(new MobileAdminCommand(DisplaySchemas), "dsn", dsn), "ora_sche.png");
         dbItems.AddItem(GetLocalString("Security"), CreateUrl(new MobileAdminCommand(DisplaySecurity), "dsn", dsn), "ora_sec.png");
         dbItems.AddItem(GetLocalString("Storage"), CreateUrl(new MobileAdminCommand(DisplayStorage), "dsn", dsn), "ora_stor.png");
         dbItems.AddItem(GetLocalString("SQL Prompt"), CreateUrl(new MobileAdminCommand(DisplaySQLPrompt), "dsn", dsn), "ora_sql.png");
         dbItems.AddBack(GetLocalString("Back"), ServiceHomePage);
         dbItems.AddPost(GetLocalString("Disconnect"), CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn), "command=disconnect");
         return dbItems;
      }

      /// <summary>
      /// A GET shows a form for a SID and port; a POST rejects a SID already in the list, probes
      /// the server to check that the SID exists, and on success appends it to "oracle-dbs" and
      /// saves its port under "OraclePort-" + SID.
      /// </summary>
      private MobileAdminDocument AddDatabase()
      {
         if(IsPost())
         {
            string sid = Form[GetLocalString("Database SID Label")];
            ManagedServerInfo serverInfo = ServerSettings.Instance.GetServerInfo(ServerName);

            // Make sure the database has not already been added
            string dbs = serverInfo["oracle-dbs"];
            // The duplicate check ignores case: adding "orcl" when "ORCL" is saved returns a 400
            // popup and changes nothing.
            if(dbs != null && dbs.Length > 0)
            {
               string[] dbNames = dbs.Split(';');
               foreach(string dbName in dbNames)
               {
                  if(dbName.ToLower() == sid.ToLower())
                  {
                     Response.StatusCode = 400;
                     XmlPopup existsPopup = new XmlPopup(GetLocalString("Database already added", sid), ServiceHomePage);
                     existsPopup.AddClearCache(ServiceHomePage);
                     return existsPopup;
                  }
               }
            }

            // Verify that this is a valid Database SID
            string error = null;
            if(sid != null)
            {
               int port = FormGetInt("Port");
               // The probe connects with fixed credentials rather than the user's; only whether
               // Open fails, and the text of that failure, decides whether the SID is accepted.
               string connString = "Server=" + ServerName + ";SID=" + sid + ";User ID=ajzz;Password=ajzz;Direct=true;Port=" + port;
               OracleConnection conn = new OracleConnection(connString);

               try
               {
                  conn.Open();
               }
               catch(Exception e)
               {
                  error = e.Message;
               }
               finally
               {
                  // Close runs in the finally block whether or not Open succeeded, so the probe
                  // never leaves a connection behind when an exception is caught.
                  conn.Close();
               }

               // We've determined this is a valid SID
               if(error == null || error.IndexOf("ORA-01017") != -1) 
               {
                  // Appends with ';' as separator, for example "ORCL" plus TEST becomes
                  // "ORCL;TEST"; an empty list takes the SID alone so no leading separator
                  // appears.
                  if(dbs == null || dbs.Length == 0)
                     dbs = sid;
                  else
                     dbs += ';' + sid;
                     
                  serverInfo["oracle-dbs"] = dbs;
                  // The port is stored as text, and DisplayDatabase parses it back with int.Parse
                  // when building the login connection string.
                  serverInfo["OraclePort-" + sid] = port.ToString();
                  ServerSettings.Instance.SetServerInfo(serverInfo);

                  XmlPopup successPopup = new XmlPopup(GetLocalString("Database Added"), ServiceHomePage);
                  successPopup.AddClearCache(ServiceHomePage);
                  return successPopup;
               }
               else
                  return new XmlPopup(GetLocalString("No Such Database"));
            }
            else
               return new XmlPopup(GetLocalString("Please enter a SID"));
         }

         XmlForm addDbForm = new XmlForm(GetLocalString("Add Database"));
         addDbForm.AddTextfield(GetLocalString("Database SID Label"), "", true);
         // The port field starts at the first configured Oracle port, the same value
         // DisplayDatabase falls back to when no port is saved.
         addDbForm.AddNumeric(GetLocalString("Port"), MobileAdminSettings.Instance.OraclePorts[0], true);
         addDbForm.AddBack(GetLocalString("Back"), ServiceHomePage);
         addDbForm.AddSubmit(GetLocalString("Add"));
         return addDbForm;
      }

      #endregion

      #region SQL Prompt

      /// <summary>
      /// A GET returns a console page; a POST carries raw SQL as the whole request body rather than
      /// as form fields, runs it, and answers in plain text: the statement echoed, then a
      /// comma-separated header and one line per row, or an affected-row count.
      /// </summary>
      private MobileAdminDocument DisplaySQLPrompt()
      {
         if(IsPost())
         {
            // Get the upload file
            Stream stream = Request.InputStream;
            // The buffer is sized from the stream length and filled by a single Read;
            // Encoding.ASCII then turns each byte above 127 into '?', so non-ASCII characters in
            // the statement do not reach the server intact.
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            string entireUploadString = System.Text.Encoding.ASCII.GetString(buffer);

            PlainTextDocument ptDoc = new PlainTextDocument();
            ptDoc.Write("\n\n" + entireUploadString + "\n\n");

            try
            {
               // Every statement, including DML and DDL, goes through the reader helper; for
               // non-queries Read returns false and RecordsAffected reports the count in the else
               // branch.
               OracleDataReader reader = ExecuteQueryReader(entireUploadString);

               // The first Read both tests for rows and positions on the first row, which is why
               // the loop below is a do/while: a plain while would skip that first row.
               if(reader.Read())
               {
                  for(int i = 0; i < reader.FieldCount; i++)
                  {
                     // Header names are separated by "," while row values below use ", ".
                     ptDoc.Write(i > 0 ? "," : "");
                     ptDoc.Write(reader.GetName(i).Trim());
                  }

                  ptDoc.Write("\n\n");
               
                  do
                  {
                     for(int i = 0; i < reader.FieldCount; i++)
                     {
                        // A null column comes back as DBNull, whose ToString is empty, so nulls
                        // print as blank fields.
                        object value = reader.GetValue(i);
                        ptDoc.Write(i > 0 ? ", " : "");
                        // Array values, such as byte arrays from binary columns, print as the
                        // placeholder "<Binary>" instead of a type name.
                        if(value.GetType().IsArray)
                           ptDoc.Write("<Binary>");
                        else
                           ptDoc.Write(value.ToString().Trim());
                     }
                     ptDoc.Write("\n\n");
                  } while(reader.Read());
   
                  reader.Close();
               }
               else
               {
                  reader.Close();
                  // RecordsAffected stays readable after Close; an UPDATE touching 3 rows prints
                  // the "Query rows" text with "3", while a SELECT that returned no rows reports
                  // -1 and prints "No records were returned".
                  int affectedRows = reader.RecordsAffected;
                  if(affectedRows == -1)
                     ptDoc.Write("\n" + GetLocalString("No records were returned"));
                  else
                     ptDoc.Write("\n" + string.Format(GetLocalString("Query rows"), "" + affectedRows));
               }
            }
            catch(OracleException e)
            {
               // Only Oracle errors are written into the plain-text reply; any other exception
               // travels up to DispatchMethod.
               ptDoc.Write(e.Message);
            }

            return ptDoc;
         }
         
         // Back leads to the database menu of the current dsn.
         XmlConsole sqlForm = new XmlConsole(GetLocalString("SQL Query"), "Please enter the sql query which you would like to execute:", null, "ora_sql.png");
         sqlForm.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn));
         return sqlForm;
      }

      #endregion

      #region Instance

      /// <summary>
      /// Instance menu: configuration details and the session list for the current dsn.
      /// </summary>
      private MobileAdminDocument DisplayInstance()
      {
         XmlList instance = new XmlList(GetLocalString("Instance"), false, null, null, -1, true, null, "ora_inst.png");
         instance.AddItem(GetLocalString("Configuration"), CreateUrl(new MobileAdminCommand(DisplayConfiguration), "dsn", dsn), "ora_conf.png");
         instance.AddItem(GetLocalString("Sessions"), CreateUrl(new MobileAdminCommand(DisplaySessions), "dsn", dsn), "folder.png");
         instance.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn));
         return instance;
      }

      /// <summary>
      /// Shows instance status, host, database name, version, instance name and start time, each
      /// read from the v$instance and v$database views.
      /// </summary>
      private MobileAdminDocument DisplayConfiguration()
      {
         XmlForm config = new XmlForm(GetLocalString("Configuration"), "ora_conf.png");

         string status = null;
         // Status is queried in its own try so that a shut-down instance, whose error text
         // contains "ORACLE not available", still shows "Shutdown"; an empty result or any other
         // error leaves status null.
         try
         {
            DataTable dt = ExecuteQuery("Select STATUS from v$instance");
            status = dt.Rows[0]["STATUS"].ToString();
         }
         catch(Exception e)
         {
            if(e.Message.IndexOf("ORACLE not available") != -1)
               status = "Shutdown";
         }
         config.AddLabel(GetLocalString("Status Label"), status);

         // dt1 is queried once and its row used twice, so the host line can come before the
         // database name from dt2 and the remaining instance fields after it.
         DataTable dt1 = ExecuteQuery("Select HOST_NAME, VERSION, INSTANCE_NAME, STARTUP_TIME from V$INSTANCE");

         if(dt1.Rows.Count > 0)
            config.AddLabel(GetLocalString("Host Name Label"), dt1.Rows[0]["HOST_NAME"].ToString());

         DataTable dt2 = ExecuteQuery("Select NAME from V$DATABASE");

         if(dt2.Rows.Count > 0)
            config.AddLabel(GetLocalString("DB Name Label"), dt2.Rows[0]["NAME"].ToString());
         
         if(dt1.Rows.Count > 0)
         {
            config.AddLabel(GetLocalString("DB Version Label"), dt1.Rows[0]["VERSION"].ToString());
            config.AddLabel(GetLocalString("Instance Name Label"), dt1.Rows[0]["INSTANCE_NAME"].ToString());  
            config.AddLabel(GetLocalString("Instance Start Time Label"), dt1.Rows[0]["STARTUP_TIME"].ToString());
         }

         config.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayInstance), "dsn", dsn));
         return config;
      }

      /// <summary>
      /// Lists v$session rows as "SID - username"; a null USERNAME reads as an empty string through
      /// DBNull and is shown as "Background", so SID 12 with no user becomes "12 - Background".
      /// </summary>
      private MobileAdminDocument DisplaySessions()
      {
         XmlList sessions = new XmlList(GetLocalString("Sessions"), false, null, null, -1, true, null, "folder.png");

         OracleDataTable dt = ExecuteQuery("Select sid, username from v$session");
         for(int i = 0; i < dt.Rows.Count; i++)
         {
            string sid = dt.Rows[i]["SID"].ToString();
            string userName = dt.Rows[i]["USERNAME"].ToString();
            if(userName.Equals(""))
               userName = "Background";
            sessions.AddItem(sid + " - " + userName, CreateUrl(new MobileAdminCommand(ViewSession), "dsn", dsn, "sid", sid), "ora_sess.png");
         }
         sessions.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayInstance), "dsn", dsn));
         return sessions;
      }
      
      /// <summary>
      /// Shows one session's details; a POST with command=kill first kills it, using the SID from
      /// the query string and the serial number from the post data.
      /// </summary>
      private MobileAdminDocument ViewSession()
      {
         string sid = QueryString["sid"];
         bool isPostForm = false;
         if(IsPost() && Form["command"].Equals("kill"))
         {
            // Builds, for example, ALTER SYSTEM KILL SESSION '12,345'; the serial number is needed
            // because Oracle accepts the kill only for the matching SID and serial pair, and a SID
            // can be reused by a later session.
            ExecuteNonQuery("ALTER SYSTEM KILL SESSION '" + EscapeLiteral(sid) + "," + EscapeLiteral(Form["serial"]) + "'");
            isPostForm = true;
         }

         XmlForm session = new XmlForm(GetLocalString("Session"), "ora_sess.png");
         // The SID is compared as a quoted literal, with any single quote doubled.
         DataTable dt = ExecuteQuery("select * from v$session where sid = '" + EscapeLiteral(sid) + "'");
         
         if(dt.Rows.Count > 0)
         {
            session.AddLabel(GetLocalString("Session ID Label"), sid);
            session.AddLabel(GetLocalString("Serial# Label"), dt.Rows[0]["SERIAL#"].ToString());
            session.AddLabel(GetLocalString("Status Label"), dt.Rows[0]["STATUS"].ToString());
            session.AddLabel(GetLocalString("User Name Label"), dt.Rows[0]["USERNAME"].ToString());      
            session.AddLabel(GetLocalString("Schema Name Label"), dt.Rows[0]["SCHEMANAME"].ToString());
            session.AddLabel(GetLocalString("Logged on since Label"), dt.Rows[0]["LOGON_TIME"].ToString());
            session.AddLabel(GetLocalString("Program Label"), dt.Rows[0]["PROGRAM"].ToString());
            session.AddLabel(GetLocalString("Resource Consumer Group Label"), dt.Rows[0]["RESOURCE_CONSUMER_GROUP"].ToString());
            session.AddLabel(GetLocalString("OS Information Label"), null); 
            session.AddLabel(GetLocalString("OS User Name Label"), dt.Rows[0]["OSUSER"].ToString());
            session.AddLabel(GetLocalString("Terminal Label"), dt.Rows[0]["TERMINAL"].ToString());
            session.AddLabel(GetLocalString("Machine Label"), dt.Rows[0]["MACHINE"].ToString());

            // The current SERIAL# is embedded in the post data, so the kill request names exactly
            // the session shown on this form.
            session.AddPost(GetLocalString("Kill Session"), null, "command=kill&serial=" + dt.Rows[0]["SERIAL#"].ToString(), GetLocalString("Confirm Kill Session"));
         }
         else
            return MultipartDocumentHelper(GetLocalString("This session no longer exists"), DisplaySessions(), CreateUrl(new MobileAdminCommand(DisplaySessions), "dsn", dsn));

         session.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySessions), "dsn", dsn));

         // if it was a post request send a multipart document
         if(isPostForm)
         {
            // After a kill that left the row visible, the reply bundles a refreshed session list
            // with no URL and the updated session form under its own URL.
            MultipartDocument killedSessionDocument = new MultipartDocument();
            killedSessionDocument.AddDocument(DisplaySessions(), "text/xml", null);
            killedSessionDocument.AddDocument(session, "text/xml", CreateUrl(new MobileAdminCommand(ViewSession), "dsn", dsn, "sid", sid));
            return killedSessionDocument;
         }
         else
            return session;
      }

      #endregion

      #region Security
      /// <summary>
      /// Security menu linking to the user, role and profile pages of the current dsn.
      /// </summary>
      private MobileAdminDocument DisplaySecurity()
      {
         XmlList security = new XmlList(GetLocalString("Security"), false, null, -1, true, null, "ora_sec.png");
         security.AddItem(GetLocalString("Users"), CreateUrl(new MobileAdminCommand(DisplayUsers), "dsn", dsn), "folder.png");
         security.AddItem(GetLocalString("Roles"), CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn), "folder.png");
         security.AddItem(GetLocalString("Profiles"), CreateUrl(new MobileAdminCommand(DisplayProfiles), "dsn", dsn), "folder.png");
         security.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn));
         return security;
      }

      /// <summary>
      /// Lists each distinct profile name from dba_profiles; the Remove post sends command=remove,
      /// which EditProfile handles, and Create opens EditProfile without a profile parameter.
      /// </summary>
      private MobileAdminDocument DisplayProfiles()
      {
         XmlList profiles = new XmlList(GetLocalString("Profiles"), true, null, -1);
         OracleDataReader reader = ExecuteQueryReader("select distinct profile from dba_profiles");

         while(reader.Read())
         {
            string name = reader["PROFILE"].ToString();
            profiles.AddItem(name, CreateUrl(new MobileAdminCommand(EditProfile), "dsn", dsn, "profile", name), "ora_prof.png");
         }

         profiles.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySecurity), "dsn", dsn));

         profiles.AddPost(GetLocalString("Remove"), null, "command=remove", GetLocalString("Confirm Remove Profile"));
         profiles.AddLink(GetLocalString("Create..."), CreateUrl(new MobileAdminCommand(EditProfile), "dsn", dsn));
         return profiles;
      }

      /// <summary>
      /// Profile form in two modes: with a profile query parameter it edits that profile, without
      /// one it creates a new profile; a remove post drops the profile and returns to the list.
      /// </summary>
      private MobileAdminDocument EditProfile()
      {
         string profile = QueryString["profile"];
         bool edit = !(profile == null);
      
         if(IsPost() && Form["command"] != null && Form["command"].Equals("remove"))
         {
            // CASCADE makes Oracle reassign users of the dropped profile to the DEFAULT profile
            // instead of refusing the drop.
            ExecuteNonQuery("DROP PROFILE " + QuoteIdentifier(profile) + " CASCADE");
            // The reply is a popup plus the refreshed list, and both the list URL and the removed
            // profile's page URL are cleared from cache.
            return MultipartDocumentHelper(GetLocalString("Profile Removed", profile), DisplayProfiles(), CreateUrl(new MobileAdminCommand(DisplayProfiles), "dsn", dsn), CreateUrl(new MobileAdminCommand(EditProfile), "dsn", dsn, "profile", profile));
         }

         XmlForm profileForm = new XmlForm(edit ? GetLocalString("Profile") : GetLocalString("Create Profile"));
         Hashtable ht = new Hashtable();

         if(edit)
         {
            OracleDataReader reader = ExecuteQueryReader("select * from dba_profiles where PROFILE = '" + EscapeLiteral(profile) + "'");

            // ht maps each RESOURCE_NAME to its LIMIT, for example IDLE_TIME to 30 or CPU_PER_CALL
            // to UNLIMITED; Hashtable.Add throws if a resource name appears twice.
            while(reader.Read())
               ht.Add(reader["RESOURCE_NAME"], reader["LIMIT"]);
         }

         if(edit)
            profileForm.AddLabel(GetLocalString("Name Label"), profile);
         else
            profileForm.AddTextfield(GetLocalString("Name Label"), "", true);

         profileForm.AddLabel(GetLocalString("Profile Text"), null);
         profileForm.AddLabel(GetLocalString("Details Label"), null);
         // Each field shows the stored limit, or "Default" in create mode or when the resource is
         // not in ht; ApplyEditProfile later accepts only an integer, Default or Unlimited in
         // these fields.
         profileForm.AddTextfield(GetLocalString("CPU/Session Label"), (edit && ht["CPU_PER_SESSION"] != null ? ht["CPU_PER_SESSION"].ToString() : "Default"), true);
         profileForm.AddTextfield(GetLocalString("CPU/Call Label"), (edit && ht["CPU_PER_CALL"] != null ? ht["CPU_PER_CALL"].ToString() : "Default"), true);
         profileForm.AddTextfield(GetLocalString("Connect Time Label"), (edit && ht["CONNECT_TIME"] != null ? ht["CONNECT_TIME"].ToString() : "Default"), true);
         profileForm.AddTextfield(GetLocalString("Idle Time Label"), (edit && ht["IDLE_TIME"] != null ? ht["IDLE_TIME"].ToString() : "Default"), true);
         profileForm.AddLabel(GetLocalString("Database Services Label"), null);
         profileForm.AddTextfield(GetLocalString("Concurrent Sessions Label"), (edit && ht["SESSIONS_PER_USER"] != null ? ht["SESSIONS_PER_USER"].ToString() : "Default"), true);
         profileForm.AddTextfield(GetLocalString("Reads/Session Label"), (edit && ht["LOGICAL_READS_PER_SESSION"] != null ? ht["LOGICAL_READS_PER_SESSION"].ToString() : "Default"), true);
         profileForm.AddTextfield(GetLocalString("Reads/Call Label"), (edit && ht["LOGICAL_READS_PER_CALL"] != null ? ht["LOGICAL_READS_PER_CALL"].ToString() : "Default"), true);
         profileForm.AddTextfield(GetLocalString("Private SGA Label"), (edit && ht["PRIVATE_SGA"] != null ? ht["PRIVATE_SGA"].ToString() : "Default"), true);
         profileForm.AddTextfield(GetLocalString("Composite Limit Label"), (edit && ht["COMPOSITE_LIMIT"] != null ? ht["COMPOSITE_LIMIT"].ToString() : "Default"), true);
         profileForm.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayProfiles), "dsn", dsn));
                
         if(edit)
         {
            // In edit mode the password settings are on a separate page, and the submit URL
            // carries the profile name; in create mode it does not, which tells ApplyEditProfile
            // to read the name from the Name field and use CREATE.
            profileForm.AddLink(GetLocalString("Profile Password"), CreateUrl(new MobileAdminCommand(EditProfilePassword), "dsn", dsn, "profile", profile));
            profileForm.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyEditProfile), "dsn", dsn, "profile", profile));
         }
         else
            profileForm.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyEditProfile), "dsn", dsn));
      
         return profileForm;
      }

      /// <summary>
      /// Loads the password-related limits of one profile into a form whose submit goes to
      /// ApplyEditProfilePassword.
      /// </summary>
      private MobileAdminDocument EditProfilePassword()
      {
         string profile = QueryString["profile"];
         Hashtable ht = new Hashtable();
         OracleDataReader reader = ExecuteQueryReader("select * from dba_profiles where PROFILE = '" + EscapeLiteral(profile) + "'");
         
         while(reader.Read())
            ht.Add(reader["RESOURCE_NAME"], reader["LIMIT"]);

         XmlForm profileForm = new XmlForm(GetLocalString("Profile - Password"));
         profileForm.AddLabel(GetLocalString("Name Label"), profile);
         profileForm.AddLabel(GetLocalString("Profile Text"), null);
                  
         profileForm.AddLabel(GetLocalString("Expire Password"), null);
         // Field-to-resource pairs here must match ApplyEditProfilePassword: "Expire in" is
         // PASSWORD_LIFE_TIME and "Lock" is PASSWORD_GRACE_TIME, and each missing resource shows
         // "Default".
         profileForm.AddTextfield(GetLocalString("Expire in Label"), (ht["PASSWORD_LIFE_TIME"] == null ? "Default" : (string)ht["PASSWORD_LIFE_TIME"]), true);
         profileForm.AddTextfield(GetLocalString("Lock Label"), (ht["PASSWORD_GRACE_TIME"] == null ? "Default" : (string)ht["PASSWORD_GRACE_TIME"]), true);

         profileForm.AddLabel(GetLocalString("Keep Password History"), null);
         profileForm.AddTextfield(GetLocalString("Keep Label"), (ht["PASSWORD_REUSE_MAX"] == null ? "Default" : (string)ht["PASSWORD_REUSE_MAX"]), true);
         profileForm.AddTextfield(GetLocalString("Keep for Label"), (ht["PASSWORD_REUSE_TIME"] == null ? "Default" : (string)ht["PASSWORD_REUSE_TIME"]), true);

         profileForm.AddLabel(GetLocalString("Enforce Password Complexity"), null);
         profileForm.AddTextfield(GetLocalString("Complexity function Label"), (ht["PASSWORD_VERIFY_FUNCTION"] == null ? "Default" : (string)ht["PASSWORD_VERIFY_FUNCTION"]), true);

         profileForm.AddLabel(GetLocalString("Lock account on failed logon"), null);
         profileForm.AddTextfield(GetLocalString("Lock after Label"), (ht["FAILED_LOGIN_ATTEMPTS"] == null ? "Default" : (string)ht["FAILED_LOGIN_ATTEMPTS"]), true);
         profileForm.AddTextfield(GetLocalString("Lock for Label"), (ht["PASSWORD_LOCK_TIME"] == null ? "Default" : (string)ht["PASSWORD_LOCK_TIME"]), true);
         
         profileForm.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyEditProfilePassword), "dsn", dsn, "profile", profile));
         profileForm.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(EditProfile), "dsn", dsn, "profile", profile));
      
         return profileForm;
      }

      /// <summary>
      /// Writes all seven password limits in one ALTER PROFILE statement, for example ALTER PROFILE
      /// "P1" LIMIT FAILED_LOGIN_ATTEMPTS 10 PASSWORD_LOCK_TIME DEFAULT and so on; values are
      /// inserted as entered and uppercased, so "unlimited" becomes UNLIMITED, while the verify
      /// function name keeps its case.
      /// </summary>
      private MobileAdminDocument ApplyEditProfilePassword()
      {
         string profile = QueryString["profile"];

         string sql = "ALTER PROFILE " + QuoteIdentifier(profile) + " LIMIT" +
            " FAILED_LOGIN_ATTEMPTS "	+ Form[GetLocalString("Lock after Label")].ToUpper() +
            " PASSWORD_LOCK_TIME "		   + Form[GetLocalString("Lock for Label")].ToUpper() +
            " PASSWORD_GRACE_TIME "		+ Form[GetLocalString("Lock Label")].ToUpper() +
            " PASSWORD_LIFE_TIME "		   + Form[GetLocalString("Expire in Label")].ToUpper() +
            " PASSWORD_REUSE_MAX "		   + Form[GetLocalString("Keep Label")].ToUpper() +
            " PASSWORD_REUSE_TIME "		   + Form[GetLocalString("Keep for Label")].ToUpper() +
            " PASSWORD_VERIFY_FUNCTION "	+ Form[GetLocalString("Complexity function Label")];

         ExecuteNonQuery(sql);
         // EditProfilePassword runs again after the change, so the page returned with the popup
         // shows the values now stored in the database.
         return MultipartDocumentHelper(GetLocalString("Changes Saved"), EditProfilePassword(), CreateUrl(new MobileAdminCommand(EditProfilePassword), "dsn", dsn, "profile", profile));
      }
  
      /// <summary>
      /// Creates or alters a profile from the nine resource fields: with a profile in the query
      /// string it alters that one, otherwise it creates a profile named by the Name field.
      /// </summary>
      private MobileAdminDocument ApplyEditProfile()
      {
         string profile = QueryString["profile"];
         bool edit = !(profile == null);
         
         if(!edit)
            profile = Form[GetLocalString("Name Label")];

         string sql;
         // getProfileValue throws on the first invalid field, and the catch returns its message as
         // a popup before any SQL runs, so a bad value leaves the profile untouched.
         try
         {
            // Builds, for example, CREATE PROFILE "P1" LIMIT CPU_PER_SESSION DEFAULT CPU_PER_CALL
            // 3000 ... COMPOSITE_LIMIT UNLIMITED, with every resource listed.
            sql = (edit ? "ALTER" : "CREATE") + " PROFILE " + QuoteIdentifier(profile) + " LIMIT" +
               " CPU_PER_SESSION "			+ getProfileValue(Form[GetLocalString("CPU/Session Label")], GetLocalString("CPU/Session Label")) +
               " CPU_PER_CALL "			   + getProfileValue(Form[GetLocalString("CPU/Call Label")], GetLocalString("CPU/Call Label")) +
               " CONNECT_TIME "			   + getProfileValue(Form[GetLocalString("Connect Time Label")], GetLocalString("Connect Time Label")) +
               " IDLE_TIME "				   + getProfileValue(Form[GetLocalString("Idle Time Label")], GetLocalString("Idle Time Label")) +
               " SESSIONS_PER_USER "		   + getProfileValue(Form[GetLocalString("Concurrent Sessions Label")], GetLocalString("Concurrent Sessions Label")) +
               " LOGICAL_READS_PER_SESSION "	+ getProfileValue(Form[GetLocalString("Reads/Session Label")], GetLocalString("Reads/Session Label")) +
               " LOGICAL_READS_PER_CALL "	+ getProfileValue(Form[GetLocalString("Reads/Call Label")], GetLocalString("Reads/Call Label")) +
               " PRIVATE_SGA "				+ getProfileValue(Form[GetLocalString("Private SGA Label")], GetLocalString("Private SGA Label")) +
               " COMPOSITE_LIMIT "			+ getProfileValue(Form[GetLocalString("Composite Limit Label")], GetLocalString("Composite Limit Label"));
         }
         catch(Exception e)
         {
            return new XmlPopup(e.Message);
         }
                     
         ExecuteNonQuery(sql);

         // After an edit, EditProfile rebuilds the form from the same query string; after a create
         // there is no profile parameter yet, so the refreshed profile list is returned instead.
         if(edit)
            return MultipartDocumentHelper(GetLocalString("Changes Saved"), EditProfile(), CreateUrl(new MobileAdminCommand(EditProfile), "dsn", dsn, "profile", profile));
         else
            return MultipartDocumentHelper(GetLocalString("Profile Created"), DisplayProfiles(), CreateUrl(new MobileAdminCommand(DisplayProfiles), "dsn", dsn));
      }

      /// <summary>
      /// Normalizes one profile limit: integers are re-printed (" 30" becomes "30"), "default" and
      /// "unlimited" in any case become DEFAULT and UNLIMITED, and anything else throws an
      /// exception whose localized text names the offending field.
      /// </summary>
      private string getProfileValue(string val, string name)
      {
         try
         {
            return int.Parse(val) + "";
         }
         catch(Exception)
         {
            if(val.ToLower().Equals("default"))
               return "DEFAULT";
            else if(val.ToLower().Equals("unlimited"))
               return "UNLIMITED";
            else
               throw new Exception(GetLocalString("Invalid Profile Value", name));
         }
      }

      /// <summary>
      /// Lists every row of DBA_USERS; dr[0] relies on USERNAME being the first column of that
      /// view, and a status containing "locked" in any case, such as "EXPIRED &amp; LOCKED", picks
      /// the locked icon.
      /// </summary>
      private MobileAdminDocument DisplayUsers()
      {
         XmlList users = new XmlList(GetLocalString("Users"), true, Request, -1, true, null, "folder.png");
         DataTable dt = ExecuteQuery("Select * from DBA_USERS");

         foreach(DataRow dr in dt.Rows)
         {
            string username = dr[0].ToString();
            bool locked = (dr["ACCOUNT_STATUS"] != null && dr["ACCOUNT_STATUS"].ToString().ToLower().IndexOf("locked") != -1);
            users.AddItem(username, CreateUrl(new MobileAdminCommand(ViewUser), "dsn", dsn, "userid", username), locked ? "ora_usrl.png" : "ora_usr.png" );
         }

         users.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySecurity), "dsn", dsn));
         users.AddLink(GetLocalString("Create..."), CreateUrl(new MobileAdminCommand(CreateUser), "dsn", dsn));
         return users;
      }

      /// <summary>
      /// Builds the create-user form on every call, and on a POST also creates the user, grants
      /// CONNECT and returns a multipart reply; the form queries for profiles and tablespaces run
      /// in both cases.
      /// </summary>
      private MobileAdminDocument CreateUser()
      {
         XmlForm userForm = new XmlForm(GetLocalString("Create User"), "ora_usr.png");
         userForm.AddTextfield(GetLocalString("Username Label"), null, true);
         userForm.AddPassword(GetLocalString("Password Label"), null, true);
         userForm.AddPassword(GetLocalString("Confirm Password Label"), null, true);
         userForm.AddCheckbox(GetLocalString("Expire Password now Label"), false);
         OracleDataReader dr = ExecuteQueryReader("SELECT DISTINCT PROFILE from DBA_PROFILES");
         ArrayList profiles = new ArrayList();
         while(dr.Read())
            profiles.Add(dr["PROFILE"].ToString());
         // The profile choices are the distinct profile names, and the first one returned is
         // preselected.
         userForm.AddSelect(GetLocalString("Profile Label"), profiles.ToArray(), profiles.ToArray(), 0);
         userForm.AddLabel(GetLocalString("Tablespaces"));
         dr.Close();
         dr = ExecuteQueryReader("SELECT TABLESPACE_NAME from DBA_TABLESPACES");
         ArrayList tablespaces = new ArrayList();
         // i counts rows and j remembers the position of USERS so it is preselected as default
         // tablespace; for [SYSTEM, SYSAUX, USERS] j ends at 2, and without USERS it stays 0.
         int i = 0, j = 0;
         while(dr.Read())
         {
            string name = dr["TABLESPACE_NAME"].ToString();
            tablespaces.Add(name);
            if(name.Equals("USERS"))
               j = i;
            i++;
         }
         Object[] ts = tablespaces.ToArray();
         userForm.AddSelect(GetLocalString("Default Tablespace Label"), ts, ts, j);
         // The temporary list gets "<System Assigned>" in front; choosing it leaves out the
         // TEMPORARY TABLESPACE clause in the POST branch below.
         tablespaces.Insert(0, "<System Assigned>");
         ts = tablespaces.ToArray();
         userForm.AddSelect(GetLocalString("Temporary Tablespace Label"), ts, ts, 0);
         userForm.AddSubmit(GetLocalString("Create"));
         userForm.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayUsers), "dsn", dsn));

         if(IsPost())
         {
            // The name is uppercased to match how Oracle stores unquoted names, since it is placed
            // in double quotes below; the password is kept as typed.
            string username = Form[GetLocalString("Username Label")].ToString().ToUpper();
            string password1 = Form[GetLocalString("Password Label")].ToString();
            string password2 = Form[GetLocalString("Confirm Password Label")].ToString();
            if(!password1.Equals(password2))
               return new XmlPopup(GetLocalString("Passwords Don't Match"));
            // A checkbox posts "true" when ticked, which adds PASSWORD EXPIRE so the new user must
            // change the password at first login.
            string expire = Form[GetLocalString("Expire Password now Label")].ToLower().Equals("true") ? " PASSWORD EXPIRE " : "";
            string ttablespace = Form[GetLocalString("Temporary Tablespace Label")].Equals("<System Assigned>") ? "" : " TEMPORARY TABLESPACE \"" + Form[GetLocalString("Temporary Tablespace Label")] + "\" ";
            // Builds, for example, CREATE USER "NEWUSER" PROFILE "DEFAULT" IDENTIFIED BY "pw"
            // DEFAULT TABLESPACE "USERS" ACCOUNT UNLOCK.
            string SQL = "CREATE USER \"" + username 
               + "\"  PROFILE \"" + Form[GetLocalString("Profile Label")]
               + "\" IDENTIFIED BY \"" + password1 + "\"" + expire
               + " DEFAULT TABLESPACE \"" + Form[GetLocalString("Default Tablespace Label")] + "\""
               + ttablespace
               + " ACCOUNT UNLOCK";
            ExecuteNonQuery(SQL);
            
            // The CONNECT role is granted right after creation so the new account can open a
            // session.
            SQL = "GRANT \"CONNECT\" TO \"" + username + "\"";
            ExecuteNonQuery(SQL);
            
            // The reply holds, in order, a "User Created" popup with no URL of its own that points
            // at the user page, the refreshed user list under its URL, and the new user's page
            // under the popup's URL; the user page is built first so it reflects the new account.
            MultipartDocument multiDoc = new MultipartDocument();
            
            MobileAdminDocument doc1 = ViewUser(username);
            
            string doc2url = CreateUrl(new MobileAdminCommand(ViewUser), "dsn", dsn, "userid", username);
            XmlPopup doc2 = new XmlPopup(GetLocalString("User Created", username), doc2url);
            multiDoc.AddDocument(doc2, "text/xml", null);

            MobileAdminDocument doc3 = DisplayUsers();
            string doc3url = CreateUrl(new MobileAdminCommand(DisplayUsers), "dsn", dsn);
            multiDoc.AddDocument(doc3, "text/xml", doc3url);

            multiDoc.AddDocument(doc1, "text/xml", doc2url);

            return multiDoc;
         }
         return userForm;
      }
   
      /// <summary>
      /// Lists every role in DBA_ROLES, each item opening ViewRole for that role, plus a Create
      /// link.
      /// </summary>
      private MobileAdminDocument DisplayRoles()
      {
         DataTable dt = ExecuteQuery("Select ROLE from DBA_ROLES");
         XmlList roles = new XmlList(GetLocalString("Roles"), true);
         foreach(DataRow dr in dt.Rows)
         {
            string role = dr["ROLE"].ToString();
            roles.AddItem(role, CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", role), "ora_role.png");
         }
         roles.AddLink(GetLocalString("Create..."), CreateUrl(new MobileAdminCommand(CreateRole), "dsn", dsn));
         roles.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySecurity), "dsn", dsn));
         return roles;
      }
      
      /// <summary>
      /// Shows the create-role form; on a POST it creates the role with the chosen authentication:
      /// NOT IDENTIFIED, a password, external or global.
      /// </summary>
      private MobileAdminDocument CreateRole()
      {
         XmlForm roleForm = new XmlForm(GetLocalString("Create Role"), "ora_role.png");
         roleForm.AddTextfield(GetLocalString("Name Label"), null, true);
         // The display texts and the posted values line up by position, so "Password" posts YES;
         // ViewRole and ApplyViewRole rely on the same four values.
         object[] authlist1 = {"None", "Password", "External", "Global"}, authlist2 = {"NO", "YES", "EXTERNAL", "GLOBAL"};
         roleForm.AddSelect(GetLocalString("Authentication Label"), authlist1, authlist2, 0);
         roleForm.AddPassword(GetLocalString("Password Label"), "", false);
         roleForm.AddPassword(GetLocalString("Confirm Password Label"), "", false);
         roleForm.AddSubmit(GetLocalString("Create"));
         roleForm.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn));
         if(IsPost())
         {
            // The role name is uppercased before it goes inside double quotes, which keeps it
            // matching how Oracle stores unquoted names.
            string rolename = Form[GetLocalString("Name Label")].ToString().ToUpper();
            string auth = Form[GetLocalString("Authentication Label")];
            
            if(auth.Equals("NO"))
            {
               ExecuteNonQuery("CREATE ROLE \"" + rolename + "\"  NOT  IDENTIFIED");
               // Each success returns a popup plus the refreshed role list, and clears the new
               // role's page URL from cache.
               return MultipartDocumentHelper(GetLocalString("Changes Saved"), DisplayRoles(), CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", rolename));
            }
            else if(auth.Equals("YES"))
            {
               // A password is required only for YES; the first field is trimmed, so an all-blank
               // entry counts as empty and returns "Invalid Password" pointing back at this form.
               string password1 = Form[GetLocalString("Password Label")].Trim();
               if(password1.Length == 0)
                     return new XmlPopup(GetLocalString("Invalid Password"), CreateUrl(new MobileAdminCommand(CreateRole), "dsn", dsn));
               string password2 = Form[GetLocalString("Confirm Password Label")];
               if(!password2.Equals(password1))
                  return new XmlPopup(GetLocalString("Passwords Don't Match"), CreateUrl(new MobileAdminCommand(CreateRole), "dsn", dsn));

               ExecuteNonQuery("CREATE ROLE \"" + rolename + "\" IDENTIFIED BY \"" + password1 + '\"');
               return MultipartDocumentHelper(GetLocalString("Changes Saved"), DisplayRoles(), CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", rolename));
            }
            else if(auth.Equals("EXTERNAL"))
            {
               ExecuteNonQuery("CREATE ROLE \"" + rolename + "\" IDENTIFIED EXTERNALLY");
               return MultipartDocumentHelper(GetLocalString("Changes Saved"), DisplayRoles(), CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", rolename));
            }
            else if(auth.Equals("GLOBAL"))
            {
               ExecuteNonQuery("CREATE ROLE \"" + rolename + "\" IDENTIFIED GLOBALLY");
               return MultipartDocumentHelper(GetLocalString("Changes Saved"), DisplayRoles(), CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", rolename));
            }
            return null;
         }
         return roleForm;
      }

      /// <summary>
      /// Entry point used by links and by handlers that re-render the role page; the role name
      /// comes from the query string.
      /// </summary>
      private MobileAdminDocument ViewRole()
      {
         return ViewRole(null);
      }

      /// <summary>
      /// Shows one role; a POST with command=drop first drops it, where CASCADE also revokes it
      /// from every grantee, and returns a popup that leads to and refreshes the role list.
      /// </summary>
      private MobileAdminDocument ViewRole(string rolename)
      {
         string role = (rolename == null) ? QueryString["role"] : rolename;
         if(IsPost())
         {
            if(Form["command"] != null)
            {
               string command = Form["command"];
               if(command.Equals("drop"))
               {
                  ExecuteNonQuery("DROP ROLE " + QuoteIdentifier(role) + " CASCADE");
                  XmlPopup popup = new XmlPopup(GetLocalString("Role Removed", role), CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn));
                  popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn));
                  return popup;
               }
            
            }
         }
         // Create Data Form
         XmlForm roleForm = new XmlForm(GetLocalString("Role") + ": " + role, "ora_role.png");
         roleForm.AddLabel(GetLocalString("Name Label"), role);
         // PASSWORD_REQUIRED maps to the select index in the order of authlist: NO 0, YES 1,
         // EXTERNAL 2, GLOBAL 3, and any other value stays at 0.
         DataTable dt = ExecuteQuery("Select PASSWORD_REQUIRED from DBA_ROLES where ROLE='" + EscapeLiteral(role) + "'");
         if(dt.Rows.Count > 0)
         {
            string parameter = dt.Rows[0]["PASSWORD_REQUIRED"].ToString();
            int index = 0;
            if(parameter.Equals("YES")) 
               index = 1; 
            else if(parameter.Equals("EXTERNAL")) 
               index = 2; 
            else if(parameter.Equals("GLOBAL")) 
               index = 3;
            object[] authlist1 = {"None", "Password", "External", "Global"}, authlist2 = {"NO", "YES", "EXTERNAL", "GLOBAL"};
            roleForm.AddSelect(GetLocalString("Authentication Label"), authlist1, authlist2, index);
            roleForm.AddPassword(GetLocalString("Password Label"), "", false);
            roleForm.AddPassword(GetLocalString("Confirm Password Label"), "", false);
         }
         roleForm.AddPost(GetLocalString("Remove Role"), null, "command=drop", GetLocalString("Confirm Drop Role", role));
         roleForm.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayRoles), "dsn", dsn));
         // Both links pass the role as "role", which tells ViewRoles and ViewSystemPrivileges to
         // work on a role rather than a user.
         roleForm.AddLink(GetLocalString("Roles"), CreateUrl(new MobileAdminCommand(ViewRoles), "dsn", dsn, "role", role));
         roleForm.AddLink(GetLocalString("System"), CreateUrl(new MobileAdminCommand(ViewSystemPrivileges), "dsn", dsn, "role", role));
         roleForm.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyViewRole), "dsn", dsn, "role", role));
         return roleForm;
      }

      /// <summary>
      /// Changes a role's authentication only when the selected value differs from the stored
      /// PASSWORD_REQUIRED, then returns a popup plus the re-rendered role page.
      /// </summary>
      private MobileAdminDocument ApplyViewRole()
      {
         string role = QueryString["role"];
         OracleDataReader dr = ExecuteQueryReader("Select PASSWORD_REQUIRED from DBA_ROLES where ROLE='" + EscapeLiteral(role) + "'");
         if(dr.Read())
         {
            string parameter = dr["PASSWORD_REQUIRED"].ToString();
            string function = Form[GetLocalString("Authentication Label")];
            if(!function.Equals(parameter))
            {
               if(function.Equals("NO"))
               {
                  ExecuteNonQuery("ALTER ROLE " + QuoteIdentifier(role) + "  NOT  IDENTIFIED");
                  return MultipartDocumentHelper(GetLocalString("Changes Saved"), ViewRole(), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", role));
               }
               else if(function.Equals("YES"))
               {
                  string password1 = Form[GetLocalString("Password Label")].Trim();
                  if(password1.Length == 0)
                     return new XmlPopup(GetLocalString("Invalid Password"), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", role));
                  string password2 = Form[GetLocalString("Confirm Password Label")];
                  if(!password2.Equals(password1))
                     return new XmlPopup(GetLocalString("Passwords Don't Match"), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", role));
                  
                  // The password goes through QuoteIdentifier, so a password containing a double
                  // quote raises ArgumentException instead of running.
                  ExecuteNonQuery("ALTER ROLE " + QuoteIdentifier(role) + " IDENTIFIED BY " + QuoteIdentifier(password1));
                  return MultipartDocumentHelper(GetLocalString("Changes Saved"), ViewRole(), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", role));
               }
               else if(function.Equals("EXTERNAL"))
               {
                  ExecuteNonQuery("ALTER ROLE " + QuoteIdentifier(role) + " IDENTIFIED EXTERNALLY");
                  return MultipartDocumentHelper(GetLocalString("Changes Saved"), ViewRole(), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", role));
               }
               else if(function.Equals("GLOBAL"))
               {
                  ExecuteNonQuery("ALTER ROLE " + QuoteIdentifier(role) + " IDENTIFIED GLOBALLY");
                  return MultipartDocumentHelper(GetLocalString("Changes Saved"), ViewRole(), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", role));
               }
            }
         }

         // Reached when the role row is missing or the selection did not change; the page is shown
         // again without a message.
         return ViewRole();
      }

      /// <summary>
      /// Bundles a popup and the page it leads to: the popup comes first with no URL of its own and
      /// names nextdocurl as its next page, then nextdoc is stored under nextdocurl; each extra URL
      /// is passed to AddClearCache on the popup.
      /// </summary>
      private MultipartDocument MultipartDocumentHelper(string message, MobileAdminDocument nextdoc, string nextdocurl, params string[] clearme)
      {
         MultipartDocument multiDoc = new MultipartDocument();
         XmlPopup popup = new XmlPopup(message, nextdocurl);
         if(clearme != null)
         {
            for(int i = 0; i < clearme.Length; i++)
               popup.AddClearCache(clearme[i]);
         }
         multiDoc.AddDocument(popup, "text/xml", null);
         multiDoc.AddDocument(nextdoc, "text/xml", nextdocurl);
         return multiDoc;
      }

      #region Privilages

      /// <summary>
      /// Lists system privileges held by a role (when a role parameter is present) or else by a
      /// user; a POST revokes the privilege named in the priv query parameter and answers with a
      /// popup instead of the list.
      /// </summary>
      private MobileAdminDocument ViewSystemPrivileges()
      {
         string role = QueryString["role"];
         string user = QueryString["userid"];
         string priback = null;
         string userid;
         string usrparam;
         if(role == null)
         {
            userid = user;
            usrparam = "userid";
            priback = CreateUrl(new MobileAdminCommand(ViewUser), "dsn", dsn, "userid", userid);
         }
         else
         {
            userid = role;
            usrparam = "role";
            priback = CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", userid);
         }

         string granted = GetLocalString("System Privileges Granted") + ": " + userid;
         
         string revoke = "";
         if(IsPost())
         {
            // The privilege name from the query string is accepted only if system_privilege_map
            // has it, and the stored spelling is what goes into REVOKE; an unknown name throws
            // ArgumentException.
            revoke = GetSystemPrivilege(QueryString["priv"]);
            ExecuteNonQuery("REVOKE " + revoke + " FROM " + QuoteIdentifier(userid));
         }

         XmlList prigranted = new XmlList(granted, false, null, -1, false);
         DataTable dt = ExecuteQuery("select * from DBA_SYS_PRIVS where grantee = '" + EscapeLiteral(userid) + "'");
         for(int i = 0; i < dt.Rows.Count; i++)
         {
            string privilege = dt.Rows[i]["PRIVILEGE"].ToString();
            // Each item links back to this page with priv set, which is how the Revoke post knows
            // which privilege to revoke.
            prigranted.AddItem(privilege, CreateUrl(new MobileAdminCommand(ViewSystemPrivileges), "dsn", dsn, usrparam, userid, "priv", privilege));
         }
         if(dt.Rows.Count > 0)
            prigranted.AddPost(GetLocalString("Revoke"), null, "command=revoke", GetLocalString("Confirm Revoke Privilege", userid));
         prigranted.AddLink(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(AddPrivilege), "dsn", dsn, usrparam, userid));
         prigranted.AddBack(GetLocalString("Back"), priback);

         if(IsPost())
         {
            // The popup text receives the revoked privilege and the grantee name.
            XmlPopup popup = new XmlPopup(GetLocalString("Privilege Revoked", revoke, ((user == null) ? role : user)), CreateUrl(new MobileAdminCommand(ViewSystemPrivileges), "dsn", dsn, usrparam, userid));
            popup.AddClearCache(CreateUrl(new MobileAdminCommand(ViewSystemPrivileges), "dsn", dsn, usrparam, userid));
            return popup;
         }
         else
            return prigranted;
      }
      /// <summary>
      /// Offers grantable system privileges and grants the chosen one: a login holding GRANT ANY
      /// PRIVILEGE sees every name in system_privilege_map, otherwise only privileges it holds with
      /// admin option.
      /// </summary>
      private MobileAdminDocument AddPrivilege()
      {
         // The logged-in user name is parsed from the stored connection string and uppercased to
         // match grantee names in DBA_SYS_PRIVS.
         string username = GetUsername().ToUpper();
         string user = QueryString["userid"];
         string role = QueryString["role"];
         string usrparam, userid;
         if(user == null)
         {
            userid = role;
            usrparam = "role";
         }
         else
         {
            userid = user;
            usrparam = "userid";
         }

         if(IsPost())
         {
            if(Form["command"] != null)
            {
               if(Form["command"].Equals("grant"))
               {
                  // The syspriv query parameter is set by the item links below and is looked up
                  // before it goes into the GRANT statement.
                  string syspriv = GetSystemPrivilege(QueryString["syspriv"]);
                  ExecuteNonQuery("GRANT " + syspriv + " to " + QuoteIdentifier((user == null) ? role : user));
                  _isPost = false;
                  XmlPopup popup = new XmlPopup(GetLocalString("Privilege Granted", syspriv, ((user == null) ? role : user)), CreateUrl(new MobileAdminCommand(ViewSystemPrivileges), "dsn", dsn, usrparam, userid));
                  popup.AddClearCache(CreateUrl(new MobileAdminCommand(ViewSystemPrivileges), "dsn", dsn, usrparam, userid));
                  return popup;
               }
            }
         }
     
         //check for GRANT ANY PRIVILEGE, a system privilege
         DataTable dt = ExecuteQuery("Select * from DBA_SYS_PRIVS where grantee = '" + EscapeLiteral(username) + "' AND privilege = 'GRANT ANY PRIVILEGE'");
         bool anyAdmin = dt.Rows.Count > 0;
         string priv;
         if(anyAdmin)
         {
            dt = ExecuteQuery("Select * from system_privilege_map");
            // The two queries name the privilege column differently, NAME and PRIVILEGE, so priv
            // records which column the loop reads.
            priv = "NAME";
         }
         else
         {
            dt = ExecuteQuery("select * from dba_sys_privs where grantee ='" + EscapeLiteral(username) + "' and admin_option ='YES'");
            priv = "PRIVILEGE";
         }
         XmlList privAccessOptions = new XmlList(GetLocalString("Available"), true, null, -1, false);
         for(int i = 0; i < dt.Rows.Count; i++)
         {
            string granted = dt.Rows[i][priv].ToString();
            privAccessOptions.AddItem(granted, CreateUrl(new MobileAdminCommand(AddPrivilege), "dsn", dsn, usrparam, userid, "syspriv", granted));
         }
         privAccessOptions.AddPost(GetLocalString("Grant"), null, "command=grant");
         privAccessOptions.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(ViewSystemPrivileges), "dsn", dsn, usrparam, userid));
         return privAccessOptions;
      }
      #endregion

      #region Users

      /// <summary>
      /// Entry point used by links and by handlers that re-render the user page; the user name
      /// comes from the query string.
      /// </summary>
      private MobileAdminDocument ViewUser()
      {
         return ViewUser(null);
      }

      /// <summary>
      /// Shows one user; CreateUser passes the new name directly, other callers pass null. A POST
      /// with command=drop drops the user with CASCADE, which also drops the user's objects, and
      /// returns a popup for the user list.
      /// </summary>
      private MobileAdminDocument ViewUser(string _userid)
      {
         string userid = (_userid == null) ? QueryString["userid"] : _userid;

         if(IsPost())
         {
            if(Form["command"] != null)
            {
               string command = Form["command"];
               if(command.Equals("drop"))
               {
                  ExecuteNonQuery("DROP USER " + QuoteIdentifier(userid) + " CASCADE");
                  XmlPopup popup = new XmlPopup(GetLocalString("User Removed", userid), CreateUrl(new MobileAdminCommand(DisplayUsers), "dsn", dsn));
                  popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayUsers), "dsn", dsn));
                  return popup;
               }
            }
         }

         // Create Data Form
         XmlForm userForm = new XmlForm(GetLocalString("Edit User Title", userid), "ora_usr.png");
         userForm.AddLabel(GetLocalString("Name Label"), userid);
         userForm.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayUsers), "dsn", dsn));
         // If DBA_USERS has no such user, only the name label and Back are shown; the editing
         // controls are added only when a row is found.
         OracleDataReader dr = ExecuteQueryReader("Select ACCOUNT_STATUS, PROFILE, DEFAULT_TABLESPACE, TEMPORARY_TABLESPACE from DBA_USERS where Username = '" + EscapeLiteral(userid) + "'");
         if(dr.Read())
         {
            string str = (dr["PROFILE"]).ToString();
            if(str != null)
            {
               OracleDataReader dr2 = ExecuteQueryReader("SELECT DISTINCT PROFILE from DBA_PROFILES");
               ArrayList profiles = new ArrayList();
               // j remembers where the user's current profile appears so the select opens on it;
               // it stays 0 when no name matches.
               int i = 0, j = 0;
               while(dr2.Read())
               {
                  string name;
                  profiles.Add(name = dr2["PROFILE"].ToString());
                  if(name.Equals(str))
                        j = i;
                  i++;
               }
               userForm.AddSelect(GetLocalString("Profile Label"), profiles.ToArray(), profiles.ToArray(), j);
            }

            if((str = (dr["ACCOUNT_STATUS"]).ToString()) != null)
            {
               str = str.ToLower();
               // Any status containing "locked", such as "LOCKED(TIMED)", preselects Locked; the
               // posted value is compared by ApplyUser against the same test.
               bool locked = str.IndexOf("locked") != -1;
               userForm.AddSelect(GetLocalString("Account Status Label"), new object[2]{"Locked", "Unlocked"}, new object[2]{"Locked", "Unlocked"}, locked ? 0 : 1);
            }
            userForm.AddLabel(GetLocalString("Tablespaces"), null);
            userForm.AddLabel(GetLocalString("Default Tablespace Label"), (dr["DEFAULT_TABLESPACE"]).ToString());
            userForm.AddLabel(GetLocalString("Temporary Tablespace Label"), (dr["TEMPORARY_TABLESPACE"]).ToString());
            userForm.AddPost(GetLocalString("Remove User"), null, "command=drop", GetLocalString("Confirm Drop User", userid));
            userForm.AddLink(GetLocalString("Reset Password"), CreateUrl(new MobileAdminCommand(ResetUserPassword), "dsn", dsn, "userid", userid));
            userForm.AddLink(GetLocalString("System"), CreateUrl(new MobileAdminCommand(ViewSystemPrivileges), "dsn", dsn, "userid", userid));
            userForm.AddLink(GetLocalString("Role"), CreateUrl(new MobileAdminCommand(ViewRoles), "dsn", dsn, "userid", userid));
            // Apply posts the profile and account status selects to ApplyUser; the tablespaces are
            // shown as labels and cannot be changed here.
            userForm.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyUser), "dsn", dsn, "userid", userid));
         }

         return userForm;
      }

      /// <summary>
      /// Compares the posted account status and profile with the stored ones and issues an ALTER
      /// USER only for what changed; for example a stored "OPEN" with Locked chosen issues ACCOUNT
      /// LOCK, and a matching choice issues nothing.
      /// </summary>
      private MobileAdminDocument ApplyUser()
      {
         string userid = QueryString["userid"];
         OracleDataReader dr = ExecuteQueryReader("Select PROFILE, ACCOUNT_STATUS from DBA_USERS where Username = '" + EscapeLiteral(userid) + "'");
         bool modified = false;
         if(dr.Read())
         {
            string str;
            if((str = (dr["ACCOUNT_STATUS"]).ToString()) != null)
            {
               string function = Form[GetLocalString("Account Status Label")];
               str = str.ToLower();
               bool locked = str.IndexOf("locked") != -1;
               if(locked && function.Equals("Unlocked"))
               {
                  ExecuteNonQuery("ALTER USER " + QuoteIdentifier(userid) + " ACCOUNT UNLOCK");
                  modified = true;
               }
               else if(!locked && function.Equals("Locked"))
               {
                  ExecuteNonQuery("ALTER USER " + QuoteIdentifier(userid) + " ACCOUNT LOCK");
                  modified = true;
               }
            }

            if((str = (dr["PROFILE"]).ToString()) != null)
            {
               string function = Form[GetLocalString("Profile Label")];
               if(!function.Equals(str))
               {
                  ExecuteNonQuery("ALTER USER " + QuoteIdentifier(userid) + "  PROFILE " + QuoteIdentifier(function));
                  modified = true;
               }
            }
         }
         // A popup is returned only when at least one ALTER ran; otherwise the user page is shown
         // again without a message.
         if(modified)
         {
            XmlPopup popup = new XmlPopup(GetLocalString("Changes Saved"), CreateUrl(new MobileAdminCommand(ViewUser), "dsn", dsn, "userid", userid));
            popup.AddClearCache(CreateUrl(new MobileAdminCommand(ViewUser), "dsn", dsn, "userid", userid));
            return popup;
         }

         return ViewUser();
      }

      /// <summary>
      /// Shows a password form; on a POST with matching entries it runs ALTER USER "NAME"
      /// IDENTIFIED BY "pw", adding PASSWORD EXPIRE when the box was ticked, and on a mismatch it
      /// redraws the form with a "Passwords Don't Match" line.
      /// </summary>
      private MobileAdminDocument ResetUserPassword()
      {
         bool passerr = false;
         string userid = QueryString["userid"];

         if(IsPost())
         {
            string pass1 = Form[GetLocalString("Password Label")];
            string pass2 = Form[GetLocalString("Confirm Password Label")];
            bool expire = Form[GetLocalString("Expire Password now Label")].ToLower().Equals("true");
            passerr = !pass1.Equals(pass2);
            if(!passerr)
            {
               ExecuteNonQuery("ALTER USER " + QuoteIdentifier(userid) + " IDENTIFIED BY " + QuoteIdentifier(pass1) + (expire ? " PASSWORD EXPIRE" : ""));
               XmlPopup popup = new XmlPopup(GetLocalString("Password Reset"), CreateUrl(new MobileAdminCommand(ViewUser), "dsn", dsn, "userid", userid));
               return popup;
            }
         }

         XmlForm passwordForm = new XmlForm(GetLocalString("Reset Password"));
         if(passerr)
            passwordForm.AddLabel(GetLocalString("Passwords Don't Match"));
         passwordForm.AddPassword(GetLocalString("Password Label"), "", true);
         passwordForm.AddPassword(GetLocalString("Confirm Password Label"), "", true);
         passwordForm.AddCheckbox(GetLocalString("Expire Password now Label"), false);
         passwordForm.AddSubmit(GetLocalString("Apply"));
         passwordForm.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(ViewUser), "dsn", dsn, "userid", userid));
         return passwordForm;
      }

      /// <summary>
      /// Lists roles granted to a user, or to a role when no userid parameter is present; usrparam
      /// keeps that choice in every link, and Back returns to the matching user or role page.
      /// </summary>
      private MobileAdminDocument ViewRoles()
      {
         string user = QueryString["userid"];
         string role = QueryString["role"];
         string usrparam = (user == null) ? "role" : "userid";
         string userid = (user == null) ? role : user;
         string granted = GetLocalString("Roles Granted to") + ": " + userid;

         XmlList rolesgranted = new XmlList(granted, false, null, -1, true);
         if(user != null)
            rolesgranted.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(ViewUser), "dsn", dsn, "userid", user));
         else
            rolesgranted.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(ViewRole), "dsn", dsn, "role", role));

         DataTable dt = ExecuteQuery("select GRANTED_ROLE from DBA_ROLE_PRIVS where grantee = '" + EscapeLiteral(userid) + "'");
         foreach(DataRow dr in dt.Rows)
         {
            string grole = dr["GRANTED_ROLE"].ToString();
            // Each item opens SelectRole with the granted role in grole, where its options can be
            // changed or the grant revoked.
            rolesgranted.AddItem(grole, CreateUrl(new MobileAdminCommand(SelectRole), "dsn", dsn, usrparam, userid, "grole", grole));
         }
         if(dt.Rows.Count > 0)
            rolesgranted.AddPost(GetLocalString("Revoke"), null, "command=revoke", GetLocalString("Confirm Revoke Role", userid));
         rolesgranted.AddLink(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(AddRole), "dsn", dsn, usrparam, userid));
         return rolesgranted;
      }

      /// <summary>
      /// Shows the options for one granted role and also handles the revoke post: with
      /// command=revoke it revokes grole from the grantee and answers with a popup for the
      /// refreshed list.
      /// </summary>
      private MobileAdminDocument SelectRole()
      {
         string user = QueryString["userid"];
         string role = QueryString["role"];
         string grole = QueryString["grole"];
         string usrparam = (user == null) ? "role" : "userid";
         string userid = (user == null) ? role : user;

         if(IsPost())
            if(Form["command"].Equals("revoke"))
            {
               ExecuteNonQuery("REVOKE " + QuoteIdentifier(grole) + " FROM " + QuoteIdentifier(userid));
               XmlPopup popup = new XmlPopup(GetLocalString("Role Revoked", grole, ((user == null) ? role : user)), CreateUrl(new MobileAdminCommand(ViewRoles), "dsn", dsn, usrparam, userid));
               popup.AddClearCache(CreateUrl(new MobileAdminCommand(ViewRoles), "dsn", dsn, usrparam, userid));
               return popup;
            }

         XmlForm changeRoleForm = new XmlForm(GetLocalString("Role Options"));
         bool newrole = true;
         // No matching row means the grantee does not hold the role yet, as when reached from
         // AddRole, so the form starts with Default ticked and admin option unticked.
         OracleDataReader reader = ExecuteQueryReader("Select * from DBA_ROLE_PRIVS where  GRANTEE = '" + EscapeLiteral(userid) + "' AND GRANTED_ROLE = '" + EscapeLiteral(grole) + "'");
         bool defaultrole = true, adminoption = false;
         if(reader.Read())
         {
            newrole = false;
            defaultrole = reader["DEFAULT_ROLE"].Equals("YES");
            adminoption = reader["ADMIN_OPTION"].Equals("YES");
         }
         reader.Close();
         changeRoleForm.AddLabel(GetLocalString("Role Label"), grole);
         changeRoleForm.AddCheckbox(GetLocalString("Admin Option Label"), adminoption);
         // The Default checkbox appears only for users, because Oracle default roles are a
         // property of users, not of roles.
         if(usrparam.Equals("userid"))
            changeRoleForm.AddCheckbox(GetLocalString("Default Label"), defaultrole);
         // Back returns to AddRole for a role not yet granted and to the granted list otherwise.
         if(newrole)
            changeRoleForm.AddBack("Back", CreateUrl(new MobileAdminCommand(AddRole), "dsn", dsn, usrparam, userid));
         else
            changeRoleForm.AddBack("Back", CreateUrl(new MobileAdminCommand(ViewRoles), "dsn", dsn, usrparam, userid));
         changeRoleForm.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplySelectRole), "dsn", dsn, usrparam, userid, "grole", grole));
         return changeRoleForm;
      }

      /// <summary>
      /// Grants or re-grants grole with the chosen admin option and, for a user, rewrites the
      /// default role set. The loop reads all of the grantee's grants to learn whether grole is
      /// already held, to collect the non-default roles and to count all roles.
      /// </summary>
      private MobileAdminDocument ApplySelectRole()
      {
         string user = QueryString["userid"];
         string role = QueryString["role"];
         string grole = QueryString["grole"];
         string usrparam = (user == null) ? "role" : "userid";
         string userid = (user == null) ? role : user;

         bool defaultrole = true;
         if(usrparam.Equals("userid"))
            defaultrole = Form[GetLocalString("Default Label")].ToLower().Equals("true");
         bool adminrole = Form[GetLocalString("Admin Option Label")].ToLower().Equals("true");
         OracleDataReader reader = ExecuteQueryReader("Select * from DBA_ROLE_PRIVS where  GRANTEE = '" + EscapeLiteral(userid) + "'");
         bool newrole = true;
         bool changed = false;
         int roles = 0;
         ArrayList setroles = new ArrayList();
         while(reader.Read())
         {
            if(newrole && reader["GRANTED_ROLE"].Equals(grole))
            {
               newrole = false;
               // changed is true when the stored admin option differs from the checkbox.
               changed = !reader["ADMIN_OPTION"].Equals("YES").Equals(adminrole);
            }
            // Roles whose DEFAULT_ROLE is not YES are collected so they can be listed after EXCEPT
            // below.
            if(!reader["DEFAULT_ROLE"].Equals("YES"))
               setroles.Add(reader["GRANTED_ROLE"]);
            roles++;
         }
         reader.Close();
         // A role being granted for the first time counts toward the total so the comparison below
         // includes it.
         if(newrole)
            roles++;

         if(!defaultrole)
            setroles.Add(grole);
         else
            setroles.Remove(grole);

         // An existing grant is revoked first so the GRANT below sets the admin option fresh,
         // since granting again cannot remove an admin option already held.
         if(!newrole || changed)
            ExecuteNonQuery("REVOKE " + QuoteIdentifier(grole) + " from " + QuoteIdentifier(userid));
         ExecuteNonQuery("GRANT " + QuoteIdentifier(grole) + " to " + QuoteIdentifier(userid) + (adminrole ? " WITH ADMIN OPTION" : ""));

         if(usrparam.Equals("userid"))
         {
            // If every role ends up non-default, DEFAULT ROLE NONE is used. Example: a user
            // holding only R1 as default who unticks Default for R1 gives setroles [R1] and roles
            // 1, so NONE is issued.
            if(setroles.Count == roles)
               ExecuteNonQuery("ALTER USER " + QuoteIdentifier(userid) + " DEFAULT ROLE NONE");
            else
            {
               // Otherwise everything but the non-default roles is made default. Example: CONNECT
               // default, R1 non-default, and new R2 with Default unticked give setroles [R1, R2]
               // and roles 3, so the statement ends DEFAULT ROLE ALL EXCEPT "R1", "R2".
               string exceptroles = "";
               for(int i = 0; i < setroles.Count; i++)
               {
                  if(i == 0)
                     exceptroles += " EXCEPT " + QuoteIdentifier(setroles[i].ToString());
                  else
                     exceptroles += ", " + QuoteIdentifier(setroles[i].ToString());
               }
               ExecuteNonQuery("ALTER USER " + QuoteIdentifier(userid) + " DEFAULT ROLE ALL" + exceptroles);
            }
         }

         XmlPopup popup = new XmlPopup(GetLocalString("Changes Saved"), CreateUrl(new MobileAdminCommand(ViewRoles), "dsn", dsn, usrparam, userid));
         // Both the options page and the granted list are cleared from cache so they show the new
         // grant state.
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(SelectRole), "dsn", dsn, usrparam, userid, "grole", grole));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(ViewRoles), "dsn", dsn, usrparam, userid));
         return popup;
      }

      /// <summary>
      /// Offers roles the logged-in user may grant: with GRANT ANY ROLE, every role in dba_roles;
      /// otherwise only roles it holds with admin option. Each choice opens SelectRole, where the
      /// grant is made.
      /// </summary>
      private MobileAdminDocument AddRole()
      {
         string username = GetUsername().ToUpper();
         string user = QueryString["userid"];
         string role = QueryString["role"];
         string usrparam;
         string userid;
         if(user == null)
         {
            usrparam = "role";
            userid = role;
         }
         else
         {
            usrparam = "userid";
            userid = user;
         }

         // check for GRANT ANY ROLE, a system privilege
         DataTable dt = ExecuteQuery("Select * from DBA_SYS_PRIVS where grantee = '" + EscapeLiteral(username) + "' AND privilege = 'GRANT ANY ROLE'");
         bool anyAdmin = dt.Rows.Count > 0;
         string role2;
         if(anyAdmin)
         {
            dt = ExecuteQuery("Select * from dba_roles");
            role2 = "ROLE";
         }
         else
         {
            dt = ExecuteQuery("select GRANTED_ROLE from DBA_ROLE_PRIVS where grantee = '" + EscapeLiteral((username == null) ? role : username) + "' AND admin_option = 'YES'");
            // The two queries name the role column differently, ROLE and GRANTED_ROLE, so role2
            // records which column the loop reads.
            role2 = "GRANTED_ROLE";
         }

         XmlList roleoptions = new XmlList(GetLocalString("Available"), true, null, -1, true);
         for(int i = 0; i < dt.Rows.Count; i++)
         {
            string grole = dt.Rows[i][role2].ToString();
            roleoptions.AddItem(grole, CreateUrl(new MobileAdminCommand(SelectRole), "dsn", dsn, usrparam, userid, "grole", grole));
         }
         roleoptions.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(ViewRoles), "dsn", dsn, usrparam, userid));
         return roleoptions;
      }
      #endregion

      #endregion

      #region Storage

      /// <summary>
      /// Storage menu; it currently offers only the tablespace list.
      /// </summary>
      private MobileAdminDocument DisplayStorage()
      {
         XmlList storage = new XmlList(GetLocalString("Storage"), "ora_stor.png");
         storage.AddItem(GetLocalString("Tablespaces"), CreateUrl(new MobileAdminCommand(DisplayTablespaces), "dsn", dsn), "folder.png");
         storage.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn));
         return storage;
      }

      #region Tablespaces
      /// <summary>
      /// Lists tablespaces with their percentage used. The first half of the UNION covers all but
      /// locally managed temporary tablespaces, with size as the sum of data file bytes and used as
      /// size minus free space; the second half covers locally managed temporary ones, with size
      /// from temp files and used from cached bytes in v$temp_extent_pool. The (+) outer joins keep
      /// tablespaces that have no free-space rows, which nvl then counts as zero free.
      /// </summary>
      private MobileAdminDocument DisplayTablespaces()
      {
         XmlList resultGrid = new XmlList(GetLocalString("Tablespaces Title", dsn), true, null, null, -1, true, null, "folder.png");
      
         OracleDataReader reader = ExecuteQueryReader(
            "SELECT d.tablespace_name,  a.bytes \"Size\", nvl(a.bytes - nvl(\n"
            + "f.bytes, 0), 0) \"Used\"\n"
            + "FROM sys.dba_tablespaces d, (SELECT tablespace_name, sum(bytes) bytes\n"
            + "FROM dba_data_files\n"
            + "GROUP BY tablespace_name) a, (SELECT tablespace_name, sum(bytes) bytes\n"
            + "FROM dba_free_space\n"
            + "GROUP BY tablespace_name) f\n"
            + "WHERE d.tablespace_name = a.tablespace_name (+)\n"
            + "AND d.tablespace_name = f.tablespace_name (+)\n"
            + "AND NOT (d.extent_management LIKE 'LOCAL'\n"
            + "AND d.contents LIKE 'TEMPORARY')\n"
            + "UNION ALL\n"
            + "SELECT d.tablespace_name, a.bytes \"Size\", t.bytes \"Used\"\n"
            + "FROM sys.dba_tablespaces d, (SELECT tablespace_name, sum(bytes) bytes\n"
            + "FROM dba_temp_files\n"
            + "GROUP BY tablespace_name) a, (SELECT tablespace_name, sum(bytes_cached) bytes\n"
            + "FROM v$temp_extent_pool\n"
            + "GROUP BY tablespace_name) t\n"
            + "WHERE d.tablespace_name = a.tablespace_name (+)\n"
            + "AND d.tablespace_name = t.tablespace_name (+)\n"
            + "AND d.extent_management LIKE 'LOCAL'\n"
            + "AND d.contents LIKE 'TEMPORARY'");

         while(reader.Read())
         {
            string name = reader["TABLESPACE_NAME"].ToString();
            string disp = name;
            // The percentage is shown only when both numbers are present; a tablespace with no
            // files comes back with empty values and is listed by name alone.
            if(reader["Size"].ToString().Length > 0 && reader["Used"].ToString().Length > 0)
            {
               long size = Int64.Parse(reader["Size"].ToString());
               long used = Int64.Parse(reader["Used"].ToString());
               // Integer arithmetic truncates: size 104857600 and used 52428800 give 50, shown as
               // "NAME (50%)".
               disp = disp + " ("+(used*100/size)+"%)";
            }
            resultGrid.AddItem(disp, CreateUrl(new MobileAdminCommand(DisplayTablespace), "dsn", dsn, "tablespace", reader["TABLESPACE_NAME"].ToString()), "ora_tbsp.png");
         }

         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayStorage), "dsn", dsn));
         resultGrid.AddLink(GetLocalString("Create..."), CreateUrl(new MobileAdminCommand(DisplayCreateTablespace), "dsn", dsn));
         return resultGrid;
      }

      /// <summary>
      /// Shows one tablespace: status, read-only flag, type, extent and segment management and
      /// logging from DBA_TABLESPACES, then size and used space from the same size query as the
      /// list, filtered to this tablespace.
      /// </summary>
      private MobileAdminDocument DisplayTablespace()
      {
         string tablespace = Request.QueryString["tablespace"];
         XmlForm form = new XmlForm(GetLocalString("Tablespace Title", tablespace), "ora_tbsp.png");

         OracleDataReader dt = 
            ExecuteQueryReader("Select * from DBA_TABLESPACES where TABLESPACE_NAME = '"+EscapeLiteral(tablespace)+"'");
         dt.Read();
         form.AddLabel(GetLocalString("Name"), dt["TABLESPACE_NAME"].ToString());
         // The Online/Offline select posts ONLINE or OFFLINE, the values ApplyTablespace compares
         // with STATUS; a READ ONLY status selects Online and ticks the Read Only box instead.
         form.AddSelect(GetLocalString("Status"), new String[]{
																 GetLocalString("Online"),
																 GetLocalString("Offline")
															 } , new String[]{
                                                                 "ONLINE",
                                                                 "OFFLINE"
															 }, dt["STATUS"].ToString() == "OFFLINE" ? 1 : 0);
         form.AddCheckbox(GetLocalString("Read Only"), dt["STATUS"].ToString() == "READ ONLY");

         // CONTENTS other than PERMANENT or TEMPORARY is shown as Undo.
         if(dt["CONTENTS"].ToString() == "PERMANENT")
            form.AddLabel(GetLocalString("Type"), GetLocalString("Permanent"));
         else if(dt["CONTENTS"].ToString() == "TEMPORARY")
            form.AddLabel(GetLocalString("Type"), GetLocalString("Temporary"));
         else
            form.AddLabel(GetLocalString("Type"), GetLocalString("Undo"));

         form.AddLabel(GetLocalString("Extent Management"), dt["EXTENT_MANAGEMENT"].ToString());
         if(dt["SEGMENT_SPACE_MANAGEMENT"].ToString() == "AUTO")
            form.AddLabel(GetLocalString("Segment Space Management"), GetLocalString("Automatic"));
         else
            form.AddLabel(GetLocalString("Segment Space Management"), GetLocalString("Manual"));
         form.AddSelect(GetLocalString("Logging Enabled"), new String[]{
																		  GetLocalString("Yes Logging"),
																		  GetLocalString("No Logging")
																	  } , new String[]{
                                                                    "LOGGING",
                                                                    "NOLOGGING"
																	  }, dt["LOGGING"].ToString() == "LOGGING" ? 0 : 1);

         // The first reader is closed before the shared connection runs the size query.
         dt.Close();
         dt = 
            ExecuteQueryReader("SELECT d.tablespace_name,  a.bytes \"Size\", nvl(a.bytes - nvl(\n"
            +"f.bytes, 0), 0) \"Used\"\n"
            +"FROM sys.dba_tablespaces d, (SELECT tablespace_name, sum(bytes) bytes\n"
            +"FROM dba_data_files\n"
            +"GROUP BY tablespace_name) a, (SELECT tablespace_name, sum(bytes) bytes\n"
            +"FROM dba_free_space\n"
            +"GROUP BY tablespace_name) f\n"
            +"WHERE d.tablespace_name = a.tablespace_name (+)\n"
            +"AND d.tablespace_name = f.tablespace_name (+)\n"
            +"AND d.tablespace_name = '"+EscapeLiteral(tablespace)+"'\n"
            +"AND NOT (d.extent_management LIKE 'LOCAL'\n"
            +"AND d.contents LIKE 'TEMPORARY')\n"
            +"UNION ALL\n"
            +"SELECT d.tablespace_name, a.bytes \"Size\", t.bytes \"Used\"\n"
            +"FROM sys.dba_tablespaces d, (SELECT tablespace_name, sum(bytes) bytes\n"
            +"FROM dba_temp_files\n"
            +"GROUP BY tablespace_name) a, (SELECT tablespace_name, sum(bytes_cached) bytes\n"
            +"FROM v$temp_extent_pool\n"
            +"GROUP BY tablespace_name) t\n"
            +"WHERE d.tablespace_name = a.tablespace_name (+)\n"
            +"AND d.tablespace_name = t.tablespace_name (+)\n"
            +"AND d.tablespace_name = '"+EscapeLiteral(tablespace)+"'\n"
            +"AND d.extent_management LIKE 'LOCAL'\n"
            +"AND d.contents LIKE 'TEMPORARY'");
            
         dt.Read();
         // An empty Size or Used value counts as 0; the numbers are shown in megabytes as doubles,
         // so 52428800 bytes shows "50" and 1572864 shows "1.5".
         double size = dt["Size"].ToString().Length > 0 ? Double.Parse(dt["Size"].ToString()) : 0;
         double used = dt["Used"].ToString().Length > 0 ? Double.Parse(dt["Used"].ToString()) : 0;
         form.AddLabel(GetLocalString("Size"), (""+size/1024/1024));
         form.AddLabel(GetLocalString("Used"), (""+used/1024/1024));

         // Remove posts to RemoveTablespace, which drops the tablespace together with its contents
         // and data files.
         form.AddPost(GetLocalString("Remove"), CreateUrl(new MobileAdminCommand(RemoveTablespace), "dsn", dsn, "tablespace", tablespace), "command=remove", GetLocalString("Confirm Remove Tablespace", tablespace), null, GetLocalString("Removing Tablespace"));   
         
         form.AddLink(GetLocalString("Datafiles"), CreateUrl(new MobileAdminCommand(DisplayDatafiles), "dsn", dsn, "tablespace", tablespace));
         form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayTablespaces), "dsn", dsn));
         form.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyTablespace), "dsn", dsn, "tablespace", tablespace), GetLocalString("Applying Tablespace Changes"));
         return form;
      }

      /// <summary>
      /// Applies only the changes that differ from DBA_TABLESPACES, in this order: logging, then
      /// read only or read write, then offline or online.
      /// </summary>
      private MobileAdminDocument ApplyTablespace()
      {
         string tablespace = Request.QueryString["tablespace"];
         OracleDataReader dt = 
            ExecuteQueryReader("Select * from DBA_TABLESPACES where tablespace_name = '"+EscapeLiteral(tablespace)+"'");
         
         dt.Read();
         string status = dt["STATUS"].ToString();
         string logging = dt["LOGGING"].ToString();
         string select = Request.Form[GetLocalString("Logging Enabled")];
         // The posted LOGGING or NOLOGGING value is placed directly after the name, for example
         // ALTER TABLESPACE "DATA1" NOLOGGING.
         if(logging != select)
            ExecuteNonQuery("ALTER TABLESPACE " + QuoteIdentifier(tablespace) + " " + select);
         if(Request.Form[GetLocalString("Read Only")] == "true")
         {
            if(status != "READ ONLY")
               ExecuteNonQuery("ALTER TABLESPACE " + QuoteIdentifier(tablespace) + " READ ONLY");
         }
         else
         {
            if(status == "READ ONLY")
               ExecuteNonQuery("ALTER TABLESPACE " + QuoteIdentifier(tablespace) + " READ WRITE");
         }
         string select2 = Request.Form[GetLocalString("Status")];
         if(status != select2)
         {
            // OFFLINE NORMAL takes the tablespace offline after a checkpoint of its data files;
            // any other selection brings it online.
            if(select2 == "OFFLINE")
               ExecuteNonQuery("ALTER TABLESPACE " + QuoteIdentifier(tablespace) + " OFFLINE NORMAL");
            else
               ExecuteNonQuery("ALTER TABLESPACE " + QuoteIdentifier(tablespace) + " ONLINE");
         }
		   
         string url = CreateUrl(new MobileAdminCommand(DisplayTablespace), "dsn", dsn, "tablespace", tablespace);
         XmlPopup popup = new XmlPopup(GetLocalString("Tablespace changed"), url);
         popup.AddClearCache(url);
         return popup;
      }

      /// <summary>
      /// Create form for a tablespace; each select posts the keyword CreateTablespace places in the
      /// SQL.
      /// </summary>
      private MobileAdminDocument DisplayCreateTablespace()
      {
         XmlForm resultGrid = new XmlForm(GetLocalString("Create Tablespace Title", dsn), "ora_tbsp.png");
         resultGrid.AddTextfield(GetLocalString("Name"), "", true);
         resultGrid.AddTextfield(GetLocalString("Datafile Name"), "", true);
         resultGrid.AddNumeric(GetLocalString("Datafile Size"), "5", true);
         String[] a = new String[]{
                                     GetLocalString("Online"),
                                     GetLocalString("Offline")
                                  };
         // Online posts an empty string, so CreateTablespace adds no status keyword, while Offline
         // adds OFFLINE.
         String[] a2 = new String[]{
                                      "",
                                      "OFFLINE"
                                   };
         resultGrid.AddSelect(GetLocalString("Status"), a, a2, 0);
         String[] a3 = new String[]{
                                     GetLocalString("Permanent"),
                                     GetLocalString("Temporary"),
                                     GetLocalString("Undo")
                                  };
         // This select has no value list, and CreateTablespace compares the posted Type with the
         // same localized Permanent and Temporary strings, so the two places must stay in step.
         resultGrid.AddSelect(GetLocalString("Type"), a3, null, 0);
         resultGrid.AddCheckbox(GetLocalString("Set as Default Temporary Tablespace"), false);
         String[] a4 = new String[]{
                                      GetLocalString("Automatic"),
                                      GetLocalString("Manual")
                                   };
         String[] a5 = new String[]{
                                     "AUTO",
                                     "MANUAL"
                                  };
         resultGrid.AddSelect(GetLocalString("Segment Space Management"), a4, a5, 0);
         String[] a6 = new String[]{
                                     GetLocalString("Yes Logging"),
                                     GetLocalString("No Logging")
                                  };
         String[] a7 = new String[]{
                                     "LOGGING",
                                     "NOLOGGING"
                                  };
         resultGrid.AddSelect(GetLocalString("Logging Enabled"), a6, a7, 0);
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayTablespaces), "dsn", dsn));
		   
         resultGrid.AddSubmit(GetLocalString("Create"), CreateUrl(new MobileAdminCommand(CreateTablespace), "dsn", dsn), GetLocalString("Creating Tablespace"));
         return resultGrid;
      }

      /// <summary>
      /// Creates a permanent, temporary or undo tablespace from the form, with the size taken in
      /// megabytes; for example a permanent one becomes CREATE TABLESPACE "DATA1" LOGGING DATAFILE
      /// 'data1.dbf' SIZE 5M EXTENT MANAGEMENT LOCAL followed by the status keyword and SEGMENT
      /// SPACE MANAGEMENT AUTO.
      /// </summary>
      private MobileAdminDocument CreateTablespace()
      {
         string tablespace = Request.Form[GetLocalString("Name")];
         string type = Request.Form[GetLocalString("Type")];
         if(type == GetLocalString("Permanent"))
         {
            ExecuteNonQuery("CREATE TABLESPACE \"" + tablespace + "\" " + Request.Form[GetLocalString("Logging Enabled")] + " DATAFILE '"
               + EscapeLiteral(Request.Form[GetLocalString("Datafile Name")]) + "' SIZE " + Request.Form[GetLocalString("Datafile Size")] + "M EXTENT MANAGEMENT LOCAL "
               + Request.Form[GetLocalString("Status")] + " SEGMENT SPACE MANAGEMENT " + Request.Form[GetLocalString("Segment Space Management")]);
         }
         else if(type == GetLocalString("Temporary"))
         {
            ExecuteNonQuery("CREATE TEMPORARY TABLESPACE \"" + tablespace + "\" TEMPFILE '"
               + EscapeLiteral(Request.Form[GetLocalString("Datafile Name")]) + "' SIZE " + Request.Form[GetLocalString("Datafile Size")] + "M EXTENT MANAGEMENT LOCAL UNIFORM SIZE 1M");
            // Only a temporary tablespace can be made the database default, so the checkbox is
            // read only in this branch.
            if(Request.Form[GetLocalString("Set as Default Temporary Tablespace")] == "true")
               ExecuteNonQuery("ALTER DATABASE DEFAULT TEMPORARY TABLESPACE \"" + tablespace + "\"");
         }
         else
         {
            // Any type other than Permanent or Temporary creates an undo tablespace.
            ExecuteNonQuery("CREATE UNDO TABLESPACE \"" + tablespace + "\" DATAFILE '"
               + EscapeLiteral(Request.Form[GetLocalString("Datafile Name")]) + "' SIZE " + Request.Form[GetLocalString("Datafile Size")] + "M UNIFORM SIZE 1M");
         }

         XmlPopup popup = new XmlPopup(GetLocalString("Tablespace created", tablespace), CreateUrl(new MobileAdminCommand(DisplayTablespaces), "dsn", dsn));   
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayTablespaces), "dsn", dsn));
         return popup;
      }

      /// <summary>
      /// Drops the tablespace with INCLUDING CONTENTS AND DATAFILES, so its segments and operating
      /// system files go too; both the list and the deleted tablespace's page are cleared from
      /// cache.
      /// </summary>
      private MobileAdminDocument RemoveTablespace()
      {
         string tablespace = Request.QueryString["tablespace"];
         ExecuteNonQuery("DROP TABLESPACE " + QuoteIdentifier(tablespace) + " INCLUDING CONTENTS AND DATAFILES");

         XmlPopup popup = new XmlPopup(GetLocalString("Tablespace removed", tablespace), CreateUrl(new MobileAdminCommand(DisplayTablespaces), "dsn", dsn));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayTablespaces), "dsn", dsn));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayTablespace), "dsn", dsn, "tablespace", tablespace));
         return popup;
      }

      /// <summary>
      /// Lists the data files of a tablespace with their percentage used, joining each file to its
      /// free-space rows by FILE_ID.
      /// </summary>
      private MobileAdminDocument DisplayDatafiles()
      {
         string tablespace = Request.QueryString["tablespace"];
         XmlList resultGrid = new XmlList(GetLocalString("Datafiles Title", tablespace), "ora_tbsp.png");
         
         OracleDataReader dt = 
            ExecuteQueryReader("select d.FILE_ID, d.FILE_NAME, d.BYTES, f.BYTES \"FREE\" from dba_data_files d, dba_free_space f where d.FILE_ID=f.FILE_ID and d.TABLESPACE_NAME ='" + EscapeLiteral(tablespace) + "'");
         while(dt.Read())
         {
            string id = dt["FILE_ID"].ToString();
            string name = dt["FILE_NAME"].ToString();
            // Only the part after the last backslash is shown, so "C:\ORA\DATA01.DBF" becomes
            // "DATA01.DBF"; a path with forward slashes has no backslash, LastIndexOf returns -1,
            // and the whole path is kept.
            name = name.Substring(name.LastIndexOf("\\") + 1);
            long size = Int64.Parse(dt["BYTES"].ToString());
            long free = Int64.Parse(dt["FREE"].ToString());
            // Percentage used is (BYTES - FREE) * 100 / BYTES in integer arithmetic: 10485760
            // bytes with 2621440 free gives 75.
            resultGrid.AddItem(name + " (" + ((size-free)*100/size)+"%)", CreateUrl(new MobileAdminCommand(DisplayDatafile), "dsn", dsn, "tablespace", tablespace, "datafile", id), "ora_df.png");
         }

         resultGrid.AddLink(GetLocalString("Create..."), CreateUrl(new MobileAdminCommand(DisplayCreateDatafile), "dsn", dsn, "tablespace", tablespace));
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayTablespace), "dsn", dsn, "tablespace", tablespace));
         return resultGrid;
      }
      
      /// <summary>
      /// Shows one data file: editable name and size, its tablespace, status, and used space in
      /// megabytes.
      /// </summary>
      private MobileAdminDocument DisplayDatafile()
      {
         string tablespace = Request.QueryString["tablespace"];
         string datafile = QueryString["datafile"];
         OracleDataReader dt = 
            ExecuteQueryReader("select d.FILE_NAME, d.TABLESPACE_NAME, d.STATUS, d.BYTES, f.BYTES \"FREE\" from dba_data_files d, dba_free_space f where d.FILE_ID=f.FILE_ID and d.FILE_ID ='" + EscapeLiteral(datafile) + "'");
         dt.Read();
         XmlForm form = new XmlForm(GetLocalString("Datafile Title", dt["FILE_NAME"].ToString()), "ora_df.png");
         form.AddTextfield(GetLocalString("Name"), dt["FILE_NAME"].ToString(), true);
         form.AddLabel(GetLocalString("Tablespace Label"), dt["TABLESPACE_NAME"].ToString());
         // A STATUS of AVAILABLE selects Online; any other status selects Offline.
         form.AddSelect(GetLocalString("Status"), new String[]{
																 GetLocalString("Online"),
																 GetLocalString("Offline")
															 } , null, dt["STATUS"].ToString() == "AVAILABLE" ? 0 : 1);
         long bytes = Int64.Parse(dt["BYTES"].ToString());
			  // The size is shown in whole megabytes, so 15728640 bytes shows 15; ApplyDatafile
			  // compares the posted value with the same rounding.
			  form.AddNumeric(GetLocalString("File Size"), (uint) (bytes/1024/1024), true);
         long free = Int64.Parse(dt["FREE"].ToString());
         form.AddLabel(GetLocalString("Used"), ((bytes-free)/1024/1024).ToString());
         form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayDatafiles), "dsn", dsn, "tablespace", tablespace));
         form.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyDatafile), "dsn", dsn, "tablespace", tablespace, "datafile", datafile), GetLocalString("Applying Datafile Changes"));
         return form;
      }

      /// <summary>
      /// Renames and resizes a data file when the posted values differ from DBA_DATA_FILES; the
      /// rename runs first and the resize then uses the new name.
      /// </summary>
      private MobileAdminDocument ApplyDatafile()
      {
         string tablespace = Request.QueryString["tablespace"];
         string datafile = QueryString["datafile"];
         OracleDataReader dt = 
            ExecuteQueryReader("select * from DBA_DATA_FILES where FILE_ID ='" + EscapeLiteral(datafile) +"'");
         dt.Read();
         String name2 = dt["FILE_NAME"].ToString();
         long bytes2 = Int64.Parse(dt["BYTES"].ToString());
         // Current size as text in the same form the size field posts: the long division already
         // gives whole megabytes, so 15728640 bytes becomes "15", and a posted "20" then triggers
         // RESIZE 20M.
         string select1 = ""+(int)((bytes2/1048576)*10)/(double)10;
         dt.Close();
         string select2 = Request.Form[GetLocalString("Name")];			
         if(select2 != name2)
            ExecuteNonQuery("ALTER DATABASE RENAME FILE '" + EscapeLiteral(name2) + "' TO '" + EscapeLiteral(select2) + "'");
         string select3 = Request.Form[GetLocalString("File Size")];
         if(select3 != select1)
            ExecuteNonQuery("ALTER DATABASE DATAFILE '" + EscapeLiteral(select2) + "' RESIZE " + select3 + "M"); 

         string url = CreateUrl(new MobileAdminCommand(DisplayDatafile), "dsn", dsn, "tablespace", tablespace, "datafile", datafile);
         XmlPopup popup = new XmlPopup(GetLocalString("Datafile changed"), url);
         popup.AddClearCache(url);
         return popup;
      }

      /// <summary>
      /// Create form for a data file in the tablespace from the query string, with the size in
      /// megabytes defaulting to 5.
      /// </summary>
      private MobileAdminDocument DisplayCreateDatafile()
      {
         string tablespace = Request.QueryString["tablespace"];
         XmlForm resultGrid = new XmlForm(GetLocalString("Create Datafile Title"), "ora_df.png");
         resultGrid.AddTextfield(GetLocalString("Name"), "", true);
         resultGrid.AddLabel(GetLocalString("Tablespace Label"), tablespace);
         resultGrid.AddNumeric(GetLocalString("File Size"), 5, true);
         resultGrid.AddCheckbox(GetLocalString("Reuse Existing File"), false);
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayDatafiles), "dsn", dsn, "tablespace", tablespace));
         resultGrid.AddSubmit(GetLocalString("Create"), CreateUrl(new MobileAdminCommand(CreateDatafile), "dsn", dsn, "tablespace", tablespace), GetLocalString("Creating Datafile"));
         return resultGrid;
      }

      /// <summary>
      /// Adds a data file, for example ALTER TABLESPACE "DATA1" ADD DATAFILE 'data2.dbf' SIZE 5M,
      /// with REUSE when the box was ticked so an existing file of that name can be taken over.
      /// </summary>
      private MobileAdminDocument CreateDatafile()
      {
         string tablespace = Request.QueryString["tablespace"];
         string select1 = Request.Form[GetLocalString("Name")];
         string select2 = Request.Form[GetLocalString("File Size")];
         bool reuse = Request.Form[GetLocalString("Reuse Existing File")] == "true";
         ExecuteNonQuery("ALTER TABLESPACE " + QuoteIdentifier(tablespace) + " ADD DATAFILE '" + EscapeLiteral(select1) + "' SIZE " + select2 + "M" + (reuse ? " REUSE" : ""));
         string url = CreateUrl(new MobileAdminCommand(DisplayDatafiles), "dsn", dsn, "tablespace", tablespace);
         XmlPopup popup = new XmlPopup(GetLocalString("Datafile created"), url);
         popup.AddClearCache(url);
         return popup;
      }

      #endregion

      #endregion

      #region Schemas

      /// <summary>
      /// Lists each distinct owner of objects in all_objects as a schema, leaving out PUBLIC.
      /// </summary>
      private MobileAdminDocument DisplaySchemas()
      {
         XmlList schemas = new XmlList(GetLocalString("Schema"), "ora_sche.png");
         OracleDataReader di = ExecuteQueryReader("select distinct(owner) from all_objects");
         
         while(di.Read())
         {
            string owner = di["OWNER"].ToString();
            if(!owner.Equals("PUBLIC"))
               schemas.AddItem(owner, CreateUrl(new MobileAdminCommand(DisplaySchema), "dsn", dsn, "schema", owner), "ora_schm.png");
         }

         schemas.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayDatabase), "dsn", dsn));
         return schemas;
      }

      /// <summary>
      /// Menu for one schema: tables, views, sequences and source types, each keyed by the schema
      /// name.
      /// </summary>
      private MobileAdminDocument DisplaySchema()
      {
         string schema = Request.QueryString["schema"];
         XmlList schemaMenu = new XmlList(GetLocalString("Schema Title", schema), "ora_schm.png");
         schemaMenu.AddItem(GetLocalString("Tables"), CreateUrl(new MobileAdminCommand(DisplayTables), "dsn", dsn, "schema", schema), "folder.png");
         schemaMenu.AddItem(GetLocalString("Views"), CreateUrl(new MobileAdminCommand(DisplayViews), "dsn", dsn, "schema", schema), "folder.png");
         schemaMenu.AddItem(GetLocalString("Sequences"), CreateUrl(new MobileAdminCommand(DisplaySequences), "dsn", dsn, "schema", schema), "folder.png");
         schemaMenu.AddItem(GetLocalString("Source Types"), CreateUrl(new MobileAdminCommand(DisplaySourceTypes), "dsn", dsn, "schema", schema), "ora_st.png");
         schemaMenu.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySchemas), "dsn", dsn));
         return schemaMenu;
      }

      /// <summary>
      /// Lists the tables of the schema from dba_tables, each opening DisplayTable.
      /// </summary>
      private MobileAdminDocument DisplayTables()
      {
         string schema = Request.QueryString["schema"];
         XmlList tables = new XmlList(GetLocalString("Tables Title", schema), "folder.png");
         OracleDataReader di = 
            ExecuteQueryReader("select * from dba_tables where owner='" + EscapeLiteral(schema) + "'");
         while(di.Read())
            tables.AddItem(di["TABLE_NAME"].ToString(), CreateUrl(new MobileAdminCommand(DisplayTable), "dsn", dsn, "schema", schema, "table", di["TABLE_NAME"].ToString()), "ora_tab.png");

         tables.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySchema), "dsn", dsn, "schema", schema));
         return tables;
      }

      /// <summary>
      /// Shows a table's name, schema and tablespace, with links to its statistics and columns and
      /// a Remove post that goes to RemoveTable.
      /// </summary>
      private MobileAdminDocument DisplayTable()
      {
         string schema = Request.QueryString["schema"];
         string table = Request.QueryString["table"];

         OracleDataReader di = 
            ExecuteQueryReader("select * from dba_tables where owner='"+EscapeLiteral(schema)+"' and table_name='"+EscapeLiteral(table)+"'");
         di.Read();
         XmlForm form = new XmlForm(GetLocalString("Table Title", table), "ora_tab.png");
         form.AddLabel(GetLocalString("Name"), table);
         form.AddLabel(GetLocalString("Schema Label"), schema);
         form.AddLabel(GetLocalString("Tablespace Label"), di["TABLESPACE_NAME"].ToString());
         form.AddPost(GetLocalString("Remove"), CreateUrl(new MobileAdminCommand(RemoveTable), "dsn", dsn, "schema", schema, "table", table), "command=remove", GetLocalString("Confirm Remove", table), null, GetLocalString("Removing", table));
			form.AddLink(GetLocalString("Statistics"), CreateUrl(new MobileAdminCommand(DisplayTableStatistics), "dsn", dsn, "schema", schema, "table", table));
         form.AddLink(GetLocalString("Columns"), CreateUrl(new MobileAdminCommand(DisplayTableColumns), "dsn", dsn, "schema", schema, "table", table));
         form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayTables), "dsn", dsn, "schema", schema));
         return form;
      }

      /// <summary>
      /// Shows the columns of a table or view from dba_tab_cols as a six-column grid.
      /// </summary>
      private MobileAdminDocument DisplayTableColumns()
      {
         string schema = Request.QueryString["schema"];
         string table = Request.QueryString["table"];
         OracleDataReader dt = ExecuteQueryReader("select * from dba_tab_cols where owner='"+EscapeLiteral(schema)+"' and table_name='"+EscapeLiteral(table)+"'");
         // cols, the six entries in the width string, the header array and each row array must all
         // have the same count.
         int cols = 6;
         XmlTable tableform = new XmlTable(GetLocalString("Table Title", table), 10, cols, "-1,-1,-1,-1,-1,-1", true, false, Request, 40, null);
         string[] headerRow = new string[]{GetLocalString("NameCol"),GetLocalString("Datatype"), GetLocalString("SizeCol"), GetLocalString("Scale"), GetLocalString("Nulls?"), GetLocalString("Default Value")};
         tableform.AddRow(headerRow, null, true);
         while(dt.Read())
         {
            string[] row = new string[]{dt["COLUMN_NAME"].ToString(), dt["DATA_TYPE"].ToString(), dt["DATA_LENGTH"].ToString(), dt["DATA_SCALE"].ToString(),
				  dt["NULLABLE"].ToString(), dt["DATA_DEFAULT"].ToString()};
            tableform.AddRow(row, null, false);
         }
         tableform.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayTable), "dsn", dsn, "schema", schema, "table", table));
         return tableform;
      }

      /// <summary>
      /// Shows optimizer statistics from dba_tables; these columns are null until the table has
      /// been analyzed, and a null prints as an empty label.
      /// </summary>
      private MobileAdminDocument DisplayTableStatistics()
      {
         string schema = Request.QueryString["schema"];
         string table = Request.QueryString["table"];

         OracleDataReader di = 
            ExecuteQueryReader("select * from dba_tables where owner='"+EscapeLiteral(schema)+"' and table_name='"+EscapeLiteral(table)+"'");
         di.Read();
         XmlForm form = new XmlForm(GetLocalString("Table Title", table), "ora_tab.png");
         form.AddLabel(GetLocalString("Last Analyzed"), di["LAST_ANALYZED"].ToString());
         form.AddLabel(GetLocalString("Empty Blocks"), di["EMPTY_BLOCKS"].ToString());
         form.AddLabel(GetLocalString("Average Space"), di["AVG_SPACE"].ToString());
         form.AddLabel(GetLocalString("Number of Rows"), di["NUM_ROWS"].ToString());
         form.AddLabel(GetLocalString("Sample Size"), di["SAMPLE_SIZE"].ToString());
         form.AddLabel(GetLocalString("Average Row Length"), di["AVG_ROW_LEN"].ToString());
         form.AddLabel(GetLocalString("Continued Row Count"), di["CHAIN_CNT"].ToString());
         form.AddLabel(GetLocalString("Average Space Freelist Blks"), di["AVG_SPACE_FREELIST_BLOCKS"].ToString());
         form.AddLabel(GetLocalString("No. of Freelist Blks"), di["NUM_FREELIST_BLOCKS"].ToString());
         form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayTable), "dsn", dsn, "schema", schema, "table", table));
         return form;
      }

      /// <summary>
      /// Drops the table by its schema-qualified quoted name and clears both the table page and the
      /// table list.
      /// </summary>
      private MobileAdminDocument RemoveTable()
      {
         string schema = Request.QueryString["schema"];
         string table = Request.QueryString["table"];		
         ExecuteNonQuery("DROP TABLE " + QuoteIdentifier(schema) + "." + QuoteIdentifier(table));
         XmlPopup popup = new XmlPopup(GetLocalString("Removed", table), CreateUrl(new MobileAdminCommand(DisplayTables), "dsn", dsn, "schema", schema));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayTable), "dsn", dsn, "schema", schema, "table", table));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayTables), "dsn", dsn, "schema", schema));
         return popup;
      }

      /// <summary>
      /// Lists the schema's views from dba_views, each opening DisplayView, plus a Create link.
      /// </summary>
      private MobileAdminDocument DisplayViews()
      {
         string schema = Request.QueryString["schema"];
         XmlList resultGrid = new XmlList(GetLocalString("Views Title", schema), "folder.png");
         OracleDataReader di = 
            ExecuteQueryReader("select * from dba_views where owner='"+EscapeLiteral(schema)+"'");
         while(di.Read())
            resultGrid.AddItem(di["VIEW_NAME"].ToString(), CreateUrl(new MobileAdminCommand(DisplayView), "dsn", dsn, "schema", schema, "view", di["VIEW_NAME"].ToString()), "ora_view.png");
         resultGrid.AddLink(GetLocalString("Create..."), CreateUrl(new MobileAdminCommand(DisplayCreateView), "dsn", dsn, "schema", schema));
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySchema), "dsn", dsn, "schema", schema));
         return resultGrid;
      }

      /// <summary>
      /// Shows a view's query text and its column names in editable fields so ApplyView can
      /// recreate it.
      /// </summary>
      private MobileAdminDocument DisplayView()
      {
         string schema = Request.QueryString["schema"];
         string view = Request.QueryString["view"];

         OracleDataReader di = 
            ExecuteQueryReader("select * from dba_views where owner='"+EscapeLiteral(schema)+"' and view_name='"+EscapeLiteral(view)+"'");
         di.Read();
         XmlForm form = new XmlForm(GetLocalString("View Title", view), "ora_view.png");
         form.AddLabel(GetLocalString("Name"), view);
         form.AddLabel(GetLocalString("Schema Label"), schema);
         form.AddTextfield(GetLocalString("Query Text"), di["TEXT"].ToString(), true);
         
         // The first reader is closed before the column query runs on the shared connection.
         di.Close();
         di = 
            ExecuteQueryReader("select * from dba_tab_cols where owner='"+EscapeLiteral(schema)+"' and table_name='"+EscapeLiteral(view)+"'");
         string str = "";
         // Column names are quoted and joined with commas, for example "ID","NAME", which
         // ApplyView pastes back inside parentheses.
         while(di.Read())
            str += (str.Length > 0 ? "," : "")+"\"" + di["COLUMN_NAME"].ToString() + "\"";
         form.AddTextfield(GetLocalString("Aliases"), str, true);
         form.AddPost(GetLocalString("Remove"), CreateUrl(new MobileAdminCommand(RemoveView), "dsn", dsn, "schema", schema, "view", view), "command=remove", GetLocalString("Confirm Remove", view), null, GetLocalString("Removing", view));

         form.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyView), "dsn", dsn, "schema", schema, "view", view), GetLocalString("Applying View"));
         form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayViews), "dsn", dsn, "schema", schema));
         return form;
      }

      /// <summary>
      /// Recreates the view from the edited fields, for example CREATE OR REPLACE VIEW "HR"."V1"
      /// ("ID","NAME") AS followed by the query text.
      /// </summary>
      private MobileAdminDocument ApplyView()
      {
         string schema = Request.QueryString["schema"];
         string view = Request.QueryString["view"];
         string select1 = Request.Form[GetLocalString("Aliases")];
         string query = Request.Form[GetLocalString("Query Text")];
         ExecuteNonQuery("CREATE OR REPLACE VIEW " + QuoteIdentifier(schema) + "." + QuoteIdentifier(view) + " (" + select1 + ") AS\n" + query);
         XmlPopup popup = new XmlPopup(GetLocalString("View Applied"), CreateUrl(new MobileAdminCommand(DisplayView), "dsn", dsn, "schema", schema, "view", view));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayView), "dsn", dsn, "schema", schema, "view", view));
         return popup;
      }

      private MobileAdminDocument RemoveView()
      {
         string schema = Request.QueryString["schema"];
         string view = Request.QueryString["view"];
         ExecuteNonQuery("DROP VIEW " + QuoteIdentifier(schema) + "." + QuoteIdentifier(view));
         XmlPopup popup = new XmlPopup(GetLocalString("Removed", view), CreateUrl(new MobileAdminCommand(DisplayViews), "dsn", dsn, "schema", schema));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayView), "dsn", dsn, "schema", schema, "view", view));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayViews), "dsn", dsn, "schema", schema));
         return popup;
      }

      private MobileAdminDocument DisplayCreateView()
      {
         string schema = Request.QueryString["schema"];
         XmlForm resultGrid = new XmlForm(GetLocalString("Create View Title"), "ora_view.png");
         resultGrid.AddTextfield(GetLocalString("Name"), "", true);
         resultGrid.AddLabel(GetLocalString("Schema Label"), schema);
         resultGrid.AddTextfield(GetLocalString("Query Text"), "", true);
         resultGrid.AddTextfield(GetLocalString("Aliases"), "", false);
         resultGrid.AddCheckbox(GetLocalString("Replace if Exists"), false);
         resultGrid.AddSubmit(GetLocalString("Create"), CreateUrl(new MobileAdminCommand(CreateView), "dsn", dsn, "schema", schema), GetLocalString("Creating View"));
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayViews), "dsn", dsn, "schema", schema));
         return resultGrid;
      }

      /// <summary>
      /// Creates a view, adding OR REPLACE when the checkbox posts "true" and a parenthesised alias
      /// list only when the Aliases field is not blank.
      /// </summary>
      private MobileAdminDocument CreateView()
      {
         string schema = Request.QueryString["schema"];
         string view = Request.Form[GetLocalString("Name")];
         string aliases = Request.Form[GetLocalString("Aliases")];
         string query = Request.Form[GetLocalString("Query Text")];
         string repstr = "CREATE ";
         if(Request.Form[GetLocalString("Replace if Exists")] == "true")
            repstr += "OR REPLACE ";
         repstr += "VIEW " + QuoteIdentifier(schema) + "." + QuoteIdentifier(view) + " ";
         if(aliases.Trim().Length > 0)
            repstr += "("+aliases+") ";
         repstr += "AS\n"+query;
         ExecuteNonQuery(repstr);
         XmlPopup popup = new XmlPopup(GetLocalString("View Created"), CreateUrl(new MobileAdminCommand(DisplayViews), "dsn", dsn, "schema", schema));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayViews), "dsn", dsn, "schema", schema));
         return popup;
      }

      /// <summary>
      /// Menu of source object types for a schema; only procedures are offered.
      /// </summary>
      private MobileAdminDocument DisplaySourceTypes()
      {
         string schema = Request.QueryString["schema"];
         XmlList ver = new XmlList(GetLocalString("Source Types"), "ora_st.png");
         ver.AddItem(GetLocalString("Procedures"), CreateUrl(new MobileAdminCommand(DisplayProcedures), "dsn", dsn, "schema", schema), "folder.png");
         ver.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySchema), "dsn", dsn, "schema", schema));
         return ver;
      }

      /// <summary>
      /// Lists procedure names of the schema; dba_source holds one row per source line, so DISTINCT
      /// gives one entry per procedure.
      /// </summary>
      private MobileAdminDocument DisplayProcedures()
      {
         string schema = Request.QueryString["schema"];
         XmlList resultGrid = new XmlList(GetLocalString("Procedures"), "folder.png");
         OracleDataReader di = ExecuteQueryReader("select distinct(name) from dba_source where owner='"+EscapeLiteral(schema)+"' and type='PROCEDURE'");
         while(di.Read())
            resultGrid.AddItem(di["NAME"].ToString(), CreateUrl(new MobileAdminCommand(DisplayProcedure), "dsn", dsn, "schema", schema, "procedure", di["NAME"].ToString()), "ora_proc.png");
         resultGrid.AddLink(GetLocalString("Create..."), CreateUrl(new MobileAdminCommand(DisplayCreateProcedure), "dsn", dsn, "schema", schema));
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySourceTypes), "dsn", dsn, "schema", schema));
         return resultGrid;
      }

      /// <summary>
      /// Shows a procedure's source without its header line so ApplyProcedure can put its own
      /// CREATE OR REPLACE header back in front.
      /// </summary>
      private MobileAdminDocument DisplayProcedure()
      {
         string schema = Request.QueryString["schema"];
         string procedure = Request.QueryString["procedure"];

         OracleDataReader di = 
            ExecuteQueryReader("select * from dba_source where owner='"+EscapeLiteral(schema)+"' and type='PROCEDURE' and name='"+EscapeLiteral(procedure)+"' ORDER BY line");
         XmlForm form = new XmlForm(GetLocalString("Procedure Title", procedure), "ora_proc.png");
         form.AddLabel(GetLocalString("Name"), procedure);
         form.AddLabel(GetLocalString("Schema Label"), schema);
         string str = "";
         di.Read();
         string tmp = di["TEXT"].ToString();
         // The first line is cut just after the quoted name: for PROCEDURE "P1"(a IN NUMBER), the
         // quoted name starts at 10, adding the name length 2 and its 2 quotes gives 14, and "(a
         // IN NUMBER)" remains.
         str = tmp.Substring(tmp.IndexOf("\"" + procedure + "\"") + procedure.Length + 2);
         // The remaining lines are appended in ORDER BY line order; each source line keeps its own
         // line break, so none is added here.
         while(di.Read())
            str += di["TEXT"].ToString();
         form.AddTextfield(GetLocalString("Source"), str, true);
         
         form.AddPost(GetLocalString("Remove"), CreateUrl(new MobileAdminCommand(RemoveProcedure), "dsn", dsn, "schema", schema, "procedure", procedure), "command=remove", GetLocalString("Confirm Remove", procedure), null, GetLocalString("Removing", procedure));

         form.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplyProcedure), "dsn", dsn, "schema", schema, "procedure", procedure), GetLocalString("Applying Procedure"));
         form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayProcedures), "dsn", dsn, "schema", schema));
         return form;
      }

      /// <summary>
      /// Recreates the procedure by prefixing the edited source with CREATE OR REPLACE PROCEDURE
      /// and the quoted schema and name, which matches what DisplayProcedure cut off.
      /// </summary>
      private MobileAdminDocument ApplyProcedure()
      {
         string schema = Request.QueryString["schema"];
         string procedure = Request.QueryString["procedure"];
         string source = Request.Form[GetLocalString("Source")];
         ExecuteNonQuery("CREATE OR REPLACE PROCEDURE " + QuoteIdentifier(schema) + "." + QuoteIdentifier(procedure) + " " + source);
         XmlPopup popup = new XmlPopup(GetLocalString("Procedure Applied"), CreateUrl(new MobileAdminCommand(DisplayProcedure), "dsn", dsn, "schema", schema, "procedure", procedure));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayProcedure), "dsn", dsn, "schema", schema, "procedure", procedure));
         return popup;
      }

      /// <summary>
      /// Drops the procedure by its schema-qualified quoted name and clears both the procedure page
      /// and the procedure list.
      /// </summary>
      private MobileAdminDocument RemoveProcedure()
      {
         string schema = Request.QueryString["schema"];
         string procedure = Request.QueryString["procedure"];
         ExecuteNonQuery("DROP PROCEDURE " + QuoteIdentifier(schema) + "." + QuoteIdentifier(procedure));

         XmlPopup popup = new XmlPopup(GetLocalString("Removed", procedure), CreateUrl(new MobileAdminCommand(DisplayProcedures), "dsn", dsn, "schema", schema));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayProcedure), "dsn", dsn, "schema", schema, "procedure", procedure));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayProcedures), "dsn", dsn, "schema", schema));
         return popup;
      }

      private MobileAdminDocument DisplayCreateProcedure()
      {
         string schema = Request.QueryString["schema"];
         XmlForm resultGrid = new XmlForm(GetLocalString("Create Procedure Title"), "ora_proc.png");
         resultGrid.AddTextfield(GetLocalString("Name"), "", true);
         resultGrid.AddLabel(GetLocalString("Schema Label"), schema);
         // The source field starts with a template showing the expected shape: an argument list,
         // then AS, BEGIN, body and END.
         resultGrid.AddTextfield(GetLocalString("Source"), "(\n<argument name> <in out> <argument datatype> <default value>\n)\nas\nbegin\n <procedure body>\nend;", true);
         resultGrid.AddSubmit(GetLocalString("Create"), CreateUrl(new MobileAdminCommand(CreateProcedure), "dsn", dsn, "schema", schema), GetLocalString("Creating Procedure"));
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplayProcedures), "dsn", dsn, "schema", schema));
         return resultGrid;
      }

      /// <summary>
      /// Creates a procedure with plain CREATE, so an existing name fails with an Oracle error,
      /// which DispatchMethod turns into the error popup.
      /// </summary>
      private MobileAdminDocument CreateProcedure()
      {
         string schema = Request.QueryString["schema"];
         string procedure = Request.Form[GetLocalString("Name")];
         string source = Request.Form[GetLocalString("Source")];
         string repstr;

         repstr = "CREATE PROCEDURE " + QuoteIdentifier(schema) + "." + QuoteIdentifier(procedure) + " " + source;
         ExecuteNonQuery(repstr);

         XmlPopup popup = new XmlPopup(GetLocalString("Procedure Created"), CreateUrl(new MobileAdminCommand(DisplayProcedures), "dsn", dsn, "schema", schema));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayProcedures), "dsn", dsn, "schema", schema));
         return popup;
      }

      /// <summary>
      /// Lists the schema's sequences from DBA_SEQUENCES, each opening DisplaySequence, plus a
      /// Create link.
      /// </summary>
      private MobileAdminDocument DisplaySequences()
      {
         string schema = Request.QueryString["schema"];
         XmlList resultGrid = new XmlList(GetLocalString("Sequences"), "folder.png");
         OracleDataReader di = ExecuteQueryReader("select * from DBA_SEQUENCES where SEQUENCE_OWNER='" + EscapeLiteral(schema) + "'");
         while(di.Read())
            resultGrid.AddItem(di["SEQUENCE_NAME"].ToString(), CreateUrl(new MobileAdminCommand(DisplaySequence), "dsn", dsn, "schema", schema, "sequence", di["SEQUENCE_NAME"].ToString()), "ora_seq.png");
         resultGrid.AddLink(GetLocalString("Create..."), CreateUrl(new MobileAdminCommand(DisplayCreateSequence), "dsn", dsn, "schema", schema));
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySchema), "dsn", dsn, "schema", schema));
         return resultGrid;
      }

      /// <summary>
      /// Shows a sequence's settings in the same fields DisplayCreateSequence uses, so
      /// ApplySequence can compare them with the stored values.
      /// </summary>
      private MobileAdminDocument DisplaySequence()
      {
         string schema = Request.QueryString["schema"];
         string sequence = Request.QueryString["sequence"];

         OracleDataReader di = ExecuteQueryReader("select * from DBA_SEQUENCES where SEQUENCE_OWNER='" + EscapeLiteral(schema) + "' and SEQUENCE_NAME='" + EscapeLiteral(sequence) + "'");
         di.Read();
         int interval = int.Parse(di["INCREMENT_BY"].ToString());
         int csize = int.Parse(di["CACHE_SIZE"].ToString());
         XmlForm form = new XmlForm(GetLocalString("Sequence Title", sequence), "ora_seq.png");
         form.AddTextfield(GetLocalString("Name"), sequence, true);
         form.AddLabel(GetLocalString("Schema Label"), schema);
         // The sign of INCREMENT_BY picks the direction and the Interval field shows its absolute
         // value: -5 shows as Descending with 5, and ApplySequence rebuilds -5 from "-" and "5".
         form.AddSelect(GetLocalString("Type"), new String[]{
                                                              GetLocalString("Ascending"),
                                                              GetLocalString("Descending")
                                                            }, new String[]{
                                                                              "+",
                                                                              "-"
                                                                              }, interval > 0 ? 0 : 1);
         // MIN_VALUE is parsed as an int, while MAX_VALUE stays text because Oracle's default
         // maximum, a 28-digit number, does not fit an int.
         form.AddNumeric(GetLocalString("Minimum"), int.Parse(di["MIN_VALUE"].ToString()), true);
         form.AddTextfield(GetLocalString("Maximum"), di["MAX_VALUE"].ToString(), true);
         form.AddNumeric(GetLocalString("Interval"), Math.Abs(interval), true);
         form.AddLabel(GetLocalString("Last Number"), di["LAST_NUMBER"].ToString());
         form.AddCheckbox(GetLocalString("Cycle Values"), di["CYCLE_FLAG"].ToString() == "Y");
         form.AddCheckbox(GetLocalString("Order Values"), di["ORDER_FLAG"].ToString() == "Y");
         // A cache size of 20 selects Default, 0 selects No Cache, and any other value, such as
         // 50, selects the size option with the number shown in the field below.
         form.AddSelect(GetLocalString("Cache"), new String[]{
                                                               GetLocalString("Default"),
                                                               GetLocalString("No Cache"),
                                                               GetLocalString("CacheBySize")
                                                             }, null, csize == 20 ? 0 : (csize == 0 ? 1 : 2));
         form.AddNumeric(GetLocalString("Cache Size Values"), csize, false);
         form.AddPost(GetLocalString("Remove"), CreateUrl(new MobileAdminCommand(RemoveSequence), "dsn", dsn, "schema", schema, "sequence", sequence), "command=remove", GetLocalString("Confirm Remove", sequence), null, GetLocalString("Removing", sequence));

         form.AddSubmit(GetLocalString("Apply"), CreateUrl(new MobileAdminCommand(ApplySequence), "dsn", dsn, "schema", schema, "sequence", sequence), GetLocalString("Applying Sequence"));
         form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySequences), "dsn", dsn, "schema", schema));
         return form;
      }

      /// <summary>
      /// Builds one ALTER SEQUENCE statement; INCREMENT BY, MAXVALUE and MINVALUE are added only
      /// when they differ from the stored values, while cycle, cache and order are always restated.
      /// </summary>
      private MobileAdminDocument ApplySequence()
      {
         string schema = Request.QueryString["schema"];
         string sequence = Request.QueryString["sequence"];
         OracleDataReader di = ExecuteQueryReader("select * from DBA_SEQUENCES where SEQUENCE_OWNER='" + EscapeLiteral(schema) + "' and SEQUENCE_NAME='" + EscapeLiteral(sequence) + "'");
         di.Read();
         string sql = "ALTER SEQUENCE " + QuoteIdentifier(schema) + "." + QuoteIdentifier(sequence);
         int interval = int.Parse(di["INCREMENT_BY"].ToString());
         // The Type value "+" or "-" is joined with the interval and parsed, so "-" and "5" give
         // -5 and "+" and "1" give 1.
         int select = int.Parse(Request.Form[GetLocalString("Type")] + Request.Form[GetLocalString("Interval")]);  
         if(interval != select)
            sql += " INCREMENT BY " + select;
         // MAXVALUE and MINVALUE are compared as text, so the posted value must match the stored
         // digits exactly to count as unchanged.
         if(di["MAX_VALUE"].ToString() != Request.Form[GetLocalString("Maximum")])
            sql += " MAXVALUE " + Request.Form[GetLocalString("Maximum")];
         if(di["MIN_VALUE"].ToString() != Request.Form[GetLocalString("Minimum")])
            sql += " MINVALUE " + Request.Form[GetLocalString("Minimum")];
         if(Request.Form[GetLocalString("Cycle Values")] == "true")
            sql += " CYCLE";
         else
            sql += " NOCYCLE";
         // Default posts the localized Default text and becomes CACHE 20, the value
         // DisplaySequence treats as Default; the size option uses the number from Cache Size
         // Values.
         if(Request.Form[GetLocalString("Cache")] == GetLocalString("Default"))
            sql += " CACHE 20";
         else if(Request.Form[GetLocalString("Cache")] == GetLocalString("No Cache"))
            sql += " NOCACHE";
         else
         {
            string cksize = Request.Form[GetLocalString("Cache Size Values")];
            sql += " CACHE " + cksize;
         }
         if(Request.Form[GetLocalString("Order Values")] == "true")
            sql += " ORDER";
         else
            sql += " NOORDER";
         ExecuteNonQuery(sql);

         XmlPopup popup = new XmlPopup(GetLocalString("Sequence Applied"), CreateUrl(new MobileAdminCommand(DisplaySequence), "dsn", dsn, "schema", schema, "sequence", sequence));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySequence), "dsn", dsn, "schema", schema, "sequence", sequence));
         return popup;
      }

      private MobileAdminDocument RemoveSequence()
      {
         string schema = Request.QueryString["schema"];
         string sequence = Request.QueryString["sequence"];
         ExecuteNonQuery("DROP SEQUENCE " + QuoteIdentifier(schema) + "." + QuoteIdentifier(sequence));

         XmlPopup popup = new XmlPopup(GetLocalString("Removed", sequence), CreateUrl(new MobileAdminCommand(DisplaySequences), "dsn", dsn, "schema", schema));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySequence), "dsn", dsn, "schema", schema, "sequence", sequence));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySequences), "dsn", dsn, "schema", schema));
         return popup;
      }

      /// <summary>
      /// Create form for a sequence with preset values: ascending, minimum 1, maximum 100000000,
      /// interval 1, start 1, default cache of 20.
      /// </summary>
      private MobileAdminDocument DisplayCreateSequence()
      {
         string schema = Request.QueryString["schema"];
         XmlForm resultGrid = new XmlForm(GetLocalString("Create Sequence Title"), "ora_seq.png");
         resultGrid.AddTextfield(GetLocalString("Name"), "", true);
         resultGrid.AddLabel(GetLocalString("Schema Label"), schema);
         resultGrid.AddSelect(GetLocalString("Type"), new String[]{
                                                                    GetLocalString("Ascending"),
                                                                    GetLocalString("Descending")
                                                                  }, new String[]{
                                                                                    "+",
                                                                                    "-"
                                                                                 }, 0);
         resultGrid.AddNumeric(GetLocalString("Minimum"), 1, true);
         resultGrid.AddNumeric(GetLocalString("Maximum"), 100000000, true);
         resultGrid.AddNumeric(GetLocalString("Interval"), 1, true);
         resultGrid.AddNumeric(GetLocalString("Initial"), 1, true);
         resultGrid.AddCheckbox(GetLocalString("Cycle Values"), false);
         resultGrid.AddCheckbox(GetLocalString("Order Values"), false);
         resultGrid.AddSelect(GetLocalString("Cache"), new String[]{
                                                                     GetLocalString("Default"),
                                                                     GetLocalString("No Cache"),
                                                                     GetLocalString("CacheBySize")
                                                                   }, null, 0);
         resultGrid.AddNumeric(GetLocalString("Cache Size Values"), 20, false);
         resultGrid.AddSubmit(GetLocalString("Create"), CreateUrl(new MobileAdminCommand(CreateSequence), "dsn", dsn, "schema", schema), GetLocalString("Creating Sequence"));
         resultGrid.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(DisplaySequences), "dsn", dsn, "schema", schema));
         return resultGrid;
      }

      /// <summary>
      /// Creates a sequence with every option spelled out, for example CREATE SEQUENCE "HR"."SEQ1"
      /// INCREMENT BY +1 START WITH 1 MAXVALUE 100000000 MINVALUE 1 NOCYCLE CACHE 20 NOORDER.
      /// </summary>
      private MobileAdminDocument CreateSequence()
      {
         string schema = Request.QueryString["schema"];
         string con = Request.Form[GetLocalString("Name")];
         string sql;

         sql = "CREATE SEQUENCE " + QuoteIdentifier(schema) + "." + QuoteIdentifier(con);
         sql += " INCREMENT BY " + Request.Form[GetLocalString("Type")] + Request.Form[GetLocalString("Interval")] + "";
         sql += " START WITH " + Request.Form[GetLocalString("Initial")];
         sql += " MAXVALUE " + Request.Form[GetLocalString("Maximum")];
         sql += " MINVALUE " + Request.Form[GetLocalString("Minimum")];
         if(Request.Form[GetLocalString("Cycle Values")] == "true")
            sql += " CYCLE";
         else
            sql += " NOCYCLE";
         if(Request.Form[GetLocalString("Cache")] == GetLocalString("Default"))
            sql += " CACHE 20";
         else if(Request.Form[GetLocalString("Cache")] == GetLocalString("No Cache"))
            sql += " NOCACHE";
         else
         {
            string cksize = Request.Form[GetLocalString("Cache Size Values")];
            sql += " CACHE " + cksize;
         }
         if(Request.Form[GetLocalString("Order Values")] == "true")
            sql += " ORDER";
         else
            sql += " NOORDER";
         ExecuteNonQuery(sql);
         
         XmlPopup popup = new XmlPopup(GetLocalString("Sequence Created"), CreateUrl(new MobileAdminCommand(DisplaySequences), "dsn", dsn, "schema", schema));
         popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplaySequences), "dsn", dsn, "schema", schema));
         return popup;
      }

      #endregion

      #region Common Functionality

      /// <summary>
      /// Doubles each single quote so a value fits inside a quoted SQL literal: it's becomes it''s;
      /// null stays null.
      /// </summary>
      private static string EscapeLiteral(string value)
      {
         return value == null ? null : value.Replace("'", "''");
      }

      /// <summary>
      /// Wraps a name in double quotes, which makes Oracle match it case-sensitively: hr becomes
      /// "hr", a different name from HR. A name containing a double quote throws ArgumentException
      /// instead.
      /// </summary>
      private static string QuoteIdentifier(string name)
      {
         if(name != null && name.IndexOf('"') != -1)
            throw new ArgumentException("Invalid name: " + name);
         return "\"" + name + "\"";
      }

      /// <summary>
      /// Accepts a privilege name only if system_privilege_map has a row with exactly that text and
      /// returns the stored spelling; the match is case-sensitive, so "create session" finds no row
      /// and throws ArgumentException.
      /// </summary>
      private string GetSystemPrivilege(string name)
      {
         DataTable dt = ExecuteQuery("select NAME from system_privilege_map where NAME = '" + EscapeLiteral(name) + "'");
         if(dt.Rows.Count == 0)
            throw new ArgumentException("Unknown system privilege: " + name);
         return dt.Rows[0]["NAME"].ToString();
      }

      /// <summary>
      /// Extracts the user name between ";User ID=" (9 characters) and ";Password=" from the stored
      /// connection string: for "...;User ID=ADMIN;Password=pw;..." the offset lands on ADMIN and
      /// the length reaches the next marker, giving "ADMIN".
      /// </summary>
      private string GetUsername()
      {
         string connectionString = GetConnectionString();
         string result = connectionString;
         int offset = connectionString.IndexOf(";User ID=") + 9;
         int len = offset;

         connectionString = result.Substring(offset, connectionString.IndexOf(";Password=")-len);
         return connectionString;
      }

      /// <summary>
      /// Returns the stored connection string and writes it to the audit log cut before
      /// ";Password=", so the log shows server, SID and user but neither the password nor the parts
      /// that follow it.
      /// </summary>
      private string GetConnectionString()
      {
         string connectionString = CurrentUserInfo.GetProperty(ServerName, "OracleCredentials-" + dsn, true);
         string auditInfo = connectionString;
         int passwordPos = (auditInfo == null) ? -1 : auditInfo.IndexOf(";Password=");
         if(passwordPos != -1)
            auditInfo = auditInfo.Substring(0, passwordPos);
         LogAudit(auditInfo, MobileAdminSettings.LogLevelEnum.Verbose);
         return connectionString;
      }

      /// <summary>
      /// A new connection is built from the stored credentials only when none exists or the
      /// previous one is no longer open, so all queries in one dispatch share a single open
      /// connection.
      /// </summary>
      private void OpenConnection()
      {
         if(connection == null || connection.State != System.Data.ConnectionState.Open)
         {
            connection = new OracleConnection(GetConnectionString());
            connection.Open();
         }
      }

      /// <summary>
      /// Returns an open reader on the shared connection; callers read it themselves, and some
      /// close one reader before running the next query on the same connection.
      /// </summary>
      private OracleDataReader ExecuteQueryReader(string sql)
      {
         LogAudit(sql, MobileAdminSettings.LogLevelEnum.Verbose);

         OpenConnection();

         OracleCommand comm = new OracleCommand(sql, connection);
         return comm.ExecuteReader();
      }

      /// <summary>
      /// Fill loads the result rows into the table before it is returned, so callers can index rows
      /// by position and check Rows.Count.
      /// </summary>
      private OracleDataTable ExecuteQuery(string sql)
      {
         LogAudit(sql, MobileAdminSettings.LogLevelEnum.Verbose);

         OpenConnection();
               
         OracleDataTable dt = new OracleDataTable(sql, connection);
         dt.Fill();
         return dt;
      }

      /// <summary>
      /// Logs and runs a statement that returns no rows; the affected-row count it returns is not
      /// used by any caller here.
      /// </summary>
      private int ExecuteNonQuery(string sql)
      {
         LogAudit(sql, MobileAdminSettings.LogLevelEnum.Verbose);
	 
         OpenConnection();
	 
         OracleCommand comm = new OracleCommand(sql, connection);
         return comm.ExecuteNonQuery();
      }
      #endregion
   }
}
