// Stand-in for the activedsnet ADSI interop types ActiveDirectory.cs calls (users, large integers, security
// descriptors, ACLs, containers). On Mono, DirectoryEntry.NativeObject and Invoke throw, so no ADSI object reaches
// these interfaces; the two classes the page creates itself hold their values.
namespace activedsnet
{
	public interface IADs
	{
		string Name { get; }
		string ADsPath { get; }
	}

	public interface IADsUser : IADs
	{
		bool AccountDisabled { get; set; }
		bool IsAccountLocked { get; set; }
		System.DateTime AccountExpirationDate { get; set; }
	}

	public interface IADsContainer : IADs
	{
		object MoveHere(string sourceName, string newName);
	}

	public interface LargeInteger
	{
		int HighPart { get; set; }
		int LowPart { get; set; }
	}

	public class LargeIntegerClass : LargeInteger
	{
		public int HighPart { get; set; }
		public int LowPart { get; set; }
	}

	public interface IADsSecurityDescriptor
	{
		object DiscretionaryAcl { get; set; }
	}

	public interface IADsAccessControlList : System.Collections.IEnumerable
	{
		void AddAce(object ace);
		void RemoveAce(object ace);
	}

	public interface IADsAccessControlEntry
	{
		string Trustee { get; set; }
		int AceType { get; set; }
		string ObjectType { get; set; }
		int AceFlags { get; set; }
		int Flags { get; set; }
		int AccessMask { get; set; }
	}

	public class AccessControlEntryClass : IADsAccessControlEntry
	{
		public string Trustee { get; set; }
		public int AceType { get; set; }
		public string ObjectType { get; set; }
		public int AceFlags { get; set; }
		public int Flags { get; set; }
		public int AccessMask { get; set; }
	}
}
