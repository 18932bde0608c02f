// Part of the SQL Server stand-in (see Server.cs): the system procedures and ALTER DATABASE file clauses the pages
// send, on the catalog tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SqlServer
{
	partial class Catalog
	{
		Dictionary<string, string> arguments;

		/// <summary>Argument by name (@name=value) or by position.</summary>
		string Arg(string name, int position = -1)
		{
			string value;
			if (arguments.TryGetValue(name, out value) || arguments.TryGetValue("#" + position, out value))
				return value;
			return null;
		}

		void Procedure(string name, string text, List<Outcome> outcomes)
		{
			arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			int position = 0;
			foreach (Match a in Regex.Matches(text, @"(?:@(\w+)\s*=\s*)?(N?'(?:[^']|'')*'|""(?:[^""]|"""")*""|[^,\s]+)"))
				arguments[a.Groups[1].Success ? a.Groups[1].Value : "#" + position++] = Value(a.Groups[2].Value);
			switch (name.ToLowerInvariant()) {
			case "sp_helpdb":
				outcomes.Add(Result("select name, '' as db_size, owner, dbid, crdate as created, status, 80 as compatibility_level from master.sysdatabases where @p0 is null or name = @p0",
					Arg("dbname", 0)));
				string database = Arg("dbname", 0);
				if (database != null) {
					if (outcomes[0].Rows.Count == 0)
						throw new SqlError(15010, 16, "The database '" + database + "' does not exist. Supply a valid database name.");
					string size = DatabaseSize(database);
					outcomes[0].Rows[0][1] = size;
				}
				break;
			case "sp_helpfile":
				outcomes.Add(Result("select name, fileid, filename, filegroup, size, maxsize, growth, usage from sysfiles " +
					"where @p0 is null or name = @p0 order by fileid", Arg("filename", 0)));
				break;
			case "sp_helpfilegroup":
				outcomes.Add(Result("select filegroup as groupname, min(fileid) as groupid, count(*) as filecount from sysfiles " +
					"where filegroup is not null group by filegroup order by 2"));
				break;
			case "sp_who":
				outcomes.Add(Result("select spid, ecid, status, loginame, hostname, cast(blocked as text) as blk, dbname, cmd " +
					"from master.sysprocesses order by spid"));
				break;
			case "sp_helplogins":
				string pattern = Arg("LoginNamePattern", 0);
				outcomes.Add(Result("select name as LoginName, sid as SID, dbname as DefDBName, language as DefLangName, " +
					"'yes' as AUser, 'no' as ARemote from master.syslogins where @p0 is null or name like @p0 order by name", pattern));
				if (pattern != null && outcomes[0].Rows.Count == 0)
					throw new SqlError(15007, 16, "'" + pattern + "' is not a valid login or you do not have permission.");
				Outcome users = new Outcome { Names = new List<string> { "LoginName", "DBName", "UserName", "UserOrAlias" },
					Rows = new List<object[]>(), Command = 0xC1 };
				foreach (object[] db in Query("select name from master.sysdatabases order by name"))
					using (Mono.Data.Sqlite.SqliteConnection other = Open(Path.Combine(directory, db[0] + ".db")))
					using (Mono.Data.Sqlite.SqliteCommand command = new Mono.Data.Sqlite.SqliteCommand(
						"select login, name from sysusers where @p0 is null or login like @p0", other)) {
						command.Parameters.AddWithValue("@p0", pattern);
						using (Mono.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
							while (reader.Read())
								users.Rows.Add(new object[] { reader.GetString(0), db[0], reader.GetString(1), "User" });
					}
				outcomes.Add(users);
				break;
			case "sp_addlogin":
				if (Query("select 1 from master.syslogins where name = @p0", Arg("loginame", 0)).Count > 0)
					throw new SqlError(15025, 16, "The server principal '" + Arg("loginame", 0) + "' already exists.");
				Run("insert into master.syslogins (name, password, dbname, language, sid, createdate) values (@p0, @p1, " +
					"coalesce(@p2, 'master'), 'us_english', hex(randomblob(16)), datetime('now', 'localtime'))",
					Arg("loginame", 0), Arg("passwd", 1) ?? "", Arg("defdb", 2));
				outcomes.Add(new Outcome { Info = "New login created." });
				break;
			case "sp_defaultdb":
				Login(Arg("loginame", 0));
				if (Query("select 1 from master.sysdatabases where name = @p0", Arg("defdb", 1)).Count == 0)
					throw new SqlError(15010, 16, "The database '" + Arg("defdb", 1) + "' does not exist. Supply a valid database name.");
				Run("update master.syslogins set dbname = @p1 where name = @p0", Arg("loginame", 0), Arg("defdb", 1));
				outcomes.Add(new Outcome { Info = "Default database changed." });
				break;
			case "sp_password":
				string who = Arg("loginame", 2) ?? login;
				Login(who);
				if (Arg("old", 0) != null && Query("select 1 from master.syslogins where name = @p0 and password = @p1", who, Arg("old", 0)).Count == 0)
					throw new SqlError(15211, 16, "Old (current) password incorrect for user. The password was not changed.");
				Run("update master.syslogins set password = @p1 where name = @p0", who, Arg("new", 1) ?? "");
				outcomes.Add(new Outcome { Info = "Password changed." });
				break;
			case "sp_dropuser":
				if (Run("delete from sysusers where name = @p0", Arg("name_in_db", 0)) == 0)
					throw new SqlError(15008, 16, "User '" + Arg("name_in_db", 0) + "' does not exist in the current database.");
				outcomes.Add(new Outcome { Info = "User has been dropped from current database." });
				break;
			case "sp_droplogin":
				Login(Arg("loginame", 0));
				if (Arg("loginame", 0).Equals(login, StringComparison.OrdinalIgnoreCase))
					throw new SqlError(15434, 16, "Could not drop login '" + login + "' as the user is currently logged in.");
				Run("delete from master.syslogins where name = @p0", Arg("loginame", 0));
				outcomes.Add(new Outcome { Info = "Login dropped." });
				break;
			case "sp_help_job":
				outcomes.Add(Result("select job_id, '(local)' as originating_server, name, enabled, description, 1 as start_step_id, " +
					"category, owner, date_created, date_modified, last_run_date, last_run_time, last_run_outcome, " +
					"current_execution_status from sysjobs where (@p0 is null or job_id = @p0) and (@p1 is null or name = @p1) order by name",
					Arg("job_id", 0), Arg("job_name", 1)));
				if ((Arg("job_id", 0) ?? Arg("job_name", 1)) != null && outcomes[0].Rows.Count == 0)
					throw NoJob();
				break;
			case "sp_start_job":
				object[] job = Job();
				if (Convert.ToInt32(job[2]) == 1)
					throw new SqlError(22022, 16, "SQLServerAgent Error: Request to run job " + job[1] + " (from User " + login +
						") refused because the job is already running from a request by User " + login + ".");
				Run("update sysjobs set current_execution_status = 1 where job_id = @p0", job[0]);
				Agent((string)job[1], 3, "Starting agent.");
				outcomes.Add(new Outcome { Info = "Job '" + job[1] + "' started successfully." });
				break;
			case "sp_stop_job":
				job = Job();
				if (Convert.ToInt32(job[2]) != 1)
					throw new SqlError(22022, 16, "SQLServerAgent Error: Request to stop job " + job[1] + " (from User " + login +
						") refused because the job is not currently running.");
				string now = DateTime.Now.ToString("yyyyMMdd HHmmss", CultureInfo.InvariantCulture);
				Run("update sysjobs set current_execution_status = 4, last_run_outcome = 3, last_run_date = @p1, last_run_time = @p2 " +
					"where job_id = @p0", job[0], int.Parse(now.Substring(0, 8)), int.Parse(now.Substring(9)));
				Run("insert into sysjobhistory (job_id, step_id, step_name, message, run_status, run_date, run_time, run_duration) " +
					"values (@p0, 0, '(Job outcome)', @p1, 3, @p2, @p3, 0)", job[0], "The job was stopped prior to completion by User " +
					login + ".", int.Parse(now.Substring(0, 8)), int.Parse(now.Substring(9)));
				Agent((string)job[1], 2, "The agent was stopped.");
				outcomes.Add(new Outcome { Info = "Job '" + job[1] + "' stopped successfully." });
				break;
			case "sp_delete_job":
				job = Job();
				Run("delete from sysjobhistory where job_id = @p0", job[0]);
				Run("delete from sysjobs where job_id = @p0", job[0]);
				break;
			case "sp_update_job":
				job = Job();
				Run("update sysjobs set name = coalesce(@p1, name), enabled = coalesce(@p2, enabled), description = coalesce(@p3, " +
					"description), owner = coalesce(@p4, owner), date_modified = datetime('now', 'localtime') where job_id = @p0",
					job[0], Arg("new_name"), Arg("enabled"), Arg("description"), Arg("owner_login_name"));
				break;
			case "sp_help_jobhistory":
				outcomes.Add(Result("select h.instance_id, h.job_id, j.name as job_name, h.step_id, h.step_name, 0 as sql_message_id, " +
					"0 as sql_severity, h.message, h.run_status, h.run_date, h.run_time, h.run_duration, '(local)' as server " +
					"from sysjobhistory h join sysjobs j on j.job_id = h.job_id where (@p0 is null or h.job_id = @p0) and " +
					"(@p1 is null or j.name = @p1) and (@p2 is null or h.step_id = @p2) order by h.instance_id desc", Arg("job_id"),
					Arg("job_name"), Arg("step_id")));
				break;
			case "sp_purge_jobhistory":
				if (Arg("job_id") != null || Arg("job_name") != null)
					Job();
				Run("delete from sysjobhistory where (@p0 is null or job_id = @p0) and (@p1 is null or job_id in (select job_id from " +
					"sysjobs where name = @p1))", Arg("job_id"), Arg("job_name"));
				break;
			case "sp_helppullsubscription":
				if (Query("select 1 from sqlite_master where name = 'syssubscriptions'").Count == 0) {
					outcomes.Add(Result("select null as publisher where 0"));
					break;
				}
				outcomes.Add(Result("select publisher, publisher_db as \"publisher database\", publication, independent_agent, " +
					"subscription_type as \"subscription type\", distribution_agent as \"distribution agent\", description as " +
					"\"publication description\", name as \"subscription name\", last_sync_summary from syssubscriptions where " +
					"(@p0 is null or publisher = @p0) and (@p1 is null or publisher_db = @p1) and (@p2 is null or publication = @p2)",
					Arg("publisher", 0), Arg("publisher_db", 1), Arg("publication", 2)));
				break;
			case "sp_droppullsubscription":
				Run("delete from syssubscriptions where publisher = @p0 and publisher_db = @p1 and publication = @p2",
					Arg("publisher"), Arg("publisher_db"), Arg("publication"));
				break;
			case "sp_help_agent_profile":
				outcomes.Add(Result("select profile_id, profile_name, agent_type, 0 as type, description, def_profile from " +
					"sysagentprofiles where @p0 is null or agent_type = @p0", Arg("agent_type", 0)));
				break;
			case "sp_update_agent_profile":
				if (Run("update MSagents set profile_id = @p1 where agent_id = @p0", Arg("agent_id", 1), Arg("profile_id", 2)) == 0)
					throw new SqlError(20026, 16, "The agent does not exist.");
				break;
			default:
				Match enumeration = Regex.Match(name, @"^sp_MSenum_(snapshot|logreader|qreader|distribution|merge)(_s|_sd)?$", RegexOptions.IgnoreCase);
				if (!enumeration.Success || Database != "distribution")
					throw new SqlError(2812, 16, "Could not find stored procedure '" + name + "'.");
				if (!enumeration.Groups[2].Success)
					outcomes.Add(Result("select name, status, publisher, publisher_db, publication, subscriber, start_time, time, " +
						"duration, comments, delivery_rate, delivered_transactions, delivered_commands, agent_id, profile_id from MSagents " +
						"where category = @p0 and (@p1 is null or name = @p1) order by name", enumeration.Groups[1].Value.ToLowerInvariant(),
						Arg("name", 0)));
				else
					outcomes.Add(Result("select h.start_time, h.time, h.comments, a.status, a.duration from MSagent_history h join MSagents a " +
						"on a.agent_id = h.agent_id where a.name = @p0 and (@p1 is null or h.start_time = @p1) and (@p2 or h.time = " +
						"(select max(time) from MSagent_history x where x.agent_id = h.agent_id and x.start_time = h.start_time)) " +
						"order by h.start_time desc, h.time", Arg("name", 0), Arg("time", 1) == null ? null : (object)Date(Arg("time", 1)),
						enumeration.Groups[2].Value == "_sd"));
				break;
			}
		}

		/// <summary>A replication agent run by the named job takes the status and comment.</summary>
		void Agent(string job, int status, string comment)
		{
			if (!File.Exists(Path.Combine(directory, "distribution.db")))
				return;
			using (Mono.Data.Sqlite.SqliteConnection distribution = Open(Path.Combine(directory, "distribution.db")))
			using (Mono.Data.Sqlite.SqliteCommand command = new Mono.Data.Sqlite.SqliteCommand("update MSagents set status = @p1, " +
				"comments = @p2, time = datetime('now', 'localtime') where name = @p0", distribution)) {
				command.Parameters.AddWithValue("@p0", job);
				command.Parameters.AddWithValue("@p1", status);
				command.Parameters.AddWithValue("@p2", comment);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>A date as the pages send it back (their culture's text) in the catalog's form.</summary>
		static string Date(string text)
		{
			DateTime date;
			if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) &&
				!DateTime.TryParse(text, out date))
				throw new SqlError(241, 16, "Conversion failed when converting datetime from character string.");
			return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		void Login(string name)
		{
			if (Query("select 1 from master.syslogins where name = @p0", name).Count == 0)
				throw new SqlError(15007, 16, "'" + name + "' is not a valid login or you do not have permission.");
		}

		/// <summary>The job that @job_id or @job_name (or the first argument) names: id, name, status.</summary>
		object[] Job()
		{
			if (Database != "msdb")
				throw new SqlError(2812, 16, "Could not find stored procedure.");
			List<object[]> rows = Query("select job_id, name, current_execution_status from sysjobs where job_id = @p0 or name = @p1",
				Arg("job_id", 0) ?? "", Arg("job_name"));
			if (rows.Count == 0)
				throw NoJob();
			return rows[0];
		}

		SqlError NoJob()
		{
			return new SqlError(14262, 16, "The specified @job_id ('" + (Arg("job_id", 0) ?? Arg("job_name")) + "') does not exist.");
		}

		static string Value(string text)
		{
			if (text.StartsWith("N'"))
				text = text.Substring(1);
			if (text.StartsWith("'") || text.StartsWith("\""))
				return text.Substring(1, text.Length - 2).Replace(text.Substring(0, 1) + text.Substring(0, 1), text.Substring(0, 1));
			return text.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : text;
		}

		string DatabaseSize(string database)
		{
			using (Mono.Data.Sqlite.SqliteConnection db = Open(Path.Combine(directory, database + ".db")))
			using (Mono.Data.Sqlite.SqliteCommand command = new Mono.Data.Sqlite.SqliteCommand("select size from sysfiles", db))
			using (Mono.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader()) {
				long kb = 0;
				while (reader.Read())
					kb += Kilobytes(reader.GetString(0), 1024);
				return string.Format(CultureInfo.InvariantCulture, "{0,10:0.00} MB", kb / 1024.0);
			}
		}

		/// <summary>A size such as 5, 5 MB, 1024 KB (a bare number is MB) in kilobytes.</summary>
		static long Kilobytes(string size, long unit)
		{
			Match m = Regex.Match(size.Trim(), @"^(\d+(?:\.\d+)?)\s*(KB|MB|GB|TB)?$", RegexOptions.IgnoreCase);
			if (!m.Success)
				throw new SqlError(102, 15, "Incorrect syntax near '" + size + "'.");
			double number = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
			switch (m.Groups[2].Value.ToUpperInvariant()) {
			case "KB": return (long)number;
			case "GB": return (long)(number * 1024 * 1024);
			case "TB": return (long)(number * 1024 * 1024 * 1024);
			case "MB": return (long)(number * 1024);
			default: return (long)(number * unit);
			}
		}

		/// <summary>ADD [LOG] FILE (...) [TO FILEGROUP g], MODIFY FILE (NAME=.., ...), REMOVE FILE name.</summary>
		void AlterDatabase(string database, string clause)
		{
			if (!database.Equals(Database, StringComparison.OrdinalIgnoreCase))
			{
				Catalog other = new Catalog(directory, spid);
				try {
					other.Use(database);
					other.AlterDatabase(database, clause);
				} finally {
					if (other.sqlite != null)
						other.sqlite.Close();
				}
				return;
			}
			Match m = Regex.Match(clause, @"^remove\s+file\s+" + Name + @"\s*$", I);
			if (m.Success) {
				string file = Unquote(m.Groups[1].Value);
				List<object[]> rows = Query("select fileid, usage from sysfiles where name = @p0", file);
				if (rows.Count == 0)
					throw new SqlError(5009, 16, "One or more files listed in the statement could not be found.");
				if (Convert.ToInt32(rows[0][0]) <= 2)
					throw new SqlError(5020, 16, "The primary data or log file cannot be removed from a database.");
				Run("delete from sysfiles where name = @p0", file);
				return;
			}
			m = Regex.Match(clause, @"^(add|modify)\s+(log\s+)?file\s*\((.*)\)\s*(?:to\s+filegroup\s+" + Name + @")?\s*$", I);
			if (!m.Success)
				throw new SqlError(102, 15, "Incorrect syntax near '" + clause.Split(' ')[0] + "'.");
			Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (Match o in Regex.Matches(m.Groups[3].Value, @"(\w+)\s*=\s*(N?'(?:[^']|'')*'|""(?:[^""]|"""")*""|[^,]+)"))
				options[o.Groups[1].Value] = Value(o.Groups[2].Value.Trim());
			string name;
			if (!options.TryGetValue("NAME", out name))
				throw new SqlError(102, 15, "Incorrect syntax near ')'.");
			string size = options.ContainsKey("SIZE") ? Kilobytes(options["SIZE"], 1024) + " KB" : null;
			string maxsize = null, growth = null;
			if (options.ContainsKey("MAXSIZE"))
				maxsize = options["MAXSIZE"].Equals("UNLIMITED", StringComparison.OrdinalIgnoreCase) ? "Unlimited"
					: Kilobytes(options["MAXSIZE"], 1024) + " KB";
			if (options.ContainsKey("FILEGROWTH"))
				growth = options["FILEGROWTH"].Trim().EndsWith("%") ? options["FILEGROWTH"].Trim().TrimEnd('%').Trim() + "%"
					: Kilobytes(options["FILEGROWTH"], 1024) + " KB";
			if (m.Groups[1].Value.ToLowerInvariant() == "modify") {
				if (Run("update sysfiles set size = coalesce(@p1, size), maxsize = coalesce(@p2, maxsize), growth = coalesce(@p3, growth) " +
					"where name = @p0", name, size, maxsize, growth) == 0)
					throw new SqlError(5041, 16, "MODIFY FILE failed. File '" + name + "' does not exist.");
				return;
			}
			if (Query("select 1 from sysfiles where name = @p0", name).Count > 0)
				throw new SqlError(1828, 16, "The logical file name \"" + name + "\" is already in use. Choose a different name.");
			bool log = m.Groups[2].Success;
			string group = log ? null : m.Groups[4].Success ? Unquote(m.Groups[4].Value) : "PRIMARY";
			if (group != null && Query("select 1 from sysfiles where filegroup = @p0", group).Count == 0)
				throw new SqlError(1835, 16, "Unable to find filegroup '" + group + "'.");
			if (!options.ContainsKey("FILENAME"))
				throw new SqlError(102, 15, "Incorrect syntax near ')'.");
			Run("insert into sysfiles (name, fileid, filename, filegroup, size, maxsize, growth, usage) values (@p0, (select max(fileid) " +
				"+ 1 from sysfiles), @p1, @p2, coalesce(@p3, '1024 KB'), coalesce(@p4, 'Unlimited'), coalesce(@p5, '10%'), @p6)",
				name, options["FILENAME"], group, size, maxsize, growth, log ? "log only" : "data only");
		}
	}
}
