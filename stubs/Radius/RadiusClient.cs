// Stand-in for System.Net.Radius (RadiusClient): sends Access-Requests over UDP to a RADIUS server (RFC 2865).
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace System.Net.Radius
{
	public class RadiusClient
	{
		private string host;
		private int port = 1812;
		private string secret;
		public int TimeoutMilliseconds = 1000;

		/// <param name="server">host, or host:port (the port defaults to 1812)</param>
		public RadiusClient(string server, string secret)
		{
			int colon = server.LastIndexOf(':');
			host = colon > 0 ? server.Substring(0, colon) : server;
			if (colon > 0)
				port = int.Parse(server.Substring(colon + 1));
			this.secret = secret;
		}

		/// <summary>
		/// Builds an Access-Request for the user; the password is hidden as RFC 2865 5.2 says:
		/// padded to 16-byte blocks, each XORed with MD5(secret + previous block), the first with
		/// MD5(secret + Request Authenticator).
		/// </summary>
		public RadiusPacket Authenticate(string username, string password)
		{
			RadiusPacket packet = new RadiusPacket(RadiusPacketType.ACCESS_REQUEST);
			packet.SetAttributes(RadiusAttributeType.USER_NAME, Encoding.UTF8.GetBytes(username));
			byte[] plain = Encoding.UTF8.GetBytes(password);
			byte[] hidden = new byte[Math.Max(16, (plain.Length + 15) / 16 * 16)];
			Array.Copy(plain, hidden, plain.Length);
			byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
			byte[] previous = packet.Authenticator;
			for (int block = 0; block < hidden.Length; block += 16)
			{
				MD5 md5 = MD5.Create();
				md5.TransformBlock(secretBytes, 0, secretBytes.Length, null, 0);
				md5.TransformFinalBlock(previous, 0, 16);
				for (int i = 0; i < 16; i++)
					hidden[block + i] ^= md5.Hash[i];
				previous = new byte[16];
				Array.Copy(hidden, block, previous, 0, 16);
			}
			packet.SetAttributes(RadiusAttributeType.USER_PASSWORD, hidden);
			return packet;
		}

		/// <summary>
		/// Sends the packet and waits for a valid reply, sending it again up to the given number
		/// of tries; gives null when no server answers.
		/// </summary>
		public RadiusPacket SendAndReceivePacket(RadiusPacket packet, int tries)
		{
			byte[] bytes = packet.ToBytes();
			using (UdpClient udp = new UdpClient())
			{
				udp.Client.ReceiveTimeout = TimeoutMilliseconds;
				udp.Connect(host, port);
				for (int i = 0; i < tries; i++)
				{
					udp.Send(bytes, bytes.Length);
					try
					{
						IPEndPoint from = null;
						byte[] data = udp.Receive(ref from);
						RadiusPacket reply = RadiusPacket.Parse(data, data.Length, packet, secret);
						if (reply != null)
							return reply;
					}
					catch (SocketException)
					{
					}
				}
			}
			return null;
		}
	}
}
