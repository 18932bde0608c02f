// Stand-in for Microsoft.Win32.Security (SecurityDescriptor, Dacl, Ace, Sid, Sids and their enums).
// A folder's descriptor is read from and written to its Unix mode: the Users group is "others",
// so the access allowed to Users becomes the others' read/write/execute bits. A registry key's
// descriptor has no such place here and is kept in memory per key handle.
using System;
using System.Collections;
using Mono.Unix;

namespace Microsoft.Win32.Security
{
	public enum AceType { Allow, Deny }

	[Flags]
	public enum AccessType : uint
	{
		StandardRightsRequired = 0x000F0000,
		GenericAll = 0x10000000,
		GenericExecute = 0x20000000,
		GenericWrite = 0x40000000,
		GenericRead = 0x80000000
	}

	[Flags]
	public enum AceFlags { ObjectInherit = 0x1, ContainerInherit = 0x2 }

	[Flags]
	public enum SECURITY_INFORMATION { DaclSecurityInformation = 0x4 }

	public enum REG_PREDEFINED : uint { REG_HKEY_LOCAL_MACHINE = 0x80000002 }

	public class Sid
	{
		private string name;

		public Sid(string name)
		{
			this.name = name;
		}

		public override bool Equals(object obj)
		{
			return obj is Sid && ((Sid)obj).name == name;
		}

		public override int GetHashCode()
		{
			return name.GetHashCode();
		}
	}

	public class Sids
	{
		public static readonly Sid Users = new Sid("S-1-5-32-545");
	}

	public class Ace
	{
		public Sid Sid;
		public AceType Type;
		public AccessType AccessType;
		public AceFlags Flags;
	}

	public class AceAccessAllowed : Ace
	{
		public AceAccessAllowed(Sid sid, AccessType accessType, AceFlags flags)
		{
			Sid = sid;
			Type = AceType.Allow;
			AccessType = accessType;
			Flags = flags;
		}
	}

	public class Dacl : IEnumerable
	{
		private ArrayList aces = new ArrayList();

		public void AddAce(Ace ace)
		{
			aces.Add(ace);
		}

		public void RemoveAces(Sid sid)
		{
			for (int i = aces.Count - 1; i >= 0; i--)
				if (((Ace)aces[i]).Sid.Equals(sid))
					aces.RemoveAt(i);
		}

		public IEnumerator GetEnumerator()
		{
			return aces.GetEnumerator();
		}
	}

	public class SecurityDescriptor
	{
		private static Hashtable registryKeys = new Hashtable();

		public Dacl Dacl = new Dacl();

		public static SecurityDescriptor GetFileSecurity(string path)
		{
			FileAccessPermissions mode = UnixFileSystemInfo.GetFileSystemEntry(path).FileAccessPermissions;
			SecurityDescriptor descriptor = new SecurityDescriptor();
			AccessType access = 0;
			if ((mode & FileAccessPermissions.OtherReadWriteExecute) == FileAccessPermissions.OtherReadWriteExecute)
				access = AccessType.GenericAll;
			else
			{
				if ((mode & FileAccessPermissions.OtherRead) != 0) access |= AccessType.GenericRead;
				if ((mode & FileAccessPermissions.OtherWrite) != 0) access |= AccessType.GenericWrite;
				if ((mode & FileAccessPermissions.OtherExecute) != 0) access |= AccessType.GenericExecute;
			}
			if (access != 0)
				descriptor.Dacl.AddAce(new AceAccessAllowed(Sids.Users, access, AceFlags.ObjectInherit | AceFlags.ContainerInherit));
			return descriptor;
		}

		public void SetFileSecurity(string path, SECURITY_INFORMATION info)
		{
			AccessType access = 0;
			foreach (Ace ace in Dacl)
				if (ace.Sid.Equals(Sids.Users) && ace.Type == AceType.Allow)
					access |= ace.AccessType;
			UnixFileSystemInfo entry = UnixFileSystemInfo.GetFileSystemEntry(path);
			FileAccessPermissions mode = entry.FileAccessPermissions & ~FileAccessPermissions.OtherReadWriteExecute;
			if ((access & (AccessType.GenericAll | AccessType.GenericRead)) != 0) mode |= FileAccessPermissions.OtherRead;
			if ((access & (AccessType.GenericAll | AccessType.GenericWrite)) != 0) mode |= FileAccessPermissions.OtherWrite;
			if ((access & (AccessType.GenericAll | AccessType.GenericExecute)) != 0) mode |= FileAccessPermissions.OtherExecute;
			entry.FileAccessPermissions = mode;
		}

		public static SecurityDescriptor GetRegistryKeySecurity(IntPtr handle, SECURITY_INFORMATION info)
		{
			lock (registryKeys)
			{
				if (registryKeys[handle] == null)
					registryKeys[handle] = new SecurityDescriptor();
				return (SecurityDescriptor)registryKeys[handle];
			}
		}

		public void SetRegistryKeySecurity(IntPtr handle, SECURITY_INFORMATION info)
		{
			lock (registryKeys)
				registryKeys[handle] = this;
		}
	}
}
