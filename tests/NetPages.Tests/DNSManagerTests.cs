using System.IO;
using System.Web;
using Quamelor.MobileAdmin;
using Xunit;

namespace NetPages.Tests
{
	public class DNSManagerTests : NetPageTest
	{
		const string Zone = "container=example.com&dnssrv=SAMPLESRV&name=example.com";

		static string Record(string text)
		{
			return "container=example.com&dnssrv=SAMPLESRV&tr=" + HttpUtility.UrlEncode(text);
		}

		[Fact]
		public void ClearsTheCacheAndScavengesFromHome()
		{
			string home = Page<DNSManager>("");
			Assert.Contains("\"DNS on SAMPLESRV\"", home);
			Assert.Contains("method=ClearServerCache", home);
			Assert.Contains("method=ScavengeRecords", home);
			Assert.Contains(L("Cache Cleared"), Page<DNSManager>("method=ClearServerCache", "command", "clear"));
			Assert.Contains(L("Started Scavenging"), Page<DNSManager>("method=ScavengeRecords", "command", "scavenge"));
			string data = File.ReadAllText(DataFile);
			Assert.DoesNotContain("www.example.org", data);
			Assert.DoesNotContain("laptop7", data);
			Assert.Contains("www.example.com IN A", data);
		}

		[Fact]
		public void SavesTheListenAddresses()
		{
			Page<DNSManager>("method=ServerInterfaces", L("Listen On"), "some", L("IP Addresses"), "192.168.1.5, 192.168.1.6");
			Assert.Contains("ListenAddresses=\"192.168.1.5|192.168.1.6\"", File.ReadAllText(DataFile));
			string form = Page<DNSManager>("method=ServerInterfaces");
			Assert.Contains("value=\"192.168.1.5, 192.168.1.6\"", form);
			Assert.Contains("<submit label=\"" + L("Save") + "\"", form);
		}

		[Fact]
		public void BrowsesTheZonesAndDomains()
		{
			Assert.Contains("\"example.com\"", Page<DNSManager>("method=ForwardLookupZones"));
			string reverse = Page<DNSManager>("method=ReverseLookupZones");
			Assert.Contains("\"192.168.1.x\"", reverse);
			Assert.DoesNotContain("0.x.x.x", reverse);
			string zone = Page<DNSManager>("method=Zone&" + Zone);
			Assert.Contains("\"sales\"", zone);
			Assert.Contains("\"www [" + L("MicrosoftDNS_AType") + "]\"", zone);
			Assert.DoesNotContain("crm", zone);
			Assert.Contains("\"crm [", Page<DNSManager>("method=Domain&container=example.com&dnssrv=SAMPLESRV&name=sales.example.com"));
			Assert.Contains("\"192.168.1.10 [", Page<DNSManager>("method=Zone&container=1.168.192.in-addr.arpa&dnssrv=SAMPLESRV&name=1.168.192.in-addr.arpa"));
		}

		[Fact]
		public void PausesResumesAndReloadsAZone()
		{
			Assert.Contains(L("Zone Paused", "example.com"), Page<DNSManager>("method=Zone&" + Zone, "command", "pause"));
			Assert.Contains("Paused=\"true\"", File.ReadAllText(DataFile));
			Assert.Contains(L("Zone Resumed", "example.com"), Page<DNSManager>("method=Zone&" + Zone, "command", "resume"));
			Assert.Contains(L("Zone Reloaded", "example.com"), Page<DNSManager>("method=Zone&" + Zone, "command", "reload"));
			Assert.DoesNotContain("Paused=\"true\"", File.ReadAllText(DataFile));
		}

		[Fact]
		public void CreatesARecordOfEachType()
		{
			Page<DNSManager>("method=CreateRecordDetails&type=MicrosoftDNS_AType&" + Zone, L("Host Create"), "ftp", L("IP Address"), "192.168.1.40");
			Page<DNSManager>("method=CreateRecordDetails&type=MicrosoftDNS_CNAMEType&" + Zone, L("CNAME Alias Name"), "files", L("CNAME Primary Host Name"), "ftp.example.com.");
			Page<DNSManager>("method=CreateRecordDetails&type=MicrosoftDNS_MXType&" + Zone, L("Host Create"), "", L("MX Mail Server Name"), "mx2.example.com.", L("MX Priority"), "20");
			Page<DNSManager>("method=CreateRecordDetails&type=MicrosoftDNS_PTRType&container=1.168.192.in-addr.arpa&dnssrv=SAMPLESRV&name=1.168.192.in-addr.arpa", L("PTR Host IP"), "192.168.1.40", L("PTR Host Name"), "ftp.example.com.");
			Page<DNSManager>("method=CreateRecordDetails&type=MicrosoftDNS_PTRType&container=8.b.d.0.1.0.0.2.ip6.arpa&dnssrv=SAMPLESRV&name=8.b.d.0.1.0.0.2.ip6.arpa", L("PTR Host IP"), "2001:db8::1", L("PTR Host Name"), "ftp.example.com.");
			string data = File.ReadAllText(DataFile);
			Assert.Contains("ftp.example.com IN A 192.168.1.40", data);
			Assert.Contains("files.example.com IN CNAME ftp.example.com.", data);
			Assert.Contains("example.com IN MX 20 mx2.example.com.", data);
			Assert.Contains("40.1.168.192.in-addr.arpa IN PTR", data);
			Assert.Contains("\"1.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.0.8.b.d.0.1.0.0.2.ip6.arpa IN PTR", data);
		}

		[Fact]
		public void EditsAndDeletesRecords()
		{
			Assert.Contains("value=\"192.168.1.10\"", Page<DNSManager>("method=Record&" + Record("www.example.com IN A 192.168.1.10")));
			Assert.Contains(L("DNSManager.Saved Changes", "www"), Page<DNSManager>("method=Record&" + Record("www.example.com IN A 192.168.1.10"), L("IP Address"), "192.168.1.11"));
			Assert.Contains(L("Deleted Record", L("MicrosoftDNS_AType"), "www"), Page<DNSManager>("method=DeleteRecord&" + Record("www.example.com IN A 192.168.1.11"), "command", "delete"));
			Assert.Contains(L("Deleted Record", L("MicrosoftDNS_AType"), "db"), Page<DNSManager>("method=DeleteRecord&" + Record("db.internal.example.com IN A 192.168.1.30"), "command", "delete"));
			Assert.DoesNotContain(" IN A 192.168.1.1", File.ReadAllText(DataFile));
			Assert.DoesNotContain("db.internal", File.ReadAllText(DataFile));
		}
	}
}
