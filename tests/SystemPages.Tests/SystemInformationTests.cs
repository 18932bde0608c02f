using Quamelor.MobileAdmin;
using Xunit;

namespace SystemPages.Tests
{
	public class SystemInformationTests : SystemPageTest
	{
		[Fact]
		public void SummaryShowsTheServersSystemAndLinksTheHardwareResources()
		{
			string page = Page<SystemInformation>("");
			Assert.Contains("value=\"Microsoft Windows Server 2003 Enterprise Edition\"", page);
			Assert.Contains("value=\"PowerEdge 2850\"", page);
			Assert.Contains("label=\"" + L("Free disk space", "C:") + "\" value=\"12 GB\"", page);
			Assert.Contains("pagename=hardwareresources", page);
		}

		[Fact]
		public void HardwareResourcesShowTheServersDevices()
		{
			Assert.Contains("pagename=irqs", Page<SystemInformation>("pagename=hardwareresources"));
			Assert.Contains("value=\"Direct memory access controller\"", Page<SystemInformation>("pagename=dma"));
			string io = Page<SystemInformation>("pagename=io");
			Assert.Contains("value=\"0x03F8-0x03FF\"", io);
			Assert.Contains("value=\"Communications Port (COM1)\"", io);
			Assert.Contains("value=\"Standard 101/102-Key or Microsoft Natural PS/2 Keyboard\"", Page<SystemInformation>("pagename=irqs"));
			Assert.Contains("value=\"ATI RADEON 7000 SERIES\"", Page<SystemInformation>("pagename=memory"));
		}
	}
}
