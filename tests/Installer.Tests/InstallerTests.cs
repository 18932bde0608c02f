using System;
using System.IO;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace Installer.Tests
{
	[Collection("Console")]
	public class InstallerTests
	{
		[Fact]
		public void InstallMigratesTheLegacySettingsAndUninstallUsesTheSavedState()
		{
			string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			string assembly = Path.Combine(home, "bin", "Quamelor.MobileAdmin.dll");
			Directory.CreateDirectory(Path.GetDirectoryName(assembly));
			File.Copy(typeof(MobileAdminInstaller).Assembly.Location, assembly);
			MobileAdminSettings settings = new MobileAdminSettings();
			// Every value the migration writes, kept and put back afterwards.
			string[] names = { "Path", "Smtp", "ProxyURI", "ProxyUsername", "ProxyPassword", "SendErrors", "Port", "Website", "Serial", "ExpiryDate", "LicensedServers", "ServerVersion" };
			object[] saved = Array.ConvertAll(names, name => settings.GetRegValue(name, typeof(string)));
			try
			{
				// The migration keeps values already set, so these start empty.
				foreach (string name in names)
					settings.SetRegValue(name, null);
				OldMobileAdminSettings legacy = new OldMobileAdminSettings(home);
				legacy.SMTPServer = "smtp.example";
				legacy.ProxyURI = "http://proxy.example:8080/";

				Assert.Equal(0, EvdeTia.EvdeTia.Main(new string[] { assembly }));
				Assert.True(File.Exists(assembly + ".InstallState"));
				Assert.False(File.Exists(Path.Combine(home, "MobileAdmin.config")));
				Assert.Equal(home, settings.Path);
				Assert.Equal("smtp.example", settings.GetRegValue("Smtp", typeof(string)));
				Assert.Equal("http://proxy.example:8080/", settings.ProxyURI);

				Assert.Equal(0, EvdeTia.EvdeTia.Main(new string[] { "/u", assembly }));
				Assert.False(File.Exists(assembly + ".InstallState"));
				Assert.Contains("Uninstall Quamelor.MobileAdmin.MobileAdminInstaller", File.ReadAllText(assembly + ".InstallLog"));
			}
			finally
			{
				for (int i = 0; i < names.Length; i++)
					settings.SetRegValue(names[i], saved[i]);
				Directory.Delete(home, true);
			}
		}
	}
}
