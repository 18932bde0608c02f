using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using telnorio;
using Xunit;

namespace Gps.Tests
{
	/// <summary>
	/// Each job through the main window, started from its own button handlers; the network client
	/// talks to the tracking server stand-in, the receiver to the GPS device stand-in on COM5.
	/// </summary>
	public class TelnorioTests
	{
		static readonly string LogFile = Path.Combine(Path.GetTempPath(), "telnorio-test-log.txt");
		const string SeededRmc = "$GPRMC,153811.000,A,3650.2997,N,00226.6072,W,1.62,183.77,050705,,,A*7B";

		/// <summary>
		/// Writes telnorio.config beside the program and opens the main window as Main does.
		/// </summary>
		static Form1 Open(int serverPort, string gps = "")
		{
			File.WriteAllText(Path.Combine(Harness.Dir, "telnorio.config"),
				"<configuration><NET><cn_ip>127.0.0.1</cn_ip><cn_port>" + serverPort + "</cn_port><cn_login>user&amp;1</cn_login><cn_pass>pw</cn_pass>" +
				"<cn_reconnect>False</cn_reconnect><cn_buffergps>False</cn_buffergps></NET><GPS><cg_com>5</cg_com><cg_baud>6</cg_baud><cg_gpgga>True</cg_gpgga>" +
				"<cg_validate>False</cg_validate>" + gps + "</GPS><LOG><cl_file>" + LogFile + "</cl_file></LOG></configuration>");
			Type principal = typeof(Form1).Assembly.GetType("telnorio.principal");
			principal.GetField("splashvar").SetValue(null, new Form2());
			Form1 form = new Form1();
			principal.GetField("formulario1").SetValue(null, form);
			form.Show();
			return form;
		}

		static void Click(object form, string handler)
		{
			Harness.Call(form, handler, null, EventArgs.Empty);
		}

		static Form1 Connect(Server server)
		{
			Form1 form = Open(server.Port);
			Click(form, "ButtonEx1_Click");
			Assert.True(server.Wait("<R><I v=\"1.5\" d=\"3\"><l>user&amp;1</l><p>pw</p></I></R>"));
			return form;
		}

		static void Close(Form1 form)
		{
			Click(form, "ButtonEx7_Click");
			object worker = Harness.Get(Harness.Get(form, "winsock"), "tcpThd");
			Harness.Pump(() => worker == null || !(bool)Harness.Get(worker, "IsAlive"), 5000);
			((Timer)Harness.Get(form, "Timer1")).Dispose();
			((Timer)Harness.Get(form, "Timerdemo")).Dispose();
			form.Dispose();
		}

		[Fact]
		public void LogsInAndShowsServerErrors()
		{
			using (Server server = new Server())
			{
				Form1 form = Connect(server);
				server.Send("error Usuario desconocido");
				Assert.True(Harness.Pump(() => ((TextBox)Harness.Get(form, "TextBox2")).Text == "Usuario desconocido"));
				Close(form);
			}
		}

		[Theory]
		[InlineData("<cg_time>True</cg_time><cg_distance>False</cg_distance><cg_fre>1</cg_fre>")]
		[InlineData("<cg_time>False</cg_time><cg_distance>True</cg_distance><cg_fre>30</cg_fre>")]
		public void ReportsPositionsFromTheDeviceByTimeOrDistance(string mode)
		{
			using (Server server = new Server())
			{
				Process device = Harness.Device("COM5");
				Form1 form = Open(server.Port, mode);
				object conf = Harness.Get(form, "conf");
				conf.GetType().GetField("cn_buffergps").SetValue(conf, true); // each report beeps
				try
				{
					Click(form, "ButtonEx6_Click");
					Assert.Equal("COM5,4800,8,N,1", form.GpsReceiver.Device.Settings.ToString());
					Assert.Equal(mode.Contains("<cg_time>True"), ((Timer)Harness.Get(form, "timergps")).Enabled);
					Assert.True(server.Wait("<R><N><rmc>$GPRMC,1538", 3));
					Assert.True(server.Count("</rmc><gga>$GPGGA,1538") >= 3);
				}
				finally
				{
					Close(form);
					device.Kill();
				}
				// the beeps leave no thread spinning after Stop
				TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
				System.Threading.Thread.Sleep(1000);
				Assert.True(Process.GetCurrentProcess().TotalProcessorTime - cpu < TimeSpan.FromMilliseconds(500));
			}
		}

