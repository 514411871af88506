// Stand-in for the SNMP stack that the service was built against: the BER encoding and
// decoding of the SNMPv1 and SNMPv2c messages that the stack sends and receives.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;

namespace uk.co.westhawk.snmp.stack
{
	internal static class Ber
	{
		public const byte Integer = 0x02, OctetString = 0x04, ObjectId = 0x06, Sequence = 0x30, IpAddress = 0x40,
			GetRequest = 0xA0, GetResponse = 0xA2, TrapV1 = 0xA4, TrapV2 = 0xA7;

		public static byte[] Element(byte tag, params byte[][] parts)
		{
			MemoryStream content = new MemoryStream();
			foreach (byte[] part in parts)
				content.Write(part, 0, part.Length);
			int length = (int)content.Length;
			MemoryStream element = new MemoryStream();
			element.WriteByte(tag);
			if (length >= 0x100)
				element.Write(new byte[] { 0x82, (byte)(length >> 8) }, 0, 2);
			else if (length >= 0x80)
				element.WriteByte(0x81);
			element.WriteByte((byte)length);
			content.WriteTo(element);
			return element.ToArray();
		}

		public static byte[] EncodeInteger(long value)
		{
			ArrayList bytes = new ArrayList();
			do
			{
				bytes.Insert(0, (byte)value);
				value >>= 8;
			} while (!(value == 0 && (byte)bytes[0] < 0x80 || value == -1 && (byte)bytes[0] >= 0x80));
			return Element(Integer, (byte[])bytes.ToArray(typeof(byte)));
		}

		public static byte[] EncodeOid(string oid)
		{
			string[] arcs = oid.Trim('.').Split('.');
			ArrayList bytes = new ArrayList();
			for (int i = 1; i < arcs.Length; i++)
			{
				ulong arc = ulong.Parse(arcs[i]) + (i == 1 ? 40 * ulong.Parse(arcs[0]) : 0);
				int at = bytes.Count;
				do
				{
					bytes.Insert(at, (byte)((arc & 0x7F) | (bytes.Count > at ? 0x80UL : 0)));
					arc >>= 7;
				} while (arc != 0);
			}
			return Element(ObjectId, (byte[])bytes.ToArray(typeof(byte)));
		}

		/// <summary>
		/// An SNMPv1 request of the given PDU type for the values of oids.
		/// </summary>
		public static byte[] EncodeRequest(byte pduType, string community, int requestId, IList oids)
		{
			ArrayList bindings = new ArrayList();
			foreach (string oid in oids)
				bindings.Add(Element(Sequence, EncodeOid(oid), new byte[] { 0x05, 0 }));
			byte[] pdu = Element(pduType, EncodeInteger(requestId), EncodeInteger(0), EncodeInteger(0),
				Element(Sequence, (byte[][])bindings.ToArray(typeof(byte[]))));
			return Element(Sequence, EncodeInteger(0), Element(OctetString, Encoding.UTF8.GetBytes(community)), pdu);
		}

		/// <summary>
		/// Reads a message's version and community, and returns a reader on its PDU.
		/// </summary>
		public static Reader OpenMessage(byte[] message, out long version, out byte pduType)
		{
			Reader body = new Reader(message).Enter(Sequence);
			version = (long)body.ReadValue();
			body.ReadValue();
			byte[] pdu;
			pduType = body.Read(out pdu);
			return new Reader(pdu);
		}

		public static varbind[] ReadVarbinds(Reader pdu)
		{
			Reader list = pdu.Enter(Sequence);
			ArrayList bindings = new ArrayList();
			while (!list.AtEnd)
			{
				Reader binding = list.Enter(Sequence);
				bindings.Add(new varbind((string)binding.ReadValue(), binding.ReadValue()));
			}
			return (varbind[])bindings.ToArray(typeof(varbind));
		}

		/// <summary>
		/// Text for an OCTET STRING, a dotted string for an OBJECT IDENTIFIER, a number for the
		/// integer types, an IPAddress, and the content's bytes in hex for any other type (empty
		/// for NULL).
		/// </summary>
		public static object Decode(byte tag, byte[] content)
		{
			switch (tag)
			{
				case Integer:
					long signed = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
					foreach (byte b in content)
						signed = signed * 256 + b;
					return signed;
				case 0x41: // Counter32
				case 0x42: // Gauge32
				case 0x43: // TimeTicks
				case 0x46: // Counter64
					ulong unsigned = 0;
					foreach (byte b in content)
						unsigned = unsigned << 8 | b;
					return unsigned;
				case OctetString:
					return Encoding.UTF8.GetString(content);
				case IpAddress:
					return new IPAddress(content);
				case ObjectId:
					StringBuilder text = new StringBuilder();
					ulong arc = 0;
					foreach (byte b in content)
					{
						arc = arc * 128 + (ulong)(b & 0x7F);
						if ((b & 0x80) != 0)
							continue;
						if (text.Length == 0)
							text.Append(Math.Min(arc / 40, 2)).Append('.').Append(arc - 40 * Math.Min(arc / 40, 2));
						else
							text.Append('.').Append(arc);
						arc = 0;
					}
					return text.ToString();
				default:
					return BitConverter.ToString(content);
			}
		}

		internal class Reader
		{
			private readonly byte[] data;
			private int position;

			public Reader(byte[] data)
			{
				this.data = data;
			}

			public bool AtEnd
			{
				get { return position >= data.Length; }
			}

			/// <summary>
			/// Reads the next element: returns its tag and gives its content.
			/// </summary>
			public byte Read(out byte[] content)
			{
				byte tag = data[position++];
				int length = data[position++];
				if (length >= 0x80)
				{
					int count = length & 0x7F;
					for (length = 0; count > 0; count--)
						length = length << 8 | data[position++];
				}
				if (length > data.Length - position)
					throw new FormatException("A BER element runs past the end of its message.");
				content = new byte[length];
				Array.Copy(data, position, content, 0, length);
				position += length;
				return tag;
			}

			public Reader Enter(byte tag)
			{
				byte[] content;
				if (Read(out content) != tag)
					throw new FormatException("Expected a BER element with tag " + tag + ".");
				return new Reader(content);
			}

			public object ReadValue()
			{
				byte[] content;
				byte tag = Read(out content);
				return Decode(tag, content);
			}
		}
	}
}
