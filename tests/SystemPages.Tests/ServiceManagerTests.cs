using System.IO;
using Quamelor.MobileAdmin;
using Xunit;

namespace SystemPages.Tests
{
	public class ServiceManagerTests : SystemPageTest
	{
		string Service(string name)
		{
			string data = File.ReadAllText(DataFile);
			int start = data.IndexOf("Name=\"" + name + "\"");
			return data.Substring(start, data.IndexOf("/>", start) - start);
		}

		string Post(string method, string name, params string[] form)
		{
			return Page<ServiceManager>("method=" + method + "&name=" + name, form.Length > 0 ? form : new[] { "command", method });
		}

		[Fact]
		public void ListsTheServicesWithTheirState()
		{
			string page = Page<ServiceManager>("");
			Assert.Contains("\"Print Spooler\"", page);
			Assert.Contains("method=DisplayServiceDetails&amp;name=Messenger\" img=\"srvs_stop.png\"", page);
		}

		[Fact]
		public void ShowsAServiceWithTheActionsItsStateAllows()
		{
			string page = Page<ServiceManager>("method=DisplayServiceDetails&name=Spooler");
			Assert.Contains("value=\"C:\\WINDOWS\\system32\\spoolsv.exe\"", page);
			Assert.Contains("method=StopService", page);
			Assert.DoesNotContain("method=PauseService", page);
		}

		[Fact]
		public void StartsAndStopsAService()
		{
			Assert.Contains(L("Starting", "SQLSERVERAGENT"), Post("StartService", "SQLSERVERAGENT"));
			Assert.Contains("State=\"Running\"", Service("SQLSERVERAGENT"));
			Assert.Contains(L("Stopping", "Spooler"), Post("StopService", "Spooler"));
			Assert.Contains("State=\"Stopped\"", Service("Spooler"));
			Assert.Contains(L("ServiceError-14"), Post("StartService", "Messenger"));
		}

		[Fact]
		public void PausesAndResumesAService()
		{
			Assert.Contains(L("Pausing", "W3SVC"), Post("PauseService", "W3SVC"));
			Assert.Contains("State=\"Paused\"", Service("W3SVC"));
			Assert.Contains(L("Resuming", "W3SVC"), Post("ResumeService", "W3SVC"));
			Assert.Contains("State=\"Running\"", Service("W3SVC"));
		}

		[Fact]
		public void RestartsAService()
		{
			Assert.Contains(L("Restarted", "DNS"), Post("RestartService", "DNS"));
			Assert.Contains("State=\"Running\"", Service("DNS"));
		}

		[Fact]
		public void ChangesTheStartupTypeByItsWmiName()
		{
			Assert.Contains(L("Changed Startup Type", "Disabled", L("StartupType Automatic")), Post("SaveService", "Messenger", L("Startup type"), L("StartupType Automatic")));
			Assert.Contains("StartMode=\"Auto\"", Service("Messenger"));
		}

		[Fact]
		public void StartWithParametersAnswersWithoutTheServiceControlManager()
		{
			Assert.Contains("name=Spooler", Page<ServiceManager>("method=DisplayStartWithParameters&name=Spooler"));
			Assert.Contains("Error: ", Post("StartWithParameters", "Spooler", L("Start parameters"), "-debug"));
			Assert.Equal(200, Status);
		}
	}
}
