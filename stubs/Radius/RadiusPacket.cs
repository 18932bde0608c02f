// Stand-in for System.Net.Radius (RadiusPacket, RadiusPacketType): a RADIUS packet as RFC 2865 lays it out.
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace System.Net.Radius
{
	public enum RadiusPacketType
	{
		ACCESS_REQUEST = 1,
		ACCESS_ACCEPT = 2,
		ACCESS_REJECT = 3,
		ACCESS_CHALLENGE = 11
	}

	public class RadiusPacket
	{
		private static readonly Random random = new Random();

		public RadiusPacketType Type;
		public byte Identifier;
		public byte[] Authenticator = new byte[16];
		public ArrayList Attributes = new ArrayList();

		public RadiusPacket(RadiusPacketType type)
		{
			Type = type;
			lock (random)
			{
				Identifier = (byte)random.Next(256);
				random.NextBytes(Authenticator);
			}
		}

		/// <summary>Replaces the attributes of this type with one of the given value.</summary>
		public void SetAttributes(RadiusAttributeType type, byte[] value)
		{
			for (int i = Attributes.Count - 1; i >= 0; i--)
				if (((RadiusAttribute)Attributes[i]).Type == type)
					Attributes.RemoveAt(i);
			Attributes.Add(new RadiusAttribute(type, value));
		}

		public byte[] ToBytes()
		{
			MemoryStream ms = new MemoryStream();
			ms.WriteByte((byte)Type);
			ms.WriteByte(Identifier);
			ms.Write(new byte[2], 0, 2);
			ms.Write(Authenticator, 0, 16);
			foreach (RadiusAttribute attr in Attributes)
			{
				ms.WriteByte((byte)attr.Type);
				ms.WriteByte((byte)(attr.Data.Length + 2));
				ms.Write(attr.Data, 0, attr.Data.Length);
			}
			byte[] bytes = ms.ToArray();
			bytes[2] = (byte)(bytes.Length >> 8);
			bytes[3] = (byte)bytes.Length;
			return bytes;
		}

		/// <summary>
		/// Parses a reply to the request, or gives null when it is malformed or its Response
		/// Authenticator (MD5 of the reply with the request's authenticator and the secret) does not match.
		/// </summary>
		public static RadiusPacket Parse(byte[] data, int length, RadiusPacket request, string secret)
		{
			if (length < 20 || ((data[2] << 8) | data[3]) > length)
				return null;
			length = (data[2] << 8) | data[3];
			byte[] check = new byte[length];
			Array.Copy(data, check, length);
			Array.Copy(request.Authenticator, 0, check, 4, 16);
			byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
			MD5 md5 = MD5.Create();
			md5.TransformBlock(check, 0, length, null, 0);
			md5.TransformFinalBlock(secretBytes, 0, secretBytes.Length);
			for (int i = 0; i < 16; i++)
				if (md5.Hash[i] != data[4 + i])
					return null;

			RadiusPacket reply = new RadiusPacket((RadiusPacketType)data[0]);
			reply.Identifier = data[1];
			Array.Copy(data, 4, reply.Authenticator, 0, 16);
			for (int pos = 20; pos + 2 <= length && data[pos + 1] >= 2 && pos + data[pos + 1] <= length; pos += data[pos + 1])
			{
				byte[] value = new byte[data[pos + 1] - 2];
				Array.Copy(data, pos + 2, value, 0, value.Length);
				reply.Attributes.Add(new RadiusAttribute((RadiusAttributeType)data[pos], value));
			}
			return reply;
		}
	}
}
