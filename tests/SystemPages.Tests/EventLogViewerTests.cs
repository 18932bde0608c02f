using Quamelor.MobileAdmin;
using Xunit;

namespace SystemPages.Tests
{
	public class EventLogViewerTests : SystemPageTest
	{
		[Fact]
		public void ListsTheLogs()
		{
			string page = Page<EventLogViewer>("");
			foreach (string log in new[] { "Application", "Security", "System" })
				Assert.Contains("method=DisplayLog&amp;log=" + log, page);
		}

		[Fact]
		public void PagesThroughTheEventsNewestFirst()
		{
			string first = Page<EventLogViewer>("method=DisplayLog&log=System");
			Assert.Contains("log=System&amp;rec=27\" img=\"err.png\"", first);
			Assert.Contains("rec=3\"", first);
			Assert.DoesNotContain("rec=2\"", first);
			Assert.Contains("lists=2\"", first);
			string second = Page<EventLogViewer>("method=DisplayLog&log=System&lists=2");
			Assert.Contains("log=System&amp;rec=1\" img=\"inf.png\"", second);
			Assert.DoesNotContain("lists=", second);
		}

		[Fact]
		public void ShowsAnEvent()
		{
			string page = Page<EventLogViewer>("method=DisplayEvent&log=Application&rec=2");
			Assert.Contains("label=\"" + L("Type") + "\" value=\"" + L("Warning") + "\"", page);
			Assert.Contains("value=\"Login failed for user 'sa'.\"", page);
			Assert.Contains("value=\"SAMPLESRV\\Administrator\"", page);
		}

		[Fact]
		public void ClearsALog()
		{
			Assert.Contains(L("Cleared Log", "System"), Page<EventLogViewer>("method=DisplayLog&log=System", "command", "clear"));
			Assert.Contains(L("No Events"), Page<EventLogViewer>("method=DisplayLog&log=System"));
		}
	}
}
