using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web;
using Microsoft.Win32;
using Quamelor;
using Quamelor.MobileAdmin;
using Quamelor.SharedMemory;
using Xunit;

namespace MobileAdmin.Tests
{
	/// <summary>
	/// A fresh install folder per test; processes the tests start get the registry store this process uses.
	/// </summary>
	public abstract class ServerTest : IDisposable
	{
		static ServerTest()
		{
			if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "quamelor-tests-registry"));
		}

		protected readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		protected ServerTest()
		{
			MobileAdminSettings.Instance.Path = Home;
		}

		protected static string RegistryStore
		{
			get
			{
				Type handler = typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler");
				return (string)handler.GetProperty("MachineStore", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
			}
		}

		/// <summary>The page text for a resource key, as GetLocalString gives it.</summary>
		protected static string L(string key, params object[] args)
		{
			return string.Format(new ResourceManager("Quamelor.MobileAdmin.Common", typeof(BasePage).Assembly).GetString(key), args);
		}

		/// <summary>
		/// Starts the work process of the test's build folder as DispatchPage.RunWorkProcess does, and writes it the
		/// page type, the user "admin" logged in as login, and the request; the segment then carries its answer.
		/// </summary>
		protected Segment StartWorkProcess(string pageType, string login, byte[] request, out Process process)
		{
			string name = "Ido" + Guid.NewGuid().ToString("N");
			Segment segment = new Segment(name, SharedMemoryCreationFlag.OpenOrCreate);
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "MobileAdminWorkProcess.exe"), name);
			info.UseShellExecute = false;
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryStore;
			process = Process.Start(info);
			foreach (string data in new[] { "Quamelor.MobileAdmin", pageType, "admin", login, "secret" })
				segment.SetData(data);
			segment.SetData(request);
			return segment;
		}

		/// <summary>Runs one request through the work process; returns its response once it has ended.</summary>
		protected Quamelor.HttpResponseWrapper RunWorkProcess(string pageType, string login, Quamelor.HttpRequestWrapper request)
		{
			Process process;
			using (Segment segment = StartWorkProcess(pageType, login, request.Serialize(), out process))
			using (process)
			{
				segment.WaitForInitialWrite(60000);
				string answer = segment.GetData();
				if (answer != "[SUCCESS]")
					Assert.Fail(answer + " " + segment.GetData());
				Quamelor.HttpResponseWrapper response = Quamelor.HttpResponseWrapper.Deserialize(segment.GetRawData());
				process.WaitForExit(10000);
				return response;
			}
		}

		public virtual void Dispose()
		{
			Directory.Delete(Home, true);
		}
	}

	/// <summary>
	/// One request handed to ASP.NET's HttpContext as the web host does; keeps what is sent back.
	/// </summary>
	public class TestRequest : HttpWorkerRequest
	{
		private string verb, path, query;
		private byte[] body;
		public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public int Status;
		public readonly Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public readonly StringBuilder Body = new StringBuilder();

		public TestRequest(string path, string query, string sessionID, string form)
		{
			this.path = path;
			this.query = query;
			verb = form == null ? "GET" : "POST";
			body = Encoding.UTF8.GetBytes(form ?? "");
			Headers["Content-Type"] = "application/x-www-form-urlencoded";
			Headers["Content-Length"] = body.Length.ToString();
			if (sessionID != null)
				Headers["X-SessionID"] = sessionID;
		}

		public HttpContext Context()
		{
			return new HttpContext(this);
		}

		public override string GetUriPath() { return path; }
		public override string GetQueryString() { return query; }
		public override string GetRawUrl() { return path + "?" + query; }
		public override string GetHttpVerbName() { return verb; }
		public override string GetHttpVersion() { return "HTTP/1.1"; }
		public override string GetRemoteAddress() { return "127.0.0.1"; }
		public override int GetRemotePort() { return 40000; }
		public override string GetLocalAddress() { return "127.0.0.1"; }
		public override int GetLocalPort() { return 80; }
		public override byte[] GetPreloadedEntityBody() { return body; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }

		public override string GetKnownRequestHeader(int index)
		{
			string value;
			Headers.TryGetValue(GetKnownRequestHeaderName(index), out value);
			return value;
		}

		public override string GetUnknownRequestHeader(string name)
		{
			string value;
			Headers.TryGetValue(name, out value);
			return value;
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			List<string[]> unknown = new List<string[]>();
			foreach (KeyValuePair<string, string> header in Headers)
				if (GetKnownRequestHeaderIndex(header.Key) < 0)
					unknown.Add(new string[] { header.Key, header.Value });
			return unknown.ToArray();
		}

		public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
		public override void SendKnownResponseHeader(int index, string value) { ResponseHeaders[GetKnownResponseHeaderName(index)] = value; }
		public override void SendUnknownResponseHeader(string name, string value) { ResponseHeaders[name] = value; }
		public override void SendResponseFromMemory(byte[] data, int length) { Body.Append(Encoding.UTF8.GetString(data, 0, length)); }
		public override void SendResponseFromFile(string filename, long offset, long length) { }
		public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
		public override void FlushResponse(bool finalFlush) { }
		public override void EndOfRequest() { }
	}
}
