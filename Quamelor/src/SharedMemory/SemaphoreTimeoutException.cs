using System;

namespace Quamelor.SharedMemory
{
	/// <summary>
	/// Thrown when a Segment waits longer than its timeout for the other process.
	/// </summary>
	public class SemaphoreTimeoutException : Exception
	{
		public SemaphoreTimeoutException()
		{
		}

		public SemaphoreTimeoutException(string message) : base(message)
		{
		}
	}
}
