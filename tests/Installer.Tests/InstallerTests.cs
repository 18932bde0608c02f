using System;
using System.Diagnostics;
using System.IO;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace Installer.Tests
{
	[Collection("Console")]
	public class InstallerTests
	{
		// Every value the migration writes; it keeps values already set, so they start empty and are put back afterwards.
		static readonly string[] names = { "Path", "Smtp", "ProxyURI", "ProxyUsername", "ProxyPassword", "SendErrors", "Port", "Website", "Serial", "ExpiryDate", "LicensedServers", "ServerVersion" };
		readonly MobileAdminSettings settings = new MobileAdminSettings();

		void ClearSettings()
		{
			foreach (string name in names)
				settings.SetRegValue(name, null);
		}

		// The install folder with the server assembly in bin; gives the assembly's path.
		static string InstallFolder(string home)
		{
			string assembly = Path.Combine(home, "bin", "Quamelor.MobileAdmin.dll");
			Directory.CreateDirectory(Path.GetDirectoryName(assembly));
			File.Copy(typeof(MobileAdminInstaller).Assembly.Location, assembly);
			return assembly;
		}

		// EvdeTia in a process of its own, as an install runs: only there the watcher's reload raced the delete (a few installs in a hundred).
		static void Install(string assembly)
		{
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location), "EvdeTia.exe"), "\"" + assembly + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}

		void WithSettingsSaved(string home, Action body)
		{
			object[] saved = Array.ConvertAll(names, name => settings.GetRegValue(name, typeof(string)));
			try
			{
				body();
			}
			finally
			{
				for (int i = 0; i < names.Length; i++)
					settings.SetRegValue(names[i], saved[i]);
				Directory.Delete(home, true);
			}
		}

		[Fact]
		public void InstallMigratesTheLegacySettingsAndUninstallUsesTheSavedState()
		{
			string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			string assembly = InstallFolder(home);
			WithSettingsSaved(home, () =>
			{
				ClearSettings();
				OldMobileAdminSettings legacy = new OldMobileAdminSettings(home);
				legacy.SMTPServer = "smtp.example";
				legacy.ProxyURI = "http://proxy.example:8080/";
				// SecurID on, with the agent's configuration file in place
				string sdconf = Path.Combine(Environment.SystemDirectory, "sdconf.rec");
				File.WriteAllText(sdconf, "");
				settings.SecurID = true;

				Assert.Equal(0, EvdeTia.EvdeTia.Main(new string[] { assembly }));
				File.Delete(sdconf);
				bool securID = settings.SecurID;
				settings.SecurID = false;
				Assert.True(securID);
				Assert.True(File.Exists(assembly + ".InstallState"));
				Assert.False(File.Exists(Path.Combine(home, "MobileAdmin.config")));
				Assert.Equal(home, settings.Path);
				Assert.Equal("smtp.example", settings.GetRegValue("Smtp", typeof(string)));
				Assert.Equal("http://proxy.example:8080/", settings.ProxyURI);

				Assert.Equal(0, EvdeTia.EvdeTia.Main(new string[] { "/u", assembly }));
				Assert.False(File.Exists(assembly + ".InstallState"));
				Assert.Contains("Uninstall Quamelor.MobileAdmin.MobileAdminInstaller", File.ReadAllText(assembly + ".InstallLog"));
			});
		}

		[Fact]
		public void MigrationLeavesNoLegacyFileBehindItsWatcherAndASecondInstallKeepsTheRegistration()
		{
			string legacyHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(legacyHome);
			OldMobileAdminSettings legacy = new OldMobileAdminSettings(legacyHome);
			legacy.LicensedServers = 2;
			legacy.ExpiryDate = new DateTime(2031, 6, 30);
			legacy.ServerVersion = "2.1.0";
			legacy.SetServerInfo(new ManagedServerInfo("alpha"), new ManagedServerInfo("beta"));
			// Users without a server list: the migration writes their lists into the legacy file, which its watcher sees.
			legacy.AddUsers("ann", "bob");
			WithSettingsSaved(legacyHome, () =>
			{
				string home = null, assembly = null;
				// Eight installs on fresh copies of the legacy folder, then a second install on the last.
				for (int i = 0; i < 9; i++)
				{
					if (i < 8)
					{
						ClearSettings();
						home = Path.Combine(legacyHome, i.ToString());
						assembly = InstallFolder(home);
						File.Copy(Path.Combine(legacyHome, "MobileAdmin.config"), Path.Combine(home, "MobileAdmin.config"));
					}
					Install(assembly);
					// The watcher's reload once wrote an empty file again just after the delete.
					Assert.False(File.Exists(Path.Combine(home, "MobileAdmin.config")));
					Assert.Equal(new DateTime(2031, 6, 30), settings.ExpiryDate);
					Assert.Equal(2, settings.LicensedServers);
					Assert.Equal("2.1.0", settings.ServerVersion);
				}
			});
		}
	}
}
