using System.IO;
using Quamelor;
using Xunit;
using State = Quamelor.PermissionSet.PermissionState;

namespace Config.Tests
{
	/// <summary>
	/// Users and user groups: "bob" is a known user, "ops" a user group.
	/// </summary>
	public class UserTests : ConfigTest
	{
		const string Right = "AddRemoveServers (Add and remove servers)";
		static ServerSettingsInterface Store { get { return ServerSettings.Instance; } }

		public UserTests()
		{
			Store.GetUserInfo("bob");
		}

		private void AddGroup(bool withBob)
		{
			ManagedUserGroup ops = new ManagedUserGroup("ops");
			ops.Rights.Add("AddRemoveServers");
			Store.SetUserGroup(ops);
			ManagedUserInfo bob = Store.GetUserInfo("bob");
			if (withBob)
				bob.AddUserGroup("ops");
			Store.SetUserInfo(bob);
		}

		[Fact]
		public void UsersListsTheStoredUsers()
		{
			Assert.Contains("\"bob\"", Send("method=Users"));
		}

		[Fact]
		public void UserPropertiesSavesTheRights()
		{
			Send("method=UserProperties&user=bob", Right, "false");
			Assert.Empty(Store.GetUserInfo("bob").UserRights);
		}

		[Fact]
		public void UserGroupsForUserSavesTheMembership()
		{
			AddGroup(false);
			Send("method=UserGroupsForUser&user=bob", "ops", "true");
			Assert.True(Store.GetUserInfo("bob").UserGroups.Contains("ops"));
		}

		[Fact]
		public void AddUserGroupStoresTheGroupWithItsRights()
		{
			Send("method=AddUserGroup", L("User Group Name"), "ops", "AddRemoveServers", "true");
			Assert.True(Store.GetUserGroup("ops").Rights.Contains("AddRemoveServers"));
			Assert.Contains("\"ops\"", Send("method=UserGroups"));
		}

		[Fact]
		public void UserGroupPropertiesSavesTheRights()
		{
			AddGroup(false);
			Send("method=UserGroupProperties&group=ops", Right, "false");
			Assert.Empty(Store.GetUserGroup("ops").Rights);
		}

		[Fact]
		public void UserGroupPropertiesDeletesTheGroup()
		{
			AddGroup(false);
			Send("method=UserGroupProperties&group=ops", "command", "delete");
			Assert.Null(Store.GetUserGroup("ops"));
		}

		[Fact]
		public void UserGroupAddUserAddsTheOneUserFound()
		{
			AddGroup(false);
			Assert.Contains("\"bob\"", Send("method=UserGroupAddUser&group=ops", L("User Name Search"), "BO"));
			Assert.True(Store.GetUserInfo("bob").UserGroups.Contains("ops"));
		}

		[Fact]
		public void UserGroupUsersRemovesTheUser()
		{
			AddGroup(true);
			Send("method=UserGroupUsers&group=ops", L("User Group Users", "ops"), "bob");
			Assert.Empty(Store.GetUserInfo("bob").UserGroups);
		}
	}

	/// <summary>
	/// Permission policies and servers: "p1" a policy, "localhost" a server.
	/// </summary>
	public class PolicyTests : ConfigTest
	{
		static ServerSettingsInterface Store { get { return ServerSettings.Instance; } }

		static PermissionPolicyGroup P1 { get { return Store.GetPolicyGroup("p1"); } }

		private static void Policy(params string[] members)
		{
			PermissionPolicyGroup policy = new PermissionPolicyGroup("p1");
			foreach (string member in members)
				if (member == "ops")
					policy.AddGroup(member);
				else
					policy.AddUser(member);
			Store.SetPolicyGroup(policy);
		}

		private static void Server(string policy)
		{
			ManagedServerInfo server = new ManagedServerInfo("localhost");
			server.PolicyName = policy;
			Store.SetServerInfo(server);
		}

		[Fact]
		public void AddPolicyGroupStoresThePolicy()
		{
			Send("method=AddPolicyGroup", "Name:", "p1");
			Assert.Contains("p1", Send("method=Permissions"));
		}

		[Fact]
		public void PolicyGroupRemovesThePolicy()
		{
			Policy();
			Send("method=PolicyGroup&policy=p1", "command", "remove");
			Assert.Null(P1);
		}

		[Fact]
		public void PolicyGroupAddUserAndGroupAddThem()
		{
			Policy();
			Send("method=PolicyGroupAddUser&policy=p1", "Add user", "bob");
			Send("method=PolicyGroupAddGroup&policy=p1", "Add group", "ops");
			Assert.True(P1.UserPermissions.Contains("bob"));
			Assert.True(P1.GroupPermissions.Contains("ops"));
		}

