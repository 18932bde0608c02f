// Part of the Oracle stand-in (see OracleConnection.cs): one database over SQLite (Mono.Data.Sqlite).
// The statements that change the dictionary (users, roles, profiles, grants, tablespaces, data files,
// views, procedures, sequences, tables, sessions) are applied here to the dictionary tables; every other
// statement runs on SQLite after small rewrites: (+) outer-join marks dropped (the stand-in's views keep
// a row for every data file), nvl to ifnull, OWNER.NAME to the SQLite table "OWNER.NAME" or, for the
// dictionary, to the bare view name.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CoreLab.Oracle;
using Mono.Data.Sqlite;

namespace CoreLab.Oracle {
	internal class Database {
		private const string I = "(\"[^\"]+\"|[\\w$#]+)";
		private readonly SqliteConnection sqlite;
		private readonly List<KeyValuePair<Regex, Action<Match>>> statements = new List<KeyValuePair<Regex, Action<Match>>>();
		internal string user;

		internal Database(string file, string seed) {
			bool fresh = !File.Exists(file);
			sqlite = new SqliteConnection("Data Source=" + file);
			sqlite.Open();
			if (fresh)
				Run(File.ReadAllText(seed));
			On(@"ALTER SYSTEM KILL SESSION '(\d+),(\d+)'( IMMEDIATE)?", m => {
				if (Run("DELETE FROM \"v$session\" WHERE SID = @p0 AND \"SERIAL#\" = @p1", long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value)) == 0)
					Fail("ORA-00030: User session ID does not exist.");
			});
			On(@"(CREATE|ALTER) PROFILE " + I + @" LIMIT(.*)", m => {
				string profile = Name(m.Groups[2].Value);
				bool create = m.Groups[1].Value.ToUpper() == "CREATE";
				if (create == Exists("dba_profiles WHERE PROFILE = @p0", profile))
					Fail(create ? "ORA-02379: profile " + profile + " already exists" : "ORA-02380: profile " + profile + " does not exist");
				if (create)
					Run("INSERT INTO dba_profiles SELECT @p0, RESOURCE_NAME, RESOURCE_TYPE, 'DEFAULT' FROM dba_profiles WHERE PROFILE = 'DEFAULT'", profile);
				foreach (Match limit in Regex.Matches(m.Groups[3].Value, @"(\w+)\s+(\S+)"))
					if (Run("UPDATE dba_profiles SET \"LIMIT\" = @p2 WHERE PROFILE = @p0 AND RESOURCE_NAME = @p1", profile, limit.Groups[1].Value.ToUpper(), limit.Groups[2].Value.ToUpper()) == 0)
						Fail("ORA-02376: invalid or redundant resource");
			});
			On(@"DROP PROFILE " + I + "( CASCADE)?", m => {
				string profile = Name(m.Groups[1].Value);
				if (profile == "DEFAULT" || !Exists("dba_profiles WHERE PROFILE = @p0", profile))
					Fail("ORA-02380: profile " + profile + " cannot be dropped");
				if (!m.Groups[2].Success && Exists("dba_users WHERE PROFILE = @p0", profile))
					Fail("ORA-02382: profile " + profile + " has users assigned, cannot drop without CASCADE");
				Run("DELETE FROM dba_profiles WHERE PROFILE = @p0; UPDATE dba_users SET PROFILE = 'DEFAULT' WHERE PROFILE = @p0", profile);
			});
			On(@"CREATE USER " + I + @"(.*)", m => {
				string name = Name(m.Groups[1].Value), options = m.Groups[2].Value;
				if (Exists("dba_users WHERE USERNAME = @p0", name) || Exists("dba_roles WHERE ROLE = @p0", name))
					Fail("ORA-01920: user name '" + name + "' conflicts with another user or role name");
				Run("INSERT INTO dba_users VALUES(@p0, (SELECT max(USER_ID) + 1 FROM dba_users), '', 'OPEN', 'SYSTEM', "
					+ "(SELECT PROPERTY_VALUE FROM database_properties WHERE PROPERTY_NAME = 'DEFAULT_TEMP_TABLESPACE'), date('now'), 'DEFAULT')", name);
				AlterUser(name, options);
			});
			On(@"ALTER USER " + I + @"(.*)", m => {
				string name = Name(m.Groups[1].Value);
				if (!Exists("dba_users WHERE USERNAME = @p0", name))
					Fail("ORA-01918: user '" + name + "' does not exist");
				AlterUser(name, m.Groups[2].Value);
			});
			On(@"DROP USER " + I + "( CASCADE)?", m => {
				string name = Name(m.Groups[1].Value);
				if (!Exists("dba_users WHERE USERNAME = @p0", name))
					Fail("ORA-01918: user '" + name + "' does not exist");
				if (!m.Groups[2].Success && Exists("all_objects WHERE OWNER = @p0", name))
					Fail("ORA-01922: CASCADE must be specified to drop '" + name + "'");
				foreach (DataRow table in Query("SELECT TABLE_NAME FROM dba_tables WHERE OWNER = @p0", name).Rows)
					DropTable(name, (string) table[0]);
				foreach (DataRow view in Query("SELECT name FROM sqlite_master WHERE type = 'view' AND name LIKE @p0", name + ".%").Rows)
					Run("DROP VIEW \"" + view[0] + "\"");
				Run("DELETE FROM dba_users WHERE USERNAME = @p0; DELETE FROM dba_role_privs WHERE GRANTEE = @p0; DELETE FROM dba_sys_privs WHERE GRANTEE = @p0;"
					+ "DELETE FROM all_objects WHERE OWNER = @p0; DELETE FROM dba_tab_cols WHERE OWNER = @p0; DELETE FROM dba_views WHERE OWNER = @p0;"
					+ "DELETE FROM dba_source WHERE OWNER = @p0; DELETE FROM dba_sequences WHERE SEQUENCE_OWNER = @p0", name);
			});
			On(@"(CREATE|ALTER) ROLE " + I + @"\s+(NOT\s+IDENTIFIED|IDENTIFIED\s+BY\s+" + I + @"|IDENTIFIED\s+EXTERNALLY|IDENTIFIED\s+GLOBALLY)", m => {
				string role = Name(m.Groups[2].Value), how = Regex.Replace(m.Groups[3].Value.ToUpper(), @"\s+", " ");
				string required = how == "NOT IDENTIFIED" ? "NO" : how == "IDENTIFIED EXTERNALLY" ? "EXTERNAL" : how == "IDENTIFIED GLOBALLY" ? "GLOBAL" : "YES";
				if (m.Groups[1].Value.ToUpper() == "ALTER") {
					if (Run("UPDATE dba_roles SET PASSWORD_REQUIRED = @p1 WHERE ROLE = @p0", role, required) == 0)
						Fail("ORA-01919: role '" + role + "' does not exist");
				} else if (Exists("dba_users WHERE USERNAME = @p0", role) || Exists("dba_roles WHERE ROLE = @p0", role))
					Fail("ORA-01921: role name '" + role + "' conflicts with another user or role name");
				else
					Run("INSERT INTO dba_roles VALUES(@p0, @p1)", role, required);
			});
			On(@"DROP ROLE " + I + "( CASCADE)?", m => {
				string role = Name(m.Groups[1].Value);
				if (Run("DELETE FROM dba_roles WHERE ROLE = @p0", role) == 0)
					Fail("ORA-01919: role '" + role + "' does not exist");
				Run("DELETE FROM dba_role_privs WHERE GRANTED_ROLE = @p0 OR GRANTEE = @p0; DELETE FROM dba_sys_privs WHERE GRANTEE = @p0", role);
			});
			On(@"GRANT (.+?) TO " + I + "( WITH ADMIN OPTION)?", m => {
				string grantee = Grantee(m.Groups[2].Value), admin = m.Groups[3].Success ? "YES" : "NO";
				foreach (string item in m.Groups[1].Value.Split(',')) {
					string name = Name(item.Trim());
					if (Exists("dba_roles WHERE ROLE = @p0", name)) {
						if (name == grantee)
							Fail("ORA-01934: circular role grant detected");
						Run("DELETE FROM dba_role_privs WHERE GRANTEE = @p0 AND GRANTED_ROLE = @p1; INSERT INTO dba_role_privs VALUES(@p0, @p1, @p2, 'YES')", grantee, name, admin);
					} else if (Exists("system_privilege_map WHERE NAME = @p0", name))
						Run("DELETE FROM dba_sys_privs WHERE GRANTEE = @p0 AND PRIVILEGE = @p1; INSERT INTO dba_sys_privs VALUES(@p0, @p1, @p2)", grantee, name, admin);
					else
						Fail("ORA-01919: role '" + name + "' does not exist");
				}
			});
			On(@"REVOKE (.+?) FROM " + I, m => {
				string grantee = Grantee(m.Groups[2].Value);
				foreach (string item in m.Groups[1].Value.Split(',')) {
					string name = Name(item.Trim());
					if (Exists("dba_roles WHERE ROLE = @p0", name)) {
						if (Run("DELETE FROM dba_role_privs WHERE GRANTEE = @p0 AND GRANTED_ROLE = @p1", grantee, name) == 0)
							Fail("ORA-01951: ROLE '" + name + "' not granted to '" + grantee + "'");
					} else if (Run("DELETE FROM dba_sys_privs WHERE GRANTEE = @p0 AND PRIVILEGE = @p1", grantee, name) == 0)
						Fail("ORA-01952: system privileges not granted to '" + grantee + "'");
				}
			});
			On(@"CREATE (TEMPORARY |UNDO )?TABLESPACE " + I + @"(.*)", m => {
				string name = Name(m.Groups[2].Value), options = m.Groups[3].Value.ToUpper();
				string contents = m.Groups[1].Success ? m.Groups[1].Value.Trim().ToUpper() : "PERMANENT";
				if (Exists("dba_tablespaces WHERE TABLESPACE_NAME = @p0", name))
					Fail("ORA-01543: tablespace '" + name + "' already exists");
				Match file = Regex.Match(m.Groups[3].Value, @"(?:DATAFILE|TEMPFILE) '((?:[^']|'')*)' SIZE (\d+)([KMG]?)", RegexOptions.IgnoreCase);
				if (!file.Success)
					Fail("ORA-02199: missing DATAFILE/TEMPFILE clause");
				Match space = Regex.Match(options, @"SEGMENT SPACE MANAGEMENT (AUTO|MANUAL)");
				Run("INSERT INTO dba_tablespaces VALUES(@p0, 8192, @p1, @p2, @p3, 'LOCAL', @p4)", name, Regex.IsMatch(options, @"\bOFFLINE\b") ? "OFFLINE" : "ONLINE",
					contents, contents == "TEMPORARY" || Regex.IsMatch(options, @"\bNOLOGGING\b") ? "NOLOGGING" : "LOGGING", space.Success ? space.Groups[1].Value : "MANUAL");
				AddFile(name, file, contents == "TEMPORARY");
			});
			On(@"ALTER TABLESPACE " + I + @"\s+(.*)", m => {
				string name = Name(m.Groups[1].Value), change = Regex.Replace(m.Groups[2].Value.ToUpper(), @"\s+", " ");
				if (!Exists("dba_tablespaces WHERE TABLESPACE_NAME = @p0", name))
					Fail("ORA-00959: tablespace '" + name + "' does not exist");
				Match file = Regex.Match(m.Groups[2].Value, @"^ADD (?:DATAFILE|TEMPFILE) '((?:[^']|'')*)' SIZE (\d+)([KMG]?)( REUSE)?$", RegexOptions.IgnoreCase);
				if (file.Success)
					AddFile(name, file, Exists("dba_tablespaces WHERE TABLESPACE_NAME = @p0 AND CONTENTS = 'TEMPORARY'", name));
				else if (change == "LOGGING" || change == "NOLOGGING")
					Run("UPDATE dba_tablespaces SET LOGGING = @p1 WHERE TABLESPACE_NAME = @p0", name, change);
				else if (name == "SYSTEM" && change.StartsWith("OFFLINE"))
					Fail("ORA-01541: system tablespace cannot be brought offline; shut down if necessary");
				else if (change == "READ ONLY" || change == "READ WRITE" || change == "ONLINE" || change.StartsWith("OFFLINE"))
					Run("UPDATE dba_tablespaces SET STATUS = @p1 WHERE TABLESPACE_NAME = @p0", name, change == "READ WRITE" ? "ONLINE" : change.Split(' ')[0] == "OFFLINE" ? "OFFLINE" : change);
				else
					Fail("ORA-02142: missing or invalid ALTER TABLESPACE option");
			});
			On(@"ALTER DATABASE DEFAULT TEMPORARY TABLESPACE " + I, m => {
				string name = Name(m.Groups[1].Value);
				if (!Exists("dba_tablespaces WHERE TABLESPACE_NAME = @p0 AND CONTENTS = 'TEMPORARY'", name))
					Fail("ORA-12904: default temporary tablespace cannot be altered to PERMANENT type");
				Run("UPDATE database_properties SET PROPERTY_VALUE = @p0 WHERE PROPERTY_NAME = 'DEFAULT_TEMP_TABLESPACE'", name);
			});
			On(@"DROP TABLESPACE " + I + @"( INCLUDING CONTENTS( AND DATAFILES)?)?( CASCADE CONSTRAINTS)?", m => {
				string name = Name(m.Groups[1].Value);
				if (name == "SYSTEM")
					Fail("ORA-01550: cannot drop system tablespace");
				if (!Exists("dba_tablespaces WHERE TABLESPACE_NAME = @p0", name))
					Fail("ORA-00959: tablespace '" + name + "' does not exist");
				if (Exists("database_properties WHERE PROPERTY_VALUE = @p0", name))
					Fail("ORA-12906: cannot drop default temporary tablespace");
				DataTable tables = Query("SELECT OWNER, TABLE_NAME FROM dba_tables WHERE TABLESPACE_NAME = @p0", name);
				if (tables.Rows.Count > 0 && !m.Groups[2].Success)
					Fail("ORA-01549: tablespace not empty, use INCLUDING CONTENTS option");
				foreach (DataRow table in tables.Rows)
					DropTable((string) table[0], (string) table[1]);
				Run("DELETE FROM \"used$\" WHERE FILE_ID IN (SELECT FILE_ID FROM dba_data_files WHERE TABLESPACE_NAME = @p0) "
					+ "OR -FILE_ID IN (SELECT FILE_ID FROM dba_temp_files WHERE TABLESPACE_NAME = @p0);"
					+ "DELETE FROM dba_data_files WHERE TABLESPACE_NAME = @p0; DELETE FROM dba_temp_files WHERE TABLESPACE_NAME = @p0;"
					+ "DELETE FROM dba_tablespaces WHERE TABLESPACE_NAME = @p0; UPDATE dba_users SET DEFAULT_TABLESPACE = 'SYSTEM' WHERE DEFAULT_TABLESPACE = @p0", name);
			});
			On(@"ALTER DATABASE RENAME FILE '((?:[^']|'')*)' TO '((?:[^']|'')*)'", m => {
				string from = m.Groups[1].Value.Replace("''", "'"), to = m.Groups[2].Value.Replace("''", "'");
				if (Run("UPDATE dba_data_files SET FILE_NAME = @p1 WHERE FILE_NAME = @p0", from, to) + Run("UPDATE dba_temp_files SET FILE_NAME = @p1 WHERE FILE_NAME = @p0", from, to) == 0)
					Fail("ORA-01516: nonexistent log file, data file, or temporary file \"" + from + "\"");
			});
			On(@"ALTER DATABASE (DATAFILE|TEMPFILE) '((?:[^']|'')*)' RESIZE (\d+)([KMG]?)", m => {
				string file = m.Groups[2].Value.Replace("''", "'"), table = m.Groups[1].Value.ToUpper() == "DATAFILE" ? "dba_data_files" : "dba_temp_files";
				long bytes = Bytes(m.Groups[3].Value, m.Groups[4].Value);
				DataTable found = Query("SELECT FILE_ID FROM " + table + " WHERE FILE_NAME = @p0", file);
				if (found.Rows.Count == 0)
					Fail("ORA-01516: nonexistent log file, data file, or temporary file \"" + file + "\"");
				long id = (long) found.Rows[0][0] * (table == "dba_data_files" ? 1 : -1);
				if (Exists("\"used$\" WHERE FILE_ID = @p0 AND BYTES > @p1", id, bytes))
					Fail("ORA-03297: file contains used data beyond requested RESIZE value");
				Run("UPDATE " + table + " SET BYTES = @p1 WHERE FILE_NAME = @p0", file, bytes);
			});
			On(@"DROP TABLE " + I + @"\." + I + "( CASCADE CONSTRAINTS)?( PURGE)?", m => {
				string owner = Name(m.Groups[1].Value), name = Name(m.Groups[2].Value);
				if (!Exists("dba_tables WHERE OWNER = @p0 AND TABLE_NAME = @p1", owner, name))
					Fail("ORA-00942: table or view does not exist");
				DropTable(owner, name);
			});
			On(@"CREATE (OR REPLACE )?(VIEW|PROCEDURE) " + I + @"\." + I + @"\s*(.*)", m => {
				string owner = Name(m.Groups[3].Value), name = Name(m.Groups[4].Value), type = m.Groups[2].Value.ToUpper(), text = m.Groups[5].Value;
				if (!Exists("dba_users WHERE USERNAME = @p0", owner))
					Fail("ORA-01918: user '" + owner + "' does not exist");
				if (Exists("all_objects WHERE OWNER = @p0 AND OBJECT_NAME = @p1 AND (OBJECT_TYPE <> @p2 OR @p3 = '')", owner, name, type, m.Groups[1].Value))
					Fail("ORA-00955: name is already used by an existing object");
				string status = "VALID";
				if (type == "VIEW")
					CreateView(owner, name, text);
				else {
					string[] lines = ("PROCEDURE " + m.Groups[4].Value + " " + text).Split('\n');
					Run("DELETE FROM dba_source WHERE OWNER = @p0 AND NAME = @p1", owner, name);
					for (int i = 0; i < lines.Length; i++)
						Run("INSERT INTO dba_source VALUES(@p0, @p1, 'PROCEDURE', @p2, @p3)", owner, name, i + 1, lines[i] + (i < lines.Length - 1 ? "\n" : ""));
					if (!Regex.IsMatch(text, @"\bBEGIN\b.*\bEND\b", RegexOptions.IgnoreCase | RegexOptions.Singleline))
						status = "INVALID";
				}
				Run("DELETE FROM all_objects WHERE OWNER = @p0 AND OBJECT_NAME = @p1; INSERT INTO all_objects VALUES(@p0, @p1, @p2, @p3, date('now'))", owner, name, type, status);
			});
			On(@"DROP (VIEW|PROCEDURE|SEQUENCE) " + I + @"\." + I, m => {
				string type = m.Groups[1].Value.ToUpper(), owner = Name(m.Groups[2].Value), name = Name(m.Groups[3].Value);
				if (Run("DELETE FROM all_objects WHERE OWNER = @p0 AND OBJECT_NAME = @p1 AND OBJECT_TYPE = @p2", owner, name, type) == 0)
					Fail(type == "VIEW" ? "ORA-00942: table or view does not exist" : type == "SEQUENCE" ? "ORA-02289: sequence does not exist" : "ORA-04043: object " + name + " does not exist");
				Run("DROP VIEW IF EXISTS \"" + owner + "." + name + "\"; DELETE FROM dba_views WHERE OWNER = @p0 AND VIEW_NAME = @p1; DELETE FROM dba_tab_cols WHERE OWNER = @p0 AND TABLE_NAME = @p1 AND @p2 = 'VIEW';"
					+ "DELETE FROM dba_source WHERE OWNER = @p0 AND NAME = @p1; DELETE FROM dba_sequences WHERE SEQUENCE_OWNER = @p0 AND SEQUENCE_NAME = @p1", owner, name, type);
			});
			On(@"(CREATE|ALTER) SEQUENCE " + I + @"\." + I + @"(.*)", m => {
				string owner = Name(m.Groups[2].Value), name = Name(m.Groups[3].Value), options = m.Groups[4].Value.ToUpper();
				bool create = m.Groups[1].Value.ToUpper() == "CREATE";
				DataTable found = Query("SELECT INCREMENT_BY, MIN_VALUE, MAX_VALUE, CYCLE_FLAG, ORDER_FLAG, CACHE_SIZE, LAST_NUMBER FROM dba_sequences WHERE SEQUENCE_OWNER = @p0 AND SEQUENCE_NAME = @p1", owner, name);
				if (create == (found.Rows.Count > 0))
					Fail(create ? "ORA-00955: name is already used by an existing object" : "ORA-02289: sequence does not exist");
				object[] row = create ? new object[] { 1L, 1L, 9999999999L, "N", "N", 20L, null } : found.Rows[0].ItemArray;
				string[] patterns = { @"INCREMENT BY ([+-]?\d+)", @"MINVALUE (-?\d+)", @"MAXVALUE (-?\d+)", @"\b(NO)?CYCLE\b", @"\b(NO)?ORDER\b", @"\b(?:CACHE (\d+)|NOCACHE)\b", @"START WITH (-?\d+)" };
				for (int i = 0; i < patterns.Length; i++) {
					Match option = Regex.Match(options, patterns[i]);
					if (option.Success)
						row[i] = i == 3 || i == 4 ? (object) (option.Groups[1].Success ? "N" : "Y") : option.Groups[1].Success ? long.Parse(option.Groups[1].Value) : 0L;
				}
				long increment = (long) row[0], min = (long) row[1], max = (long) row[2];
				if (!create && Regex.IsMatch(options, "START WITH"))
					Fail("ORA-02283: cannot alter starting sequence number");
				if (row[6] == null)
					row[6] = increment > 0 ? min : max;
				if (increment == 0)
					Fail("ORA-04002: INCREMENT must be a non-zero integer");
				if (min >= max)
					Fail("ORA-04004: MINVALUE must be less than MAXVALUE");
				if ((long) row[6] < min || (long) row[6] > max)
					Fail("ORA-04006: START WITH cannot be less than MINVALUE or more than MAXVALUE");
				Run("DELETE FROM dba_sequences WHERE SEQUENCE_OWNER = @p0 AND SEQUENCE_NAME = @p1; INSERT INTO dba_sequences VALUES(@p0, @p1, @p3, @p4, @p2, @p5, @p6, @p7, @p8)",
					new object[] { owner, name }.Concat(row).ToArray());
				if (create)
					Run("INSERT INTO all_objects VALUES(@p0, @p1, 'SEQUENCE', 'VALID', date('now'))", owner, name);
			});
		}

