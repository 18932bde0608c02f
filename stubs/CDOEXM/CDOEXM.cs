// Stand-in for the Exchange CDOEXM interop library: the mailbox and recipient interfaces ActiveDirectory.cs casts a
// directory entry's ADSI object to. On Mono, DirectoryEntry.NativeObject throws, so no object reaches them.
namespace CDOEXM
{
	public interface IMailboxStore
	{
		void CreateMailbox(string homeMDBUrl);
		void DeleteMailbox();
		void MoveMailbox(string homeMDBUrl);
	}

	public interface IMailRecipient
	{
		void MailEnable(string targetMailAddress);
		void MailDisable();
	}
}
