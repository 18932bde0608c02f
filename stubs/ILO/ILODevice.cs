/*
 * Stand-in for an HP iLO management processor, a device that can't be had here. It listens with TLS (a certificate
 * it makes for itself at start) on 127.0.0.1, reads one RIBCL document per connection (RIBCL, LOGIN with USER_LOGIN
 * and PASSWORD, a command group, one command), checks the login against its users, answers from its state (ilo.xml:
 * power, UID light, firmware, network and global settings, users, the Integrated Management Log and the iLO event
 * log) and closes the connection. UID_CONTROL UID=Yes|No and SET_HOST_POWER HOST_POWER=Yes|No change that state.
 * Each answer is RIBCL: a RESPONSE with STATUS and MESSAGE, then the data, one attribute a line.
 * Usage: mono ILODevice.exe [PORT] [STATEFILE]   (port 443 and ilo.xml beside the exe by default)
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using Mono.Security.X509;

namespace ILODevice
{
	public class Device
	{
		private static X509Certificate2 certificate;
		private readonly XmlDocument state = new XmlDocument();
		private TcpListener listener;

		public Device(string stateFile)
		{
			state.Load(stateFile);
		}

		public static void Main(string[] args)
		{
			string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ilo.xml");
			Device device = new Device(file);
			device.Start(args.Length > 0 ? int.Parse(args[0]) : 443);
			Console.WriteLine("iLO device listening on " + device.listener.LocalEndpoint);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>The state's value at an XPath, e.g. "//GET_UID_STATUS/@UID".</summary>
		public string this[string path]
		{
			get { lock (state) return state.SelectSingleNode(path).Value; }
		}

		public void Start(int port)
		{
			if (certificate == null)
				certificate = MakeCertificate();
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread accept = new Thread(Accept);
			accept.IsBackground = true;
			accept.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
				}
			}
			catch (SocketException)
			{
				// stopped
			}
			catch (ObjectDisposedException)
			{
			}
			catch (InvalidOperationException)
			{
				// stopped before the first accept
			}
		}

		private void Serve(TcpClient client)
		{
			try
			{
				client.ReceiveTimeout = 10000;
				using (SslStream stream = new SslStream(client.GetStream()))
				{
					stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
					StringBuilder request = new StringBuilder();
					byte[] buffer = new byte[4096];
					int read;
					while (request.ToString().IndexOf("</RIBCL>") == -1 && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
						request.Append(Encoding.UTF8.GetString(buffer, 0, read));
					byte[] answer = Encoding.UTF8.GetBytes(Answer(request.ToString()));
					stream.Write(answer, 0, answer.Length);
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
			}
			finally
			{
				client.Close();
			}
		}

		/// <summary>The RIBCL answer to one request document.</summary>
		public string Answer(string request)
		{
			XmlDocument document = new XmlDocument();
			try
			{
				document.LoadXml(request.Trim());
			}
			catch (XmlException e)
			{
				return Response("0x0001", "Line #" + e.LineNumber + ": syntax error near position " + e.LinePosition, null);
			}
			XmlElement login = document.SelectSingleNode("/RIBCL/LOGIN") as XmlElement;
			XmlElement command = document.SelectSingleNode("/RIBCL/LOGIN/*/*") as XmlElement;
			if (login == null || command == null)
				return Response("0x0001", "Line #0: syntax error near RIBCL", null);
			lock (state)
			{
				if (state.SelectSingleNode("/ILO/USER_INFO/GET_USER[@USER_LOGIN=" + Literal(login.GetAttribute("USER_LOGIN"))
					+ " and @PASSWORD=" + Literal(login.GetAttribute("PASSWORD")) + "]") == null)
					return Response("0x0002", "User login name was not found", null);
				string group = command.ParentNode.Name;
				switch (group + " " + command.Name)
				{
					case "SERVER_INFO UID_CONTROL":
						return Set("//GET_UID_STATUS/@UID", command.GetAttribute("UID"));
					case "SERVER_INFO SET_HOST_POWER":
						return Set("//GET_HOST_POWER/@HOST_POWER", command.GetAttribute("HOST_POWER"));
					case "USER_INFO GET_USER":
						XmlElement user = (XmlElement)state.SelectSingleNode("/ILO/USER_INFO/GET_USER[@USER_LOGIN="
							+ Literal(command.GetAttribute("USER_LOGIN")) + "]");
						if (user == null)
							return Response("0x0002", "User login name was not found", null);
						user = (XmlElement)user.CloneNode(true);
						user.RemoveAttribute("PASSWORD");
						return Response("0x0000", "No error", user);
				}
				string name = command.Name == "GET_HOST_POWER_STATUS" ? "GET_HOST_POWER" : command.Name == "GET_EVENT_LOG" ? "EVENT_LOG" : command.Name;
				XmlElement data = state.SelectSingleNode("/ILO/" + group + "/" + name) as XmlElement;
				if (data == null || !command.Name.StartsWith("GET_"))
					return Response("0x0003", command.Name + " is not supported", null);
				return Response("0x0000", "No error", data);
			}
		}

		private string Set(string path, string value)
		{
			if (value != "Yes" && value != "No")
				return Response("0x0001", "Line #0: syntax error near " + value, null);
			state.SelectSingleNode(path).Value = value == "Yes" ? "ON" : "OFF";
			return Response("0x0000", "No error", null);
		}

		private static string Literal(string value)
		{
			return value.IndexOf('\'') == -1 ? "'" + value + "'" : "concat('" + value.Replace("'", "', \"'\", '") + "')";
		}

		private static string Response(string status, string message, XmlElement data)
		{
			StringBuilder text = new StringBuilder("<?xml version=\"1.0\"?>\n<RIBCL VERSION=\"2.22\">\n<RESPONSE\n    STATUS=\""
				+ status + "\"\n    MESSAGE=\"" + SecurityElement.Escape(message) + "\"\n    />\n");
			if (data != null)
				Write(text, data);
			return text.Append("</RIBCL>\n").ToString();
		}

		private static void Write(StringBuilder text, XmlElement element)
		{
			text.Append('<').Append(element.Name);
			foreach (XmlAttribute attribute in element.Attributes)
				text.Append("\n    ").Append(attribute.Name).Append("=\"").Append(SecurityElement.Escape(attribute.Value)).Append('"');
			if (element.SelectNodes("*").Count == 0)
			{
				text.Append("\n    />\n");
				return;
			}
			text.Append(">\n");
			foreach (XmlElement child in element.SelectNodes("*"))
				Write(text, child);
			text.Append("</").Append(element.Name).Append(">\n");
		}

		/// <summary>A self-signed certificate with its private key, made with Mono.Security.</summary>
		private static X509Certificate2 MakeCertificate()
		{
			RSA key = new RSACryptoServiceProvider(2048);
			X509CertificateBuilder builder = new X509CertificateBuilder(3);
			builder.SerialNumber = new byte[] { 1 };
			builder.IssuerName = builder.SubjectName = "CN=ILOSAMPLESRV";
			builder.NotBefore = DateTime.UtcNow.AddDays(-1);
			builder.NotAfter = DateTime.UtcNow.AddYears(10);
			builder.SubjectPublicKey = key;
			PKCS12 pkcs12 = new PKCS12();
			pkcs12.Password = "ilo";
			pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(key)));
			pkcs12.AddPkcs8ShroudedKeyBag(key);
			return new X509Certificate2(pkcs12.GetBytes(), "ilo");
		}
	}
}
