/*
 * Probes one serial port for a GPS receiver, using the static settings, flags and events of
 * DeviceSettingsDetector. Start makes a single attempt at 4800 baud through GetDeviceType.
 * GetDeviceType configures this instance's Receiver, starts it, and polls until data arrives, the
 * per-attempt timeout passes, or detection is cancelled or already satisfied. A port that produced
 * data is added to the detector's results and cached in its registry key. Every exit from Start
 * disposes the receiver and clears IsAlive.
 */
using System;
using System.Threading;

namespace FenbeRex.Gps
{
	internal class TimerState
	{
		public System.Threading.Timer Timer;

		public TimerState()
		{
		}

		public TimerState(System.Threading.Timer timer)
		{
			Timer = timer;
		}
	}

	internal class DeviceDetectionThread
	{
		internal delegate bool WaitDelegate(int millisecondsTimeout);

		private Receiver Gps = new Receiver();
		private ComPort pComPort;
		private int pMillisecondsTimeoutPerAttempt;
		private bool pIsAlive = false;

		public DeviceDetectionThread(ComPort comPort, int millisecondsTimeout)
		{
			pComPort = comPort;
			pMillisecondsTimeoutPerAttempt = millisecondsTimeout;
		}

		~DeviceDetectionThread()
		{
			if (Gps != null)
			{
				Gps.Dispose();
			}
		}

		/// <summary>
		/// Setting the static cancel flag stops every probe, not just this port's, until Detect
		/// clears it for a new detection.
		/// </summary>
		public void Stop()
		{
			DeviceSettingsDetector.IsCancelInProgress = true;
			Gps.Stop();
			Gps.Dispose();
		}

		public bool IsAlive
		{
			get { return pIsAlive; }
		}

		public ComPort ComPort
		{
			get { return pComPort; }
		}

		public int MillisecondsTimeoutPerAttempt
		{
			get { return pMillisecondsTimeoutPerAttempt; }
		}

		public void Start()
		{
			try
			{
				if (DeviceSettingsDetector.IsCancelInProgress)
				{
					return;
				}
				pIsAlive = true;
				// Only 4800 baud is tried, and the result only decides how Start returns, because
				// GetDeviceType has already recorded any device and raised its events.
				switch (GetDeviceType(ComPort, BaudRate.Baud4800))
				{
					case SerialDeviceType.NotDetected:
						break;
					case SerialDeviceType.GpsDevice:
						return;
					case SerialDeviceType.SerialDevice:
						return;
				}
			}
			catch (GpsException ex)
			{
				// A port that cannot be opened ends quietly, and the finally block still runs. Any
				// other GpsException, including one GetDeviceType rethrows, reaches the
				// ErrorOccurred event.
				if (ex.Message == "The serial port could not be opened.")
				{
					return;
				}
				DeviceSettingsDetector.OnErrorOccurred(ex);
			}
			catch (System.Exception ex)
			{
				DeviceSettingsDetector.OnErrorOccurred(new GpsException("Serial port connection failed due to an unusual error.  See InnerException property.", ex));
			}
            finally
            {
                Gps.Dispose();
                pIsAlive = false;
            }
		}

