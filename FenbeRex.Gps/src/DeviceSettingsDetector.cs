/*
 * Runs automatic detection of GPS serial ports through static members shared by the whole process.
 * Detect calls Refresh, which, depending on the detection mode, returns earlier results, loads the
 * settings cached in the registry, or clears that cache and probes an ordered list of ports. That
 * list is COM1, then the ports of active drivers found in the registry, then the rest up to COM40.
 * Each port is probed in turn by a DeviceDetectionThread, and successes come back through AddItem
 * and the registry key. Progress, results and errors are reported through static events, and the
 * IsCancelInProgress flag stops probing.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;

namespace FenbeRex.Gps
{
    /// <summary>
	/// Provides methods for automatically detecting the appropriate settings of a GPS device.
	/// </summary>
    /// <example>
    /// <code>
    ///     Private Sub OnDeviceDetectionAttempted(ByVal sender As Object, ByVal e As DeviceSettingsEventArgs)
    ///         consoleViewer.Minimum = 0
    ///         consoleViewer.Maximum = 9600
    ///         consoleViewer.Value = e.Settings.BaudRate
    ///         consoleViewer.Text = ("(" & CStr(e.Settings.ComPort) & ") Testing port at " & CStr(e.Settings.BaudRate) & " baud...")
    ///         consoleViewer.Refresh()
    ///     End Sub
    ///     
    ///     <font color="#0000ff">Private Sub</font> OnDeviceDetectionAttemptFailed(<font color="#0000ff">ByVal</font> sender <font color="#0000ff">As Object</font>, <font color="#0000ff">ByVal</font> e <font color="#0000ff">As</font> DeviceSettingsEventArgs)
    ///         consoleViewer.Minimum = 0
    ///         consoleViewer.Maximum = 9600
    ///         consoleViewer.Value = e.Settings.BaudRate
    ///         consoleViewer.Text = (<font color="#800000">"("</font> & CStr(e.Settings.ComPort) & <font color="#800000">") failed."</font>)
    ///         consoleViewer.Refresh()
    ///     <font color="#0000ff">End Sub</font>
    ///     
    ///     <font color="#0000ff">Private Sub</font> OnDeviceDetectionCancelled(<font color="#0000ff">ByVal</font> sender <font color="#0000ff">As Object</font>, <font color="#0000ff">ByVal</font> e <font color="#0000ff">As</font> EventArgs)
    ///         consoleViewer.Minimum = 0
    ///         consoleViewer.Maximum = 9600
    ///         consoleViewer.Value = 0
    ///         consoleViewer.Text = <font color="#800000">"Detection cancelled by user."</font>
    ///         consoleViewer.Refresh()
    ///     <font color="#0000ff">End Sub</font>
    ///     
    ///     <font color="#0000ff">Private Sub</font> OnDetectionCompleted(<font color="#0000ff">ByVal</font> sender <font color="#0000ff">As Object</font>, <font color="#0000ff">ByVal</font> e <font color="#0000ff">As</font> EventArgs)
    ///         consoleViewer.Minimum = 0
    ///         consoleViewer.Maximum = 9600
    ///         consoleViewer.Value = 0
    ///         consoleViewer.Text = <font color="#800000">"Automatic device detection is complete."</font>
    ///         consoleViewer.Refresh()
    ///     <font color="#0000ff">End Sub</font>
    ///     
    ///     <font color="#0000ff">Private Sub</font> OnDetectionStarted(<font color="#0000ff">ByVal</font> sender <font color="#0000ff">As Object</font>, <font color="#0000ff">ByVal</font> e <font color="#0000ff">As</font> EventArgs)
    ///         consoleViewer.Minimum = 0
    ///         consoleViewer.Maximum = 9600
    ///         consoleViewer.Value = 0
    ///         consoleViewer.Text = <font color="#800000">"Beginning automatic device detection..."</font>
    ///         consoleViewer.Refresh()
    ///     <font color="#0000ff">End Sub</font>
    /// </code>
    /// </example>
    public class DeviceSettingsDetector
	{
		/// <summary>
		/// Holds the results of the current detection. It is replaced with a new list when
		/// detection starts or is cancelled, so a reference a caller kept earlier can stop
		/// reflecting later results.
		/// </summary>
		private static ArrayList pItems = new ArrayList();

		private static DeviceDetectionMode pDetectionMode = DeviceDetectionMode.AlwaysRedetect;
		private static DeviceDetectionTechnique pDetectionTechnique = DeviceDetectionTechnique.ValidPortsOnly;
		private static DetectionPerformanceMode pPerformanceMode = DetectionPerformanceMode.DiscoverFirstDeviceOnly;
		/// <summary>
		/// Detect overwrites this with its argument each time it starts a new detection.
		/// </summary>
		private static int pMillisecondsTimeoutPerAttempt = 6000;
		private static int pMillisecondsTimeout = 30000;
		/// <summary>
		/// Holds the probe objects of the current scan; Refresh fills it, walks it, and clears it
		/// once the scan finishes.
		/// </summary>
		private static ArrayList DetectionThreadList;
		private static bool pIsDetectionInProgress = false;
		private static readonly object pDetectionLock = new object();
		private static bool pIsDeviceDiscovered = false;
		private static RegistryKey pDeviceSettingsKey;
		/// <summary>
		/// Set by Cancel or by a probe's Stop and checked by probes before each step. Detect clears
		/// it when starting a new detection.
		/// </summary>
		internal static bool IsCancelInProgress = false;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="DeviceDetectionAttempted" /> event of a <see cref="DeviceSettingsDetector" />.
		/// </summary>
		public static event DeviceSettingsEventHandler DeviceDetectionAttempted;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="DeviceDetectionAttemptFailed" /> event of a <see cref="DeviceSettingsDetector" />.
		/// </summary>
		public static event DeviceSettingsEventHandler DeviceDetectionAttemptFailed;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="DeviceDetectionCancelled" /> event of a <see cref="DeviceSettingsDetector" />.
		/// </summary>
		public static event EventHandler DeviceDetectionCancelled;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="ErrorOccurred" /> event of a <see cref="DeviceSettingsDetector" />.
		/// </summary>
		public static event ErrorEventHandler ErrorOccurred;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="DeviceDetectionStarted" /> event of a <see cref="DeviceSettingsDetector" />.
		/// </summary>
		public static event EventHandler DeviceDetectionStarted;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="DeviceDetected" /> event of a <see cref="DeviceSettingsDetector" />.
		/// </summary>
		public static event DeviceSettingsEventHandler DeviceDetected;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="DeviceDetectionCompleted" /> event of a <see cref="DeviceSettingsDetector" />.
		/// </summary>
		public static event EventHandler DeviceDetectionCompleted;

		/// <summary>
		/// Every member is static, and the private constructor keeps the class from being
		/// instantiated outside itself.
		/// </summary>
		private DeviceSettingsDetector()
		{
		}

		/// <summary>
		/// Gets or sets the amount of time in milliseconds to test a port when attempting to make a connection.
		/// This value defaults to 6,000 milliseconds.
		/// </summary>
		public static int MillisecondsTimeoutPerAttempt
		{
			get { return pMillisecondsTimeoutPerAttempt; }
			set 
			{
				if (pMillisecondsTimeoutPerAttempt == value)
				{
					return;
				}
				pMillisecondsTimeoutPerAttempt = value;
			}
		}

		/// <summary>
		/// Gets or sets the overall detection timeout in milliseconds.
		/// This value defaults to 30,000 milliseconds.
		/// </summary>
		public static int MillisecondsTimeout
		{
			get { return pMillisecondsTimeout; }
			set 
			{
				if (pMillisecondsTimeout == value)
				{
					return;
				}
				pMillisecondsTimeout = value;
			}
		}

		/// <summary>
		/// Gets a value indicating whether a GPS device is detected.
		/// </summary>
		public static bool IsDeviceDiscovered
		{
			get { return pIsDeviceDiscovered; }
		}

		/// <summary>
		/// Gets a value indicating whether detection is currently in progress.
		/// </summary>
		public static bool IsDetectionInProgress
		{
			get { return pIsDetectionInProgress; }
		}

		/// <summary>
		/// Opened lazily for writing under HKEY_LOCAL_MACHINE, created if missing, and then kept
		/// for the rest of the process. Each value maps a port name to a settings string in the
		/// form DeviceSettings.Parse reads.
		/// </summary>
		internal static RegistryKey DeviceSettingsKey
		{
			get 
			{
				if (pDeviceSettingsKey == null)
				{
					pDeviceSettingsKey = Registry.LocalMachine.OpenSubKey("Software\\FenbeRex Software\\GPS.NET\\Detected Devices", true);
					if (pDeviceSettingsKey == null)
					{
						pDeviceSettingsKey = Registry.LocalMachine.CreateSubKey("Software\\FenbeRex Software\\GPS.NET\\Detected Devices");
					}
				}
				return pDeviceSettingsKey;
			}
		}

		/// <summary>
		/// Gets a <see cref="ArrayList" /> containing the items detected.
		/// </summary>
		public static ArrayList Items
		{
			get { return pItems; }
		}

		/// <summary>
		/// Gets or sets the mode in which the GPS.NET components should attempt to determine the appropriate device settings.
		/// The default mode is <see cref="DeviceDetectionMode.AlwaysRedetect" />.
		/// </summary>
		public static DeviceDetectionMode DetectionMode
		{
			get { return pDetectionMode; }
			set { pDetectionMode = value; }
		}

		/// <summary>
		/// Cancels the active detection routine.
		/// </summary>
		public static void Cancel()
		{
			IsCancelInProgress = true;
			// Items becomes a new empty list, so results found before the cancel are no longer
			// returned.
			pItems = new ArrayList(); // don't save changes
		}

		/// <summary>
		/// Gets or sets a value indicating the technique that GPS.NET should use to detect serial ports.
		/// </summary>
		public static DeviceDetectionTechnique DetectionTechnique
		{
			get { return pDetectionTechnique; }
			set { pDetectionTechnique = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating the method GPS.NET should use to detect valid GPS serial device settings.
		/// By default, <see cref="DetectionPerformanceMode" /> is set to <see cref="DiscoverFirstDeviceOnly" /> so that the settings
		/// of the first GPS device found (and the serial ports tested thereafter) are returned to the user.  To discover all GPS devices in
		/// the order they are found, set the value to <see cref="DiscoverAllDevices" />.
		/// </summary>
		public static DetectionPerformanceMode PerformanceMode
		{
			get { return pPerformanceMode; }
			set { pPerformanceMode = value; }
		}

		/// <summary>
		/// Polls every 10 ms until detection ends, the timeout passes, or, in first-device-only
		/// mode, a device has been found. Returns whether any device is discovered at that moment.
		/// </summary>
		private static bool WaitForDetectionCompletion(int millisecondsTimeout)
		{
			DateTime dt = DateTime.Now.AddMilliseconds(millisecondsTimeout);
			while (IsDetectionInProgress && (dt.Subtract(DateTime.Now).TotalMilliseconds > 0) &&
				((PerformanceMode == DetectionPerformanceMode.DiscoverAllDevices) || 
				((PerformanceMode == DetectionPerformanceMode.DiscoverFirstDeviceOnly) && !IsDeviceDiscovered)))
			{
				Thread.Sleep(10);
			}
			return IsDeviceDiscovered;
		}

		/// <summary>
		/// Attempts to detect the settings of the first available GPS device.
		/// COM1 and the ports of known serial drivers are tested first, then the remaining ports up to COM40, each at 4800 baud.
		/// If detection is already in progress, this method waits up to five seconds for it to complete.
		/// </summary>
		/// <returns>An <see cref="ArrayList" /> containing the detection results</returns>
		public static ArrayList Detect()
		{
			try
			{
				// Uses the current per-attempt timeout, which is 6000 ms unless it has been
				// changed.
				return Detect(pMillisecondsTimeoutPerAttempt);
			}
			catch (System.UnauthorizedAccessException uaEx)
			{
				throw uaEx;
			}
			catch (GpsException ex)
			{
				throw ex;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Attempts to detect the settings of the first available GPS device.
		/// COM1 and the ports of known serial drivers are tested first, then the remaining ports up to COM40, each at 4800 baud.
		/// If detection is already in progress, this method waits up to five seconds for it to complete.
		/// </summary>
		/// <param name="millisecondsTimeoutPerAtempt">The amount of time to wait in milliseconds for the COM port to respond.</param>
		/// <returns>An <see cref="ArrayList" /> containing the detection results</returns>
		public static ArrayList Detect(int millisecondsTimeoutPerAtempt)
		{
			try
			{
				// A caller arriving during a scan waits at most 5000 ms without starting its own
				// scan, then gets whatever Items holds at that point, possibly nothing.
				if (IsDetectionInProgress || !Monitor.TryEnter(pDetectionLock))
				{
					WaitForDetectionCompletion(5000);
				}
				else
				{
					try
					{
						pIsDetectionInProgress = true;
						pMillisecondsTimeoutPerAttempt = millisecondsTimeoutPerAtempt;
						// A cancel left over from an earlier run must be cleared here, or every probe
						// would return at once.
						IsCancelInProgress = false;
						Refresh();
					}
					finally
					{
						pIsDetectionInProgress = false;
						Monitor.Exit(pDetectionLock);
					}
				}
				return pItems;
			}
			catch (System.InvalidOperationException)
			{
				// An InvalidOperationException from anywhere in detection yields null instead of a
				// list. Any other exception is wrapped in a GpsException.
				return null;
			}
			catch (Exception ex)
			{
				throw new GpsException("Device detection failed abruptly.  See InnerException for details.", ex);
			}
		}

		private static void Refresh() 
		{
			string currentTask = "";

			// DetectOncePerSession and UsePreviouslyDetectedDevices reuse Items while it holds
			// anything, and NeverDetect returns without touching it. Both exits come before the
			// started event, so no events fire.
			if (((DetectionMode == DeviceDetectionMode.DetectOncePerSession) || (DetectionMode == DeviceDetectionMode.UsePreviouslyDetectedDevices)) && (pItems.Count > 0))
			{
				return;
			}
			if (DetectionMode == DeviceDetectionMode.NeverDetect)
			{
				return;
			}
			Receiver.CheckLicense();
			// From here on, earlier results are discarded even if the rest of the detection fails.
			pItems = new ArrayList();
			pIsDeviceDiscovered = false;
			// Only a GpsException from a DeviceDetectionStarted handler is caught and reported
			// through ErrorOccurred. Any other exception leaves Refresh, and Detect then wraps it.
			try
			{
				OnDeviceDetectionStarted();
			}
			catch (GpsException ex)
			{
				if (ErrorOccurred != null)
				{
					ErrorOccurred(null, new ErrorEventArgs(new GpsException("An exception was raised within the event handler.  Please wrap event code within a try..catch block.", ex)));
				}
			}
			// Each cached registry value becomes an item through AddItem, which also raises
			// DeviceDetected and sets IsDeviceDiscovered. As a result, any cached value at all
			// skips the port scan below.
			if (DetectionMode == DeviceDetectionMode.UsePreviouslyDetectedDevices)
			{
				try
				{
					string[] keyValueNames = DeviceSettingsKey.GetValueNames();
					if (keyValueNames.Length > 0)
					{
						DeviceSettings settings;
						foreach (string keyValueName in keyValueNames)
						{
							settings = DeviceSettings.Parse(DeviceSettingsKey.GetValue(keyValueName).ToString());
							AddItem(settings);
						}
					}
				}
				catch (FormatException ex)
				{
					throw new GpsException("Device settings could not be retrieved from the registry.  Values in this key may be corrupt: HKEY_LOCAL_MACHINE\\Software\\FenbeRex Software\\GPS.NET\\Detected Devices.  Deleting this key is likely to solve the problem.", ex);
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
			// Reaching past this point means no device is known, either because the cache was
			// empty or because the mode does not use it.
			if (IsDeviceDiscovered)
			{
				return;
			}
			try
			{
				currentTask = "Deleting cached connection settings...";
				// Old cached values are deleted before probing, so the key ends up holding only
				// the ports found by this scan.
				foreach (string valueName in DeviceSettingsKey.GetValueNames())
				{
					DeviceSettingsKey.DeleteValue(valueName);
				}
				// Set before probing, so a concurrent Detect waits for this scan instead of
				// starting another.
				pIsDetectionInProgress = true;
				DetectionThreadList = new ArrayList();
				ArrayList portList = new ArrayList();
				currentTask = "Scanning for likely port settings...";
				// Order matters: in first-device-only mode, every probe after the first success
				// skips its port. That is why COM1 and the ports of known drivers are tried first.
				portList.Add(ComPort.COM1);

				// Each lookup adds the port of an active driver whose registry path contains the
				// given fragment, and adds nothing when no driver matches.
				int registryPort = GetRegistryDevice(@"\PCMCIA\Serial");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				registryPort = GetRegistryDevice(@"\BuiltIn\Serial8");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				registryPort = GetRegistryDevice(@"\BuiltIn\SerialUSB");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				registryPort = GetRegistryDevice(@"\BuiltIn\BlueTooth");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				registryPort = GetRegistryDevice(@"\BuiltIn\Serial5");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				registryPort = GetRegistryDevice(@"\BuiltIn\IrDA");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				registryPort = GetRegistryDevice(@"\BuiltIn\CIRUart");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				registryPort = GetRegistryDevice(@"\BuiltIn\Serial2");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				registryPort = GetRegistryDevice(@"\BuiltIn\Serial3");
				if (registryPort != -1)
				{
					portList.Add((ComPort)registryPort);
				}

				currentTask = "Adding remaining ports...";
				// Example: with COM1 first and COM4 from a driver, this loop adds 2, 3 and 5
				// through 40, giving 40 ports in total.
				for (int port = 1; port <= 40; port++)
				{
					if (portList.IndexOf((ComPort)port) == -1)
					{
						portList.Add((ComPort)port);
					}
				}
				
				currentTask = "Beginning detection...";
				// Start probes its port to completion before returning, so ports are tested one
				// after another on this thread. Example: 40 ports that all open but stay silent,
				// at 6000 ms each, take about four minutes.
				foreach (ComPort port in portList)
				{
					DeviceDetectionThread thread = new DeviceDetectionThread(port, MillisecondsTimeoutPerAttempt);
					DetectionThreadList.Add(thread);
					thread.Start();
				}
				currentTask = "Waiting for threads to complete...";
				// Each probe has already finished by now, so IsAlive is false and each entry costs
				// one message pump and a 50 ms pause.
				foreach (DeviceDetectionThread thread in DetectionThreadList)
				{
                    do
                    {
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    } while (thread.IsAlive);
				}
				// Cleared before the final event, so handlers already see detection as finished.
				pIsDetectionInProgress = false;
				currentTask = "Shutting down...";
				// A scan that gets this far ends with exactly one of the cancelled or completed
				// events.
				if (IsCancelInProgress)
				{
					OnDeviceDetectionCancelled();
				}
				else
				{
					OnDeviceDetectionCompleted();
				}
				DetectionThreadList.Clear();
			}
			catch (FormatException ex)
			{
				// currentTask names the last step reached and is reported when a FormatException
				// interrupts the scan.
				throw new GpsException("Device detection failed due to an unexpected exception.  The last activity performed was: " + currentTask, ex);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Scans HKEY_LOCAL_MACHINE\Drivers\Active for the first subkey whose Key value contains
		/// deviceKey, and turns its Name value into a port number. Returns -1 when there is no
		/// Active key, no match, or no readable number.
		/// </summary>
		private static int GetRegistryDevice(string deviceKey)
		{
			string keyString = @"Drivers\Active";
			RegistryKey activeDevices = Registry.LocalMachine.OpenSubKey(keyString);
			if (activeDevices != null)
			{
				string[] subKeys = activeDevices.GetSubKeyNames();
				foreach (string subKey in subKeys)
				{
					RegistryKey workingKey = activeDevices.OpenSubKey(subKey);
					string key = (string)workingKey.GetValue("Key");
					if (key.IndexOf(deviceKey) != -1)
					{
						string name = (string)workingKey.GetValue("Name");
						workingKey.Close();
						activeDevices.Close();
						// Example: a Name of "COM4:" loses "COM" and ":" to leave "4", which
						// parses to port 4.
						string communicationPort = name.Replace("COM", "").Replace(":", "");
						try
						{
							// The text is parsed as a double with any number style and then
							// truncated to an int.
							return (int)double.Parse(communicationPort, NumberStyles.Any, CultureInfo.CurrentCulture);
						}
						catch (Exception ex)
						{
							// A non-numeric Name raises an error event and ends the search without
							// trying later subkeys.
							OnErrorOccurred(new GpsException("Valid serial port information could not be parsed into a number.  The registry value was: " + name, ex));
							return -1;
						}
					}
					workingKey.Close();
				}
				activeDevices.Close();
			}
			return -1;
		}

		/// <summary>
		/// All events are static, so they are raised with a null sender. During a scan their
		/// handlers run on the thread that called Detect, because the probes run there.
		/// </summary>
		internal static void OnDeviceDetectionStarted()
		{
			if (DeviceDetectionStarted != null)
			{
				DeviceDetectionStarted(null, EventArgs.Empty);
			}
		}

		internal static void OnDeviceDetectionAttempted(DeviceSettings settings)
		{
			if (DeviceDetectionAttempted != null)
			{
				DeviceDetectionAttempted(null, new DeviceSettingsEventArgs(settings));
			}
		}

		internal static void OnDeviceDetectionAttemptFailed(DeviceSettings settings)
		{
			if (DeviceDetectionAttemptFailed != null)
			{
				DeviceDetectionAttemptFailed(null, new DeviceSettingsEventArgs(settings));
			}
		}

		internal static void OnDeviceDetected(DeviceSettings settings)
		{
			if (DeviceDetected != null)
			{
				DeviceDetected(null, new DeviceSettingsEventArgs(settings));
			}
		}

		internal static void OnErrorOccurred(GpsException ex)
		{
			if (ErrorOccurred != null)
			{
				ErrorOccurred(null, new ErrorEventArgs(ex));
			}
		}

		internal static void OnDeviceDetectionCompleted()
		{
			if (DeviceDetectionCompleted != null)
			{
				DeviceDetectionCompleted(null, EventArgs.Empty);
			}
		}

		internal static void OnDeviceDetectionCancelled()
		{
			if (DeviceDetectionCancelled != null)
			{
				DeviceDetectionCancelled(null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// DeviceDetected fires before the settings are added, so its handlers do not yet see the
		/// new entry in Items.
		/// </summary>
		internal static void AddItem(DeviceSettings settings)
		{
			OnDeviceDetected(settings);
			Items.Add(settings);
			// Once this is set, first-device-only probes stop waiting and skip the remaining
			// ports.
			pIsDeviceDiscovered = true;
		}
	}
}
