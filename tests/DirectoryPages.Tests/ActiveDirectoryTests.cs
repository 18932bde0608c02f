using System;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace DirectoryPages.Tests
{
	/// <summary>
	/// The Active Directory page's jobs that Mono's directory services carry, on the seed domain dc=ad (pages.ldif).
	/// </summary>
	public class ActiveDirectoryTests : DirectoryTest
	{
		static string L(string key, params object[] args) { return L<ActiveDirectory>(key, args); }

		string Ann { get { return Ldap("cn=Ann Smith,cn=Users," + Domain); } }
		string Bob { get { return Ldap("cn=Bob Jones,cn=Users," + Domain); } }
		string Staff { get { return Ldap("cn=Staff,cn=Users," + Domain); } }
		string Managers { get { return Ldap("cn=Managers,ou=Sales," + Domain); } }
		const string Exch01 = "cn=EXCH01,cn=Servers,cn=First Administrative Group,cn=Administrative Groups,cn=Quamelor,cn=Microsoft Exchange,cn=Services,cn=Configuration," + Domain;

		string On(string path, string command, params string[] form)
		{
			return Ad("object=" + Q(path) + (command == null ? "" : "&command=" + command), form);
		}

		[Fact]
		public void TheServersMenuOffersActiveDirectoryAndNovell()
		{
			string menu = Send<Servers>("server=" + Q(Server));
			Assert.Contains("label=\"" + L<Servers>("Active Directory") + "\"", menu);
			Assert.Contains("label=\"" + L<Servers>("Novell Console") + "\"", menu);
		}

		[Fact]
		public void BrowseStartsAtTheDefaultNamingContext()
		{
			string home = Ad("");
			Assert.Contains("label=\"Users\"", home);
			Assert.Contains("img=\"ou.png\"", home);
			string users = On(Ldap("cn=Users," + Domain), null);
			Assert.Contains("label=\"Ann Smith\"", users);
			Assert.Contains("usr_dis.png", users);
			Assert.Contains("label=\"WS01\"", On(Ldap("ou=Sales," + Domain), null));
			string computer = On(Ldap("cn=WS01,ou=Sales," + Domain), null);
			Assert.Contains("ws01.ad.quamelor.test", computer);
			Assert.Contains("Workstation or server", computer);
			Assert.Contains("label=\"Object Class\" value=\"msExchExchangeServer\"", On(Ldap(Exch01), null));
		}

		[Fact]
		public void DirectoryErrorsAnswerWithThePagesPopups()
		{
			Assert.Contains(L("ObjectNotFound"), On(Ldap("cn=Nobody,cn=Users," + Domain), null));
			Assert.Equal(400, Status);
			Assert.Contains(L("Error: Cannot create new object because an object with that name already exists."), On(Ldap("cn=Users," + Domain), "newgroup",
				L("Group name"), "Staff", L("Group name prew2k"), "staff", L("Group type"), L("SecurityGlobal")));
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.SetCredentials(Server, Admin, "wrong");
			admin.Save();
			Assert.Contains(L("LogonFailureNoDomain"), Ad(""));
		}

		[Fact]
		public void FindMatchesNamesByTheirStartAndSaysWhenNothingMatches()
		{
			Assert.Contains(L("FindUsersAndGroups"), On(Ldap(Domain), "find"));
			string found = On(Ldap(Domain), "find", L("Name"), "ann", L("Find only"), L("FindUsersAndGroups"));
			Assert.Contains("label=\"Ann Smith\"", found);
			Assert.DoesNotContain("Bob Jones", found);
			Assert.Contains("label=\"WS01\"", On(Ldap(Domain), "find", L("Name"), "ws", L("Find only"), L("Computers")));
			Assert.Contains(L("NoResultsFound"), On(Ldap(Domain), "find", L("Name"), "nobody", L("Find only"), L("FindEverything")));
		}

		[Fact]
		public void NewGroupIsCreatedWithItsType()
		{
			Assert.Contains(L("Group type"), On(Ldap("cn=Users," + Domain), "newgroup"));
			Assert.Contains(L("New Group Created", "Helpdesk"), On(Ldap("cn=Users," + Domain), "newgroup",
				L("Group name"), "Helpdesk", L("Group name prew2k"), "helpdesk", L("Group type"), L("DistributionUniversal")));
			string group = On(Ldap("cn=Helpdesk,cn=Users," + Domain), null);
			Assert.Contains("value=\"helpdesk\"", group);
			Assert.Contains(L("DistributionUniversal"), group);
			Assert.Contains("label=\"Helpdesk\"", On(Ldap(Domain), "find", L("Name"), "help", L("Find only"), L("FindUsersAndGroups")));
		}

		[Fact]
		public void NewUserAndGroupAreFoundAsMembers()
		{
			On(Ldap("cn=Users," + Domain), "newuser", L("First name"), "Dana", L("Last name"), "Doe", L("Logon name"), "dana@ad", L("Logon name prew2k"), "dana");
			On(Ldap("cn=Users," + Domain), "newgroup", L("Group name"), "Ops", L("Group name prew2k"), "ops", L("Group type"), L("SecurityGlobal"));
			Assert.Contains(L("Added Member", "Dana Doe", "Staff"), On(Staff, "addmember", L("Name"), "dana"));
			Assert.Contains(L("Added Member", "Ann Smith", "Ops"), On(Ann, "addmemberof", L("Name"), "ops"));
		}

		[Fact]
		public void NewOrganizationalUnitIsListedInItsParent()
		{
			Assert.Contains(L("New OU Created", "Support"), On(Ldap(Domain), "newou", L("Name"), "Support"));
			Assert.Contains("label=\"Support\"", Ad(""));
		}

		[Fact]
		public void RenameAndDelete()
		{
			Assert.Contains("value=\"Bob Jones\"", On(Bob, "rename"));
			Assert.Contains(L("Renamed"), On(Bob, "rename", L("New name"), "Robert Jones"));
			// slapd, unlike AD, keeps the old name attribute: the entry is known by its new path.
			string users = On(Ldap("cn=Users," + Domain), null);
			Assert.Contains("cn%3dRobert+Jones", users);
			Assert.DoesNotContain("cn%3dBob+Jones", users);
			Assert.Contains(L("Deleted"), On(Ldap("cn=Robert Jones,cn=Users," + Domain), null, "command", "delete"));
			Assert.DoesNotContain("Robert+Jones", On(Ldap("cn=Users," + Domain), null));
		}

		[Fact]
		public void UserProfileIsShownAndSaved()
		{
			string profile = On(Ann, "profile");
			Assert.Contains(@"\\fs01\profiles\asmith", profile);
			Assert.Contains(L("Changes saved"), On(Ann, "profile", L("Profile path"), @"\\fs02\p\ann", L("Logon script"), "logon.bat",
				L("Home folder drive"), "Z:", L("Home folder path"), @"\\fs02\home\ann"));
			profile = On(Ann, "profile");
			Assert.Contains("logon.bat", profile);
			Assert.Contains(@"\\fs02\home\ann", profile);
		}

		[Fact]
		public void GroupIsShownWithItsMembersAndSaved()
		{
			string group = On(Staff, null);
			Assert.Contains(L("SecurityGlobal"), group);
			Assert.Contains("label=\"Ann Smith\"", group);
			Assert.Contains(L("Group saved"), On(Staff, null, L("Group name prew2k"), "staff2", L("Description"), "All staff", L("Email"), "staff@ad.quamelor.test"));
			Assert.Contains("All staff", On(Staff, null));
		}

		[Fact]
		public void MemberOfListsTheGroupsAndAddsOne()
		{
			Assert.Contains("label=\"Staff\"", On(Ann, "memberof"));
			Assert.Contains(L("Added Member", "Bob Jones", "Staff"), On(Bob, "addmemberof", L("Name"), "sta"));
			Assert.Contains("label=\"Staff\"", On(Bob, "memberof"));
		}

		[Fact]
		public void MembersListAndAddOne()
		{
			Assert.Contains("label=\"Ann Smith\"", On(Staff, "members"));
			Assert.Contains(L("Added Member", "Bob Jones", "Managers"), On(Managers, "addmember", L("Name"), "bob"));
			Assert.Contains("label=\"Bob Jones\"", On(Managers, "members"));
			Assert.Contains("label=\"Managers\"", On(Bob, "memberof"));
		}

		[Fact]
		public void ExchangeAliasAndHiding()
		{
			string tasks = On(Ann, "exchange");
			Assert.Contains("EXCH01/First Storage Group/Mailbox Store", tasks);
			Assert.Contains("value=\"asmith\"", tasks);
			Assert.Contains(L("Changes saved"), On(Ann, "exchange", L("Alias"), "ann", L("Hide from Exchange address lists"), "true"));
			tasks = On(Ann, "exchange");
			Assert.Contains("value=\"ann\"", tasks);
			Assert.Contains(L("Establish e-mail addresses"), On(Bob, "exchange"));
		}

		[Fact]
		public void ProxyAddressesAreAddedEditedAndRemoved()
		{
			Assert.Contains("label=\"smtp:asmith@ad.quamelor.test\"", On(Ann, "exchangeaddresses"));
			Assert.Contains("smtp:ann.smith@ad.quamelor.test", On(Ann, "exchangenewemailaddress", L("Email"), "ann.smith@ad.quamelor.test"));
			Ad("object=" + Q(Ann) + "&command=exchangeedit&exchangeemail=" + Q("SMTP:ann@ad.quamelor.test"), L("Email"), "a@ad.quamelor.test");
			string addresses = On(Ann, "exchangeaddresses");
			Assert.Contains("SMTP:a@ad.quamelor.test", addresses);
			Assert.Contains("ann.smith", addresses);
			Ad("object=" + Q(Ann) + "&exchangeemail=" + Q("smtp:asmith@ad.quamelor.test"), "command", "exchangeremoveemailaddress");
			Assert.DoesNotContain("asmith@", On(Ann, "exchangeaddresses"));
			Assert.Contains(L("Cannot Remove Primary SMTP Address"), Ad("object=" + Q(Ann) + "&exchangeemail=" + Q("SMTP:a@ad.quamelor.test"), "command", "exchangeremoveemailaddress"));
		}

		[Fact]
		public void DeliveryRestrictionsAreSavedAndCleared()
		{
			Assert.Contains("1000", On(Ann, "exchangedelrestrictions"));
			Assert.Contains(L("Saved"), On(Ann, "exchangedelrestrictions", L("Send max"), "", L("Receive max"), "2048"));
			string form = On(Ann, "exchangedelrestrictions");
			Assert.DoesNotContain("1000", form);
			Assert.Contains("2048", form);
		}

		[Fact]
		public void DeliveryOptionsForwardToAFoundUser()
		{
			Assert.Contains(L("Deliver and Redirect"), On(Ann, "exchangedeloptions"));
			Assert.Contains(L("Saved"), On(Ann, "exchangedeloptions", L("Forwarding address"), "Bob", L("Deliver and Redirect"), "true"));
			Assert.Contains("value=\"Bob Jones\"", On(Ann, "exchangedeloptions"));
			Assert.Contains(L("Forwarding Not Found"), On(Ann, "exchangedeloptions", L("Forwarding address"), "nobody", L("Deliver and Redirect"), "false"));
		}

		[Fact]
		public void StorageLimitsAreSaved()
		{
			Assert.Contains(L("Use Mailbox Store Defaults"), On(Ann, "exchangelimits"));
			Assert.Contains(L("Saved"), On(Ann, "exchangelimits", L("Use Mailbox Store Defaults"), "false", L("Storage Warning"), "500",
				L("Storage Stop Send"), "600", L("Storage Stop Send Receive"), ""));
			string form = On(Ann, "exchangelimits");
			Assert.Contains("500", form);
			Assert.Contains("600", form);
		}

		[Fact]
		public void JobsNeedingAdsiAnswerWithTheErrorPopup()
		{
			Assert.Contains("popup", On(Bob, null, "command", "enable"));
			Assert.Equal(400, Status);
		}
	}
}