		/// <summary>
		/// Returns GpsDevice when the receiver stopped waiting for data before the deadline,
		/// SerialDevice when the port opened but stayed silent, and NotDetected when the attempt
		/// was cancelled, skipped or failed.
		/// </summary>
		private SerialDeviceType GetDeviceType(ComPort port, BaudRate baudRate)
		{
			if (DeviceSettingsDetector.IsCancelInProgress)
			{
				return SerialDeviceType.NotDetected;
			}
			// In first-device-only mode, a device found on an earlier port makes every later port
			// skip probing entirely.
			if ((DeviceSettingsDetector.PerformanceMode == DetectionPerformanceMode.DiscoverFirstDeviceOnly) && DeviceSettingsDetector.IsDeviceDiscovered)
			{
				return SerialDeviceType.NotDetected;
			}
			try
			{
				Gps.Reset();
				Gps.Device.Settings.ComPort = port;
				Gps.Device.Settings.BaudRate = baudRate;
				DeviceSettingsDetector.OnDeviceDetectionAttempted(Gps.Device.Settings);
				if (DeviceSettingsDetector.IsCancelInProgress)
				{
					DeviceSettingsDetector.OnDeviceDetectionAttemptFailed(Gps.Device.Settings);
					return SerialDeviceType.NotDetected;
				}
				Gps.Start();
				if (DeviceSettingsDetector.IsCancelInProgress)
				{
					Gps.Stop();
					DeviceSettingsDetector.OnDeviceDetectionAttemptFailed(Gps.Device.Settings);
					return SerialDeviceType.NotDetected;
				}
				// The deadline uses the detector's static per-attempt timeout. At the default 6000
				// ms the loop below polls about 120 times, 50 ms apart, and pumps Windows Forms
				// messages on each pass.
				System.DateTime dt = System.DateTime.Now.AddMilliseconds(DeviceSettingsDetector.MillisecondsTimeoutPerAttempt);
				while ((!DeviceSettingsDetector.IsCancelInProgress) && (!DeviceSettingsDetector.IsDeviceDiscovered) && (Gps.IsWaitingForData) && (dt.Subtract(System.DateTime.Now).TotalMilliseconds > 0))
				{
					System.Windows.Forms.Application.DoEvents();
					System.Threading.Thread.Sleep(50);
				}
				if (DeviceSettingsDetector.IsCancelInProgress)
				{
					Gps.Stop();
					DeviceSettingsDetector.OnDeviceDetectionAttemptFailed(Gps.Device.Settings);
					return SerialDeviceType.NotDetected;
				}
				// IsWaitingForData turning false is the only sign of a GPS device. The settings go
				// into Items and are written to the registry under the port's name before the
				// receiver is stopped.
				if (!Gps.IsWaitingForData)
				{
					DeviceSettingsDetector.AddItem(Gps.Device.Settings);
					DeviceSettingsDetector.DeviceSettingsKey.SetValue(port.ToString(), Gps.Device.Settings.ToString());
					Gps.Stop();
					return SerialDeviceType.GpsDevice;
				}
				Gps.Stop();
				DeviceSettingsDetector.OnDeviceDetectionAttemptFailed(Gps.Device.Settings);
				return SerialDeviceType.SerialDevice;
			}
			catch (GpsException ex)
			{
				if (ex.Message == "The serial port could not be opened.")
				{
					DeviceSettingsDetector.OnDeviceDetectionAttemptFailed(Gps.Device.Settings);
					Gps.Stop();
					// Port doesn't exist.
					return SerialDeviceType.NotDetected;
				}
				if (ex.Message == "Access is denied.")
				{
					DeviceSettingsDetector.OnErrorOccurred(ex);
					DeviceSettingsDetector.OnDeviceDetectionAttemptFailed(Gps.Device.Settings);
					Gps.Stop();
					// Port is just taken.
					return SerialDeviceType.NotDetected;
				}
				// This leaves the method, because the bare catch below does not see exceptions
				// thrown from a sibling catch, so Start reports it.
				throw ex;
			}
			catch
			{
				DeviceSettingsDetector.OnDeviceDetectionAttemptFailed(Gps.Device.Settings);
				return SerialDeviceType.NotDetected;
			} 
		}

		private bool BeginWaitForData(int millisecondsTimeout)
		{
			System.DateTime dt = System.DateTime.Now.AddMilliseconds(millisecondsTimeout);
			while ((!DeviceSettingsDetector.IsCancelInProgress) && (Gps.IsWaitingForData) && (dt.Subtract(System.DateTime.Now).TotalMilliseconds > 0) && ((DeviceSettingsDetector.PerformanceMode == DetectionPerformanceMode.DiscoverAllDevices) || ((DeviceSettingsDetector.PerformanceMode == DetectionPerformanceMode.DiscoverFirstDeviceOnly) && !DeviceSettingsDetector.IsDeviceDiscovered)))
			{
				System.Windows.Forms.Application.DoEvents();
				System.Threading.Thread.Sleep(100);
			}
			return !Gps.IsWaitingForData;
		}

        private bool WaitForData(int millisecondsTimeout)
		{
			try
			{
				// Runs BeginWaitForData on a thread-pool thread while this thread pumps messages.
				// EndInvoke blocks until that call finishes, then returns its result or rethrows
				// its exception.
				DeviceDetectionThread.WaitDelegate del = new DeviceDetectionThread.WaitDelegate(BeginWaitForData);
				IAsyncResult result = del.BeginInvoke(millisecondsTimeout, null, null);
				while ((!result.IsCompleted) && (!DeviceSettingsDetector.IsCancelInProgress) && ((DeviceSettingsDetector.PerformanceMode == DetectionPerformanceMode.DiscoverAllDevices) || ((DeviceSettingsDetector.PerformanceMode == DetectionPerformanceMode.DiscoverFirstDeviceOnly) && !DeviceSettingsDetector.IsDeviceDiscovered)))
				{
					System.Windows.Forms.Application.DoEvents();
					System.Threading.Thread.Sleep(100);
				}
				return del.EndInvoke(result);
			}
			catch
			{
				throw;
			}
		}
	}
}
