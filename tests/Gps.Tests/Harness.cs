using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Gps.Tests
{
	/// <summary>
	/// Starts the stand-ins (GPS device, tracking server) as processes, pumps the WinForms loop
	/// while waiting, and reaches non-public members the way the program's own buttons do.
	/// </summary>
	static class Harness
	{
		public const string Key = "YOUR-GPS-SDK-LICENSE-KEY";	// the key text telnorio itself passes
		public static readonly string Dir = Path.GetDirectoryName(typeof(Harness).Assembly.Location);
		public static readonly List<string> Dialogs = new List<string>();

		public static Process Mono(string exe, string args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + args);
			info.UseShellExecute = false;
			info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
			return Process.Start(info);
		}

		/// <summary>
		/// The stand-in device feeding the shared track file, ten track seconds a second, on port.
		/// </summary>
		public static Process Device(string port)
		{
			string link = Path.Combine(Path.GetTempPath(), "gps-test-" + port);
			Process device = Mono("GpsDevice.exe", "\"" + Path.Combine(Dir, "track.nmea") + "\" \"" + link + "\" 100");
			device.StandardOutput.ReadLine();
			Environment.SetEnvironmentVariable("GPS_" + port, link);
			return device;
		}

		public static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public static bool Pump(Func<bool> done, int milliseconds = 15000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return done();
		}

		static MemberInfo Member(Type type, string name)
		{
			for (; type != null; type = type.BaseType)
			{
				MemberInfo[] found = type.GetMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
				if (found.Length > 0)
					return found[0];
			}
			throw new MissingMemberException(name);
		}

		public static object Get(object o, string name)
		{
			MemberInfo m = Member(o.GetType(), name);
			return m is FieldInfo ? ((FieldInfo)m).GetValue(o) : ((PropertyInfo)m).GetValue(o);
		}

		public static object Call(object o, string name, params object[] args)
		{
			try { return ((MethodInfo)Member(o.GetType(), name)).Invoke(o, args); }
			catch (TargetInvocationException e) { throw e.InnerException; }
		}

		/// <summary>
		/// Answers every modal dialog (message boxes) with the given result, noting its caption.
		/// </summary>
		public static System.Windows.Forms.Timer Answer(DialogResult result)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 200;
			timer.Tick += delegate
			{
				foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
					if (f.Modal)
					{
						Dialogs.Add(f.Text);
						f.DialogResult = result;
					}
			};
			timer.Start();
			return timer;
		}
	}

	/// <summary>
	/// The tracking server stand-in: what it records, and commands to it.
	/// </summary>
	sealed class Server : IDisposable
	{
		public readonly int Port = Harness.FreePort();
		readonly List<string> lines = new List<string>();
		readonly Process process;

		public Server()
		{
			process = Harness.Mono("TrackingServer.exe", Port.ToString());
			process.OutputDataReceived += (s, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
			process.BeginOutputReadLine();
			Wait("listening");
		}

		public int Count(string text)
		{
			lock (lines)
				return lines.FindAll(l => l.Contains(text)).Count;
		}

		public bool Wait(string text, int count = 1)
		{
			return Harness.Pump(() => Count(text) >= count);
		}

		public void Send(string command)
		{
			process.StandardInput.WriteLine(command);
			process.StandardInput.Flush();
		}

		public void Dispose()
		{
			process.Kill();
		}
	}
}
