using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using Quamelor;
using Quamelor.SharedMemory;
using Xunit;

namespace MobileAdmin.Tests
{
	/// <summary>
	/// The work process started as DispatchPage.RunWorkProcess starts it, with this test in the server's place
	/// on the other end of the segment.
	/// </summary>
	public class WorkProcessTests : ServerTest
	{
		private Process workProcess;

		private Segment Start(string pageType, byte[] request)
		{
			return StartWorkProcess(pageType, @".\admin", request, out workProcess);
		}

		private static byte[] Request(string url)
		{
			return new HttpRequestWrapper("GET", url, new NameValueCollection(), new NameValueCollection(), new byte[0], new NameValueCollection()).Serialize();
		}

		public override void Dispose()
		{
			if (workProcess != null && !workProcess.WaitForExit(10000))
				workProcess.Kill();
			base.Dispose();
		}

		[Fact]
		public void ServersPageAnswersThroughTheWorkProcess()
		{
			using (Segment segment = Start("Quamelor.MobileAdmin.Servers", Request("http://127.0.0.1/quamelor/Servers.cs")))
			{
				segment.WaitForInitialWrite(60000);
				Assert.Equal("[SUCCESS]", segment.GetData());
				HttpResponseWrapper response = HttpResponseWrapper.Deserialize(segment.GetRawData());

				string page = Encoding.UTF8.GetString(((MemoryStream)response.OutputStream).ToArray());
				Assert.Equal(200, response.StatusCode);
				Assert.StartsWith("multipart/mixed", response.ContentType);
				Assert.Contains("<list", page);
				Assert.Contains("<form", page);
			}
		}

		[Fact]
		public void TestUrlIsAnsweredWithItsFixedValues()
		{
			using (Segment segment = Start("Quamelor.MobileAdmin.Servers", Request("TEST://")))
			{
				Assert.Equal(new[] { "[SUCCESS]", "1", "", "" }, new[] { segment.GetData(), segment.GetData(), segment.GetData(), segment.GetData() });
			}
		}

		[Fact]
		public void PageThatCannotBeCreatedAnswersFailureWithTheException()
		{
			using (Segment segment = Start("Quamelor.MobileAdmin.NoSuchPage", Request("http://127.0.0.1/quamelor/NoSuchPage.cs")))
			{
				segment.WaitForInitialWrite(60000);
				Assert.Equal("[FAILURE]", segment.GetData());
				Assert.Contains("NoSuchPage", segment.GetData());
			}
		}

		[Fact]
		public void WorkProcessEndingWithoutAnswerEndsTheWaitAtOnce()
		{
			using (Segment segment = Start("Quamelor.MobileAdmin.Servers", new byte[] { 1, 2, 3 }))
			{
				Stopwatch waited = Stopwatch.StartNew();
				Assert.Throws<SemaphoreTimeoutException>(() => segment.WaitForInitialWrite(60000));
				Assert.True(waited.Elapsed.TotalSeconds < 30);
			}
		}
	}
}
