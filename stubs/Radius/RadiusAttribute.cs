// Stand-in for System.Net.Radius (RadiusAttribute, RadiusAttributeType): one attribute of a RADIUS packet (RFC 2865).
using System;
using System.Text;

namespace System.Net.Radius
{
	public enum RadiusAttributeType
	{
		USER_NAME = 1,
		USER_PASSWORD = 2,
		REPLY_MESSAGE = 18,
		STATE = 24
	}

	public class RadiusAttribute
	{
		public RadiusAttributeType Type;
		public byte[] Data;

		public RadiusAttribute(RadiusAttributeType type, byte[] data)
		{
			Type = type;
			Data = data;
		}

		/// <summary>
		/// Text attributes as text; others (such as State) as dash-separated hex octets, the form
		/// the caller sends back and parses into bytes.
		/// </summary>
		public string Value
		{
			get
			{
				if (Type == RadiusAttributeType.USER_NAME || Type == RadiusAttributeType.REPLY_MESSAGE)
					return Encoding.UTF8.GetString(Data);
				return BitConverter.ToString(Data);
			}
		}
	}
}
