// Stand-in for CoreLab's Oracle data provider (namespaces CoreLab.Oracle, CoreLab.Common) that also plays
// the Oracle server: database SID is the SQLite file <ORACLE_DATA or the folder of this assembly>/<SID>.db,
// made on first use from <SID>.sql beside it (ORCL.sql is shipped). A login is checked against DBA_USERS
// and opens a row in v$session; statements run through Database.cs.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace CoreLab.Common {
	/// <summary>The provider's shared namespace; the pages import it and use none of its types.</summary>
	internal static class Namespace {
	}
}

namespace CoreLab.Oracle {
	public class OracleException : Exception {
		public OracleException(string message) : base(message) {
		}
	}

	public class OracleConnection {
		private readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		internal Database database;
		private long sid;

		public OracleConnection(string connectionString) {
			foreach (string part in connectionString.Split(';')) {
				int eq = part.IndexOf('=');
				if (eq > 0)
					settings[part.Substring(0, eq).Trim()] = part.Substring(eq + 1);
			}
		}

		public ConnectionState State { get { return database == null ? ConnectionState.Closed : ConnectionState.Open; } }

		private string Setting(string key) {
			string value;
			return settings.TryGetValue(key, out value) ? value : "";
		}

		/// <summary>Finds the database, checks the login (ORA-01017 on a wrong one) and opens a session.</summary>
		public void Open() {
			string folder = Environment.GetEnvironmentVariable("ORACLE_DATA");
			if (string.IsNullOrEmpty(folder))
				folder = Path.GetDirectoryName(typeof(OracleConnection).Assembly.Location);
			string file = Path.Combine(folder, Setting("SID") + ".db"), seed = Path.Combine(folder, Setting("SID") + ".sql");
			if (Setting("SID").Length == 0 || !File.Exists(file) && !File.Exists(seed))
				throw new OracleException("ORA-12505: TNS:listener does not currently know of SID given in connect descriptor");
			Database db = new Database(file, seed);
			string user = Setting("User ID").ToUpperInvariant(), mode = Setting("Connect Mode").ToUpperInvariant();
			DataTable found = db.Query("SELECT PASSWORD, ACCOUNT_STATUS FROM dba_users WHERE USERNAME = @p0", user);
			if (found.Rows.Count == 0 || !string.Equals((string) found.Rows[0][0], Setting("Password"), StringComparison.OrdinalIgnoreCase)) {
				db.Close();
				throw new OracleException("ORA-01017: invalid username/password; logon denied");
			}
			if (((string) found.Rows[0][1]).Contains("LOCKED")) {
				db.Close();
				throw new OracleException("ORA-28000: the account is locked");
			}
			if (mode.Length > 0 && db.Query("SELECT 1 FROM dba_sys_privs WHERE GRANTEE = @p0 AND PRIVILEGE = @p1", user, mode).Rows.Count == 0) {
				db.Close();
				throw new OracleException("ORA-01031: insufficient privileges");
			}
			sid = (long) db.Query("SELECT ifnull(max(SID), 0) + 1 FROM \"v$session\"").Rows[0][0];
			db.Run("INSERT INTO \"v$session\" VALUES(@p0, @p1, @p2, 'ACTIVE', @p2, @p3, @p4, 'UNKNOWN', @p5, datetime('now'), 'DEFAULT_CONSUMER_GROUP')",
				sid, Environment.TickCount & 0xFFFF, user, Environment.UserName, Environment.MachineName, AppDomain.CurrentDomain.FriendlyName);
			db.user = user;
			database = db;
		}

		/// <summary>Ends the session.</summary>
		public void Close() {
			if (database == null)
				return;
			database.Run("DELETE FROM \"v$session\" WHERE SID = @p0", sid);
			database.Close();
			database = null;
		}
	}

	public class OracleCommand {
		private readonly string sql;
		private readonly OracleConnection connection;

		public OracleCommand(string sql, OracleConnection connection) {
			this.sql = sql;
			this.connection = connection;
		}

		private Database Database {
			get {
				if (connection == null || connection.database == null)
					throw new OracleException("ORA-03114: not connected to ORACLE");
				return connection.database;
			}
		}

		public OracleDataReader ExecuteReader() {
			int affected;
			DataTable table = Database.Execute(sql, out affected);
			return new OracleDataReader(table, affected);
		}

		internal DataTable Table() {
			int affected;
			return Database.Execute(sql, out affected);
		}

		public int ExecuteNonQuery() {
			int affected;
			Database.Execute(sql, out affected);
			return affected;
		}
	}

	/// <summary>Reads rows that the statement has already fetched.</summary>
	public class OracleDataReader {
		private readonly DataTable table;
		private int row = -1;

		internal OracleDataReader(DataTable table, int recordsAffected) {
			this.table = table;
			RecordsAffected = recordsAffected;
		}

		public int RecordsAffected { get; private set; }
		public int FieldCount { get { return table.Columns.Count; } }
		public object this[string name] { get { return table.Rows[row][name]; } }

		public bool Read() {
			return ++row < table.Rows.Count;
		}

		public string GetName(int i) {
			return table.Columns[i].ColumnName;
		}

		public object GetValue(int i) {
			return table.Rows[row][i];
		}

		public void Close() {
		}
	}

	public class OracleDataTable : DataTable {
		private readonly string sql;
		private readonly OracleConnection connection;

		public OracleDataTable(string sql, OracleConnection connection) {
			this.sql = sql;
			this.connection = connection;
		}

		public void Fill() {
			Merge(new OracleCommand(sql, connection).Table());
		}
	}
}
