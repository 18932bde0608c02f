using Xunit;

namespace SqlPages.Tests
{
	public class AgentTests : SqlPageTest
	{
		const string Backup = "6F9619FF-8B86-D011-B42D-00C04FC964FF";

		public AgentTests()
		{
			Login();
		}

		static string Job(string query)
		{
			return query + "&jobid=" + Backup;
		}

		[Fact]
		public void StartsTheAgentAndListsJobs()
		{
			Assert.Contains("service=SQLSERVERAGENT", Sql("SQLAgent"));
			Sql("StartAgent&service=SQLSERVERAGENT", "command", "start");
			Assert.Contains("title=\"" + L("SQL Server Agent - Running") + "\"", Sql("SQLAgent"));
			Assert.Contains("label=\"Nightly Sales backup\"", Sql("SQLJobs"));
			Assert.Contains("value=\"Full backup of Sales to disk.\"", Sql(Job("SQLJob")));
		}

		[Fact]
		public void StartsAndStopsAJob()
		{
			Sql(Job("StartJob"), "command", "start");
			Assert.Contains("value=\"" + L("JobStatus1") + "\"", Sql(Job("SQLJob")));
			Assert.Contains("already running", Sql(Job("StartJob"), "command", "start"));
			Sql(Job("StopJob"), "command", "stop");
			Assert.Contains("value=\"" + L("JobStatus4") + "\"", Sql(Job("SQLJob")));
			Assert.Contains(L("JobRunStatus3"), Sql(Job("JobHistory")));
		}

		[Fact]
		public void SavesAndDeletesAJob()
		{
			Sql(Job("SaveJob"), L("Name"), "", L("Enabled"), "false", L("Description"), "Sales to disk");
			string saved = "select name || '|' || enabled || '|' || description from sysjobs where job_id = '" + Backup + "'";
			Assert.Equal(new[] { "|0|Sales to disk" }, Rows("msdb", saved));
			Sql("DeleteJob&jobid=7A1B2C3D-4E5F-4071-8293-A4B5C6D7E8F9", "command", "delete");
			Assert.DoesNotContain("Purge old orders", Sql("SQLJobs"));
			Assert.Equal(new[] { "|0|Sales to disk" }, Rows("msdb", saved));
			Sql(Job("DeleteJob"), "command", "delete");
			Assert.Empty(Rows("msdb", saved));
		}

		[Fact]
		public void ShowsAndClearsJobHistory()
		{
			string history = Sql(Job("JobHistory"));
			Assert.Contains("histid=2\"", history);
			Assert.Contains("The job succeeded.", Sql(Job("JobHistoryInstance") + "&histid=2"));
			Sql(Job("JobClearHistory"), "command", "clear");
			Assert.DoesNotContain("histid=", Sql(Job("JobHistory")));
			Assert.Equal(new[] { "3" }, Rows("msdb", "select count(*) from sysjobhistory"));
		}

		[Fact]
		public void ShowsARunBeforeOneOClock()
		{
			Rows("msdb", "insert into sysjobhistory (job_id, step_id, step_name, message, run_status, run_date, run_time, run_duration) " +
				"values ('" + Backup + "', 0, '(Job outcome)', 'The job succeeded.', 1, 20261218, 516, 1)");
			Assert.Contains(new System.DateTime(2026, 12, 18, 0, 5, 16).ToString(), Sql(Job("JobHistory")));
		}
	}
}
