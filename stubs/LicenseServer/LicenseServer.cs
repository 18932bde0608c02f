// Stand-in for the maker's licence/registration server (it can't be had): an HTTP server on
// 127.0.0.1 that refuses every registration request, so no serial number is ever accepted.
// Usage: LicenseServer.exe port
using System;
using System.Net;
using System.Text;

namespace LicenseServer
{
	public class LicenseServer
	{
		public const string Refusal = "Invalid Serial Number";

		public static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
			listener.Start();
			Console.WriteLine("Licence server stand-in on port " + args[0] + " (refuses every request)");
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				Console.WriteLine("Refused " + context.Request.Url);
				byte[] body = Encoding.ASCII.GetBytes(Refusal);
				context.Response.StatusCode = 403;
				context.Response.StatusDescription = Refusal;
				context.Response.ContentType = "text/plain";
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}
	}
}
