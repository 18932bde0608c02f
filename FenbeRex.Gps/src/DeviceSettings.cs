/*
 * Holds the serial settings of a GPS port and converts them to and from a comma-separated string,
 * the form the detector stores in the registry. ToString writes port, baud rate, data bits, parity
 * initial and stop bits in a fixed order. Parse reads the tokens in any order, classifying each by
 * its text alone. The defaults are automatic port and baud rate, 8 data bits, no parity and 1 stop
 * bit. They apply both to the fields and to any setting Parse does not find.
 */
using System;
using System.Globalization;

namespace FenbeRex.Gps
{
	/// <summary>
	/// Represents the serial port settings of a GPS device.
	/// </summary>
	public class DeviceSettings : IFormattable
	{
		private ComPort pComPort = ComPort.Automatic;
		private BaudRate pBaudRate = BaudRate.Automatic;
		private Parity pParity = Parity.None;
		private DataBit pDataBits = DataBit.Size8;
		private StopBit pStopBits = StopBit.Bit1;

		/// <summary>
		/// Instantiates a new class with all default settings.
		/// </summary>
		public DeviceSettings()
		{
		}

		/// <summary>
		/// Instantiates a new class with all the default settings but the specified comm port.
		/// </summary>
		/// <param name="comPort">The serial port of the device</param>
		public DeviceSettings(ComPort comPort)
		{
			pComPort = comPort;
		}

		/// <summary>
		/// Instantiates a new class with all the default settings but the specified comm port and baud rate.
		/// </summary>
		/// <param name="comPort">The serial port of the device</param>
		/// <param name="baudRate">The communications baud rate</param>
		public DeviceSettings(ComPort comPort, BaudRate baudRate) : this(comPort)
		{
			pBaudRate = baudRate;
		}

		/// <summary>
		/// Instantiates a new class with all the default settings but the specified comm port, baud rate, and data bit identifier.
		/// </summary>
		/// <param name="comPort">The serial port of the device</param>
		/// <param name="baudRate">The communications baud rate</param>
		/// <param name="dataBits">The number of data bits the device is expected to send</param>
		public DeviceSettings(ComPort comPort, BaudRate baudRate, DataBit dataBits) : this (comPort, baudRate)
		{
			pDataBits = dataBits;
		}

		/// <summary>
		/// Instantiates a new class with all the default settings but the specified comm port, baud rate, data bit identifier, and parity checking option.
		/// </summary>
		/// <param name="comPort">The serial port of the device</param>
		/// <param name="baudRate">The communications baud rate</param>
		/// <param name="dataBits">The number of data bits the device is expected to send</param>
		/// <param name="parity">The non-data bit checking mechanism</param>
		public DeviceSettings(ComPort comPort, BaudRate baudRate, DataBit dataBits, Parity parity) : this (comPort, baudRate, dataBits)
		{
			pParity = parity;
		}

		/// <summary>
		/// Instantiates a new class with the specified comm port, baud rate, data bit identifier, parity checking option, and stop bits.
		/// </summary>
		/// <param name="comPort">The serial port of the device</param>
		/// <param name="baudRate">The communications baud rate</param>
		/// <param name="dataBits">The number of data bits the device is expected to send</param>
		/// <param name="parity">The non-data bit checking mechanism</param>
		/// <param name="stopBits">The number of bits the device is expected to use to represent the end of a transmission</param>
		public DeviceSettings(ComPort comPort, BaudRate baudRate, DataBit dataBits, Parity parity, StopBit stopBits) : this (comPort, baudRate, dataBits, parity)
		{
			// This body runs after the chained constructors, so each overload sets one field on
			// top of those set by the shorter one.
			pStopBits = stopBits;
		}

		/// <summary>
		/// Gets or sets the COM port.
		/// </summary>
		public ComPort ComPort
		{
			get { return pComPort; }
			set
			{
				if (pComPort == value)
				{
					return;
				}
				pComPort = value;
			}
		}

		/// <summary>
		/// Gets or sets the baud rate.
		/// </summary>
		public BaudRate BaudRate
		{
			get { return pBaudRate; }
			set 
			{
				if (pBaudRate == value)
				{
					return;
				}
				pBaudRate = value;
			}
		}

