// Stand-in for bemcmd.exe, the command line of a Backup Exec media server. It works on the server's Backup Exec
// database BEDB (the SQL Server stand-in's instance BKUPEXEC, connection string "BEDB" in bemcmd.exe.config) and
// answers in "KEY: value" lines ending with "RETURN VALUE: 1" (done) or "ERROR: ..." and "RETURN VALUE: -1".
// Operations (-o): 1 run a backup job (-i{job id} or -j"name"), 7 run a restore job (-j"name"), 16 job status, 20
// cancel an active job, 202 delete a job, 31 a job log file (-f"file"), 42 alert text, 46 respond to an alert
// (-rOK|YES|NO|CANCEL|RETRY|IGNORE), 100 clean, 103 inventory a library (-a), 105 unlock a library (-a), 111 erase
// (-d device [-s slot]), 113 label a slot (-s slot -m label), 115 eject, 117 inventory a drive, 251 selection lists,
// 502 start / 503 stop / 504 list the services, 505 version, 506 job details (-j name, -d2 selections, -d3
// schedule), 507 a selection list (-s name). Every operation but the services' and the version needs the Backup
// Exec Server service running. A job that runs is added as an active run-now job with its history row.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace BackupExecCli
{
	public static class Bemcmd
	{
		const string NoSchedule = "00000000-0000-0000-0000-000000000000";
		static readonly Dictionary<string, string> options = new Dictionary<string, string>();
		static readonly StringBuilder output = new StringBuilder();
		static SqlConnection connection;

		public static int Main(string[] args)
		{
			foreach (string arg in args)
				if (arg.Length > 1 && arg[0] == '-' && !arg.StartsWith("-pr:"))
					options[arg.Substring(1, 1)] = arg.Substring(2).Trim('"', '{', '}');
			int result = 1;
			try {
				using (connection = new SqlConnection(ConfigurationManager.ConnectionStrings["BEDB"].ConnectionString)) {
					connection.Open();
					Run(Option("o"));
				}
			} catch (BemcmdError e) {
				Line("ERROR", e.Message);
				result = -1;
			}
			Line("RETURN VALUE", result.ToString());
			Console.Write(output.ToString().Replace("\n", "\r\n"));
			return result == 1 ? 0 : 1;
		}

		class BemcmdError : Exception
		{
			public BemcmdError(string message) : base(message) { }
		}

		static string Option(string name)
		{
			string value;
			if (!options.TryGetValue(name, out value))
				throw new BemcmdError("Missing option -" + name + ".");
			return value;
		}

		static void Line(string key, object value)
		{
			output.Append(key).Append(": ").Append(value).Append('\n');
		}

		static List<object[]> Query(string sql, params object[] values)
		{
			List<object[]> rows = new List<object[]>();
			using (SqlCommand command = Command(sql, values))
			using (SqlDataReader reader = command.ExecuteReader())
				while (reader.Read()) {
					object[] row = new object[reader.FieldCount];
					reader.GetValues(row);
					rows.Add(row);
				}
			return rows;
		}

		static int Execute(string sql, params object[] values)
		{
			using (SqlCommand command = Command(sql, values))
				return command.ExecuteNonQuery();
		}

		static SqlCommand Command(string sql, object[] values)
		{
			SqlCommand command = new SqlCommand(sql, connection);
			for (int i = 0; i < values.Length; i++)
				command.Parameters.AddWithValue("@p" + i, values[i] ?? "");
			return command;
		}

		static object[] One(string what, string sql, params object[] values)
		{
			List<object[]> rows = Query(sql, values);
			if (rows.Count == 0)
				throw new BemcmdError(what + " was not found.");
			return rows[0];
		}

		static string Now()
		{
			return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
		}

		static void Run(string operation)
		{
			if (operation != "502" && operation != "503" && operation != "504" && operation != "505" &&
				Query("select ServiceName from Service where ServiceName = 'Backup Exec Server' and State = 'Running'").Count == 0)
				throw new BemcmdError("The Backup Exec Server service is not running.");
			switch (operation) {
			case "504":
				foreach (object[] service in Query("select ServiceName, State from Service"))
					Line(service[0].ToString(), service[1]);
				break;
			case "502":
			case "503":
				Execute("update Service set State = @p0", operation == "502" ? "Running" : "Stopped");
				break;
			case "505":
				object[] version = One("The version", "select Version, Build from Version");
				Line("BACKUPEXEC VERSION", version[0]);
				Line("BACKUPEXEC BUILD", version[1]);
				break;
			case "1":
			case "7":
				RunJob(operation == "1" ? 200 : 600);
				break;
			case "16":
				JobStatus();
				break;
			case "20":
				object[] active = One("The job", "select JobName, CurrentStatus from Jobs where JobID = @p0", Option("i"));
				if (active[1].ToString() != "16")
					throw new BemcmdError("The job " + active[0] + " is not active.");
				Execute("update Jobs set CurrentStatus = 1, SubStatus = '' where JobID = @p0", Option("i"));
				Execute("update JobHistorySummary set FinalJobStatus = 1, EndTime = @p1 where JobID = @p0 and FinalJobStatus = 16", Option("i"), Now());
				break;
			case "202":
				if (Execute("delete from Jobs where JobID = @p0", Option("i")) == 0)
					throw new BemcmdError("The job was not found.");
				Execute("delete from BackupJobInstance where JobInstanceID = @p0", Option("i"));
				break;
			case "31":
				if (!File.Exists(Option("f")))
					throw new BemcmdError("The log file " + Option("f") + " was not found.");
				output.Append(File.ReadAllText(Option("f")).Replace("\r\n", "\n")).Append('\n');
				break;
			case "42":
				object[] alert = One("The alert", "select AlertID, Type, JobName, DeviceName, SourceMachine, AlertDate, AlertText from Alert where AlertID = @p0", Option("i"));
				string[] keys = { "ALERT ID", "ALERT TYPE", "JOB NAME", "DEVICE NAME", "SOURCE MACHINE", "ALERT DATE", "ALERT TEXT" };
				for (int i = 0; i < keys.Length; i++)
					Line(keys[i], alert[i]);
				break;
			case "46":
				if (Array.IndexOf(new[] { "OK", "YES", "NO", "CANCEL", "RETRY", "IGNORE" }, Option("r")) < 0)
					throw new BemcmdError("Unknown response " + Option("r") + ".");
				if (Execute("update Alert set AlertClearedByUser = 1, Response = @p1 where AlertID = @p0 and AlertClearedByUser = 0", Option("i"), Option("r")) == 0)
					throw new BemcmdError("The alert was not found or was already answered.");
				break;
			case "251":
				foreach (object[] script in Query("select ScriptName from Script order by ScriptID"))
					Line("SCRIPT NAME", script[0]);
				break;
			case "507":
				SelectionList(One("The selection list", "select ScriptID, ScriptName, ScriptType, Description from Script where ScriptName = @p0", Option("s")));
				break;
			case "506":
				JobDetails();
				break;
			default:
				Device(operation);
				break;
			}
		}

		static object[] Job()
		{
			string select = "select JobID, JobName, TaskTypeID, CurrentStatus, SubStatus, ScheduleID, ScriptID, Description from Jobs where ";
			return options.ContainsKey("i") ? One("The job", select + "JobID = @p0", Option("i")) : One("The job " + Option("j"), select + "JobName = @p0", Option("j"));
		}

		static string TypeName(object taskType)
		{
			switch (taskType.ToString()) {
			case "200": return "Backup";
			case "600": return "Restore";
			case "800": return "Utility";
			default: return taskType.ToString();
			}
		}

		/// <summary>-o1 runs a backup job, -o7 a restore job (-o1 -i runs any job): a run-now copy starts, active.</summary>
		static void RunJob(int type)
		{
			object[] job = Job();
			if (!options.ContainsKey("i") && job[2].ToString() != type.ToString())
				throw new BemcmdError("The job " + job[1] + " is not a " + TypeName(type).ToLower() + " job.");
			string id = Guid.NewGuid().ToString().ToUpper();
			Execute("insert into Jobs values (@p0, @p1, @p2, 16, 'Running', @p3, @p4, @p5)", id, job[1], job[2], NoSchedule, job[6], job[7]);
			Execute("insert into BackupJobInstance select @p0, TargetID, MediaSetID from BackupJobInstance where JobInstanceID = @p1", id, job[0]);
			List<object[]> target = Query("select d.DeviceName, m.MediaSetName from BackupJobInstance b, Device d, MediaSet m " +
				"where b.JobInstanceID = @p0 and d.DeviceGuid = b.TargetID and m.MediaSetGuid = b.MediaSetID", id);
			Execute("insert into JobHistorySummary (JobID, JobName, FinalJobStatus, ActualStartTime, DeviceName, MediaSetName, MediaName, " +
				"FinalErrorDescription, JobLogFileName) values (@p0, @p1, 16, @p2, @p3, @p4, '', '', '')", id, job[1], Now(),
				target.Count > 0 ? target[0][0] : "", target.Count > 0 ? target[0][1] : "");
			Line("JOB NAME", job[1]);
			Line("JOB ID", "{" + id + "}");
		}

		static void JobStatus()
		{
			object[] job = Job();
			Line("JOB NAME", job[1]);
			Line("JOB ID", "{" + job[0] + "}");
			Line("JOB TYPE", TypeName(job[2]));
			Line("JOB STATUS", job[3]);
			Line("SUB STATUS", job[4]);
			foreach (object[] run in Query("select ActualStartTime, DeviceName, MediaSetName from JobHistorySummary where JobID = @p0 order by ActualStartTime desc", job[0])) {
				Line("START TIME", run[0]);
				Line("DEVICE NAME", run[1]);
				Line("MEDIA SET", run[2]);
				break;
			}
			foreach (object[] schedule in Query("select Recurrence, StartTime, NextDueDateTime from Schedule where ScheduleID = @p0", job[5])) {
				Line("SCHEDULE", schedule[0] + " at " + schedule[1]);
				Line("NEXT DUE", schedule[2]);
			}
		}

		static void JobDetails()
		{
			object[] job = Job();
			string detail = options.ContainsKey("d") ? Option("d") : "";
			if (detail == "") {
				Line("JOB NAME", job[1]);
				Line("JOB TYPE", TypeName(job[2]));
				Line("DESCRIPTION", job[7]);
				output.Append("==========================================\n");
			}
			if (detail == "" || detail == "3") {
				Line("SCHEDULE ID", "{" + job[5] + "}");
				foreach (object[] schedule in Query("select Recurrence, StartTime, NextDueDateTime from Schedule where ScheduleID = @p0", job[5])) {
					Line("RECURRENCE", schedule[0]);
					Line("START TIME", schedule[1]);
					Line("NEXT DUE", schedule[2]);
				}
			}
			if (detail == "")
				output.Append("------------------------------------------\n");
			if (detail == "" || detail == "2")
				SelectionList(One("The selection list", "select ScriptID, ScriptName, ScriptType, Description from Script where ScriptID = @p0", job[6]));
		}

		static void SelectionList(object[] script)
		{
			Line("SCRIPT ID", script[0]);
			Line("SCRIPT NAME", script[1]);
			Line("SCRIPT TYPE", script[2]);
			Line("DESCRIPTION", script[3]);
			List<object[]> entries = script[2].ToString().StartsWith("Restore")
				? Query("select 'Microsoft Windows Network', DeviceName, ServerName, ResourceName, PathName, FileName from RestoreScriptEntries where ScriptID = @p0", script[0])
				: Query("select Network, DeviceSelectionName, ServerName, ResourceName, PathName, FileName from BackupScriptEntries where ScriptID = @p0", script[0]);
			string[] keys = { "NETWORK NAME", "DEVICE SELECTION", "SERVER NAME", "RESOURCE NAME", "PATH NAME", "FILE NAME" };
			foreach (object[] entry in entries)
				for (int i = 0; i < keys.Length; i++)
					Line(keys[i], entry[i]);
		}

		/// <summary>The device operations; each is kept as a finished utility job in the job history.</summary>
		static void Device(string operation)
		{
			string[] names = { "100", "Clean", "103", "Inventory", "105", "Unlock", "111", "Erase", "113", "Label", "115", "Eject", "117", "Inventory" };
			int at = Array.IndexOf(names, operation);
			if (at < 0 || at % 2 == 1)
				throw new BemcmdError("Unknown operation -o" + operation + ".");
			string name = options.ContainsKey("a") ? Option("a") : Option("d");
			object[] device = One("The device " + name, "select DeviceID, DeviceName, MediaID from Device where DeviceName = @p0", name);
			switch (operation) {
			case "100":
				if (Execute("update Drive set CleaningDateTime = @p1, CleaningSeekErrors = TotalSeekErrors, CleaningWriteBytes = TotalWriteBytes, " +
					"CleaningWriteSoftErrors = TotalWriteSoftErrors, CleaningWriteHardErrors = TotalWriteHardErrors, CleaningReadBytes = TotalReadBytes, " +
					"CleaningReadSoftErrors = TotalReadSoftErrors, CleaningReadHardErrors = TotalReadHardErrors where DriveID = @p0", device[0], Now()) == 0)
					throw new BemcmdError(name + " is not a drive.");
				break;
			case "105":
				if (Execute("update Changer set DoorLocked = 0 where ChangerID = @p0", device[0]) == 0)
					throw new BemcmdError(name + " is not a robotic library.");
				break;
			case "111":
			case "113":
				string where = options.ContainsKey("s") ? "LocationID = @p0 and LocationIndex = @p1 - 1" : "MediaID = @p2";
				int slot;
				int.TryParse(options.ContainsKey("s") ? Option("s") : "0", out slot);
				string label = operation == "113" ? Option("m") : null;
				if (Execute("update Media set RemainingCapacityBytes = TotalCapacityBytes, ModifiedDateTime = @p3" +
					(label != null ? ", MediaLabel = @p4" : "") + " where " + where, device[0], slot, device[2], Now(), label) == 0)
					throw new BemcmdError("There is no media in " + name + (options.ContainsKey("s") ? " slot " + slot : "") + ".");
				break;
			case "115":
				Execute("update Media set LocationID = 0, LocationIndex = 0 where MediaID in (select MediaID from Device where DeviceID = @p0 or DeviceParentID = @p0)", device[0]);
				Execute("update Device set MediaID = 0 where DeviceID = @p0 or DeviceParentID = @p0", device[0]);
				break;
			}
			string now = Now(), id = Guid.NewGuid().ToString().ToUpper();
			Execute("insert into JobHistorySummary (JobID, JobName, FinalJobStatus, ActualStartTime, EndTime, DeviceName, MediaSetName, MediaName, " +
				"FinalErrorDescription, JobLogFileName) values (@p0, @p1, 19, @p2, @p2, @p3, '', '', '', '')", id, names[at + 1] + " " + name, now, name);
			Execute("insert into JobHistoryDetail (JobHistoryID, JobType, DataSizeBytes, NumberOfFiles, NumberOfCorruptFiles, MediaLabel, BarCode, SetName, " +
				"SetDescription) select JobHistoryID, 800, 0, 0, 0, '', '', '', '' from JobHistorySummary where JobID = @p0", id);
			Line("JOB NAME", names[at + 1] + " " + name);
			Line("JOB ID", "{" + id + "}");
		}
	}
}
