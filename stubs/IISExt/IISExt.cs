// Stand-in for the IISExt COM interop library (the IIS metabase's IIsComputer object): only the members that
// IISManager calls. The IIS:// ADSI provider that hands out this object is not here (Mono's DirectoryServices speaks
// LDAP only), so nothing implements it.
namespace IISExt
{
	public interface IISComputer
	{
		void EnumBackups(string backupLocation, int index, out object version, out object location, out object dateTime);
		void DeleteBackup(string location, int version);
		void Backup(string location, int version, int flags);
	}
}
