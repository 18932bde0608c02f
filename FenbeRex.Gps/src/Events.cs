/*
 * The exception, event arguments and event handlers of the GPS library.
 */
using System;

namespace FenbeRex.Gps
{
	/// <summary>
	/// Raised by the receiver and the detector; the detector tells a missing port from a taken one
	/// by the message alone.
	/// </summary>
	public class GpsException : Exception
	{
		public GpsException(string message) : base(message)
		{
		}

		public GpsException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
	public delegate void DeviceSettingsEventHandler(object sender, DeviceSettingsEventArgs e);
	public delegate void DifferentialGpsEventHandler(object sender, DifferentialGpsEventArgs e);
	public delegate void SentenceEventHandler(object sender, SentenceEventArgs e);
	public delegate void FixModeEventHandler(object sender, FixModeEventArgs e);
	public delegate void FixMethodEventHandler(object sender, FixMethodEventArgs e);
	public delegate void FixQualityEventHandler(object sender, FixQualityEventArgs e);
	public delegate void PositionEventHandler(object sender, PositionEventArgs e);

	public class ErrorEventArgs : EventArgs
	{
		private Exception pException;

		public ErrorEventArgs(Exception exception)
		{
			pException = exception;
		}

		public Exception Exception
		{
			get { return pException; }
		}
	}

	public class DeviceSettingsEventArgs : EventArgs
	{
		private DeviceSettings pDeviceSettings;

		public DeviceSettingsEventArgs(DeviceSettings deviceSettings)
		{
			pDeviceSettings = deviceSettings;
		}

		public DeviceSettings DeviceSettings
		{
			get { return pDeviceSettings; }
		}
	}

	public class DifferentialGpsEventArgs : EventArgs
	{
		private DifferentialGps pDifferentialGps;

		public DifferentialGpsEventArgs(DifferentialGps differentialGps)
		{
			pDifferentialGps = differentialGps;
		}
	}

	public class SentenceEventArgs : EventArgs
	{
		private string pSentence;

		public SentenceEventArgs(string sentence)
		{
			pSentence = sentence;
		}

		public string Sentence
		{
			get { return pSentence; }
		}
	}

	public class FixModeEventArgs : EventArgs
	{
		private FixMode pFixMode;

		public FixModeEventArgs(FixMode fixMode)
		{
			pFixMode = fixMode;
		}

		public FixMode FixMode
		{
			get { return pFixMode; }
		}
	}

	public class FixMethodEventArgs : EventArgs
	{
		private FixMethod pFixMethod;

		public FixMethodEventArgs(FixMethod fixMethod)
		{
			pFixMethod = fixMethod;
		}

		public FixMethod FixMethod
		{
			get { return pFixMethod; }
		}
	}

	public class FixQualityEventArgs : EventArgs
	{
		private FixQuality pFixQuality;

		public FixQualityEventArgs(FixQuality fixQuality)
		{
			pFixQuality = fixQuality;
		}
	}

	public class PositionEventArgs : EventArgs
	{
		private Position pPosition;

		public PositionEventArgs(Position position)
		{
			pPosition = position;
		}

		public Position Position
		{
			get { return pPosition; }
		}
	}
}