		[Fact]
		public void PolicyGroupUserSavesThePermissionTree()
		{
			Policy("bob");
			Send("method=PolicyGroupUser&policy=p1&user=bob", @"Windows\TaskManager", "true", "Windows", "true", @"Windows\Services", "false");
			Assert.Equal(State.ALLOW, ((PermissionSet)P1.UserPermissions["bob"])["Server:Windows:TaskManager"]);
			Assert.False(P1.HasPermission(Store.GetUserInfo("bob"), "Server:Windows:Services"));
		}

		[Fact]
		public void PolicyGroupGroupRemovesTheGroup()
		{
			Policy("ops");
			Send("method=PolicyGroupGroup&policy=p1&group=ops", "command", "remove");
			Assert.Empty(P1.GroupPermissions);
		}

		[Fact]
		public void PolicyGroupPermissionDetailsSetsTheState()
		{
			Policy("ops");
			Send("method=PolicyGroupPermissionDetails&policy=p1&group=ops&prm=Server:Windows", "State:", "Deny");
			Assert.Equal(State.DENY, ((PermissionSet)P1.GroupPermissions["ops"])["Server:Windows"]);
		}

		[Fact]
		public void PolicyServersAssignsThePolicy()
		{
			Policy();
			Server(null);
			Send("method=PolicyServers&policy=p1", "localhost", "true");
			Assert.Equal("p1", Store.GetServerInfo("localhost").PolicyName);
		}

		[Fact]
		public void ServerInfoSavesNameAndPolicy()
		{
			Policy();
			Server("p1");
			Assert.Contains("localhost", Send("method=Servers"));
			Send("method=ServerInfo&msi=localhost", L("Friendly Name"), "Mail", L("Policy"), L("None Policy"));
			ManagedServerInfo server = Store.GetServerInfo("localhost");
			Assert.Equal("Mail", server.Name);
			Assert.Null(server.PolicyName);
			Send("method=ServerInfo&msi=localhost", L("Friendly Name"), "", L("Policy"), "p1");
			server = Store.GetServerInfo("localhost");
			Assert.Null(server.Name);
			Assert.Equal("p1", server.PolicyName);
		}

		[Fact]
		public void ServerUserAddAndRemove()
		{
			Server(null);
			Send("method=ServerUserAdd&msi=localhost", L("Server User Add", "localhost"), "bob");
			Assert.True(Store.GetServerUsers("localhost").Contains("bob"));
			Send("method=ServerUserInfo&msi=localhost&user=bob", "command", "remove");
			Assert.False(Store.GetServerUsers("localhost").Contains("bob"));
		}
	}

	/// <summary>
	/// Log level, login options, login module and device IDs, as DispatchPage and the login modules read them.
	/// </summary>
	public class OptionsTests : ConfigTest
	{
		static MobileAdminSettings Settings { get { return MobileAdminSettings.Instance; } }

		[Fact]
		public void GeneralOptionsSavesTheLogLevel()
		{
			Send("method=GeneralOptions", "Log level:", "3");
			Assert.Equal(3, Settings.LogLevel);
		}

		[Fact]
		public void LoginOptionsSavesDeviceAuthenticationAndSecurID()
		{
			Send("method=LoginOptions", L("Enable Device Authentication"), "true", L("Enable RSA SecurID"), "true");
			Assert.True(Settings.DeviceBasedAuthentication);
			Assert.True(Settings.SecurID);
		}

		[Fact]
		public void ChangeLoginModuleStoresTheModuleAndKeepsTheOptions()
		{
			Settings.SecurID = true;
			Send("method=ChangeLoginModule", L("Login Module"), "LDAP");
			Assert.Equal("LDAP", Settings.AuthenticationModule);
			Assert.True(Settings.SecurID);
		}

		[Fact]
		public void LoginDeviceIDOptionsSavesAutoAdd()
		{
			Send("method=LoginDeviceIDOptions", L("Auto Add Devices"), "true");
			Assert.True(DeviceIDLoginModule.CanAutoAddDevice);
		}

		[Fact]
		public void LoginDeviceIDAddAndRemoveWithoutAutoAdd()
		{
			DeviceIDLoginModule.CanAutoAddDevice = false;
			string devices = Path.Combine(Home, "Devices.config");
			Send("method=LoginDeviceIDAdd", L("Device IDs"), "PDA-1");
			Assert.Contains("PDA-1", File.ReadAllText(devices));
			Send("method=LoginDeviceID&device=PDA-1", "command", "remove");
			Assert.DoesNotContain("PDA-1", File.ReadAllText(devices));
		}
	}
}
