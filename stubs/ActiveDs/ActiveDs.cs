// Stand-in for the ActiveDs (ADSI) COM interop library: only the interfaces and members the project calls. ADSI's
// WinNT:// provider is not here (Mono's DirectoryServices speaks LDAP only), so nothing hands out these objects.
namespace ActiveDs
{
	public interface IADsService
	{
		string Path { get; }
	}
}
