using System.IO;
using Xunit;

namespace DominoPages.Tests
{
	public class BESDominoTests : DominoTest
	{
		const string Bob = "user=80911A2B3C4D5E6F7081920314253647";

		[Fact]
		public void UsersAreListedFoundAndShownWithTheirStatistics()
		{
			Assert.Contains("label=\"Bob Baker/Example\"", Bes(""));
			Assert.Contains(Bob, Bes("method=DisplayFindUser", L("Find"), "BOB"));
			Assert.Contains(L("No Users"), Bes("method=DisplayFindUser", L("Find"), "carol"));
			string user = Bes("method=DisplayUser&" + Bob);
			Assert.Contains("value=\"2100000A\"", user);
			Assert.Contains("label=\"Messages Forwarded:\" value=\"42\"", user);
			Assert.Contains("label=\"Last Time In Cradle:\" value=\"Never\"", user);
		}

		[Fact]
		public void RemovingAUserDropsItsAccountStatisticsAndStateDatabase()
		{
			Assert.Contains(L("Remove Success", "Bob Baker/Example"), Bes("method=DeleteUser&" + Bob, "command", "delete"));
			Assert.False(File.Exists(Path.Combine(Data, "BES", "state", "bbaker.nsf")));
			Assert.DoesNotContain("Bob Baker", Read("BES/BlackBerryProfiles.nsf"));
			Assert.Contains(L("No Users"), Bes(""));
		}

		[Fact]
		public void PinAndDeviceTypeAreEdited()
		{
			Assert.Contains("value=\"2100000A\"", Bes("method=DisplayEditUser&" + Bob));
			Assert.Contains(L("Save Success", "Bob Baker/Example"), Bes("method=DisplayEditUser&" + Bob, L("Handheld PIN"), "2100FFFF", L("Device Type"), "cdma"));
			string account = Read("BES/BlackBerryProfiles.nsf");
			Assert.Contains("<item name=\"PIN\">2100FFFF</item>", account);
			Assert.Contains("<item name=\"DeviceIdType\">4</item>", account);
		}

		[Fact]
		public void AUserOfTheDirectoryIsAddedWithTheServersRoutingId()
		{
			string found = Bes("method=DisplayAddUser", L("Find"), "chen");
			Assert.Contains("user=3B4C5D6E7F80911A2B3C4D5E6F708194", found);
			Assert.DoesNotContain("Bob", found);
			Assert.Contains(L("Add User Success", "Carol Chen/Example"),
				Bes("method=DisplayAddUserPIN&user=3B4C5D6E7F80911A2B3C4D5E6F708194&search=chen", L("Handheld PIN"), "2100CCCC"));
			string account = Read("BES/BlackBerryProfiles.nsf");
			Assert.Contains("<item name=\"RoutingInfo\">S31102405</item>", account);
			Assert.Contains("<item name=\"MailFile\">mail\\cchen</item>", account);
			Assert.Contains(L("User Exists", "Carol Chen/Example"),
				Bes("method=DisplayAddUserPIN&user=3B4C5D6E7F80911A2B3C4D5E6F708194", L("Handheld PIN"), "2100CCCC"));
			string id = account.Substring(account.LastIndexOf("unid=\"") + 6, 32);
			Assert.Contains("value=\"unknown\" selected", Bes("method=DisplayEditUser&user=" + id));
		}

		[Fact]
		public void LoginIsKeptForTheNextRequests()
		{
			Assert.Contains("Logged in 'Ann Admin'", Bes("method=DoLogin", L("User ID"), "admin", L("Password"), "secret"));
			Bes("method=DoLogin", L("User ID"), "admin", L("Password"), "wrong");
			Assert.Contains(L("Invalid username or password"), Bes(""));
			Assert.Equal(400, Status);
		}
	}
}
