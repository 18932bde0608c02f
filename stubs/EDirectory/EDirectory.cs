// Stand-in for the LDAP service of a Novell eDirectory server (it can't be had): takes LDAP connections on
// 127.0.0.1:PORT and passes them on to the directory's slapd at its unix socket SOCKET (server/ldap/slapd). An
// eDirectory server names its vendor among the root DSE's attributes when a search asks for all of them; slapd gives
// operational attributes such as vendorName only when asked by name, so such a search of the root DSE asks slapd
// for all attributes and vendorName (its value in server/ldap/rootdse.ldif). The rest goes through as it is.
// Usage: EDirectory.exe PORT SOCKET
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;

namespace EDirectory
{
	public class EDirectory
	{
		public static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				client.NoDelay = true;
				Socket slapd = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
				slapd.Connect(new UnixEndPoint(args[1]));
				Stream server = new NetworkStream(slapd, true), stream = client.GetStream();
				new Thread(() => Pass(server, stream, false)).Start();
				new Thread(() => Pass(stream, server, true)).Start();
			}
		}

		/// <summary>Passes what one side sends to the other until it closes, then closes both.</summary>
		static void Pass(Stream from, Stream to, bool requests)
		{
			try
			{
				byte[] buffer = new byte[65536];
				for (int n; !requests && (n = from.Read(buffer, 0, buffer.Length)) > 0; )
					to.Write(buffer, 0, n);
				for (byte[] message; requests && (message = Read(from)) != null; )
				{
					message = RootDse(message);
					to.Write(message, 0, message.Length);
				}
			}
			catch (Exception) { } // the other side closed, or sent no LDAP message
			from.Close();
			to.Close();
		}

		/// <summary>One BER element (an LDAP message) from the stream, or null at its end.</summary>
		static byte[] Read(Stream stream)
		{
			MemoryStream element = new MemoryStream();
			int tag = stream.ReadByte(), first = stream.ReadByte(), length = first & 0x7f;
			if (first < 0)
				return null;
			element.WriteByte((byte)tag);
			element.WriteByte((byte)first);
			for (int i = 0; first > 0x80 && i < (first & 0x7f); i++)
			{
				int b = stream.ReadByte();
				element.WriteByte((byte)b);
				length = i == 0 ? b : length << 8 | b;
			}
			byte[] content = new byte[length];
			for (int n = 0, read; n < length; n += read)
				if ((read = stream.Read(content, n, length - n)) <= 0)
					return null;
			element.Write(content, 0, length);
			return element.ToArray();
		}

		/// <summary>Where the content of the element at index i starts; its length in length.</summary>
		static int Content(byte[] b, int i, out int length)
		{
			int first = b[i + 1], count = first > 0x80 ? first & 0x7f : 0;
			length = count == 0 ? first : 0;
			for (int k = 0; k < count; k++)
				length = length << 8 | b[i + 2 + k];
			return i + 2 + count;
		}

		static int Next(byte[] b, int i)
		{
			int length;
			return Content(b, i, out length) + length;
		}

		static byte[] Element(byte tag, byte[] content)
		{
			MemoryStream element = new MemoryStream();
			element.WriteByte(tag);
			element.WriteByte(0x84);
			for (int shift = 24; shift >= 0; shift -= 8)
				element.WriteByte((byte)(content.Length >> shift));
			element.Write(content, 0, content.Length);
			return element.ToArray();
		}

		static byte[] Join(params byte[][] parts)
		{
			MemoryStream joined = new MemoryStream();
			foreach (byte[] part in parts)
				joined.Write(part, 0, part.Length);
			return joined.ToArray();
		}

		static byte[] Part(byte[] b, int from, int to)
		{
			byte[] part = new byte[to - from];
			Array.Copy(b, from, part, 0, part.Length);
			return part;
		}

		/// <summary>A search of the root DSE (base "", scope base) for all attributes asks for "*" and vendorName.</summary>
		static byte[] RootDse(byte[] message)
		{
			int length, op = Next(message, Content(message, 0, out length));
			if (message[op] != 0x63)
				return message;
			int search = Content(message, op, out length), end = search + length, attributes = search;
			for (int i = 0; i < 7; i++) // base, scope, aliases, size and time limits, types only, filter
				attributes = Next(message, attributes);
			if (message[search + 1] != 0 || message[search + 4] != 0 || Next(message, attributes) != end || message[attributes + 1] != 0)
				return message;
			byte[] all = Join(Element(4, Encoding.ASCII.GetBytes("*")), Element(4, Encoding.ASCII.GetBytes("vendorName")));
			return Element(0x30, Join(Part(message, Content(message, 0, out length), op),
				Element(0x63, Join(Part(message, search, attributes), Element(0x30, all))), Part(message, end, message.Length)));
		}
	}
}
