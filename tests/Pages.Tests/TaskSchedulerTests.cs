using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Quamelor.MobileAdmin;
using TaskScheduler;
using Xunit;

namespace Pages.Tests
{
	public class TaskSchedulerTests : PageTest
	{
		static ScheduledTasks Tasks { get { return new ScheduledTasks("\\\\localhost"); } }

		Task Backup(string program = "/bin/false")
		{
			Task task = Tasks.CreateTask("Backup");
			task.ApplicationName = program;
			task.SetAccountInformation("admin", "secret");
			task.Save();
			return Tasks.OpenTask("Backup.job");
		}

		string Page(string query, params string[] form)
		{
			return Send<TaskSchedulerPage>("server=localhost&" + query, form);
		}

		[Fact]
		public void ListsTasksOrSaysThereAreNone()
		{
			Assert.Contains(L("No Tasks"), Page(""));
			Backup();
			Assert.Contains("label=\"Backup\" url=\"?server=localhost&amp;task=Backup.job\"", Page(""));
		}

		[Fact]
		public void CreatesATaskOnceRunningAsTheConnectingUser()
		{
			Assert.Contains("textfield label=\"Name\"", Page("command=new"));
			Page("command=new", "Name", "Backup");
			Assert.Equal("admin", Tasks.OpenTask("Backup").AccountName);
			Assert.Contains(L("Task Name Exists", "Backup"), Page("command=new", "Name", "Backup"));
		}

		[Fact]
		public void ShowsAndSavesATask()
		{
			Backup();
			Assert.Contains("value=\"/bin/false\"", Page("task=Backup.job"));
			string reply = Page("task=Backup.job", "Run", "true", "Start In", "/tmp", "Comments", "nightly", "Enabled", "false", "Run As", "admin");
			Task task = Tasks.OpenTask("Backup");
			Assert.Contains(L("Task Saved", "Backup"), reply);
			Assert.Equal(new[] { "true", "/tmp", "nightly" }, new[] { task.ApplicationName, task.WorkingDirectory, task.Comment });
			Assert.Equal(TaskFlags.Disable, task.Flags);
			Assert.Contains("command=pw", Page("task=Backup.job", "Run", "true", "Start In", "", "Comments", "", "Enabled", "true", "Run As", "bob"));
		}

		[Fact]
		public void SetsTheRunAsPasswordWhenBothFieldsMatch()
		{
			Backup();
			Assert.Contains("password label=\"Confirm Password\"", Page("task=Backup.job&command=pw&acct=bob"));
			Page("task=Backup.job&command=pw&acct=bob", "Password", "a", "Confirm Password", "b");
			Assert.Equal("admin", Tasks.OpenTask("Backup").AccountName);
			Page("task=Backup.job&command=pw&acct=bob", "Password", "a", "Confirm Password", "a");
			Assert.Equal("bob", Tasks.OpenTask("Backup").AccountName);
		}

		[Fact]
		public void RunsATaskNowAndKeepsItsExitCode()
		{
			Backup();
			Assert.Contains(L("Run Success", "Backup"), Page("task=Backup.job", "command", "run"));
			Assert.Equal(1, Tasks.OpenTask("Backup").ExitCode);
			Task missing = Tasks.OpenTask("Backup");
			missing.ApplicationName = "/no/such/program";
			missing.Save();
			Page("task=Backup.job", "command", "run");
			Assert.Equal(400, Status);
		}

		[Fact]
		public void DeletesATask()
		{
			Backup();
			Page("task=Backup.job", "command", "delete");
			Assert.Empty(Tasks.GetTaskNames());
		}

		[Fact]
		public void UnknownShortTaskNameIsDenied()
		{
			Assert.Contains("popup", Page("task=x", "command", "run"));
			Assert.Equal(400, Status);
		}

