/*
 * The GPS receiver: opens the serial port of its device, reads NMEA 0183 sentences on a background
 * thread, checks each sentence's checksum and raises its events from $GPRMC (position, speed, fix),
 * $GPGGA (position, altitude, fix quality) and $GPGSA (fix mode and method). With an automatic port
 * or baud rate, Start runs the device detector first. The setting GPS_COMn (an environment
 * variable) maps COMn to a device path, such as a pseudo-terminal; without it COMn is the serial
 * device ttyS(n-1) on Unix and COMn on Windows. A port that takes no serial line settings (a
 * pseudo-terminal) is read as a plain file. Events run on the reader thread, except the connecting
 * and detection events, which run on the thread calling Start.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace FenbeRex.Gps
{
	/// <summary>
	/// The device a receiver talks to.
	/// </summary>
	public class Device
	{
		private DeviceSettings pSettings = new DeviceSettings();

		public DeviceSettings Settings
		{
			get { return pSettings; }
		}
	}

	public class Receiver : IDisposable
	{
		private static string pLicenseKey;

		private Device pDevice = new Device();
		private SerialPort pPort;
		private Stream pStream;
		private ManualResetEvent pStopped = new ManualResetEvent(false);
		private int pAutomaticReconnectionMaximumRetries = 3;
		private int pAutomaticReconnectionTimeoutPerAttempt = 10000;
		private bool pIsWaitingForData = true;
		private bool pIsFixObtained;
		private Position pPosition = new Position(0, 0);
		private Speed pSpeed = new Speed(0, 1.0, "kn");
		private Distance pAltitude = new Distance(0, 1.0, "m");
		private FixMode pFixMode = FixMode.Unknown;
		private FixMethod pFixMethod = FixMethod.Unknown;
		private FixQuality pFixQuality = FixQuality.NoFix;

		public event SentenceEventHandler SentenceReceived;
		public event FixModeEventHandler FixModeChanged;
		public event FixMethodEventHandler FixMethodChanged;
		public event FixQualityEventHandler FixQualityChanged;
		public event EventHandler FixObtained;
		public event EventHandler FixLost;
		public event DeviceSettingsEventHandler DeviceDetected;
		public event EventHandler DeviceDetectionCompleted;
		public event DeviceSettingsEventHandler DeviceDetectionAttempted;
		public event EventHandler DeviceDetectionStarted;
		public event PositionEventHandler PositionChanged;
		public event EventHandler Disconnected;
		public event DeviceSettingsEventHandler Disconnecting;
		public event EventHandler Connected;
		public event DeviceSettingsEventHandler Connecting;

		/// <summary>
		/// Stores the key that CheckLicense requires.
		/// </summary>
		public static void SetLicenseKey(string licenseKey)
		{
			pLicenseKey = licenseKey;
		}

		/// <summary>
		/// Refuses when no key has been set; Start and every detection scan call it first.
		/// </summary>
		public static void CheckLicense()
		{
			if ((pLicenseKey == null) || (pLicenseKey.Trim().Length == 0))
			{
				throw new GpsException("No license key has been set.  Call Receiver.SetLicenseKey before using the GPS receiver.");
			}
		}

		public Device Device
		{
			get { return pDevice; }
		}

		public Position Position
		{
			get { return pPosition; }
		}

		public Speed Speed
		{
			get { return pSpeed; }
		}

		public Distance Altitude
		{
			get { return pAltitude; }
		}

		public bool IsFixObtained
		{
			get { return pIsFixObtained; }
		}

		/// <summary>
		/// True from Start or Reset until the first sentence with a valid checksum arrives.
		/// </summary>
		public bool IsWaitingForData
		{
			get { return pIsWaitingForData; }
		}

		/// <summary>
		/// How many times the port is opened again after the device stops answering.
		/// </summary>
		public int AutomaticReconnectionMaximumRetries
		{
			get { return pAutomaticReconnectionMaximumRetries; }
			set { pAutomaticReconnectionMaximumRetries = value; }
		}

		/// <summary>
		/// Milliseconds waited before each reconnection attempt.
		/// </summary>
		public int AutomaticReconnectionTimeoutPerAttempt
		{
			get { return pAutomaticReconnectionTimeoutPerAttempt; }
			set { pAutomaticReconnectionTimeoutPerAttempt = value; }
		}

		public void Start()
		{
			CheckLicense();
			if (pStream != null)
			{
				return;
			}
			if (Connecting != null)
			{
				Connecting(this, new DeviceSettingsEventArgs(pDevice.Settings));
			}
			if ((pDevice.Settings.ComPort == ComPort.Automatic) || (pDevice.Settings.BaudRate == BaudRate.Automatic))
			{
				Detect();
			}
			pStopped.Reset();
			pIsWaitingForData = true;
			Stream stream = Open();
			pStream = stream;
			if (Connected != null)
			{
				Connected(this, EventArgs.Empty);
			}
			Thread reader = new Thread(new ParameterizedThreadStart(Read));
			reader.IsBackground = true;
			reader.Start(stream);
		}

		/// <summary>
		/// Closes the port without waiting for the reader thread, whose pending read may only end
		/// with the device's next data.
		/// </summary>
		public void Stop()
		{
			if (pStream == null)
			{
				return;
			}
			if (Disconnecting != null)
			{
				Disconnecting(this, new DeviceSettingsEventArgs(pDevice.Settings));
			}
			pStopped.Set();
			Close();
			if (Disconnected != null)
			{
				Disconnected(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Forgets the position, speed, altitude and fix, and waits for data again.
		/// </summary>
		public void Reset()
		{
			pPosition = new Position(0, 0);
			pSpeed = new Speed(0, 1.0, "kn");
			pAltitude = new Distance(0, 1.0, "m");
			pIsFixObtained = false;
			pFixMode = FixMode.Unknown;
			pFixMethod = FixMethod.Unknown;
			pFixQuality = FixQuality.NoFix;
			pIsWaitingForData = true;
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// Takes the port and baud rate of the first detected device (on the set port, unless that
		/// is automatic), passing the detector's events on as this receiver's.
		/// </summary>
		private void Detect()
		{
			DeviceSettingsDetector.DeviceDetectionStarted += OnDetectionStarted;
			DeviceSettingsDetector.DeviceDetectionAttempted += OnDetectionAttempted;
			DeviceSettingsDetector.DeviceDetected += OnDeviceDetected;
			DeviceSettingsDetector.DeviceDetectionCompleted += OnDetectionCompleted;
			ArrayList items;
			try
			{
				items = DeviceSettingsDetector.Detect();
			}
			finally
			{
				DeviceSettingsDetector.DeviceDetectionStarted -= OnDetectionStarted;
				DeviceSettingsDetector.DeviceDetectionAttempted -= OnDetectionAttempted;
				DeviceSettingsDetector.DeviceDetected -= OnDeviceDetected;
				DeviceSettingsDetector.DeviceDetectionCompleted -= OnDetectionCompleted;
			}
			if (items != null)
			{
				foreach (DeviceSettings found in items)
				{
					if ((pDevice.Settings.ComPort == ComPort.Automatic) || (pDevice.Settings.ComPort == found.ComPort))
					{
						pDevice.Settings.ComPort = found.ComPort;
						pDevice.Settings.BaudRate = found.BaudRate;
						return;
					}
				}
			}
			throw new GpsException("No GPS device was detected.");
		}

		private void OnDetectionStarted(object sender, EventArgs e)
		{
			if (DeviceDetectionStarted != null)
			{
				DeviceDetectionStarted(this, e);
			}
		}

		private void OnDetectionAttempted(object sender, DeviceSettingsEventArgs e)
		{
			if (DeviceDetectionAttempted != null)
			{
				DeviceDetectionAttempted(this, e);
			}
		}

		private void OnDeviceDetected(object sender, DeviceSettingsEventArgs e)
		{
			if (DeviceDetected != null)
			{
				DeviceDetected(this, e);
			}
		}

		private void OnDetectionCompleted(object sender, EventArgs e)
		{
			if (DeviceDetectionCompleted != null)
			{
				DeviceDetectionCompleted(this, e);
			}
		}

		internal static string PortPath(ComPort port)
		{
			string path = Environment.GetEnvironmentVariable("GPS_" + port.ToString());
			if (!string.IsNullOrEmpty(path))
			{
				return path;
			}
			if (Path.DirectorySeparatorChar == '\\')
			{
				return port.ToString();
			}
			return "/dev/ttyS" + ((int)port - 1).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The detector tells a missing port from a taken one by these two messages.
		/// </summary>
		private Stream Open()
		{
			string path = PortPath(pDevice.Settings.ComPort);
			DeviceSettings settings = pDevice.Settings;
			try
			{
				SerialPort port = new SerialPort(path, (int)settings.BaudRate, (System.IO.Ports.Parity)settings.Parity, (int)settings.DataBits, (StopBits)settings.StopBits);
				port.ReadTimeout = 500;
				try
				{
					port.Open();
					pPort = port;
					return port.BaseStream;
				}
				catch (IOException)
				{
					// A pseudo-terminal takes no line settings: it is read as a file.
					port.Dispose();
					return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
				}
			}
			catch (UnauthorizedAccessException ex)
			{
				throw new GpsException("Access is denied.", ex);
			}
			catch (Exception ex)
			{
				throw new GpsException("The serial port could not be opened.", ex);
			}
		}

		private void Close()
		{
			Stream stream = pStream;
			SerialPort port = pPort;
			pStream = null;
			pPort = null;
			try
			{
				if (port != null)
				{
					port.Close();
				}
				stream.Close();
			}
			catch (IOException)
			{
			}
		}

		private void Read(object state)
		{
			Stream stream = (Stream)state;
			byte[] buffer = new byte[512];
			StringBuilder line = new StringBuilder();
			while (stream == pStream)
			{
				int count;
				try
				{
					count = stream.Read(buffer, 0, buffer.Length);
				}
				catch (TimeoutException)
				{
					continue;
				}
				catch (Exception)
				{
					count = 0;
				}
				if (stream != pStream)
				{
					return;
				}
				if (count == 0)
				{
					stream = Reconnect();
					if (stream == null)
					{
						Stop();
						return;
					}
					line.Length = 0;
					continue;
				}
				for (int i = 0; (i < count) && (stream == pStream); i++)
				{
					if (buffer[i] == '\n')
					{
						Parse(line.ToString().Trim());
						line.Length = 0;
					}
					else if (line.Length < 256)
					{
						line.Append((char)buffer[i]);
					}
				}
			}
		}

		/// <summary>
		/// Opens the port again after the device stopped answering, as the reconnection settings
		/// say; gives null when every attempt failed or the receiver was stopped meanwhile.
		/// </summary>
		private Stream Reconnect()
		{
			for (int attempt = 0; attempt < pAutomaticReconnectionMaximumRetries; attempt++)
			{
				if (pStopped.WaitOne(pAutomaticReconnectionTimeoutPerAttempt))
				{
					return null;
				}
				try
				{
					Stream stream = Open();
					Stream old = pStream;
					pStream = stream;
					old.Close();
					return stream;
				}
				catch (GpsException)
				{
				}
			}
			return null;
		}

		/// <summary>
		/// A sentence is $, its fields, * and the two-digit hex XOR of every character between $
		/// and *. One without a valid checksum is dropped.
		/// </summary>
		internal static bool IsValid(string sentence)
		{
			int star = sentence.IndexOf('*');
			if (!sentence.StartsWith("$") || (star < 0) || (star != sentence.Length - 3))
			{
				return false;
			}
			int checksum = 0;
			for (int i = 1; i < star; i++)
			{
				checksum ^= sentence[i];
			}
			int given;
			return int.TryParse(sentence.Substring(star + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out given) && (given == checksum);
		}

		internal void Parse(string sentence)
		{
			if (!IsValid(sentence))
			{
				return;
			}
			pIsWaitingForData = false;
			if (SentenceReceived != null)
			{
				SentenceReceived(this, new SentenceEventArgs(sentence));
			}
			string[] fields = sentence.Substring(0, sentence.Length - 3).Split(',');
			switch (fields[0])
			{
				case "$GPRMC":
					// time, status A/V, lat, N/S, lon, E/W, speed in knots, ...
					if (fields.Length < 8)
					{
						return;
					}
					SetFix(fields[2] == "A");
					if (fields[2] == "A")
					{
						pSpeed = new Speed(Number(fields[7]), 1.0, "kn");
						SetPosition(fields[3], fields[4], fields[5], fields[6]);
					}
					break;
				case "$GPGGA":
					// time, lat, N/S, lon, E/W, quality, satellites, HDOP, altitude, M, ...
					if (fields.Length < 10)
					{
						return;
					}
					int quality = (int)Number(fields[6]);
					SetFixQuality(quality > 2 ? FixQuality.Unknown : (FixQuality)quality);
					SetFix(quality > 0);
					if (quality > 0)
					{
						SetPosition(fields[2], fields[3], fields[4], fields[5]);
						pAltitude = new Distance(Number(fields[9]), 1.0, "m");
					}
					break;
				case "$GPGSA":
					// mode A/M, method 1/2/3, ...
					if (fields.Length < 3)
					{
						return;
					}
					FixMode mode = fields[1] == "A" ? FixMode.Automatic : (fields[1] == "M" ? FixMode.Manual : FixMode.Unknown);
					if (mode != pFixMode)
					{
						pFixMode = mode;
						if (FixModeChanged != null)
						{
							FixModeChanged(this, new FixModeEventArgs(mode));
						}
					}
					int method = (int)Number(fields[2]);
					FixMethod fixMethod = (method >= 1 && method <= 3) ? (FixMethod)method : FixMethod.Unknown;
					if (fixMethod != pFixMethod)
					{
						pFixMethod = fixMethod;
						if (FixMethodChanged != null)
						{
							FixMethodChanged(this, new FixMethodEventArgs(fixMethod));
						}
					}
					break;
			}
		}

		private static double Number(string field)
		{
			double value;
			return double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
		}

		/// <summary>
		/// NMEA gives degrees and minutes, ddmm.mmmm (dddmm.mmmm for longitude).
		/// </summary>
		private static double Degrees(string value, string hemisphere)
		{
			double number = Number(value);
			double degrees = Math.Floor(number / 100);
			degrees += (number - degrees * 100) / 60;
			return (hemisphere == "S" || hemisphere == "W") ? -degrees : degrees;
		}

		private void SetPosition(string latitude, string north, string longitude, string east)
		{
			Position position = new Position(Degrees(latitude, north), Degrees(longitude, east));
			if ((position.Latitude == pPosition.Latitude) && (position.Longitude == pPosition.Longitude))
			{
				return;
			}
			pPosition = position;
			if (PositionChanged != null)
			{
				PositionChanged(this, new PositionEventArgs(position));
			}
		}

		private void SetFix(bool value)
		{
			if (pIsFixObtained == value)
			{
				return;
			}
			pIsFixObtained = value;
			EventHandler handler = value ? FixObtained : FixLost;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		private void SetFixQuality(FixQuality quality)
		{
			if (pFixQuality == quality)
			{
				return;
			}
			pFixQuality = quality;
			if (FixQualityChanged != null)
			{
				FixQualityChanged(this, new FixQualityEventArgs(quality));
			}
		}
	}
}
