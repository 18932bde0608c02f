using System;
using System.Collections.Specialized;
using System.Text;
using Quamelor;
using Xunit;

namespace DirectoryPages.Tests
{
	/// <summary>
	/// The Novell page's jobs on the seed organisation o=novell (pages.ldif): users jdoe and mroe, group staffgroup and
	/// volume SYS in ou=staff.
	/// </summary>
	public class NovellTests : DirectoryTest
	{
		static string L(string key, params object[] args) { return L<Quamelor.MobileAdmin.Novell>(key, args); }

		const string Staff = "ou=staff," + Tree, Jdoe = "cn=jdoe," + Staff, Mroe = "cn=mroe," + Staff, Group = "cn=staffgroup," + Staff;

		string On(string dn, string method, params string[] form)
		{
			return Nds("object=" + Q(dn) + (method == null ? "" : "&method=" + method), form);
		}

		[Fact]
		public void LoginAndLogout()
		{
			On("", "DoLogout");
			Assert.Contains("Novell Console Login", On("", null));
			Assert.Equal(400, Status);
			Assert.Contains(L("5LDAP Error", "Invalid Credentials"), On("", "DoLogin", "Username:", Admin, "Password:", "wrong"));
			Assert.Contains(L("Connected"), On("", "DoLogin", "Username:", Admin, "Password:", "secret"));
			Assert.Contains("novell", On("", null));
			Assert.Contains(L("Logged out of Novell"), On("", "DoLogout"));
			Assert.Contains("Novell Console Login", On("", null));
		}

		[Fact]
		public void BrowseTheTree()
		{
			string root = On("", null);
			Assert.Contains(L("Novell Title", "QUAMELOR_TREE"), root);
			Assert.Contains("label=\"novell\"", root);
			Assert.Contains("label=\"staff\"", On(Tree, null));
			string staff = On(Staff, null);
			Assert.Contains("label=\"jdoe\"", staff);
			Assert.Contains("nds-grp.png", staff);
			Assert.Contains("nds-vol.png", staff);
		}

		[Fact]
		public void FindByNameAndType()
		{
			Assert.Contains(L("All Types"), On(Tree, "DisplayFind"));
			Assert.Contains("label=\"jdoe\"", On(Tree, "DoFind", L("Name"), "jdoe", L("Object type"), L("Users")));
			Assert.Contains(L("No results found"), On(Tree, "DoFind", L("Name"), "jdoe", L("Object type"), L("Groups")));
		}

		[Fact]
		public void NewUserGroupAndOrganizationalUnit()
		{
			Assert.Contains(L("Surname"), On(Staff, "DisplayNewUser"));
			Assert.Contains(L("Passwords do not match"), On(Staff, "DoNewUser", L("Name"), "asmith", L("Surname"), "Smith", L("Unique ID"), "", L("Password"), "a", L("Retype Password"), "b"));
			Assert.Contains(L("New User Created", "asmith"), On(Staff, "DoNewUser", L("Name"), "asmith", L("Surname"), "Smith", L("Unique ID"), "as", L("Password"), "pw", L("Retype Password"), "pw"));
			Assert.Contains(L("New User Created", "Doe, Jane"), On(Staff, "DoNewUser", L("Name"), "Doe, Jane", L("Surname"), "Doe", L("Unique ID"), "jd", L("Password"), "pw", L("Retype Password"), "pw"));
			Assert.Contains(L("New Group Created", "admins"), On(Staff, "DoNewGroup", L("Name"), "admins"));
			Assert.Contains(L("New Organizational Unit Created", "sales"), On(Staff, "DoNewOrganizationalUnit", L("Name"), "sales"));
			string staff = On(Staff, null);
			Assert.Contains("label=\"asmith\"", staff);
			Assert.Contains("label=\"admins\"", staff);
			Assert.Contains("label=\"sales\"", staff);
		}

		[Fact]
		public void UserIsShownAndSaved()
		{
			Assert.Contains("value=\"John Doe\"", On(Jdoe, null));
			Assert.Contains(L("Saved"), On(Jdoe, "DoSaveUser", L("Given name"), "Jon", L("Last name"), "Doe", L("Full name"), "Jon Doe",
				L("Title"), "Admin", L("Description"), ""));
			string user = On(Jdoe, null);
			Assert.Contains("value=\"Jon Doe\"", user);
			Assert.Contains("value=\"Admin\"", user);
		}

