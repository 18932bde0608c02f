using System;
using System.Timers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using Quamelor;
using Quamelor.SharedMemory;
using Quamelor.MobileAdmin;

namespace MobileAdminWorkProcess
{
	public class MobileAdminWorkProcess
	{
		private const uint SEM_FAILCRITICALERRORS =     0x0001;
		//suppresses Windows GP error dialog box
		private const uint SEM_NOGPFAULTERRORBOX =      0x0002;
		private const uint SEM_NOALIGNMENTFAULTEXCEPT = 0x0004;
		//suppresses Windows file open error dialog box
		private const uint SEM_NOOPENFILEERRORBOX =     0x8000;

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetCommandLine(); 

		[DllImport("kernel32.dll")]
		private static extern uint SetErrorMode(uint uMode);

		private static void LogAudit(int level, string message, params object[] args)
		{
			AuditLog.LogEvent(level, "WorkProcess", message, args);
		}

		[Conditional("DEBUG")]
		private static void LaunchDebugger()
		{
			MobileAdminSettings settings = new MobileAdminSettings();

			if (settings.GetValue("EnableDebugger", typeof(string)) != null)
			{
                // Launch the Visual Studio debugger on Windows
                if (!Debugger.IsAttached)
                {
				Debugger.Launch();
				}
			}
		}

		[STAThread]
		public static void Main(string[] args)
		{
			// Start overall request processing watcher
			System.Timers.Timer	timer = new System.Timers.Timer((MobileAdminSettings.Instance.RequestTimeout + 120) * 1000);

			// Fires once: the process gets a single deadline of RequestTimeout plus 120 seconds,
			// e.g. a 60 second timeout ends the process after 180000 ms.
			timer.AutoReset = false;
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
			timer.Start();

			string	cmdLine = null;
			int		pid = 0;

			try
			{
				MobileAdminSettings	settings = new MobileAdminSettings();
				String				pageTypeName, pageHandlerTypeName, physicalPath, queryString, siteRoot;
				Segment				segment;
				HttpRequestWrapper	httpRequest;

				// Get the command arguments, the last one is the unique id of the segment
				cmdLine = Environment.CommandLine.Trim();
				// The segment id is the last space-separated token; with no space the whole
				// trimmed command line is used as the id.
				if (cmdLine.LastIndexOf(" ") > 0)
					cmdLine = cmdLine.Substring(cmdLine.LastIndexOf(" ") +1);

				pageTypeName = null;
				queryString = null;

				physicalPath = null;
				siteRoot = null;

				pid = Process.GetCurrentProcess().Id;
				LogAudit(5, "WorkProcess PID: {0} started.", pid);

				// The server must already have created this segment; this process only opens it.
				segment = new Segment(cmdLine, SharedMemoryCreationFlag.OpenExisting);

				try
				{
					// The five values must be read in the same order the server wrote them, before
					// the raw request data.
					pageHandlerTypeName	= segment.GetData();
					pageTypeName		= segment.GetData();
					physicalPath		= segment.GetData();
					queryString			= segment.GetData();
					siteRoot			= segment.GetData();

					// A single backslash stands for an empty query string, and then the site root
					// is cleared too.
					if (queryString == "\\")
					{
						queryString			= "";
						siteRoot			= "";
					}

					httpRequest = HttpRequestWrapper.Deserialize(segment.GetRawData());

					// Check for a test URL
					if (httpRequest.RawUrl == "TEST://")
					{
						// The test reply always has four fixed values, sent after a fixed 5 second
						// delay.
						Thread.Sleep(5000);

						segment.SetData("[SUCCESS]");
						segment.SetData("1");
						segment.SetData("");
						segment.SetData("");
					}
					else
					{
						string				exception = null;
						HttpResponseWrapper	handlerResponse = null;
	
						try
						{
							BasePage handlerInstance = (BasePage)AppDomain.CurrentDomain.CreateInstanceAndUnwrap(pageHandlerTypeName, pageTypeName);

							LogAudit(5, "WorkProcess PID: {0}, pageTypeName: {2} .", pid, pageHandlerTypeName, pageTypeName);

							handlerResponse = handlerInstance.ExecuteWorkProcessRequest(physicalPath, queryString, siteRoot, httpRequest);
						}
						catch (WMIPageException e)
						{
							// Not a page for the work process: there is no page to send, so the server gets the failure
							exception = e.ToString();
						}
						catch (Exception e)
						{
							// Must trap off possible exceptions, so send them back to the client
							LogAudit(1, @"[PID: {0}] Exception processing request: {1}", pid, e);
							exception = e.ToString();
						}

						// Send the page to the client
						if (exception == null)
						{
							segment.SetData("[SUCCESS]");
							// The status marker goes first and is signalled on its own, so the
							// server can read it before the page or error text.
							segment.SignalInitialWrite();
							segment.SetData(handlerResponse.Serialize());
						}
						else
						{
							segment.SetData("[FAILURE]");
							segment.SignalInitialWrite();
							segment.SetData(exception);
						}
					}
				}
				catch (SemaphoreTimeoutException)
				{
					LogAudit(1, "Work process timed out waiting for communication from server");
				}
				catch (Exception e)
				{
					LogAudit(0, "[PID: {1} Name: {2}] Exception communicating with server: {0}", e, pid, cmdLine);
				}
				finally
				{
					segment.Dispose();
				}
			}
			catch (Exception e)
			{
				LogAudit(0, "[PID: {1}] Generic exception running work process: {0}", e.ToString(), pid);	
			}
			finally
			{
				// Runs last, so a fault while the process shuts down raises no Windows dialog that
				// would wait for input. Only Windows has kernel32.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX);
			}
		}

		private static void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				// Runs on a timer thread and ends the whole process with exit code 0, whatever
				// Main is doing at that moment.
				Environment.Exit(0);
			}
			catch
			{
			}
		}
	}
}