		private void On(string pattern, Action<Match> apply) {
			statements.Add(new KeyValuePair<Regex, Action<Match>>(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), apply));
		}

		private static void Fail(string message) {
			throw new OracleException(message);
		}

		/// <summary>A quoted name as written, an unquoted one in capitals.</summary>
		private static string Name(string name) {
			return name.StartsWith("\"") ? name.Trim('"') : name.ToUpperInvariant();
		}

		private static long Bytes(string size, string unit) {
			return long.Parse(size) << (unit.ToUpper() == "K" ? 10 : unit.ToUpper() == "M" ? 20 : unit.ToUpper() == "G" ? 30 : 0);
		}

		private string Grantee(string name) {
			name = Name(name);
			if (!Exists("dba_users WHERE USERNAME = @p0", name) && !Exists("dba_roles WHERE ROLE = @p0", name))
				Fail("ORA-01917: user or role '" + name + "' does not exist");
			return name;
		}

		private void AlterUser(string name, string options) {
			DataTable found = Query("SELECT ACCOUNT_STATUS FROM dba_users WHERE USERNAME = @p0", name);
			string status = (string) found.Rows[0][0];
			bool locked = status.Contains("LOCKED"), expired = status.Contains("EXPIRED");
			Match account = Regex.Match(options, @"ACCOUNT (UN)?LOCK", RegexOptions.IgnoreCase), password = Regex.Match(options, @"IDENTIFIED BY " + I, RegexOptions.IgnoreCase);
			if (account.Success)
				locked = !account.Groups[1].Success;
			if (password.Success) {
				expired = Regex.IsMatch(options, "PASSWORD EXPIRE", RegexOptions.IgnoreCase);
				Run("UPDATE dba_users SET PASSWORD = @p1 WHERE USERNAME = @p0", name, password.Groups[1].Value.Trim('"'));
			}
			Run("UPDATE dba_users SET ACCOUNT_STATUS = @p1 WHERE USERNAME = @p0", name, expired && locked ? "EXPIRED & LOCKED" : expired ? "EXPIRED" : locked ? "LOCKED" : "OPEN");
			string[] tablespaces = { "PROFILE", "DEFAULT_TABLESPACE", "TEMPORARY_TABLESPACE" };
			foreach (string column in tablespaces) {
				Match set = Regex.Match(options, @"(?<!DEFAULT ROLE.*)\b" + column.Replace('_', ' ') + " " + I, RegexOptions.IgnoreCase);
				if (!set.Success)
					continue;
				string value = Name(set.Groups[1].Value);
				if (column == "PROFILE" ? !Exists("dba_profiles WHERE PROFILE = @p0", value) : !Exists("dba_tablespaces WHERE TABLESPACE_NAME = @p0", value))
					Fail(column == "PROFILE" ? "ORA-02380: profile " + value + " does not exist" : "ORA-00959: tablespace '" + value + "' does not exist");
				Run("UPDATE dba_users SET " + column + " = @p1 WHERE USERNAME = @p0", name, value);
			}
			Match roles = Regex.Match(options, @"DEFAULT ROLE (NONE|ALL)(?: EXCEPT (.*))?", RegexOptions.IgnoreCase);
			if (roles.Success) {
				Run("UPDATE dba_role_privs SET DEFAULT_ROLE = @p1 WHERE GRANTEE = @p0", name, roles.Groups[1].Value.ToUpper() == "ALL" ? "YES" : "NO");
				foreach (string role in roles.Groups[2].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
					Run("UPDATE dba_role_privs SET DEFAULT_ROLE = 'NO' WHERE GRANTEE = @p0 AND GRANTED_ROLE = @p1", name, Name(role.Trim()));
			}
		}

		private void AddFile(string tablespace, Match file, bool temporary) {
			string name = file.Groups[1].Value.Replace("''", "'"), table = temporary ? "dba_temp_files" : "dba_data_files";
			if (Exists("dba_data_files WHERE FILE_NAME = @p0", name) || Exists("dba_temp_files WHERE FILE_NAME = @p0", name))
				Fail("ORA-01537: cannot add file '" + name + "' - file already part of database");
			Run("INSERT INTO " + table + " VALUES(@p0, (SELECT ifnull(max(FILE_ID), 0) + 1 FROM " + table + "), @p1, @p2, 'AVAILABLE')",
				name, tablespace, Bytes(file.Groups[2].Value, file.Groups[3].Value));
		}

		private void DropTable(string owner, string name) {
			Run("DROP TABLE IF EXISTS \"" + owner + "." + name + "\"; DELETE FROM dba_tables WHERE OWNER = @p0 AND TABLE_NAME = @p1;"
				+ "DELETE FROM dba_tab_cols WHERE OWNER = @p0 AND TABLE_NAME = @p1; DELETE FROM all_objects WHERE OWNER = @p0 AND OBJECT_NAME = @p1", owner, name);
		}

		/// <summary>Makes the SQLite view (which checks the query and the column names) and records its columns.</summary>
		private void CreateView(string owner, string name, string text) {
			Match view = Regex.Match(text, @"^(\((.*?)\)\s*)?AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (!view.Success)
				Fail("ORA-00905: missing keyword");
			string sqlName = "\"" + owner + "." + name + "\"";
			using (SqliteTransaction transaction = sqlite.BeginTransaction()) {
				Run("DROP VIEW IF EXISTS " + sqlName);
				try {
					Run("CREATE VIEW " + sqlName + view.Groups[1].Value + " AS " + Translate(view.Groups[3].Value));
					Query("SELECT * FROM " + sqlName + " LIMIT 0");
				} catch (SqliteException e) {
					Fail(e.Message.Contains("columns") ? "ORA-01730: invalid number of column names specified" : Error(e.Message));
				}
				Run("DELETE FROM dba_views WHERE OWNER = @p0 AND VIEW_NAME = @p1; INSERT INTO dba_views VALUES(@p0, @p1, @p2, @p3);"
					+ "DELETE FROM dba_tab_cols WHERE OWNER = @p0 AND TABLE_NAME = @p1", owner, name, view.Groups[3].Value.Length, view.Groups[3].Value);
				foreach (DataRow column in Query("PRAGMA table_info(" + sqlName + ")").Rows)
					Run("INSERT INTO dba_tab_cols VALUES(@p0, @p1, @p2, @p3, NULL, NULL, 'Y', NULL, @p4)", owner, name, column["name"],
						column["type"].ToString().Length > 0 ? column["type"] : "VARCHAR2", (long) column["cid"] + 1);
				transaction.Commit();
			}
		}

		private bool Exists(string where, params object[] args) {
			return Query("SELECT 1 FROM " + where + " LIMIT 1", args).Rows.Count > 0;
		}

		private SqliteCommand Command(string sql, object[] args) {
			SqliteCommand command = new SqliteCommand(sql, sqlite);
			for (int i = 0; i < args.Length; i++)
				command.Parameters.AddWithValue("@p" + i, args[i]);
			return command;
		}

		internal int Run(string sql, params object[] args) {
			using (SqliteCommand command = Command(sql, args))
				return command.ExecuteNonQuery();
		}

		internal DataTable Query(string sql, params object[] args) {
			using (SqliteCommand command = Command(sql, args))
			using (SqliteDataReader reader = command.ExecuteReader())
				return Load(reader);
		}

		private static DataTable Load(SqliteDataReader reader) {
			DataTable table = new DataTable();
			for (int i = 0; i < reader.FieldCount; i++) {
				string name = reader.GetName(i);
				table.Columns.Add(table.Columns.Contains(name) ? name + "_" + i : name, typeof(object));
			}
			while (reader.Read()) {
				object[] values = new object[reader.FieldCount];
				reader.GetValues(values);
				table.Rows.Add(values);
			}
			return table;
		}

		private static string Error(string message) {
			return message.Contains("no such table") ? "ORA-00942: table or view does not exist"
				: message.Contains("no such column") ? "ORA-00904: invalid identifier"
				: message.Contains("syntax error") ? "ORA-00900: invalid SQL statement" : "ORA-00604: " + message;
		}

		/// <summary>Rewrites a statement for SQLite (see the top of this file).</summary>
		private string Translate(string sql) {
			HashSet<string> users = new HashSet<string>(Query("SELECT USERNAME FROM dba_users").Rows.Cast<DataRow>().Select(r => (string) r[0]));
			HashSet<string> objects = new HashSet<string>(Query("SELECT name FROM sqlite_master").Rows.Cast<DataRow>().Select(r => (string) r[0]), StringComparer.OrdinalIgnoreCase);
			sql = Regex.Replace(sql, @"\(\+\)", "");
			sql = Regex.Replace(sql, @"\bnvl\s*\(", "ifnull(", RegexOptions.IgnoreCase);
			return Regex.Replace(sql, @"(?<![\w$#""'])" + I + @"\s*\.\s*" + I, m => {
				string owner = Name(m.Groups[1].Value), name = Name(m.Groups[2].Value);
				if (!users.Contains(owner))
					return m.Value;
				return objects.Contains(owner + "." + name) ? "\"" + owner + "." + name + "\"" : name;
			});
		}

		/// <summary>Runs one statement as the server would; the rows it returns are fetched at once.</summary>
		internal DataTable Execute(string sql, out int affected) {
			string text = sql.Trim();
			foreach (KeyValuePair<Regex, Action<Match>> statement in statements) {
				Match m = statement.Key.Match(text);
				if (m.Success) {
					statement.Value(m);
					affected = -1;
					return new DataTable();
				}
			}
			try {
				using (SqliteCommand command = new SqliteCommand(Translate(text.TrimEnd(';')), sqlite))
				using (SqliteDataReader reader = command.ExecuteReader()) {
					DataTable table = Load(reader);
					affected = reader.FieldCount > 0 ? -1 : reader.RecordsAffected;
					return table;
				}
			} catch (SqliteException e) {
				throw new OracleException(Error(e.Message));
			}
		}

		internal void Close() {
			sqlite.Close();
		}
	}
}
