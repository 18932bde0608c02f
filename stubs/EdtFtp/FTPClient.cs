// Stand-in for the edtFTPnet library (com.enterprisedt.net.ftp), which no package registry serves: FTPThreading
// only holds an FTPClient and calls none of its members.
namespace com.enterprisedt.net.ftp
{
	public class FTPClient
	{
	}
}
