using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using FenbeRex.Gps;
using Xunit;

namespace Gps.Tests
{
	public class ReceiverTests
	{
		static Receiver NewReceiver(ComPort port)
		{
			Receiver r = new Receiver();
			r.Device.Settings.ComPort = port;
			r.Device.Settings.BaudRate = BaudRate.Baud4800;
			return r;
		}

		[Fact]
		public void ParsesGoodSentencesAndDropsBadChecksums()
		{
			Receiver r = new Receiver();
			List<string> seen = new List<string>();
			r.SentenceReceived += (s, e) => seen.Add(e.Sentence.Substring(1, 5));
			r.FixObtained += (s, e) => seen.Add("fix");
			r.FixLost += (s, e) => seen.Add("lost");
			Harness.Call(r, "Parse", "$GPRMC,153811.000,A,3650.2997,N,00226.6072,W,22.60,36.00,050705,,,A*77");
			Harness.Call(r, "Parse", "$GPGGA,153811.000,3650.2997,N,00226.6072,W,1,07,1.1,120.0,M,51.6,M,,*48");
			Harness.Call(r, "Parse", "$GPGSA,A,3,04,05,09,12,17,22,24,,,,,,1.9,1.1,1.5");
			Assert.Equal(new[] { "GPRMC", "fix" }, seen);
			Assert.False(r.IsWaitingForData);
			Assert.Equal(36.838328, r.Position.Latitude, 5);
			Assert.Equal(-2.443453, r.Position.Longitude, 5);
			Assert.Equal(0, r.Altitude.Value);
			Assert.StartsWith("41", r.Speed.ToKilometersPerHour().ToString());

			// No fix: the fix is lost and the last position stays.
			Harness.Call(r, "Parse", "$GPRMC,153819.000,V,,,,,,,050705,,,N*4D");
			Assert.Equal(new[] { "GPRMC", "fix", "GPRMC", "lost" }, seen);
			Assert.False(r.IsFixObtained);
			Assert.Equal(36.838328, r.Position.Latitude, 5);
		}

		[Fact]
		public void RaisesEventsInOrderFromTheDevice()
		{
			Process device = Harness.Device("COM7");
			try
			{
				Receiver.SetLicenseKey(Harness.Key);
				Receiver r = NewReceiver(ComPort.COM7);
				List<string> events = new List<string>();
				Action<string> add = name => { lock (events) if (events.Count == 0 || events[events.Count - 1] != name) events.Add(name); };
				r.Connecting += (s, e) => add("Connecting");
				r.Connected += (s, e) => add("Connected");
				r.FixObtained += (s, e) => add("fix");
				r.PositionChanged += (s, e) => add("pos");
				r.FixLost += (s, e) => add("lost");
				r.Disconnecting += (s, e) => add("Disconnecting");
				r.Disconnected += (s, e) => add("Disconnected");
				Func<string> text = () => { lock (events) return string.Join(" ", events); };
				r.Start();
				Assert.True(Harness.Pump(() => text().Contains("lost fix pos")));
				r.Stop();
				Assert.Matches("^Connecting Connected fix pos (lost fix pos )+Disconnecting Disconnected$", text());
				Assert.Equal(ComPort.COM7, r.Device.Settings.ComPort);
			}
			finally
			{
				device.Kill();
				Environment.SetEnvironmentVariable("GPS_COM7", null);
			}
		}

		[Fact]
		public void DetectionFindsTheDevice()
		{
			Process device = Harness.Device("COM1");
			try
			{
				Receiver.SetLicenseKey(Harness.Key);
				DeviceSettingsDetector.DetectionMode = DeviceDetectionMode.AlwaysRedetect;
				DeviceSettingsDetector.PerformanceMode = DetectionPerformanceMode.Fast;
				ArrayList found = DeviceSettingsDetector.Detect();
				Assert.Equal("COM1,4800,8,N,1", found[0].ToString());
				Assert.Single(found);
			}
			finally
			{
				device.Kill();
				Environment.SetEnvironmentVariable("GPS_COM1", null);
			}
		}

		[Fact]
		public void SettingsAt57600BaudAreReadBack()
		{
			Assert.Equal(BaudRate.Baud57600, DeviceSettings.Parse("COM1,57600,8,N,1").BaudRate);
		}

		[Fact]
		public void RefusesToStartWithoutLicenseKey()
		{
			Receiver.SetLicenseKey(null);
			Receiver r = NewReceiver(ComPort.COM1);
			Assert.Throws<GpsException>(() => r.Start());
			Assert.Throws<GpsException>(() => DeviceSettingsDetector.Detect());
		}
	}
}
