/*
 * Serves the pages a mobile client uses to administer the SQL Server instances on a managed
 * server, built on the WMI page base class. Instances are found by scanning Win32_Service through
 * WMI for sqlservr.exe. Every other page reads "instance" and its other keys from the query
 * string, runs T-SQL or system procedures through doQuery and doNonQuery, and returns a list,
 * form, text or popup whose links CreateUrl points back at methods here; the connection string
 * comes from GetConnectionString, which uses the current user's stored login. Each helper replaces
 * the shared connection field, and DispatchMethod closes whatever it holds once the page method
 * has returned, so readers from doQuery stay readable while a page is built. Changes answer with
 * popups that pass the pages they make stale to AddClearCache, and service start, stop, pause and
 * resume go through WMI methods on the Win32_Service object.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Globalization;
using System.Management;
using System.Data.SqlClient;
using System.Data;

namespace Quamelor.MobileAdmin{
public class MSSQLClient:Quamelor.MobileAdmin.WMIPage{
/// <summary>
/// The most recently opened connection. doQuery, doNonQuery and the methods that open their own
/// connection each assign a new one here, and DispatchMethod's finally block closes whichever
/// connection the field holds when the page is done. Readers returned by doQuery read through this
/// connection, so nothing may close it before such a reader has been read.
/// </summary>
SqlConnection connection;

#region Dispatch
/// <summary>
/// Runs the page method chosen by the base dispatch and turns database failures into a popup
/// instead of an error page. Any exception that is neither a SqlException (direct or inner) nor
/// mentions "MDAC" is rethrown unchanged, including the ArgumentException from CheckSize and
/// CheckIdentifier and the FormatException from int.Parse.
/// </summary>
override protected void DispatchMethod() {
	try {
		base.DispatchMethod();
	} catch (Exception e) {
		// The SqlException is accepted either as the thrown exception itself or as its
		// InnerException, one level deep only; a SqlException nested deeper falls through to the
		// MDAC test.
		SqlException sqle = null;
		if (e is SqlException)
			sqle = (SqlException)e;
		else if (e.InnerException is SqlException)
			sqle = (SqlException)e.InnerException;
		if (sqle != null) {
			// Status 400 marks the answer as a failure while the popup body still carries the
			// server's own message text.
			Response.StatusCode = 400;
			XmlPopup popup = new XmlPopup(GetLocalString("Error"), sqle.Message, null);
			popup.WriteResponse(Response);
		} else if (e.ToString().IndexOf("MDAC") >= 0) {
			Response.StatusCode = 400;
			XmlPopup popup = new XmlPopup(GetLocalString("MDACRequired"));
			popup.WriteResponse(Response);
		} else
			throw e;
	} finally {
		// The finally runs after success and after failure, so a reader left open by a page
		// method, or a connection left open by a command that threw, is released here; only a
		// connection still in the Open state is closed.
		if (connection != null && connection.State == ConnectionState.Open)
			connection.Close();
	}
}
#endregion

#region ServiceHomePage
/// <summary>
/// Builds the instance list from Win32_Service. A service counts when its PathName, lowercased,
/// contains "sqlservr.exe"; services without a PathName are skipped. A '$' after the first
/// character of the service name marks a named instance whose name is the rest, so "MSSQL$SALES"
/// gives the entry ServerName\SALES with instance=SALES in its URL, while a name without '$' gives
/// the default-instance entry whose URL has no instance key at all.
/// </summary>
override protected MobileAdminDocument DisplayServiceHomePage() {
	XmlList list = new XmlList(GetLocalString("Title"));
	ManagementObjectCollection objs = GetManagementObjectSet("Win32_Service");
	foreach (ManagementObject obj in objs) {
		string pathname = (string)obj["PathName"];
		if (pathname != null && pathname.ToLower().IndexOf("sqlservr.exe") >= 0) {
			string instanceName = null;
			string serviceName = (string)obj["Name"];
			// The test is IndexOf > 0 rather than >= 0, so a '$' at position 0 leaves instanceName
			// null and that service is listed as the default instance.
			if (serviceName.IndexOf((char)'$') > 0)
				instanceName = serviceName.Substring(serviceName.IndexOf((char)'$') + 1);
			if (instanceName != null)
				list.AddItem(ServerName + "\\" + instanceName, 
					CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instanceName),
					"exchange_server.png");
			else
				list.AddItem(ServerName, CreateUrl(new MobileAdminCommand(DisplayInstance)),
					"exchange_server.png");
		}
	}
	// Back leads to the server's own home page, one level above this service.
	list.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
	return list;
}
#endregion

#region Login/Passwords
/// <summary>
/// Shows the login form for one instance, prefilled from the value stored under "MSSQLCredentials$"
/// plus the instance name. With no instance the key is "MSSQLCredentials$" alone, the same key
/// DoLogin writes and GetConnectionString reads for the default instance.
/// </summary>
private MobileAdminDocument DisplayCredentials() {
	string instance = Request.QueryString["instance"];

	string attribute = CurrentUserInfo.GetProperty(ServerName, "MSSQLCredentials$" + instance, true);
	string username = "";
	string password = "";
	if (attribute != null) {
		// The stored value has the form "login:password". Splitting with a limit of 2 keeps any
		// later colon inside the password: "sa:pa:ss" gives login "sa" and password "pa:ss".
		// DoLogin always writes a colon, so a stored value has both parts.
		username = attribute.Split(new char[] {':'}, 2)[0];
		password = attribute.Split(new char[] {':'}, 2)[1];
	}
	XmlForm credentials = new XmlForm(GetLocalString("SQL Server Login"));
	// The label joins server and instance with '/', while titles elsewhere use a backslash; it is
	// only display text.
	credentials.AddLabel(GetLocalString("SQL Server"), 
		instance == null ? ServerName : ServerName + "/" + instance);
	string[] options = new string[] { 
		GetLocalString("Use Windows authentication"), 
		GetLocalString("Use SQL Server authentication") 
	};
	// Index 1, SQL Server authentication, is preselected when a login is stored, and index 0,
	// Windows authentication, otherwise, matching GetConnectionString, which uses integrated
	// security exactly when nothing is stored.
	credentials.AddSelect(GetLocalString("Authentication mode"), options, null, 
		attribute == null ? 0 : 1);
	credentials.AddTextfield(GetLocalString("Login Name"), username, false);
	credentials.AddPassword(GetLocalString("Password"), password, false);
	// The submit carries the instance in its URL so DoLogin writes the same property key this form
	// read.
	credentials.AddSubmit(GetLocalString("Save"), 
		CreateUrl(new MobileAdminCommand(DoLogin), "instance", instance));
	credentials.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
	return credentials;
}

/// <summary>
/// Saves or clears the stored login, then proves it by reading sysdatabases in master on the
/// instance. Success gives a popup that leads on to the instance page; a SqlException gives a popup
/// with the server's message that leads back to this form. The login is stored before the test, so
/// a rejected one stays stored until changed; both popups clear the cached form and instance page
/// so they are rebuilt with the new setting.
/// </summary>
private MobileAdminDocument DoLogin() {
	string instance = Request.QueryString["instance"];
	
	try {
		// The posted select value is the option's localized label, so it is compared with the same
		// localized string the form offered; any other value, including a missing one, is treated
		// as SQL Server authentication.
		string authentication = Request.Form[GetLocalString("Authentication mode")];
		if (authentication == GetLocalString("Use Windows authentication")) {
			// Removing the property is what switches the instance back to Windows authentication,
			// since GetConnectionString falls back to integrated security when no value is stored.
			CurrentUserInfo.RemoveProperty(ServerName, "MSSQLCredentials$" + instance);
			CurrentUserInfo.Save();
		} else {
			// Login and password are trimmed and joined with a colon, the format that
			// DisplayCredentials and GetConnectionString split on the first colon; a login
			// containing a colon would therefore be cut at it when read back.
			CurrentUserInfo.SetProperty(ServerName, "MSSQLCredentials$" + instance,
				Request.Form[GetLocalString("Login Name")].Trim() + ":" + 
				Request.Form[GetLocalString("Password")].Trim(), true);
			CurrentUserInfo.Save();
		}
		// try logging in...if it succeeds, redirect to instance
		// otherwise, redirect to login credentials page with error popup
		SqlDataReader dr = doQuery("select name from sysdatabases", "master", instance);
		// doQuery opens the connection with the new setting, which is where a rejected login
		// raises SqlException; Read then fetches the first row. The reader is left open and
		// released with the connection by DispatchMethod.
		dr.Read();
		// The popup text is formatted with the posted login name; after choosing Windows
		// authentication that field holds whatever the form still showed.
		XmlPopup popup = new XmlPopup(GetLocalString("Logged in", new object[1] { Request.Form[GetLocalString("Login Name")] }), CreateUrl(
			new MobileAdminCommand(DisplayInstance), "instance", instance));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayCredentials),
			"instance", instance));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance),
			"instance", instance));
		return popup;
	} catch (SqlException sqle) {
		// Only SqlException is caught; this popup keeps the default status so the client follows
		// its link back to the form.
		XmlPopup popup = new XmlPopup(sqle.Message,
			CreateUrl(new MobileAdminCommand(DisplayCredentials), "instance", instance));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayCredentials),
			"instance", instance));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance), 
			"instance", instance));
		return popup;
	}
}
#endregion

#region Instance
/// <summary>
/// Shows the page for one instance, chosen by the live state of its Win32_Service entry. The
/// service must have "sqlservr.exe" in its PathName, matched case-sensitively here, and either have
/// no '$' in its name when no instance is given, or end with "$" plus the instance, so instance
/// "SALES" matches "MSSQL$SALES". When no instance is given, "$" + null is "$", so a name ending in
/// '$' also matches. The first matching service decides the page.
/// </summary>
private MobileAdminDocument DisplayInstance() {
	string instance = Request.QueryString["instance"];
	
	ManagementObjectCollection objs = GetManagementObjectSet("Win32_Service");
	foreach (ManagementObject obj in objs) {
		// fqn is only the display name used in titles, e.g. "HOST\SALES"; connections are built
		// separately by GetConnectionString.
		string fqn = instance != null ? ServerName + "\\" + instance : ServerName;
		string pathname = (string)obj["PathName"];
		string serviceName = (string)obj["Name"];
		if (pathname != null && pathname.IndexOf("sqlservr.exe") >= 0 &&
			((instance == null && serviceName.IndexOf("$") < 0) || 
				serviceName.EndsWith("$"+instance))) {
			string status = obj["State"].ToString();
			if (status != null) {
				// String.IsInterned returns the pooled string for any value equal to a case label,
				// because those literals are interned, so the switch still matches "Running" and
				// the rest by value; a state string absent from the pool yields null and goes to
				// the default case.
				switch (String.IsInterned(status)) {
				case "Stopped":
					// A stopped instance offers only Start. The post carries the exact service
					// name, so StartServer acts on this service without matching instance names
					// again.
					XmlForm stopped = new XmlForm(String.Format(GetLocalString("Instance Title"), fqn));
					stopped.AddLabel(GetLocalString("Server Stopped"));
					stopped.AddPost(GetLocalString("Start"),
						CreateUrl(new MobileAdminCommand(StartServer), "instance", instance,
						"service", (string)obj["Name"]),
						"command=start");
					stopped.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
						return stopped;
				case "Running":
					// check if we can get connection
					try {
						// Before the menu is shown, a read of sysdatabases in master proves that
						// the stored login, or Windows authentication, is accepted. A SqlException
						// here returns a 400 popup that leads to the credentials form and clears
						// the cached form and this page, so the user lands on the login screen
						// instead of a menu that would fail on every entry.
						SqlDataReader dr = doQuery("select name from sysdatabases", "master",
							instance);
						dr.Read();
					} catch (SqlException sqle) {
						Response.StatusCode = 400;
						XmlPopup error = new XmlPopup(sqle.Message,
							CreateUrl(new MobileAdminCommand(DisplayCredentials), "instance", 
							instance));
						error.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayCredentials),
							"instance", instance));
						error.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance), 
							"instance", instance));
						return error;
					}
					// Each menu entry passes the instance on in its URL; every page below reads it
					// back from the query string.
					XmlList page = new XmlList(String.Format(GetLocalString("Instance Title"), fqn));
					page.AddItem(GetLocalString("Databases"),
						CreateUrl(new MobileAdminCommand(Databases), "instance", instance),
						"folder.png");
					page.AddItem(GetLocalString("Management"),
						CreateUrl(new MobileAdminCommand(Management), "instance", instance),
						"folder.png");
					page.AddItem(GetLocalString("Replication"),
						CreateUrl(new MobileAdminCommand(Replication), "instance", instance),
						"folder.png");
					page.AddItem(GetLocalString("Replication Monitor"),
						CreateUrl(new MobileAdminCommand(ReplicationMonitor), "instance", instance),
						"proc.png");
					page.AddItem(GetLocalString("Security"),
						CreateUrl(new MobileAdminCommand(Security), "instance", instance),
						"folder.png");
					// Change Login reopens DisplayCredentials for this instance, the same form the
					// failed connection test leads to.
					page.AddLink(GetLocalString("Change Login"), 
						CreateUrl(new MobileAdminCommand(DisplayCredentials), "instance", instance));
					// Pause and Stop appear only when WMI reports that the service accepts them,
					// and each asks for confirmation with the service name filled into the
					// localized text.
					if ((bool)obj["AcceptPause"])
						page.AddPost(GetLocalString("Pause"),
							CreateUrl(new MobileAdminCommand(PauseServer), "instance", instance,
								"service", (string)obj["Name"]),
							"command=pause",
							String.Format(GetLocalString("Confirm Pause"),
								obj["Name"].ToString()));
					if ((bool)obj["AcceptStop"])
						page.AddPost(GetLocalString("Stop"),
							CreateUrl(new MobileAdminCommand(StopServer), "instance", instance,
								"service", (string)obj["Name"]),
							"command=stop",
							String.Format(GetLocalString("Confirm Stop"),
								obj["Name"].ToString()));
					page.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
					return page;
				// A paused instance offers Stop, when accepted, and Continue, which calls
				// ResumeServer; no connection test is made in this state.
				case "Paused":
					XmlForm paused = new XmlForm(String.Format(GetLocalString("Instance Title"), fqn));
					paused.AddLabel(GetLocalString("Server Paused"));
					if ((bool)obj["AcceptStop"])
						paused.AddPost(GetLocalString("Stop"),
							CreateUrl(new MobileAdminCommand(StopServer), "instance", instance,
								"service", (string)obj["Name"]),
							"command=stop",
							String.Format(GetLocalString("Confirm Stop"),
								obj["Name"].ToString()));
					paused.AddPost(GetLocalString("Continue"),
						CreateUrl(new MobileAdminCommand(ResumeServer), "instance", instance,
							"service", (string)obj["Name"]),
						"command=resume");
					paused.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
					return paused;
				// Any other state, such as a pending transition, shows the raw state text with
				// status 400 and only a Back link.
				default:
					Response.StatusCode = 400;
					XmlForm f = new XmlForm(String.Format(GetLocalString("Instance Title"), fqn));
					f.AddLabel(GetLocalString("SQL Server state unknown",
						new object[1] { obj["State"].ToString() }));
					f.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
					return f;
				}
			}
		}
	}
	// Reached when no service matched. The cleared URL is built the same way as the link that
	// leads here, with or without the instance key, so exactly that cached page is dropped.
	Response.StatusCode = 400;
	XmlPopup popup = new XmlPopup(GetLocalString("SQL Server Instance not found", 
		new object[1] { instance }), ServiceHomePage);
	if (instance != null)
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance), 
			"instance", instance));
	else
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance)));
	return popup;
}
#endregion

#region Databases
/// <summary>
/// Lists every database of the instance from master's sysdatabases, each linking to its menu with
/// the name in the URL. The reader is closed after the loop; its connection is closed by
/// DispatchMethod.
/// </summary>
private MobileAdminDocument Databases() {
	string instance = Request.QueryString["instance"];
	SqlDataReader dr = doQuery("select name from sysdatabases", "master", instance);
	XmlList databases = new XmlList(GetLocalString("Databases"), true);
	while (dr.Read())
		databases.AddItem(GetFieldValue(dr, "name"), 
			CreateUrl(new MobileAdminCommand(Database), "instance", instance,
				"database", GetFieldValue(dr, "name")), "db.png");
	dr.Close();
	databases.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance),
		"cancel");
	return databases;
}

/// <summary>
/// Menu for one database; every entry carries both instance and database on to the next page.
/// </summary>
private MobileAdminDocument Database() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	
	XmlList l = new XmlList(String.Format(GetLocalString("Database Title"), database));
	l.AddItem(GetLocalString("Tables"), 
		CreateUrl(new MobileAdminCommand(Tables), "instance", instance, 
			"database", database), "db_table.png");
	l.AddItem(GetLocalString("Views"), 
		CreateUrl(new MobileAdminCommand(Views), "instance", instance, 
			"database", database), "db_view.png");
	l.AddItem(GetLocalString("Stored Procedures"), 
		CreateUrl(new MobileAdminCommand(StoredProcedures), "instance", instance, 
			"database", database), "db_sp.png");
	l.AddItem(GetLocalString("Execute SQL Query"), 
		CreateUrl(new MobileAdminCommand(SQLQuery), "instance", instance, 
			"database", database), "question.png");
	l.AddLink(GetLocalString("Properties"), 
		CreateUrl(new MobileAdminCommand(DatabaseProperties), "instance", instance,
			"database", database));
	l.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Databases), "instance", instance), "cancel");
	return l;
}

/// <summary>
/// Shows sp_helpdb facts for one database, then counts its users from sp_who. Both steps share one
/// connection opened here to master, which matters because the temporary table #t holds the sp_who
/// rows only for that connection's session; closing the connection at the end discards it. The
/// database name goes into sp_helpdb as a double-quoted value with embedded quotes doubled by
/// EscapeQuoted.
/// </summary>
private MobileAdminDocument DatabaseProperties() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];

	connection = new SqlConnection(GetConnectionString("master", instance));
	connection.Open();
	SqlCommand c = connection.CreateCommand();
	c.CommandText = "sp_helpdb @dbname=\"" + EscapeQuoted(database) + "\"";

	XmlForm form;
	string status;
	SqlDataReader dr = c.ExecuteReader();
	// Only the first row of the first result set is read; it holds the summary columns status,
	// owner, created and db_size used below.
	dr.Read();
	form = new XmlForm(GetLocalString("Properties title", database));
	form.AddLabel(GetLocalString("Name"), database);
	status = GetFieldValue(dr, "status");
	form.AddLabel(GetLocalString("Status"), status);
	form.AddLabel(GetLocalString("Owner"), GetFieldValue(dr, "owner"));
	form.AddLabel(GetLocalString("Date Created"), GetFieldValue(dr, "created"));
	form.AddLabel(GetLocalString("Size"), GetFieldValue(dr, "db_size"));
	// "Space available" is shown as an empty label.
	form.AddLabel(GetLocalString("Space available"), "");
	dr.Close();

	// do query using sp_who
	try {
		// INSERT ... EXEC needs a target table whose columns match sp_who's result. The first
		// attempt assumes seven columns; if the server rejects it with a SqlException, the catch
		// builds the eight-column layout that adds ecid and tries again.
		c = connection.CreateCommand();
		c.CommandText = "create table #t (spid smallint, status nchar(30), loginname nchar(128), " +
			"hostname nchar(128), blk char(5), dbname nchar(128), cmd nchar(16))";
		c.ExecuteNonQuery();
		c = connection.CreateCommand();
		c.CommandText = "insert into #t (spid, status, loginname, hostname, blk, dbname, cmd) exec sp_who";
		c.ExecuteNonQuery();
	} catch (SqlException) {
		// The CREATE in the try block normally succeeded before the INSERT failed, so #t is
		// dropped first to free the name. Failures inside this fallback are not caught and reach
		// DispatchMethod.
		c = connection.CreateCommand();
		c.CommandText = "drop table #t";
		c.ExecuteNonQuery();
		c = connection.CreateCommand();
		c.CommandText = "create table #t (spid smallint, ecid smallint, status nchar(30), " +
			"loginname nchar(128), hostname nchar(128), blk char(5), dbname nchar(128), cmd " +
			"nchar(16))";
		c.ExecuteNonQuery();
		c = connection.CreateCommand();
		c.CommandText = "insert into #t (spid, ecid, status, loginname, hostname, blk, dbname, cmd) " +
			"exec sp_who";
		c.ExecuteNonQuery();
	}
	c = connection.CreateCommand();
	// Counts the distinct logins whose sp_who row shows the chosen database as the current one.
	c.CommandText = "select count(distinct loginname) from #t where dbname=@dbname";
	// The database name is bound as a parameter here rather than placed in the statement text.
	c.Parameters.AddWithValue("@dbname", database);
	dr = c.ExecuteReader();
	dr.Read();
	// Column 0 is the count, which is 0 when no session shows this database.
	form.AddLabel(GetLocalString("Number of users"), dr.GetValue(0).ToString());
	dr.Close();
	// The connection is closed here because the rest of the page needs no database; DispatchMethod
	// later finds it closed and leaves it.
	connection.Close();
	// Both links pass instance and database on; the file pages link back here.
	form.AddLink(GetLocalString("Transaction Log"),
		CreateUrl(new MobileAdminCommand(TransactionLog), "instance", instance,
			"database", database));
	form.AddLink(GetLocalString("Data Files"),
		CreateUrl(new MobileAdminCommand(DataFiles), "instance", instance,
			"database", database));
	form.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Database), "instance", instance,
		"database", database), "cancel");
	return form;
}

/// <summary>
/// Lists the data files of one database from sp_helpfile run in that database. Only rows whose
/// usage column equals exactly "data only" are shown, each as its logical name plus size in whole
/// megabytes, e.g. "Sales_Data (2 MB)" for a size of "2048 KB". Each entry links to DataFile with
/// the logical name as "file".
/// </summary>
private MobileAdminDocument DataFiles() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	XmlList list = new XmlList(GetLocalString("Data Files Title", database));

	SqlDataReader dr = doQuery("sp_helpfile", database, instance);
	while (dr.Read()) {
		if (GetFieldValue(dr, "usage").Equals("data only")) {
			// The size text goes through GetMBSize, so a size that is not a whole number followed
			// by a unit stops the whole list with a FormatException.
			list.AddItem(GetFieldValue(dr, "name") + " (" + 
				GetMBSize(GetFieldValue(dr, "size")) + " MB)",
				CreateUrl(new MobileAdminCommand(DataFile), "instance", instance,
					"database", database, "file", GetFieldValue(dr, "name")));
		}
	}
	dr.Close();
	
	list.AddPost(GetLocalString("Delete"), null, "command=delete",
		GetLocalString("Confirm Delete Data File"));
	
	list.AddLink(GetLocalString("Add"),
		CreateUrl(new MobileAdminCommand(AddDataFile), "instance", instance,
			"database", database));
	list.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(DatabaseProperties), "instance", instance,
			"database", database),
		"cancel");
	return list;
}

/// <summary>
/// Shows or changes one file of a database: GET builds the edit form, POST either removes the file
/// or changes it. Both changing statements run from master on a connection opened here, with the
/// database and file names as double-quoted identifiers whose quotes are doubled by EscapeQuoted.
/// </summary>
private MobileAdminDocument DataFile() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string file = Request.QueryString["file"];

	if (IsPost()) {
		string command = Request.Form["command"];
		// A post whose command field is "delete", sent by the form's Delete button, removes the
		// file; any other post, such as the Save submit, is handled as a save.
		if ("delete".Equals(command)) {
			connection = new SqlConnection(GetConnectionString("master", instance));
			connection.Open();
			SqlCommand c = connection.CreateCommand();
			c.CommandText = "ALTER DATABASE \"" + EscapeQuoted(database) + "\" REMOVE FILE \"" +
				EscapeQuoted(file) + "\"";
			// If the server refuses the removal, the SqlException skips the Close below and
			// reaches DispatchMethod, which shows its message and closes the connection.
			c.ExecuteNonQuery();
			connection.Close();
			XmlPopup popup = new XmlPopup(GetLocalString("Deleted"),
				CreateUrl(new MobileAdminCommand(DataFiles), "instance", instance, 
					"database", database));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DataFile), 
				"instance", instance, "database", database, "file", file));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DataFiles), 
				"instance", instance, "database", database));
			return popup;
		} else {
			// The save rebuilds only the clauses that differ from the file's current sp_helpfile
			// row, so an unchanged form issues no ALTER at all. Each clause starts with ", " so it
			// can follow NAME=... inside MODIFY FILE (...).
			string cmd = "";
			SqlDataReader fileReader = doQuery("sp_helpfile @filename=\"" + EscapeQuoted(file) + "\"", database, instance);
			fileReader.Read();
			// Sizes are compared in whole megabytes through GetMBSize, so "1024 KB" on the server
			// and "1" from the form count as equal and no SIZE clause is added; GetMBSize throws
			// FormatException for a value it cannot parse.
			if (GetMBSize(GetFieldValue(fileReader, "size")) != 
				GetMBSize(Request.Form[GetLocalString("Space allocated")])) {
				// CheckSize throws ArgumentException for anything that is not a number with an
				// optional KB, MB, GB, TB or % suffix; that exception is neither a SqlException
				// nor about MDAC, so DispatchMethod rethrows it.
				cmd += ", SIZE=" + CheckSize(Request.Form[GetLocalString("Space allocated")]);
			}
			// MAXSIZE and FILEGROWTH are compared as text; the form was filled with the same
			// trimmed strings GetFieldValue returns, so an untouched field matches and adds
			// nothing.
			if (!GetFieldValue(fileReader, "maxsize").Equals(
				Request.Form[GetLocalString("Maximum file size")])) {
				cmd += ", MAXSIZE=\"" + EscapeQuoted(Request.Form[GetLocalString("Maximum file size")]) + "\"";
			}
			if (!GetFieldValue(fileReader, "growth").Equals(
				Request.Form[GetLocalString("Growth")])) {
				cmd += ", FILEGROWTH=" + CheckSize(Request.Form[GetLocalString("Growth")]);
			}
			// The reader is closed before a new connection replaces the field, since only the
			// field's connection is closed by DispatchMethod.
			fileReader.Close();
			if (cmd.Length > 0) {
				connection = new SqlConnection(GetConnectionString("master", instance));
				connection.Open();
				SqlCommand c = connection.CreateCommand();
				// Example: with only the size changed to 5 for file "Sales_Data" in "Sales", the
				// text becomes ALTER DATABASE "Sales" MODIFY FILE (NAME="Sales_Data", SIZE=5).
				c.CommandText = "ALTER DATABASE \"" + EscapeQuoted(database) + "\" MODIFY FILE (NAME=\"" + 
					EscapeQuoted(file) + "\"" + cmd + ")";
				c.ExecuteNonQuery();
				connection.Close();
			}
			// The popup clears this file's cached form so the new values are reloaded on the next
			// visit.
			XmlPopup popup = new XmlPopup(GetLocalString("Saved"));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(DataFile), 
				"instance", instance, "database", database, "file", file));
			return popup;
		}
	}
	
	// GET path: sp_helpfile with @filename returns the one file's row, read once to fill the form.
	// Space allocated is shown in megabytes; Growth and Maximum file size keep the server's text
	// so a later save can compare them unchanged.
	SqlDataReader dr = doQuery("sp_helpfile @filename=\"" + EscapeQuoted(file) + "\"", database, instance);
	dr.Read();
	XmlForm form = new XmlForm(file);
	form.AddLabel(GetLocalString("File Name"), file);
	form.AddLabel(GetLocalString("Location"), GetFieldValue(dr, "filename"));
	form.AddNumeric(GetLocalString("Space allocated"), 
		GetMBSize(GetFieldValue(dr, "size")), true);
	form.AddLabel(GetLocalString("Filegroup"), GetFieldValue(dr, "filegroup"));
	form.AddTextfield(GetLocalString("Growth"), GetFieldValue(dr, "growth"), true);
	form.AddTextfield(GetLocalString("Maximum file size"), GetFieldValue(dr, "maxsize"), true);
	dr.Close();
	
	// Delete posts command=delete back to this same URL, which is the delete branch above; Save
	// submits the form fields, which reach the save branch.
	form.AddPost(GetLocalString("Delete"), 
		CreateUrl(new MobileAdminCommand(DataFile), "instance", instance,
			"database", database, "file", file),
		"command=delete", GetLocalString("Confirm Delete Data File"));
	form.AddSubmit(GetLocalString("Save"));

	form.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(DataFiles), "instance", instance,
			"database", database),
		"cancel");
	return form;
}

/// <summary>
/// Takes a string that has the form of a size, like 1024 KB or 512 MB, and returns
/// the number of mb in it.
/// </summary>
private int GetMBSize(string size) {
	// Exactly one space is expected between number and unit, and units match case-sensitively. The
	// division is integer division: "1536 KB" gives 1 and "512 KB" gives 0, while "2 GB" gives
	// 2048 and "1 TB" gives 1048576. A value with no unit, such as the form's "5", is taken as
	// already in megabytes. A decimal such as "1.5 GB" or any other text makes int.Parse throw
	// FormatException, a null size throws NullReferenceException, and 2048 TB or more exceeds the
	// int range.
	if (size.EndsWith(" KB"))
		return int.Parse(size.Substring(0, size.IndexOf(' '))) / 1024;
	if (size.EndsWith(" MB"))
		return int.Parse(size.Substring(0, size.IndexOf(' ')));
	if (size.EndsWith(" GB"))
		return int.Parse(size.Substring(0, size.IndexOf(' '))) * 1024;
	if (size.EndsWith(" TB"))
		return int.Parse(size.Substring(0, size.IndexOf(' '))) * 1024 * 1024;
	return int.Parse(size);
}

/// <summary>
/// Form for a new data file, with defaults of 1 MB allocated, "10 %" growth and "Unlimited" maximum
/// size. The filegroup choices are the groupname values from sp_helpfilegroup in the database, with
/// the first one preselected. The submit goes to CreateDataFile with instance and database in the
/// URL.
/// </summary>
private MobileAdminDocument AddDataFile() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	XmlForm f = new XmlForm(GetLocalString("New Data File"));
	f.AddTextfield(GetLocalString("File Name"), "", true);
	f.AddTextfield(GetLocalString("Location"), "", true);
	f.AddNumeric(GetLocalString("Space allocated"), "1", true);
	
	SqlDataReader dr = doQuery("sp_helpfilegroup", database, instance);
	ArrayList groups = new ArrayList();
	while (dr.Read())
		groups.Add(GetFieldValue(dr, "groupname"));
	dr.Close();
	
	f.AddSelect(GetLocalString("Filegroup"), 
		(string[])groups.ToArray(System.Type.GetType("System.String")), null, 0);
	f.AddTextfield(GetLocalString("Growth"), "10 %", true);
	f.AddTextfield(GetLocalString("Maximum file size"), "Unlimited", true);
	f.AddSubmit(GetLocalString("Save"),
		CreateUrl(new MobileAdminCommand(CreateDataFile), "instance", instance, "database", database));
	f.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(DataFiles), "instance", instance, 
			"database", database), "cancel");
	return f;
}

/// <summary>
/// Adds a data file with one ALTER DATABASE ... ADD FILE statement run from master. Names,
/// location, maximum size and filegroup are double-quoted with embedded quotes doubled; size and
/// growth pass CheckSize, which throws ArgumentException before anything runs if either is
/// malformed. With the form defaults, name "Extra" and filegroup "PRIMARY" the statement ends
/// (NAME="Extra", FILENAME="...", SIZE=1, MAXSIZE="Unlimited", FILEGROWTH=10 %) TO FILEGROUP
/// "PRIMARY".
/// </summary>
private MobileAdminDocument CreateDataFile() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	connection = new SqlConnection(GetConnectionString("master", instance));
	connection.Open();
	SqlCommand c = connection.CreateCommand();
	c.CommandText = "ALTER DATABASE \"" + EscapeQuoted(database) + "\" ADD FILE " + 
		"(NAME=\"" + EscapeQuoted(Request.Form[GetLocalString("File Name")]) + "\", " +
		"FILENAME=\"" + EscapeQuoted(Request.Form[GetLocalString("Location")]) + "\", " + 
		"SIZE=" + CheckSize(Request.Form[GetLocalString("Space allocated")]) + ", " +
		"MAXSIZE=\"" + EscapeQuoted(Request.Form[GetLocalString("Maximum file size")]) + "\", " +
		"FILEGROWTH=" + CheckSize(Request.Form[GetLocalString("Growth")]) + ") " +
		"TO FILEGROUP \"" + EscapeQuoted(Request.Form[GetLocalString("Filegroup")]) + "\"";
	c.ExecuteNonQuery();
	connection.Close();
	// The popup leads back to the file list and clears its cached copy so the new file appears.
	XmlPopup popup = new XmlPopup(GetLocalString("Saved"),
		CreateUrl(new MobileAdminCommand(DataFiles), "instance", instance, "database", database));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(DataFiles), 
		"instance", instance, "database", database));
	return popup;
}

/// <summary>
/// Same as DataFiles but keeps the rows whose usage is exactly "log only", each linking to LogFile;
/// Back returns to DatabaseProperties.
/// </summary>
private MobileAdminDocument TransactionLog() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	XmlList list = new XmlList(GetLocalString("Transaction Log Title", database));

	SqlDataReader dr = doQuery("sp_helpfile", database, instance);
	while (dr.Read()) {
		if (GetFieldValue(dr, "usage").Equals("log only")) {
			list.AddItem(GetFieldValue(dr, "name") + " (" + 
				GetMBSize(GetFieldValue(dr, "size")) + " MB)",
				CreateUrl(new MobileAdminCommand(LogFile), "instance", instance,
					"database", database, "file", GetFieldValue(dr, "name")));
		}
	}
	dr.Close();
	
	list.AddPost(GetLocalString("Delete"), null, "command=delete",
		GetLocalString("Confirm Delete Log File"));
	
	list.AddLink(GetLocalString("Add"),
		CreateUrl(new MobileAdminCommand(AddLogFile), "instance", instance,
			"database", database));
	list.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(DatabaseProperties), "instance", instance,
			"database", database),
		"cancel");
	return list;
}

/// <summary>
/// Mirrors DataFile for a log file, with the same delete and save branches, the same megabyte and
/// text comparisons and the same statement shapes. The form has no filegroup label, and Delete,
/// Back and the popups point to LogFile and TransactionLog.
/// </summary>
private MobileAdminDocument LogFile() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string file = Request.QueryString["file"];

	if (IsPost()) {
		string command = Request.Form["command"];
		if ("delete".Equals(command)) {
			connection = new SqlConnection(GetConnectionString("master", instance));
			connection.Open();
			SqlCommand c = connection.CreateCommand();
			c.CommandText = "ALTER DATABASE \"" + EscapeQuoted(database) + "\" REMOVE FILE \"" +
				EscapeQuoted(file) + "\"";
			c.ExecuteNonQuery();
			connection.Close();
			XmlPopup popup = new XmlPopup(GetLocalString("Deleted"),
				CreateUrl(new MobileAdminCommand(TransactionLog), "instance", instance, 
					"database", database));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(LogFile), 
				"instance", instance, "database", database, "file", file));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(TransactionLog), 
				"instance", instance, "database", database));
			return popup;
		} else {
			string cmd = "";
			SqlDataReader fileReader = doQuery("sp_helpfile @filename=\"" + EscapeQuoted(file) + "\"", database, instance);
			fileReader.Read();
			// As in DataFile, sizes are compared in whole megabytes and the other two fields as
			// text, so only changed values produce clauses.
			if (GetMBSize(GetFieldValue(fileReader, "size")) != 
				GetMBSize(Request.Form[GetLocalString("Space allocated")])) {
				cmd += ", SIZE=" + CheckSize(Request.Form[GetLocalString("Space allocated")]);
			}
			if (!GetFieldValue(fileReader, "maxsize").Equals(
				Request.Form[GetLocalString("Maximum file size")])) {
				cmd += ", MAXSIZE=\"" + EscapeQuoted(Request.Form[GetLocalString("Maximum file size")]) + "\"";
			}
			if (!GetFieldValue(fileReader, "growth").Equals(
				Request.Form[GetLocalString("Growth")])) {
				cmd += ", FILEGROWTH=" + CheckSize(Request.Form[GetLocalString("Growth")]);
			}
			fileReader.Close();
			if (cmd.Length > 0) {
				connection = new SqlConnection(GetConnectionString("master", instance));
				connection.Open();
				SqlCommand c = connection.CreateCommand();
				c.CommandText = "ALTER DATABASE \"" + EscapeQuoted(database) + "\" MODIFY FILE (NAME=\"" + 
					EscapeQuoted(file) + "\"" + cmd + ")";
				c.ExecuteNonQuery();
				connection.Close();
			}
			XmlPopup popup = new XmlPopup(GetLocalString("Saved"));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(LogFile), 
				"instance", instance, "database", database, "file", file));
			return popup;
		}
	}
	
	// GET path: reads the single file row with sp_helpfile @filename and fills the form; sizes in
	// megabytes, growth and maximum size as the server's text.
	SqlDataReader dr = doQuery("sp_helpfile @filename=\"" + EscapeQuoted(file) + "\"", database, instance);
	dr.Read();
	XmlForm form = new XmlForm(file);
	form.AddLabel(GetLocalString("File Name"), file);
	form.AddLabel(GetLocalString("Location"), GetFieldValue(dr, "filename"));
	form.AddNumeric(GetLocalString("Space allocated"), 
		GetMBSize(GetFieldValue(dr, "size")), true);
	form.AddTextfield(GetLocalString("Growth"), GetFieldValue(dr, "growth"), true);
	form.AddTextfield(GetLocalString("Maximum file size"), GetFieldValue(dr, "maxsize"), true);
	dr.Close();
	
	form.AddPost(GetLocalString("Delete"), 
		CreateUrl(new MobileAdminCommand(LogFile), "instance", instance,
			"database", database, "file", file),
		"command=delete", GetLocalString("Confirm Delete Log File"));
	form.AddSubmit(GetLocalString("Save"));

	form.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(TransactionLog), "instance", instance,
			"database", database),
		"cancel");
	return form;
}

/// <summary>
/// Form for a new log file with the same defaults as AddDataFile but no filegroup choice, since
/// CreateLogFile adds the file with ADD LOG FILE and names no filegroup.
/// </summary>
private MobileAdminDocument AddLogFile() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	XmlForm cl = new XmlForm(GetLocalString("New Log File"));
	cl.AddTextfield(GetLocalString("File Name"), "", true);
	cl.AddTextfield(GetLocalString("Location"), "", true);
	cl.AddNumeric(GetLocalString("Space allocated"), "1", true);
	cl.AddTextfield(GetLocalString("Growth"), "10 %", true);
	cl.AddTextfield(GetLocalString("Maximum file size"), "Unlimited", true);
	cl.AddSubmit(GetLocalString("Save"),
		CreateUrl(new MobileAdminCommand(CreateLogFile), "instance", instance, "database", database));
	cl.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(TransactionLog), "instance", instance, 
			"database", database), "cancel");
	return cl;
}

/// <summary>
/// Adds a log file with ALTER DATABASE ... ADD LOG FILE from master, with the same quoting and
/// CheckSize rules as CreateDataFile. With the defaults and name "Log2" the clause reads
/// (NAME="Log2", FILENAME="...", SIZE=1, MAXSIZE="Unlimited", FILEGROWTH=10 %).
/// </summary>
private MobileAdminDocument CreateLogFile() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	connection = new SqlConnection(GetConnectionString("master", instance));
	connection.Open();
	SqlCommand c = connection.CreateCommand();
	c.CommandText = "ALTER DATABASE \"" + EscapeQuoted(database) + "\" ADD LOG FILE " + 
		"(NAME=\"" + EscapeQuoted(Request.Form[GetLocalString("File Name")]) + "\", " +
		"FILENAME=\"" + EscapeQuoted(Request.Form[GetLocalString("Location")]) + "\", " + 
		"SIZE=" + CheckSize(Request.Form[GetLocalString("Space allocated")]) + ", " +
		"MAXSIZE=\"" + EscapeQuoted(Request.Form[GetLocalString("Maximum file size")]) + "\", " +
		"FILEGROWTH=" + CheckSize(Request.Form[GetLocalString("Growth")]) + ")";
	c.ExecuteNonQuery();
	connection.Close();
	XmlPopup popup = new XmlPopup(GetLocalString("Saved"),
		CreateUrl(new MobileAdminCommand(TransactionLog), "instance", instance, "database", database));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(TransactionLog), 
		"instance", instance, "database", database));
	return popup;
}

/// <summary>
/// Lists sysobjects rows with xtype 'U' or 'S', the user and system tables of the chosen database;
/// column 0 is the name, and each entry links to Table with it.
/// </summary>
private MobileAdminDocument Tables() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	SqlDataReader dr = doQuery("select name from sysobjects where xtype='U' or xtype='S'", 
			database, instance);
	XmlList list = new XmlList(GetLocalString("Select table"), true, Request, 40);
	while (dr.Read()) {
		string name = dr.GetValue(0).ToString();
		list.AddItem(name,
			CreateUrl(new MobileAdminCommand(Table), "instance", instance, "database", database, "table", name),
			"db_table.png");
	}
	list.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Database), "instance", instance, "database", database),
		"cancel");
	return list;
}

/// <summary>
/// Shows a table's columns as name, type and length, ordered by column name. The table is found by
/// name in sysobjects, the name placed in a quoted literal with quotes doubled by EscapeLiteral,
/// and types are joined on xtype. Every object carrying that name contributes its columns.
/// </summary>
private MobileAdminDocument Table() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string table = Request.QueryString["table"];
	
	SqlDataReader dr = doQuery("select syscolumns.name, systypes.name, syscolumns.length from sysobjects, syscolumns, systypes " + 
		"where sysobjects.name='" + EscapeLiteral(table) + "' and sysobjects.id=syscolumns.id and " +
		"systypes.xtype=syscolumns.xtype order by syscolumns.name", database, instance);
	XmlTable t = new XmlTable(String.Format(GetLocalString("Design Table"), table), 10, 3, "-1,-1,-1",
		true, false, Request, 40);
	// Each row takes the three selected values in order as text, matching the three columns of the
	// table document.
	while (dr.Read()) {
		string[] row = {
			dr.GetValue(0).ToString(), 
			dr.GetValue(1).ToString(), 
			dr.GetValue(2).ToString() };
		t.AddRow(row);
	}
	// Get All Rows hands the table name on to TableData, which reads its contents.
	t.AddLink(GetLocalString("Get All Rows"), 
		CreateUrl(new MobileAdminCommand(TableData), "instance", instance, "database", database,
			"table", table));
	t.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Tables), "instance", instance, "database", database),
		"cancel");
	return t;
}

/// <summary>
/// Shows every row of the table through performQuery, with the name as a double-quoted identifier:
/// a name Order"Items becomes select * from "Order""Items". Output is cut as performQuery cuts it.
/// </summary>
private MobileAdminDocument TableData() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string table = Request.QueryString["table"];
	string d = this.performQuery("select * from \"" + EscapeQuoted(table) + "\"", database, instance);
	XmlText text = new XmlText(String.Format(GetLocalString("Table Data Title"), table, database));
	text.AddText(d);
	text.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Table), "instance", instance, "database", database, "table", table),
		"cancel");
	return text;
}

/// <summary>
/// Lists views, the sysobjects rows with xtype 'V', each linking to View by name.
/// </summary>
private MobileAdminDocument Views() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	SqlDataReader dr = doQuery("select name from sysobjects where xtype='V'", database, instance);
	XmlList list = new XmlList(GetLocalString("Select view"), true, Request, 40);
	while (dr.Read()) {
		string name = dr.GetValue(0).ToString();
		list.AddItem(name,
			CreateUrl(new MobileAdminCommand(View), "instance", instance, "database", database, "view", name),
			"db_view.png");
	}
	list.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Database), "instance", instance, "database", database),
		"cancel");
	return list;
}

/// <summary>
/// Shows a view's definition text from syscomments for the object with that name. Only the first
/// row returned is read, and when no row matches, GetValue throws because Read found nothing.
/// </summary>
private MobileAdminDocument View() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string view = Request.QueryString["view"];
	SqlDataReader dr = doQuery("select text from sysobjects, SYSCOMMENTS where name='" + EscapeLiteral(view) + 
		"' and sysobjects.id=syscomments.id", database, instance);
	dr.Read();
	XmlText text = new XmlText(String.Format(GetLocalString("View"), view));
	text.AddText(dr.GetValue(0).ToString());
	text.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Views), "instance", instance, "database", database),
		"cancel");
	return text;
}

/// <summary>
/// Lists stored procedures, the sysobjects rows with xtype 'P', plus a link to create a new one.
/// </summary>
private MobileAdminDocument StoredProcedures() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	SqlDataReader dr = doQuery("select name from sysobjects where xtype='P'", database, instance);
	XmlList list = new XmlList(GetLocalString("Select stored procedure"), true, Request, 40);
	while (dr.Read()) {
		string name = dr.GetValue(0).ToString();
		list.AddItem(name, CreateUrl(new MobileAdminCommand(StoredProcedure), "instance", instance,
			"database", database, "sp", name), "db_sp.png");
	}
	list.AddLink(GetLocalString("New Stored Procedure"),
		CreateUrl(new MobileAdminCommand(NewStoredProcedure), "instance", instance, "database", database));
	list.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Database), "instance", instance, "database", database),
		"cancel");
	return list;
}

/// <summary>
/// GET shows a procedure's text for editing; POST takes the edited text from the raw request body
/// and redefines the procedure. The post runs on a connection opened in the database itself and
/// closed in the finally block whether the statements succeed or throw.
/// </summary>
private MobileAdminDocument StoredProcedure() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string procName = Request.QueryString["sp"];

	if (IsPost()) {
		string input = ReadInputStream();
		connection = new SqlConnection(GetConnectionString(database, instance));
		try {
			connection.Open();
			SqlCommand c = connection.CreateCommand();
			// The text is first sent after SET PARSEONLY ON, so it is only checked for syntax; a
			// syntax error raises SqlException here, before anything changes, and DispatchMethod
			// shows it.
			c.CommandText = "set parseonly on\n" + input;
			c.ExecuteNonQuery();
			c = connection.CreateCommand();
			// PARSEONLY is switched off again so the following batch on this connection actually
			// runs.
			c.CommandText = "set parseonly off";
			c.ExecuteNonQuery();
			// The stored text begins with CREATE PROCEDURE, so replacing it with ALTER PROCEDURE
			// lets the same text redefine the existing procedure. Every occurrence is replaced,
			// and the match is exact and case-sensitive: text written as "create procedure" is run
			// unchanged.
			input = input.Replace("CREATE PROCEDURE", "ALTER PROCEDURE");
			c = connection.CreateCommand();
			c.CommandText = input;
			c.ExecuteNonQuery();
			XmlPopup popup = new XmlPopup(GetLocalString("Saved"),
				CreateUrl(new MobileAdminCommand(StoredProcedures), "instance", instance, "database", database));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(StoredProcedure), 
				"instance", instance, "database", database, "sp", procName));
			popup.AddClearCache(CreateUrl(new MobileAdminCommand(StoredProcedures), 
				"instance", instance, "database", database));
			return popup;
		} finally {
			connection.Close();
		}
	}
	// GET path: only the first syscomments row for the name is read and shown.
	SqlDataReader dr = doQuery("select text from sysobjects, SYSCOMMENTS where name='" + 
		EscapeLiteral(procName) + "' and sysobjects.id=syscomments.id", database, instance);
	dr.Read();
	
	XmlText t = new XmlText(String.Format(GetLocalString("Stored Procedure"), procName), true);
	t.AddText(dr.GetValue(0).ToString());
	// Delete posts to DeleteStoredProcedure after confirmation; Save posts the edited text back to
	// this method.
	t.AddPost(GetLocalString("Delete"),
		CreateUrl(new MobileAdminCommand(DeleteStoredProcedure),
			"instance", instance,
			"database", database,
			"sp", procName),
		"command=delete",
		GetLocalString("Confirm Delete Procedure"));
	t.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(StoredProcedures), "instance", instance, "database", database),
		"cancel");
	t.AddSubmit(GetLocalString("Save"));
	return t;
}

/// <summary>
/// Drops the procedure in its database, the name double-quoted with embedded quotes doubled, e.g.
/// drop procedure "dbo_x". The popup returns to the list and clears both the detail and list pages.
/// </summary>
private MobileAdminDocument DeleteStoredProcedure() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string procName = Request.QueryString["sp"];
	doNonQuery("drop procedure \"" + EscapeQuoted(procName) + "\"", database, instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Deleted"),
		CreateUrl(new MobileAdminCommand(StoredProcedures),
			"instance", instance,
			"database", database));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(StoredProcedure),
		"instance", instance,
		"database", database, 
		"sp", procName));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(StoredProcedures),
		"instance", instance, 
		"database", database));
	return popup;
}

/// <summary>
/// POST runs the raw body unchanged in the database through doNonQuery, so the text must contain
/// its own CREATE PROCEDURE; GET shows a template for the client to edit and submit.
/// </summary>
private MobileAdminDocument NewStoredProcedure() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];

	if (IsPost()) {
		string input = ReadInputStream();
				
		doNonQuery(input, database, instance);
		XmlPopup popup = new XmlPopup(GetLocalString("Saved"),
			CreateUrl(new MobileAdminCommand(StoredProcedures), "instance", instance, "database", database));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(StoredProcedures), 
			"instance", instance, "database", database));
		return popup;
	} else {
		XmlText t = new XmlText(GetLocalString("New Stored Procedure Title"), true);
		t.AddText("CREATE PROCEDURE [OWNER].[PROCEDURE NAME] AS");
		t.AddLink(GetLocalString("Back"),
			CreateUrl(new MobileAdminCommand(StoredProcedures), "instance", instance, "database", database),
			"cancel");
		t.AddSubmit(GetLocalString("Save"));
		return t;
	}
}

/// <summary>
/// Reads the whole request body into a buffer sized from the stream's Length and decodes it as
/// ASCII, so any byte above 127 turns into '?'. The procedure and query pages depend on this to
/// receive statement text posted as the body.
/// </summary>
private string ReadInputStream() {
	Stream s = Request.InputStream;
	byte[] buffer = new byte[s.Length];
	s.Read(buffer, 0, buffer.Length);
	return System.Text.Encoding.ASCII.GetString(buffer);
}

/// <summary>
/// GET shows a query console for the database; POST runs the raw body as a query and answers in
/// plain text: two newlines, the query, two newlines, then either performQuery's output or the
/// SqlException message. Because the error is caught here, a failing query keeps the normal status
/// instead of the 400 set by DispatchMethod.
/// </summary>
private MobileAdminDocument SQLQuery() {
	string instance  = Request.QueryString["instance"];
	string database  = Request.QueryString["database"];

	if (IsPost()) {
		string query = ReadInputStream();
		string result;
		try {
			result = performQuery(query, database, instance);
			PlainTextDocument ptd = new PlainTextDocument();
			ptd.Write("\n\n" + query + "\n\n");
			ptd.Write(result);
			return ptd;
		} catch (SqlException sqle) {
			PlainTextDocument ptd = new PlainTextDocument();
			ptd.Write("\n\n" + query + "\n\n");
			ptd.Write(sqle.Message);
			return ptd;
		}
	}
	
	XmlConsole console = new XmlConsole(GetLocalString("SQL Query"),
		GetLocalString("Enter query"), null, "question.png");
	console.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Database), "instance", instance, "database", database),
		"cancel");
	return console;
}
#endregion

/// <summary>
/// Runs a query and renders its first result set as text. With rows: the trimmed column names
/// joined by ", ", a blank line, then one line per row with values trimmed and joined by ", ". A
/// value of array type, such as binary data, shows as &lt;Binary&gt;, and NULL shows as empty
/// because DBNull converts to "". Example: columns id and name with one row gives "id, name\n\n1,
/// Ann\n".
/// </summary>
public string performQuery(string strSQL, string databaseName, string instanceName) {
	string strResult = "";
	SqlDataReader dr = doQuery(strSQL, databaseName, instanceName);
	if (dr.HasRows) {
		for (int i =0; i < dr.FieldCount; i++) {	
			strResult += dr.GetName(i).Trim();
			if (i < dr.FieldCount -1)
				strResult += ", ";
		}
		strResult += "\n\n";
		// The length check runs before each row, so reading stops once the text reaches 50000
		// characters; the last row added can carry it past that. The DataTruncated note is
		// appended whenever the final text is at least 50000 characters.
		while (dr.Read() && strResult.Length < 50000) {
			for (int i =0; i < dr.FieldCount; i++) {	 
				object o = dr.GetValue(i);
				if (o.GetType().IsArray)
					strResult += "<Binary>";
				else
					strResult += o.ToString().Trim();
				if (i < dr.FieldCount -1) 
					strResult += ", ";
			}
			strResult += "\n";
		}
		dr.Close();
		if (strResult.Length >= 50000)
			strResult += "\n" + GetLocalString("DataTruncated");
	} else {
		// Without rows the reader is closed before RecordsAffected is read, since that count is
		// only final once the reader is closed. A value of -1 means the statement reported no
		// count, as for a SELECT; otherwise the count is shown, so an UPDATE touching 3 rows gives
		// the "Query rows" text formatted with "3".
		dr.Close();
		int recordsAffected = dr.RecordsAffected;
		if (recordsAffected == -1) {
			strResult += "\n" + GetLocalString("No records were returned.");
		} else {
			strResult += "\n" + String.Format(GetLocalString("Query rows"), "" + recordsAffected);
		}
	}
	return strResult;
}

/// <summary>
/// Opens a new connection for the database and instance, stores it in the field, runs the statement
/// and closes it, returning the affected-row count. If the statement throws, Close is skipped and
/// the connection stays open in the field until DispatchMethod's finally closes it.
/// </summary>
private int doNonQuery(string strQuery, string databaseName, string instanceName) {
	connection = new SqlConnection(GetConnectionString(databaseName, instanceName));
	SqlCommand dbcomm = new SqlCommand(strQuery);
	dbcomm.Connection = connection;
	connection.Open();
	int i = dbcomm.ExecuteNonQuery();
 	connection.Close();
	return i;
}

/// <summary>
/// Opens a connection, stores it in the field and returns the reader without closing anything, so
/// the caller reads it while the page is built. Text that is just a procedure name, such as
/// "sp_help_job", runs because a batch may call a procedure named as its first statement without
/// EXEC. A null database name leaves Database out of the connection string, so the login's default
/// database is used.
/// </summary>
private SqlDataReader doQuery(string strQuery, string databaseName, string instanceName) {
	connection = new SqlConnection(GetConnectionString(databaseName, instanceName));
	SqlCommand dbcomm = new SqlCommand(strQuery);
	dbcomm.Connection = connection;
	connection.Open();
	SqlDataReader dr = dbcomm.ExecuteReader();
 	return dr;
}

#region Misc Code
/// <summary>
/// Builds the connection string from the login stored for this instance: Windows integrated
/// security when none is stored, otherwise the stored login and password. Values are wrapped in
/// double quotes with embedded quotes doubled, a quoting connection strings accept. Example:
/// address "db01,1433", instance "SALES" and database "Sales" with no stored login give Integrated
/// Security=SSPI;Server="db01\SALES,1433";Database="Sales" after the application name.
/// </summary>
private string GetConnectionString(string databaseName, string instanceName) {
	string attribute = CurrentUserInfo.GetProperty(ServerName, "MSSQLCredentials$" + 
		instanceName, true);
	string connectionString = null;
	// The SQLServerAddress setting ("host[,port]"), where set, is reached in place of the server's name; the
	// instance name goes before the port.
	string address = MobileAdminSettings.Instance.SQLServerAddress ?? ServerName;
	string host = address.Split(',')[0];
	// port keeps its comma, so ",1433" is appended after the instance name. A comma at position 0
	// is not taken as a separator: then port stays empty and host, the text before it, is empty
	// too.
	string port = address.IndexOf(',') > 0 ? address.Substring(address.IndexOf(',')) : "";
	if (attribute == null)
		connectionString = "Application Name=Quamelor Mobile Admin;" +
			"Integrated Security=SSPI;Server=\"" + host +
			(instanceName == null ? "" : "\\" + EscapeQuoted(instanceName)) + port + "\"";
	else {
		// The same first-colon split as DisplayCredentials, over the value DoLogin wrote.
		string username = attribute.Split(new char[] {':'}, 2)[0];
		string password = attribute.Split(new char[] {':'}, 2)[1];
		connectionString = "Application Name=Quamelor Mobile Admin;" +
			"Server=\"" + host +
			(instanceName == null ? "" : "\\" + EscapeQuoted(instanceName)) + port + "\";" +
			"User ID=\"" + EscapeQuoted(username) + "\";Password=\"" + EscapeQuoted(password) + "\"";
	}
	// The database is added last and only when given, so master, msdb, distribution or a user
	// database can be chosen per call.
	if (databaseName != null)
		connectionString += ";Database=\"" + EscapeQuoted(databaseName) + "\"";
	return connectionString;
}

/// <summary>
/// Doubles single quotes so the value can be placed inside a '...' SQL literal.
/// </summary>
private static string EscapeLiteral(string value) {
	// Example: O'Brien becomes O''Brien, which inside '...' reads back as O'Brien. Null stays
	// null, and concatenating null adds nothing, so the literal ends up as ''.
	return value == null ? null : value.Replace("'", "''");
}

/// <summary>
/// Doubles double quotes so the value can be placed inside "...".
/// </summary>
private static string EscapeQuoted(string value) {
	// Example: Sales"2 becomes Sales""2. The same doubling serves T-SQL delimited identifiers and
	// quoted connection-string values.
	return value == null ? null : value.Replace("\"", "\"\"");
}

/// <summary>
/// Escapes a value for use inside a '...' WQL string.
/// </summary>
private static string EscapeWql(string value) {
	// Backslashes are doubled before quotes are prefixed; in the other order, the backslash just
	// added before a quote would be doubled too. Example: a\b'c becomes a\\b\'c.
	return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
}

/// <summary>
/// Accepts a size such as 10, 10 %, 1024 KB or 5 MB for use in a file clause.
/// </summary>
private static string CheckSize(string value) {
	// Null is returned unchanged. The whole pattern is optional, so an empty or blank value passes
	// and returns "". Accepted examples are "10", "1.5 GB", "10 %" and "5mb"; "Unlimited" or "10;
	// x" throws ArgumentException, which DispatchMethod rethrows. The trimmed value is what goes
	// into the statement.
	if (value == null)
		return null;
	if (!Regex.IsMatch(value.Trim(), @"^(\d+(\.\d+)?(\s*(KB|MB|GB|TB|%))?)?$", RegexOptions.IgnoreCase))
		throw new ArgumentException("Invalid size: " + value);
	return value.Trim();
}

/// <summary>
/// Accepts a name made of letters, digits and underscores for use in a procedure name.
/// </summary>
private static string CheckIdentifier(string value) {
	// Only ASCII letters, digits and underscores pass; null and the empty string pass too. The
	// replication pages use it to form sp_MSenum_ procedure names, so "logreader" passes while
	// "merge x" throws ArgumentException.
	if (value != null && !Regex.IsMatch(value, "^[A-Za-z0-9_]*$"))
		throw new ArgumentException("Invalid name: " + value);
	return value;
}
#endregion

#region Management
/// <summary>
/// Menu for the instance's management pages; both entries carry the instance on.
/// </summary>
private MobileAdminDocument Management() {
	string instance = Request.QueryString["instance"];
	
	XmlList list = new XmlList(GetLocalString("Management"));
	list.AddItem(GetLocalString("SQL Server Agent"), 
		CreateUrl(new MobileAdminCommand(SQLAgent), "instance", instance), 
		"sql_agent.png");
	list.AddItem(GetLocalString("Current Activity"), 
		CreateUrl(new MobileAdminCommand(CurrentActivity), "instance", instance), 
		"sql_activity.png");
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance), "cancel");
	return list;
}

/// <summary>
/// Finds the agent service for the instance the way DisplayInstance finds the server, but by
/// "sqlagent.exe" in the lowercased PathName, and builds a page from its state. Stopped offers
/// Start, Running offers Stop when WMI accepts it, and any other state shows no action; the Jobs
/// link appears in every case. No matching service gives a 400 popup.
/// </summary>
private MobileAdminDocument SQLAgent() {
	string instance = Request.QueryString["instance"];
	
	XmlList page = null;
	ManagementObjectCollection objs = GetManagementObjectSet("Win32_Service");
	foreach (ManagementObject obj in objs) {
		string fqn = instance == null ? ServerName : ServerName + "\\" + instance;
		string pathname = (string)obj["PathName"];
		string serviceName = (string)obj["Name"];
		if (pathname != null && pathname.ToLower().IndexOf("sqlagent.exe") >= 0 &&
			((instance == null && serviceName.IndexOf("$") < 0) || 
				serviceName.EndsWith("$"+instance))) {
			string status = obj["State"].ToString();
			if (status != null) {
				// Same IsInterned switch as in DisplayInstance; states other than these two reach
				// the default page.
				switch (String.IsInterned(status)) {
				case "Stopped":
					page = new XmlList(GetLocalString("SQL Server Agent - Stopped"));
					page.AddPost(GetLocalString("Start"),
						CreateUrl(new MobileAdminCommand(StartAgent), "instance", instance,
								"service", (string)obj["Name"]),
						"command=start");
					page.AddItem(GetLocalString("Jobs"),
						CreateUrl(new MobileAdminCommand(SQLJobs), "instance", instance),
						"sql_job.png");
					page.AddLink(GetLocalString("Back"), 
						CreateUrl(new MobileAdminCommand(Management), "instance", instance), 
						"cancel");
					return page;
				case "Running":
					page = new XmlList(GetLocalString("SQL Server Agent - Running"));
					if ((bool)obj["AcceptStop"])
						page.AddPost(GetLocalString("Stop"),
							CreateUrl(new MobileAdminCommand(StopAgent), "instance", instance,
									"service", (string)obj["Name"]),
							"command=stop", 
							String.Format(GetLocalString("Confirm Stop Agent"),
								obj["Name"].ToString()));
					page.AddItem(GetLocalString("Jobs"),
						CreateUrl(new MobileAdminCommand(SQLJobs), "instance", instance),
						"sql_job.png");
					page.AddLink(GetLocalString("Back"), 
						CreateUrl(new MobileAdminCommand(Management), "instance", instance), 
						"cancel");
					return page;
				default:
					page = new XmlList(GetLocalString("SQL Server Agent"));
					page.AddItem(GetLocalString("Jobs"),
						CreateUrl(new MobileAdminCommand(SQLJobs), "instance", instance),
						"sql_job.png");
					page.AddLink(GetLocalString("Back"), 
						CreateUrl(new MobileAdminCommand(Management), "instance", instance), 
						"cancel");
					return page;
				}
			}
		}
	}
	Response.StatusCode = 400;
	return new XmlPopup(GetLocalString("Error: SQL Server Agent Service Not Found"));
}

/// <summary>
/// Starts the service named in the query string through the WMI StartService method on the
/// Win32_Service found by a WQL query, with the name escaped by EscapeWql. The result is parsed as
/// int: 0 records the action through LogAudit and returns a popup that clears the cached instance
/// page; any other code looks up the localized text under "ServiceError-" plus the code, e.g.
/// "ServiceError-2".
/// </summary>
private MobileAdminDocument StartServer() {
	string instance = Request.QueryString["instance"];
	
	ManagementObject service = GetManagementObject("select * from Win32_Service where " + 
		"Name='" + EscapeWql(Request.QueryString["service"]) + "'");
	int rc = int.Parse(service.InvokeMethod("StartService", null).ToString());
	if (rc == 0) {
		LogAudit("Started sql server service.");
		XmlPopup popup = new XmlPopup(GetLocalString("Starting server"));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance));
		return popup;
	} else
		return new XmlPopup(String.Format(GetLocalString("ServiceError-"+rc)));
}

/// <summary>
/// Stops the service like StartServer starts it, calling StopService; a result of 10 has its own
/// localized message and other non-zero codes use the "ServiceError-" lookup.
/// </summary>
private MobileAdminDocument StopServer() {
	string instance = Request.QueryString["instance"];
	
	ManagementObject service = GetManagementObject("select * from Win32_Service where " + 
		"Name='" + EscapeWql(Request.QueryString["service"]) + "'");
	int rc = int.Parse(service.InvokeMethod("StopService", null).ToString());
	if (rc == 0) {
		LogAudit("Stopped sql server service.");
		XmlPopup popup = new XmlPopup(GetLocalString("Stopping server"));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance));
		return popup;
	} else if (rc == 10)
		return new XmlPopup(GetLocalString("Error: service already stopped"));
	else
		return new XmlPopup(String.Format(GetLocalString("ServiceError-"+rc)));
}

/// <summary>
/// Pauses the service through PauseService; 0 clears the cached instance page, any other code uses
/// the "ServiceError-" lookup.
/// </summary>
private MobileAdminDocument PauseServer() {
	string instance = Request.QueryString["instance"];
	
	ManagementObject service = GetManagementObject("select * from Win32_Service where " + 
		"Name='" + EscapeWql(Request.QueryString["service"]) + "'");
	int rc = int.Parse(service.InvokeMethod("PauseService", null).ToString());
	if (rc == 0) {
		LogAudit("Paused sql server service.");
		XmlPopup popup = new XmlPopup(GetLocalString("Pausing server"));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance));
		return popup;
	} else
		return new XmlPopup(String.Format(GetLocalString("ServiceError-"+rc)));
}

/// <summary>
/// Resumes a paused service through ResumeService, with the same result handling as PauseServer.
/// </summary>
private MobileAdminDocument ResumeServer() {
	string instance = Request.QueryString["instance"];
	
	ManagementObject service = GetManagementObject("select * from Win32_Service where " + 
		"Name='" + EscapeWql(Request.QueryString["service"]) + "'");
	int rc = int.Parse(service.InvokeMethod("ResumeService", null).ToString());
	if (rc == 0) {
		LogAudit("Resumed sql server service.");
		XmlPopup popup = new XmlPopup(GetLocalString("Resuming server"));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance));
		return popup;
	} else
		return new XmlPopup(String.Format(GetLocalString("ServiceError-"+rc)));
}

/// <summary>
/// Starts the agent service named in the query string; on success the popup clears the cached agent
/// page instead of the instance page.
/// </summary>
private MobileAdminDocument StartAgent() {
	string instance = Request.QueryString["instance"];
	
	ManagementObject service = GetManagementObject("select * from Win32_Service where " + 
		"Name='" + EscapeWql(Request.QueryString["service"]) + "'");
	int rc = int.Parse(service.InvokeMethod("StartService", null).ToString());
	if (rc == 0) {
		LogAudit("Started sql server agent service.");
		XmlPopup popup = new XmlPopup(GetLocalString("Starting agent"));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(SQLAgent), 
			"instance", instance));
		return popup;
	} else
		return new XmlPopup(String.Format(GetLocalString("ServiceError-"+rc)));
}

/// <summary>
/// Stops the agent service; 10 has its own message as in StopServer, and success clears the cached
/// agent page.
/// </summary>
private MobileAdminDocument StopAgent() {
	string instance = Request.QueryString["instance"];
	
	ManagementObject service = GetManagementObject("select * from Win32_Service where " + 
		"Name='" + EscapeWql(Request.QueryString["service"]) + "'");
	int rc = int.Parse(service.InvokeMethod("StopService", null).ToString());
	if (rc == 0) {
		LogAudit("Stopped sql server agent service.");
		XmlPopup popup = new XmlPopup(GetLocalString("Stopping agent"));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(SQLAgent), "instance", instance));
		return popup;
	} else if (rc == 10)
		return new XmlPopup(GetLocalString("Error: service already stopped"));
	else
		return new XmlPopup(String.Format(GetLocalString("ServiceError-"+rc)));
}

/// <summary>
/// Lists the Agent jobs from sp_help_job in msdb. Column ordinals are looked up once before
/// reading, since the schema is known as soon as the reader opens. Each job links to SQLJob by its
/// job_id text.
/// </summary>
private MobileAdminDocument SQLJobs() {
	string instance = Request.QueryString["instance"];

	SqlDataReader dr = doQuery("sp_help_job", "msdb", instance);
	int idColumn = dr.GetOrdinal("job_id");
	int nameColumn = dr.GetOrdinal("name");
	XmlList list = new XmlList(GetLocalString("Jobs"), true, Request, 40);
	while (dr.Read()) {
		list.AddItem(dr.GetValue(nameColumn).ToString(), 
			CreateUrl(new MobileAdminCommand(SQLJob), "instance", instance, 
			"jobid", dr.GetValue(idColumn).ToString()),"sql_job.png");
	}
	dr.Close();
	list.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(SQLAgent), "instance", instance), "cancel");
	return list;
}

private MobileAdminDocument SQLJob() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];
	
	// The id is passed as the first positional argument; only the first row, the job summary, is
	// read.
	SqlDataReader dr = doQuery("sp_help_job '" + EscapeLiteral(jobId) + "'", "msdb", instance);
	dr.Read();
	XmlForm properties = new XmlForm(GetLocalString("Properties title", 
		new object[1] { GetFieldValue(dr, "name") }));
	properties.AddTextfield(GetLocalString("Name"), GetFieldValue(dr, "name"), true);
	// Codes are shown through localized keys built from the value, so a current_execution_status
	// of 1 looks up "JobStatus1".
	properties.AddLabel(GetLocalString("Status"), GetLocalString("JobStatus" + 
		GetFieldValue(dr, "current_execution_status")));
	properties.AddLabel(GetLocalString("Created"), GetFieldValue(dr,"date_created"));
	// Enabled is checked only when the field reads exactly "1".
	properties.AddCheckbox(GetLocalString("Enabled"), 
		GetFieldValue(dr, "enabled").Equals("1"));
	properties.AddLabel(GetLocalString("Category"), GetFieldValue(dr, "category"));
	properties.AddTextfield(GetLocalString("Owner"), GetFieldValue(dr, "owner"), true);
	properties.AddTextfield(GetLocalString("Description"), GetFieldValue(dr, "description"), false);
	// Delete, Stop Job and Start Job are posts to their own handlers carrying the job id; Save
	// submits the edited fields to SaveJob.
	properties.AddPost(GetLocalString("Delete"), CreateUrl(new MobileAdminCommand(
		DeleteJob), "instance", instance, "jobid", jobId), "command=delete", 
		"Are you sure you want to delete this job?");
	properties.AddLink(GetLocalString("View Job History"), 
		CreateUrl(new MobileAdminCommand(JobHistory), "instance", instance, 
			"jobid", jobId));
	properties.AddPost(GetLocalString("Stop Job"), 
		CreateUrl(new MobileAdminCommand(StopJob), "instance", instance, 
			"jobid", jobId), "command=stop");
	properties.AddPost(GetLocalString("Start Job"), 
		CreateUrl(new MobileAdminCommand(StartJob), "instance", instance, 
			"jobid", jobId), "command=start");
	properties.AddSubmit(GetLocalString("Save"), 
		CreateUrl(new MobileAdminCommand(SaveJob), "instance", instance, 
			"jobid", jobId));
	properties.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(SQLJobs), "instance", instance), "cancel");
	dr.Close();
	return properties;
}

/// <summary>
/// Starts the job by id with sp_start_job in msdb. Besides the job's own pages, the popup clears
/// the miscellaneous agents list and that agent's history, because ReplicationAgentMiscHistory also
/// posts here and those pages show the job's state.
/// </summary>
private MobileAdminDocument StartJob() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];
	
	doNonQuery("sp_start_job @job_id='" + EscapeLiteral(jobId) + "'", "msdb", instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Job started"));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SQLJob), 
		"instance", instance, "jobid", jobId));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(JobHistory), 
		"instance", instance, "jobid", jobId));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgentsMisc), 
		"instance", instance));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgentMiscHistory), 
		"instance", instance, "jobid", jobId));
	return popup;
}

/// <summary>
/// Stops the job by id with sp_stop_job and clears the job page and its history.
/// </summary>
private MobileAdminDocument StopJob() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];

	doNonQuery("sp_stop_job @job_id='" + EscapeLiteral(jobId) + "'", "msdb", instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Job stopped"));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SQLJob), 
		"instance", instance, "jobid", jobId));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(JobHistory), 
		"instance", instance, "jobid", jobId));
	return popup;
}

/// <summary>
/// Deletes the job by id with sp_delete_job; the popup returns to the job list and clears both the
/// job page and the list.
/// </summary>
private MobileAdminDocument DeleteJob() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];
	
	doNonQuery("sp_delete_job @job_id='" + EscapeLiteral(jobId) + "'", "msdb", instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Job deleted"),
		CreateUrl(new MobileAdminCommand(SQLJobs), "instance", instance));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SQLJob), 
		"instance", instance, "jobid", jobId));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SQLJobs), 
		"instance", instance));
	return popup;
}

private MobileAdminDocument SaveJob() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];
	doNonQuery("sp_update_job @job_id='" + EscapeLiteral(jobId) + "',@new_name='" + 
		EscapeLiteral(Request.Form[GetLocalString("Name")]) + "',@enabled='" + 
		(Request.Form[GetLocalString("Enabled")].Equals("true") ? 1 : 0) +
		"',@description='" + 
		EscapeLiteral(Request.Form[GetLocalString("Description")]) + "'", "msdb", instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Job saved"));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SQLJob), 
		"instance", instance, "jobid", jobId));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SQLJobs), 
		"instance", instance));
	return popup;
}

private MobileAdminDocument JobHistory() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];
	
	SqlDataReader dr = doQuery("sp_help_jobhistory @job_id='" + EscapeLiteral(jobId) + 
		"', @mode='FULL', @step_id='0'", "msdb", instance);
	XmlList list = new XmlList(GetLocalString("Job History"), false, Request, 40);
	while (dr.Read()) {
		string date = GetFieldValue(dr, "run_date");
		string time = GetFieldValue(dr, "run_time");
		string s = "";
		// When either value is empty the raw text is shown instead of parsing.
		if (date.Length > 0 && time.Length > 0) {
			// run_time is an integer in HHMMSS form, so leading zeros are lost. For example 93000
			// is padded to "093000" and parsed as 09:30:00, 516 to "000516" (00:05:16).
			if (time.Length < 6)
				time = time.PadLeft(6, '0');
			// run_date in yyyyMMdd form is joined with the padded time and parsed with the
			// invariant culture; the resulting time is then shown in the server's current culture
			// format.
			DateTime d = DateTime.ParseExact(date + " " + time, "yyyyMMdd HHmmss", 
				CultureInfo.InvariantCulture);
			s = d.ToString();
		} else
			s = date + " " + time;
		list.AddItem(s + " - " + GetLocalString("JobRunStatus" + 
			GetFieldValue(dr, "run_status")), 
			CreateUrl(new MobileAdminCommand(JobHistoryInstance), "instance", instance, 
				"jobid", jobId, "histid", GetFieldValue(dr, "instance_id")),
			"sql_job.png");
	}
	dr.Close();
	if (list.Count > 0)
		list.AddPost(GetLocalString("Clear All"), 
			CreateUrl(new MobileAdminCommand(JobClearHistory), "instance", instance, 
				"jobid", jobId), "command=clear", GetLocalString("Confirm Clear History"));
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(SQLJob), "instance", instance,
			"jobid", jobId), "cancel");
	return list;
}

/// <summary>
/// Purges the job's history with sp_purge_jobhistory, then returns to the job page and clears the
/// cached history list.
/// </summary>
private MobileAdminDocument JobClearHistory() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];
	
	doNonQuery("sp_purge_jobhistory @job_id='" + EscapeLiteral(jobId) + 
		"'", "msdb", instance);
	XmlPopup popup = new XmlPopup(GetLocalString("History cleared"),	
		CreateUrl(new MobileAdminCommand(SQLJob), "instance", instance,
			"jobid", jobId));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(JobHistory), 
		"instance", instance, "jobid", jobId));
	return popup;
}

/// <summary>
/// Reruns the same history query and scans for the row whose instance_id text equals histid,
/// stopping at the first match. run_duration is converted as a count of seconds, so 125 shows as
/// 00:02:05. When no row matches, the form holds only the Back link. The labels here are fixed
/// English text, not localized keys.
/// </summary>
private MobileAdminDocument JobHistoryInstance() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];
	string histId = Request.QueryString["histid"];
	SqlDataReader dr = doQuery("sp_help_jobhistory @job_id='" + EscapeLiteral(jobId) + 
		"', @mode='FULL', @step_id='0'", "msdb", instance);
	XmlForm f = new XmlForm("Job outcome");
	while (dr.Read()) {
		if (GetFieldValue(dr, "instance_id").Equals(histId)) {
			string date = GetFieldValue(dr, "run_date");
			string time = GetFieldValue(dr, "run_time");
			if (date.Length > 0 && time.Length > 0) {
				if (time.Length < 6)
					time = time.PadLeft(6, '0');
				DateTime d = DateTime.ParseExact(date + " " + time, "yyyyMMdd HHmmss", 
					CultureInfo.InvariantCulture);
				f.AddLabel("Run At:", d.ToString());
			} else
				f.AddLabel("Run At:", date + " " + time);
			f.AddLabel("Result:", GetLocalString("JobRunStatus" + 
				GetFieldValue(dr, "run_status")));
			f.AddLabel("Notifications:", "");
			f.AddLabel("Run Duration:", new TimeSpan(0, 0, int.Parse(
				GetFieldValue(dr, "run_duration"))).ToString());
			f.AddLabel("Errors and/or messages:", GetFieldValue(dr, "message"));
			break;
		}
	}
	dr.Close();
	f.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(JobHistory), 
		"instance", instance, "jobid", jobId), "cancel");
	return f;
}

/// <summary>
/// Returns a column of the current row as trimmed text, or null for NULL. An unknown column makes
/// GetOrdinal throw, and reading with no current row throws too; either way the exception is logged
/// at Debug level and null is returned, so a page shows a blank instead of failing.
/// </summary>
private string GetFieldValue(SqlDataReader reader, string column) {
	try {
		int ordinal = reader.GetOrdinal(column);
		if (ordinal >= 0 && !reader.IsDBNull(ordinal)) {
			string s = reader.GetValue(ordinal).ToString().Trim();
			// NUL characters become spaces and are trimmed away, so "abc" followed by NULs reads
			// "abc".
			s = s.Replace((char)0, ' ').Trim();
			return s;
		} else
			return null;
	} catch (Exception e) {
		LogAudit("Exception GetFieldVaue: " + column + ", " + e.Message + e.StackTrace, MobileAdminSettings.LogLevelEnum.Debug);
		return null;
	}
}
#endregion

#region Logs
private MobileAdminDocument SQLLogs() {
	return null;
}
#endregion

#region Security
/// <summary>
/// Menu for the instance's security pages.
/// </summary>
private MobileAdminDocument Security() {
	string instance = Request.QueryString["instance"];
	XmlList list = new XmlList(GetLocalString("Security"));
	list.AddItem(GetLocalString("Logins"), 
		CreateUrl(new MobileAdminCommand(Logins), "instance", instance), 
		"usr.png");
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance), "cancel");
	return list;
}

/// <summary>
/// Lists logins from the first result set of sp_helplogins, each linking to ViewLogin by its
/// LoginName.
/// </summary>
private MobileAdminDocument Logins() {
	string instance = Request.QueryString["instance"];
	SqlDataReader dr = doQuery("sp_helplogins", "msdb", instance);
	XmlList list = new XmlList(GetLocalString("Logins"));
	while (dr.Read()) {
		list.AddItem(GetFieldValue(dr, "LoginName"),
			CreateUrl(new MobileAdminCommand(ViewLogin), "instance", instance, "login", 
				GetFieldValue(dr, "LoginName")), "usr.png");
	}
	dr.Close();
	list.AddLink(GetLocalString("New Login"), 
		CreateUrl(new MobileAdminCommand(NewLogin), "instance", instance));
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(Security), "instance", instance), "cancel");
	return list;
}

private MobileAdminDocument NewLogin() {
	string instance = Request.QueryString["instance"];
	
	XmlForm form = new XmlForm(GetLocalString("New Login Title"));
	form.AddTextfield(GetLocalString("Name"), "", true);
	form.AddPassword(GetLocalString("Password"), "", true);
	form.AddPassword(GetLocalString("Confirm Password"), "", true);
	string[] databases = GetDatabases(instance);
	// master is preselected through IndexOf, which gives 0, the first database, when master is not
	// in the list.
	form.AddSelect(GetLocalString("Default Database"), databases, null, 
			IndexOf(databases, "master"));
	form.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(Logins), "instance", instance), "cancel");
	form.AddSubmit(GetLocalString("Save"), 
		CreateUrl(new MobileAdminCommand(DoNewLogin), "instance", instance));
	return form;
}

/// <summary>
/// Creates a SQL Server login with sp_addlogin once the two passwords match; a mismatch returns a
/// popup without touching the server. Name, password and default database are single-quoted
/// literals with quotes doubled.
/// </summary>
private MobileAdminDocument DoNewLogin() {
	string instance = Request.QueryString["instance"];
	string name = Request.Form[GetLocalString("Name")];
	string password = Request.Form[GetLocalString("Password")];
	string confirm = Request.Form[GetLocalString("Confirm Password")];
	string database = Request.Form[GetLocalString("Default Database")];
	
	if (!confirm.Equals(password)) {
		XmlPopup results = new XmlPopup(GetLocalString("Confirm password must match"));
		return results;
	}
		
	doNonQuery("sp_addlogin @loginame='" + EscapeLiteral(name) + "', @passwd='" + EscapeLiteral(password) + 
		"', @defdb='" + EscapeLiteral(database) + "'", "msdb", instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Login Created", new object[1] { name }),
		CreateUrl(new MobileAdminCommand(Logins), "instance", instance));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(Logins), "instance", instance));
	return popup;
}

/// <summary>
/// Shows one login from the first row of sp_helplogins for the name. The select preselects the
/// login's default database by its position in GetDatabases, or the first entry when it is not
/// found; Save sends the selection to SaveLogin.
/// </summary>
private MobileAdminDocument ViewLogin() {
	string instance = Request.QueryString["instance"];
	string login = Request.QueryString["login"];
	
	SqlDataReader dr = doQuery("sp_helplogins @LoginNamePattern='" + EscapeLiteral(login) + "'", 
		"msdb", instance);
	dr.Read();
	XmlForm form = new XmlForm(GetLocalString("Login Title", new object[1] { login }));
	form.AddLabel(GetLocalString("Name"), login);
	string[] databases = GetDatabases(instance);
	form.AddSelect(GetLocalString("Default Database"), databases, null, 
		IndexOf(databases, GetFieldValue(dr, "DefDBName")));
	form.AddLabel(GetLocalString("Default Language"), GetFieldValue(dr, "DefLangName"));
	form.AddPost(GetLocalString("Delete"), 
		CreateUrl(new MobileAdminCommand(DeleteLogin), 
			"instance", instance, "login", login), "command=delete",
		GetLocalString("Confirm Delete Login"));
	form.AddLink(GetLocalString("Change Password"), 
		CreateUrl(new MobileAdminCommand(ChangePassword), 
			"instance", instance, "login", login));
	form.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(Logins), 
			"instance", instance), "cancel");
	form.AddSubmit(GetLocalString("Save"),
		CreateUrl(new MobileAdminCommand(SaveLogin),
			"instance", instance, "login", login));
	return form;
}

/// <summary>
/// Sets the login's default database with sp_defaultdb, both values double-quoted with quotes
/// doubled by EscapeQuoted, then clears the cached login page.
/// </summary>
private MobileAdminDocument SaveLogin() {
	string instance = Request.QueryString["instance"];
	string login = Request.QueryString["login"];
	
	doNonQuery("sp_defaultdb @loginame=\"" + EscapeQuoted(login) + 
		"\", @defdb = \"" + EscapeQuoted(Request.Form[GetLocalString("Default Database")]) + "\"", "msdb", 
		instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Saved"));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(ViewLogin), 
		"instance", instance, "login", login));
	return popup;
}

/// <summary>
/// Linear search using Equals; returns the first matching index, or 0 when nothing matches, so "not
/// found" and "first entry" look alike to callers, which both use the result as a default
/// selection.
/// </summary>
public int IndexOf(string[] strs, string str) {
	int index = 0;
	for (int i = 0; i < strs.Length; i++) {
		if (strs[i].Equals(str)) {
			index = i;
			break;
		}
	}
	return index;
}

/// <summary>
/// Returns the database names in the order sysdatabases gives them; the reader stays with the
/// field's connection for DispatchMethod to release.
/// </summary>
public string[] GetDatabases(string instanceName) {
	SqlDataReader dr = doQuery("select name from sysdatabases", "master", instanceName);
	ArrayList s = new ArrayList();
	while (dr.Read()) {
		string database = GetFieldValue(dr, "name");
		s.Add(database);
	}
	return (string[])s.ToArray(System.Type.GetType("System.String"));
}

/// <summary>
/// Removes a login together with its database users. The reader on the first connection stays open
/// while it is walked, and a connection with an open reader cannot run other commands, so a second
/// connection switches to each listed database and drops the user there, then drops the login from
/// msdb. Only the first connection is in the field; the second is closed here at the end.
/// </summary>
private MobileAdminDocument DeleteLogin() {
	string instance = Request.QueryString["instance"];
	string login = Request.QueryString["login"];
		
	connection = new SqlConnection(GetConnectionString("msdb", instance));
	connection.Open();
	SqlConnection other = new SqlConnection(GetConnectionString("msdb", instance));
	other.Open();

	SqlCommand c = connection.CreateCommand();
	c.CommandText = "sp_helplogins @LoginNamePattern='" + EscapeLiteral(login) + "'";
	SqlDataReader dr = c.ExecuteReader();
	// NextResult skips the first result set to reach the rows read for their DBName and UserName
	// columns.
	dr.NextResult();
	while (dr.Read()) {
		string databaseName = GetFieldValue(dr, "DBName");
		string userName = GetFieldValue(dr, "UserName");
		// ChangeDatabase must precede sp_dropuser, which acts on the current database.
		other.ChangeDatabase(databaseName);
		SqlCommand e = other.CreateCommand();
		e.CommandText = "sp_dropuser @name_in_db='" + EscapeLiteral(userName) + "'";
		e.ExecuteNonQuery();
	}
	dr.Close();
	
	other.ChangeDatabase("msdb");
	c = other.CreateCommand();
	c.CommandText = "sp_droplogin @loginame='" + EscapeLiteral(login) + "'";
	c.ExecuteNonQuery();

	connection.Close();
	other.Close();

	XmlPopup popup = new XmlPopup(GetLocalString("Login Deleted", new object[1] { login }),
		CreateUrl(new MobileAdminCommand(Logins), "instance", instance));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(ViewLogin), 
		"instance", instance, "login", login));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(Logins), "instance", instance));
	return popup;
}

/// <summary>
/// GET shows two password fields; POST checks that they match and sets the password through
/// sp_password with the login and new value only, then returns to the login page.
/// </summary>
private MobileAdminDocument ChangePassword() {
	string instance = Request.QueryString["instance"];
	string login = Request.QueryString["login"];
	if (IsPost()) {
		string password = Request.Form[GetLocalString("New Password")];
		string confirm = Request.Form[GetLocalString("Confirm Password")];
		if (!confirm.Equals(password)) {
			XmlPopup results = new XmlPopup(GetLocalString("Confirm password must match"));
			return results;
		}
		
		doNonQuery("sp_password @loginame='" + EscapeLiteral(login) + "', @new='" + EscapeLiteral(password) +
			"'", "msdb", instance);
		XmlPopup popup = new XmlPopup(GetLocalString("Password changed"),
			CreateUrl(new MobileAdminCommand(ViewLogin), 
				"instance", instance, "login", login));
		return popup;
	}
	
	XmlForm form = new XmlForm(GetLocalString("Change Password Title", new object[1] { login }));
	form.AddPassword(GetLocalString("New Password"), "", true);
	form.AddPassword(GetLocalString("Confirm Password"), "", true);
	form.AddSubmit(GetLocalString("Save"));
	form.AddLink(GetLocalString("Back"),
		CreateUrl(new MobileAdminCommand(ViewLogin), 
			"instance", instance, "login", login), "cancel");
	return form;
}
#endregion

#region Replication

/// <summary>
/// Menu for the instance's replication pages.
/// </summary>
private MobileAdminDocument Replication() {
	string instance = Request.QueryString["instance"];
	
	XmlList list = new XmlList(GetLocalString("Replication"));
	list.AddItem(GetLocalString("Subscriptions"),
		CreateUrl(new MobileAdminCommand(Subscriptions), "instance", instance),
		"folder.png");
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance), "cancel");
	return list;
}

/// <summary>
/// Runs sp_helppullsubscription in every database of the instance, each through a new doQuery
/// connection, and lists every subscription found with the publisher, publisher database,
/// publication and local database that Subscription needs to find it again. A SqlException from any
/// one database ends the whole page through DispatchMethod.
/// </summary>
private MobileAdminDocument Subscriptions() {
	string instance = Request.QueryString["instance"];
	
	XmlList list = new XmlList(GetLocalString("Subscriptions"));
	string[] databases = GetDatabases(instance);
	foreach (string database in databases) {
		SqlDataReader dr = doQuery("sp_helppullsubscription", database, instance);
		while (dr.Read()) {
			list.AddItem(GetFieldValue(dr, "subscription name"), 
				CreateUrl(new MobileAdminCommand(Subscription), "instance", instance,
					"publisher", GetFieldValue(dr, "publisher"),
					"publisher_database", GetFieldValue(dr, "publisher database"),
					"publication", GetFieldValue(dr, "publication"),
					"database", database),
				"sql_sub.png");
		}
		dr.Close();
	}
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(Replication), "instance", instance), "cancel");
	return list;
}

/// <summary>
/// Shows the first row matching the publication, publisher and publisher database. The distribution
/// agent's name is passed on to the history, start and stop pages, which use it as an Agent job
/// name.
/// </summary>
private MobileAdminDocument Subscription() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string publisher = Request.QueryString["publisher"];
	string publisherDatabase = Request.QueryString["publisher_database"];
	string publication = Request.QueryString["publication"];
	
	SqlDataReader dr = doQuery("sp_helppullsubscription @publication='" + EscapeLiteral(publication) + 
		"', @publisher='" + EscapeLiteral(publisher) + "', @publisher_db='" + EscapeLiteral(publisherDatabase) + "'",
		database, instance);
	dr.Read();
	XmlForm form = new XmlForm(GetFieldValue(dr, "subscription name"));
	form.AddLabel(GetLocalString("Subscription to publication"), database);
	form.AddLabel(GetLocalString("Type"), GetFieldValue(dr, "subscription type"));
	form.AddLabel(GetLocalString("Status"), GetFieldValue(dr, "last_sync_summary"));
	form.AddLabel(GetLocalString("Publisher"), GetFieldValue(dr, "publisher"));
	form.AddLabel(GetLocalString("Publisher database"), GetFieldValue(dr, "publisher database"));
	form.AddLabel(GetLocalString("Description"), GetFieldValue(dr, "publication description"));
	form.AddPost(GetLocalString("Delete"), 
		CreateUrl(new MobileAdminCommand(DeleteSubscription), 
			"instance", instance,
			"publisher", publisher,
			"publisher_database", publisherDatabase,
			"publication", publication, 
			"database", database),
		"command=delete", GetLocalString("Confirm delete subscription"));
	form.AddLink(GetLocalString("Job History"), 
		CreateUrl(new MobileAdminCommand(SubscriptionHistory), 
			"instance", instance,
			"publisher", publisher,
			"publisher_database", publisherDatabase,
			"publication", publication, 
			"database", database,
			"distributionagent", GetFieldValue(dr, "distribution agent")));
	form.AddPost(GetLocalString("Stop Synchronizing"), 
		CreateUrl(new MobileAdminCommand(StopSync), 
			"instance", instance,
			"publisher", publisher,
			"publisher_database", publisherDatabase,
			"publication", publication, 
			"database", database,
			"distributionagent", GetFieldValue(dr, "distribution agent")),
		"command=stop", GetLocalString("Confirm stop sync"));
	form.AddPost(GetLocalString("Start Synchronizing"), 
		CreateUrl(new MobileAdminCommand(StartSync), 
			"instance", instance,
			"publisher", publisher,
			"publisher_database", publisherDatabase,
			"publication", publication, 
			"database", database,
			"distributionagent", GetFieldValue(dr, "distribution agent")),
		"command=start");
	form.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(Subscriptions), "instance", instance), "cancel");
	return form;
}

/// <summary>
/// Starts the Agent job named after the distribution agent in msdb, then clears the subscription
/// page and its history.
/// </summary>
private MobileAdminDocument StartSync() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string publisher = Request.QueryString["publisher"];
	string publisherDatabase = Request.QueryString["publisher_database"];
	string publication = Request.QueryString["publication"];
	string distributionAgent = Request.QueryString["distributionagent"];
	
	doNonQuery("sp_start_job @job_name='" + EscapeLiteral(distributionAgent) + "'", "msdb", instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Job started"));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(Subscription), 
		"instance", instance, "publisher", publisher,
		"publisher_database", publisherDatabase,
		"publication", publication, 
		"database", database));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SubscriptionHistory), 
		"instance", instance,
		"publisher", publisher,
		"publisher_database", publisherDatabase,
		"publication", publication, 
		"database", database,
		"distributionagent", distributionAgent));
	return popup;
}

/// <summary>
/// Stops the Agent job named after the distribution agent, clearing the same two pages as
/// StartSync.
/// </summary>
private MobileAdminDocument StopSync() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string publisher = Request.QueryString["publisher"];
	string publisherDatabase = Request.QueryString["publisher_database"];
	string publication = Request.QueryString["publication"];
	string distributionAgent = Request.QueryString["distributionagent"];

	doNonQuery("sp_stop_job @job_name='" + EscapeLiteral(distributionAgent) + "'", "msdb", instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Job stopped"));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(Subscription), 
		"instance", instance, "publisher", publisher,
		"publisher_database", publisherDatabase,
		"publication", publication, 
		"database", database));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SubscriptionHistory), 
		"instance", instance,
		"publisher", publisher,
		"publisher_database", publisherDatabase,
		"publication", publication, 
		"database", database,
		"distributionagent", distributionAgent));
	return popup;
}

/// <summary>
/// Lists the agent job's runs like JobHistory, but keyed by job name and without links per run.
/// Every row must carry run_date and run_time: a missing run_time throws NullReferenceException,
/// and a missing run_date makes ParseExact throw FormatException.
/// </summary>
private MobileAdminDocument SubscriptionHistory() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string publisher = Request.QueryString["publisher"];
	string publisherDatabase = Request.QueryString["publisher_database"];
	string publication = Request.QueryString["publication"];
	string distributionAgent = Request.QueryString["distributionagent"];
	
	SqlDataReader dr = doQuery("sp_help_jobhistory @job_name='" + EscapeLiteral(distributionAgent) + 
		"', @mode='FULL', @step_id='0'", "msdb", instance);
	XmlList list = new XmlList(GetLocalString("Job History"), false, Request, 40, false,
		null, null);
	while (dr.Read()) {
		string time = GetFieldValue(dr, "run_time");
		if (time.Length < 6)
			time = time.PadLeft(6, '0');
		DateTime d = DateTime.ParseExact(GetFieldValue(dr, "run_date") + " " + 
			time, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture);
		list.AddItem(d.ToString() + " - " + GetLocalString("JobRunStatus" +
			GetFieldValue(dr, "run_status")), null, "sql_job.png");
	}
	dr.Close();
	if (list.Count > 0)
		list.AddPost(GetLocalString("Clear All"), 
			CreateUrl(new MobileAdminCommand(SubscriptionClearHistory), 
				"instance", instance,
				"publisher", publisher,
				"publisher_database", publisherDatabase,
				"publication", publication, 
				"database", database,
				"distributionagent", distributionAgent), "command=clear",
			GetLocalString("Confirm Clear History"));
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(Subscription), "instance", instance,
			"publisher", publisher,
			"publisher_database", publisherDatabase,
			"publication", publication, 
			"database", database), "cancel");
	return list;
}

/// <summary>
/// Purges the agent job's history by job name, then returns to the subscription and clears the
/// cached history.
/// </summary>
private MobileAdminDocument SubscriptionClearHistory() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string publisher = Request.QueryString["publisher"];
	string publisherDatabase = Request.QueryString["publisher_database"];
	string publication = Request.QueryString["publication"];
	string distributionAgent = Request.QueryString["distributionagent"];

	doNonQuery("sp_purge_jobhistory @job_name='" + EscapeLiteral(distributionAgent) + "'", "msdb", 
		instance);
	XmlPopup popup = new XmlPopup(GetLocalString("History cleared"),	
		CreateUrl(new MobileAdminCommand(Subscription), "instance", instance,
			"publisher", publisher,
			"publisher_database", publisherDatabase,
			"publication", publication, 
			"database", database));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(SubscriptionHistory), 
		"instance", instance,
		"publisher", publisher,
		"publisher_database", publisherDatabase,
		"publication", publication, 
		"database", database,
		"distributionagent", distributionAgent));
	return popup;
}

/// <summary>
/// Drops the pull subscription with sp_droppullsubscription in the subscriber database, then
/// returns to the list and clears both the subscription and list pages.
/// </summary>
private MobileAdminDocument DeleteSubscription() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string publisher = Request.QueryString["publisher"];
	string publisherDatabase = Request.QueryString["publisher_database"];
	string publication = Request.QueryString["publication"];
	
	doNonQuery("sp_droppullsubscription @publisher ='" + EscapeLiteral(publisher) + "', " +
		"@publisher_db='" + EscapeLiteral(publisherDatabase) + "', @publication='" + EscapeLiteral(publication) +
		"'", database, instance);
	XmlPopup popup = new XmlPopup(GetLocalString("Subscription deleted"),
		CreateUrl(new MobileAdminCommand(Subscriptions), "instance", instance));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(Subscription), 
		"instance", instance, "publisher", publisher, 
		"publisher_database", publisherDatabase, 
		"publication", publication, "database", database));
	popup.AddClearCache(CreateUrl(new MobileAdminCommand(Subscriptions), 
		"instance", instance));
	return popup;
}

/// <summary>
/// Menu for current activity; only process information is offered.
/// </summary>
private MobileAdminDocument CurrentActivity() {
	string instance = Request.QueryString["instance"];
	XmlList list = new XmlList(GetLocalString("Current Activity"));
	list.AddItem(GetLocalString("Process Info"), 
		CreateUrl(new MobileAdminCommand(ProcessInfo), "instance", instance), 
		"sql_procinfo.png");
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(Management), "instance", instance), "cancel");
	return list;
}

/// <summary>
/// Menu for replication monitoring; only the agents page is offered.
/// </summary>
private MobileAdminDocument ReplicationMonitor() {
	string instance = Request.QueryString["instance"];
	XmlList list = new XmlList(GetLocalString("Replication Monitor"));
	list.AddItem(GetLocalString("Agents"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgents), "instance", instance), 
		"folder.png");
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(DisplayInstance), "instance", instance), "cancel");
	return list;
}

private MobileAdminDocument ReplicationPublishers() {
	return null;
}

/// <summary>
/// Offers the five agent categories, each passed as "category" to ReplicationAgentList, where it
/// becomes part of a procedure name, plus the miscellaneous agents read from the Agent job list.
/// </summary>
private MobileAdminDocument ReplicationAgents() {
	string instance = Request.QueryString["instance"];

	XmlList list = new XmlList(GetLocalString("Agents"));
	list.AddItem(GetLocalString("Agents-snapshot"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgentList), 
			"instance", instance, "category", "snapshot"), "folder.png");
	list.AddItem(GetLocalString("Agents-logreader"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgentList), 
			"instance", instance, "category", "logreader"), "folder.png");
	list.AddItem(GetLocalString("Agents-qreader"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgentList), 
			"instance", instance, "category", "qreader"), "folder.png");
	list.AddItem(GetLocalString("Agents-distribution"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgentList), 
			"instance", instance, "category", "distribution"), "folder.png");
	list.AddItem(GetLocalString("Agents-merge"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgentList), 
			"instance", instance, "category", "merge"), "folder.png");
	list.AddItem(GetLocalString("Miscellaneous Agents"),
		CreateUrl(new MobileAdminCommand(ReplicationAgentsMisc), "instance", instance), 
		"folder.png");
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ReplicationMonitor), "instance", instance), "cancel");
	return list;
}

/// <summary>
/// Calls sp_MSenum_ plus the category in the distribution database, e.g. sp_MSenum_logreader;
/// CheckIdentifier throws first if the category has anything but letters, digits or underscores.
/// Each row is labelled by its publication when present, else by agent name, plus the localized
/// "AgentStatus-" plus status; every link carries the agent name.
/// </summary>
private MobileAdminDocument ReplicationAgentList() {
	string instance = Request.QueryString["instance"];
	string category = Request.QueryString["category"];

	SqlDataReader dr = doQuery("sp_MSenum_" + CheckIdentifier(category), "distribution", instance);
	XmlList list = new XmlList(GetLocalString("Agents-" + category));
	string s = null;
	while (dr.Read()) {
		s = GetFieldValue(dr, "publication");
		if (s == null) {
			list.AddItem(GetFieldValue(dr, "name") + " - " + 
				GetLocalString("AgentStatus-" + GetFieldValue(dr, "status")), 
				CreateUrl(new MobileAdminCommand(ReplicationAgent), 
					"instance", instance, "category", category, 
					"agent", GetFieldValue(dr, "name")), 
				null);
		} else {
			list.AddItem(GetFieldValue(dr, "publication") + " - " + 
				GetLocalString("AgentStatus-" + GetFieldValue(dr, "status")), 
				CreateUrl(new MobileAdminCommand(ReplicationAgent), 
					"instance", instance, "category", category,
					"agent", GetFieldValue(dr, "name")), 
				null);
		}
	}
	dr.Close();
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgents), "instance", instance), 
		"cancel");
	return list;
}

/// <summary>
/// Shows one agent from the first row of the category's enum procedure, called with the agent name
/// as its positional argument. The category passes CheckIdentifier once and travels on in every
/// link. status must parse as int. duration is taken as seconds, so 3725 shows as 01:02:05.
/// </summary>
private MobileAdminDocument ReplicationAgent() {
	string instance = Request.QueryString["instance"];
	string agent = Request.QueryString["agent"];
	string category = CheckIdentifier(Request.QueryString["category"]);
	SqlDataReader dr = doQuery("sp_MSenum_" + category + " '" + EscapeLiteral(agent) + "'", 
		"distribution", instance);
	int status;
	dr.Read();
	XmlForm f = new XmlForm(agent);
	if (GetFieldValue(dr, "publication") != null)
		f.AddLabel(GetLocalString("Publication"), GetFieldValue(dr, "publication"));
	f.AddLabel(GetLocalString("Publisher"), GetFieldValue(dr, "publisher"));
	f.AddLabel(GetLocalString("Publisher DB"), GetFieldValue(dr, "publisher_db"));
	status = int.Parse(GetFieldValue(dr, "status"));
	f.AddLabel(GetLocalString("Status"), GetLocalString("AgentStatus-"+status));
	f.AddLabel(GetLocalString("Last Action"), GetFieldValue(dr, "comments"));
	f.AddLabel(GetLocalString("Action Time"), GetFieldValue(dr, "time"));
	f.AddLabel(GetLocalString("Start Time"), GetFieldValue(dr, "start_time"));
	f.AddLabel(GetLocalString("Duration"),
		new TimeSpan(0, 0, 0, int.Parse(GetFieldValue(dr, "duration")), 0).ToString());
	f.AddLabel(GetLocalString("Delivery Rate"), GetFieldValue(dr, "delivery_rate"));
	f.AddLabel(GetLocalString("NumTrans"), GetFieldValue(dr, "delivered_transactions"));
	f.AddLabel(GetLocalString("NumCmds"), GetFieldValue(dr, "delivered_commands"));
	f.AddLink(GetLocalString("Agent History"),
		CreateUrl(new MobileAdminCommand(ReplicationAgentHistory),
			"instance", instance,
			"category", category,
			"agent", agent));
	f.AddLink(GetLocalString("Agent Profiles"),
		CreateUrl(new MobileAdminCommand(ReplicationAgentProfiles),
			"instance", instance,
			"category", category,
			"agent", agent));
	// A status of 2 or 6 shows Start Agent posting to StartReplicationAgent; any other status
	// shows Stop Agent with confirmation posting to StopReplicationAgent.
	if (status == 2 || status == 6) {
		f.AddPost(GetLocalString("Start Agent"), 
			CreateUrl(new MobileAdminCommand(StartReplicationAgent), 
				"instance", instance,
				"category", category,
				"agent", agent),
			"command=start", null, null, GetLocalString("Starting Replication Agent"));
	} else {
		f.AddPost(GetLocalString("Stop Agent"), 
			CreateUrl(new MobileAdminCommand(StopReplicationAgent), 
				"instance", instance,
				"category", category,
				"agent", agent),
			"command=start", GetLocalString("Confirm Stop Replication Agent"),
			null, GetLocalString("Stopping Replication Agent"));
	}
	f.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgentList), 
			"instance", instance, "category", category), "cancel");
	return f;
}

private MobileAdminDocument ReplicationAgentHistory() {
	string instance = Request.QueryString["instance"];
	string category = Request.QueryString["category"];
	string agent = Request.QueryString["agent"];

	SqlDataReader dr = doQuery("sp_MSenum_" + CheckIdentifier(category) + "_s @name='" + EscapeLiteral(agent) + "'", 
		"distribution", instance);
	XmlList list = new XmlList(agent);
	while (dr.Read()) {
		list.AddItem(GetFieldValue(dr, "start_time") + " - " + 
			GetFieldValue(dr, "comments"), 
			CreateUrl(new MobileAdminCommand(ReplicationAgentHistoryDetails),
				"instance", instance,
				"category", category,
				"agent", agent,
				"time", GetFieldValue(dr, "start_time")), 
			null);
	}
	dr.Close();
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgent),
			"instance", instance,
			"category", category,
			"agent", agent), "cancel");
	return list;
}

private MobileAdminDocument ReplicationAgentHistoryDetails() {
	string instance = Request.QueryString["instance"];
	string category = Request.QueryString["category"];
	string agent = Request.QueryString["agent"];
	string time = Request.QueryString["time"];
	
	SqlDataReader dr = doQuery("sp_MSenum_" + CheckIdentifier(category) + "_sd @name='" + EscapeLiteral(agent) + 
		"', @time='" + EscapeLiteral(time) + "'", "distribution", instance);
	XmlForm form = new XmlForm(agent);
	while (dr.Read())
		form.AddLabel(GetFieldValue(dr, "time") + ":", 
			GetFieldValue(dr, "comments"));
	form.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgentHistory),
			"instance", instance,
			"category", category,
			"agent", agent), "cancel");
	return form;
}

/// <summary>
/// Starts the Agent job named after the replication agent in msdb, then clears the agent page, its
/// history and the category list.
/// </summary>
private MobileAdminDocument StartReplicationAgent() {
	string instance = Request.QueryString["instance"];
	string category = Request.QueryString["category"];
	string agent = Request.QueryString["agent"];
	doNonQuery("sp_start_job @job_name='" + EscapeLiteral(agent) + "'", "msdb", instance);
	XmlPopup p = new XmlPopup(GetLocalString("Replication Agent Started"));
	p.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgent),
		"instance", instance, "category", category, "agent", agent));
	p.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgentHistory),
		"instance", instance, "category", category, "agent", agent));
	p.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgentList),
		"instance", instance, "category", category));
	return p;
}

/// <summary>
/// Stops the Agent job named after the replication agent, clearing the same three pages as
/// StartReplicationAgent.
/// </summary>
private MobileAdminDocument StopReplicationAgent() {
	string instance = Request.QueryString["instance"];
	string category = Request.QueryString["category"];
	string agent = Request.QueryString["agent"];
	doNonQuery("sp_stop_job @job_name='" + EscapeLiteral(agent) + "'", "msdb", instance);
	XmlPopup p = new XmlPopup(GetLocalString("Replication Agent Stopped"));
	p.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgent),
		"instance", instance, "category", category, "agent", agent));
	p.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgentHistory),
		"instance", instance, "category", category, "agent", agent));
	p.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgentList),
		"instance", instance, "category", category));
	return p;
}

private MobileAdminDocument ReplicationAgentProfiles() {
	string instance = Request.QueryString["instance"];
	string category = Request.QueryString["category"];
	string agent = Request.QueryString["agent"];

	SqlDataReader dr = doQuery("sp_MSenum_" + CheckIdentifier(category) + " '" + EscapeLiteral(agent) + "'", 
		"distribution", instance);
	dr.Read();
	string agentId = GetFieldValue(dr, "agent_id");
	string profileId = GetFieldValue(dr, "profile_id");
	dr.Close();

	int agentType = 0;
	if (category == "snapshot")
		agentType = 1;
	else if (category == "logreader")
		agentType = 2;
	else if (category == "distribution")
		agentType = 3;
	else if (category == "merge")
		agentType = 4;
	else if (category == "qreader")
		agentType = 9;
	dr = doQuery("sp_help_agent_profile @agent_type=" + agentType, "msdb", instance);
	ArrayList names = new ArrayList();
	ArrayList ids = new ArrayList();
	XmlForm f = new XmlForm(agent);
	int selectType = 0;
	int j = 0;
	while (dr.Read()) {
		// == on two strings compares their text; the last profile whose id equals the current one
		// sets the preselected index, and index 0 stays when none does.
		if (GetFieldValue(dr, "profile_id") == profileId) {
			selectType = j;
		}
		ids.Add(GetFieldValue(dr, "profile_id"));
		names.Add(GetFieldValue(dr, "profile_name"));
		j++;
	}
	dr.Close();
	// Names and ids are kept at the same positions; SaveReplicationAgentProfile reads the posted
	// selection as the profile id.
	f.AddSelect(GetLocalString("Select agent profile"), names.ToArray(), ids.ToArray(), 
		selectType);
	f.AddSubmit(GetLocalString("Save"), 
		CreateUrl(new MobileAdminCommand(SaveReplicationAgentProfile),
			"instance", instance, "category", category, 
			"agent", agent, "agentID", agentId, "agentType", agentType.ToString()),
		GetLocalString("Saving Profile"));
	f.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgent),
			"instance", instance, "category", category, "agent", agent),
		"cancel");
	return f;
}

/// <summary>
/// Applies the chosen profile with sp_update_agent_profile in the distribution database, taking
/// type and agent id from the URL and the profile id from the form, all as quoted literals, then
/// clears the cached profile page.
/// </summary>
private MobileAdminDocument SaveReplicationAgentProfile() {
	string instance = Request.QueryString["instance"];
	string category = Request.QueryString["category"];
	string agent = Request.QueryString["agent"];
	string agentId = Request.QueryString["agentID"];
	string agentType = Request.QueryString["agentType"];
	string profileId = Request.Form[GetLocalString("Select agent profile")];
	doNonQuery("sp_update_agent_profile @agent_type='" + EscapeLiteral(agentType) + 
		"', @agent_id='" + EscapeLiteral(agentId) + "', @profile_id='" + EscapeLiteral(profileId) + "'", "distribution",
		instance);
	XmlPopup p = new XmlPopup(GetLocalString("Agent Profile Changed"));
	p.AddClearCache(CreateUrl(new MobileAdminCommand(ReplicationAgentProfiles),
		"instance", instance, "category", category, "agent", agent));
	return p;
}

/// <summary>
/// Filters sp_help_job rows to five replication maintenance categories by exact, case-sensitive
/// text. Each match shows the job name with its localized last_run_outcome and links to
/// ReplicationAgentMiscHistory by job id.
/// </summary>
private MobileAdminDocument ReplicationAgentsMisc() {
	string instance = Request.QueryString["instance"];
	
	SqlDataReader dr = doQuery("sp_help_job", "msdb", instance);
	int idColumn = dr.GetOrdinal("job_id");
	int nameColumn = dr.GetOrdinal("name");
	XmlList list = new XmlList(GetLocalString("Miscellaneous Agents"), true, Request, 40);
	while (dr.Read()) {
		string category = GetFieldValue(dr, "category");
		if (category == "REPL-History Cleanup" ||
			category == "REPL-Distribution Cleanup" ||
			category == "REPL-Subscription Cleanup" ||
			category == "REPL-Alert Response" ||
			category == "REPL-Checkup") {
			string name = dr.GetValue(nameColumn).ToString();
			list.AddItem(name + " - " + GetLocalString("JobRunStatus" + 
				GetFieldValue(dr, "last_run_outcome")), 
				CreateUrl(new MobileAdminCommand(ReplicationAgentMiscHistory), 
				"instance", instance, 
				"jobid", dr.GetValue(idColumn).ToString()),
				null);
		}
	}
	dr.Close();
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgents), "instance", instance), 
		"cancel");
	return list;
}

/// <summary>
/// Reads current_execution_status and name from sp_help_job for this id, then lists the job's
/// history like JobHistory, with entries leading to JobHistoryInstance. The first reader is closed
/// before the next doQuery replaces the connection field.
/// </summary>
private MobileAdminDocument ReplicationAgentMiscHistory() {
	string instance = Request.QueryString["instance"];
	string jobId = Request.QueryString["jobid"];

	SqlDataReader dr = doQuery("sp_help_job '" + EscapeLiteral(jobId) + "'", "msdb", instance);
	dr.Read();
	int status = int.Parse(GetFieldValue(dr, "current_execution_status"));
	string name = GetFieldValue(dr, "name");
	dr.Close();
	
	dr = doQuery("sp_help_jobhistory @job_id='" + EscapeLiteral(jobId) + 
		"', @mode='FULL', @step_id='0'", "msdb", instance);
	XmlList list = new XmlList(GetLocalString("Misc Agent History", 
		new object[1] { name }), false, Request, 40, false, null);
	while (dr.Read()) {
		string date = GetFieldValue(dr, "run_date");
		string time = GetFieldValue(dr, "run_time");
		string s = "";
		if (date.Length > 0 && time.Length > 0) {
			if (time.Length < 6)
				time = time.PadLeft(6, '0');
			DateTime d = DateTime.ParseExact(date + " " + time, "yyyyMMdd HHmmss", 
				CultureInfo.InvariantCulture);
			s = d.ToString();
		} else
			s = date + " " + time;
		list.AddItem(s + " - " + GetLocalString("JobRunStatus" + 
			GetFieldValue(dr, "run_status")), 
			CreateUrl(new MobileAdminCommand(JobHistoryInstance), "instance", instance, 
				"jobid", jobId, "histid", GetFieldValue(dr, "instance_id")),
			null);
	}
	dr.Close();
	// A status of 4 shows Start Agent through StartJob; any other status shows Stop Agent with
	// confirmation through StopJob.
	if (status == 4)
		list.AddPost(GetLocalString("Start Agent"), 
			CreateUrl(new MobileAdminCommand(StartJob), "instance", instance, 
				"jobid", jobId), "command=start", null, null,
			GetLocalString("Starting Replication Agent"));
	else
		list.AddPost(GetLocalString("Stop Agent"), 
			CreateUrl(new MobileAdminCommand(StopJob), "instance", instance, 
				"jobid", jobId), "command=start", 
			GetLocalString("Confirm Stop Replication Agent"), null,
			GetLocalString("Stopping Replication Agent"));
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ReplicationAgentsMisc), "instance", instance), 
		"cancel");
	return list;
}

private MobileAdminDocument ReplicationAlerts() {
	return null;
}

/// <summary>
/// Runs sp_who and lists each session as "spid - loginame", with "(dbname)" added when that column
/// is not NULL. The title is formatted with the web server's current local time. Each entry links
/// to Process with the spid and database name.
/// </summary>
private MobileAdminDocument ProcessInfo() {
	string instance = Request.QueryString["instance"];

	SqlDataReader dr = doQuery("sp_who", "msdb", instance);
	string[] args = { DateTime.Now.ToString() };
	XmlList list = new XmlList(GetLocalString("Process Info Title", args));
	while (dr.Read()) {
		string s = GetFieldValue(dr, "spid") + " - " + GetFieldValue(dr, "loginame");
		if (GetFieldValue(dr, "dbname") != null)
			s += " (" + GetFieldValue(dr, "dbname") + ")";
		list.AddItem(s, 
			CreateUrl(new MobileAdminCommand(Process), 
				"instance", instance, "pid", GetFieldValue(dr, "spid"),
				"database", GetFieldValue(dr, "dbname")), 
			"sql_proc.png");
	}
	list.AddPost(GetLocalString("Kill Process"), null, "command=kill",
		GetLocalString("Confirm Kill"));
	list.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(CurrentActivity), "instance", instance),
		"cancel");
	return list;
}

/// <summary>
/// POST kills the session; GET shows its sysprocesses row. The Database label comes from the query
/// string, not from the row.
/// </summary>
private MobileAdminDocument Process() {
	string instance = Request.QueryString["instance"];
	string database = Request.QueryString["database"];
	string pid = Request.QueryString["pid"];
	
	if (IsPost()) {
		// int.Parse leaves only a number in the KILL statement: "57" gives KILL 57, and a
		// non-numeric pid throws FormatException before anything runs.
		doNonQuery("KILL " + int.Parse(pid, CultureInfo.InvariantCulture), "master", instance);
		XmlPopup popup = new XmlPopup(GetLocalString("Process killed",
			new object[1] { pid }), CreateUrl(new MobileAdminCommand(
				ProcessInfo), "instance", instance));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(
			ProcessInfo), "instance", instance));
		popup.AddClearCache(CreateUrl(new MobileAdminCommand(
			Process), "instance", instance, "pid", pid));
		return popup;
	}
	
	// The spid is compared as a quoted literal; only the first row is read.
	SqlDataReader dr = doQuery("select * from sysprocesses where spid='" + EscapeLiteral(pid) + "'", "master", instance);
	dr.Read();
	XmlForm f = new XmlForm(GetLocalString("Process Title", new object[1] { pid }));
	f.AddLabel(GetLocalString("Process ID"), pid);
	f.AddLabel(GetLocalString("User"), GetFieldValue(dr, "loginame"));
	f.AddLabel(GetLocalString("Database"), database);
	f.AddLabel(GetLocalString("Status"), GetFieldValue(dr, "status"));
	f.AddLabel(GetLocalString("Open Transactions"), GetFieldValue(dr, "open_tran"));
	f.AddLabel(GetLocalString("Command"), GetFieldValue(dr, "cmd"));
	f.AddLabel(GetLocalString("Application"), GetFieldValue(dr, "program_name"));
	f.AddLabel(GetLocalString("Wait Time"), GetFieldValue(dr, "waittime"));
	f.AddLabel(GetLocalString("Wait Type"), GetFieldValue(dr, "lastwaittype"));
	f.AddLabel(GetLocalString("Wait Resource"), GetFieldValue(dr, "waitresource"));
	f.AddLabel(GetLocalString("CPU"), GetFieldValue(dr, "cpu"));
	f.AddLabel(GetLocalString("Physical IO"), GetFieldValue(dr, "physical_io"));
	f.AddLabel(GetLocalString("Memory Usage"), GetFieldValue(dr, "memusage"));
	f.AddLabel(GetLocalString("Login Time"), GetFieldValue(dr, "login_time"));
	f.AddLabel(GetLocalString("Last Batch"), GetFieldValue(dr, "last_batch"));
	f.AddLabel(GetLocalString("Host"), GetFieldValue(dr, "hostname"));
	f.AddLabel(GetLocalString("Network Library"), GetFieldValue(dr, "net_library"));
	f.AddLabel(GetLocalString("Network Address"), GetFieldValue(dr, "net_address"));
	f.AddLabel(GetLocalString("Blocked By"), GetFieldValue(dr, "blocked"));
	dr.Close();
	// "Blocking" lists the processes whose blocked column names this one.
	SqlCommand blocked = new SqlCommand("select spid from sysprocesses where blocked=@spid", connection);
	// Closing the first reader frees the connection, which doQuery left open in the field, for
	// this second command; the spid is bound as an int parameter.
	blocked.Parameters.AddWithValue("@spid", int.Parse(pid, CultureInfo.InvariantCulture));
	dr = blocked.ExecuteReader();
	ArrayList blocking = new ArrayList();
	while (dr.Read())
		blocking.Add(dr.GetValue(0).ToString());
	dr.Close();
	// The list is joined with ", " and is empty text when no session matches.
	f.AddLabel(GetLocalString("Blocking"), String.Join(", ", (string[])blocking.ToArray(typeof(string))));
	f.AddPost(GetLocalString("Kill Process"), 
		CreateUrl(new MobileAdminCommand(Process), "instance", instance, "pid", pid),
		"command=kill", GetLocalString("Confirm Kill"));
	f.AddLink(GetLocalString("Back"), 
		CreateUrl(new MobileAdminCommand(ProcessInfo), "instance", instance), "cancel");
	return f;
}
#endregion
}
}
