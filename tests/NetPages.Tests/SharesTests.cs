using System.IO;
using Quamelor.MobileAdmin;
using Xunit;

namespace NetPages.Tests
{
	public class SharesTests : NetPageTest
	{
		const string Everyone = "share=Shared&tname=Everyone&type=0&command=tr";

		string Dacl
		{
			get
			{
				string data = File.ReadAllText(DataFile);
				int start = data.IndexOf("DACL=\"", data.IndexOf("<instance Name=\"Shared\" ControlFlags"));
				return data.Substring(start, data.IndexOf('"', start + 6) - start);
			}
		}

		[Fact]
		public void ListsAndCreatesShares()
		{
			Assert.Contains("\"Shared - C:\\Shared\"", Page<Shares>(""));
			Assert.Contains(L("Share Created"), Page<Shares>("command=new", L("Folder"), "C:\\Data", L("Share Name"), "Data", L("Description"), "Reports", L("Maximum Users"), "5"));
			string view = Page<Shares>("command=view&share=Data");
			Assert.Contains("value=\"Reports\"", view);
			Assert.Contains("value=\"5\"", view);
		}

		[Fact]
		public void EditsAndStopsAShare()
		{
			Assert.Contains(L("Changes Saved"), Page<Shares>("share=Shared&command=view", L("Description"), "Moved", L("Maximum Users"), "3"));
			Assert.Contains("value=\"3\"", Page<Shares>("command=view&share=Shared"));
			Assert.Contains(L("Share Deleted"), Page<Shares>("share=Shared&command=view", "command", "stop"));
			Assert.DoesNotContain("Shared", Page<Shares>(""));
		}

		[Fact]
		public void ListsAndEditsATrusteesRights()
		{
			string table = Page<Shares>("command=perm&share=Shared");
			Assert.Contains("Everyone", table);
			Assert.Contains("Administrators", table);
			Assert.Matches(L("Read") + "\" value=\"true", Page<Shares>(Everyone));
			Assert.Contains(L("FileBrowser.Trustee Save Success"), Page<Shares>(Everyone, L("Full Control"), "true", L("Read"), "true"));
			Assert.Contains("S-1-1-0,0,983551,0", Dacl);
		}

		[Fact]
		public void AddsAFoundTrustee()
		{
			Assert.Contains(L("Search Name"), Page<Shares>("command=taddt&share=Shared"));
			Assert.Contains(L("FileBrowser.Trustee Add Success"), Page<Shares>("command=taddt&share=Shared", L("Trustee Type"), L("Deny"), L("Search Name"), "jsm"));
			Assert.Contains("S-1-5-21-1004336348-1177238915-682003330-1003,1,", Dacl);
		}

		[Fact]
		public void RemovesATrusteeAndNotOneMissing()
		{
			Assert.Contains(L("FileBrowser.Trustee Delete Failure"), Page<Shares>("share=Shared&tname=nobody&type=0&command=tr", "command", "remove"));
			Assert.Contains(L("FileBrowser.Trustee Delete Success"), Page<Shares>(Everyone, "command", "remove"));
			Assert.Equal("DACL=\"S-1-5-32-544,0,2032127,0", Dacl);
		}
	}
}
