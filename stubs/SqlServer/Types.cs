// Part of the SQL Server stand-in (see Server.cs): TDS data types of result columns and RPC parameters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServer
{
	static class Types
	{
		static readonly byte[] Collation = { 9, 4, 208, 0, 52 };
		static readonly DateTime Base = new DateTime(1900, 1, 1);

		/// <summary>COLMETADATA and ROW tokens; a column's type follows its first value that is not null.</summary>
		public static void WriteResult(Stream m, List<string> names, List<object[]> rows)
		{
			Type[] types = new Type[names.Count];
			for (int c = 0; c < names.Count; c++) {
				types[c] = typeof(string);
				foreach (object[] row in rows)
					if (row[c] != null && !(row[c] is DBNull)) {
						types[c] = row[c].GetType();
						break;
					}
				foreach (object[] row in rows)
					if (row[c] != null && !(row[c] is DBNull) && row[c].GetType() != types[c])
						types[c] = typeof(string);
				if (types[c] == typeof(long) || types[c] == typeof(int) || types[c] == typeof(short) || types[c] == typeof(byte)) {
					types[c] = typeof(int);
					foreach (object[] row in rows)
						if (row[c] is long && ((long)row[c] > int.MaxValue || (long)row[c] < int.MinValue))
							types[c] = typeof(long);
				}
			}
			m.WriteByte(0x81);
			m.Write(BitConverter.GetBytes((ushort)names.Count), 0, 2);
			for (int c = 0; c < names.Count; c++) {
				m.Write(new byte[] { 0, 0, 0, 0, 1, 0 }, 0, 6);
				if (types[c] == typeof(int) || types[c] == typeof(long))
					m.Write(new byte[] { 0x26, (byte)(types[c] == typeof(int) ? 4 : 8) }, 0, 2);
				else if (types[c] == typeof(double) || types[c] == typeof(float) || types[c] == typeof(decimal))
					m.Write(new byte[] { 0x6D, 8 }, 0, 2);
				else if (types[c] == typeof(DateTime))
					m.Write(new byte[] { 0x6F, 8 }, 0, 2);
				else if (types[c] == typeof(bool))
					m.Write(new byte[] { 0x68, 1 }, 0, 2);
				else if (types[c] == typeof(byte[]))
					m.Write(new byte[] { 0xA5, 0x40, 0x1F }, 0, 3);
				else {
					types[c] = typeof(string);
					m.Write(new byte[] { 0xE7, 0x40, 0x1F }, 0, 3);
					m.Write(Collation, 0, 5);
				}
				Session.BVarChar(m, names[c]);
			}
			foreach (object[] row in rows) {
				m.WriteByte(0xD1);
				for (int c = 0; c < names.Count; c++)
					WriteValue(m, types[c], row[c] is DBNull ? null : row[c]);
			}
		}

		static void WriteValue(Stream m, Type type, object value)
		{
			byte[] data;
			if (type == typeof(string) || type == typeof(byte[])) {
				if (value == null) {
					m.Write(new byte[] { 0xFF, 0xFF }, 0, 2);
					return;
				}
				data = value is byte[] ? (byte[])value : Encoding.Unicode.GetBytes(Text(value));
				if (data.Length > 8000)
					Array.Resize(ref data, 8000);
				m.Write(BitConverter.GetBytes((ushort)data.Length), 0, 2);
				m.Write(data, 0, data.Length);
				return;
			}
			if (value == null) {
				m.WriteByte(0);
				return;
			}
			if (type == typeof(int))
				data = BitConverter.GetBytes(Convert.ToInt32(value));
			else if (type == typeof(long))
				data = BitConverter.GetBytes(Convert.ToInt64(value));
			else if (type == typeof(bool))
				data = new byte[] { (byte)((bool)value ? 1 : 0) };
			else if (type == typeof(DateTime)) {
				TimeSpan span = (DateTime)value - Base;
				data = new byte[8];
				BitConverter.GetBytes(span.Days).CopyTo(data, 0);
				BitConverter.GetBytes((int)Math.Round((span - TimeSpan.FromDays(span.Days)).TotalMilliseconds * 0.3)).CopyTo(data, 4);
			} else
				data = BitConverter.GetBytes(Convert.ToDouble(value));
			m.WriteByte((byte)data.Length);
			m.Write(data, 0, data.Length);
		}

		public static string Text(object value)
		{
			if (value is DateTime)
				return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
			return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>An RPC parameter's TYPE_INFO and value.</summary>
		public static object ReadParameter(byte[] m, ref int at)
		{
			byte type = m[at++];
			switch (type) {
			case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x3D: case 0x38: case 0x7F: case 0x30: case 0x34:
			case 0x32: case 0x3E: {
				int fixedLength = type == 0x38 ? 4 : type == 0x7F || type == 0x3D || type == 0x3E ? 8 : type == 0x30 || type == 0x32 ? 1 : type == 0x34 ? 2 : -1;
				if (fixedLength < 0)
					at++;
				int length = fixedLength >= 0 ? fixedLength : m[at++];
				object value = length == 0 ? null : Number(type, m, at, length);
				at += length;
				return value;
			}
			case 0x6A: case 0x6C: {
				at += 3;
				int length = m[at++];
				object value = length == 0 ? null : (object)DecimalValue(m, at, length, m[at - 2]);
				at += length;
				return value;
			}
			case 0x28: {
				int length = m[at++];
				object value = length == 0 ? null : (object)Base.AddDays(m[at] | (m[at + 1] << 8) | (m[at + 2] << 16));
				at += length;
				return value;
			}
			case 0x2A: {
				at++;
				int length = m[at++];
				object value = null;
				if (length > 0) {
					long ticks = 0;
					for (int i = length - 4; i >= 0; i--)
						ticks = (ticks << 8) | m[at + i];
					int scale = m[at - 2];
					long days = m[at + length - 3] | (m[at + length - 2] << 8) | (m[at + length - 1] << 16);
					value = new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks * (long)Math.Pow(10, 7 - scale));
				}
				at += length;
				return value;
			}
			case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: {
				int max = BitConverter.ToUInt16(m, at);
				at += 2;
				bool text = type != 0xA5 && type != 0xAD;
				if (text)
					at += 5;
				byte[] data;
				if (max == 0xFFFF)
					data = Plp(m, ref at);
				else {
					int length = BitConverter.ToUInt16(m, at);
					at += 2;
					if (length == 0xFFFF)
						return null;
					data = new byte[length];
					Array.Copy(m, at, data, 0, length);
					at += length;
				}
				if (data == null)
					return null;
				if (!text)
					return data;
				return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Default.GetString(data);
			}
			case 0x63: case 0x23: {
				at += 4;
				if (type == 0x63 || type == 0x23)
					at += 5;
				at++;
				int length = BitConverter.ToInt32(m, at);
				at += 4;
				if (length < 0)
					return null;
				string s = type == 0x63 ? Encoding.Unicode.GetString(m, at, length) : Encoding.Default.GetString(m, at, length);
				at += length;
				return s;
			}
			default:
				throw new SqlError(8016, 16, "The incoming RPC parameter type 0x" + type.ToString("X2") + " is not supported.");
			}
		}

		static byte[] Plp(byte[] m, ref int at)
		{
			long total = BitConverter.ToInt64(m, at);
			at += 8;
			if (total == -1)
				return null;
			MemoryStream data = new MemoryStream();
			int chunk;
			while ((chunk = BitConverter.ToInt32(m, at)) != 0) {
				data.Write(m, at + 4, chunk);
				at += 4 + chunk;
			}
			at += 4;
			return data.ToArray();
		}

		static object Number(byte type, byte[] m, int at, int length)
		{
			if (type == 0x68 || type == 0x32)
				return m[at] != 0;
			if (type == 0x6D || type == 0x3E || type == 0x3B)
				return length == 4 ? (object)(double)BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
			if (type == 0x6F || type == 0x3D)
				return length == 4 ? Base.AddDays(BitConverter.ToUInt16(m, at)).AddMinutes(BitConverter.ToUInt16(m, at + 2))
					: Base.AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(BitConverter.ToInt32(m, at + 4) / 0.3);
			if (type == 0x6E)
				return length == 4 ? BitConverter.ToInt32(m, at) / 10000m : ((long)BitConverter.ToUInt32(m, at + 4) | ((long)BitConverter.ToInt32(m, at) << 32)) / 10000m;
			switch (length) {
			case 1: return (long)m[at];
			case 2: return (long)BitConverter.ToInt16(m, at);
			case 4: return (long)BitConverter.ToInt32(m, at);
			default: return BitConverter.ToInt64(m, at);
			}
		}

		static decimal DecimalValue(byte[] m, int at, int length, int scale)
		{
			decimal value = 0;
			for (int i = length - 1; i >= 1; i--)
				value = value * 256 + m[at + i];
			value /= (decimal)Math.Pow(10, scale);
			return m[at] == 1 ? value : -value;
		}
	}
}
