// Stand-in for the ActiveDs (ADSI) COM interop library: only the interfaces and members the project calls. ADSI's
// WinNT:// provider is not here (Mono's DirectoryServices speaks LDAP only), so nothing hands out these objects.
namespace ActiveDs
{
	public interface IADsService
	{
		string Path { get; }
	}
}

namespace ActiveDs
{
	public interface IADs
	{
		string Name { get; }
		string ADsPath { get; }
		object Get(string name);
		void Put(string name, object value);
	}

	public interface IADsUser : IADs
	{
		bool AccountDisabled { get; set; }
		bool IsAccountLocked { get; set; }
	}

	public interface IADsGroup : IADs
	{
	}

	public interface IADsMembers : System.Collections.IEnumerable
	{
	}

	public enum ADS_ACETYPE_ENUM
	{
		ADS_ACETYPE_ACCESS_DENIED_OBJECT = 0x6
	}

	public enum ADS_FLAGTYPE_ENUM
	{
		ADS_FLAG_OBJECT_TYPE_PRESENT = 0x1
	}

	public enum ADS_RIGHTS_ENUM
	{
		ADS_RIGHT_DS_CONTROL_ACCESS = 0x100
	}

	public enum ADS_USER_FLAG
	{
		ADS_UF_ACCOUNTDISABLE = 0x2,
		ADS_UF_PASSWD_CANT_CHANGE = 0x40,
		ADS_UF_DONT_EXPIRE_PASSWD = 0x10000
	}
}
