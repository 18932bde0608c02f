/*
 * Stand-in for a GPS device on a serial port, which can't be had here. It opens a pseudo-terminal,
 * links the terminal's device at the given path and writes the NMEA sentences of a track file to
 * it: one second of the track (the lines from one $GPRMC up to the next) per interval, looping
 * over the file. Sentences no reader took by the next interval are dropped, as a real device's
 * would be. The GPS library reads that path when the setting GPS_COMn names it.
 * Usage: mono GpsDevice.exe TRACKFILE PATH [INTERVAL_MS]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GpsDevice
{
	public static class Program
	{
		private const int O_RDWR = 2;
		private const int O_NOCTTY = 0x100;
		private const int TCSANOW = 0;
		private const int TCIFLUSH = 0;

		[DllImport("libc", SetLastError = true)]
		private static extern int posix_openpt(int flags);
		[DllImport("libc", SetLastError = true)]
		private static extern int grantpt(int fd);
		[DllImport("libc", SetLastError = true)]
		private static extern int unlockpt(int fd);
		[DllImport("libc")]
		private static extern IntPtr ptsname(int fd);
		[DllImport("libc", SetLastError = true)]
		private static extern int open(string path, int flags);
		[DllImport("libc", SetLastError = true)]
		private static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc")]
		private static extern void cfmakeraw(byte[] termios);
		[DllImport("libc", SetLastError = true)]
		private static extern int tcsetattr(int fd, int action, byte[] termios);
		[DllImport("libc", SetLastError = true)]
		private static extern int tcflush(int fd, int queue);
		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc", SetLastError = true)]
		private static extern int symlink(string target, string link);
		[DllImport("libc")]
		private static extern int unlink(string path);

		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: GpsDevice.exe TRACKFILE PATH [INTERVAL_MS]");
				return 2;
			}
			List<string> seconds = new List<string>();
			foreach (string line in File.ReadAllLines(args[0]))
			{
				if (line.StartsWith("$GPRMC") || seconds.Count == 0)
				{
					seconds.Add("");
				}
				seconds[seconds.Count - 1] += line.Trim() + "\r\n";
			}
			int interval = args.Length > 2 ? int.Parse(args[2]) : 1000;

			int master = posix_openpt(O_RDWR | O_NOCTTY);
			if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
			{
				Console.Error.WriteLine("no pseudo-terminal: error " + Marshal.GetLastWin32Error());
				return 1;
			}
			string terminal = Marshal.PtrToStringAnsi(ptsname(master));
			// Holding the terminal open keeps it alive between readers; raw mode passes the bytes
			// unchanged.
			int slave = open(terminal, O_RDWR | O_NOCTTY);
			byte[] termios = new byte[256];
			tcgetattr(slave, termios);
			cfmakeraw(termios);
			tcsetattr(slave, TCSANOW, termios);
			unlink(args[1]);
			if (symlink(terminal, args[1]) != 0)
			{
				Console.Error.WriteLine("cannot link " + args[1] + ": error " + Marshal.GetLastWin32Error());
				return 1;
			}
			Console.WriteLine(args[1] + " -> " + terminal);
			for (int i = 0; ; i = (i + 1) % seconds.Count)
			{
				tcflush(slave, TCIFLUSH);
				byte[] bytes = Encoding.ASCII.GetBytes(seconds[i]);
				write(master, bytes, (IntPtr)bytes.Length);
				Thread.Sleep(interval);
			}
		}
	}
}
