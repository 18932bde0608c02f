/*
 * Stand-in for OpenNETCF's thread class, with the members telnorio calls, over a background
 * System.Threading.Thread, so a worker never keeps the program alive after its window closes.
 */
using System.Threading;

namespace OpenNETCF.Threading
{
	public class ThreadEx
	{
		private Thread pThread;

		public ThreadEx(ThreadStart start)
		{
			pThread = new Thread(start);
			pThread.IsBackground = true;
		}

		public bool IsAlive
		{
			get { return pThread.IsAlive; }
		}

		public void Start()
		{
			pThread.Start();
		}

		public bool Join(int millisecondsTimeout)
		{
			return pThread.Join(millisecondsTimeout);
		}

		public void Abort()
		{
			pThread.Abort();
		}

		public static void Sleep(int millisecondsTimeout)
		{
			Thread.Sleep(millisecondsTimeout);
		}
	}
}
