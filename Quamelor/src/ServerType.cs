namespace Quamelor
{
	/// <summary>
	/// The roles that ServerTester detects, as bits of ManagedServerInfo.ServerType.
	/// </summary>
	public class ServerType
	{
		public const int WINDOWS = ManagedServerInfo.TYPE_WMI;
		public const int BES = ManagedServerInfo.TYPE_BES;
		public const int DIRECTORY_CLIENT = ManagedServerInfo.TYPE_WINNT;
		public const int DATABASE_MSSQL = ManagedServerInfo.TYPE_SQL_SERVER;
		public const int DATABASE_DOMINO = ManagedServerInfo.TYPE_DOMINO;
		public const int BES_DOMINO = ManagedServerInfo.TYPE_DOMINO_BES;
		public const int DIRECTORY_NOVELL = ManagedServerInfo.TYPE_NOVELL;
		public const int ACTIVE_DIRECTORY = ManagedServerInfo.TYPE_ACTIVE_DIRECTORY;
		public const int DIRECTORY_SERVER = ManagedServerInfo.TYPE_ACTIVE_DIRECTORY;
		public const int TERMSERV = ManagedServerInfo.TYPE_TERMINAL_SERVER;
		public const int ACEVIEW = ManagedServerInfo.TYPE_ACE_SERVER;
		public const int IIS = ManagedServerInfo.TYPE_IIS;
		public const int CLUSTER_NT = ManagedServerInfo.TYPE_CLUSTER_SERVER;
		public const int MAIL_EXCHANGE = ManagedServerInfo.TYPE_EXCHANGE;
		public const int DNS = ManagedServerInfo.TYPE_DNS;
		public const int DHCP = ManagedServerInfo.TYPE_DHCP;
		public const int RAS = ManagedServerInfo.TYPE_DIALUP;
		public const int DATABASE_ORACLE = ManagedServerInfo.TYPE_ORACLE;
		public const int CITRIX_ICA = ManagedServerInfo.TYPE_CITRIX;
		public const int BACKUP_EXEC = ManagedServerInfo.TYPE_BACKUPEXEC;
		public const int ILO = ManagedServerInfo.TYPE_ILO;
		public const int VMWARE = ManagedServerInfo.TYPE_VMWARE;
	}
}
