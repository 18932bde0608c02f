using System;

namespace Quamelor.SharedMemory
{
	/// <summary>
	/// How a Segment is opened: the server creates it, the work process opens the existing one.
	/// </summary>
	public enum SharedMemoryCreationFlag
	{
		OpenOrCreate,
		OpenExisting
	}
}