		[Fact]
		public void GroupAndOrganizationalUnitAreShownAndSaved()
		{
			Assert.Contains(L("Owner"), On(Group, null));
			Assert.Contains(L("Saved"), On(Group, "DoSaveGroup", L("Location"), "Berlin", L("Description"), "The staff"));
			Assert.Contains("value=\"The staff\"", On(Group, null));
			Assert.Contains(L("Fax Number"), On(Staff, "Properties"));
			Assert.Contains(L("Saved"), On(Staff, "DoSaveOrganizationalUnit", L("Location"), "Paris", L("Telephone"), "555"));
			Assert.Contains("value=\"Paris\"", On(Staff, "Properties"));
			Assert.Contains(Jdoe, On(Jdoe, "Properties"));
		}

		[Fact]
		public void RenameAndDelete()
		{
			Assert.Contains(L("New name"), On(Mroe, "DisplayRename"));
			Assert.Contains(L("Renamed"), On(Mroe, "DoRename", L("New name"), "mike"));
			Assert.Contains(L("Deleted"), On("cn=mike," + Staff, "DeleteEntry", "command", "delete"));
			string staff = On(Staff, null);
			Assert.DoesNotContain("mroe", staff);
			Assert.DoesNotContain("mike", staff);
		}

		[Fact]
		public void RestrictionsAreShownAndSaved()
		{
			string form = On(Jdoe, "DisplayRestrictions");
			Assert.Contains(L("Account locked"), form);
			Assert.Contains("Remaining grace logins", form);
			Assert.Contains(L("Confirm password does not match new password"), On(Jdoe, "DoSaveRestrictions",
				L("Account Disabled"), "true", L("New Password"), "a", L("Retype Password"), "b"));
			Assert.Contains(L("Saved"), On(Jdoe, "DoSaveRestrictions", L("Account Disabled"), "true", L("Account locked"), "false",
				L("Allow change password"), "false", "Remaining grace logins", "3", "Password Expires", "2028-06-01 10:00",
				L("New Password"), "new", L("Retype Password"), "new"));
			form = On(Jdoe, "DisplayRestrictions");
			Assert.Contains("2028", form);
			Assert.DoesNotContain(L("Account locked"), form);
			Assert.Contains("value=\"3\"", form);
			Assert.Contains(L("Connected"), On("", "DoLogin", "Username:", Jdoe, "Password:", "new"));
		}

		[Fact]
		public void LogonScriptIsShownAndReplaced()
		{
			Assert.Contains("WRITE \"Hello\"", On(Jdoe, "LogonScript").Replace("&quot;", "\""));
			Assert.Contains(L("Logon Script Saved"), Send<Quamelor.MobileAdmin.Novell>("server=" + Q(Server) + "&object=" + Q(Jdoe) + "&method=LogonScript",
				"POST", new NameValueCollection(), Encoding.ASCII.GetBytes("MAP G:=DATA:")));
			Assert.Contains("MAP G:=DATA:", On(Jdoe, "LogonScript"));
		}

		[Fact]
		public void MembershipIsAddedAndRemoved()
		{
			Assert.Contains("label=\"staffgroup\"", On(Jdoe, "DisplayMembership"));
			Assert.Contains(L("Added member", "mroe", "staffgroup"), On(Mroe, "DoAddMembership", L("Object name:"), Group));
			Assert.Contains("label=\"staffgroup\"", On(Mroe, "DisplayMembership"));
			Assert.Contains("label=\"mroe\"", On(Group, "DisplayMembers"));
			Assert.Contains(L("Removed Member", "mroe", "staffgroup"), Nds("object=" + Q(Mroe) + "&method=DoRemoveMembership&membership=" + Q(Group), "command", "removeMembership"));
			Assert.DoesNotContain("staffgroup", On(Mroe, "DisplayMembership"));
			Assert.DoesNotContain("mroe", On(Group, "DisplayMembers"));
		}

		[Fact]
		public void MembersAreAddedAndRemoved()
		{
			Assert.Contains("label=\"jdoe\"", On(Group, "DisplayMembers"));
			Assert.Contains(L("Added member", "mroe", "staffgroup"), On(Group, "DoAddMember", L("Object name:"), Mroe));
			Assert.Contains("label=\"mroe\"", On(Group, "DisplayMembers"));
			Assert.Contains("label=\"staffgroup\"", On(Mroe, "DisplayMembership"));
			Nds("object=" + Q(Group) + "&method=DoRemoveMember&member=" + Q(Jdoe), "command", "removeMember");
			Assert.DoesNotContain("jdoe", On(Group, "DisplayMembers"));
			Assert.DoesNotContain("staffgroup", On(Jdoe, "DisplayMembership"));
		}

		[Fact]
		public void VolumeNeedsAWindowsShare()
		{
			Assert.Contains(L("UnableToConnect", @"\\" + Server + @"\SYS", Environment.MachineName), On("cn=SYS," + Staff, null));
			Assert.Equal(400, Status);
		}
	}
}