		[Fact]
		public void ListsEditsAndDeletesSchedules()
		{
			Task task = Backup();
			Assert.Contains(L("Task Not Scheduled"), Page("command=sched&task=Backup.job"));
			Assert.Contains("create=monthlydow&amp;task=Backup\"", Page("command=newsched&task=Backup.job"));
			DailyTrigger daily = new DailyTrigger(14, 30, 2);
			daily.EndDate = new System.DateTime(2027, 1, 31);
			task.Triggers.Add(daily);
			task.Save();
			Assert.Contains("Every 2 days at", Page("command=sched&task=Backup.job"));
			Assert.Contains("label=\"Days Between Starts\" value=\"2\"", Page("task=Backup.job&t=0"));
			Page("task=Backup.job&t=0", Fields("Days Between Starts", "5"));
			Assert.Equal(5, ((DailyTrigger)Tasks.OpenTask("Backup").Triggers[0]).DaysInterval);
			Page("task=Backup.job&t=0", "command", "tdelete");
			Assert.Empty(Tasks.OpenTask("Backup").Triggers);
		}

		[Fact]
		public void NewScheduleFormStartsOnTheServersDate()
		{
			Backup();
			File.WriteAllText(Path.Combine(Home, "localhost.xml"), "<server><namespace name='root\\cimv2'><class name='Win32_OperatingSystem' key='Name'>"
				+ "<instance Name='x' LocalDateTime='20081014093000.000000+000'/></class></namespace></server>");
			string form = Page("create=weekly&task=Backup.job");
			Assert.Contains("label=\"Start Year\" value=\"2008\"", form);
			Assert.Contains("label=\"Start Day\" value=\"14\"", form);
			Assert.Contains("label=\"Sun\" value=\"true\"", form);
		}

		/// <summary>The date and time fields of a schedule with all days and months unticked, then the given ones.</summary>
		static string[] Fields(params string[] extra)
		{
			Dictionary<string, string> fields = new Dictionary<string, string> {
				{ "Start Year", "2027" }, { "Start Month", "2" }, { "Start Day", "28" }, { "End Date", "true" }, { "End Year", "2028" },
				{ "End Month", "1" }, { "End Day", "1" }, { "Hour", "3" }, { "Minute", "15" }, { "PM", "true" } };
			foreach (string name in "Mon Tue Wed Thu Fri Sat Sun Jan Feb Mar Apr May Jun Jul Aug Sep Oct Nov Dec".Split(' '))
				fields[name] = "false";
			for (int i = 0; i < extra.Length; i += 2)
				fields[extra[i]] = extra[i + 1];
			return fields.SelectMany(f => new[] { f.Key, f.Value }).ToArray();
		}

		[Theory]
		[InlineData("daily", "Every 4 days at", "Days Between Starts", "4")]
		[InlineData("weekly", "Weekly at", "Weeks Between Starts", "2", "Tue", "true", "Sat", "true")]
		[InlineData("monthly", "Monthly at", "Start On Day", "31", "Mar", "true")]
		[InlineData("monthlydow", "On some weekdays at", "Week", "5", "Fri", "true", "Dec", "true")]
		[InlineData("once", "Once at", "Year", "2027", "Month", "7", "Day", "4")]
		[InlineData("startup", "Run At Startup")]
		[InlineData("logon", "Run At Logon")]
		[InlineData("idle", "Run When Idle")]
		public void CreatesEachKindOfScheduleAndReadsItsFormBack(string kind, string description, params string[] form)
		{
			Backup();
			string[] posted = Fields(form);
			Assert.Contains(L("Schedule Created"), Page("create=" + kind + "&task=Backup.job", posted));
			XmlDocument shown = new XmlDocument();
			shown.LoadXml(Page("task=Backup.job&t=0"));
			Assert.StartsWith(description, shown.DocumentElement.GetAttribute("title"));
			Assert.DoesNotContain("0001", shown.DocumentElement.GetAttribute("title"));
			for (int i = 0; i < form.Length; i += 2)
				Assert.Equal(form[i + 1], ((XmlElement)shown.SelectSingleNode("//*[@label='" + form[i] + "']")).GetAttribute("value"));
			if (kind == "startup" || kind == "logon" || kind == "idle")
				return;
			Assert.Equal("true", ((XmlElement)shown.SelectSingleNode("//checkbox[@label='PM']")).GetAttribute("value"));
			Assert.Contains(L("Schedule Saved"), Page("task=Backup.job&t=0", Fields(form.Concat(new[] { "Minute", "45" }).ToArray())));
			Assert.Contains("label=\"Minute\" value=\"45\"", Page("task=Backup.job&t=0"));
		}
	}
}
