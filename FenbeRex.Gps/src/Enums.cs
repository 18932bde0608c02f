/*
 * The enumerations of the GPS library. Port, baud rate, data bit and stop bit values are the
 * numbers they stand for, so DeviceSettings can write and parse them as numbers; the names are the
 * texts the configuration combos list.
 */
namespace FenbeRex.Gps
{
	public enum ComPort
	{
		Automatic = 0,
		COM1, COM2, COM3, COM4, COM5, COM6, COM7, COM8, COM9, COM10,
		COM11, COM12, COM13, COM14, COM15, COM16, COM17, COM18, COM19, COM20,
		COM21, COM22, COM23, COM24, COM25, COM26, COM27, COM28, COM29, COM30,
		COM31, COM32, COM33, COM34, COM35, COM36, COM37, COM38, COM39, COM40
	}

	public enum BaudRate
	{
		Automatic = 0,
		Baud110 = 110,
		Baud300 = 300,
		Baud600 = 600,
		Baud1200 = 1200,
		Baud2400 = 2400,
		Baud4800 = 4800,
		Baud9600 = 9600,
		Baud14400 = 14400,
		Baud19200 = 19200,
		Baud38400 = 38400,
		Baud56000 = 56000,
		Baud57600 = 57600,
		Baud115200 = 115200,
		Baud128000 = 128000,
		Baud256000 = 256000
	}

	public enum DataBit
	{
		Size4 = 4,
		Size5 = 5,
		Size6 = 6,
		Size7 = 7,
		Size8 = 8
	}

	public enum Parity
	{
		None,
		Odd,
		Even,
		Mark,
		Space
	}

	public enum StopBit
	{
		Bit1 = 1,
		Bit2 = 2,
		Bit1Point5 = 3
	}

	public enum SerialDeviceType
	{
		NotDetected,
		GpsDevice,
		SerialDevice
	}

	public enum DeviceDetectionMode
	{
		AlwaysRedetect,
		Automatic,
		DetectOncePerSession,
		UsePreviouslyDetectedDevices,
		NeverDetect,
		GpsSerialPorts
	}

	public enum DeviceDetectionTechnique
	{
		ValidPortsOnly
	}

	/// <summary>
	/// The detector tests only the first two values; Normal probes every port like
	/// DiscoverAllDevices and Fast stops at the first device like DiscoverFirstDeviceOnly.
	/// </summary>
	public enum DetectionPerformanceMode
	{
		DiscoverFirstDeviceOnly,
		DiscoverAllDevices,
		Normal = DiscoverAllDevices,
		Fast = DiscoverFirstDeviceOnly
	}

	/// <summary>
	/// Whether the receiver picks 2D or 3D itself ($GPGSA field 1: A or M).
	/// </summary>
	public enum FixMode
	{
		Unknown,
		Automatic,
		Manual
	}

	/// <summary>
	/// The fix dimension ($GPGSA field 2: 1, 2 or 3).
	/// </summary>
	public enum FixMethod
	{
		Unknown,
		NoFix,
		Fix2D,
		Fix3D
	}

	/// <summary>
	/// The fix quality ($GPGGA field 6).
	/// </summary>
	public enum FixQuality
	{
		NoFix,
		GpsFix,
		DifferentialGpsFix,
		Unknown
	}
}
