/*
 * Main window of the tracking client, which wires a GPS receiver, a network client (winsock), a
 * track logger (log) and the chat, map, POI and config forms together. Receiver events arrive off
 * the UI thread. They set CurrentStatus or caches and then push display changes through Invoke or
 * controlInvoker into the small object[] UI methods. The latest $GPRMC and $GPGGA sentences are
 * cached, and a report is built from them by yatoca, sent through winsock and written to log.
 * yatoca is triggered either by timergps (time mode) or by accumulated track distance in
 * GPS_PositionChanged (distance mode). The constructor loads settings and the device ID,
 * Form1_Load picks demo mode, window state and autorun, and quit tears everything down in stages
 * before timerexit closes the form.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using OpenNETCF.Windows.Forms;
using FenbeRex.Gps;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace telnorio
{
    /// <summary>
    /// Every field that has event handlers is reached through a property whose setter detaches the
    /// handlers from the old object and attaches them to the new one. Always assign the property,
    /// not the underscore field, or Click, Tick and receiver events will not be wired.
    /// </summary>
    public class Form1 : Form
    {
        
        private TextBox _Longitude;

        
        private ButtonEx _boton1;

        
        private TextBox _Speed;

        
        private TextBox _distancia;

        
        private Timer _Timerdemo;

        
        private ButtonEx _ButtonExplaylog;

        
        private ButtonEx _ButtonExconfiglog;

        
        private ButtonEx _ButtonExstoplog;

        
        private TextBox _statuslog;

        
        private ButtonEx _botonmapa;

        
        /// <summary>
        /// Drives time-mode reporting; its interval and enabled state are set by setsettinggps from
        /// cg_fre and cg_time.
        /// </summary>
        private Timer _timergps;

        
        private TextBox _Latitude;

        
        private TextBox _StatusBar;

        
        private PictureBox _PictureBoxvalid;

        
        private ButtonEx _ButtonExplaygps;

        
        private ButtonEx _ButtonExconfiggps;

        
        private ButtonEx _ButtonExpstopgps;

        
        private ButtonEx _ButtonEx9;

        
        private ButtonEx _ButtonEx8;

        
        private TextBox _TextBox2;

        
        private PictureBox _PictureBoxLOG;

        
        private PictureBox _PictureBoxGPS;

        
        private PictureBox _PictureBoxNET;

        
        private PictureBox _PictureBox2;

        
        private ButtonEx _ButtonEx7;

        
        private ButtonEx _ButtonEx6;

        
        private ButtonEx _ButtonEx5;

        
        private ButtonEx _ButtonEx4;

        
        private ButtonEx _ButtonEx3;

        
        private ButtonEx _ButtonEx1;

        
        private PictureBox _PictureBox1;

        
        /// <summary>
        /// Armed only at the end of quit or quitdemo; its 5000 ms delay lets the "Waiting for
        /// exit..." text show before Close runs.
        /// </summary>
        private Timer _timerexit;

        
        /// <summary>
        /// Enabled at design time with a 5000 ms interval, so the network check and idle-timer
        /// reset run from startup on.
        /// </summary>
        private Timer _Timer1;

        
        private OpenNETCF.Windows.Forms.NotifyIcon _Notify;

        
        private chat _chata;

        
        /// <summary>
        /// Network client whose ten events are routed into this form; quit and quitdemo set the
        /// property to null, which unhooks them all.
        /// </summary>
        private Cliente _winsock;

        
        private logger _log;

        
        /// <summary>
        /// Set in the constructor through the GpsReceiver property so all fifteen receiver events
        /// are attached before any Start call.
        /// </summary>
        private Receiver _GpsReceiver;

        /// <summary>
        /// Positions received since the last distance-triggered report; openport clears it, and
        /// GPS_PositionChanged clears it again each time its total length reaches cg_fre metres.
        /// </summary>
        private PositionCollection mytracklog;
        /// <summary>
        /// Bound to this form; each method taking object[] is run through it so that network,
        /// logger and receiver callbacks update controls on the form's own thread, with extra
        /// Invoke values arriving as the array.
        /// </summary>
        private ControlInvoker controlInvoker;
        /// <summary>
        /// Skin bitmap drawn by OnPaint at its own pixel size from the top-left corner.
        /// </summary>
        private Image backgroundImage;
        private Image backgroundImage2;
        /// <summary>
        /// Config form that also carries every setting read here: cn_ values for the network
        /// client, cg_ for GPS and reporting, cl_ for the log, cm_ for device ID, key, window and
        /// autorun.
        /// </summary>
        public config conf;
        /// <summary>
        /// Last $GPRMC sentence seen; it starts with a fixed sentence so that yatoca and the POI
        /// form have text to use before the receiver delivers one.
        /// </summary>
        private string nmea;
        /// <summary>
        /// Last $GPGGA sentence; null until the first arrives, so an early GGA report gets an empty
        /// &lt;gga&gt;&lt;/gga&gt; element.
        /// </summary>
        private string nmeagga;
        private NetworkStream networkStream;
        private TcpClient tcpClnt;
        /// <summary>
        /// ip, port, login and pass are copied from conf by configuracion each time the network
        /// client is started.
        /// </summary>
        private string ip;
        private int port;
        /// <summary>
        /// Report interval in milliseconds, derived from cg_fre seconds by configuracion and
        /// frecuen.
        /// </summary>
        private int fre;
        private string login;
        private string pass;
        private bool runing;
        private bool finred;
        private int conraw;
        private mapa map;
        private POI puntoinfo;
        private bool server;
        /// <summary>
        /// Whole chat history, incoming and outgoing, each line ended by CRLF; panelchat rewrites
        /// the chat text box from it every time.
        /// </summary>
        private string consolatxt;
        private bool minimized;
        private string fichero;
        private MemoryStream oStream;
        private bool threadgps;
        /// <summary>
        /// Loopback address that IsDeviceCradled compares the host's first address against.
        /// </summary>
        private const string Home = "127.0.0.1";
        /// <summary>
        /// Win32 error codes that GetDeviceID tells apart after a failed KernelIoControl call.
        /// </summary>
        private const int ERROR_NOT_SUPPORTED = 50;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Status text shared by the receiver handlers and UpdateStatusBar; each handler sets it
        /// and then synchronously invokes UpdateStatusBar, so the shown text is the one just set.
        /// </summary>
        public string CurrentStatus;
        private StringBuilder ScreenBuff;
        private int contador;
        /// <summary>
        /// Resets the system idle timer; Timer1_Tick calls it every 5 seconds so the device does
        /// not suspend while tracking.
        /// </summary>
        [DllImport("coredll.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern void SystemIdleTimerReset();

        /// <summary>
        /// Called only by GetDeviceID with IOCTL_HAL_GET_DEVICEID and no input buffer.
        /// </summary>
        [DllImport("CoreDll.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern bool KernelIoControl(int dwIoControlCode, IntPtr lpInBuf, int nInBufSize, byte[] lpOutBuf, int nOutBufSize, ref int lpBytesReturned);

        /// <summary>
        /// Form1_Load passes 6, the Win32 SW_MINIMIZE command, to start the window minimized.
        /// </summary>
        [DllImport("CoreDll")]
        public static extern bool ShowWindow(IntPtr hwnd, int ncmdshow);
        private static int METHOD_BUFFERED = 0;
        private static int FILE_ANY_ACCESS = 0;
        private static int FILE_DEVICE_HAL = 257;
        /// <summary>
        /// Built with the standard control-code layout: device type from bit 16, access from bit
        /// 14, function 21 from bit 2, method in the low bits; (257 &lt;&lt; 16) | (21 &lt;&lt; 2)
        /// gives 16842752 + 84 = 16842836, hex 01010054.
        /// </summary>
        private static int IOCTL_HAL_GET_DEVICEID = (FILE_DEVICE_HAL << 16 | FILE_ANY_ACCESS << 14 | 21 << 2 | METHOD_BUFFERED);

        /// <summary>
        /// The setter is synchronized so two assignments cannot interleave their unhook and hook
        /// steps; assigning null, as quit does, leaves no receiver events pointing at this form.
        /// </summary>
        public virtual Receiver GpsReceiver
        {
            get
            {
                Receiver result = this._GpsReceiver;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._GpsReceiver != null)
                {
                    this._GpsReceiver.SentenceReceived -= new SentenceEventHandler(this.GPS_SentenceReceived);
                    this._GpsReceiver.FixModeChanged -= new FixModeEventHandler(this.GPS_FixModeChanged);
                    this._GpsReceiver.FixMethodChanged -= new FixMethodEventHandler(this.GPS_FixMethodChanged);
                    this._GpsReceiver.FixQualityChanged -= new FixQualityEventHandler(this.GPS_FixQualityChanged);
                    this._GpsReceiver.FixObtained -= new EventHandler(this.GPS_FixObtained);
                    this._GpsReceiver.FixLost -= new EventHandler(this.GPS_FixLost);
                    this._GpsReceiver.DeviceDetected -= new DeviceSettingsEventHandler(this.GPS_DeviceDetected);
                    this._GpsReceiver.DeviceDetectionCompleted -= new EventHandler(this.GPS_DeviceDetectionCompleted);
                    this._GpsReceiver.DeviceDetectionAttempted -= new DeviceSettingsEventHandler(this.GPS_DeviceDetectionAttempted);
                    this._GpsReceiver.DeviceDetectionStarted -= new EventHandler(this.GPS_DeviceDetectionStarted);
                    this._GpsReceiver.PositionChanged -= new PositionEventHandler(this.GPS_PositionChanged);
                    this._GpsReceiver.Disconnected -= new EventHandler(this.GPS_Disconnected);
                    this._GpsReceiver.Disconnecting -= new DeviceSettingsEventHandler(this.GPS_Disconnecting);
                    this._GpsReceiver.Connected -= new EventHandler(this.GPS_Connected);
                    this._GpsReceiver.Connecting -= new DeviceSettingsEventHandler(this.GPS_Connecting);
                }
                this._GpsReceiver = value;
                if (this._GpsReceiver != null)
                {
                    this._GpsReceiver.SentenceReceived += new SentenceEventHandler(this.GPS_SentenceReceived);
                    this._GpsReceiver.FixModeChanged += new FixModeEventHandler(this.GPS_FixModeChanged);
                    this._GpsReceiver.FixMethodChanged += new FixMethodEventHandler(this.GPS_FixMethodChanged);
                    this._GpsReceiver.FixQualityChanged += new FixQualityEventHandler(this.GPS_FixQualityChanged);
                    this._GpsReceiver.FixObtained += new EventHandler(this.GPS_FixObtained);
                    this._GpsReceiver.FixLost += new EventHandler(this.GPS_FixLost);
                    this._GpsReceiver.DeviceDetected += new DeviceSettingsEventHandler(this.GPS_DeviceDetected);
                    this._GpsReceiver.DeviceDetectionCompleted += new EventHandler(this.GPS_DeviceDetectionCompleted);
                    this._GpsReceiver.DeviceDetectionAttempted += new DeviceSettingsEventHandler(this.GPS_DeviceDetectionAttempted);
                    this._GpsReceiver.DeviceDetectionStarted += new EventHandler(this.GPS_DeviceDetectionStarted);
                    this._GpsReceiver.PositionChanged += new PositionEventHandler(this.GPS_PositionChanged);
                    this._GpsReceiver.Disconnected += new EventHandler(this.GPS_Disconnected);
                    this._GpsReceiver.Disconnecting += new DeviceSettingsEventHandler(this.GPS_Disconnecting);
                    this._GpsReceiver.Connected += new EventHandler(this.GPS_Connected);
                    this._GpsReceiver.Connecting += new DeviceSettingsEventHandler(this.GPS_Connecting);
                }
            }
        }

        /// <summary>
        /// Same swap pattern for the logger: infolog feeds the log status box, onlogup and
        /// onlogdown switch the log icon.
        /// </summary>
        public virtual logger log
        {
            get
            {
                logger result = this._log;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._log != null)
                {
                    this._log.infolog -= new logger.infologEventHandler(this.log_infolog);
                    this._log.onlogup -= new logger.onlogupEventHandler(this.log_onlogup);
                    this._log.onlogdown -= new logger.onlogdownEventHandler(this.log_onlogdown);
                }
                this._log = value;
                if (this._log != null)
                {
                    this._log.infolog += new logger.infologEventHandler(this.log_infolog);
                    this._log.onlogup += new logger.onlogupEventHandler(this.log_onlogup);
                    this._log.onlogdown += new logger.onlogdownEventHandler(this.log_onlogdown);
                }
            }
        }

        /// <summary>
        /// Setting a new client moves all map, info, start/stop, network, server, chat and data
        /// handlers onto it; parada2 keeps the same instance and only asks it to close.
        /// </summary>
        public virtual Cliente winsock
        {
            get
            {
                Cliente result = this._winsock;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._winsock != null)
                {
                    this._winsock.maparecibido -= new Cliente.maparecibidoEventHandler(this.winsock_maparecibido);
                    this._winsock.info -= new Cliente.infoEventHandler(this.winsock_info);
                    this._winsock.playoffstopon -= new Cliente.playoffstoponEventHandler(this.winsock_playoffstopon);
                    this._winsock.playonstopoff -= new Cliente.playonstopoffEventHandler(this.winsock_playonstopoff);
                    this._winsock.onreddown -= new Cliente.onreddownEventHandler(this.winsock_onreddown);
                    this._winsock.onredup -= new Cliente.onredupEventHandler(this.winsock_onredup);
                    this._winsock.onserverup -= new Cliente.onserverupEventHandler(this.winsock_onserverup);
                    this._winsock.onserverdown -= new Cliente.onserverdownEventHandler(this.winsock_onserverdown);
                    this._winsock.chatRecibidos -= new Cliente.chatRecibidosEventHandler(this.winsock_chatrecibidos);
                    this._winsock.DatosRecibidos -= new Cliente.DatosRecibidosEventHandler(this.winsock_datosrecibidos);
                }
                this._winsock = value;
                if (this._winsock != null)
                {
                    this._winsock.maparecibido += new Cliente.maparecibidoEventHandler(this.winsock_maparecibido);
                    this._winsock.info += new Cliente.infoEventHandler(this.winsock_info);
                    this._winsock.playoffstopon += new Cliente.playoffstoponEventHandler(this.winsock_playoffstopon);
                    this._winsock.playonstopoff += new Cliente.playonstopoffEventHandler(this.winsock_playonstopoff);
                    this._winsock.onreddown += new Cliente.onreddownEventHandler(this.winsock_onreddown);
                    this._winsock.onredup += new Cliente.onredupEventHandler(this.winsock_onredup);
                    this._winsock.onserverup += new Cliente.onserverupEventHandler(this.winsock_onserverup);
                    this._winsock.onserverdown += new Cliente.onserverdownEventHandler(this.winsock_onserverdown);
                    this._winsock.chatRecibidos += new Cliente.chatRecibidosEventHandler(this.winsock_chatrecibidos);
                    this._winsock.DatosRecibidos += new Cliente.DatosRecibidosEventHandler(this.winsock_datosrecibidos);
                }
            }
        }

        /// <summary>
        /// Outgoing chat text typed in the chat form reaches chata_chats through onchats.
        /// </summary>
        private chat chata
        {
            get
            {
                chat result = this._chata;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._chata != null)
                {
                    this._chata.onchats -= new chat.onchatsEventHandler(this.chata_chats);
                }
                this._chata = value;
                if (this._chata != null)
                {
                    this._chata.onchats += new chat.onchatsEventHandler(this.chata_chats);
                }
            }
        }

        /// <summary>
        /// Tray icon; a tap runs Notify_Click, which brings the main window forward.
        /// </summary>
        public virtual OpenNETCF.Windows.Forms.NotifyIcon Notify
        {
            get
            {
                OpenNETCF.Windows.Forms.NotifyIcon result = this._Notify;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._Notify != null)
                {
                    this._Notify.Click -= new EventHandler(this.Notify_Click);
                }
                this._Notify = value;
                if (this._Notify != null)
                {
                    this._Notify.Click += new EventHandler(this.Notify_Click);
                }
            }
        }

        /// <summary>
        /// Reads the hardware ID through the HAL ioctl and returns it as uppercase hex; every
        /// failure path returns the same fixed fallback string, so demo checks still get a value on
        /// devices that lack the ioctl.
        /// </summary>
        private static string GetDeviceID()
        {
            string deviceID;
            bool flag = false;
            // Five 32-bit header fields fit in 20 bytes; the first holds the buffer size, which
            // the ioctl reads before filling the rest.
            byte[] array = new byte[20];
            int num = array.Length;
            BitConverter.GetBytes(num).CopyTo(array, 0);
            int num2 = 0;
            // Off Windows CE there is no coredll.dll: the same as ERROR_NOT_SUPPORTED.
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return "6327734381264876";
            }
            // Repeats until the call succeeds: ERROR_INSUFFICIENT_BUFFER means the driver wrote
            // the size it needs into the first field, so the buffer grows and the call is retried;
            // any other error returns the fallback at once.
            while (!flag)
            {
                if (Form1.KernelIoControl(Form1.IOCTL_HAL_GET_DEVICEID, IntPtr.Zero, 0, array, num, ref num2))
                {
                    flag = true;
                }
                else
                {
                    int lastWin32Error = Marshal.GetLastWin32Error();
                    int num3 = lastWin32Error;
                    if (num3 == ERROR_NOT_SUPPORTED)
                    {
                        return "6327734381264876";
                    }
                    if (num3 != ERROR_INSUFFICIENT_BUFFER)
                    {
                        return "6327734381264876";
                    }
                    // Example: if the driver reports 52 bytes, a 53-byte array is made and 52 is
                    // written back into its first field before the next attempt.
                    num = BitConverter.ToInt32(array, 0);
                    array = new byte[checked(num + 1)];
                    BitConverter.GetBytes(num).CopyTo(array, 0);
                }
            }
            try
            {
                // Header fields at byte offsets 4 to 16 give the offset and length of two ID
                // parts; both byte ranges are appended as two hex digits each, so bytes 0x0A and
                // 0xFF become "0AFF". An offset or length pointing past the array throws and
                // yields the fallback.
                int num4 = BitConverter.ToInt32(array, 4);
                int num5 = BitConverter.ToInt32(array, 8);
                int num6 = BitConverter.ToInt32(array, 12);
                int num7 = BitConverter.ToInt32(array, 16);
                StringBuilder stringBuilder = new StringBuilder();
                int num8 = num4;
                int num9 = num4 + num5 - 1;
                for (int i = num8; i <= num9; i++)
                {
                    stringBuilder.Append(string.Format("{0:X2}", array[i]));
                }
                int num10 = num6;
                int num11 = num6 + num7 - 1;
                for (int i = num10; i <= num11; i++)
                {
                    stringBuilder.Append(string.Format("{0:X2}", array[i]));
                }
                deviceID = stringBuilder.ToString();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                deviceID = "6327734381264876";
                ProjectData.ClearProjectError();
            }
            return deviceID;
        }

        /// <summary>
        /// Shows the device ID in an expiry message; Timerdemo_Tick calls it just before quitdemo.
        /// An exception is shown as its message instead.
        /// </summary>
        private void DeviceID_Load()
        {
            try
            {
                string deviceID = GetDeviceID();
                MessageBox.Show("DEMO. Time exceeded. The ID for this device is " + deviceID + "  register in www.gps-vendor.example");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                MessageBox.Show(ex2.Message.ToString());
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Returns false only when the transformed device ID equals conf.cm_key exactly, since
        /// StrCmp with false does a binary, case-sensitive compare; an empty or different key means
        /// demo mode. Form1_Load and every Timerdemo tick call it.
        /// </summary>
        private bool demo()
        {
            if ((StringType.StrCmp(this.decryp(Form1.GetDeviceID()), this.conf.cm_key, false) == 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a string into the value cm_key is compared against. Each character's code is
        /// written in decimal, and every other digit is kept. For the uppercase hex IDs from
        /// GetDeviceID every code has two digits, so this keeps the first digit of each. The digits
        /// are then taken in groups of three with the first two swapped and each group appended as
        /// hex, and the result's halves are finally swapped. Example "AB": codes give "6566", every
        /// other digit "66", too short for a group, so 66 becomes hex "42", and rotating gives
        /// "24".
        /// </summary>
        private string decryp(string dato1)
        {
            string text = "";
            string text2 = "";
            string text3 = "";
            int num = 0;
            string text4 = null;
            checked
            {
                int num2 = dato1.Length - 1;
                for (int i = num; i <= num2; i++)
                {
                    int num3 = (int)Strings.Asc(dato1[i]);
                    string text5 = num3.ToString();
                    text += text5;
                }
                int num4 = 0;
                int num5 = text.Length - 1;
                for (int i = num4; i <= num5; i += 2)
                {
                    text2 += Conversions.ToString(text[i]);
                }
                text = text2;
                // Each pass removes three digits, swaps the first two and appends the hex of the
                // number: "123" becomes "213", 213 decimal, appended as "D5".
                while (text.Length >= 3)
                {
                    try
                    {
                        text4 = text.Substring(0, 3);
                        text = text.Remove(0, 3);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        text = text.Substring(0, text.Length);
                        ProjectData.ClearProjectError();
                    }
                    char c = text4[0];
                    char c2 = text4[1];
                    text4 = Conversions.ToString(c2) + Conversions.ToString(c) + Conversions.ToString(text4[2]);
                    int i = Convert.ToInt32(text4);
                    text3 += Conversion.Hex(i).ToString();
                    try
                    {
                        text4 = text.Substring(0, 3);
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        text4 = text;
                        ProjectData.ClearProjectError();
                    }
                }
                // One or two digits left over are converted unswapped; for example "7" appends
                // "7".
                if (text.Length > 0)
                {
                    int i = Convert.ToInt32(text);
                    text3 += Conversion.Hex(i).ToString();
                }
                // Moves the first floor(length/2) characters to the end: "ABCDE" has 2 moved,
                // giving "CDEAB"; an empty result stays empty.
                int num6 = (int)Math.Round(Conversion.Int((double)text3.Length / 2.0));
                text2 = text3.Substring(0, num6);
                text3 = text3.Remove(0, num6);
                text3 += text2;
            }
            return text3;
        }

        /// <summary>
        /// Construction order matters: controls must exist before their images are set, the invoker
        /// before it is used, and settings must be loaded before setID and Form1_Load read them.
        /// </summary>
        public Form1()
        {
            base.Load += new EventHandler(this.Form1_Load);
            // Assigned through the property so the receiver events are hooked before any other
            // setup.
            this.GpsReceiver = new Receiver();
            this.mytracklog = new PositionCollection();
            this.winsock = new Cliente();
            this.conraw = 0;
            this.oStream = new MemoryStream();
            this.threadgps = false;
            this.ScreenBuff = new StringBuilder(4096);
            this.backgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.skin.bmp"));
            // Creates and wires every control; the button image assignments below would fail on
            // null buttons if they came first.
            this.InitializeComponent();
            this.ButtonEx1.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.Start.bmp"));
            this.ButtonEx3.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.config.bmp"));
            this.ButtonEx4.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.Stop.bmp"));
            this.ButtonEx5.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.exit.bmp"));
            this.ButtonEx6.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.play.bmp"));
            this.ButtonEx7.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.playstop.bmp"));
            this.ButtonEx8.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.setup.bmp"));
            this.ButtonEx9.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.chat.bmp"));
            this.ButtonExplaygps.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.Start.bmp"));
            this.ButtonExpstopgps.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.Stop.bmp"));
            this.ButtonExconfiggps.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.config.bmp"));
            this.botonmapa.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.map.bmp"));
            this.boton1.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.botonoem.bmp"));
            this.ButtonExplaylog.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.Start.bmp"));
            this.ButtonExstoplog.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.Stop.bmp"));
            this.ButtonExconfiglog.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.config.bmp"));
            this.controlInvoker = new ControlInvoker(this);
            this.consolatxt = "";
            // Seeds the RMC cache so a report, log line or POI opened before the receiver speaks
            // still has a sentence.
            this.nmea = "$GPRMC,153811.000,A,3650.2997,N,00226.6072,W,1.62,183.77,050705,,,A*7B";
            this.finred = true;
            // The receiver library's license key is set before openport can call Start.
            Receiver.SetLicenseKey("YOUR-GPS-SDK-LICENSE-KEY");
            this.Notify = new OpenNETCF.Windows.Forms.NotifyIcon();
            this.Notify.Visible = true;
            this.conf = new config();
            this.map = new mapa();
            this.chata = new chat();
            this.log = new logger();
            this.puntoinfo = new POI();
            // Settings are loaded before anything reads conf; setID then overwrites cm_id with the
            // real device ID.
            this.conf.loadconfig();
            // Writes the device ID into conf.cm_id and shows it in the config form's TextBox9;
            // called directly, as the window has no handle to invoke through yet.
            this.setID(null);
            // Sets principal.splashvar.cargado once construction has finished.
            principal.splashvar.cargado = true;
        }

        /// <summary>
        /// Paints only the skin bitmap, unscaled, over the form's client area; the controls draw
        /// themselves on top.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            Image backgroundImage = this.backgroundImage;
            Rectangle srcRect = new Rectangle(0, 0, this.backgroundImage.Width, this.backgroundImage.Height);
            Rectangle destRect = srcRect;
            srcRect = new Rectangle(0, 0, this.backgroundImage.Width, this.backgroundImage.Height);
            graphics.DrawImage(backgroundImage, destRect, srcRect, GraphicsUnit.Pixel);
        }

        internal virtual Timer Timer1
        {
            get
            {
                Timer result = this._Timer1;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._Timer1 != null)
                {
                    this._Timer1.Tick -= new EventHandler(this.Timer1_Tick);
                }
                this._Timer1 = value;
                if (this._Timer1 != null)
                {
                    this._Timer1.Tick += new EventHandler(this.Timer1_Tick);
                }
            }
        }

        internal virtual Timer timerexit
        {
            get
            {
                Timer result = this._timerexit;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._timerexit != null)
                {
                    this._timerexit.Tick -= new EventHandler(this.timerexit_Tick);
                }
                this._timerexit = value;
                if (this._timerexit != null)
                {
                    this._timerexit.Tick += new EventHandler(this.timerexit_Tick);
                }
            }
        }

        internal virtual PictureBox PictureBox1
        {
            get
            {
                PictureBox result = this._PictureBox1;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._PictureBox1 = value;
            }
        }

        internal virtual ButtonEx ButtonEx1
        {
            get
            {
                ButtonEx result = this._ButtonEx1;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonEx1 != null)
                {
                    this._ButtonEx1.Click -= new EventHandler(this.ButtonEx1_Click);
                }
                this._ButtonEx1 = value;
                if (this._ButtonEx1 != null)
                {
                    this._ButtonEx1.Click += new EventHandler(this.ButtonEx1_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonEx3
        {
            get
            {
                ButtonEx result = this._ButtonEx3;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonEx3 != null)
                {
                    this._ButtonEx3.Click -= new EventHandler(this.ButtonEx3_Click);
                }
                this._ButtonEx3 = value;
                if (this._ButtonEx3 != null)
                {
                    this._ButtonEx3.Click += new EventHandler(this.ButtonEx3_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonEx4
        {
            get
            {
                ButtonEx result = this._ButtonEx4;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonEx4 != null)
                {
                    this._ButtonEx4.Click -= new EventHandler(this.ButtonEx4_Click);
                }
                this._ButtonEx4 = value;
                if (this._ButtonEx4 != null)
                {
                    this._ButtonEx4.Click += new EventHandler(this.ButtonEx4_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonEx5
        {
            get
            {
                ButtonEx result = this._ButtonEx5;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonEx5 != null)
                {
                    this._ButtonEx5.Click -= new EventHandler(this.ButtonEx5_Click);
                }
                this._ButtonEx5 = value;
                if (this._ButtonEx5 != null)
                {
                    this._ButtonEx5.Click += new EventHandler(this.ButtonEx5_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonEx6
        {
            get
            {
                ButtonEx result = this._ButtonEx6;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonEx6 != null)
                {
                    this._ButtonEx6.Click -= new EventHandler(this.ButtonEx6_Click);
                }
                this._ButtonEx6 = value;
                if (this._ButtonEx6 != null)
                {
                    this._ButtonEx6.Click += new EventHandler(this.ButtonEx6_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonEx7
        {
            get
            {
                ButtonEx result = this._ButtonEx7;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonEx7 != null)
                {
                    this._ButtonEx7.Click -= new EventHandler(this.ButtonEx7_Click);
                }
                this._ButtonEx7 = value;
                if (this._ButtonEx7 != null)
                {
                    this._ButtonEx7.Click += new EventHandler(this.ButtonEx7_Click);
                }
            }
        }

        internal virtual PictureBox PictureBox2
        {
            get
            {
                PictureBox result = this._PictureBox2;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._PictureBox2 = value;
            }
        }

        internal virtual PictureBox PictureBoxNET
        {
            get
            {
                PictureBox result = this._PictureBoxNET;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._PictureBoxNET = value;
            }
        }

        internal virtual PictureBox PictureBoxGPS
        {
            get
            {
                PictureBox result = this._PictureBoxGPS;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._PictureBoxGPS = value;
            }
        }

        internal virtual PictureBox PictureBoxLOG
        {
            get
            {
                PictureBox result = this._PictureBoxLOG;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._PictureBoxLOG = value;
            }
        }

        internal virtual TextBox TextBox2
        {
            get
            {
                TextBox result = this._TextBox2;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._TextBox2 = value;
            }
        }

        internal virtual ButtonEx ButtonEx8
        {
            get
            {
                ButtonEx result = this._ButtonEx8;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonEx8 != null)
                {
                    this._ButtonEx8.Click -= new EventHandler(this.ButtonEx8_Click);
                }
                this._ButtonEx8 = value;
                if (this._ButtonEx8 != null)
                {
                    this._ButtonEx8.Click += new EventHandler(this.ButtonEx8_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonEx9
        {
            get
            {
                ButtonEx result = this._ButtonEx9;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonEx9 != null)
                {
                    this._ButtonEx9.Click -= new EventHandler(this.ButtonEx9_Click);
                }
                this._ButtonEx9 = value;
                if (this._ButtonEx9 != null)
                {
                    this._ButtonEx9.Click += new EventHandler(this.ButtonEx9_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonExpstopgps
        {
            get
            {
                ButtonEx result = this._ButtonExpstopgps;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonExpstopgps != null)
                {
                    this._ButtonExpstopgps.Click -= new EventHandler(this.ButtonExpstopgps_Click);
                }
                this._ButtonExpstopgps = value;
                if (this._ButtonExpstopgps != null)
                {
                    this._ButtonExpstopgps.Click += new EventHandler(this.ButtonExpstopgps_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonExconfiggps
        {
            get
            {
                ButtonEx result = this._ButtonExconfiggps;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonExconfiggps != null)
                {
                    this._ButtonExconfiggps.Click -= new EventHandler(this.ButtonExconfiggps_Click);
                }
                this._ButtonExconfiggps = value;
                if (this._ButtonExconfiggps != null)
                {
                    this._ButtonExconfiggps.Click += new EventHandler(this.ButtonExconfiggps_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonExplaygps
        {
            get
            {
                ButtonEx result = this._ButtonExplaygps;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonExplaygps != null)
                {
                    this._ButtonExplaygps.Click -= new EventHandler(this.ButtonExplaygps_Click);
                }
                this._ButtonExplaygps = value;
                if (this._ButtonExplaygps != null)
                {
                    this._ButtonExplaygps.Click += new EventHandler(this.ButtonExplaygps_Click);
                }
            }
        }

        internal virtual PictureBox PictureBoxvalid
        {
            get
            {
                PictureBox result = this._PictureBoxvalid;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._PictureBoxvalid = value;
            }
        }

        internal virtual TextBox StatusBar
        {
            get
            {
                TextBox result = this._StatusBar;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._StatusBar = value;
            }
        }

        internal virtual TextBox Latitude
        {
            get
            {
                TextBox result = this._Latitude;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._Latitude = value;
            }
        }

        internal virtual TextBox Longitude
        {
            get
            {
                TextBox result = this._Longitude;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._Longitude = value;
            }
        }

        internal virtual Timer timergps
        {
            get
            {
                Timer result = this._timergps;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._timergps != null)
                {
                    this._timergps.Tick -= new EventHandler(this.timergps_Tick);
                }
                this._timergps = value;
                if (this._timergps != null)
                {
                    this._timergps.Tick += new EventHandler(this.timergps_Tick);
                }
            }
        }

        internal virtual ButtonEx botonmapa
        {
            get
            {
                ButtonEx result = this._botonmapa;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._botonmapa != null)
                {
                    this._botonmapa.Click -= new EventHandler(this.botonmapa_Click);
                }
                this._botonmapa = value;
                if (this._botonmapa != null)
                {
                    this._botonmapa.Click += new EventHandler(this.botonmapa_Click);
                }
            }
        }

        internal virtual TextBox statuslog
        {
            get
            {
                TextBox result = this._statuslog;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._statuslog = value;
            }
        }

        /// <summary>
        /// This stop-log button is wired to ButtonEx2_Click_1, a handler whose name does not match
        /// the button.
        /// </summary>
        internal virtual ButtonEx ButtonExstoplog
        {
            get
            {
                ButtonEx result = this._ButtonExstoplog;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonExstoplog != null)
                {
                    this._ButtonExstoplog.Click -= new EventHandler(this.ButtonEx2_Click_1);
                }
                this._ButtonExstoplog = value;
                if (this._ButtonExstoplog != null)
                {
                    this._ButtonExstoplog.Click += new EventHandler(this.ButtonEx2_Click_1);
                }
            }
        }

        internal virtual ButtonEx ButtonExconfiglog
        {
            get
            {
                ButtonEx result = this._ButtonExconfiglog;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonExconfiglog != null)
                {
                    this._ButtonExconfiglog.Click -= new EventHandler(this.ButtonExconfiglog_Click);
                }
                this._ButtonExconfiglog = value;
                if (this._ButtonExconfiglog != null)
                {
                    this._ButtonExconfiglog.Click += new EventHandler(this.ButtonExconfiglog_Click);
                }
            }
        }

        internal virtual ButtonEx ButtonExplaylog
        {
            get
            {
                ButtonEx result = this._ButtonExplaylog;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._ButtonExplaylog != null)
                {
                    this._ButtonExplaylog.Click -= new EventHandler(this.ButtonExplaylog_Click);
                }
                this._ButtonExplaylog = value;
                if (this._ButtonExplaylog != null)
                {
                    this._ButtonExplaylog.Click += new EventHandler(this.ButtonExplaylog_Click);
                }
            }
        }

        internal virtual Timer Timerdemo
        {
            get
            {
                Timer result = this._Timerdemo;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._Timerdemo != null)
                {
                    this._Timerdemo.Tick -= new EventHandler(this.Timerdemo_Tick);
                }
                this._Timerdemo = value;
                if (this._Timerdemo != null)
                {
                    this._Timerdemo.Tick += new EventHandler(this.Timerdemo_Tick);
                }
            }
        }

        internal virtual TextBox distancia
        {
            get
            {
                TextBox result = this._distancia;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._distancia = value;
            }
        }

        internal virtual TextBox Speed
        {
            get
            {
                TextBox result = this._Speed;
                return result;
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._Speed = value;
            }
        }

        /// <summary>
        /// The "POI" button; its handler is boton_Click.
        /// </summary>
        internal virtual ButtonEx boton1
        {
            get
            {
                ButtonEx result = this._boton1;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this._boton1 != null)
                {
                    this._boton1.Click -= new EventHandler(this.boton_Click);
                }
                this._boton1 = value;
                if (this._boton1 != null)
                {
                    this._boton1.Click += new EventHandler(this.boton_Click);
                }
            }
        }

        /// <summary>
        /// Creates every control through its property so Click and Tick handlers attach as each is
        /// built. Timer1 starts enabled at 5000 ms. The timergps interval is replaced by
        /// setsettinggps. Timerdemo waits 1800000 ms (30 minutes) and is only enabled by
        /// Form1_Load. The window text "BRABENIA" is what Notify_Click and Form1_Load search for
        /// with FindWindow, so renaming it breaks both.
        /// </summary>
        private void InitializeComponent()
        {
             ResourceManager resources = new ResourceManager(typeof(Form1));
            this.Timer1 = new Timer();
            this.timerexit = new Timer();
            this.Longitude = new TextBox();
            this.boton1 = new ButtonEx();
            this.Speed = new TextBox();
            this.distancia = new TextBox();
            this.Timerdemo = new Timer();
            this.ButtonExplaylog = new ButtonEx();
            this.ButtonExconfiglog = new ButtonEx();
            this.ButtonExstoplog = new ButtonEx();
            this.statuslog = new TextBox();
            this.botonmapa = new ButtonEx();
            this.timergps = new Timer();
            this.Latitude = new TextBox();
            this.StatusBar = new TextBox();
            this.PictureBoxvalid = new PictureBox();
            this.ButtonExplaygps = new ButtonEx();
            this.ButtonExconfiggps = new ButtonEx();
            this.ButtonExpstopgps = new ButtonEx();
            this.ButtonEx9 = new ButtonEx();
            this.ButtonEx8 = new ButtonEx();
            this.TextBox2 = new TextBox();
            this.PictureBoxLOG = new PictureBox();
            this.PictureBoxGPS = new PictureBox();
            this.PictureBoxNET = new PictureBox();
            this.PictureBox2 = new PictureBox();
            this.ButtonEx7 = new ButtonEx();
            this.ButtonEx6 = new ButtonEx();
            this.ButtonEx5 = new ButtonEx();
            this.ButtonEx4 = new ButtonEx();
            this.ButtonEx3 = new ButtonEx();
            this.ButtonEx1 = new ButtonEx();
            this.PictureBox1 = new PictureBox();
            this.Timer1.Enabled = true;
            this.Timer1.Interval = 5000;
            this.timerexit.Interval = 5000;
            this.PictureBox1.Image = (Image)resources.GetObject("PictureBox1.Image");
            this.PictureBox1.Size = new Size(232, 275);
            this.PictureBox1.Visible = false;
            this.ButtonEx1.ActiveBackgroundImage = (Image)resources.GetObject("ButtonEx1.ActiveBackgroundImage");
            this.ButtonEx1.ActiveForeColor =  Color.Transparent;
            this.ButtonEx1.BackColor =  Color.FromArgb(255, 128, 0);
            this.ButtonEx1.BorderStyle = BorderStyle.None;
            this.ButtonEx1.DisabledBackgroundImage = (Image)resources.GetObject("ButtonEx1.DisabledBackgroundImage");
            this.ButtonEx1.Location = new Point(168, 71);
            this.ButtonEx1.Size = new Size(29, 29);
            this.ButtonEx1.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonEx1.TransparentImage = false;
            this.ButtonEx3.ActiveBackgroundImage = (Image)resources.GetObject("ButtonEx3.ActiveBackgroundImage");
            this.ButtonEx3.ActiveForeColor = Color.Orange;
            this.ButtonEx3.BorderStyle = BorderStyle.None;
            this.ButtonEx3.DisabledBackgroundImage = (Image)resources.GetObject("ButtonEx3.DisabledBackgroundImage");
            this.ButtonEx3.Location = new Point(174, 100);
            this.ButtonEx3.Size = new Size(48, 19);
            this.ButtonEx3.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonEx3.TransparentImage = false;
            this.ButtonEx4.ActiveBackgroundImage = (Image)resources.GetObject("ButtonEx4.ActiveBackgroundImage");
            this.ButtonEx4.BorderStyle = BorderStyle.None;
            this.ButtonEx4.DisabledBackgroundImage = (Image)resources.GetObject("ButtonEx4.DisabledBackgroundImage");
            this.ButtonEx4.Location = new Point(198, 76);
            this.ButtonEx4.Size = new Size(24, 24);
            this.ButtonEx4.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonEx4.TransparentImage = false;
            this.ButtonEx5.ActiveBackgroundImage = (Image)resources.GetObject("ButtonEx5.ActiveBackgroundImage");
            this.ButtonEx5.BorderStyle = BorderStyle.None;
            this.ButtonEx5.DisabledBackgroundImage = (Image)resources.GetObject("ButtonEx5.DisabledBackgroundImage");
            this.ButtonEx5.Location = new Point(206, 31);
            this.ButtonEx5.Size = new Size(22, 22);
            this.ButtonEx5.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonEx5.TransparentImage = false;
            this.ButtonEx6.ActiveBackgroundImage = (Image)resources.GetObject("ButtonEx6.ActiveBackgroundImage");
            this.ButtonEx6.BorderStyle = BorderStyle.None;
            this.ButtonEx6.DisabledBackgroundImage = (Image)resources.GetObject("ButtonEx6.DisabledBackgroundImage");
            this.ButtonEx6.Location = new Point(82, 6);
            this.ButtonEx6.Size = new Size(44, 44);
            this.ButtonEx6.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonEx6.TransparentImage = false;
            this.ButtonEx7.ActiveBackgroundImage = (Image)resources.GetObject("ButtonEx7.ActiveBackgroundImage");
            this.ButtonEx7.BorderStyle = BorderStyle.None;
            this.ButtonEx7.DisabledBackgroundImage = (Image)resources.GetObject("ButtonEx7.DisabledBackgroundImage");
            this.ButtonEx7.Location = new Point(126, 12);
            this.ButtonEx7.Size = new Size(37, 37);
            this.ButtonEx7.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonEx7.TransparentImage = false;
            this.PictureBox2.Image = (Image)resources.GetObject("PictureBox2.Image");
            this.PictureBox2.Location = new Point(44, 70);
            this.PictureBox2.Size = new Size(16, 16);
            this.PictureBoxNET.Image = (Image)resources.GetObject("PictureBoxNET.Image");
            this.PictureBoxNET.Location = new Point(10, 80);
            this.PictureBoxNET.Size = new Size(29, 29);
            this.PictureBoxGPS.Image = (Image)resources.GetObject("PictureBoxGPS.Image");
            this.PictureBoxGPS.Location = new Point(10, 160);
            this.PictureBoxGPS.Size = new Size(29, 29);
            this.PictureBoxLOG.Image = (Image)resources.GetObject("PictureBoxLOG.Image");
            this.PictureBoxLOG.Location = new Point(10, 238);
            this.PictureBoxLOG.Size = new Size(29, 29);
            this.TextBox2.BackColor =  Color.Black;
            this.TextBox2.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);
            this.TextBox2.ForeColor =  Color.White;
            this.TextBox2.Location = new Point(47, 100);
            this.TextBox2.Size = new Size(116, 18);
            this.TextBox2.Text = "";
            this.ButtonEx8.ActiveBackgroundImage = (Image)resources.GetObject("ButtonEx8.ActiveBackgroundImage");
            this.ButtonEx8.BorderStyle = BorderStyle.None;
            this.ButtonEx8.DisabledBackgroundImage = (Image)resources.GetObject("ButtonEx8.DisabledBackgroundImage");
            this.ButtonEx8.Location = new Point(30, 46);
            this.ButtonEx8.Size = new Size(50, 20);
            this.ButtonEx8.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonEx8.TransparentImage = false;
            this.ButtonEx9.ActiveBackgroundImage = (Image)resources.GetObject("ButtonEx9.ActiveBackgroundImage");
            this.ButtonEx9.ActiveForeColor =  Color.Transparent;
            this.ButtonEx9.BackColor =  Color.Transparent;
            this.ButtonEx9.BorderStyle = BorderStyle.None;
            this.ButtonEx9.DisabledBackgroundImage = (Image)resources.GetObject("ButtonEx9.DisabledBackgroundImage");
            this.ButtonEx9.Location = new Point(104, 70);
            this.ButtonEx9.Size = new Size(29, 29);
            this.ButtonEx9.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonEx9.TransparentImage = false;
            this.ButtonExpstopgps.ActiveBackgroundImage = (Image)resources.GetObject("ButtonExpstopgps.ActiveBackgroundImage");
            this.ButtonExpstopgps.BorderStyle = BorderStyle.None;
            this.ButtonExpstopgps.DisabledBackgroundImage = (Image)resources.GetObject("ButtonExpstopgps.DisabledBackgroundImage");
            this.ButtonExpstopgps.Location = new Point(200, 130);
            this.ButtonExpstopgps.Size = new Size(24, 24);
            this.ButtonExpstopgps.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonExpstopgps.TransparentImage = false;
            this.ButtonExconfiggps.ActiveBackgroundImage = (Image)resources.GetObject("ButtonExconfiggps.ActiveBackgroundImage");
            this.ButtonExconfiggps.ActiveForeColor = Color.Orange;
            this.ButtonExconfiggps.BorderStyle = BorderStyle.None;
            this.ButtonExconfiggps.DisabledBackgroundImage = (Image)resources.GetObject("ButtonExconfiggps.DisabledBackgroundImage");
            this.ButtonExconfiggps.Location = new Point(176, 154);
            this.ButtonExconfiggps.Size = new Size(48, 19);
            this.ButtonExconfiggps.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonExconfiggps.TransparentImage = false;
            this.ButtonExplaygps.ActiveBackgroundImage = (Image)resources.GetObject("ButtonExplaygps.ActiveBackgroundImage");
            this.ButtonExplaygps.ActiveForeColor =  Color.Transparent;
            this.ButtonExplaygps.BackColor =  Color.FromArgb(255, 128, 0);
            this.ButtonExplaygps.BorderStyle = BorderStyle.None;
            this.ButtonExplaygps.DisabledBackgroundImage = (Image)resources.GetObject("ButtonExplaygps.DisabledBackgroundImage");
            this.ButtonExplaygps.Location = new Point(170, 125);
            this.ButtonExplaygps.Size = new Size(29, 29);
            this.ButtonExplaygps.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonExplaygps.TransparentImage = false;
            this.Longitude.BackColor =  Color.FromArgb(255, 192, 128);
            this.Longitude.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);
            this.Longitude.ForeColor =  Color.Black;
            this.Longitude.Location = new Point(82, 161);
            this.Longitude.Size = new Size(87, 18);
            this.Longitude.Text = "";
            this.Latitude.BackColor =  Color.FromArgb(255, 192, 128);
            this.Latitude.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);
            this.Latitude.ForeColor =  Color.Black;
            this.Latitude.Location = new Point(82, 183);
            this.Latitude.Size = new Size(87, 18);
            this.Latitude.Text = "";
            this.StatusBar.BackColor =  Color.Black;
            this.StatusBar.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);
            this.StatusBar.ForeColor =  Color.White;
            this.StatusBar.Location = new Point(29, 204);
            this.StatusBar.Size = new Size(193, 18);
            this.StatusBar.Text = "";
            this.distancia.BackColor =  Color.FromArgb(255, 192, 128);
            this.distancia.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);
            this.distancia.ForeColor =  Color.Black;
            this.distancia.Location = new Point(191, 184);
            this.distancia.Size = new Size(31, 18);
            this.distancia.Text = "";
            this.PictureBoxvalid.Image = (Image)resources.GetObject("PictureBoxvalid.Image");
            this.PictureBoxvalid.Location = new Point(42, 127);
            this.PictureBoxvalid.Size = new Size(16, 16);
            this.Speed.BackColor =  Color.FromArgb(255, 192, 128);
            this.Speed.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);
            this.Speed.ForeColor =  Color.Black;
            this.Speed.Location = new Point(123, 129);
            this.Speed.Size = new Size(46, 18);
            this.Speed.Text = "";
            this.timergps.Interval = 5000;
            this.botonmapa.ActiveBackgroundImage = (Image)resources.GetObject("botonmapa.ActiveBackgroundImage");
            this.botonmapa.ActiveForeColor =  Color.Transparent;
            this.botonmapa.BackColor =  Color.Transparent;
            this.botonmapa.BorderStyle = BorderStyle.None;
            this.botonmapa.DisabledBackgroundImage = (Image)resources.GetObject("botonmapa.DisabledBackgroundImage");
            this.botonmapa.Location = new Point(137, 72);
            this.botonmapa.Size = new Size(27, 27);
            this.botonmapa.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.botonmapa.TransparentImage = false;
            this.boton1.ActiveBackgroundImage = (Image)resources.GetObject("boton1.ActiveBackgroundImage");
            this.boton1.ActiveForeColor =  Color.Transparent;
            this.boton1.BackColor =  Color.Transparent;
            this.boton1.BorderStyle = BorderStyle.None;
            this.boton1.DisabledBackgroundImage = (Image)resources.GetObject("boton1.DisabledBackgroundImage");
            this.boton1.Font = new Font("Tahoma", 6.75f, FontStyle.Regular);
            this.boton1.Location = new Point(130, 49);
            this.boton1.Size = new Size(20, 20);
            this.boton1.Text = "POI";
            this.boton1.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.boton1.TransparentImage = false;
            this.statuslog.BackColor =  Color.Black;
            this.statuslog.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);
            this.statuslog.ForeColor =  Color.White;
            this.statuslog.Location = new Point(47, 253);
            this.statuslog.Size = new Size(116, 18);
            this.statuslog.Text = "";
            this.ButtonExstoplog.ActiveBackgroundImage = (Image)resources.GetObject("ButtonExstoplog.ActiveBackgroundImage");
            this.ButtonExstoplog.BorderStyle = BorderStyle.None;
            this.ButtonExstoplog.DisabledBackgroundImage = (Image)resources.GetObject("ButtonExstoplog.DisabledBackgroundImage");
            this.ButtonExstoplog.Location = new Point(200, 233);
            this.ButtonExstoplog.Size = new Size(24, 24);
            this.ButtonExstoplog.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonExstoplog.TransparentImage = false;
            this.ButtonExconfiglog.ActiveBackgroundImage = (Image)resources.GetObject("ButtonExconfiglog.ActiveBackgroundImage");
            this.ButtonExconfiglog.ActiveForeColor = Color.Orange;
            this.ButtonExconfiglog.BorderStyle = BorderStyle.None;
            this.ButtonExconfiglog.DisabledBackgroundImage = (Image)resources.GetObject("ButtonExconfiglog.DisabledBackgroundImage");
            this.ButtonExconfiglog.Location = new Point(176, 257);
            this.ButtonExconfiglog.Size = new Size(48, 19);
            this.ButtonExconfiglog.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonExconfiglog.TransparentImage = false;
            this.ButtonExplaylog.ActiveBackgroundImage = (Image)resources.GetObject("ButtonExplaylog.ActiveBackgroundImage");
            this.ButtonExplaylog.ActiveForeColor =  Color.Transparent;
            this.ButtonExplaylog.BackColor =  Color.FromArgb(255, 128, 0);
            this.ButtonExplaylog.BorderStyle = BorderStyle.None;
            this.ButtonExplaylog.DisabledBackgroundImage = (Image)resources.GetObject("ButtonExplaylog.DisabledBackgroundImage");
            this.ButtonExplaylog.Location = new Point(170, 228);
            this.ButtonExplaylog.Size = new Size(29, 29);
            this.ButtonExplaylog.TextAlign = OpenNETCF.Drawing.ContentAlignment.MiddleCenter;
            this.ButtonExplaylog.TransparentImage = false;
            this.Timerdemo.Interval = 1800000;

            this.ClientSize = new Size(240, 278);
            this.Controls.Add(this.ButtonExstoplog);
            this.Controls.Add(this.ButtonExconfiglog);
            this.Controls.Add(this.ButtonExplaylog);
            this.Controls.Add(this.statuslog);
            this.Controls.Add(this.boton1);
            this.Controls.Add(this.botonmapa);
            this.Controls.Add(this.Speed);
            this.Controls.Add(this.PictureBoxvalid);
            this.Controls.Add(this.distancia);
            this.Controls.Add(this.StatusBar);
            this.Controls.Add(this.Latitude);
            this.Controls.Add(this.Longitude);
            this.Controls.Add(this.ButtonExpstopgps);
            this.Controls.Add(this.ButtonExconfiggps);
            this.Controls.Add(this.ButtonExplaygps);
            this.Controls.Add(this.ButtonEx9);
            this.Controls.Add(this.ButtonEx8);
            this.Controls.Add(this.TextBox2);
            this.Controls.Add(this.PictureBoxLOG);
            this.Controls.Add(this.PictureBoxGPS);
            this.Controls.Add(this.PictureBoxNET);
            this.Controls.Add(this.ButtonEx7);
            this.Controls.Add(this.PictureBox2);
            this.Controls.Add(this.ButtonEx6);
            this.Controls.Add(this.ButtonEx5);
            this.Controls.Add(this.ButtonEx4);
            this.Controls.Add(this.ButtonEx3);
            this.Controls.Add(this.ButtonEx1);
            this.Controls.Add(this.PictureBox1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Text = "BRABENIA";
        }

        private void ButtonExplaygps_Click(object sender, EventArgs e)
        {
            this.openport();
        }

        private void ButtonExpstopgps_Click(object sender, EventArgs e)
        {
            this.closeport();
        }

        /// <summary>
        /// Receiver status handlers share one pattern: set CurrentStatus, switch the GPS icon
        /// through controlInvoker, then block on Invoke until the status box shows the new text.
        /// </summary>
        private void GPS_Connecting(object sender, DeviceSettingsEventArgs e)
        {
            this.CurrentStatus = "Connecting to GPS device on " + e.DeviceSettings.ComPort.ToString();
            this.controlInvoker.Invoke(new MethodCallInvoker(this.updateconectinggps));
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        /// <summary>
        /// "Connected" only means the port opened; GPS_FixObtained later switches the valid LED.
        /// </summary>
        private void GPS_Connected(object sender, EventArgs e)
        {
            this.CurrentStatus = "Connected to GPS device, waiting for reply...";
            this.controlInvoker.Invoke(new MethodCallInvoker(this.updateconectedgps));
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_Disconnecting(object sender, DeviceSettingsEventArgs e)
        {
            this.CurrentStatus = "Disconnecting from GPS device on " + e.DeviceSettings.ComPort.ToString() + "...";
            this.controlInvoker.Invoke(new MethodCallInvoker(this.updatedisconectinggps));
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_Disconnected(object sender, EventArgs e)
        {
            this.CurrentStatus = "Disconnected from GPS device.";
            this.controlInvoker.Invoke(new MethodCallInvoker(this.updatedisconectedgps));
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        public static bool IsDeviceCradled()
        {
            bool result;
            try
            {
                string text = Dns.GetHostName();
                IPHostEntry hostByName = Dns.GetHostByName(text);
                string b = hostByName.AddressList[0].ToString();
                if (StringType.StrCmp(b, IPAddress.Parse(Home).ToString(), false) != 0)
                {
                    result = true;
                    return result;
                }
                result = false;
            }
            catch (WebException ex)
            {
                ProjectData.SetProjectError(ex);
                WebException ex2 = ex;
                result = false;
                ProjectData.ClearProjectError();
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private void UpdateUI(object[] arguments)
        {
        }

        /// <summary>
        /// Expects the received bitmap in arguments[0] and its stream in arguments[1]; storing the
        /// stream in map.sf is what lets botonmapa_Click open the map, and the alarm icon stays
        /// until demap runs.
        /// </summary>
        private void actualizaimagen(object[] arguments)
        {
            this.map.sf = (MemoryStream)arguments[1];
            this.map.PictureBox1.Image = (Image)arguments[0];
            this.botonmapa.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.mapalarm.bmp"));
        }

        /// <summary>
        /// PictureBox2 is the server LED: on for onserverup, off for onserverdown.
        /// </summary>
        private void updateserveron(object[] arguments)
        {
            this.PictureBox2.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.ledon.bmp"));
        }

        private void updateserveroff(object[] arguments)
        {
            this.PictureBox2.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.ledoff.bmp"));
        }

        private void updateruningon(object[] arguments)
        {
        }

        private void updateruningoff(object[] arguments)
        {
        }

        private void actualizaspeed(object[] arguments)
        {
            this.Speed.Text = Conversions.ToString(arguments[0]);
        }

        private void updatedistance(object[] arguments)
        {
            this.distancia.Text = Conversions.ToString(arguments[0]);
        }

        /// <summary>
        /// Takes latitude in arguments[0] and longitude in arguments[1], the reverse of the
        /// Latitude/Longitude order used in UpdatePosition calls.
        /// </summary>
        private void actualizalonlat(object[] arguments)
        {
            this.Latitude.Text = Conversions.ToString(arguments[0]);
            this.Longitude.Text = Conversions.ToString(arguments[1]);
        }

        /// <summary>
        /// Only arguments[0] is read, so estadored's second copy of the flag is ignored; true shows
        /// the green network icon, false the red one.
        /// </summary>
        private void Updatechecked01(object[] arguments)
        {
            if (Conversions.ToBoolean(arguments[0]))
            {
                this.PictureBoxNET.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.netve.bmp"));
                return;
            }
            this.PictureBoxNET.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.netro.bmp"));
        }

        /// <summary>
        /// Log icon: true from onlogup, false from onlogdown.
        /// </summary>
        private void Updatelog(object[] arguments)
        {
            if (Conversions.ToBoolean(arguments[0]))
            {
                this.PictureBoxLOG.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.logve.bmp"));
                return;
            }
            this.PictureBoxLOG.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.logro.bmp"));
        }

        /// <summary>
        /// Fix LED on PictureBoxvalid: on from GPS_FixObtained, off from GPS_FixLost.
        /// </summary>
        private void updatevalidgps(object[] arguments)
        {
            this.PictureBoxvalid.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.ledon.bmp"));
        }

        private void updateinvalidgps(object[] arguments)
        {
            this.PictureBoxvalid.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.ledoff.bmp"));
        }

        private void updateporttrue(object[] arguments)
        {
            this.PictureBoxGPS.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.gpsve.bmp"));
        }

        /// <summary>
        /// While connecting or disconnecting the GPS icon shows the intermediate image, then the
        /// green or red one once the state settles.
        /// </summary>
        private void updateconectinggps(object[] arguments)
        {
            this.PictureBoxGPS.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.gpsna.bmp"));
        }

        private void updateconectedgps(object[] arguments)
        {
            this.PictureBoxGPS.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.gpsve.bmp"));
        }

        private void updatedisconectinggps(object[] arguments)
        {
            this.PictureBoxGPS.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.gpsna.bmp"));
        }

        private void updatedisconectedgps(object[] arguments)
        {
            this.PictureBoxGPS.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.gpsro.bmp"));
        }

        private void updateportfalse(object[] arguments)
        {
            this.PictureBoxGPS.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.gpsro.bmp"));
        }

        /// <summary>
        /// Only disables ButtonEx4 (network stop); ButtonEx1 is enabled again only by activastart
        /// on the client's playonstopoff event.
        /// </summary>
        private void activastartsolo(object[] arguments)
        {
            this.ButtonEx4.Enabled = false;
        }

        /// <summary>
        /// Only disables ButtonEx1 so a second tap cannot start the client again before it reports
        /// its state.
        /// </summary>
        private void desactivastartsolo(object[] arguments)
        {
            this.ButtonEx1.Enabled = false;
        }

        /// <summary>
        /// activastart and desactivastart keep exactly one of the network start (ButtonEx1) and
        /// stop (ButtonEx4) buttons enabled, driven by the client's events.
        /// </summary>
        private void activastart(object[] arguments)
        {
            this.ButtonEx1.Enabled = true;
            this.ButtonEx4.Enabled = false;
        }

        private void desactivastart(object[] arguments)
        {
            this.ButtonEx1.Enabled = false;
            this.ButtonEx4.Enabled = true;
        }

        /// <summary>
        /// Copies network settings from conf; Conversion.Val parses the leading number, so "8080"
        /// gives port 8080 and a non-numeric text gives 0. cg_fre is seconds, so "2.5" gives fre
        /// 2500.
        /// </summary>
        private void configuracion(object[] arguments)
        {
            this.ip = this.conf.cn_ip;
            this.port = (int)Math.Round(Conversion.Val(this.conf.cn_port));
            this.login = this.conf.cn_login;
            this.pass = this.conf.cn_pass;
            this.fre = (int)Math.Round(Conversion.Val(this.conf.cg_fre) * 1000.0);
        }

        /// <summary>
        /// Recomputes fre alone, with the same seconds-to-milliseconds rule as configuracion.
        /// </summary>
        private void frecuen(object[] arguments)
        {
            this.fre = (int)Math.Round(Conversion.Val(this.conf.cg_fre) * 1000.0);
        }

        /// <summary>
        /// Needs conf and its TextBox9 to exist; the constructor calls it right after loadconfig.
        /// </summary>
        private void setID(object[] arguments)
        {
            this.conf.cm_id = Form1.GetDeviceID();
            this.conf.TextBox9.Text = this.conf.cm_id;
        }

        /// <summary>
        /// Replaces, not appends: TextBox2 shows only the latest network or status message.
        /// </summary>
        private void consola(object[] arguments)
        {
            this.TextBox2.Text = Conversions.ToString(arguments[0]);
        }

        private void consolalog(object[] arguments)
        {
            this.statuslog.Text = Conversions.ToString(arguments[0]);
        }

        /// <summary>
        /// Appends the line to consolatxt, rewrites the chat box with the whole history and
        /// switches the chat button to its alarm image until dechat resets it.
        /// </summary>
        private void panelchat(object[] arguments)
        {
            this.consolatxt = this.consolatxt + Conversions.ToString(arguments[0]) + "\r\n";
            this.chata.TextBox1.Text = this.consolatxt;
            this.ButtonEx9.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.chatalarm.bmp"));
        }

        /// <summary>
        /// Mirrors the status into the config form's sb box too; DoEvents lets the text repaint
        /// while the receiver is still busy.
        /// </summary>
        public void UpdateStatusBar(object sender, EventArgs e)
        {
            this.StatusBar.Text = this.CurrentStatus;
            this.conf.sb.Text = this.CurrentStatus;
            Application.DoEvents();
        }

        /// <summary>
        /// Reads the receiver's current values, not the event's: metric mode shows km/h and metres,
        /// otherwise mph and feet. The distancia box receives altitude.
        /// </summary>
        private void UpdatePosition(object sender, EventArgs e)
        {
            this.Latitude.Text = this.GpsReceiver.Position.Latitude.ToString();
            this.Longitude.Text = this.GpsReceiver.Position.Longitude.ToString();
            if (this.conf.cg_metric)
            {
                this.Speed.Text = this.GpsReceiver.Speed.ToKilometersPerHour().ToString();
                this.distancia.Text = this.GpsReceiver.Altitude.ToMeters().ToString();
                return;
            }
            this.Speed.Text = this.GpsReceiver.Speed.ToStatuteMilesPerHour().ToString();
            this.distancia.Text = this.GpsReceiver.Altitude.ToFeet().ToString();
        }

        /// <summary>
        /// In distance mode each position is cloned into the track log and its total length in
        /// metres is compared with cg_fre. For example, with cg_fre "500" points build up until the
        /// track reaches 500 m; then the log is cleared and one report is sent, so the count
        /// restarts from zero.
        /// </summary>
        private void GPS_PositionChanged(object sender, PositionEventArgs e)
        {
            this.Invoke(new EventHandler(this.UpdatePosition));
            if (this.conf.cg_distance)
            {
                this.mytracklog.Add(e.Position.Clone());
                Distance distance = this.mytracklog.TotalDistance.ToMeters();
                if (distance.Value >= Conversion.Val(this.conf.cg_fre.ToString()))
                {
                    this.mytracklog.Clear();
                    this.yatoca();
                }
            }
        }

        private void CloseForm(object[] arguments)
        {
            this.Close();
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.GpsReceiver.Stop();
        }

        /// <summary>
        /// Finds the main window by its "BRABENIA" title and brings it forward, then plays a sound.
        /// </summary>
        private void Notify_Click(object sender, EventArgs e)
        {
            IntPtr window = OpenNETCF.Win32.Win32Window.FindWindow(null, "BRABENIA");
            OpenNETCF.Win32.Win32Window.SetForegroundWindow(window);
            Sound sound = new Sound("");
            sound.Play();
        }

        /// <summary>
        /// Swaps the GPS buttons first, cancels any detection still running, sets automatic
        /// detection, applies the configured port settings and starts the receiver. Any exception
        /// is shown as "Cannot Connect".
        /// </summary>
        public void openport()
        {
            try
            {
                this.ButtonExplaygps.Enabled = false;
                this.ButtonExpstopgps.Enabled = true;
                try
                {
                    if (DeviceSettingsDetector.IsDetectionInProgress)
                    {
                        DeviceSettingsDetector.Cancel();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                this.CurrentStatus = "Start GPS";
                this.Invoke(new EventHandler(this.UpdateStatusBar));
                DeviceSettingsDetector.DetectionMode = DeviceDetectionMode.Automatic;
                DeviceSettingsDetector.PerformanceMode = DetectionPerformanceMode.Normal;
                // No automatic reconnection attempts; a lost receiver stays disconnected until
                // openport runs again.
                this.GpsReceiver.AutomaticReconnectionMaximumRetries = 0;
                // Clears the track so distance mode counts from this start, not from an earlier
                // session.
                this.mytracklog.Clear();
                this.setsettinggps();
                this.GpsReceiver.Start();
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                MessageBox.Show(ex4.Message, "Cannot Connect", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Port and parity combo positions are the enum values; baud rate, data bits and stop bits
        /// are looked up by the combo item's text, e.g. "Baud4800". Time mode also sets timergps
        /// to cg_fre seconds, e.g. "30" gives 30000 ms; otherwise the timer is stopped and only
        /// distance mode can trigger reports.
        /// </summary>
        public void setsettinggps()
        {
            this.GpsReceiver.Device.Settings.ComPort = (ComPort)this.conf.cg_com;
            this.GpsReceiver.Device.Settings.BaudRate = (BaudRate)Enum.Parse(typeof(BaudRate), this.conf.ComboBaud.Items[this.conf.cg_baud].ToString());
            this.GpsReceiver.Device.Settings.DataBits = (DataBit)Enum.Parse(typeof(DataBit), this.conf.Combodata.Items[this.conf.cg_data].ToString());
            this.GpsReceiver.Device.Settings.Parity = (Parity)this.conf.cg_pary;
            this.GpsReceiver.Device.Settings.StopBits = (StopBit)Enum.Parse(typeof(StopBit), this.conf.ComboSTOP.Items[this.conf.cg_stop].ToString());
            this.GpsReceiver.AutomaticReconnectionTimeoutPerAttempt = 10000;
            if (this.conf.cg_time)
            {
                this.intervalogps(this.conf.cg_fre);
                this.timergps.Enabled = true;
                return;
            }
            this.timergps.Enabled = false;
        }

        /// <summary>
        /// Sets the report timer to frecuencia seconds; a value that rounds below 1 ms or past
        /// int.MaxValue leaves the interval as it is.
        /// </summary>
        internal void intervalogps(string frecuencia)
        {
            double milliseconds = Math.Round(Conversion.Val(frecuencia) * 1000.0);
            if (milliseconds >= 1 && milliseconds <= int.MaxValue)
            {
                this.timergps.Interval = (int)milliseconds;
            }
        }

        /// <summary>
        /// Cancels detection, restores the GPS buttons, stops the report timer, then stops and
        /// resets the receiver; quit, quitdemo and ButtonEx7 all reuse it.
        /// </summary>
        public void closeport()
        {
            try
            {
                if (DeviceSettingsDetector.IsDetectionInProgress)
                {
                    DeviceSettingsDetector.Cancel();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            this.ButtonExplaygps.Enabled = true;
            this.ButtonExpstopgps.Enabled = false;
            this.timergps.Enabled = false;
            this.GpsReceiver.Stop();
            this.GpsReceiver.Reset();
        }

        /// <summary>
        /// Backs the RMC cache used by yatoca, the log and the POI form.
        /// </summary>
        public string nmeastring
        {
            get
            {
                string result = this.nmea;
                return result;
            }
            set
            {
                this.nmea = value;
            }
        }

        /// <summary>
        /// Backs the GGA cache; null until the first $GPGGA sentence.
        /// </summary>
        public string nmeastringgga
        {
            get
            {
                string result = this.nmeagga;
                return result;
            }
            set
            {
                this.nmeagga = value;
            }
        }

        private void Button1_Click(object sender, EventArgs e)
        {
            this.openport();
        }

        /// <summary>
        /// Refreshes ip, port, login, pass and fre from conf on the UI thread before the client
        /// starts, so setting changes apply on the next start.
        /// </summary>
        public void inicio2()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.configuracion));
            this.winsock.start();
        }

        /// <summary>
        /// Server data and info messages only replace the text in TextBox2.
        /// </summary>
        private void winsock_datosrecibidos(string datos)
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), datos);
        }

        private void winsock_chatrecibidos(string datos)
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.panelchat), datos);
        }

        /// <summary>
        /// Outgoing chat: empty text is ignored; otherwise it is sent through the client and echoed
        /// into the local history. A send failure is swallowed, and the echo is then skipped.
        /// </summary>
        private void chata_chats(string datos)
        {
            try
            {
                if (StringType.StrCmp(datos, "", false) != 0)
                {
                    this.winsock.chat(datos);
                    this.controlInvoker.Invoke(new MethodCallInvoker(this.panelchat), datos);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Server and network state events each write a short console message and switch the
        /// matching LED or icon.
        /// </summary>
        private void winsock_onserverdown()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Server Down");
            this.controlInvoker.Invoke(new MethodCallInvoker(this.updateserveroff));
        }

        private void winsock_onserverup()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Server Ok");
            this.controlInvoker.Invoke(new MethodCallInvoker(this.updateserveron));
        }

        private void winsock_onredup()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Net Ok");
            this.controlInvoker.Invoke(new MethodCallInvoker(this.Updatechecked01), true);
        }

        private void winsock_onreddown()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Net down");
            this.controlInvoker.Invoke(new MethodCallInvoker(this.Updatechecked01), false);
        }

        private void log_onlogdown()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.Updatelog), false);
        }

        private void log_onlogup()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.Updatelog), true);
        }

        /// <summary>
        /// The client reports its running state through these two events, which swap the network
        /// start and stop buttons.
        /// </summary>
        private void winsock_playonstopoff()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.activastart));
        }

        private void winsock_playoffstopon()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.desactivastart));
        }

        private void winsock_info(string datos)
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), datos);
        }

        private void log_infolog(string datos)
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.consolalog), datos);
        }

        /// <summary>
        /// Marshals both the bitmap and its stream to actualizaimagen, in that order.
        /// </summary>
        private void winsock_maparecibido(Bitmap ima, MemoryStream datos)
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "View map");
            this.controlInvoker.Invoke(new MethodCallInvoker(this.actualizaimagen), ima, datos);
        }

        private void closeme(object o, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs every 5 seconds: refreshes the network icon and keeps the device awake.
        /// </summary>
        private void Timer1_Tick(object sender, EventArgs e)
        {
            this.estadored();
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
            {
                Form1.SystemIdleTimerReset();
            }
        }

        /// <summary>
        /// Passes the same result twice; only the first is read. An exception writes "NO NETWORK"
        /// to the console instead.
        /// </summary>
        public void estadored()
        {
            try
            {
                bool flag = Form1.IsDeviceCradled();
                this.controlInvoker.Invoke(new MethodCallInvoker(this.Updatechecked01), flag, flag);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "NO NETWORK");
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Disables itself first so Close is attempted only once, even if closing throws.
        /// </summary>
        private void timerexit_Tick(object sender, EventArgs e)
        {
            try
            {
                this.timerexit.Enabled = false;
                this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Exit");
                this.Close();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "error exit");
                ProjectData.ClearProjectError();
            }
        }

        private void GPS_DeviceDetectionStarted(object sender, EventArgs e)
        {
            this.CurrentStatus = "Please wait, detecting GPS devices...";
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        /// <summary>
        /// The baud rate enum is shown as its number, e.g. "Looking for device on COM2 at 4800
        /// baud...".
        /// </summary>
        private void GPS_DeviceDetectionAttempted(object sender, DeviceSettingsEventArgs e)
        {
            this.CurrentStatus = string.Concat(new string[]
            {
                "Looking for device on ",
                e.DeviceSettings.ComPort.ToString(),
                " at ",
                Convert.ToInt32((int)e.DeviceSettings.BaudRate).ToString(),
                " baud..."
            });
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_DeviceDetectionCompleted(object sender, EventArgs e)
        {
            this.CurrentStatus = "GPS device detection has completed.";
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_DeviceDetected(object sender, DeviceSettingsEventArgs e)
        {
            this.CurrentStatus = "A GPS device was found on " + e.DeviceSettings.ComPort.ToString() + "!";
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_FixLost(object sender, EventArgs e)
        {
            this.CurrentStatus = "The satellite fix has been lost.";
            this.controlInvoker.Invoke(new MethodCallInvoker(this.updateinvalidgps));
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_FixObtained(object sender, EventArgs e)
        {
            this.CurrentStatus = "A satellite fix has been acquired!";
            this.controlInvoker.Invoke(new MethodCallInvoker(this.updatevalidgps));
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_FixQualityChanged(object sender, FixQualityEventArgs e)
        {
            this.CurrentStatus = "The fix quality has changed.";
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_FixMethodChanged(object sender, FixMethodEventArgs e)
        {
            this.CurrentStatus = "GPS fix method has changed to " + e.FixMethod.ToString();
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        private void GPS_FixModeChanged(object sender, FixModeEventArgs e)
        {
            this.CurrentStatus = "GPS fix mode has changed to " + e.FixMode.ToString();
            this.Invoke(new EventHandler(this.UpdateStatusBar));
        }

        /// <summary>
        /// Keeps only the newest $GPRMC and $GPGGA sentences, overwriting the caches; all other
        /// sentence types are ignored.
        /// </summary>
        private void GPS_SentenceReceived(object sender, SentenceEventArgs e)
        {
            if (e.Sentence.StartsWith("$GPRMC"))
            {
                this.nmeastring = e.Sentence;
                return;
            }
            if (e.Sentence.StartsWith("$GPGGA"))
            {
                this.nmeastringgga = e.Sentence;
            }
        }

        private void ButtonEx5_Click(object sender, EventArgs e)
        {
            this.quit();
        }

        /// <summary>
        /// Exit sequence: confirm, save settings, close the network client, stop and dispose the
        /// receiver, close the child forms and timers, then arm timerexit. Each stage has its own
        /// try so one failure does not stop the later ones.
        /// </summary>
        private void quit()
        {
            try
            {
                string messageBoxText = " Are you sure?";
                string caption = " Exit Brabenia";
                DialogResult dialogResult = MessageBox.Show(messageBoxText, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                Application.DoEvents();
                // The dialog defaults to No (Button2); only No cancels, so any other result
                // proceeds.
                if (dialogResult != DialogResult.No)
                {
                    try
                    {
                        this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Save config...");
                        this.conf.saveconfig();
                        this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Waiting close 1...");
                        this.winsock.cerrar();
                        // Setting the property to null also detaches all client events so nothing
                        // calls back into the closing form.
                        this.winsock = null;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Waiting close 2...");
                        this.closeport();
                        try
                        {
                            DeviceSettingsDetector.Cancel();
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception ex2 = ex;
                            ProjectData.ClearProjectError();
                        }
                        // Disposed after closeport, then nulled through the property so its events
                        // are detached.
                        this.GpsReceiver.Dispose();
                        this.GpsReceiver = null;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Waiting close 3...");
                    try
                    {
                        this.Notify.Visible = false;
                        this.chata.Close();
                        this.chata.Dispose();
                        this.map.Close();
                        this.map.Dispose();
                        this.puntoinfo.Close();
                        this.puntoinfo.Dispose();
                        this.Timer1.Dispose();
                        this.timergps.Dispose();
                        this.Timerdemo.Dispose();
                        this.conf.Close();
                        this.conf.Dispose();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Waiting for exit...");
                    // The form itself closes 5 seconds later in timerexit_Tick.
                    this.timerexit.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex3 = ex;
                Microsoft.VisualBasic.Interaction.MsgBox(ex3.ToString() + "closing error", MsgBoxStyle.OkOnly, null);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Same teardown as quit but with no confirmation; it shows the demo-expired message after
        /// the client and receiver are shut down.
        /// </summary>
        private void quitdemo()
        {
            try
            {
                try
                {
                    this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Save config...");
                    this.conf.saveconfig();
                    this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Waiting close 1...");
                    this.winsock.cerrar();
                    this.winsock = null;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Waiting close 2...");
                    this.closeport();
                    this.GpsReceiver.Dispose();
                    this.GpsReceiver = null;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                string messageBoxText = " Demo time has expired (30 min). Contact www.gps-vendor.example";
                string caption = " Demo Brabenia";
                MessageBox.Show(messageBoxText, caption, MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Waiting close 3...");
                try
                {
                    this.Notify.Visible = false;
                    this.chata.Close();
                    this.chata.Dispose();
                    this.map.Close();
                    this.map.Dispose();
                    this.puntoinfo.Close();
                    this.puntoinfo.Dispose();
                    this.Timer1.Dispose();
                    this.timergps.Dispose();
                    this.conf.Close();
                    this.conf.Dispose();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                this.controlInvoker.Invoke(new MethodCallInvoker(this.consola), "Waiting for exit...");
                this.timerexit.Enabled = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex3 = ex;
                Microsoft.VisualBasic.Interaction.MsgBox(ex3.ToString() + "closing error", MsgBoxStyle.OkOnly, null);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Disables the start button before starting so repeated taps cannot start the client
        /// twice.
        /// </summary>
        private void ButtonEx1_Click(object sender, EventArgs e)
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.desactivastartsolo));
            this.inicio2();
        }

        private void ButtonEx4_Click(object sender, EventArgs e)
        {
            this.parada2();
        }

        /// <summary>
        /// Disables the network stop button and asks the client to close; the start button comes
        /// back through the client's events.
        /// </summary>
        private void parada2()
        {
            this.controlInvoker.Invoke(new MethodCallInvoker(this.activastartsolo));
            this.winsock.cerrar();
        }

        /// <summary>
        /// The config buttons each open the shared config form on a different tab: 0 here, 1 for
        /// ButtonEx3, 2 for the log, 3 for GPS.
        /// </summary>
        private void ButtonEx8_Click(object sender, EventArgs e)
        {
            this.conf.TabControl1.SelectedIndex = 0;
            this.conf.Show();
        }

        private void ButtonEx3_Click(object sender, EventArgs e)
        {
            this.conf.TabControl1.SelectedIndex = 1;
            this.conf.Show();
        }

        /// <summary>
        /// Opening the chat window also resets the chat button's alarm image.
        /// </summary>
        private void ButtonEx9_Click(object sender, EventArgs e)
        {
            this.TextBox2.Focus();
            this.chata.Show();
            this.dechat();
        }

        public void dechat()
        {
            this.ButtonEx9.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.chat.bmp"));
        }

        private void ButtonExconfiggps_Click(object sender, EventArgs e)
        {
            this.conf.TabControl1.SelectedIndex = 3;
            this.conf.Show();
        }

        private void ButtonEx6_Click(object sender, EventArgs e)
        {
            this.iniciototal();
        }

        /// <summary>
        /// Starts each enabled part on its own: network client, then GPS, then log; a disabled part
        /// is simply skipped.
        /// </summary>
        private void iniciototal()
        {
            if (this.conf.cn_enabled)
            {
                this.inicio2();
            }
            if (this.conf.cg_enabled)
            {
                this.openport();
            }
            if (this.conf.cl_enabled)
            {
                this.playlog();
            }
        }

        /// <summary>
        /// Stops network, GPS and log together, whatever was started.
        /// </summary>
        private void ButtonEx7_Click(object sender, EventArgs e)
        {
            this.parada2();
            this.closeport();
            this.stoplog();
        }

        /// <summary>
        /// Checks cg_time again on every tick, so switching to distance mode stops time reports
        /// even if the timer is still running; errors are swallowed so the timer keeps going.
        /// </summary>
        private void timergps_Tick(object sender, EventArgs e)
        {
            try
            {
                if (this.conf.cg_time)
                {
                    this.yatoca();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Sound only when cn_buffergps is set.
        /// </summary>
        private void play()
        {
            Sound sound = new Sound("");
            if (this.conf.cn_buffergps)
            {
                sound.Play();
            }
        }

        /// <summary>
        /// Builds one report from the cached sentences, sends it, logs the RMC sentence and plays
        /// the sound. Example with both types enabled:
        /// "&lt;R&gt;&lt;N&gt;&lt;rmc&gt;$GPRMC...&lt;/rmc&gt;&lt;gga&gt;$GPGGA...&lt;/gga&gt;&lt;/N&gt;&lt;/R&gt;".
        /// With neither enabled it sends "&lt;R&gt;&lt;N&gt;&lt;/N&gt;&lt;/R&gt;". Exceptions are
        /// swallowed.
        /// </summary>
        private void yatoca()
        {
            string text = default(string);
            try
            {
                // With validation on, nothing is sent or logged unless the receiver reports
                // IsFixObtained, so cached sentences from before a lost signal are held back.
                if (this.conf.cg_validate)
                {
                    if (this.GpsReceiver.IsFixObtained)
                    {
                        if (this.conf.cg_gprmc)
                        {
                            text = text + "<rmc>" + this.nmeastring + "</rmc>";
                        }
                        if (this.conf.cg_gpgga)
                        {
                            text = text + "<gga>" + this.nmeastringgga + "</gga>";
                        }
                        this.winsock.EnviarDatos("<R><N>" + text + "</N></R>");
                        this.log.graba(this.nmeastring);
                        this.play();
                    }
                }
                else
                {
                    if (this.conf.cg_gprmc)
                    {
                        text = text + "<rmc>" + this.nmeastring + "</rmc>";
                    }
                    if (this.conf.cg_gpgga)
                    {
                        text = text + "<gga>" + this.nmeastringgga + "</gga>";
                    }
                    this.winsock.EnviarDatos("<R><N>" + text + "</N></R>");
                    this.log.graba(this.nmeastring);
                    this.play();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// The map button does nothing until a map has been received and its stream stored in
        /// map.sf.
        /// </summary>
        private void botonmapa_Click(object sender, EventArgs e)
        {
            if (this.map.sf != null)
            {
                this.map.Show();
                this.demap();
            }
        }

        public void demap()
        {
            this.botonmapa.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorio.map.bmp"));
        }

        private void ButtonEx2_Click_1(object sender, EventArgs e)
        {
            this.stoplog();
        }

        /// <summary>
        /// stoplog and playlog keep only one of the log start and stop buttons enabled around the
        /// logger call.
        /// </summary>
        private void stoplog()
        {
            this.ButtonExstoplog.Enabled = false;
            this.log.parada();
            this.ButtonExplaylog.Enabled = true;
        }

        private void ButtonExplaylog_Click(object sender, EventArgs e)
        {
            this.playlog();
        }

        private void playlog()
        {
            this.ButtonExplaylog.Enabled = false;
            this.log.inicio();
            this.ButtonExstoplog.Enabled = true;
        }

        /// <summary>
        /// The POI form gets the current RMC sentence when it opens, not a live feed.
        /// </summary>
        private void boton_Click(object sender, EventArgs e)
        {
            this.puntoinfo.nmeavalid = this.nmeastring;
            this.puntoinfo.Show();
        }

        /// <summary>
        /// Fires every 30 minutes while the key does not match: shows the device ID, then shuts
        /// down through quitdemo.
        /// </summary>
        private void Timerdemo_Tick(object sender, EventArgs e)
        {
            if (this.demo())
            {
                this.DeviceID_Load();
                this.quitdemo();
            }
        }

        private void ButtonExconfiglog_Click(object sender, EventArgs e)
        {
            this.conf.TabControl1.SelectedIndex = 2;
            this.conf.Show();
        }

        /// <summary>
        /// Starts the 30-minute demo timer only without a valid key, then raises or minimizes the
        /// "BRABENIA" window per cm_minimized, and starts all enabled parts when cm_autorun is set.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            if (this.demo())
            {
                this.Timerdemo.Enabled = true;
            }
            else
            {
                this.Timerdemo.Enabled = false;
            }
            if (!this.conf.cm_minimized)
            {
                IntPtr window = OpenNETCF.Win32.Win32Window.FindWindow(null, "BRABENIA");
                OpenNETCF.Win32.Win32Window.SetForegroundWindow(window);
            }
            else
            {
                IntPtr window = OpenNETCF.Win32.Win32Window.FindWindow(null, "BRABENIA");
                if (Environment.OSVersion.Platform == PlatformID.WinCE)
                {
                    Form1.ShowWindow(window, 6);
                }
                else
                {
                    this.WindowState = FormWindowState.Minimized;
                }
            }
            if (this.conf.cm_autorun)
            {
                this.iniciototal();
            }
        }
    }
}
