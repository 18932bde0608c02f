/*
 * Stand-in for the tracking server, a host that can't be had here. It listens on 127.0.0.1 at the
 * given port and accepts clients, each read on its own thread. It cuts what a client sends at each
 * </R> and records every message on its standard output, one line each: the login (<I>), position
 * reports (<N>), chat (<CHAT>) and points of interest (<P>). A line read from its standard input is
 * sent to every connected client:
 *   chat TEXT    gives <R><CHAT>TEXT</CHAT></R>
 *   map FILE     gives <R><MAP>the file in base64</MAP></R>
 *   error TEXT   gives <R><Error>TEXT</Error></R>
 * Usage: mono TrackingServer.exe [PORT]   (the port defaults to 1595)
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace TrackingServer
{
	public static class Program
	{
		private static List<NetworkStream> clients = new List<NetworkStream>();

		public static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1595);
			listener.Start();
			Console.WriteLine("listening on " + listener.LocalEndpoint);
			Thread commands = new Thread(ReadCommands);
			commands.IsBackground = true;
			commands.Start();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread reader = new Thread(Receive);
				reader.IsBackground = true;
				reader.Start(client);
			}
		}

		private static void Receive(object state)
		{
			TcpClient client = (TcpClient)state;
			NetworkStream stream = client.GetStream();
			lock (clients)
			{
				clients.Add(stream);
			}
			Console.WriteLine("connected " + client.Client.RemoteEndPoint);
			Decoder decoder = Encoding.UTF8.GetDecoder();
			StringBuilder text = new StringBuilder();
			byte[] buffer = new byte[4096];
			char[] chars = new char[4096];
			try
			{
				int count;
				while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					text.Append(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
					string all = text.ToString();
					int end;
					while ((end = all.IndexOf("</R>")) >= 0)
					{
						Console.WriteLine(all.Substring(0, end + 4).Replace("\r", "").Replace("\n", " "));
						all = all.Substring(end + 4);
					}
					text.Length = 0;
					text.Append(all);
				}
			}
			catch (IOException)
			{
			}
			lock (clients)
			{
				clients.Remove(stream);
			}
			client.Close();
			Console.WriteLine("disconnected");
		}

		private static void ReadCommands()
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				int space = line.IndexOf(' ');
				string word = space < 0 ? line : line.Substring(0, space);
				string rest = space < 0 ? "" : line.Substring(space + 1);
				string message;
				switch (word)
				{
					case "chat":
						message = "<R><CHAT>" + SecurityElement.Escape(rest) + "</CHAT></R>";
						break;
					case "map":
						message = "<R><MAP>" + Convert.ToBase64String(File.ReadAllBytes(rest)) + "</MAP></R>";
						break;
					case "error":
						message = "<R><Error>" + SecurityElement.Escape(rest) + "</Error></R>";
						break;
					default:
						Console.WriteLine("commands: chat TEXT, map FILE, error TEXT");
						continue;
				}
				byte[] bytes = Encoding.UTF8.GetBytes(message);
				lock (clients)
				{
					foreach (NetworkStream client in clients)
					{
						client.Write(bytes, 0, bytes.Length);
					}
					Console.WriteLine("sent " + word + " to " + clients.Count + " client(s)");
				}
			}
		}
	}
}
