/*
 * Serves mobile admin pages for a backup server by reading its job database over SqlClient and by
 * running bemcmd.exe. Each Display method builds an XmlList, XmlForm or XmlText page, and each Do
 * method runs one bemcmd action and returns a popup. Navigation state travels in query-string
 * values such as ids, names, the history filter "f" and the back marker "b", which every page
 * copies into its links and Back target. doQuery and doParamQuery open a new connection for each
 * query, record it in openConnections and hand back an open reader, and DispatchMethod closes all
 * of them after the page method returns or fails. RunBEMCMD leaves its raw and parsed output in
 * shared fields, so a page must read those fields before its next RunBEMCMD call.
 */
using System;
using System.Xml;
using System.IO;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Management;
using System.ComponentModel;
using System.Reflection;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Resources;
using System.Security.Principal;
using System.Web.Caching;
using System.Runtime.InteropServices;
using System.Timers;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Quamelor.MobileAdmin {
	/// <summary>
	/// Members used here without a declaration in this class, such as Request, Response, CreateUrl,
	/// GetLocalString, CurrentUserInfo, ServerName and runProgram, come from WMIPage or its base
	/// types.
	/// </summary>
	public class BackupExec : Quamelor.MobileAdmin.WMIPage {
		#region Private Variable Declaration Section
		
		/// <summary>
		/// Key/value view of the last bemcmd output, rebuilt on every RunBEMCMD call. A key that
		/// appears on several lines keeps all its values, and Get returns them joined with commas,
		/// which is why DisplayJobSetupSelLists and DisplayJobSetupPropSelsList split the results
		/// on commas.
		/// </summary>
		private NameValueCollection cmdResponseNV = new NameValueCollection();
		/// <summary>
		/// Used with a split count of 2 so a line breaks only at its first colon; a value that
		/// itself holds colons, such as a clock time, stays in one piece.
		/// </summary>
		private char[] colonSep= ":".ToCharArray();

		/// <summary>
		/// Return code of the last RunBEMCMD call; every caller in this class treats "1" as success
		/// and any other text, including "-1", as failure.
		/// </summary>
		private string returnCode;
		/// <summary>
		/// Raw text of the last bemcmd run. Several pages show it unchanged as the body of an
		/// XmlText, so it must be read before another RunBEMCMD call replaces it.
		/// </summary>
		private string cmdResponseStr;
		/// <summary>
		/// Output lines split on both CR and LF, so each CRLF ending leaves an empty entry between
		/// two real lines.
		/// </summary>
		private string[] cmdResponseStrA;
		/// <summary>
		/// Cache behind localDir; null means the WMI lookup has not yet run for this instance.
		/// </summary>
		private string _localDir= null;

		/// <summary>
		/// Every connection opened by doQuery; the readers handed to page methods depend on these
		/// staying open until the finally block of DispatchMethod.
		/// </summary>
		private List<SqlConnection> openConnections = new List<SqlConnection>();
		#endregion
				
		/// <summary>
		/// Folder of the service executable, used as the working directory for bemcmd.exe. It reads
		/// PathName of the Win32_Service named BackupExecRPCService, removes one leading and one
		/// trailing double quote, and keeps the text up to and including the last backslash; for
		/// example "C:\Apps\svc.exe" in quotes becomes C:\Apps\. The result is cached after the
		/// first read.
		/// </summary>
		private string localDir {
			get {
				if (_localDir == null){
					ManagementObject ps = GetManagementObject ("select * from Win32_Service where Name = 'BackupExecRPCService'");
					String envPath= null;
					envPath = (String) ps["PathName"];
					
					if (envPath.StartsWith("\"")) {
						envPath = envPath.Substring(1);
					}
					
					if (envPath.EndsWith("\"")) {
						envPath = envPath.Substring(0,envPath.Length-1);
					}

					_localDir= envPath.Substring(0,envPath.LastIndexOf('\\') + 1);
				}
				return _localDir;
			}
		}

		/// <summary>
		/// Wraps the base dispatch so failures become popups. A SqlException, thrown directly or
		/// carried as InnerException, shows its message; any other exception whose text mentions
		/// MDAC shows a popup pointing to the service home page; an InvalidOperationException,
		/// direct or inner, shows a generic popup and is logged at debug level; everything else is
		/// rethrown.
		/// </summary>
		protected override void DispatchMethod() {
			try {
				base.DispatchMethod();
			}
			catch (Exception e){
				
				SqlException se = null;

				if (e is SqlException){
					se = (SqlException) e;
				}
				else if (e.InnerException is SqlException){
					se = (SqlException) e.InnerException;
				}
				
				// Set before the branches run, so every error path, including the rethrow, leaves
				// status 400 on the response.
				Response.StatusCode= 400;
				
				if (se != null) {
					XmlPopup error = new XmlPopup(GetLocalString("Error"), se.Message, null);
					error.WriteResponse(Response);
				}
				else if (e.ToString().IndexOf("MDAC") >= 0 ) {
					XmlPopup popup = new XmlPopup(GetLocalString("MDACRequired"),CreateUrl(DisplayServiceHomePage));
					popup.WriteResponse(Response);
				}
				else if (e is InvalidOperationException || e.InnerException is InvalidOperationException){
					XmlPopup popup = new XmlPopup("Invalid Operation Exception",CreateUrl(DisplayServiceHomePage));
					popup.WriteResponse(Response);
					LogAudit("Invalid Operation Exception " + e.ToString(), MobileAdminSettings.LogLevelEnum.Debug);
				}
				else {
					throw e;
				}
			}
			finally {
				// Every connection opened by doQuery during the request is closed here.
				foreach (SqlConnection openConnection in openConnections) {
					// Connections whose Open call failed inside doQuery are still in the list but
					// not open, so the state test skips them.
					if (openConnection.State== System.Data.ConnectionState.Open){
						openConnection.Close();
					}
				}
				// Emptied after closing so that a later dispatch on this instance starts with no
				// connections to close.
				openConnections.Clear();
			}
		}
		
		/// <summary>
		/// Decides which Jobs rows count as current for DisplayJobMonitor and DisplayCurrent. Codes
		/// 1, 2, 3, 6, 13, 19 and 21, which JobStatus names Canceled, Completed, Exceptions,
		/// Failed, Recovered, Successful and Threshold Auto Abort, return false; every other value,
		/// including unknown codes and empty text, returns true.
		/// </summary>
		protected bool JobIsCurrent(string jobStatus){
			switch (jobStatus){
			    case "1" :
				case "2" :
				case "3" :
				case "6" :
				case "13" :
				case "19" : 
				case "21" :
					return false;
				default :
					return true;
			}
		}
		
		/// <summary>
		/// Turns either a numeric status code or its English name into the English name, so callers
		/// can pass a database value or a filter value from the query string. For example "6" and
		/// "Failed" both give "Failed", and "l24" gives "Last 24 Hours". Anything unmatched, such
		/// as "8", "14" or null, comes back unchanged. The English result is later compared with
		/// literals such as "Failed", so localization must be applied by the caller.
		/// </summary>
		protected string JobStatus(string filter){

			switch (filter){
				case "All":
				case "0":
					return "All";
				case "Canceled":
				case "1":
					return "Canceled";
				case "Completed":
				case "2":
					return "Completed";
				case "Exceptions":
				case "3":
					return "Exceptions";
				case "Dispatched":
				case "4":
					return "Dispatched";
				case "Hold":
				case "5":
					return "Hold";
				case "Failed":
				case "6":
					return "Failed";
				case "Invalid Schedule":
				case "7":
					return "Invalid Schedule";
				case "10":
				case "Not In Window":
					return "Not In Window";
				case "Ready But Paused":
				case "11":
					return "Ready But Paused";
				case "Pending":
				case "12":
					return "Pending";
				case "Recovered":
				case "13":
					return "Recovered";
				case "Resumed":
				case "15":
					return "Resumed";
				case "Active":
				case "16":
					return "Active";
				case "Ready":
				case "17":
					return "Ready";
				case "Scheduled":
				case "18":
					return "Scheduled";
				case "19":
				case "Successful":
					return "Successful";
				case "Superceded":
				case "20":
					return "Superceded";
				case "Threshold Auto Abort":
				case "21":
					return "Threshold Auto Abort";
				case "To Be Scheduled":
				case "22":
					return "To Be Scheduled";
				case "Linked Job":
				case "23":
					return "Linked Job";
				case "Last 24 Hours":
				case "l24":
					return "Last 24 Hours";
				case "Last 7 Days":
				case "l7":
					return "Last 7 Days";
				default:
					return filter;
			}
		}

		/// <summary>
		/// Maps TaskTypeID and JobType codes to English names; for example "600" gives "Restore".
		/// DisplayJobSetupProp and DisJobHisJobProps compare these results with "Backup" and
		/// "Restore", so the names must stay unlocalized here. Unknown codes, and the empty string,
		/// come back unchanged.
		/// </summary>
		protected string JobType(string typeNum){
			switch (typeNum){
				case "200":
					return "Backup";
				case "400":
					return "Catalog";
				case "600":
					return "Restore";
				case "700":
					return "Test Run";
				case "800":
					return "Utility";
				default :
					return typeNum;
			}
		}
		
		/// <summary>
		/// Only DeviceState "3" and "1" get localized words; any other state is shown as its raw
		/// value.
		/// </summary>
		protected string DeviceStatus(string status){
			switch (status){
				case "3": 
					return GetLocalString("Online");
				case "1": 
					return GetLocalString("Offline");
				default:
					return status;
			}
		}

		/// <summary>
		/// Picks a list icon from either a status name or a numeric code. Failed and Canceled share
		/// one image, and any value not listed, including unmapped codes, gets warn.png.
		/// </summary>
		protected string JobStatusImage(string jobStatus){

			switch (jobStatus){
				case "Active":
				case "16" :
					return "beja.png";
				case "Failed":
				case "6" :
					return "bejf.png";
				case "Canceled":
				case "1" :
					return "bejf.png";
				case "Successful":
				case "19" :
					return "bejok.png";
				case "Hold":
				case "5":
					return "bejh.png";
				case "Scheduled":
				case "18":
					return "bejs.png";
				case "Exceptions":
				case "3" :
					return "bee.png";
				default :
					return "warn.png";
			}
		}
		
		#region Database Access Methods
		
		/// <summary>
		/// Host for the database connection. The first read loads the BackupExecDataBaseHostName
		/// property into _databaseHostName; if that value is null or empty, that call returns
		/// ServerName. GetConnectionString uses it only when the SQLServerAddress setting is null.
		/// </summary>
		private string databaseHostName {
			get{
				if (_databaseHostName == null){
					_databaseHostName = CurrentUserInfo.GetProperty(ServerName,"BackupExecDataBaseHostName", false);
					if (_databaseHostName == null || _databaseHostName == ""){
						return ServerName;
					}
				}
				return _databaseHostName;

			}
			set
			{
				_databaseHostName=value;
			}
		}
		
		private string _databaseHostName = null;
		
		/// <summary>
		/// Database name from the BackupExecDataBaseName property; when the first read finds it
		/// null or empty the property returns null, and GetConnectionString then leaves out the
		/// Database clause.
		/// </summary>
		private string databaseName {
			get {
				if (_databaseName == null){
					_databaseName = CurrentUserInfo.GetProperty(ServerName,"BackupExecDataBaseName", false);
					if (_databaseName == null || _databaseName == ""){
						return null;
					}
				}
				return _databaseName;
			}
			set {
				_databaseName = value;
			}
		}
		
		private string _databaseName = null;
		
		/// <summary>
		/// Instance name from the BackupExecDataBaseInstanceName property. An empty stored value is
		/// reported as null on every read: by the inner check the first time and by the final check
		/// once "" has been cached. A null instance means the server address has no "\instance"
		/// part.
		/// </summary>
		private string instanceName {
			get {
				if (_instanceName == null){
					_instanceName = CurrentUserInfo.GetProperty(ServerName,"BackupExecDataBaseInstanceName", false);
					if (_instanceName == null || _instanceName == ""){
						return null;
					}
				}
				return _instanceName == "" ? null : _instanceName;
			}
			set {
				_instanceName = value;
			}
		}

		private string _instanceName = null;
		
		/// <summary>
		/// Looks the column up by name and delegates to the index overload; an unknown column name
		/// also yields 0 instead of an exception.
		/// </summary>
		protected int GetSqlInt(SqlDataReader reader, string colName){
			try {
				return GetSqlInt(reader, reader.GetOrdinal(colName));
			}
			catch{
				return 0;
			}
		}
		
		/// <summary>
		/// Returns 0 whenever GetInt32 fails, for example on a NULL value, a column of another
		/// type, or a reader with no current row. The drive pages rely on this so a missing counter
		/// becomes 0 in their subtractions, and DisplayRoboticLibrary relies on it when the Changer
		/// row is missing.
		/// </summary>
		protected int GetSqlInt(SqlDataReader reader, int colNum){
			try {
				return reader.GetInt32(colNum);
			}
			catch{
				return 0;
			}
		}
		
		/// <summary>
		/// Builds the SqlClient connection string for one database and instance. A stored
		/// "MSSQLCredentials$" property for the instance, in "user:password" form, selects SQL
		/// authentication; when it is absent, integrated Windows security is used. The Server value
		/// is host, then "\instance" when an instance is given, then the port part. The string is
		/// logged at debug level with the password replaced by asterisks.
		/// </summary>
		private string GetConnectionString (string databaseName, string instanceName) {
			
			string userPass= CurrentUserInfo.GetProperty(ServerName, "MSSQLCredentials$" + instanceName, true);
			string connectionString= null;
			// The SQLServerAddress setting ("host[,port]"), where set, is reached in place of the database
			// host; the instance name goes before the port.
			string address = MobileAdminSettings.Instance.SQLServerAddress ?? this.databaseHostName;
			// Example: an address of "db01,1433" gives host "db01" and port ",1433", so with
			// instance BKUPEXEC the Server value becomes db01\BKUPEXEC,1433. With no comma, the
			// port part is empty.
			string databaseHostName = address.Split(',')[0];
			string port = address.IndexOf(',') > 0 ? address.Substring(address.IndexOf(',')) : "";
			
			if (userPass == null){
				connectionString= "Application Name=Quamelor Mobile Admin;" +
					"Integrated Security=SSPI;" +
					"Server=\"" + databaseHostName + (instanceName== null?"":"\\" + instanceName) + port + "\"" 
					;
			}
			else {
				// The name ends at the first colon, and the split with count 2 keeps any later
				// colons in the password; "sa:pa:ss" gives user "sa" and password "pa:ss".
				string userName= userPass.Split(':')[0];
				string password= userPass.Split(colonSep, 2)[1];
				connectionString= "Application Name=Quamelor Mobile Admin;" +
					"Server=\"" + databaseHostName + (instanceName== null?"":"\\" + instanceName) + port +
					"\";User ID=\"" + userName + "\";" +
					"Password=\"" + password + "\"";
			}
			
			// A null database name leaves the Database clause out, so the connection uses the
			// login's default database.
			if (databaseName != null) { 
				connectionString= connectionString + ";Database=\"" + databaseName +"\"" ;
			}
			// Only the quoted Password value is masked; the user name and server still appear in
			// the log.
			LogAudit("connectionString:'" + Regex.Replace(connectionString, "Password=\"[^\"]*\"", "Password=\"****\"") + "'", MobileAdminSettings.LogLevelEnum.Debug);
			
			return connectionString;
		}
		/// <summary>
		/// Uses the configured database and instance; the home page calls the four-argument
		/// overload directly when it needs to try without an instance.
		/// </summary>
		private SqlDataReader doQuery(string strQuery){
			return doQuery(strQuery, databaseName, instanceName);
		}
		
		private SqlDataReader doParamQuery(string strQuery, params object[] values){
			return doQuery(strQuery, databaseName, instanceName, values);
		}
		
		/// <summary>
		/// Opens a new connection for every call and returns its reader still open, so callers can
		/// read several result sets at the same time, one inside another. Nothing here closes the
		/// connection; it is recorded in openConnections and closed in DispatchMethod. Rows are
		/// only reported in the debug log.
		/// </summary>
		private SqlDataReader doQuery (string strQuery, string databaseName, string instanceName, params object[] values) {
			LogAudit(String.Format("doQuery({0},{1},{2})",strQuery,databaseName,instanceName), MobileAdminSettings.LogLevelEnum.Debug);

			//connect to SQL Server Database		
			SqlConnection connection = new SqlConnection(GetConnectionString(databaseName, instanceName));
			// Recorded before Open so that a connection whose Open throws is still tracked by
			// DispatchMethod.
			openConnections.Add(connection);

			//setup and query database
			SqlCommand objQuery = new SqlCommand(strQuery);
			objQuery.Connection =connection;
			for (int i = 0; i < values.Length; i++) {
				// A null value is sent as an empty string instead of a database NULL, so a missing
				// query-string id matches rows with an empty key rather than none.
				objQuery.Parameters.AddWithValue("@p" + i, values[i] == null ? (object)"" : values[i]);
			}

			//open database
			connection.Open();	
			
			SqlDataReader reader = objQuery.ExecuteReader ();
			if(reader.HasRows)
			{
				LogAudit("doQuery result has rows",MobileAdminSettings.LogLevelEnum.Debug);
			}
			else
			{
				LogAudit("doQuery result has no rows",MobileAdminSettings.LogLevelEnum.Debug);
			}			
			
			return reader;
		}
		
		#endregion
				
		#region Run Backup Exec Administrative CLI methods
		
			/// <summary>
			/// Keeps only ASCII letters, digits and hyphens before a value is placed on the bemcmd
			/// command line; "{ab-12}" becomes "ab-12", so callers add their own braces around ids.
			/// A null value stays null.
			/// </summary>
			private static string PlainArg(string value) {
				return value == null ? null : Regex.Replace(value, "[^A-Za-z0-9-]", "");
			}
			/// <summary>
			/// Returns "" for a key missing from the last bemcmd output, so page labels and the
			/// Trim and Split calls that follow never see null.
			/// </summary>
			private string cmdResponseNVGet(string name) {
				string ret= cmdResponseNV.Get(name);
				if (ret==null) {
					ret = "";
				}
				return ret;
			}
			/// <summary>
			/// Runs bemcmd.exe with the given arguments in localDir and stores the raw output, its
			/// lines and its key/value pairs in the shared fields. Stored credentials, when a user
			/// name is set, are added as -n and -p options in front of the arguments. Returns the
			/// trimmed "RETURN VALUE" entry, which callers compare with "1".
			/// </summary>
			private string RunBEMCMD (string args) {

				string Password = CurrentUserInfo.GetProperty(ServerName, "BackupExecPassword", true);
				string Username = CurrentUserInfo.GetProperty(ServerName, "BackupExecUsername", true);
				string RemoteServer = CurrentUserInfo.GetProperty(ServerName, "BackupExecRemoteServer", true);

				if (Username != null && Username != "" ) {
					cmdResponseStr = runProgram("bemcmd.exe -n" + Username + " -p" + Password + " " + args, localDir, true);
				}
				else {
					cmdResponseStr = runProgram("bemcmd.exe " + args, localDir,true);
				}

				// CRLF output yields empty entries between lines; these lack a colon and are
				// skipped by the parse loop below.
				cmdResponseStrA = cmdResponseStr.Split('\n','\r');
				cmdResponseNV.Clear();

				// Each line is split at its first colon into a trimmed key and value; "RETURN
				// VALUE: 1" adds key "RETURN VALUE" with value "1".
				for (int i = 0; i < cmdResponseStrA.Length ; i++) {
					try {
						cmdResponseNV.Add(cmdResponseStrA[i].Split(colonSep,2)[0].Trim(),
							cmdResponseStrA[i].Split(colonSep,2)[1].Trim());
					}
					catch (Exception ex) {
						// A line without a colon gives a one-element array, and reading index 1
						// throws IndexOutOfRangeException; only that exception is ignored, so such
						// lines are skipped while any other failure still propagates.
						if (!(ex is IndexOutOfRangeException)) {
							throw ex;
						}
					}
				}
				
				try {
					returnCode = cmdResponseNV.Get("RETURN VALUE").Trim();
				}
				catch (Exception ex) {
					if (ex is NullReferenceException) {
						// Reached when the key is missing from the collection, because Get
						// returned null and Trim threw. The fallback takes the rest of the raw
						// output after the first "RETURN VALUE:", or "-1" when that text does not
						// occur.
						int rvIndex = cmdResponseStr.IndexOf("RETURN VALUE:");
						returnCode = rvIndex >= 0 ? cmdResponseStr.Substring(rvIndex + "RETURN VALUE:".Length).Trim() : "-1";
					}
					else {
						returnCode = "-1"; //no value returned from be, these should probably be logged
					}
				}

				return returnCode;
			}
		#endregion
		
		#region Mobile Admin user interface methods
		
		/// <summary>
		/// Entry page. It seeds default database settings when none are stored, proves the database
		/// can be reached with a probe query, and then offers the sections of the service. When
		/// both probe forms fail it returns a popup leading to the host-name form instead of the
		/// menu.
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage() {

			string db= CurrentUserInfo.GetProperty (ServerName, "BackupExecDataBaseName", false);
			if (db == null || db == "") {
				// Both defaults are written together, only when the stored database name reads
				// back null or empty, and saved at once so the lazy properties below pick them up.
				CurrentUserInfo.SetProperty (ServerName, "BackupExecDataBaseName", "BEDB", false);
				CurrentUserInfo.SetProperty (ServerName, "BackupExecDataBaseInstanceName", "BKUPEXEC", false);
				CurrentUserInfo.Save();
			}
			
			XmlList ret = new XmlList (GetLocalString("Backup Exec {0}", ServerName),
				"be.png");

			// The reader is only a probe and is not read; its connection is closed with the others
			// in DispatchMethod.
			try {
				doQuery("select CurrentStatus from Jobs");
			}
			catch (SqlException) {
				try {
					// Retries with no instance name, reaching the default instance on the same
					// host.
					doQuery("select CurrentStatus from Jobs", databaseName, null);
					// Storing an empty instance name makes instanceName return null from then on,
					// so later queries keep using the address that just worked.
					CurrentUserInfo.SetProperty (ServerName, "BackupExecDataBaseInstanceName", "", false);
					CurrentUserInfo.Save();
				}
				catch (SqlException) {
					XmlPopup pop = new XmlPopup (GetLocalString("Could not connect to Backup Exec Database on {0}", ServerName),
						CreateUrl(DisplayBESetDBHostName)); 
					// Set here because this failure is handled inside the method and never reaches
					// DispatchMethod's catch block.
					Response.StatusCode = 400;
					return pop;
				}
			}

			ret.AddItem (GetLocalString("Job Setup"),
				CreateUrl(DisplayJobSetup));			
			ret.AddItem(GetLocalString("Job Monitor"),
				CreateUrl(DisplayJobMonitor));
			ret.AddItem (GetLocalString("Active Alerts"),
				CreateUrl(DisplayAlerts));			
			ret.AddItem (GetLocalString("Devices"),
				CreateUrl(DisplayDevices));
			ret.AddItem (GetLocalString("Media"), 
				CreateUrl(DisplayMedia));

			ret.AddLink (GetLocalString("Services"),
				CreateUrl(DisplayServices));	

			ret.AddBack (GetLocalString("Back"),ServerHomePage);

			return ret;
		}
		 
		#region Media
		
		/// <summary>
		/// Lists every media set by name; each link carries both id and name so DisplayMediaSet can
		/// title its page and rebuild its own Back link. The "Offline Media" entry is always
		/// appended after the sets.
		/// </summary>
		protected MobileAdminDocument DisplayMedia() {
			XmlList ret = new XmlList (GetLocalString("Media {0}", ServerName),
				"beme.png");

			SqlDataReader reader = doQuery("select MediaSetID,MediaSetName from MediaSet");
			while (reader.Read()){
				ret.AddItem(reader.GetValue(1).ToString(),
					CreateUrl(DisplayMediaSet,
					"setId", reader.GetValue(0).ToString(),
					"setName", reader.GetValue(1).ToString()));
			}
			
			ret.AddItem (GetLocalString("Offline Media"), 
				CreateUrl(DisplayMediaOffLine));


			ret.AddBack (GetLocalString("Back"), ServiceHomePage);

			return ret;
		}

		
		/// <summary>
		/// Lists media whose LocationID is 0, the value the detail pages also test before showing a
		/// slot index. Each link carries the media id and label so DisplayOffLineMedia can query
		/// and title its page.
		/// </summary>
		protected MobileAdminDocument DisplayMediaOffLine() {
			SqlDataReader reader = doQuery("select MediaID,MediaLabel,MediaDescription from Media where LocationID=0");

			XmlList ret = new XmlList(GetLocalString("Offline"),
				"beme.png");			
			
			while (reader.Read()){
				ret.AddItem(reader.GetValue(reader.GetOrdinal("MediaLabel")).ToString() + " " +
					reader.GetValue(reader.GetOrdinal("MediaDescription")).ToString(),
					CreateUrl(DisplayOffLineMedia,
					"mId", reader.GetValue(reader.GetOrdinal("MediaID")).ToString(),
					"mLab", reader.GetValue(reader.GetOrdinal("MediaLabel")).ToString()));

			}

			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayMedia));

			return ret;
		}

		/// <summary>
		/// Detail form for one medium reached from the offline list. Labels come from column names
		/// through GetLocalString, so the column order of the select matters: 0 is MediaType, 1 and
		/// 2 are dates, then counters, and the last two are location columns read by name.
		/// </summary>
		protected MobileAdminDocument DisplayOffLineMedia () {

			string mediaLabel = Request.QueryString ["mLab"];
			string mediaId = Request.QueryString ["mId"];
			
			XmlForm ret = new XmlForm(GetLocalString("Media Label {0}", mediaLabel),
				"beme.png");
			
			SqlDataReader reader = doParamQuery ("select MediaType,CreationDateTime,ModifiedDateTime,TotalInUseHours,TotalCapacityBytes,RemainingCapacityBytes,TotalWriteBytes,TotalReadBytes,TotalSeekErrors,TotalWriteSoftErrors,TotalWriteHardErrors,TotalReadSoftErrors,TotalReadHardErrors,LocationID,LocationIndex from Media where MediaID=@p0", mediaId);

			if (reader.Read()){
				string mediaType= reader.GetValue(reader.GetOrdinal("MediaType")).ToString();
				// MediaType is replaced by the MediaLabelPrefix from the MediaLabel table; when no
				// prefix row exists the media type line is left out.
				SqlDataReader mlreader = doQuery("select MediaLabelPrefix from MediaLabel where MediaLabelKey=" + mediaType);
				if (mlreader.Read()){
					ret.AddLabel(GetLocalString(reader.GetName(0)), mlreader.GetValue(0).ToString());
				}

				ret.AddLabel(GetLocalString(reader.GetName(1)), reader.GetDateTime(1).ToLocalTime().ToString());
				ret.AddLabel(GetLocalString(reader.GetName(2)), reader.GetDateTime(2).ToLocalTime().ToString());
			
				// Skips the first three columns and the last two; with the 15 columns selected
				// above, i runs from 3 to 12, covering TotalInUseHours through TotalReadHardErrors
				// and leaving LocationID and LocationIndex to the location block.
				for (int i = 3 ; i < reader.FieldCount - 2 ; i++){
					ret.AddLabel(GetLocalString(reader.GetName(i)), reader.GetValue(i).ToString());
				}
				
				SqlDataReader locreader = doParamQuery("select DeviceName,DeviceDescription from Device where DeviceID=@p0", reader.GetValue(reader.GetOrdinal("LocationID")).ToString());

				if (locreader.Read()){
					ret.AddLabel(GetLocalString("Location "), locreader.GetValue(0).ToString() + " " + locreader.GetValue(1).ToString());
					// LocationIndex is stored from zero and shown from one, so index 0 appears as
					// 1; it is shown only when LocationID is not 0.
					if (reader.GetValue(reader.GetOrdinal("LocationID")).ToString() != "0"){
						ret.AddLabel(GetLocalString("Location Index"),(GetSqlInt(reader,"LocationIndex")+1).ToString());
					}
				}
			}
			
			ret.AddBack (GetLocalString("Back"),CreateUrl(DisplayMediaOffLine));

			return ret;

		}
		
		/// <summary>
		/// Lists the media in one set. The set id and name from the query string are passed on to
		/// every item link so DisplayMediaSetMediaLabel can return to this page.
		/// </summary>
		protected MobileAdminDocument DisplayMediaSet() {
			string setId = Request.QueryString["setId"];
			string setName = Request.QueryString["setName"];
			
			XmlList ret = new XmlList(GetLocalString("Media Set {0}",setName),
				false,
				Request,
				40,
				true,
				null,
				"beme.png");

			SqlDataReader reader = doParamQuery("select MediaLabel,MediaID,MediaDescription from Media where MediaSetID=@p0", setId);
			while (reader.Read()){
				ret.AddItem(reader.GetValue(0).ToString() + " " + reader.GetValue(2).ToString(),
					CreateUrl(DisplayMediaSetMediaLabel,
					"mId", reader.GetValue(1).ToString(),
					"mLab", reader.GetValue(0).ToString(),
					"setId", setId,
					"setName", setName));
			}
			
			ret.AddBack (GetLocalString("Back"),CreateUrl(DisplayMedia));
			
			return ret;
		}

		/// <summary>
		/// Detail form for one medium inside a set; same idea as DisplayOffLineMedia but with the
		/// location columns first. Column 2 is MediaType and 3 and 4 are dates, and every column
		/// from 5 to the end is shown as a counter.
		/// </summary>
		protected MobileAdminDocument DisplayMediaSetMediaLabel () {
			
			string mediaLabel = Request.QueryString ["mLab"];
			string mediaId = Request.QueryString ["mId"];
			
			XmlForm ret = new XmlForm(GetLocalString("Media Label {0}", mediaLabel),
				"beme.png");
			
			SqlDataReader reader = doParamQuery ("select LocationID,LocationIndex,MediaType,CreationDateTime,ModifiedDateTime,TotalInUseHours,TotalCapacityBytes,RemainingCapacityBytes,TotalWriteBytes,TotalReadBytes,TotalSeekErrors,TotalWriteSoftErrors,TotalWriteHardErrors,TotalReadSoftErrors,TotalReadHardErrors from Media where MediaID=@p0", mediaId);

			if (reader.Read()){
				SqlDataReader locreader = doParamQuery("select DeviceName,DeviceDescription from Device where DeviceID=@p0", reader.GetValue(reader.GetOrdinal("LocationID")).ToString());

				if (locreader.Read()){
					ret.AddLabel(GetLocalString("Location: "), locreader.GetValue(0).ToString() + " " + locreader.GetValue(1).ToString());
					if (reader.GetValue(reader.GetOrdinal("LocationID")).ToString() != "0"){
						ret.AddLabel(GetLocalString("Location Index: "),(GetSqlInt(reader,"LocationIndex")+1).ToString());
					}
				}
				else{
					// Shown when no Device row matches the media's LocationID.
					ret.AddLabel(GetLocalString("Location: "), GetLocalString("Offline"));
				}

				string mediaType= reader.GetValue(reader.GetOrdinal("MediaType")).ToString();
				SqlDataReader mlreader = doQuery("select MediaLabelPrefix from MediaLabel where MediaLabelKey=" + mediaType);
				if (mlreader.Read()){
					ret.AddLabel(GetLocalString(reader.GetName(2)), mlreader.GetValue(0).ToString());
				}
				

				ret.AddLabel(GetLocalString(reader.GetName(3)), reader.GetDateTime(3).ToLocalTime().ToString());
				ret.AddLabel(GetLocalString(reader.GetName(4)), reader.GetDateTime(4).ToLocalTime().ToString());
			
				// With the 15 selected columns this prints columns 5 to 14, TotalInUseHours
				// through TotalReadHardErrors.
				for (int i = 5 ; i < reader.FieldCount ; i++){
					ret.AddLabel(GetLocalString(reader.GetName(i)), reader.GetValue(i).ToString());
				}
			}
			
			// Rebuilt from the setId and setName this page received, so the set list reopens with
			// the same title.
			ret.AddBack (GetLocalString("Back"),CreateUrl(DisplayMediaSet,"setId", Request.QueryString["setId"], "setName", Request.QueryString["setName"] ));

			return ret;

		}

		#endregion
		
		#region Devices & Drives
		
		/// <summary>
		/// Static menu of the three device groups; it issues no queries.
		/// </summary>
		protected MobileAdminDocument DisplayDevices() {

			XmlList ret = new XmlList(GetLocalString("Devices"),
				"bede.png");
			
			ret.AddItem(GetLocalString("Stand-alone Drives"), 
				CreateUrl(DisplayDevicesDrives));

			ret.AddItem(GetLocalString("Robotic Libraries"), 
				CreateUrl(DisplayDevicesRoboticLibraries));
			
			ret.AddItem(GetLocalString("Backup-to-Disk Folders"), 
				CreateUrl(DisplayDevicesBtDDrive));
			
			ret.AddBack (GetLocalString("Back"), ServiceHomePage);
			
			return ret;
		}
		
		/// <summary>
		/// Lists devices whose DeviceType is 5. The DeviceID is passed as BtDId, which
		/// DisplayBtDFolder uses both as DeviceID and as BackupToDiskId.
		/// </summary>
		protected MobileAdminDocument DisplayDevicesBtDDrive() {

			XmlList ret = new XmlList(GetLocalString("Backup-to-Disk Folders"),
				"be.png");
			
			SqlDataReader reader = doQuery("select DeviceID,DeviceName from Device where DeviceType=5");
			
			while (reader.Read()){
				ret.AddItem(reader.GetValue(reader.GetOrdinal("DeviceName")).ToString(),
					CreateUrl(DisplayBtDFolder,"BtDId", reader.GetValue(reader.GetOrdinal("DeviceID")).ToString()),
					"bede.png");
			}
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayDevices));
			return ret;
		}

		/// <summary>
		/// Collects one folder's details from three tables, each keyed by the same id; any table
		/// without a matching row simply leaves out its labels.
		/// </summary>
		protected MobileAdminDocument DisplayBtDFolder() {
			
			string btdId = Request.QueryString["BtDId"];
			XmlForm ret = new XmlForm (GetLocalString("Backup-to-Disk Folder"),
				"bede.png");
			
			SqlDataReader reader = doParamQuery ("select DeviceName, DeviceDescription, DevicePrimaryInquiry, CreationDateTime from Device where DeviceID=@p0", btdId);
			if (reader.Read()){
				ret.AddLabel(GetLocalString("Device Name: "), reader.GetValue(reader.GetOrdinal("DeviceName")).ToString());
				ret.AddLabel(GetLocalString("Description: "), reader.GetValue(reader.GetOrdinal("DeviceDescription")).ToString() + " " + reader.GetValue(reader.GetOrdinal("DevicePrimaryInquiry")).ToString());
				ret.AddLabel(GetLocalString("CreationDateTime"), reader.GetDateTime(reader.GetOrdinal("CreationDateTime")).ToLocalTime().ToString());

			}
			
			SqlDataReader reader2 = doParamQuery ("select FolderPath from BackupToDiskFolder where BackupToDiskId =@p0", btdId);
			if (reader2.Read()){
				ret.AddLabel(GetLocalString("Location: "), reader2.GetValue(reader2.GetOrdinal("FolderPath")).ToString());
			}

			// The variable is reused; the previous reader is not closed, and its connection stays
			// tracked in openConnections.
			reader2 = doParamQuery ("select MaxFileMegabytes,MaxBackupSets from BackupToDisk where BackupToDiskId =@p0", btdId);
			if (reader2.Read()){
				ret.AddLabel(GetLocalString("Max File MBytes: "), GetSqlInt(reader2, "MaxFileMegabytes").ToString());            	  
				ret.AddLabel(GetLocalString("Max Backup Sets: "), GetSqlInt(reader2, "MaxBackupSets").ToString());            	  

			}
			
			ret.AddBack(GetLocalString("Back"), CreateUrl(DisplayDevicesBtDDrive));
			
			return ret;
		}

		/// <summary>
		/// Lists drives that are stand-alone. For each DriveID it looks up the Device row with the
		/// same id and DeviceParentID 0; drives with a parent device produce no row and are left
		/// out.
		/// </summary>
		protected MobileAdminDocument DisplayDevicesDrives() {
			XmlList ret = new XmlList(GetLocalString("Drives"),
				"bede.png");
			
			SqlDataReader reader = doQuery("select DriveID from Drive");
			while (reader.Read()){
				string driveId = reader.GetValue(0).ToString();
				SqlDataReader reader2 = doParamQuery("select DeviceName,DeviceDescription,DevicePrimaryInquiry,DeviceID from Device where DeviceID=@p0 and DeviceParentID=0", driveId);
				if (reader2.Read()){
					
					ret.AddItem(reader2.GetValue(0).ToString() + " " + reader2.GetValue(1).ToString()  + " " + reader2.GetValue(2).ToString() ,
						CreateUrl(DisplayDevicesDrive,
						"dId", reader2.GetValue(3).ToString(),
						"dN", reader2.GetValue(0).ToString()),
						"bede.png");
				}
			}
			
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayDevices));
			return ret;
		}

		/// <summary>
		/// Property form for a stand-alone drive with Inventory, Eject and Erase Media actions. The
		/// drive name from the query string is the only value passed to the action handlers.
		/// </summary>
		protected MobileAdminDocument DisplayDevicesDrive (){
			string driveId = Request.QueryString["dId"]; //DeviceID is driveId for Device level items.
			string driveName =Request.QueryString["dN"];
			
			XmlForm ret = new XmlForm(GetLocalString("Properties {0}",driveName),
				"bede.png");
			
			SqlDataReader reader = doParamQuery("select MediaType,DeviceState,MediaID from Device where DeviceID=@p0", driveId);
			if (reader.Read()){
				string mediaType = reader.GetValue(0).ToString();
				string devStatus = reader.GetValue(1).ToString();
				string mediaId = reader.GetValue(2).ToString();

				ret.AddLabel(GetLocalString("Status: "), DeviceStatus(devStatus));

				// The drive's current MediaID links to the Media table; no match shows "None" for
				// the label.
				SqlDataReader reader2b = doParamQuery("select MediaLabel,MediaDescription from Media where MediaID=@p0", mediaId);
				if (reader2b.Read()){
					ret.AddLabel(GetLocalString("Media Label: "), reader2b.GetValue(0).ToString() + " " + reader2b.GetValue(1).ToString());
				}
				else {
					ret.AddLabel(GetLocalString("Media Label: "), GetLocalString("None"));
				}
				
				SqlDataReader reader3 = doQuery("select MediaLabelPrefix from MediaLabel where MediaLabelKey=" + mediaType);
				if (reader3.Read()){
					ret.AddLabel(GetLocalString("Media Type:"), reader3.GetValue(0).ToString());
				}
				
				
				// Both queries read the same Drive row: reader2 gives lifetime totals and reader2c
				// gives the counter values stored at cleaning time. The summary block appears only
				// when both reads succeed, and reader2 is not read at all if reader2c finds no
				// row.
				SqlDataReader reader2 = doParamQuery("select TotalInUseHours,TotalSeekErrors,TotalWriteBytes,TotalWriteSoftErrors,TotalWriteHardErrors,TotalReadBytes,TotalReadSoftErrors,TotalReadHardErrors,CleaningDateTime from Drive where DriveID=@p0", driveId);
				SqlDataReader reader2c = doParamQuery ("select TotalInUseHours,CleaningSeekErrors,CleaningWriteBytes,CleaningWriteSoftErrors,CleaningWriteHardErrors,CleaningReadBytes,CleaningReadSoftErrors,CleaningReadHardErrors,CleaningDateTime from Drive where DriveID=@p0", driveId);
				if (reader2c.Read() && reader2.Read()){
					ret.AddLabel(GetLocalString("In Use Hours"), reader2c.GetValue(reader2c.GetOrdinal("TotalInUseHours")).ToString());
					ret.AddLabel(GetLocalString("Bytes Written"), reader2.GetValue(2).ToString());
					ret.AddLabel(GetLocalString("Bytes Read"), reader2.GetValue(5).ToString());
					
					ret.AddLabel(GetLocalString("Last Cleaning"),reader2.GetDateTime(8).ToLocalTime().ToString());
					ret.AddLabel(GetLocalString("Since Last Cleaning..."));
					// Each "since last cleaning" figure is total minus the value at cleaning;
					// TotalSeekErrors 12 and CleaningSeekErrors 9 show 3. A counter that GetSqlInt
					// cannot read counts as 0.
					ret.AddLabel(GetLocalString("Seek Errors"),(GetSqlInt(reader2,"TotalSeekErrors") - GetSqlInt(reader2c,"CleaningSeekErrors")).ToString());
					ret.AddLabel(GetLocalString("Soft Read Errors"),(GetSqlInt(reader2,"TotalReadSoftErrors") - GetSqlInt(reader2c,"CleaningReadSoftErrors")).ToString());
					ret.AddLabel(GetLocalString("Hard Read Errors"),(GetSqlInt(reader2,"TotalReadHardErrors") - GetSqlInt(reader2c,"CleaningReadHardErrors")).ToString());
					ret.AddLabel(GetLocalString("Soft Write Errors"),(GetSqlInt(reader2,"TotalWriteSoftErrors") - GetSqlInt(reader2c,"CleaningWriteSoftErrors")).ToString());
					ret.AddLabel(GetLocalString("Hard Write Errors"),(GetSqlInt(reader2,"TotalWriteHardErrors") - GetSqlInt(reader2c,"CleaningWriteHardErrors")).ToString());
				}				
			}

			// Each action posts to its handler with the drive name as "dn"; the confirm and
			// progress texts are localized.
			ret.AddPost(GetLocalString("Inventory"), CreateUrl (DoDeviceInventory, "dn", driveName),"command=inventory",GetLocalString("Confirm Create Inventory Job"),null, GetLocalString ("Starting Inventory Job"));
			ret.AddPost(GetLocalString("Eject"), CreateUrl (DoDeviceEject, "dn", driveName),"command=eject",GetLocalString("Confirm Create Eject Job"),null,GetLocalString ("Starting Eject Job"));
			ret.AddPost(GetLocalString("Erase Media"), CreateUrl (DoDriveEraseMedia, "dn", driveName),"command=eraseMedia",GetLocalString("Confirm Create Erase Media Job"),null,GetLocalString ("Starting Erase Media Job"));			

			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayDevicesDrives));

			return ret;
		}
		
		/// <summary>
		/// Drive action handlers share one pattern: the name from the query string goes through
		/// StripQuotes and into double quotes after -d, bemcmd runs with the listed options, and a
		/// return code of "1" selects the started message.
		/// </summary>
		protected MobileAdminDocument DoDeviceInventory () {
			string driveName = Request.QueryString ["dn"];
			string cmdResponse= RunBEMCMD("-o117 -d\"" + StripQuotes(driveName) + "\"");
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Inventory Job Started On {0}",driveName));
			}
			else{
				return new XmlPopup(GetLocalString ("Could Not Start Inventory Job On {0}",driveName));
			}
		}
		
		protected MobileAdminDocument DoDeviceEject () {
			string driveName = Request.QueryString ["dn"];
			string cmdResponse= RunBEMCMD("-o115 -d\"" + StripQuotes(driveName) + "\"");
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Eject Job Started On {0}",driveName));
			}
			else{
				return new XmlPopup(GetLocalString ("Could Not Start Eject Job On {0}",driveName));
			}
		}
		
		protected MobileAdminDocument DoDriveEraseMedia () {
			string driveName = Request.QueryString ["dn"];
			string cmdResponse= RunBEMCMD("-o111 -e1 -d\"" + StripQuotes(driveName) + "\"");
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Erase Media Job Started on {0}",driveName));
			}
			else {
				return new XmlPopup(GetLocalString("Could Not Start Erase Media Job {0}",driveName));
			}
		}
		
		/// <summary>
		/// Lists robotic libraries from the Changer table, looking up each changer's device name
		/// and description. The name goes along as "dN" so the library page and its actions can
		/// address the changer by name.
		/// </summary>
		protected MobileAdminDocument DisplayDevicesRoboticLibraries() {
			XmlList ret = new XmlList(GetLocalString("Robotic Libraries"),
				"bede.png");
			
			SqlDataReader reader = doQuery("select ChangerID from Changer");
			while (reader.Read()){
				string changerId = reader.GetValue(0).ToString();
				SqlDataReader reader2 = doParamQuery("select DeviceName,DeviceDescription from Device where DeviceID=@p0", changerId);
				if (reader2.Read()){
					
					ret.AddItem(reader2.GetValue(0).ToString() + " " + reader2.GetValue(1).ToString(),
						CreateUrl(DisplayRoboticLibrary,
						"cId", changerId,
						"dN", reader2.GetValue(0).ToString()),
						"bede.png");
				}
			}
			
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayDevices));
			
			return ret;
		}
		
		/// <summary>
		/// Library page: it lists the changer's child drives, its state, a line per slot and its
		/// partitions, then adds the slot and library actions. Slots and partitions are shown
		/// 1-based while the database stores them from zero.
		/// </summary>
		protected MobileAdminDocument DisplayRoboticLibrary (){
			
			string changerId = Request.QueryString["cId"];
			string changerName = Request.QueryString["dN"];
			string driveName = "";
			
			XmlForm ret = new XmlForm(GetLocalString("Library device {0}",changerName),
				"bede.png");

			SqlDataReader reader = doParamQuery("select DeviceName,DeviceDescription,DeviceID,CreationDateTime from Device where DeviceParentID=@p0 and MediaType!=0", changerId);

			while (reader.Read()){
				// Overwritten on each loop pass, so after the loop it holds the last drive listed,
				// or "" when the changer has no child with a nonzero MediaType; the Clean action
				// below uses this value.
				driveName = reader.GetValue(0).ToString();
				ret.AddLabel(GetLocalString("Drive Name: "), reader.GetValue(0).ToString() + " " + reader.GetValue(1).ToString());
				ret.AddLink(reader.GetValue(0).ToString(), CreateUrl(DisplayRobDrive, "driveN", reader.GetValue(0).ToString(), "dId", reader.GetValue(2).ToString(), "cId" , changerId, "dN", changerName));
			}
			
			reader = doParamQuery("select CreationDateTime,DeviceState from Device where DeviceID=@p0", changerId);
			if (reader.Read()){
				ret.AddLabel(GetLocalString("Status: "), DeviceStatus(reader.GetValue(1).ToString()));
				ret.AddLabel(GetLocalString("CreationDateTime"), reader.GetDateTime(0).ToLocalTime().ToString());
			}

			reader = doParamQuery("select DriveCount,SlotCount,ChangerType from Changer where ChangerID=@p0", changerId);
			
			if (reader.Read()){
				ret.AddLabel(GetLocalString("Slots"), reader.GetValue(1).ToString());
			}
			
			// Reads column 1 of the Changer row; when no row was read GetSqlInt returns 0, so no
			// slot lines are produced.
			int slotCount = GetSqlInt(reader,1); 
			for (int i = 0 ; i < slotCount ; i++){
				// Slot i in the database is shown as "Slot i+1"; for example LocationIndex 0 is
				// Slot 1. The loop index is a plain integer, so it is safe to append to the query
				// text.
				reader = doParamQuery("select MediaLabel,MediaDescription from Media where LocationID=@p0 and LocationIndex=" + i.ToString(), changerId);
				if (reader.Read()){
					ret.AddLabel(GetLocalString("Slot {0}", i+1), reader.GetValue(0).ToString() + " " + reader.GetValue(1).ToString());
				}
				else {
					ret.AddLabel(GetLocalString("Slot {0}", i+1), GetLocalString("Empty or Unknown Media"));
				}
			}
			reader = doParamQuery("select SlotNumber,SlotCount from Partition where changerID=@p0", changerId);
			
			while (reader.Read()){
				// SlotNumber is the zero-based first slot; SlotNumber 4 with SlotCount 3 shows
				// "5..7".
				int start = GetSqlInt(reader,0) + 1;
				int end = GetSqlInt(reader,0) + GetSqlInt(reader,1);
				ret.AddLabel("Partition", start.ToString() + ".." + end.ToString());
			}
			
			ret.AddLink(GetLocalString("Erase"),CreateUrl(DisplaySlotErase,"cId", changerId, "dN", changerName));
			ret.AddLink(GetLocalString("Label"),CreateUrl(DisplaySlotLabel,"cId", changerId, "dN", changerName));
			ret.AddPost(GetLocalString("Inventory"),CreateUrl(DoRoboticLibraryInv,"dN", changerName),"command=inventory", GetLocalString("Confirm Create Inventory Job"), null,GetLocalString("Starting Inventory Job"));
			ret.AddPost(GetLocalString("Unlock"),CreateUrl(DoRoboticLibraryUnl,"dN", changerName),"command=unlock", GetLocalString("Confirm Create Unlock Job"), null,GetLocalString("Starting Unlock Job"));
			ret.AddPost(GetLocalString("Eject"),CreateUrl(DoRoboticLibraryEj,"dN", changerName),"command=eject", GetLocalString("Confirm Create Eject Job"), null,GetLocalString("Starting Eject Job"));
			// Unlike the other library actions, Clean targets the drive name held by driveName,
			// not the changer name.
			ret.AddPost(GetLocalString("Clean"),CreateUrl(DoRoboticLibraryCl,"dN", driveName),"command=clean", GetLocalString("Confirm Create Clean Drive Job"), null,GetLocalString("Starting Clean Drive Job"));
			ret.AddBack (GetLocalString("Back"),CreateUrl(DisplayDevicesRoboticLibraries));
			
			return ret;
		}
		
		/// <summary>
		/// Form for relabeling one slot; both fields are required. Its Back and Save links repeat
		/// the changer id and name so DoSlotLabel and the library page receive them.
		/// </summary>
		protected MobileAdminDocument DisplaySlotLabel () {
			
			string changerName = Request.QueryString["dN"];
						
			XmlForm ret = new XmlForm(GetLocalString("Label Slot"),
				"bede.png");
			ret.AddLabel (GetLocalString("Warning: Relabeling will erase All data on the media."));
			ret.AddLabel (GetLocalString("Select Save to relabel the media or Back to return without changes."));
			
			ret.AddTextfield(GetLocalString("Slot Number"), "", true);
			ret.AddTextfield(GetLocalString("Label"), "", true);
			
			ret.AddBack (GetLocalString("Back"),CreateUrl(DisplayRoboticLibrary, "cId", Request.QueryString["cId"], "dN", changerName));
			ret.AddSubmit(GetLocalString("Save"),CreateUrl(DoSlotLabel, "cId", Request.QueryString["cId"], "dN", changerName));
			return ret;
		}
		
		protected MobileAdminDocument DoSlotLabel () {
			string changerName = Request.QueryString["dN"];
			// Posted fields are looked up by the same localized label strings the form used for
			// its text fields, so the two sets of strings must stay identical.
			string slotNumber = Request.Form[GetLocalString("Slot Number")];
			string label= Request.Form[GetLocalString("Label")];
			
			// The slot number goes through PlainArg, so only letters, digits and hyphens reach the
			// -s option; the label goes through StripQuotes and sits inside double quotes.
			string cmdResponse= RunBEMCMD("-o113 -d\"" + StripQuotes(changerName) + "\" -e1 -s" + PlainArg(slotNumber) +" -m\"" + StripQuotes(label) + "\"");
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Slot Label Job Started On {0}",changerName));
			}
			else{
				return new XmlPopup(GetLocalString("Could Not Start Slot Label On {0}",changerName));
			}
		}
		
		/// <summary>
		/// Form asking for one slot number to erase; the changer id and name ride on the Save and
		/// Back links.
		/// </summary>
		protected MobileAdminDocument DisplaySlotErase () {
		
			string changerName = Request.QueryString["dN"];
						
			XmlForm ret = new XmlForm(GetLocalString("Erase Slot"),
				"bede.png");
			
			ret.AddTextfield(GetLocalString("Slot Number"), "", true);
			
			ret.AddBack (GetLocalString("Back"),CreateUrl(DisplayRoboticLibrary,"cId", Request.QueryString["cId"], "dN", changerName));
			ret.AddSubmit(GetLocalString("Save"),CreateUrl(DoSlotErase,"cId", Request.QueryString["cId"], "dN", changerName));
			
			return ret;
		}
		
		/// <summary>
		/// Same posted-field rule as DoSlotLabel; the slot number is reduced by PlainArg before it
		/// is placed after -s.
		/// </summary>
		protected MobileAdminDocument DoSlotErase () {
			string changerName = Request.QueryString["dN"];
			string slotNumber = Request.Form[GetLocalString("Slot Number")];

			string cmdResponse= RunBEMCMD("-o111 -d\"" + StripQuotes(changerName) + "\" -e1 -s" + PlainArg(slotNumber));
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Slot Erase Job Started On {0}",changerName));
			}
			else{
				return new XmlPopup(GetLocalString("Could Not Start Slot Erase On {0}",changerName));
			}
		}
		
		/// <summary>
		/// Property form for a drive inside a library. The error summary uses column indexes, which
		/// line up with the select lists below: 1 is seek, 3 and 4 are write soft and hard, and 6
		/// and 7 are read soft and hard errors, in both readers.
		/// </summary>
		protected MobileAdminDocument DisplayRobDrive (){
			string driveId = Request.QueryString["dId"];
			string driveName =Request.QueryString["driveN"];
			
			XmlForm ret = new XmlForm(GetLocalString("Properties {0}",driveName),
				"bede.png");
			
			SqlDataReader reader = doParamQuery("select MediaType,DeviceState,CreationDateTime from Device where DeviceID=@p0", driveId);
			if (reader.Read()){
				string mediaType = reader.GetValue(0).ToString();
				// The numeric MediaType is kept when no MediaLabelPrefix row exists, so the form
				// then shows the raw code.
				SqlDataReader reader3 = doQuery("select MediaLabelPrefix from MediaLabel where MediaLabelKey=" + mediaType);
				if (reader3.Read()){
					mediaType = reader3.GetValue(0).ToString();
				}
				
				string devStatus = reader.GetValue(1).ToString();
				
				ret.AddLabel(GetLocalString("Status: "), DeviceStatus(devStatus));
				ret.AddLabel(GetLocalString("Media Type:"), mediaType);
				ret.AddLabel(GetLocalString("CreationDateTime"), reader.GetDateTime(2).ToLocalTime().ToString());

				SqlDataReader reader2 = doParamQuery("select TotalInUseHours,TotalSeekErrors,TotalWriteBytes,TotalWriteSoftErrors,TotalWriteHardErrors,TotalReadBytes,TotalReadSoftErrors,TotalReadHardErrors,CleaningDateTime from Drive where DriveID=@p0", driveId);
				SqlDataReader reader2c = doParamQuery ("select TotalInUseHours,CleaningSeekErrors,CleaningWriteBytes,CleaningWriteSoftErrors,CleaningWriteHardErrors,CleaningReadBytes,CleaningReadSoftErrors,CleaningReadHardErrors,CleaningDateTime from Drive where DriveID=@p0", driveId);
			
				if (reader2c.Read() && reader2.Read()){
					ret.AddLabel(GetLocalString("In Use Hours"), reader2c.GetValue(reader2c.GetOrdinal("TotalInUseHours")).ToString());
					ret.AddLabel(GetLocalString("Bytes Written"), reader2.GetValue(2).ToString());
					ret.AddLabel(GetLocalString("Bytes Read"), reader2.GetValue(5).ToString());
				
					// Taken from reader2c, though both readers select the same CleaningDateTime
					// column.
					ret.AddLabel(GetLocalString("Last Cleaning"),reader2c.GetDateTime(8).ToLocalTime().ToString());
					ret.AddLabel(GetLocalString("Since Last Cleaning..."));
					// Index 1 is TotalSeekErrors in reader2 and CleaningSeekErrors in reader2c, so
					// the result is the count since cleaning; 20 and 15 show 5.
					ret.AddLabel(GetLocalString("Seek Errors"),(GetSqlInt(reader2,1) - GetSqlInt(reader2c,1)).ToString());
					ret.AddLabel(GetLocalString("Soft Read Errors"),(GetSqlInt(reader2,6) - GetSqlInt(reader2c,6)).ToString());
					ret.AddLabel(GetLocalString("Hard Read Errors"),(GetSqlInt(reader2,7) - GetSqlInt(reader2c,7)).ToString());
					ret.AddLabel(GetLocalString("Soft Write Errors"),(GetSqlInt(reader2,3) - GetSqlInt(reader2c,3)).ToString());
					ret.AddLabel(GetLocalString("Hard Write Errors"),(GetSqlInt(reader2,4) - GetSqlInt(reader2c,4)).ToString());
				}
			}
			
			ret.AddBack (GetLocalString("Back"),CreateUrl(DisplayRoboticLibrary,"cId", Request.QueryString["cId"], "dN", Request.QueryString["dN"]));

			return ret;
		}

		/// <summary>
		/// Library action handlers follow the DoDeviceInventory pattern with the changer name from
		/// "dN". Unlock and Inventory pass the name after -a, while Clean and Eject pass it after
		/// -d.
		/// </summary>
		protected MobileAdminDocument DoRoboticLibraryUnl () {
			string drivename = Request.QueryString["dN"];
			
			string cmdResponse = RunBEMCMD("-o105 -pr:Highest -a\""+StripQuotes(drivename)+"\"");
			
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Unlock Job Started On {0}",drivename));
			}
			else{
				return new XmlPopup(GetLocalString("Could Not Start Unlock Job On {0}",drivename));
			}
		}
		
		protected MobileAdminDocument DoRoboticLibraryCl () {
			string drivename = Request.QueryString["dN"];
			
			string cmdResponse = RunBEMCMD("-o100 -d\""+StripQuotes(drivename)+"\"");
			
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Clean Drive Job Started On {0}",drivename));
			}
			else{
				return new XmlPopup(GetLocalString("Could Not Start Clean Drive Job On {0}",drivename));
			}
		}
		
		protected MobileAdminDocument DoRoboticLibraryEj () {
			string drivename = Request.QueryString["dN"];
			
			string cmdResponse = RunBEMCMD("-o115 -d\""+StripQuotes(drivename)+"\"");
			
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Eject Job Started On {0}",drivename));
			}
			else{
				return new XmlPopup(GetLocalString("Could Not Start Eject Job On {0}",drivename));
			}
		}
		
		protected MobileAdminDocument DoRoboticLibraryInv () {
			string drivename = Request.QueryString["dN"];
			
			string cmdResponse = RunBEMCMD("-o103 -a\""+StripQuotes(drivename)+"\"");
			
			if (cmdResponse == "1"){
				return new XmlPopup(GetLocalString("Inventory Job Started On {0}",drivename));
			}
			else{
				return new XmlPopup(GetLocalString("Could Not Start Inventory Job On {0}",drivename));
			}
		}
		
		#endregion
		
		#region Services
		
		/// <summary>
		/// Runs bemcmd with -o504 and shows one status line per service by looking up fixed key
		/// names in the parsed output; a key missing from the output shows as an empty value.
		/// </summary>
		protected MobileAdminDocument DisplayServices() {
			XmlForm ret = new XmlForm (GetLocalString("Backup Exec Services"),
				"srvs.png");
			
			RunBEMCMD("-o504");
			
			ret.AddLabel (GetLocalString("Agent Browser: "),
				cmdResponseNVGet("Backup Exec Agent Browser"));
			ret.AddLabel (GetLocalString("Job Engine: "),
				cmdResponseNVGet("Backup Exec Job Engine"));
			ret.AddLabel (GetLocalString("Server: "),
				cmdResponseNVGet("Backup Exec Server"));
			ret.AddLabel (GetLocalString("Device & Media Service: "),
				cmdResponseNVGet("Backup Exec Device & Media Service"));
			ret.AddLabel (GetLocalString("Remote Agent: "),
				cmdResponseNVGet("Backup Exec Remote Agent for Windows Servers"));
			
			ret.AddPost (GetLocalString("Stop Services"),
					CreateUrl(DoDisplayServicesStop), "command=stopServices",
					GetLocalString("Confirm Stop Backup Exec Services"), null, 
					GetLocalString("Stopping Services"));
			ret.AddPost (GetLocalString("Start Services"), 
					CreateUrl(DoDisplayServicesStart), "command=startServices",
					GetLocalString("Confirm Start Backup Exec Services"), null,
					GetLocalString("Starting Services"));
			
			ret.AddLink(GetLocalString("Version"), CreateUrl(DisplayVersionInfo));
			
			ret.AddBack (GetLocalString("Back"), ServiceHomePage);
			
			return ret;
		}
		
		/// <summary>
		/// Shows version and build values looked up by key in the output of the -o505 run; missing
		/// keys show as empty.
		/// </summary>
		protected MobileAdminDocument DisplayVersionInfo() {

			XmlForm ret = new XmlForm (GetLocalString("Backup Exec Version"),
				"be.png");

			RunBEMCMD("-o505");
			ret.AddLabel(GetLocalString("Version: "), cmdResponseNVGet("BACKUPEXEC VERSION"));
			ret.AddLabel(GetLocalString("Build: "), cmdResponseNVGet("BACKUPEXEC BUILD"));
			
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayServices));
			return ret;

		}
		
		/// <summary>
		/// Both outcomes clear the cached services page, so returning to it runs the status query
		/// again.
		/// </summary>
		protected MobileAdminDocument DoDisplayServicesStop() {
			string cmdResponse = RunBEMCMD("-o503");
			XmlPopup resp;
			if (cmdResponse == "1") {
				resp = new XmlPopup (GetLocalString("Backup Exec Services Stopped"),
					CreateUrl(DisplayServices));
					resp.AddClearCache(CreateUrl(DisplayServices));
				return resp;
			}
			else {
				resp = new XmlPopup (GetLocalString("Backup Exec Services Failed to Stop"),
					CreateUrl(DisplayServices));
					resp.AddClearCache(CreateUrl(DisplayServices));
				return resp;
			}
		}
		
		/// <summary>
		/// Same as DoDisplayServicesStop but runs -o502, reporting start instead of stop.
		/// </summary>
		protected MobileAdminDocument DoDisplayServicesStart() {
			string cmdResponse= RunBEMCMD("-o502");
			XmlPopup resp;
			if (cmdResponse == "1") {
				resp  = new XmlPopup (GetLocalString("Backup Exec Services Started"), 
					CreateUrl(DisplayServices));
					resp.AddClearCache(CreateUrl(DisplayServices));
				return resp;
			}
			else {
				resp  = new XmlPopup (GetLocalString("Backup Exec Services Failed to Start"),
					CreateUrl(DisplayServices));
					resp.AddClearCache(CreateUrl(DisplayServices));
				return resp;
			}
		}
		
		#endregion
		
		#region Job Monitor
		
		/// <summary>
		/// Menu with two counts. The current count applies JobIsCurrent to every Jobs row, and the
		/// history count covers every JobHistorySummary row whose final status is not 16, while its
		/// link opens the l24 filter.
		/// </summary>
		protected MobileAdminDocument DisplayJobMonitor () {
			
			XmlList ret = new XmlList (GetLocalString("Job Monitor"),
				"be.png");

			int curJobs= 0;
			
			SqlDataReader reader = doQuery("select CurrentStatus from Jobs");
			while (reader.Read()) {
				if (JobIsCurrent(reader.GetValue(0).ToString())) {
					curJobs++;
				}
			}
			
			ret.AddItem (GetLocalString("Current: {0}", curJobs), 
				CreateUrl(DisplayCurrent));
			
			// Closing the reader does not close its connection; that stays open until
			// DispatchMethod runs its finally block.
			reader.Close();
			
			reader = doQuery ("select JobName from JobHistorySummary where FinalJobStatus != 16");
			int histJobs= 0;

			while (reader.Read()) {
				histJobs++;
			}
			
			ret.AddItem (string.Format(GetLocalString("Job History: {0}"), histJobs), 
				CreateUrl(DisplayJobHistory, "f", "l24"));
			
			ret.AddBack (GetLocalString("Back"), ServiceHomePage);
			
			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Lists jobs that JobIsCurrent accepts. Each row links either to the active-job form,
		/// which reads the database, or to the scheduled-job page, which shows bemcmd output,
		/// depending on its ScheduleID and status.
		/// </summary>
		protected MobileAdminDocument DisplayCurrent() {
			
			SqlDataReader reader = doQuery ("select JobName, JobID, CurrentStatus,ScheduleID,SubStatus from Jobs");
			
			XmlList ret = new XmlList (GetLocalString("Current Jobs"),
				"be.png");
			
			if (reader.HasRows) {
				while (reader.Read()) {
					
					if (JobIsCurrent(reader.GetValue(2).ToString())) {
						string scheduleID= reader.GetValue(3).ToString().Trim();
						// A ScheduleID equal to this literal, with any status other than 17, goes
						// to the active-job page; every other current row goes to the
						// scheduled-job page.
						if (scheduleID == "00000000-0000-0000-0000-000000000000" && 
							reader.GetValue(2).ToString() != "17")
						{
							ret.AddItem(JobStatus(reader.GetValue(2).ToString()) + " " + reader.GetValue(0).ToString(),
								CreateUrl(this.DisplayJobActiveJob, "jN",reader.GetValue(0).ToString(), "jI", reader.GetValue(1).ToString()),
								JobStatusImage(reader.GetValue(2).ToString()));
						}
						else {
							
							ret.AddItem(JobStatus(reader.GetValue(2).ToString()) + " " + reader.GetValue(0).ToString(),
								CreateUrl(this.DisplayJobScheduledJob, "jN",reader.GetValue(0).ToString(), "jI", reader.GetValue(1).ToString()),
								JobStatusImage(reader.GetValue(2).ToString()));
						}
					}
				}
			}
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayJobMonitor));

			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Active job form. Start time, device and media set come from the newest history row for
		/// the job, and status and type come from the Jobs row. All labels are skipped when the job
		/// has no history row, but the Full Status link and Cancel action are always added.
		/// </summary>
		protected MobileAdminDocument DisplayJobActiveJob() {

			string jobId = Request.QueryString["jI"];
			string jobName = Request.QueryString["jN"];
			
			XmlForm ret = new XmlForm(GetLocalString("Active Job {0}",jobName),
				"beja.png");
			
			SqlDataReader reader = doParamQuery ("select ActualStartTime, DeviceName, MediaSetName from JobHistorySummary where JobId=@p0 order by ActualStartTime DESC", jobId);
			if (reader.Read()){
				
				SqlDataReader reader2 = doParamQuery ("select CurrentStatus,SubStatus,TaskTypeID from Jobs where JobID=@p0", jobId);
				if (reader2.Read()){
					// SubStatus is appended raw after the status name.
					ret.AddLabel(GetLocalString("Status: "), JobStatus(reader2.GetValue(0).ToString()) + " " + reader2.GetValue(1).ToString());
					ret.AddLabel(GetLocalString("Job Type"), GetLocalString(JobType(reader2.GetValue(2).ToString())));
				}
				
				ret.AddLabel(GetLocalString("Start Time: "), reader.GetDateTime(0).ToLocalTime().ToString());
				ret.AddLabel(GetLocalString("Device: "), reader.GetValue(1).ToString());
				ret.AddLabel(GetLocalString("Media Set: "), reader.GetValue(2).ToString());
			}

			ret.AddLink(GetLocalString("Full Status"), CreateUrl(DisplayActiveFullStatus, "jI", jobId, "jN", jobName));

			ret.AddPost (GetLocalString("Cancel"), 
				CreateUrl(DoCancelActiveJob, "jI", jobId), "command=cancel", 
				GetLocalString("Confirm Cancel Active Job '{0}'", jobName), 
				null, GetLocalString("Cancelling Active Job '{0}'", jobName));
			
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayCurrent));

			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Shows the raw bemcmd output for the job id, which PlainArg reduces to letters, digits
		/// and hyphens before braces are placed around it.
		/// </summary>
		protected MobileAdminDocument DisplayActiveFullStatus() {
			string jobId = Request.QueryString["jI"];
			string jobName = Request.QueryString["jN"];
			
			RunBEMCMD("-o16 -i{"+PlainArg(jobId.Trim())+"}");

			XmlText ret = new XmlText (string.Format(GetLocalString("Active Job {0}"), jobName), 
				cmdResponseStr,false);
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayJobActiveJob, "jI", jobId, "jN", jobName));
		
			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// The message starts as success and is replaced when the return code is not "1"; either
		/// way the cached current-jobs list is cleared.
		/// </summary>
		protected MobileAdminDocument DoCancelActiveJob () {
			string jobId = Request.QueryString["jI"];

			string cmdResponse = RunBEMCMD ("-o20 -i{"+PlainArg(jobId)+"}");
			string resp = GetLocalString("Job Canceled");
			if (cmdResponse != "1") {
				resp = GetLocalString("Cancel Job Failed");
			}

			XmlPopup ret = new XmlPopup (resp, CreateUrl(DisplayCurrent));
			ret.AddClearCache(CreateUrl(DisplayCurrent));
			
			return ret;
		}
		
		/// <summary>
		/// Scheduled job page: it shows the same bemcmd -o16 output as the full-status page and
		/// adds Delete and Run Now actions that carry the job id, plus the name for Run Now.
		/// </summary>
		protected MobileAdminDocument DisplayJobScheduledJob() {
			
			string jobId = Request.QueryString["jI"];
			string jobName = Request.QueryString["jN"];

			RunBEMCMD("-o16 -i{"+PlainArg(jobId.Trim())+"}");

			XmlText ret = new XmlText (string.Format(GetLocalString("Scheduled Job {0}"), jobName), cmdResponseStr,false);
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayCurrent));
			
			ret.AddPost (GetLocalString("Delete"), 
				CreateUrl(DoJobScheduledJobDelete, "jI",jobId), "command=delete", 
				GetLocalString("Confirm Delete Scheduled Job '{0}'",jobName), 
				null, GetLocalString("Deleting Scheduled Job '{0}'",jobName));
			
			ret.AddPost (GetLocalString("Run Now"), 
				CreateUrl(DoJobScheduledJobRunNow, "jI",jobId, "jN", jobName), "command=runNow", 
				GetLocalString("Confirm Run Now Scheduled Job '{0}'",jobName), 
				null, GetLocalString("Running Scheduled Job '{0}'",jobName));
			
			Response.StatusCode = 400;
			return ret;

		}
		
		/// <summary>
		/// Deletes by job id through -o202, braces around the PlainArg-reduced id; the current-jobs
		/// list is cleared from cache in both outcomes.
		/// </summary>
		protected MobileAdminDocument DoJobScheduledJobDelete () {
			string jobId= Request.QueryString ["jI"];
			string cmd= "-o202 -i{" + PlainArg(jobId) +"}";
			
			string cmdResponse= RunBEMCMD (cmd);
			
			XmlPopup ret;
			if (cmdResponse == "1"){
				ret= new XmlPopup (GetLocalString("Scheduled Job Delete Started."),
					CreateUrl(DisplayCurrent));
			}
			else {
				ret= new XmlPopup (GetLocalString("Could Not Start Scheduled Job Delete."),
					CreateUrl(DisplayCurrent));
			}
			ret.AddClearCache(CreateUrl(DisplayCurrent));
			
			return ret;
		}
		
		/// <summary>
		/// Runs a scheduled job immediately by id through -o1, using the same id handling as the
		/// delete handler; the popup repeats the job name from the query string.
		/// </summary>
		protected MobileAdminDocument DoJobScheduledJobRunNow () {
			string jobId= Request.QueryString ["jI"];
			string cmd= "-o1 -i{" + PlainArg(jobId) +"}";
			
			string cmdResponse= RunBEMCMD (cmd);
			
			XmlPopup ret;
			if (cmdResponse == "1"){
				ret= new XmlPopup (GetLocalString("Ran '{0}'",Request.QueryString["jN"]),
					CreateUrl(DisplayCurrent));
			}
			else {
				ret= new XmlPopup (GetLocalString("Could Not Run '{0}'",Request.QueryString["jN"]),
					CreateUrl(DisplayCurrent));
			}
			ret.AddClearCache(CreateUrl(DisplayCurrent));
			
			return ret;
			
		}
		
		/// <summary>
		/// Lists each job's most recent history entry. The first query finds the latest start time
		/// per job name, and the second fetches the row with that exact name and time; a job whose
		/// row cannot be found is skipped. Every item uses the same icon, and the "b" value lr
		/// makes DisJobHisJob return here.
		/// </summary>
		protected MobileAdminDocument DisplayJobHistoryLastRun() {
			string filter= "bejok.png";

			XmlList ret = new XmlList (GetLocalString("Job History: {0}", GetLocalString("Last Run")),
				false,
				Request,
				40,
				true,
				null,
				"be.png");

			SqlDataReader jhourreader = doQuery("select JobName,MAX(ActualStartTime) from jobHistorySummary group by JobName");
			while (jhourreader.Read()){
				
				
				// The start time is passed as the object read from the database, not as text, so
				// the equality test compares the stored value directly.
				SqlDataReader jhreader = doParamQuery("select JobName,FinalJobStatus,ActualStartTime,JobId from JobHistorySummary where jobName=@p0 and ActualStartTime=@p1", jhourreader.GetValue(0).ToString(), jhourreader.GetValue(1));

				if (!jhreader.Read()) {
					continue;
				}
				ret.AddItem(jhreader.GetValue(0).ToString() + " " + jhreader.GetValue(1).ToString() + " " + jhreader.GetDateTime(2).ToLocalTime().ToString(),
					CreateUrl(DisJobHisJob, "b", "lr", "jI", jhreader.GetValue(3).ToString(),"jN", jhreader.GetValue(0).ToString()),
					filter);
			}
			
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayJobMonitor));
			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// History list driven by "f": "0" shows everything except status 16, "l24" and "l7" show
		/// entries newer than one or seven days ago, and any other value is treated as a
		/// FinalJobStatus code. Items link to DisJobHisJob with "b" set to jh and the same filter
		/// so Back returns to this view.
		/// </summary>
		protected MobileAdminDocument DisplayJobHistory() {
			string filter = Request.QueryString["f"];
			
			XmlList ret = new XmlList (GetLocalString("Job History: {0}",GetLocalString(JobStatus(filter))),
				false,
				Request,
				40,
				true,
				null,
				"be.png");

			SqlDataReader jhreader= null;
			if (filter == "0") {
				jhreader = doQuery ("select JobName,JobID,FinalJobStatus,ActualStartTime from JobHistorySummary where FinalJobStatus != 16 order by ActualStartTime DESC");
			}
			else if (filter == "l24"){
				// The cutoff is one day before now, converted to UTC and passed as a parameter.
				DateTime yesterday = DateTime.Now.AddDays(-1d);
				jhreader = doParamQuery ("select JobName,JobID,FinalJobStatus,ActualStartTime from JobHistorySummary where ActualStartTime >@p0 and FinalJobStatus != 16 order by ActualStartTime DESC", yesterday.ToUniversalTime());
			}
			
			else if (filter == "l7"){
				// Same as the l24 branch with a seven-day window; the page shows each start time
				// converted back with ToLocalTime.
				DateTime last7 = DateTime.Now.AddDays(-7d);
				jhreader = doParamQuery ("select JobName,JobID,FinalJobStatus,ActualStartTime from JobHistorySummary where ActualStartTime >@p0 and FinalJobStatus != 16 order by ActualStartTime DESC", last7.ToUniversalTime());
			}
			
			else {
				// The filter text is bound as a parameter; a value that matches no status, or a
				// missing "f" sent as "", simply returns no rows.
				jhreader = doParamQuery ("select JobName,JobID,FinalJobStatus,ActualStartTime from JobHistorySummary where FinalJobStatus=@p0 order by ActualStartTime DESC", filter);
			}
			
			if (jhreader.HasRows){
				while (jhreader.Read()){
					ret.AddItem(jhreader.GetValue(0) + " " + jhreader.GetDateTime(3).ToLocalTime().ToString(),
						CreateUrl(DisJobHisJob, "b", "jh", "f", filter, "jN", jhreader.GetValue(0).ToString()),
						JobStatusImage(jhreader.GetValue(2).ToString()));
				}
			}
			
			ret.AddLink(GetLocalString("Last 24 Hours"), CreateUrl(DisplayJobHistory, "f", "l24"));
			ret.AddLink(GetLocalString("Failed"), CreateUrl(DisplayJobHistory, "f", "6"));
			ret.AddLink(GetLocalString("Successful"), CreateUrl(DisplayJobHistory, "f", "19"));
			ret.AddLink(GetLocalString("Exceptions"), CreateUrl(DisplayJobHistory, "f", "3"));
			ret.AddLink(GetLocalString("Last 7 Days"), CreateUrl(DisplayJobHistory, "f", "l7"));
			ret.AddLink(GetLocalString("All"), CreateUrl(DisplayJobHistory, "f", "0"));
			ret.AddLink(GetLocalString("Canceled"), CreateUrl(DisplayJobHistory, "f", "1"));

			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayJobMonitor));
			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Lists every history run of one job by name, newest first. Each item passes the history
		/// id plus the incoming "b" and "f" on to the properties page so the chain of Back links
		/// can unwind.
		/// </summary>
		protected MobileAdminDocument DisJobHisJob() {
			string filter = Request.QueryString["f"];
			string jobName = Request.QueryString["jN"];

			XmlList ret = new XmlList (string.Format(GetLocalString("Job History: {0}"), jobName),
				false,
				Request,
				40,
				true,
				null,
				"be.png");
			
			SqlDataReader reader = doParamQuery ("select JobName,JobID,FinalJobStatus,ActualStartTime,jobhistoryid from JobHistorySummary where JobName=@p0 order by ActualStartTime DESC", jobName);
			
			string jhTime;
			while (reader.Read()){
				jhTime = reader.GetDateTime(3).ToLocalTime().ToString();
				ret.AddItem(jhTime,
					CreateUrl(DisJobHisJobProps, "b", Request.QueryString["b"], "f", filter, "jHId", reader.GetValue(4).ToString().Trim(), "jN", jobName),
					JobStatusImage(reader.GetValue(2).ToString()));
			}
			
			string back = Request.QueryString["b"];
			// "b" set to jh returns to the filtered history list; any other value, including lr or
			// none, returns to the last-run list.
			if (back == "jh") {
				ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayJobHistory, "f", filter));
			}
			else {
				ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayJobHistoryLastRun));
			}
			
			return ret;
		}
		
		/// <summary>
		/// Properties of one history run, keyed by JobHistoryId. Summary columns come from
		/// JobHistorySummary and size figures from JobHistoryDetail. jobType stays "" when no
		/// detail row exists, and that empty value gates both the media block and the byte and file
		/// counts.
		/// </summary>
		protected MobileAdminDocument DisJobHisJobProps() {
			string jobName = Request.QueryString["jN"];
			string jHisId = Request.QueryString["jHId"]; //JobHistoryId Properties use the JobHistoryId to request Info

			string bytes="";
			string files="";
			string cfiles="";
			string jobType="";

			XmlForm ret = new XmlForm(GetLocalString("History Properties {0}",jobName),
				"be.png");
			
			SqlDataReader reader = doParamQuery ("select FinalJobStatus,ActualStartTime,EndTime,DeviceName,MediaSetName,FinalErrorDescription,MediaName from JobHistorySummary where JobHistoryId=@p0", jHisId);
			if (reader.Read()){
				SqlDataReader detReader = doParamQuery("select DataSizeBytes,NumberOfFiles,NumberOfCorruptFiles,JobType,MediaLabel,BarCode,SetName,SetDescription from JobHistoryDetail where JobHistoryID=@p0", jHisId);
				if (detReader.Read()){
					bytes = detReader.GetValue(0).ToString();
					files = detReader.GetValue(1).ToString();
					cfiles = detReader.GetValue(2).ToString();
					jobType = detReader.GetValue(3).ToString();
					
					
					ret.AddLabel(GetLocalString("Job Type"), GetLocalString(JobType(jobType)));
				}
				ret.AddLabel(GetLocalString("Status: "), JobStatus(reader.GetValue(0).ToString()));
				ret.AddLabel(GetLocalString("Job Started: "), reader.GetDateTime(1).ToLocalTime().ToString());
				ret.AddLabel(GetLocalString("Job Ended: "), reader.GetDateTime(2).ToLocalTime().ToString());
				ret.AddLabel(GetLocalString("Drive Name: "), reader.GetValue(3).ToString());
				
				if (reader.GetValue(4).ToString() != ""){
					ret.AddLabel(GetLocalString("Media Set: "), reader.GetValue(4).ToString());
				}
				
				if (reader.GetValue(6).ToString() != ""){
					ret.AddLabel(GetLocalString("Media Name: "), reader.GetValue(6).ToString());
				}
				// JobType("") returns "", so this block runs only when the detail row was read and
				// detReader has a current row.
				if (JobType(jobType) == "Backup" || JobType(jobType) == "Restore") {
					if (detReader.GetValue(detReader.GetOrdinal("MediaLabel")).ToString() != "") {
						ret.AddLabel(GetLocalString("Media Label: "), detReader.GetValue(detReader.GetOrdinal("MediaLabel")).ToString());
					}
					if (detReader.GetValue(detReader.GetOrdinal("BarCode")).ToString() != "") {
						ret.AddLabel(GetLocalString("Bar Code: "), detReader.GetValue(detReader.GetOrdinal("BarCode")).ToString());
					}
					if (detReader.GetValue(detReader.GetOrdinal("SetName")).ToString() != "") {
						ret.AddLabel(GetLocalString("Set Name: "), detReader.GetValue(detReader.GetOrdinal("SetName")).ToString());
					}
					if (detReader.GetValue(detReader.GetOrdinal("SetDescription")).ToString() != "") {
						ret.AddLabel(GetLocalString("Set Description: "), detReader.GetValue(detReader.GetOrdinal("SetDescription")).ToString());
					}
				}
				// Compared through JobStatus, so either the code 6 or the name "Failed" in
				// FinalJobStatus shows the error text.
				if (JobStatus(reader.GetValue(0).ToString()) == "Failed"){
					ret.AddLabel(GetLocalString("Error Description: "), reader.GetValue(5).ToString());
				}
				
				if (jobType != ""){
					ret.AddLabel(GetLocalString("Bytes: "), bytes);
					ret.AddLabel(GetLocalString("Files: "), files);
					ret.AddLabel(GetLocalString("Corrupt Files: "), cfiles);
				}
			}
			
			ret.AddLink(GetLocalString("Log File"),CreateUrl(DisJobHisJobLogFile, "b", Request.QueryString["b"], "f", Request.QueryString["f"], "jHId", jHisId,"jN", jobName));
			ret.AddBack(GetLocalString("Back"),CreateUrl(DisJobHisJob,"b", Request.QueryString["b"], "f", Request.QueryString["f"],"jN",jobName));
			return ret;
		}
		
		/// <summary>
		/// Shows a run's log through bemcmd -o31 with the log file name from JobHistorySummary.
		/// When the row is missing or the name is blank, the fallback text set first is shown
		/// instead.
		/// </summary>
		protected MobileAdminDocument DisJobHisJobLogFile() {
			string jobHisId = Request.QueryString["jHId"];
			cmdResponseStr = "No Log File Available";
			SqlDataReader reader = doParamQuery("select JobLogFileName from JobHistorySummary where JobHistoryId=@p0", jobHisId);
			reader.Read();

			if (reader.HasRows && reader.GetValue(0).ToString().Trim() != "") {
				RunBEMCMD("-o31 -f\"" + StripQuotes(reader.GetValue(0).ToString().Trim()) + "\"");
				// Each non-overlapping run of four equals signs or dashes becomes one, shortening
				// separator lines for a small screen; eight '=' become "==".
				cmdResponseStr = cmdResponseStr.Replace("====","=");
				cmdResponseStr = cmdResponseStr.Replace("----","-");
			}
			
			XmlText ret = new XmlText (string.Format(GetLocalString("Log File {0}"),Request.QueryString["jN"]), cmdResponseStr, false);
			
			ret.AddBack(GetLocalString("Back"),
				CreateUrl(DisJobHisJobProps, "b",Request.QueryString["b"], "f", Request.QueryString["f"], "jHId", Request.QueryString["jHId"], "jN", Request.QueryString["jN"]));
			return ret;
		}
		
		/// <summary>
		/// Counts uncleared alerts by Type: 16 error, 64 information, 35 critical, 48 warning.
		/// Other types add only to the total, so types 64, 64, 16, 35 and 99 give total 5,
		/// information 2, error 1, critical 1 and warning 0. Each category links to
		/// DisplayAlertsInfo with its code.
		/// </summary>
		protected MobileAdminDocument DisplayAlerts () {
			SqlDataReader reader= doQuery("select Type from Alert where AlertClearedByUser=0");
			
			int allCount = 0;
			int infoCount = 0;
			int criticalCount = 0;
			int warningCount = 0;
			int errorCount = 0;
			
			XmlList ret;
			
			while (reader.Read()) {
				allCount++;
				switch (reader.GetValue(0).ToString()) {
				    case "16" :
						errorCount++;
						break;
				    case "64" :
						infoCount++;
						break;
					case "35" :
						criticalCount++;
						break;
					case "48" :
						warningCount++;
						break;
				}
			}

			ret = new XmlList (GetLocalString("Alerts Total: {0}", allCount),"be.png");
			ret.AddItem(GetLocalString("Information: {0}",infoCount),
				CreateUrl(DisplayAlertsInfo, "aT", "64"),
				"inf.png");
			ret.AddItem(GetLocalString("Critical: {0}",criticalCount),
				CreateUrl(DisplayAlertsInfo, "aT", "35"),
				"err.png");
			ret.AddItem(GetLocalString("Warning: {0}",warningCount),
				CreateUrl(DisplayAlertsInfo, "aT", "48"),
				"warn.png");
			ret.AddItem(GetLocalString("Error: {0}",errorCount),
				CreateUrl(DisplayAlertsInfo, "aT", "16"),
				"err.png");

			ret.AddBack(GetLocalString("Back"),ServiceHomePage);
			Response.StatusCode = 400;

			return ret;
		}
		
		/// <summary>
		/// English name for an alert Type code used in page titles; an unknown code becomes "Type "
		/// plus the code, for example "Type 99", before GetLocalString is applied.
		/// </summary>
		protected string AlertTypeName (string alertNum) {
			switch (alertNum) {
				case "64":
					return "Information";
				case "16":
					return "Error";
				case "35":
					return "Critical";
				case "48":
					return "Warning";
				default:
					return "Type " + alertNum;
			}
		}
		
		/// <summary>
		/// Lists uncleared alerts of one Type code, newest first. The code is bound as a parameter,
		/// and each item carries the alert id and the same code so the detail page and its Back
		/// link keep the filter.
		/// </summary>
		protected MobileAdminDocument DisplayAlertsInfo () {
			string filter = Request.QueryString ["aT"];
			
			SqlDataReader reader = doParamQuery("select AlertDate,JobName,AlertID from Alert where AlertClearedByUser=0 and Type=@p0 order by AlertDate DESC", filter);
			
			XmlList ret = new XmlList (GetLocalString("{0} Alerts",GetLocalString(AlertTypeName(filter))),
				"be.png");
				
			while (reader.Read()) {
				ret.AddItem(reader.GetValue(1).ToString() + " " + reader.GetDateTime(0).ToLocalTime().ToString(), 
					CreateUrl(this.DisplayAlertsInfoAlert, "aI", reader.GetValue(2).ToString(), "aT", filter));
			}
			
			ret.AddBack(GetLocalString("Back"),CreateUrl(DisplayAlerts));
			Response.StatusCode = 400;
			
			return ret;
		}
		
		/// <summary>
		/// Detail form for one alert with a response button for each answer. Each button posts to
		/// DoAlertRespond with a fixed RT value and the alert id and type. The Read result is not
		/// checked before the columns are read.
		/// </summary>
		protected MobileAdminDocument DisplayAlertsInfoAlert () {

			string filter = Request.QueryString ["aT"];
			string alertId= Request.QueryString ["aI"];
			
			SqlDataReader reader= doParamQuery("select JobName,AlertDate,SourceMachine,AlertMessage,DeviceName from Alert where AlertID=@p0", alertId);
			reader.Read();
			
			XmlForm ret = new XmlForm (GetLocalString("{0} Alert", 
				GetLocalString(AlertTypeName (filter))),
				"be.png");
			
			ret.AddLabel(GetLocalString("Job Name:"),reader.GetValue(0).ToString());
			ret.AddLabel(GetLocalString("Alert Date:"),reader.GetDateTime(1).ToLocalTime().ToString());
			ret.AddLabel(GetLocalString("Device Name: "),reader.GetValue(4).ToString());
			ret.AddLabel(GetLocalString("Source Machine:"),reader.GetValue(2).ToString());
			ret.AddLabel(GetLocalString("Alert Message:"),reader.GetValue(3).ToString());
			
			ret.AddLink(GetLocalString("Alert Text"),CreateUrl(this.DisplayAlertLogFile, "aI", alertId, "aT", filter));
			
			ret.AddPost(GetLocalString("OK"), CreateUrl(DoAlertRespond, "RT", "OK", "aI", alertId, "aT", filter),"cmd=respond",
				GetLocalString("Confirm Respond {0} To Alert","OK"));
			ret.AddPost(GetLocalString("Yes"), CreateUrl(DoAlertRespond, "RT", "YES", "aI", alertId, "aT", filter),"cmd=respond",
				GetLocalString("Confirm Respond {0} To Alert","YES"));
			ret.AddPost(GetLocalString("No"), CreateUrl(DoAlertRespond, "RT", "NO", "aI", alertId, "aT", filter),"cmd=respond",
				GetLocalString("Confirm Respond {0} To Alert","NO"));
			ret.AddPost(GetLocalString("Cancel"), CreateUrl(this.DoAlertRespond, "RT", "CANCEL", "aI", alertId, "aT", filter), "cmd=respond",
				GetLocalString("Confirm Respond {0} To Alert","CANCEL"));
			ret.AddPost(GetLocalString("Retry"), CreateUrl(this.DoAlertRespond, "RT", "RETRY", "aI", alertId, "aT", filter), "cmd=respond",
				GetLocalString("Confirm Respond {0} To Alert","RETRY"));
			ret.AddPost(GetLocalString("Ignore"), CreateUrl(this.DoAlertRespond, "RT", "IGNORE", "aI", alertId, "aT", filter), "cmd=respond",
				GetLocalString("Confirm Respond {0} To Alert","IGNORE"));
			
			ret.AddBack(GetLocalString("Back"),CreateUrl(DisplayAlertsInfo,"aT", filter));
			Response.StatusCode = 400;
			
			return ret;
		}
		
		/// <summary>
		/// Runs bemcmd -o42 for the alert id, reduced by PlainArg and wrapped in braces and double
		/// quotes, and shows the raw output.
		/// </summary>
		protected MobileAdminDocument DisplayAlertLogFile() {
			string alertId= Request.QueryString ["aI"];
			RunBEMCMD ("-o42 -i\"{" + PlainArg(alertId) + "}\"");

			XmlText ret = new XmlText (GetLocalString("Alert Text"), cmdResponseStr, false);

			ret.AddBack(GetLocalString("Back"),
				CreateUrl(DisplayAlertsInfoAlert, "aI", alertId, 
				"aT", Request.QueryString["aT"]));

			return ret;
		}
		
		/// <summary>
		/// Sends the chosen response to bemcmd with -o46; both the id and the response word go
		/// through PlainArg, so "RETRY" passes unchanged. The cached alert list for the same type
		/// is cleared in both outcomes.
		/// </summary>
		protected MobileAdminDocument DoAlertRespond () {
			string responseType = Request.QueryString ["RT"];
			string alertId= Request.QueryString ["aI"];
			
			XmlPopup ret;
			
			string cmdResponse = RunBEMCMD ("-o46 -i{" + PlainArg(alertId) + "} -r" + PlainArg(responseType));
			
			if (cmdResponse == "1"){
				ret= new XmlPopup (GetLocalString("Respond to Alert Successful"),
					CreateUrl(DisplayAlertsInfo,
					"aT", Request.QueryString["aT"]));
			}
			else {
				ret= new XmlPopup (GetLocalString("Respond to Alert Not Successful"),
					CreateUrl(DisplayAlertsInfo, "aT", Request.QueryString["aT"]));
			}
			
			ret.AddClearCache(CreateUrl(DisplayAlertsInfo, "aT", Request.QueryString["aT"]));
			
			return ret;
			
		}
		
		#endregion
		
		#region Job Setup
		
		/// <summary>
		/// Static menu leading to the jobs list and the selection lists; it runs no queries or
		/// commands.
		/// </summary>
		protected MobileAdminDocument DisplayJobSetup() {
			XmlList ret = new XmlList (GetLocalString("Job Setup {0}", ServerName));
				
			ret.AddItem (GetLocalString("Jobs"), 
				CreateUrl (DisplayJobSetupJobs));			
			ret.AddItem (GetLocalString("Selection Lists"),
				CreateUrl (DisplayJobSetupSelLists));
			ret.AddBack (GetLocalString("Back"), ServiceHomePage);
			
			return ret;
		}
		
		/// <summary>
		/// Lists selection lists that are backup or restore scripts. It first reads every script
		/// name from one -o251 run, then runs -o507 once per name, which replaces cmdResponseNV
		/// each time.
		/// </summary>
		protected MobileAdminDocument DisplayJobSetupSelLists() {
			XmlList ret = new XmlList (GetLocalString("Selection Lists {0}",ServerName), 
				true,
				Request,
				40,
				true,
				null,
				"be.png");
			
			RunBEMCMD("-o251");
			// Names must be read before the loop, since each -o507 call inside it overwrites
			// cmdResponseNV; repeated SCRIPT NAME lines come back comma-joined, such as "A,B,C".
			string scriptNames= cmdResponseNVGet("SCRIPT NAME");
			string[] nameStrs = scriptNames.Split(',');
			
			for (int i = 0; i < nameStrs.Length ; i++) {
				RunBEMCMD("-o507 -s\"" + StripQuotes(nameStrs[i]) + "\"");
				
				string scrType =cmdResponseNVGet("SCRIPT TYPE").Trim();
				string description =cmdResponseNVGet("DESCRIPTION").Trim();	
				// A substring test, so any SCRIPT TYPE containing "Backup" or "Restore" is listed
				// and other types are left out.
				if ((scrType.IndexOf("Backup") != -1)  || (scrType.IndexOf("Restore") != -1)) {
					ret.AddItem(nameStrs[i] + " " + description,
							CreateUrl(DisplayJobSetupPropSelsList, "scriptName", nameStrs[i]));
				}
			}
			
			ret.AddBack (GetLocalString("Back"), CreateUrl(DisplayJobSetup));

			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Returns "" for an index beyond the array, so parallel comma lists of different lengths
		/// can be walked by the longest one without failing.
		/// </summary>
		private static string EntryAt(string[] entries, int index) {
			return index < entries.Length ? entries[index] : "";
		}
		
		/// <summary>
		/// Shows one selection list from a single -o507 run. Each key's values arrive comma-joined
		/// and are split into parallel arrays; entry i of each array forms one selection group.
		/// </summary>
		protected MobileAdminDocument DisplayJobSetupPropSelsList() {
			string scriptName= Request.QueryString ["scriptName"];

			RunBEMCMD("-o507 -s\"" + StripQuotes(scriptName) + "\"");
			
			XmlForm ret = new XmlForm (GetLocalString("Selection List: {0}",scriptName),
				"be.png");

			ret.AddLabel(GetLocalString("Description: "), cmdResponseNVGet("DESCRIPTION"));
			
			string[] networkName = cmdResponseNVGet("NETWORK NAME").Trim().Split(',');
			string[] deviceSelection = cmdResponseNVGet("DEVICE SELECTION").Trim().Split(',');
			string[] serverName = cmdResponseNVGet("SERVER NAME").Trim().Split(',');
			string[] resource= cmdResponseNVGet("RESOURCE NAME").Trim().Split(',');
			string[] pathName= cmdResponseNVGet("PATH NAME").Trim().Split(',');
			string[] fileName= cmdResponseNVGet("FILE NAME").Trim().Split(',');
			
			// The PATH NAME list sets the number of groups; PATH NAME "\a,\b" with FILE NAME "*.*"
			// shows two groups, the second with an empty file name.
			for (int i = 0; i < pathName.Length; i++) {
				ret.AddLabel(GetLocalString("Network Name: "), EntryAt(networkName, i));
				ret.AddLabel(GetLocalString("Device Selection: "), EntryAt(deviceSelection, i));
				ret.AddLabel(GetLocalString("Server Name: "), EntryAt(serverName, i));
				ret.AddLabel(GetLocalString("Resource Name: "), EntryAt(resource, i));
				ret.AddLabel(GetLocalString("Path Name: "), pathName[i]);
				ret.AddLabel(GetLocalString("File Name: "), EntryAt(fileName, i));
			}
			
			ret.AddBack(GetLocalString("Back"),CreateUrl(DisplayJobSetupSelLists));
			return ret;
		}
		
		/// <summary>
		/// Lists every job name from the Jobs table, trimmed, each linking to its properties page
		/// by name.
		/// </summary>
		protected MobileAdminDocument DisplayJobSetupJobs() {
			XmlList ret = new XmlList (GetLocalString("Job Setup {0}",ServerName), 
				true,
				Request,
				40,
				true,
				null,
				"be.png");
				
			SqlDataReader reader = doQuery("select JobName from Jobs");
			string scriptName;
			
			while (reader.Read()){
				scriptName = reader.GetValue(0).ToString().Trim();
				ret.AddItem(scriptName,
					CreateUrl(DisplayJobSetupProp, "scriptName", scriptName));
			}
			
			ret.AddBack(GetLocalString("Back"),CreateUrl(DisplayJobSetup));
			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Job properties form looked up by job name. For backup jobs it shows selections, target
		/// device and media set; for restore jobs it shows restore entries and media labels. Each
		/// of those two types also gets a Run Now action, and a Schedule link appears only when
		/// CurrentStatus is 18.
		/// </summary>
		protected MobileAdminDocument DisplayJobSetupProp () {
			string scriptName = Request.QueryString["scriptName"];
			
			SqlDataReader reader= doParamQuery("select TaskTypeID,CurrentStatus,ScriptID,JobId from Jobs where JobName=@p0", scriptName);
			reader.Read();
			
			// The English name from JobType is compared with "Backup" and "Restore" below and is
			// also passed to the Run Now handler as scriptType.
			string scriptType = JobType(reader.GetValue(0).ToString());
			string scriptId = reader.GetValue(2).ToString();
			
			XmlForm ret = new XmlForm (GetLocalString("Job Properties: {0}",scriptName),
				"be.png");
				
				ret.AddLabel(GetLocalString("Job Type"),scriptType);
				
				if (scriptType == "Backup") {
					SqlDataReader scrEntreader = doParamQuery("select Network,DeviceSelectionName,PathName,FileName from BackupScriptEntries where ScriptId=@p0", scriptId);
								
					while (scrEntreader.Read()) {
						string path = scrEntreader.GetValue(2).ToString();
					    // Builds Network\DeviceSelectionName\PathName\FileName; the value first
					    // read into path is replaced here.
					    path = scrEntreader.GetValue(0).ToString() + "\\" + scrEntreader.GetValue(1).ToString() + "\\" + scrEntreader.GetValue(2).ToString() + "\\" + scrEntreader.GetValue(3).ToString();
						ret.AddLabel(GetLocalString("Selection: "),path);
					}
					
					// The job's JobId is used as JobInstanceID. Its TargetID is matched against
					// Device.DeviceGuid, and its MediaSetID, read by a second query, against
					// MediaSet.MediaSetGuid.
					SqlDataReader jobreader = doParamQuery("select TargetID from BackupJobInstance where JobInstanceID=@p0", reader.GetValue(3).ToString());
					if (jobreader.Read()){

						SqlDataReader devreader = doParamQuery("select DeviceName from Device where DeviceGuid=@p0", jobreader.GetValue(0).ToString());
						if (devreader.Read()){
							ret.AddLabel(GetLocalString("Device Name: "),devreader.GetValue(0).ToString());
						}
						jobreader = doParamQuery("select MediaSetID from BackupJobInstance where JobInstanceID=@p0", reader.GetValue(3).ToString());
						if (jobreader.Read()){
						
							SqlDataReader medreader = doParamQuery("select MediaSetName from MediaSet where MediaSetGuid=@p0", jobreader.GetValue(0).ToString());
							if (medreader.Read()){
								ret.AddLabel(GetLocalString("Media Set Name:"),medreader.GetValue(0).ToString());
							}
						
						}						
					}
					
					ret.AddPost(GetLocalString("Run Now"), CreateUrl(DoJobSetupRunJob,"scriptName", scriptName, "scriptType", "Backup"), "command=runJob", string.Format(GetLocalString("Run Job '{0}'"),scriptName));
				}
				else if (scriptType == "Restore") {
					
					SqlDataReader scrEntreader = doParamQuery("select DeviceName,PathName,FileName,SetNumber,MediaNumber,MediaGuid from RestoreScriptEntries where ScriptId=@p0", reader.GetValue(2).ToString());
	
					while (scrEntreader.Read()) {
						ret.AddLabel("Device Name: ",scrEntreader.GetValue(scrEntreader.GetOrdinal("DeviceName")).ToString());
						ret.AddLabel("Path Name: ",scrEntreader.GetValue(scrEntreader.GetOrdinal("PathName")).ToString());
						ret.AddLabel("File Name: ",scrEntreader.GetValue(scrEntreader.GetOrdinal("FileName")).ToString());
						ret.AddLabel("Set Number: ",scrEntreader.GetValue(scrEntreader.GetOrdinal("SetNumber")).ToString());
						ret.AddLabel("Media Number: ",scrEntreader.GetValue(scrEntreader.GetOrdinal("MediaNumber")).ToString());
						string medId= scrEntreader.GetValue(scrEntreader.GetOrdinal("MediaGuid")).ToString();
						SqlDataReader medlabelreader = doParamQuery("select MediaLabel from Media where MediaGuid=@p0", medId);
						if (medlabelreader.Read()){
							ret.AddLabel("MediaLabel",medlabelreader.GetValue(medlabelreader.GetOrdinal("MediaLabel")).ToString());
						}
					}
					
					ret.AddPost(GetLocalString("Run Now"), CreateUrl(DoJobSetupRunJob,"scriptName", scriptName, "scriptType", "Restore"),"command=runJob",string.Format(GetLocalString("Run Job '{0}'"),scriptName));
				}
				
				// Status 18 maps to "Scheduled" in JobStatus, so only scheduled jobs get a
				// Schedule link.
				if (reader.GetValue(1).ToString() == "18") {
					ret.AddLink(GetLocalString("Schedule"), CreateUrl(DisplayJobSetupPropSched, "scriptName", scriptName));
				}
				
				ret.AddLink(GetLocalString("Selections"),CreateUrl(DisplayJobSetupPropSels,"scriptName", scriptName));
				ret.AddLink(GetLocalString("Details"),CreateUrl(DisplayJobSetupAllInfo,"scriptName", scriptName));
			
				ret.AddBack(GetLocalString("Back"),CreateUrl(DisplayJobSetupJobs));
				Response.StatusCode = 400;
				return ret;
		}
		
		/// <summary>
		/// Shows the schedule part of the -o506 -d3 output for the job name, starting at the first
		/// "SCHEDULE ID" text.
		/// </summary>
		protected MobileAdminDocument DisplayJobSetupPropSched() {
			
			string scriptName= Request.QueryString ["scriptName"];

			RunBEMCMD("-o506 -d3 -j\""+StripQuotes(scriptName)+"\"");
			cmdResponseStr= cmdResponseStr.Substring (cmdResponseStr.IndexOf ("SCHEDULE ID"));
			
			XmlText ret = new XmlText (GetLocalString("Schedule '{0}'",scriptName),
				cmdResponseStr, false);
			
			ret.AddBack(GetLocalString("Back"),CreateUrl(DisplayJobSetupProp, "scriptName", scriptName));
			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Shows the full -o506 output for the job, with runs of four equals signs or dashes
		/// reduced to one as on the log page.
		/// </summary>
		protected MobileAdminDocument DisplayJobSetupAllInfo() {
			string scriptName= Request.QueryString ["scriptName"];

			RunBEMCMD("-o506 -j\""+StripQuotes(scriptName)+"\"");
			cmdResponseStr= cmdResponseStr.Replace("====","=");
			cmdResponseStr= cmdResponseStr.Replace("----","-");
			
			XmlText ret = new XmlText (GetLocalString("Details '{0}'",scriptName), 
				cmdResponseStr,false);
				
			ret.AddBack(GetLocalString("Back"),CreateUrl(DisplayJobSetupProp, "scriptName", scriptName));
			return ret;
		}
		
		/// <summary>
		/// Shows the -o506 -d2 output from the first "SCRIPT ID" onward; when that text is absent
		/// the whole output is shown.
		/// </summary>
		protected MobileAdminDocument DisplayJobSetupPropSels() {
			
			string scriptName= Request.QueryString ["scriptName"];

			RunBEMCMD("-o506 -d2 -j\"" + StripQuotes(scriptName) + "\"");
			int scriptIdIndex = cmdResponseStr.IndexOf ("SCRIPT ID");
			if (scriptIdIndex >= 0) {
				cmdResponseStr= cmdResponseStr.Substring (scriptIdIndex);
			}
			
			XmlText ret = new XmlText (GetLocalString("Selections '{0}'",scriptName), cmdResponseStr, false);
			
			ret.AddBack(GetLocalString("Back"),CreateUrl(DisplayJobSetupProp, "scriptName", scriptName));
			
			return ret;
		}
		
		/// <summary>
		/// Runs a job by name as chosen by scriptType: Backup uses -o1, Restore uses -o7, and any
		/// other value returns a popup without running bemcmd. On a run, the job's properties page
		/// is cleared from cache in both outcomes.
		/// </summary>
		protected MobileAdminDocument DoJobSetupRunJob () {
			string scriptName = Request.QueryString ["scriptName"];
			string scriptType = Request.QueryString ["scriptType"];
			
			string cmd;

			if (scriptType == "Backup") {
				cmd= "-o1 -j\"" + StripQuotes(scriptName) + "\"";
			}
			else if (scriptType == "Restore") {
				cmd= "-o7 -j\"" + StripQuotes(scriptName) + "\"";
			} 
			else {
				return new XmlPopup (GetLocalString("Job {0} Is Wrong Type For Run Now Operation",scriptName));
			}

			string cmdResponse = RunBEMCMD(cmd);
			XmlPopup ret;

			if (cmdResponse == "1"){
				ret= new XmlPopup (GetLocalString("Job {0} Started",scriptName));
			}
			else{
				ret= new XmlPopup (GetLocalString("Could Not Start Job {0}",scriptName));
			}
			
			ret.AddClearCache(CreateUrl(DisplayJobSetupProp, "scriptName", scriptName));
			
			return ret;
		}
		
		/// <summary>
		/// Form for the database name and instance name, filled with the stored values and posted
		/// to DoBEAuthenticate.
		/// </summary>
		protected MobileAdminDocument DisplayBEAuthenticate() {
			XmlForm ret = new XmlForm (GetLocalString("Backup Exec {0}",ServerName), 
				"be.png");
			
			ret.AddTextfield(GetLocalString("Database Name"),
				CurrentUserInfo.GetProperty(ServerName,"BackupExecDataBaseName", false),false);
			
			ret.AddTextfield(GetLocalString("Database Instance Name"),
				CurrentUserInfo.GetProperty(ServerName,"BackupExecDataBaseInstanceName", false),false);

			ret.AddSubmit(GetLocalString("Save"), 
				CreateUrl(DoBEAuthenticate),
				GetLocalString("Saving password"));
	
			ret.AddBack (GetLocalString("Back"), ServiceHomePage);
	
			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Form for the database host, the target of the home page's connection-failure popup; it
		/// posts to DoBESetDBHostName.
		/// </summary>
		protected MobileAdminDocument DisplayBESetDBHostName() {
			XmlForm ret = new XmlForm (GetLocalString("Backup Exec {0}",ServerName), 
				"be.png");
			
			ret.AddTextfield(GetLocalString("Backup Exec Database Server Host Name"),
				CurrentUserInfo.GetProperty(ServerName, "BackupExecDataBaseHostName", false), false);

			ret.AddSubmit(GetLocalString("Save"), 
				CreateUrl(DoBESetDBHostName),
				GetLocalString("Saving password"));
	
			ret.AddBack (GetLocalString("Back"), ServiceHomePage);
	
			Response.StatusCode = 400;
			return ret;
		}
		
		/// <summary>
		/// Saves the trimmed host name from the posted field with the same localized label;
		/// databaseHostName reads it when its cache is still null. The home page is cleared from
		/// cache so its probe runs again.
		/// </summary>
		protected MobileAdminDocument DoBESetDBHostName() {
			CurrentUserInfo.SetProperty (ServerName, "BackupExecDataBaseHostName",
					Request.Form[GetLocalString("Backup Exec Database Server Host Name")].Trim(), false);
			CurrentUserInfo.Save();
			
			XmlPopup ret = new XmlPopup ("Backup Exec Database Server Host Name Saved",
					CreateUrl(DisplayServiceHomePage));
			ret.AddClearCache(CreateUrl(DisplayServiceHomePage));
			
			return ret;
		}

		/// <summary>
		/// Saves the posted database and instance names, trimmed, and clears the cached home page.
		/// An empty instance name makes instanceName return null, so the connection then uses the
		/// host without an instance.
		/// </summary>
		protected MobileAdminDocument DoBEAuthenticate(){

			// Both values are saved plain, as the home page seeds them and the database properties
			// read them.
			CurrentUserInfo.SetProperty (ServerName, "BackupExecDataBaseName",
				Request.Form[GetLocalString("Database Name")].Trim(), false);
			CurrentUserInfo.SetProperty (ServerName, "BackupExecDataBaseInstanceName",
				Request.Form[GetLocalString("Database Instance Name")].Trim(), false);
		
			CurrentUserInfo.Save();

			XmlPopup ret = new XmlPopup (GetLocalString("Authentication Information Saved"),
				CreateUrl(DisplayServiceHomePage));
			ret.AddClearCache(CreateUrl(DisplayServiceHomePage));
			
			return ret;
		}

		/// <summary>
		/// Removes both stored database settings. On the next home page visit, if the database name
		/// then reads back null or empty, the defaults are seeded again before the probe runs.
		/// </summary>
		protected MobileAdminDocument DoBEClearAuthenticate() {
			CurrentUserInfo.RemoveProperty (ServerName, "BackupExecDataBaseName");
			CurrentUserInfo.RemoveProperty (ServerName, "BackupExecDataBaseInstanceName");
			CurrentUserInfo.Save();

			XmlPopup ret = new XmlPopup (GetLocalString("Authentication Information Cleared"),
				CreateUrl(DisplayServiceHomePage));
			ret.AddClearCache(CreateUrl(DisplayBEAuthenticate));
			
			return ret;
		}
		
		#endregion
		#endregion
	}
}
