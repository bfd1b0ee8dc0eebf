// Stand-in for Lextm.SharpSnmpLib (not served by any registry): BER (X.690) encoding and decoding of SNMP values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lextm.SharpSnmpLib
{
    internal static class Ber
    {
        /// <summary>Tag, definite length, then the concatenated parts.</summary>
        public static byte[] Tlv(SnmpType tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(part => part).ToArray();
            var output = new List<byte> { (byte)tag };
            if (content.Length < 0x80)
            {
                output.Add((byte)content.Length);
            }
            else
            {
                var length = new List<byte>();
                for (int rest = content.Length; rest > 0; rest >>= 8)
                {
                    length.Insert(0, (byte)rest);
                }

                output.Add((byte)(0x80 | length.Count));
                output.AddRange(length);
            }

            output.AddRange(content);
            return output.ToArray();
        }

        /// <summary>INTEGER in the fewest two's-complement octets.</summary>
        public static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!(value == 0 && bytes[0] < 0x80) && !(value == -1 && bytes[0] >= 0x80));

            return Tlv(SnmpType.Integer32, bytes.ToArray());
        }

        /// <summary>OBJECT IDENTIFIER: the first two arcs as 40*x+y, every sub-identifier in base 128.</summary>
        public static byte[] Oid(ObjectIdentifier oid)
        {
            uint[] arcs = oid.ToNumerical();
            var bytes = new List<byte>();
            for (int i = 1; i < arcs.Length; i++)
            {
                ulong value = i == 1 ? (arcs[0] * 40UL) + arcs[1] : arcs[i];
                int start = bytes.Count;
                bytes.Add((byte)(value & 0x7F));
                while ((value >>= 7) != 0)
                {
                    bytes.Insert(start, (byte)(0x80 | (value & 0x7F)));
                }
            }

            return Tlv(SnmpType.ObjectIdentifier, bytes.ToArray());
        }

        /// <summary>The TLVs found one after another in <paramref name="buffer"/>.</summary>
        public static List<(SnmpType Tag, byte[] Content)> Items(byte[] buffer, int count)
        {
            var items = new List<(SnmpType Tag, byte[] Content)>();
            int position = 0;
            while (position < count)
            {
                if (count - position < 2)
                {
                    throw new SnmpException("truncated BER data");
                }

                var tag = (SnmpType)buffer[position++];
                int length = buffer[position++];
                if (length >= 0x80)
                {
                    int octets = length & 0x7F;
                    if (octets == 0 || octets > 3 || octets > count - position)
                    {
                        throw new SnmpException("unsupported BER length");
                    }

                    for (length = 0; octets > 0; octets--)
                    {
                        length = (length << 8) | buffer[position++];
                    }
                }

                if (length > count - position)
                {
                    throw new SnmpException("truncated BER data");
                }

                items.Add((tag, buffer.AsSpan(position, length).ToArray()));
                position += length;
            }

            return items;
        }

        public static ISnmpData Decode((SnmpType Tag, byte[] Content) item)
        {
            byte[] content = item.Content;
            switch (item.Tag)
            {
                case SnmpType.Integer32:
                    return new Integer32((int)Signed(content));
                case SnmpType.OctetString:
                    return new OctetString(content);
                case SnmpType.Null:
                    return new Null();
                case SnmpType.ObjectIdentifier:
                    return DecodeOid(content);
                case SnmpType.IPAddress:
                    return new IP(content);
                case SnmpType.Counter32:
                    return new Counter32((uint)Unsigned(content));
                case SnmpType.Gauge32:
                    return new Gauge32((uint)Unsigned(content));
                case SnmpType.TimeTicks:
                    return new TimeTicks((uint)Unsigned(content));
                case SnmpType.Opaque:
                    return new Opaque(content);
                case SnmpType.Counter64:
                    return new Counter64(Unsigned(content));
                case SnmpType.NoSuchObject:
                    return new NoSuchObject();
                case SnmpType.NoSuchInstance:
                    return new NoSuchInstance();
                case SnmpType.EndOfMibView:
                    return new EndOfMibView();
                default:
                    throw new SnmpException($"unsupported SNMP type 0x{(int)item.Tag:X2}");
            }
        }

        public static long Signed(byte[] content)
        {
            if (content.Length == 0 || content.Length > 8)
            {
                throw new SnmpException($"bad INTEGER length {content.Length}");
            }

            return content.Aggregate(content[0] >= 0x80 ? -1L : 0L, (value, b) => (value << 8) | b);
        }

        /// <summary>Unsigned application types; a leading zero octet may precede the value.</summary>
        private static ulong Unsigned(byte[] content)
        {
            if (content.Length == 0 || content.Length > 9 || (content.Length == 9 && content[0] != 0))
            {
                throw new SnmpException($"bad unsigned length {content.Length}");
            }

            return content.Aggregate(0UL, (value, b) => (value << 8) | b);
        }

        private static ObjectIdentifier DecodeOid(byte[] content)
        {
            if (content.Length == 0 || content[content.Length - 1] >= 0x80)
            {
                throw new SnmpException("bad OBJECT IDENTIFIER encoding");
            }

            var arcs = new List<uint>();
            ulong value = 0;
            foreach (byte b in content)
            {
                value = (value << 7) | (uint)(b & 0x7F);
                if (value > uint.MaxValue)
                {
                    throw new SnmpException("OID sub-identifier too large");
                }

                if (b >= 0x80)
                {
                    continue;
                }

                if (arcs.Count == 0)
                {
                    uint first = Math.Min((uint)value / 40, 2);
                    arcs.Add(first);
                    value -= first * 40;
                }

                arcs.Add((uint)value);
                value = 0;
            }

            return new ObjectIdentifier(arcs.ToArray());
        }
    }
}
