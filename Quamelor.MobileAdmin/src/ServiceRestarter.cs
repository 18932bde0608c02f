using System;
using System.Threading;
using System.Management;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Stops a service if it is running, then starts it on a worker thread; Done and Success report
	/// the outcome.
	/// </summary>
	public class ServiceRestarter
	{
		private string serviceName;
		private WMIPage manager;
		private volatile bool success = false;
		private volatile bool done = false;
		// The service is polled every 3 seconds for as long as the callers wait at most (90 seconds).
		private const int MaxPolls = 30;
		public ServiceRestarter(string serviceName, WMIPage manager)
		{
			this.serviceName = serviceName;
			this.manager = manager;
		}

		public bool Success
		{
			get { return success; }
		}

		public bool Done
		{
			get { return done; }
		}

		public void AsyncRestartService()
		{
			Thread t = new Thread(new ThreadStart(Work));
			t.Start();
		}

		public void RestartService(TimeSpan waitTime)
		{
			Thread t = new Thread(new ThreadStart(Work));
			t.Start();
			// Join returns after waitTime even if the worker is still running, so callers must
			// check Done before relying on Success.
			t.Join(waitTime);
		}

		private void Work()
		{
			try
			{
				// A service that is not found leaves Success false, and Done is still set by
				// finally.
				ManagementObject service = manager.GetManagementObject("select * from Win32_Service where Name = '"+ServiceManager.EscapeWql(this.serviceName)+"'");
				if (service != null)
				{
					bool started = (bool) service["Started"];

					if (started)
					{
						// Stop Service
						if ((uint) service.InvokeMethod("StopService",null) == 0)
						{
							Thread.Sleep(3000);
							started = (bool) service["Started"];
							// A service still running after the last poll is then refused the start.
							for (int polls = 0; started && polls < MaxPolls; polls++)
							{
								Thread.Sleep(3000);
								service = manager.GetManagementObject("select * from Win32_Service where Name = '"+ServiceManager.EscapeWql(this.serviceName)+"'");
								started = (bool) service["Started"];
							}
						}
						else
						{
							return;
						}
					}
                    // Start Service
					if ((uint) service.InvokeMethod("StartService",null) == 0)
					{
						Thread.Sleep(3000);
						started = (bool) service["Started"];
						// Success is set only after the re-fetched object reports Started within
						// the polls.
						for (int polls = 0; !started && polls < MaxPolls; polls++)
						{
							Thread.Sleep(3000);
							service = manager.GetManagementObject("select * from Win32_Service where Name = '"+ServiceManager.EscapeWql(this.serviceName)+"'");
							started = (bool) service["Started"];
						}
						success = started;
						return;
					}
				}
			}
			catch (Exception)
			{
				// Success stays false when a query or method call fails.
			}
			finally
			{
				done = true;
			}

		}}
}
