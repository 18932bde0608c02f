using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using NetPages.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace BackupExecPages.Tests
{
	/// <summary>
	/// The Backup Exec page of the sample server SAMPLESRV: its database BEDB on the SQL Server stand-in's instance
	/// BKUPEXEC on this machine (setting SQLServerAddress), its bemcmd stand-in in the Backup Exec services' folder of
	/// the server's C$ share, run through the command stand-in. Each test logs in to the instance on the SQL Server page
	/// and starts on the Backup Exec home page, as the user does.
	/// </summary>
	public class BackupExecTests : NetPageTest
	{
		const string Weekly = "10B00001-0000-4000-8000-000000000001", Nightly = "10B00002-0000-4000-8000-000000000002";
		static readonly string Bin = Path.GetDirectoryName(typeof(BackupExecTests).Assembly.Location);
		readonly SqlServer.Server server;
		readonly string home;

		public BackupExecTests()
		{
			server = new SqlServer.Server(Path.Combine(Home, "sql"), 0);
			server.Start();
			MobileAdminSettings.Instance.SetRegValue("SQLServerAddress", "127.0.0.1," + server.Port);
			string folder = Directory.CreateDirectory(Shared("C$/Program Files/VERITAS/Backup Exec/NT/Data")).Parent.FullName;
			foreach (string file in Directory.GetFiles(Path.Combine(Bin, "BackupExec", "NT"), "*", SearchOption.AllDirectories))
				File.Copy(file, folder + file.Substring(Path.Combine(Bin, "BackupExec", "NT").Length));
			File.Copy(Path.Combine(Bin, "bemcmd.exe"), Path.Combine(folder, "bemcmd.exe"));
			string config = Path.Combine(folder, "bemcmd.exe.config");
			File.WriteAllText(config, File.ReadAllText(config).Replace("BKUPEXEC;", "BKUPEXEC," + server.Port + ";"));
			// The instance's SQL login, as the SQL Server page keeps it.
			Assert.Contains(L("Logged In", "sa"), Page<MSSQLClient>("method=DoLogin&instance=BKUPEXEC", L("Authentication mode"),
				L("Use SQL Server authentication"), L("Login Name"), "sa", L("Password"), "Sample#2008"));
			home = Be("");
		}

		public override void Dispose()
		{
			server.Stop();
			// The stand-in's sessions close their database files as the work processes' connections end.
			System.Threading.Thread.Sleep(500);
			base.Dispose();
		}

		private string Be(string query, params string[] form)
		{
			return Page<BackupExec>(query, form);
		}

		/// <summary>The first column of a query's rows in BEDB, as sa.</summary>
		private List<string> Rows(string sql)
		{
			List<string> rows = new List<string>();
			using (SqlConnection connection = new SqlConnection("Server=127.0.0.1\\BKUPEXEC," + server.Port + ";User ID=sa;Password=Sample#2008;Pooling=false;Database=BEDB")) {
				connection.Open();
				using (SqlDataReader reader = new SqlCommand(sql, connection).ExecuteReader())
					while (reader.Read())
						rows.Add(reader.GetValue(0).ToString());
			}
			return rows;
		}

		[Fact]
		public void HomeOffersTheMenuOnceTheDatabaseAnswers()
		{
			Assert.Contains(L("Job Setup"), home);
			Assert.Contains("method=DisplayAlerts", home);
			Assert.Equal("BKUPEXEC", ServerSettings.Instance.GetUserInfo("admin").GetProperty("SAMPLESRV", "BackupExecDataBaseInstanceName", false));
		}

		[Fact]
		public void AsksForTheDatabaseHostWhenNoDatabaseAnswersAndKeepsIt()
		{
			server.Stop();
			Assert.Contains("method=DisplayBESetDBHostName", Be(""));
			Assert.Contains("<popup title=\"" + L("Error") + "\"", Be("method=DisplayMedia"));
			Be("method=DoBESetDBHostName", L("Backup Exec Database Server Host Name"), " BEHOST ");
			Assert.Contains("value=\"BEHOST\"", Be("method=DisplayBESetDBHostName"));
			server.Start();
			Be("method=DoBEAuthenticate", L("Database Name"), "BEDB", L("Database Instance Name"), "BKUPEXEC");
			Assert.Contains("value=\"BKUPEXEC\"", Be("method=DisplayBEAuthenticate"));
			Assert.Contains(L("Job Setup"), Be(""));
		}

		[Fact]
		public void ShowsMediaSetsAndMedia()
		{
			Assert.Contains("Weekly Tapes", Be("method=DisplayMedia"));
			Assert.Contains("LTO000002 Weekly full 2", Be("method=DisplayMediaSet&setId=2&setName=Weekly+Tapes"));
			Assert.Contains("Robotic library 0001", Be("method=DisplayMediaSetMediaLabel&mId=2&mLab=LTO000002"));
			Assert.Contains("DLT000004 Archive 2025", Be("method=DisplayMediaOffLine"));
			Assert.Contains("DLT", Be("method=DisplayOffLineMedia&mId=4&mLab=DLT000004"));
		}

		[Fact]
		public void DrivesAnInventoryEraseAndEjectOfAStandAloneDrive()
		{
			Assert.Contains("Tape drive 0001 HP Ultrium 2-SCSI", Be("method=DisplayDevicesDrives"));
			string drive = Be("method=DisplayDevicesDrive&dId=2&dN=Tape+drive+0001");
			Assert.Contains("LTO000003 Daily", drive);
			Assert.Contains(L("Inventory Job Started On {0}", "Tape drive 0001"), Be("method=DoDeviceInventory&dN=Tape+drive+0001", "command", "inventory"));
			Assert.Contains("Inventory Tape drive 0001", string.Join(",", Rows("select JobName from JobHistorySummary")));
			Be("method=DoDriveEraseMedia&dN=Tape+drive+0001", "command", "erase");
			Assert.Equal("200000000000", Rows("select RemainingCapacityBytes from Media where MediaID = 3")[0]);
			Be("method=DoDeviceEject&dN=Tape+drive+0001", "command", "eject");
			Assert.Equal("0", Rows("select LocationID from Media where MediaID = 3")[0]);
			Assert.Contains(L("Could Not Start Erase Media Job {0}", "Tape drive 0001"), Be("method=DoDriveEraseMedia&dN=Tape+drive+0001", "command", "erase"));
		}

		[Fact]
		public void DrivesARoboticLibraryItsSlotsAndItsDrive()
		{
			Assert.Contains("Robotic library 0001 HP MSL5000", Be("method=DisplayDevicesRoboticLibraries"));
			string library = Be("method=DisplayRoboticLibrary&cId=3&dN=Robotic+library+0001");
			Assert.Contains("LTO000002 Weekly full 2", library);
			Assert.Contains("3..4", library);
			Assert.Contains(L("Slot Label Job Started On {0}", "Robotic library 0001"), Be("method=DoSlotLabel&cId=3&dN=Robotic+library+0001", L("Slot Number"), "2", L("Label"), "NEW002"));
			Assert.Equal("NEW002", Rows("select MediaLabel from Media where MediaID = 2")[0]);
			Assert.Contains(L("Could Not Start Slot Erase On {0}", "Robotic library 0001"), Be("method=DoSlotErase&cId=3&dN=Robotic+library+0001", L("Slot Number"), "4"));
			Be("method=DoRoboticLibraryUnl&dN=Robotic+library+0001", "command", "unlock");
			Assert.Equal("0", Rows("select DoorLocked from Changer")[0]);
			Assert.Contains("value=\"512345678\"", Be("method=DisplayRobDrive&driveN=Tape+drive+0002&dId=4&cId=3&dN=Robotic+library+0001"));
			Be("method=DoRoboticLibraryCl&dN=Tape+drive+0002", "command", "clean");
			Assert.Equal("512345678", Rows("select CleaningWriteBytes from Drive where DriveID = 4")[0]);
			Assert.Contains(L("Inventory Job Started On {0}", "Robotic library 0001"), Be("method=DoRoboticLibraryInv&dN=Robotic+library+0001", "command", "inventory"));
			Assert.Contains(L("Eject Job Started On {0}", "Robotic library 0001"), Be("method=DoRoboticLibraryEj&dN=Robotic+library+0001", "command", "eject"));
			Assert.Contains("DLT", Be("method=DisplayRobDrive&driveN=Tape+drive+0002&dId=4&cId=3&dN=Robotic+library+0001"));
		}

		[Fact]
		public void ShowsABackupToDiskFolder()
		{
			Assert.Contains("BtDId=1", Be("method=DisplayDevicesBtDDrive"));
			Assert.Contains("D:\\BackupToDisk\\Folder1", Be("method=DisplayBtDFolder&BtDId=1"));
		}

		[Fact]
		public void ListsStopsAndStartsTheServicesAndShowsTheVersion()
		{
			Assert.Contains("Running", Be("method=DisplayServices"));
			Assert.Contains(L("Backup Exec Services Stopped"), Be("method=DoDisplayServicesStop", "command", "stopServices"));
			Assert.DoesNotContain("Running", Be("method=DisplayServices"));
			Assert.Contains(L("Could Not Run '{0}'", "Weekly Full"), Be("method=DoJobScheduledJobRunNow&jI=" + Weekly + "&jN=Weekly+Full", "command", "runNow"));
			Assert.Contains(L("Backup Exec Services Started"), Be("method=DoDisplayServicesStart", "command", "startServices"));
			Assert.Contains("5629", Be("method=DisplayVersionInfo"));
		}

		[Fact]
		public void CountsCurrentJobsAndHistory()
		{
			string monitor = Be("method=DisplayJobMonitor");
			Assert.Contains(L("Current: {0}", 3), monitor);
			Assert.Contains(L("Job History: {0}", 2), monitor);
		}

		[Fact]
		public void ShowsAndCancelsTheActiveJob()
		{
			Assert.Contains("method=DisplayJobActiveJob&amp;jN=Nightly+Team+Files", Be("method=DisplayCurrent"));
			Assert.Contains("Backup-to-Disk Folder 1", Be("method=DisplayJobActiveJob&jN=Nightly+Team+Files&jI=" + Nightly));
			Assert.Contains("Backing up C:\\Shared", Be("method=DisplayActiveFullStatus&jN=Nightly+Team+Files&jI=" + Nightly));
			Assert.Contains(L("Job Canceled"), Be("method=DoCancelActiveJob&jI=" + Nightly, "command", "cancel"));
			Assert.Equal(new[] { "6", "1" }, Rows("select FinalJobStatus from JobHistorySummary where JobID = '" + Nightly + "'"));
			Assert.Contains(L("Cancel Job Failed"), Be("method=DoCancelActiveJob&jI=" + Nightly, "command", "cancel"));
		}

		[Fact]
		public void RunsAndDeletesAScheduledJob()
		{
			Assert.Contains("Every week on Sunday", Be("method=DisplayJobScheduledJob&jN=Weekly+Full&jI=" + Weekly));
			Assert.Contains(L("Ran '{0}'", "Weekly Full"), Be("method=DoJobScheduledJobRunNow&jI=" + Weekly + "&jN=Weekly+Full", "command", "runNow"));
			Assert.Contains("Tape drive 0001", Rows("select DeviceName from JobHistorySummary where FinalJobStatus = 16 and JobName = 'Weekly Full'"));
			Assert.Contains(L("Scheduled Job Delete Started."), Be("method=DoJobScheduledJobDelete&jI=" + Weekly, "command", "delete"));
			Assert.Empty(Rows("select JobName from Jobs where JobID = '" + Weekly + "'"));
			Assert.Contains(L("Could Not Start Scheduled Job Delete."), Be("method=DoJobScheduledJobDelete&jI=" + Weekly, "command", "delete"));
		}

		[Fact]
		public void ShowsJobHistoryAndItsLogFile()
		{
			Assert.Contains("Weekly Full", Be("method=DisplayJobHistory&f=0"));
			Be("method=DoDeviceInventory&dN=Tape+drive+0001", "command", "inventory");
			string day = Be("method=DisplayJobHistory&f=l24");
			Assert.Contains("Inventory Tape drive 0001", day);
			Assert.DoesNotContain("Weekly Full", day);
			string failed = Be("method=DisplayJobHistory&f=6");
			Assert.Contains("Nightly Team Files", failed);
			Assert.DoesNotContain("Weekly Full", failed);
			Assert.Contains("jHId=1", Be("method=DisJobHisJob&b=jh&f=0&jN=Weekly+Full"));
			Assert.Contains("BC0001L2", Be("method=DisJobHisJobProps&b=jh&f=0&jHId=1&jN=Weekly+Full"));
			Assert.Contains("not available", Be("method=DisJobHisJobProps&b=jh&f=6&jHId=2&jN=Nightly+Team+Files"));
			Assert.Contains("c:\\pagefile.sys is a corrupt file", Be("method=DisJobHisJobLogFile&b=jh&f=0&jHId=1&jN=Weekly+Full"));
		}

		[Fact]
		public void ShowsAlertsTheirTextAndTakesAResponse()
		{
			Assert.Contains(L("Alerts Total: {0}", 3), Be("method=DisplayAlerts"));
			Assert.Contains("aI=A1000003-0000-4000-8000-000000000003", Be("method=DisplayAlertsInfo&aT=35"));
			Assert.Contains("Media request", Be("method=DisplayAlertsInfoAlert&aI=A1000003-0000-4000-8000-000000000003&aT=35"));
			Assert.Contains("Please insert media LTO000003", Be("method=DisplayAlertLogFile&aI=A1000003-0000-4000-8000-000000000003&aT=35"));
			Assert.Contains(L("Respond to Alert Successful"), Be("method=DoAlertRespond&RT=CANCEL&aI=A1000003-0000-4000-8000-000000000003&aT=35", "cmd", "respond"));
			Assert.Equal("CANCEL", Rows("select Response from Alert where AlertID = 'A1000003-0000-4000-8000-000000000003'")[0]);
			Assert.Contains(L("Alerts Total: {0}", 2), Be("method=DisplayAlerts"));
			Assert.Contains(L("Respond to Alert Not Successful"), Be("method=DoAlertRespond&RT=OK&aI=A1000003-0000-4000-8000-000000000003&aT=35", "cmd", "respond"));
		}

		[Fact]
		public void ShowsSelectionListsAndJobsAndRunsAJob()
		{
			string lists = Be("method=DisplayJobSetupSelLists");
			Assert.Contains("Restore budget Budget files", lists);
			Assert.Contains("System State", Be("method=DisplayJobSetupPropSelsList&scriptName=Server+system"));
			Assert.Contains("scriptName=Restore+Budget", Be("method=DisplayJobSetupJobs"));
			string job = Be("method=DisplayJobSetupProp&scriptName=Weekly+Full");
			Assert.Contains("\\WINDOWS\\*.*", job);
			Assert.Contains("Weekly Tapes", job);
			Assert.Contains("budget.xls", Be("method=DisplayJobSetupProp&scriptName=Restore+Budget"));
			Assert.StartsWith("SCHEDULE ID", Text(Be("method=DisplayJobSetupPropSched&scriptName=Weekly+Full")));
			Assert.StartsWith("SCRIPT ID", Text(Be("method=DisplayJobSetupPropSels&scriptName=Weekly+Full")));
			Assert.Contains("Full backup to tape", Be("method=DisplayJobSetupAllInfo&scriptName=Weekly+Full"));
			Assert.Contains(L("Job {0} Started", "Restore Budget"), Be("method=DoJobSetupRunJob&scriptName=Restore+Budget&scriptType=Restore", "command", "runJob"));
			Assert.Equal(new[] { "12", "16" }, Rows("select CurrentStatus from Jobs where JobName = 'Restore Budget'"));
		}

		/// <summary>The text of an XmlText page.</summary>
		private static string Text(string page)
		{
			return new List<System.Xml.Linq.XElement>(System.Xml.Linq.XDocument.Parse(page).Descendants("text"))[0].Value.Trim();
		}
	}
}
