// Part of the SQL Server stand-in (see Server.cs): one instance's catalog over SQLite (Mono.Data.Sqlite). Each
// database is <folder>/<INSTANCE>/<name>.db; master holds sysdatabases, syslogins and sysprocesses and is attached to
// every session, each database holds sysfiles, sysusers and sysprocedures; msdb holds the SQL Agent's sysjobs and
// sysjobhistory. The catalog views sysobjects, syscolumns, systypes and syscomments are views over SQLite's schema.
// System procedures, ALTER DATABASE files, procedures, KILL, USE and SET PARSEONLY are handled here; other
// statements go to SQLite (temporary tables #t as SQLite temp tables).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
	public class SqlError : Exception
	{
		public readonly int Number, Class;

		public SqlError(int number, int severity, string message) : base(message)
		{
			Number = number;
			Class = severity;
		}
	}

	/// <summary>What one statement gives back: a result set, a row count (with its TDS command), an info message,
	/// a change of database, or an error.</summary>
	class Outcome
	{
		public List<string> Names;
		public List<object[]> Rows;
		public int Command;
		public long Count;
		public string Info, Database;
		public SqlError Error;
	}

	partial class Catalog
	{
		const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
		const string Name = @"(?:(?:\[[^\]]+\]|""[^""]+""|\w+)?\.)*(\[[^\]]+\]|""(?:[^""]|"""")+""|[\w#]+)";
		readonly string directory;
		readonly int spid;
		string login;
		SqliteConnection sqlite;
		bool parseOnly;
		public string Database;

		Catalog(string directory, int spid)
		{
			this.directory = directory;
			this.spid = spid;
		}

		static string Directory(string folder, string instance)
		{
			return Path.Combine(folder, instance.ToUpperInvariant());
		}

		static string Seed(string instance)
		{
			return Path.Combine(Path.GetDirectoryName(typeof(Catalog).Assembly.Location), instance.ToUpperInvariant() + ".sql");
		}

		public static bool Exists(string folder, string instance)
		{
			return System.IO.Directory.Exists(Directory(folder, instance)) || File.Exists(Seed(instance));
		}

		/// <summary>Makes the instance's databases from its seed script: "-- database NAME" starts each one.</summary>
		static void Create(string directory, string seed)
		{
			lock (typeof(Catalog)) {
				if (System.IO.Directory.Exists(directory))
					return;
				string building = directory + ".new";
				System.IO.Directory.CreateDirectory(building);
				foreach (string part in Regex.Split(File.ReadAllText(seed), @"^-- database ", RegexOptions.Multiline)) {
					int end = part.IndexOf('\n');
					if (end < 0 || part.StartsWith("--"))
						continue;
					using (SqliteConnection db = Open(Path.Combine(building, part.Substring(0, end).Trim() + ".db"))) {
						using (SqliteCommand command = new SqliteCommand(part.Substring(end + 1), db))
							command.ExecuteNonQuery();
					}
				}
				System.IO.Directory.Move(building, directory);
			}
		}

		static SqliteConnection Open(string file)
		{
			SqliteConnection connection = new SqliteConnection("Data Source=" + file + ";Default Timeout=10");
			connection.Open();
			return connection;
		}

		public static Catalog Login(string folder, string instance, string user, string password, string database, int spid,
			string host, string program)
		{
			string directory = Directory(folder, instance);
			if (!System.IO.Directory.Exists(directory)) {
				if (!File.Exists(Seed(instance)))
					throw new SqlError(53, 20, "A network-related error occurred: instance " + instance + " not found.");
				Create(directory, Seed(instance));
			}
			Catalog catalog = new Catalog(directory, spid);
			catalog.Use("master");
			List<object[]> rows = catalog.Query("select dbname from syslogins where name = @p0 and password = @p1", user, password);
			if (rows.Count == 0)
				throw new SqlError(18456, 14, "Login failed for user '" + user + "'.");
			catalog.login = user;
			string target = database.Length > 0 ? database : (string)rows[0][0];
			if (catalog.Query("select name from sysdatabases where name = @p0", target).Count == 0)
				throw new SqlError(4060, 11, "Cannot open database \"" + target + "\" requested by the login. The login failed.");
			catalog.Use(target);
			catalog.Query("insert into master.sysprocesses (spid, kpid, blocked, waittype, waittime, lastwaittype, waitresource, dbid, " +
				"uid, cpu, physical_io, memusage, login_time, last_batch, ecid, open_tran, status, hostname, program_name, cmd, " +
				"net_address, net_library, loginame, dbname) select @p0, 0, 0, 0, 0, 'MISCELLANEOUS', '', dbid, 1, 0, 0, 2, " +
				"datetime('now', 'localtime'), datetime('now', 'localtime'), 0, 0, 'sleeping', @p1, @p2, 'AWAITING COMMAND', " +
				"'7F000001', 'TCP/IP', @p3, name from master.sysdatabases where name = @p4", spid, host, program, user, target);
			return catalog;
		}

		public void Close()
		{
			try {
				Query("delete from master.sysprocesses where spid = @p0", spid);
			} catch (Exception) {
			}
			sqlite.Close();
		}

		/// <summary>Makes a database current: its file, master attached, the catalog views.</summary>
		void Use(string database)
		{
			string file = Path.Combine(directory, database + ".db");
			if (!File.Exists(file))
				throw new SqlError(911, 16, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
			if (sqlite != null)
				sqlite.Close();
			sqlite = Open(file);
			Database = Path.GetFileNameWithoutExtension(file);
			Run("attach database @p0 as master", Path.Combine(directory, "master.db"));
			Run("create temp view systypes(xtype, name, length) as values (56, 'int', 4), (52, 'smallint', 2), (48, 'tinyint', 1), " +
				"(127, 'bigint', 8), (104, 'bit', 1), (61, 'datetime', 8), (62, 'float', 8), (60, 'money', 8), (106, 'decimal', 17), " +
				"(231, 'nvarchar', 8000), (167, 'varchar', 8000), (239, 'nchar', 8000), (175, 'char', 8000), (35, 'text', 16), " +
				"(99, 'ntext', 16), (34, 'image', 16), (165, 'varbinary', 8000), (36, 'uniqueidentifier', 16)");
			Run("create temp view sysobjects as select rowid as id, name, case when type = 'view' then 'V' when name like 'sys%' " +
				"then 'S' else 'U' end as xtype, 1 as uid, crdate from (select rowid, name, type, null as crdate from main.sqlite_master " +
				"where type in ('table', 'view') and name not like 'sqlite%') union all select 100000 + rowid, name, 'P', 1, crdate " +
				"from main.sysprocedures");
			Run("create temp view syscomments as select rowid as id, 1 as colid, sql as text from main.sqlite_master where type = " +
				"'view' union all select 100000 + rowid, 1, text from main.sysprocedures");
			Run("create temp view syscolumns as select m.rowid as id, p.name as name, coalesce(t.xtype, 231) as xtype, " +
				"coalesce(cast(substr(p.type, nullif(instr(p.type, '('), 0) + 1) as integer) * (case when lower(p.type) like 'n%' " +
				"then 2 else 1 end), t.length, 8000) as length, p.cid + 1 as colid from main.sqlite_master m join " +
				"pragma_table_info(m.name) p left join systypes t on t.name = lower(trim(case when instr(p.type, '(') > 0 then " +
				"substr(p.type, 1, instr(p.type, '(') - 1) else p.type end)) where m.type in ('table', 'view')");
		}

		/// <summary>Runs a batch; an error ends it, as a batch-aborting error does.</summary>
		public List<Outcome> Execute(string sql, Dictionary<string, object> parameters)
		{
			List<Outcome> outcomes = new List<Outcome>();
			try {
				Statement(sql.Trim().TrimEnd(';').Trim(), parameters, outcomes);
			} catch (SqlError e) {
				outcomes.Add(new Outcome { Error = e });
			} catch (SqliteException e) {
				Match missing = Regex.Match(e.Message, @"no such table: (?:\w+\.)?(\S+)");
				outcomes.Add(new Outcome { Error = missing.Success ? new SqlError(208, 16, "Invalid object name '" + missing.Groups[1].Value + "'.")
					: new SqlError(102, 15, "Incorrect syntax: " + e.Message.Replace("\r\n", " ")) });
			} catch (Exception e) {
				outcomes.Add(new Outcome { Error = new SqlError(50000, 16, e.Message) });
			}
			if (outcomes.Count == 0 || outcomes[outcomes.Count - 1].Error == null)
				Query("update master.sysprocesses set last_batch = datetime('now', 'localtime'), dbname = @p1 where spid = @p0", spid, Database);
			return outcomes;
		}

		void Statement(string sql, Dictionary<string, object> parameters, List<Outcome> outcomes)
		{
			Match m;
			if ((m = Regex.Match(sql, @"^set\s+parseonly\s+(on|off)\b\s*(.*)$", I)).Success) {
				parseOnly = m.Groups[1].Value.ToLowerInvariant() == "on";
				if (parseOnly && m.Groups[2].Value.Length > 0)
					Parse(m.Groups[2].Value);
				return;
			}
			if (parseOnly) {
				Parse(sql);
				return;
			}
			if ((m = Regex.Match(sql, @"^use\s+" + Name + @"\s*$", I)).Success) {
				Use(Unquote(m.Groups[1].Value));
				outcomes.Add(new Outcome { Database = Database, Info = "Changed database context to '" + Database + "'." });
			} else if ((m = Regex.Match(sql, @"^insert\s+into\s+(#\w+)\s*\(([^)]*)\)\s*exec(?:ute)?\s+(\w+)(.*)$", I)).Success) {
				List<Outcome> results = new List<Outcome>();
				Procedure(m.Groups[3].Value, m.Groups[4].Value, results);
				string[] columns = m.Groups[2].Value.Split(',');
				foreach (Outcome result in results)
					if (result.Names != null) {
						if (result.Names.Count != columns.Length)
							throw new SqlError(213, 16, "Column name or number of supplied values does not match table definition.");
						StringBuilder values = new StringBuilder();
						for (int i = 0; i < columns.Length; i++)
							values.Append(i == 0 ? "@p" : ", @p").Append(i);
						foreach (object[] row in result.Rows)
							Query("insert into temp.\"" + m.Groups[1].Value + "\" (" + m.Groups[2].Value + ") values (" + values + ")", row);
						outcomes.Add(new Outcome { Command = 0xC3, Count = result.Rows.Count });
					}
			} else if ((m = Regex.Match(sql, @"^(?:exec(?:ute)?\s+)?(?:\w+\.\w*\.)?((?:sp|xp)_\w+)(.*)$", I)).Success)
				Procedure(m.Groups[1].Value, m.Groups[2].Value, outcomes);
			else if ((m = Regex.Match(sql, @"^(create|alter)\s+proc(?:edure)?\s+" + Name + @"(.*)$", I)).Success) {
				string procedure = Unquote(m.Groups[2].Value);
				bool exists = Query("select 1 from sysprocedures where name = @p0", procedure).Count > 0;
				if (m.Groups[1].Value.ToLowerInvariant() == "create") {
					if (exists || Query("select 1 from sqlite_master where name = @p0", procedure).Count > 0)
						throw new SqlError(2714, 16, "There is already an object named '" + procedure + "' in the database.");
					Query("insert into sysprocedures (name, text, crdate) values (@p0, @p1, datetime('now', 'localtime'))", procedure, sql);
				} else {
					if (!exists)
						throw new SqlError(208, 16, "Invalid object name '" + procedure + "'.");
					Query("update sysprocedures set text = @p1 where name = @p0", procedure,
						Regex.Replace(sql, @"^alter(\s+)", "CREATE$1", I));
				}
			} else if ((m = Regex.Match(sql, @"^drop\s+proc(?:edure)?\s+" + Name + @"\s*$", I)).Success) {
				if (Run("delete from sysprocedures where name = @p0", Unquote(m.Groups[1].Value)) == 0)
					throw new SqlError(3701, 11, "Cannot drop the procedure '" + Unquote(m.Groups[1].Value) +
						"', because it does not exist or you do not have permission.");
			} else if ((m = Regex.Match(sql, @"^alter\s+database\s+" + Name + @"\s+(.*)$", I)).Success)
				AlterDatabase(Unquote(m.Groups[1].Value), m.Groups[2].Value);
			else if ((m = Regex.Match(sql, @"^kill\s+(\d+)\s*$", I)).Success) {
				if (int.Parse(m.Groups[1].Value) == spid)
					throw new SqlError(6104, 16, "Cannot use KILL to kill your own process.");
				if (Run("delete from master.sysprocesses where spid = @p0", int.Parse(m.Groups[1].Value)) == 0)
					throw new SqlError(6106, 16, "Process ID " + m.Groups[1].Value + " is not an active process ID.");
			} else
				Sqlite(sql, parameters, outcomes);
		}

		/// <summary>What SET PARSEONLY checks: a procedure definition has its AS and a body.</summary>
		static void Parse(string sql)
		{
			Match m = Regex.Match(sql, @"^\s*(create|alter)\s+proc(edure)?\s+" + Name + @"(.*?)\bas\b\s*(\S.*)$", I);
			if (!m.Success && Regex.IsMatch(sql, @"^\s*(create|alter)\s+proc", I))
				throw new SqlError(156, 15, "Incorrect syntax near the keyword 'AS'.");
			if (m.Success && m.Groups[2].Value.Contains("[") && m.Groups[2].Value.ToUpperInvariant().Contains("PROCEDURE NAME"))
				throw new SqlError(102, 15, "Incorrect syntax near 'PROCEDURE NAME'.");
		}

		void Sqlite(string sql, Dictionary<string, object> parameters, List<Outcome> outcomes)
		{
			sql = Regex.Replace(sql, @"^create\s+table\s+#(\w+)", "create temp table \"#$1\"", I);
			sql = Regex.Replace(sql, @"(?<![""\w])#(\w+)", "\"#$1\"");
			sql = Regex.Replace(sql, @"\bgetdate\(\)", "datetime('now', 'localtime')", I);
			// A date literal compared with a column, in us_english's m/d/y order, as the stored yyyy-MM-dd text.
			sql = Regex.Replace(sql, @"([<>=]\s*)'(\d{1,2}/\d{1,2}/\d{4} \d{1,2}:\d{2}:\d{2}(?: [AP]M)?)'", m => m.Groups[1].Value + "'" +
				DateTime.Parse(m.Groups[2].Value, CultureInfo.GetCultureInfo("en-US")).ToString("yyyy-MM-dd HH:mm:ss") + "'");
			Match top = Regex.Match(sql, @"^select\s+top\s+(\d+)\s+", I);
			if (top.Success)
				sql = "select " + sql.Substring(top.Length) + " limit " + top.Groups[1].Value;
			using (SqliteCommand command = new SqliteCommand(sql, sqlite)) {
				if (parameters != null)
					foreach (KeyValuePair<string, object> parameter in parameters)
						command.Parameters.AddWithValue(parameter.Key, parameter.Value);
				using (SqliteDataReader reader = command.ExecuteReader()) {
					bool results = false;
					do {
						if (reader.FieldCount == 0)
							continue;
						results = true;
						outcomes.Add(Read(reader));
					} while (reader.NextResult());
					string verb = sql.Split(' ', '\n', '\t')[0].ToLowerInvariant();
					int code = verb == "insert" ? 0xC3 : verb == "update" ? 0xC5 : verb == "delete" ? 0xC4 : 0;
					if (!results && code != 0)
						outcomes.Add(new Outcome { Command = code, Count = reader.RecordsAffected });
				}
			}
		}

		List<object[]> Query(string sql, params object[] args)
		{
			return Result(sql, args).Rows;
		}

		Outcome Result(string sql, params object[] args)
		{
			using (SqliteCommand command = Command(sql, args))
			using (SqliteDataReader reader = command.ExecuteReader())
				return Read(reader);
		}

		static Outcome Read(SqliteDataReader reader)
		{
			Outcome result = new Outcome { Names = new List<string>(), Rows = new List<object[]>(), Command = 0xC1 };
			for (int i = 0; i < reader.FieldCount; i++)
				result.Names.Add(reader.GetName(i));
			while (reader.Read()) {
				object[] row = new object[reader.FieldCount];
				reader.GetValues(row);
				result.Rows.Add(row);
			}
			return result;
		}

		int Run(string sql, params object[] args)
		{
			using (SqliteCommand command = Command(sql, args))
				return command.ExecuteNonQuery();
		}

		SqliteCommand Command(string sql, object[] args)
		{
			SqliteCommand command = new SqliteCommand(sql, sqlite);
			for (int i = 0; i < args.Length; i++)
				command.Parameters.AddWithValue("@p" + i, args[i]);
			return command;
		}

		static string Unquote(string name)
		{
			if (name.StartsWith("[") || name.StartsWith("\""))
				return name.Substring(1, name.Length - 2).Replace("\"\"", "\"");
			return name;
		}

		/// <summary>A value as T-SQL text, for an RPC that names a procedure.</summary>
		public static string Literal(object value)
		{
			if (value == null)
				return "NULL";
			if (value is string || value is DateTime)
				return "N'" + Types.Text(value).Replace("'", "''") + "'";
			if (value is bool)
				return (bool)value ? "1" : "0";
			return Types.Text(value);
		}
	}
}
