using System;
using System.Collections;
using System.IO;
using System.Linq;
using Quamelor;
using Xunit;

namespace Quamelor.Tests
{
	/// <summary>
	/// Each test gets a fresh install folder; the registry goes to a private store (tests/run names
	/// one) when this class is the first in the run to touch it.
	/// </summary>
	public abstract class SettingsTest : IDisposable
	{
		static SettingsTest()
		{
			if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "quamelor-tests-registry"));
		}

		protected readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		protected readonly ServerSettingsInterface Store = ServerSettings.Instance;

		protected SettingsTest()
		{
			MobileAdminSettings.Instance.Path = Home;
			MobileAdminSettings.Instance.SetRegValue("LicensedServers", null);
		}

		public void Dispose()
		{
			try
			{
				Directory.Delete(Home, true);
			}
			catch (IOException)
			{
				// a legacy settings watcher wrote the config again meanwhile
			}
		}
	}

	public class MobileAdminSettingsTests : SettingsTest
	{
		[Fact]
		public void ValuesRoundTripThroughTheRegistryPlainAndEncrypted()
		{
			MobileAdminSettings settings = new MobileAdminSettings();
			settings.LogLevel = 4;
			settings.ProxyPassword = "p@ss:1";
			settings.SetRegValue("LogLevel", 9, false);

			Assert.Equal(4, MobileAdminSettings.Instance.LogLevel);
			Assert.Equal("p@ss:1", MobileAdminSettings.Instance.ProxyPassword);
			Assert.DoesNotContain("p@ss", (string)settings.GetRegValue("ProxyPassword", typeof(string)));
			settings.ProxyPassword = null;
			Assert.Null(settings.GetRegValue("ProxyPassword", typeof(string)));
		}

		[Fact]
		public void LegacyConfigMigratesIntoRegistryAndServerSettings()
		{
			OldMobileAdminSettings legacy = new OldMobileAdminSettings(Home);
			legacy.Serial = "SER-1";
			legacy.ProxyPassword = "proxy-pw";
			legacy.SetServerInfo(new ManagedServerInfo("host1", "First"));
			legacy.SetServersList(new ArrayList { "host1" }, "alice");
			legacy.SetCredentials("alice", "host1", "admin", "secret");

			OldMobileAdminSettings reread = new OldMobileAdminSettings(Home);
			reread.UpgradeRegistrySettings();
			reread.UpgradeServerSettings();

			string username, password;
			Assert.Equal("SER-1", MobileAdminSettings.Instance.Serial);
			Assert.Equal("proxy-pw", MobileAdminSettings.Instance.ProxyPassword);
			Assert.Equal("First [host1]", Store.GetServerInfo("HOST1").DisplayName);
			Assert.True(Store.GetUserInfo("alice").GetCredentials("host1", out username, out password));
			Assert.Equal("admin:secret", username + ":" + password);
		}
	}

	public class ServerSettingsTests : SettingsTest
	{
		[Fact]
		public void ServersUsersAndGroupsAreStoredAndRemoved()
		{
			Assert.True(Store.SetServerInfo(new ManagedServerInfo("web1", "Web")));
			Store.AddServerUser("bob", "WEB1");
			ManagedUserGroup auditors = new ManagedUserGroup("auditors");
			auditors.Rights.Add("Audit");
			Store.SetUserGroup(auditors);
			ManagedUserInfo bob = Store.GetUserInfo("bob");
			bob.AddUserGroup("auditors");
			Store.SetUserInfo(bob);

			Assert.Equal("Web [web1]", Store.GetServerInfo("web1").DisplayName);
			Assert.Equal(new[] { "bob" }, Store.GetServerUsers("web1").Cast<string>());
			Assert.True(Store.GetUserInfo("bob").HasRight("Audit"));

			Store.RemoveServerUser("bob", "web1");
			Store.RemoveUserGroup("auditors");
			Assert.Empty(Store.GetServerUsers("web1"));
			Assert.Null(Store.GetUserGroup("auditors"));
			Assert.False(Store.GetUserInfo("bob").HasRight("Audit"));
		}

		[Fact]
		public void AServerGroupIsNotAddedToItself()
		{
			ManagedServerGroup web = new ManagedServerGroup("web", "admin");
			Assert.False(web.AddServerGroup(web));
		}

		[Fact]
		public void LicenceLimitRefusesOneServerTooMany()
		{
			Assert.True(Store.SetServerInfo(new ManagedServerInfo("a")));
			Assert.False(Store.SetServerInfo(new ManagedServerInfo("b")));
			Assert.True(Store.SetServerInfo(new ManagedServerInfo("A", "renamed")));
			Assert.Equal("renamed [A]", ((ManagedServerInfo)Assert.Single(Store.GetServerList())).DisplayName);
		}

		[Fact]
		public void GroupAllowsAndUserPolicyDenies()
		{
			PermissionPolicyGroup policy = new PermissionPolicyGroup("branch");
			policy.AddGroup("ops");
			policy.AddUser("bob");
			((PermissionSet)policy.GroupPermissions["ops"])["Server:Windows:Services"] = PermissionSet.PermissionState.ALLOW;
			((PermissionSet)policy.GroupPermissions["ops"])["Server:Windows:Ping"] = PermissionSet.PermissionState.ALLOW;
			((PermissionSet)policy.UserPermissions["bob"])["Server:Windows:Services"] = PermissionSet.PermissionState.DENY;
			Store.SetPolicyGroup(policy);
			ManagedServerInfo server = new ManagedServerInfo("web1");
			server.PolicyName = "branch";
			Store.SetServerInfo(server);
			ManagedUserInfo bob = Store.GetUserInfo("bob");
			bob.AddUserGroup("ops");

			PermissionPolicyGroup stored = Store.GetServerInfo("web1").Policy;
			Assert.True(stored.HasPermission(bob, "Server", "Windows", "Ping"));
			Assert.False(stored.HasPermission(bob, "Server:Windows:Services"));
			Assert.False(stored.HasPermission(bob, "Server", "BES"));
		}
	}
}