		[Fact]
		public void ChatsBothWays()
		{
			using (Server server = new Server())
			{
				Form1 form = Connect(server);
				chat chata = (chat)Harness.Get(form, "chata");
				server.Send("chat hola");
				Assert.True(Harness.Pump(() => ((TextBox)Harness.Get(chata, "TextBox1")).Text.Contains("hola")));
				((TextBox)Harness.Get(chata, "TextBox2")).Text = "buenas";
				Click(chata, "Button1_Click");
				Assert.True(server.Wait("<R><CHAT>buenas</CHAT></R>"));
				Close(form);
			}
		}

		[Fact]
		public void SendsAPointOfInterest()
		{
			using (Server server = new Server())
			{
				Form1 form = Connect(server);
				Click(form, "boton_Click");
				POI poi = (POI)Harness.Get(form, "puntoinfo");
				((TextBox)Harness.Get(poi, "type")).Text = "1";
				((TextBox)Harness.Get(poi, "name")).Text = "Fuente";
				((TextBox)Harness.Get(poi, "desc")).Text = "Agua";
				Click(poi, "send_Click");
				Assert.True(server.Wait("<R><P><t>1</t><rmc>" + SeededRmc + "</rmc><Name>Fuente</Name><Desc>Agua</Desc></P></R>"));
				Assert.Equal("", ((TextBox)Harness.Get(poi, "name")).Text);
				Close(form);
			}
		}

		[Fact]
		public void ShowsTheMapTheServerSends()
		{
			using (Server server = new Server())
			{
				Form1 form = Connect(server);
				string file = Path.Combine(Path.GetTempPath(), "telnorio-test-map.png");
				using (Bitmap image = new Bitmap(8, 6))
					image.Save(file, ImageFormat.Png);
				mapa map = (mapa)Harness.Get(form, "map");
				Click(form, "botonmapa_Click");
				Assert.False(map.Visible);
				server.Send("map " + file);
				Assert.True(Harness.Pump(() => map.sf != null));
				Assert.Equal(new Size(8, 6), ((PictureBox)Harness.Get(map, "PictureBox1")).Image.Size);
				Click(form, "botonmapa_Click");
				Assert.True(map.Visible);
				Close(form);
			}
		}

		[Fact]
		public void KeepsTheTrackLog()
		{
			File.Delete(LogFile);
			Form1 form = Open(Harness.FreePort());
			Click(form, "ButtonExplaylog_Click");
			Click(form, "timergps_Tick");
			Click(form, "ButtonEx2_Click_1");
			Click(form, "timergps_Tick");
			Assert.Equal(new[] { SeededRmc }, File.ReadAllLines(LogFile));
			using (Harness.Answer(DialogResult.Yes))
				Click(form.conf, "Button3_Click");
			Assert.False(File.Exists(LogFile));
			Close(form);
		}

		[Fact]
		public void SavesAndLoadsTheConfiguration()
		{
			Form1 form = Open(1595);
			TextBox ip = (TextBox)Harness.Get(form.conf, "netip");
			Assert.Equal("127.0.0.1", ip.Text);
			ip.Text = "127.0.0.9";
			Click(form.conf, "Button1_Click_1");
			Assert.Equal("127.0.0.9", form.conf.cn_ip);
			ip.Text = "";
			Click(form.conf, "Button4_Click");
			Assert.Equal("127.0.0.9", ip.Text);
			Assert.Contains("<cn_ip>127.0.0.9</cn_ip>", File.ReadAllText(Path.Combine(Harness.Dir, "telnorio.config")));
			Close(form);
		}

		[Fact]
		public void DemoTimeEndsTheProgram()
		{
			Form1 form = Open(Harness.FreePort());
			Timer demo = (Timer)Harness.Get(form, "Timerdemo");
			Assert.True(demo.Enabled);
			Assert.Equal(30 * 60 * 1000, demo.Interval);
			Harness.Dialogs.Clear();
			using (Harness.Answer(DialogResult.OK))
			{
				Click(form, "Timerdemo_Tick");
				Assert.True(Harness.Pump(() => form.IsDisposed, 10000));
			}
			Assert.Contains(" Demo Brabenia", Harness.Dialogs);
			Assert.Null(form.GpsReceiver);
		}
	}
}