		/// <summary>
		/// Gets or sets the parity.
		/// </summary>
		public Parity Parity
		{
			get { return pParity; }
			set 
			{
				if (pParity == value)
				{
					return;
				}
				pParity = value;
			}
		}

		/// <summary>
		/// Gets or sets the number of data bits.
		/// </summary>
		public DataBit DataBits
		{
			get { return pDataBits; }
			set 
			{
				if (pDataBits == value)
				{
					return;
				}
				pDataBits = value;
			}
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>A string that represents the current object</returns>
		public override string ToString()
		{
			return ToString("g", CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <param name="format">Not yet implemented</param>
		/// <returns>A string that represents the current object</returns>
		public string ToString(string format)
		{
			return ToString(format, CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <param name="format">Not yet implemented</param>
		/// <param name="formatProvider">Not yet implemented</param>
		/// <returns>A string that represents the current object</returns>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			// Format and provider are ignored. Enums are written as their numeric values, which
			// Parse casts back. Parity is written as the first letter of its name, so Even gives
			// "E" and Odd gives "O", the letters Parse accepts. The port is written by name, and
			// Parse reads it back only when that name contains COM followed by the number.
			return ComPort.ToString() + "," + (int)BaudRate + "," + (int)DataBits + "," + Parity.ToString().Substring(0,1) + "," + (int)StopBits;
		}

		/// <summary>
		/// Parses a comma-delimited string into a <see cref="DeviceSettings" /> object.
		/// </summary>
		/// <param name="value">The input to be parsed</param>
		/// <returns>The parsed settings, or null if the input could not be parsed</returns>
		public static DeviceSettings Parse(string value)
		{
			DeviceSettings settings = null;

			// A fixed culture makes the numeric tokens parse the same way whatever the current
			// regional settings are.
			CultureInfo culture = new CultureInfo("en-US");

			try
			{
				// Example: "COM1,4800,8,N,1" splits into five tokens. "COM1" gives port 1 from the
				// text after its first three characters, "4800" matches a baud case, "8" sets the
				// data bits, "N" sets no parity and "1" sets the stop bits. Tokens are classified
				// by value, not by position, so "1" to "3" always mean stop bits and "6" to "8"
				// always mean data bits. Unknown tokens are ignored.
				string[] properties = value.Split(new char[]{','});

				ComPort comPort = ComPort.Automatic;
				BaudRate baudRate = BaudRate.Automatic;
				DataBit dataBits = DataBit.Size8;
				Parity parity = Parity.None;
				StopBit stopBits = StopBit.Bit1;
			
				foreach (string prop in properties)
				{
					// Any token containing COM is treated as a port. After trimming, the text past
					// its first three characters must be a number, or the whole parse fails.
					if (prop.IndexOf("COM") > -1)
					{
						comPort = (ComPort)Convert.ToInt32(prop.Trim().Substring(3), culture);
						continue;
					}

					switch (prop.Trim())
					{
						// A rate not listed here is ignored and leaves the baud
						// rate at Automatic.
						case "110": case "300": case "600": case "1200": case "2400": case "4800": case "9600":
						case "19200": case "38400": case "56000": case "57600": case "115200": case "128000": case "256000":

							baudRate = (BaudRate)Convert.ToInt32(prop, culture);
							continue;

						case "6": case "7": case "8":

							dataBits = (DataBit)Convert.ToInt32(prop, culture);
							continue;


						case "1": case "2": case "3":

							stopBits = (StopBit)Convert.ToInt32(prop, culture);
							continue;

						case "E":

							parity = Parity.Even;
							continue;

						case "M":

							parity = Parity.Mark;
							continue;

						case "S":

							parity = Parity.Space;
							continue;

						case "N":

							parity = Parity.None;
							continue;

						case "O":

							parity = Parity.Odd;
							continue;

					}
				}
				settings = new DeviceSettings(comPort, baudRate, dataBits, parity, stopBits);
			}
			catch
			{
				// A null input, a non-numeric port, or any other exception gives null instead of
				// throwing, so callers must check for null.
				settings = null;
			}
			return settings;
		}

		/// <summary>
		/// Gets or sets the number of bits to expect to indicate the end of a transmission
		/// </summary>
		public StopBit StopBits
		{
			get { return pStopBits; }
			set 
			{
				if (pStopBits == value)
				{
					return;
				}
				pStopBits = value;
			}
		}
	}
}
