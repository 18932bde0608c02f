using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Quamelor
{
	/// <summary>
	/// The server's settings, kept as values of the registry key
	/// HKLM\SOFTWARE\Quamelor Mobile\Mobile Admin. Values are stored as text; secrets and the
	/// registration information are encrypted with the settings scheme of OldMobileAdminSettings.
	/// </summary>
	public class MobileAdminSettings
	{
		public const string RegistryKey = @"SOFTWARE\Quamelor Mobile\Mobile Admin";

		/// <summary>
		/// Audit log levels; AuditLog writes an entry when its level is at most LogLevel.
		/// </summary>
		public class LogLevelEnum
		{
			public const int Error = 1;
			public const int Warning = 2;
			public const int Verbose = 4;
			public const int Debug = 5;
		}

		static MobileAdminSettings instance = new MobileAdminSettings();

		public static MobileAdminSettings Instance
		{
			get { return instance; }
		}

		public static byte[] GetBase64DecodedValue(byte[] encodedValue)
		{
			return OldMobileAdminSettings.GetBase64DecodedValue(encodedValue);
		}

		public static byte[] GetBase64EncodedValue(byte[] value)
		{
			return OldMobileAdminSettings.GetBase64EncodedValue(value);
		}

		/// <summary>
		/// Returns the value converted to type, or null when it is missing or does not convert.
		/// </summary>
		public object GetRegValue(string name, Type type)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey))
			{
				object value = (key == null) ? null : key.GetValue(name);
				try
				{
					return (value == null) ? null : Convert.ChangeType(value.ToString(), type);
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		public object GetValue(string name, Type type)
		{
			return GetRegValue(name, type);
		}

		public void SetRegValue(string name, object value)
		{
			SetRegValue(name, value, true);
		}

		/// <summary>
		/// A null value deletes the value. Without overwrite an existing value is kept.
		/// </summary>
		public void SetRegValue(string name, object value, bool overwrite)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKey))
			{
				if (!overwrite && key.GetValue(name) != null)
					return;
				if (value == null)
					key.DeleteValue(name, false);
				else
					key.SetValue(name, value.ToString());
			}
		}

		public void SetRegValueEncrypted(string name, string value, bool overwrite)
		{
			SetRegValue(name, (value == null) ? null : ServerSettingsImpl.Encode(value), overwrite);
		}

		string GetRegValueDecrypted(string name)
		{
			try
			{
				return ServerSettingsImpl.Decode((string)GetRegValue(name, typeof(string)), System.Security.Cryptography.PaddingMode.PKCS7);
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				return null;
			}
		}

		public bool GetRegBoolValue(string name, bool defaultValue)
		{
			object value = GetRegValue(name, typeof(bool));
			return (value == null) ? defaultValue : (bool)value;
		}

		public void SetRegBoolValue(string name, bool value)
		{
			SetRegValue(name, value);
		}

		int GetRegIntValue(string name, int defaultValue)
		{
			object value = GetRegValue(name, typeof(int));
			return (value == null) ? defaultValue : (int)value;
		}

		string GetRegString(string name, string defaultValue)
		{
			return (string)GetRegValue(name, typeof(string)) ?? defaultValue;
		}

		public void SetRegistrationInfo(DateTime expiryDate, int licensedServers, string serverVersion)
		{
			SetRegValueEncrypted("ExpiryDate", expiryDate.ToString("o"), true);
			SetRegValueEncrypted("LicensedServers", licensedServers.ToString(), true);
			SetRegValue("ServerVersion", serverVersion);
		}

		public DateTime ExpiryDate
		{
			get
			{
				DateTime date;
				return DateTime.TryParse(GetRegValueDecrypted("ExpiryDate"), null, System.Globalization.DateTimeStyles.RoundtripKind, out date) ? date : DateTime.MinValue;
			}
		}

		/// <summary>
		/// At least one.
		/// </summary>
		public int LicensedServers
		{
			get
			{
				int servers;
				return (int.TryParse(GetRegValueDecrypted("LicensedServers"), out servers) && servers > 1) ? servers : 1;
			}
		}

		public string ServerVersion { get { return GetRegString("ServerVersion", typeof(MobileAdminSettings).Assembly.GetName().Version.ToString(3)); } }

		/// <summary>
		/// The install folder, which holds web.config, Services.config, Devices.config, logs and bin.
		/// </summary>
		public string Path
		{
			get { return GetRegString("Path", null); }
			set { SetRegValue("Path", value); }
		}

		public string Serial
		{
			get { return GetRegString("Serial", null); }
			set { SetRegValue("Serial", value); }
		}

		public string Website { get { return GetRegString("Website", null); } }
		public int MobileAdminPort { get { return GetRegIntValue("Port", 80); } }

		/// <summary>
		/// 0 serves http, any other value https.
		/// </summary>
		public int SSLType { get { return GetRegIntValue("SSLType", 0); } }

		public int LogLevel
		{
			get { return GetRegIntValue("LogLevel", 0); }
			set { SetRegValue("LogLevel", value); }
		}

		public bool SendErrors { get { return GetRegBoolValue("SendErrors", true); } }

		public string ProxyURI
		{
			get { return GetRegString("ProxyURI", null); }
			set { SetRegValue("ProxyURI", value); }
		}

		public string ProxyUsername
		{
			get { return GetRegString("ProxyUsername", null); }
			set { SetRegValue("ProxyUsername", value); }
		}

		public string ProxyPassword
		{
			get { return GetRegValueDecrypted("ProxyPassword"); }
			set { SetRegValueEncrypted("ProxyPassword", value, true); }
		}

		public bool SecurID
		{
			get { return GetRegBoolValue("SecurID", false); }
			set { SetRegBoolValue("SecurID", value); }
		}

		public bool DeviceBasedAuthentication
		{
			get { return GetRegBoolValue("DeviceBasedAuthentication", false); }
			set { SetRegBoolValue("DeviceBasedAuthentication", value); }
		}

		/// <summary>
		/// The base login module: "WIN", "LDAP", "MAPW" or "PWFILE".
		/// </summary>
		public string AuthenticationModule { get { return GetRegString("AuthenticationModule", "WIN"); } }

		/// <summary>
		/// Whether a user unknown to the server settings may log in and is then added.
		/// </summary>
		public bool AutoAddUsers { get { return GetRegBoolValue("AutoAddUsers", true); } }

		public IEnumerable<string> DefaultUserRights
		{
			get { return GetRegString("DefaultUserRights", "AddRemoveServers").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
		}

		public string DefaultWindowsUsername { get { return GetRegString("DefaultWindowsUsername", null); } }
		public string DefaultWindowsPassword { get { return GetRegValueDecrypted("DefaultWindowsPassword"); } }
		public string RADIUSServer { get { return GetRegString("RADIUSServer", null); } }
		public string RADIUSSharedSecret { get { return GetRegValueDecrypted("RADIUSSharedSecret"); } }

		/// <summary>
		/// Seconds after which the client is logged out; 0 never.
		/// </summary>
		public int AutoLogout { get { return GetRegIntValue("AutoLogout", 0); } }

		/// <summary>
		/// Seconds a page request may run in the work process.
		/// </summary>
		public int RequestTimeout { get { return GetRegIntValue("RequestTimeout", 300); } }

		/// <summary>
		/// Seconds a command run on a managed server may take.
		/// </summary>
		public int CommandTimeOut { get { return GetRegIntValue("CommandTimeOut", 60); } }

		/// <summary>
		/// The ports an Oracle listener is looked for on, the first being the default.
		/// </summary>
		public int[] OraclePorts
		{
			get { return Array.ConvertAll(GetRegString("OraclePorts", "1521").Split(','), int.Parse); }
		}

		/// <summary>
		/// Text that a supported VMware authentication daemon greets with.
		/// </summary>
		public string VMwaredPrompt { get { return GetRegString("VMwaredPrompt", "VMware Authentication Daemon"); } }

		/// <summary>
		/// The folder of BESUserAdminClient.exe.
		/// </summary>
		public string BrkPath { get { return GetRegString("LocalBRKPath", null); } }

		public string BESSNMPCommunityName { get { return GetRegString("BESSNMPCommunityName", "public"); } }

		/// <summary>
		/// "yes" to read BES user data over SNMP.
		/// </summary>
		public string BESUseSNMP { get { return GetRegString("BESUseSNMP", "no"); } }

		/// <summary>
		/// The share on a managed server that programs are copied to, in lower case.
		/// </summary>
		public string AdminShareName { get { return GetRegString("AdminShareName", "admin$"); } }

		/// <summary>
		/// Local folder for files handed to managed servers; null uses the home folder.
		/// </summary>
		public string AdminFolder { get { return GetRegString("AdminFolder", null); } }

		/// <summary>
		/// Local folder that holds the shares of managed servers as &lt;server&gt;/&lt;share&gt;, where no \\server\share path
		/// reaches them; null uses \\server\share.
		/// </summary>
		public string SharesFolder { get { return GetRegString("SharesFolder", null); } }

		/// <summary>
		/// "host[,port]" that managed servers' SQL Server instances are reached at in place of the server's name (a
		/// stand-in on this machine); null uses the server's name.
		/// </summary>
		public string SQLServerAddress { get { return GetRegString("SQLServerAddress", null); } }

		public int LdapSearchTimeLimit { get { return GetRegIntValue("LdapSearchTimeLimit", 10000); } }
		public int LdapSearchMaxResults { get { return GetRegIntValue("LdapSearchMaxResults", 1000); } }
	}
}
