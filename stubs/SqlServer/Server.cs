// Stand-in for Microsoft SQL Server on a managed server: a small TDS 7.4 server on 127.0.0.1 (TCP 1433, and the
// SQL Server Browser's UDP 1434 answering a named instance's port) for what System.Data.SqlClient sends: pre-login
// (no encryption), LOGIN7 with SQL Server logins (a wrong password gets error 18456), SQL batches and the RPC of
// parameterized commands (sp_executesql), answered with column metadata, rows, done tokens, errors and info
// messages. The statements run on the instance's catalog (Catalog.cs): one SQLite file per database under
// <folder>/<INSTANCE>/, made at first use from <INSTANCE>.sql beside this program.
// Start: SqlServer.exe [FOLDER [PORT]] (default: SqlServerData in the current folder, port 1433; port 0 takes a free
// port). The browser port is served only where it is free.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
	public class Server
	{
		public const int BrowserPort = 1434;
		public int Port;
		readonly string folder;
		TcpListener listener;
		UdpClient browser;
		int nextSpid = 51;

		public Server(string folder, int port)
		{
			this.folder = folder;
			Port = port;
		}

		public static void Main(string[] args)
		{
			Server server = new Server(args.Length > 0 ? args[0] : "SqlServerData", args.Length > 1 ? int.Parse(args[1]) : 1433);
			server.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true }.Start();
			try {
				browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, BrowserPort));
				new Thread(Browse) { IsBackground = true }.Start();
			} catch (SocketException) {
				browser = null;
			}
		}

		public void Stop()
		{
			listener.Stop();
			if (browser != null)
				browser.Close();
		}

		void Accept()
		{
			try {
				while (true) {
					TcpClient client = listener.AcceptTcpClient();
					int spid = Interlocked.Increment(ref nextSpid);
					new Thread(() => new Session(client, folder, spid).Run()) { IsBackground = true }.Start();
				}
			} catch (Exception) {
				// stopped
			}
		}

		/// <summary>SQL Server Browser: CLNT_UCAST_INST (4, instance name) gets the instance's TCP port.</summary>
		void Browse()
		{
			try {
				while (true) {
					IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
					byte[] request = browser.Receive(ref from);
					if (request.Length < 2 || request[0] != 4)
						continue;
					string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
					if (!Catalog.Exists(folder, instance))
						continue;
					string text = "ServerName;" + Dns.GetHostName() + ";InstanceName;" + instance.ToUpperInvariant() +
						";IsClustered;No;Version;8.00.2039;tcp;" + Port + ";;";
					byte[] answer = new byte[3 + text.Length];
					answer[0] = 5;
					answer[1] = (byte)text.Length;
					answer[2] = (byte)(text.Length >> 8);
					Encoding.ASCII.GetBytes(text, 0, text.Length, answer, 3);
					browser.Send(answer, answer.Length, from);
				}
			} catch (Exception) {
				// stopped
			}
		}
	}

	/// <summary>One client connection: its packets, its login and the catalog session it runs statements in.</summary>
	class Session
	{
		readonly TcpClient client;
		readonly Stream stream;
		readonly string folder;
		readonly int spid;
		int packetSize = 4096;
		Catalog catalog;
		MemoryStream output = new MemoryStream();

		public Session(TcpClient client, string folder, int spid)
		{
			this.client = client;
			stream = client.GetStream();
			this.folder = folder;
			this.spid = spid;
		}

		public void Run()
		{
			try {
				byte type;
				byte[] message;
				while ((message = Receive(out type)) != null) {
					switch (type) {
					case 0x12:
						PreLogin();
						break;
					case 0x10:
						if (!Login(message))
							return;
						break;
					case 0x01:
						Batch(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)));
						break;
					case 0x03:
						Rpc(message);
						break;
					case 0x06:
						Done(0xFD, 0x20, 0, 0);
						break;
					default:
						Error(4002, 16, "The incoming tabular data stream (TDS) protocol stream is incorrect.");
						Done(0xFD, 2, 0, 0);
						break;
					}
					Flush();
				}
			} catch (IOException) {
			} catch (SocketException) {
			} catch (ObjectDisposedException) {
			} catch (Exception e) {
				Console.Error.WriteLine("Session " + spid + ": " + e);
			} finally {
				if (catalog != null)
					catalog.Close();
				client.Close();
			}
		}

		/// <summary>One whole message (all its packets), or null when the client has gone.</summary>
		byte[] Receive(out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			while (true) {
				if (!ReadFully(header, 8))
					return null;
				type = header[0];
				int length = (header[2] << 8) | header[3];
				byte[] data = new byte[length - 8];
				if (!ReadFully(data, data.Length))
					return null;
				message.Write(data, 0, data.Length);
				if ((header[1] & 1) != 0)
					return message.ToArray();
			}
		}

		bool ReadFully(byte[] buffer, int count)
		{
			int done = 0;
			while (done < count) {
				int n = stream.Read(buffer, done, count - done);
				if (n <= 0)
					return false;
				done += n;
			}
			return true;
		}

		/// <summary>Sends what was written as tabular-result packets.</summary>
		void Flush()
		{
			byte[] data = output.ToArray();
			output = new MemoryStream();
			int offset = 0, id = 1;
			do {
				int chunk = Math.Min(packetSize - 8, data.Length - offset);
				byte[] packet = new byte[chunk + 8];
				packet[0] = 4;
				packet[1] = (byte)(offset + chunk >= data.Length ? 1 : 0);
				packet[2] = (byte)((chunk + 8) >> 8);
				packet[3] = (byte)(chunk + 8);
				packet[4] = (byte)(spid >> 8);
				packet[5] = (byte)spid;
				packet[6] = (byte)id++;
				Array.Copy(data, offset, packet, 8, chunk);
				stream.Write(packet, 0, packet.Length);
				offset += chunk;
			} while (offset < data.Length);
		}

		static int HeadersLength(byte[] message)
		{
			return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
		}

		void PreLogin()
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
			byte[] options = { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 4, 4, 0, 38, 0, 1, 0xFF,
				8, 0, 7, 0xEF, 0, 0, 2, 0, 0, 0, 0, 0, 0 };
			Write(options);
		}

		bool Login(byte[] m)
		{
			string user = LoginText(m, 40), database = LoginText(m, 68), server = LoginText(m, 52);
			int offset = BitConverter.ToUInt16(m, 44), length = BitConverter.ToUInt16(m, 46) * 2;
			byte[] password = new byte[length];
			for (int i = 0; i < length; i++) {
				int b = m[offset + i] ^ 0xA5;
				password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
			}
			int requested = BitConverter.ToInt32(m, 8);
			if (requested >= 512)
				packetSize = requested;
			string instance = server.IndexOf('\\') >= 0 ? server.Substring(server.IndexOf('\\') + 1).Split(',')[0] : "MSSQLSERVER";
			try {
				catalog = Catalog.Login(folder, instance, user, Encoding.Unicode.GetString(password), database, spid,
					LoginText(m, 36), LoginText(m, 48));
			} catch (SqlError e) {
				Error(e.Number, e.Class, e.Message);
				Done(0xFD, 2, 0, 0);
				Flush();
				return false;
			}
			EnvChange(1, catalog.Database, "master");
			EnvChange(2, "us_english", "");
			Token(0xE3, new byte[] { 7, 5, 9, 4, 208, 0, 52, 0 });
			MemoryStream ack = new MemoryStream();
			ack.WriteByte(1);
			ack.Write(new byte[] { 0x74, 0, 0, 4 }, 0, 4);
			BVarChar(ack, "Microsoft SQL Server");
			ack.Write(new byte[] { 8, 0, 7, 0xEF }, 0, 4);
			Token(0xAD, ack.ToArray());
			EnvChange(4, packetSize.ToString(), "4096");
			Done(0xFD, 0, 0, 0);
			return true;
		}

		static string LoginText(byte[] m, int at)
		{
			return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
		}

		void Batch(string sql)
		{
			Send(catalog.Execute(sql, null), false);
		}

		/// <summary>An RPC: sp_executesql (by id 10 or name) runs its statement with its parameters.</summary>
		void Rpc(byte[] m)
		{
			int at = HeadersLength(m);
			int nameLength = BitConverter.ToUInt16(m, at);
			at += 2;
			string name;
			if (nameLength == 0xFFFF) {
				name = BitConverter.ToUInt16(m, at) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(m, at);
				at += 2;
			} else {
				name = Encoding.Unicode.GetString(m, at, nameLength * 2);
				at += nameLength * 2;
			}
			at += 2;
			List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
			while (at < m.Length) {
				string parameter = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
				at += 1 + m[at] * 2 + 1;
				parameters.Add(new KeyValuePair<string, object>(parameter, Types.ReadParameter(m, ref at)));
			}
			List<Outcome> outcomes;
			if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && parameters.Count > 0) {
				Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				for (int i = 2; i < parameters.Count; i++)
					values[parameters[i].Key] = parameters[i].Value;
				outcomes = catalog.Execute((string)parameters[0].Value, values);
			} else {
				StringBuilder call = new StringBuilder(name);
				for (int i = 0; i < parameters.Count; i++)
					call.Append(i == 0 ? " " : ", ").Append(parameters[i].Key.Length > 0 ? parameters[i].Key + "=" : "")
						.Append(Catalog.Literal(parameters[i].Value));
				outcomes = catalog.Execute(call.ToString(), null);
			}
			Send(outcomes, true);
		}

		void Send(List<Outcome> outcomes, bool rpc)
		{
			bool failed = false;
			foreach (Outcome outcome in outcomes) {
				if (outcome.Error != null) {
					Error(outcome.Error.Number, outcome.Error.Class, outcome.Error.Message);
					failed = true;
					continue;
				}
				if (outcome.Info != null)
					Info(outcome.Info);
				if (outcome.Database != null)
					EnvChange(1, outcome.Database, "");
				if (outcome.Names != null)
					Types.WriteResult(output, outcome.Names, outcome.Rows);
				if (outcome.Command != 0)
					Done((byte)(rpc ? 0xFF : 0xFD), 0x11, outcome.Command, outcome.Rows != null ? outcome.Rows.Count : outcome.Count);
			}
			if (rpc) {
				Token(0x79, BitConverter.GetBytes(failed ? -6 : 0), false);
				Done(0xFE, failed ? 2 : 0, 0xE0, 0);
			} else
				Done(0xFD, failed ? 2 : 0, 0, 0);
		}

		void Error(int number, int severity, string message)
		{
			Message(0xAA, number, severity, message);
		}

		void Info(string message)
		{
			Message(0xAB, 0, 0, message);
		}

		void Message(byte token, int number, int severity, string text)
		{
			MemoryStream m = new MemoryStream();
			m.Write(BitConverter.GetBytes(number), 0, 4);
			m.WriteByte(1);
			m.WriteByte((byte)severity);
			m.Write(BitConverter.GetBytes((ushort)text.Length), 0, 2);
			byte[] chars = Encoding.Unicode.GetBytes(text);
			m.Write(chars, 0, chars.Length);
			BVarChar(m, "SQLSTANDIN");
			BVarChar(m, "");
			m.Write(BitConverter.GetBytes(1), 0, 4);
			Token(token, m.ToArray());
		}

		void EnvChange(byte type, string value, string old)
		{
			MemoryStream m = new MemoryStream();
			m.WriteByte(type);
			BVarChar(m, value);
			BVarChar(m, old);
			Token(0xE3, m.ToArray());
		}

		void Done(byte token, int status, int command, long count)
		{
			output.WriteByte(token);
			output.Write(BitConverter.GetBytes((ushort)status), 0, 2);
			output.Write(BitConverter.GetBytes((ushort)command), 0, 2);
			output.Write(BitConverter.GetBytes(count), 0, 8);
		}

		void Token(byte token, byte[] data, bool sized = true)
		{
			output.WriteByte(token);
			if (sized)
				output.Write(BitConverter.GetBytes((ushort)data.Length), 0, 2);
			output.Write(data, 0, data.Length);
		}

		void Write(byte[] data)
		{
			output.Write(data, 0, data.Length);
		}

		internal static void BVarChar(Stream m, string text)
		{
			m.WriteByte((byte)text.Length);
			byte[] chars = Encoding.Unicode.GetBytes(text);
			m.Write(chars, 0, chars.Length);
		}
	}
}
