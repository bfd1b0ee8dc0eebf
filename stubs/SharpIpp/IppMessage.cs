// Stand-in for SharpIpp (not served by any registry): an IPP/1.1 message with its binary reader and writer (RFC 8010).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SharpIpp.Protocol.Models;

namespace SharpIpp.Protocol
{
    public interface IIppResponseMessage
    {
        Version Version { get; }

        int StatusCode { get; }

        int RequestId { get; }

        List<IppSection> Sections { get; }
    }

    /// <summary>An IPP request or response: Code is the operation-id of a request, the status-code of a response.</summary>
    public class IppMessage : IIppResponseMessage
    {
        public Version Version { get; set; } = new Version(1, 1);

        public int Code { get; set; }

        public int StatusCode => Code;

        public int RequestId { get; set; }

        public List<IppSection> Sections { get; } = new List<IppSection>();

        /// <summary>Decodes a message; a value without a name is a further value of the attribute before it.</summary>
        public static T Read<T>(byte[] data) where T : IppMessage, new()
        {
            try
            {
                var message = new T
                {
                    Version = new Version(data[0], data[1]),
                    Code = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2)),
                    RequestId = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4))
                };
                IppSection section = null;
                string name = null;
                var position = 8;
                byte tag;
                while ((tag = data[position++]) != (byte)SectionTag.EndOfAttributes)
                {
                    if (tag < 0x10)
                    {
                        section = new IppSection((SectionTag)tag);
                        message.Sections.Add(section);
                        continue;
                    }

                    var nameBytes = ReadField(data, ref position);
                    var value = ReadField(data, ref position);
                    name = nameBytes.Length > 0 ? Encoding.UTF8.GetString(nameBytes) : name;
                    if (section == null || name == null)
                    {
                        throw new InvalidDataException("IPP value outside an attribute group or without a name.");
                    }

                    section.Attributes.Add(new IppAttribute((Tag)tag, name, Decode((Tag)tag, value)));
                }

                return message;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
            {
                throw new InvalidDataException("Truncated IPP message.", e);
            }
        }

        public byte[] ToBytes()
        {
            var stream = new MemoryStream();
            stream.Write(new[] { (byte)Version.Major, (byte)Version.Minor, (byte)(Code >> 8), (byte)Code });
            stream.Write(Encode(RequestId));
            foreach (var section in Sections)
            {
                stream.WriteByte((byte)section.Tag);
                string previous = null;
                foreach (var attribute in section.Attributes)
                {
                    stream.WriteByte((byte)attribute.Tag);
                    WriteField(stream, Encoding.UTF8.GetBytes(attribute.Name == previous ? string.Empty : attribute.Name));
                    WriteField(stream, Encode(attribute.Value));
                    previous = attribute.Name;
                }
            }

            stream.WriteByte((byte)SectionTag.EndOfAttributes);
            return stream.ToArray();
        }

        public override string ToString()
        {
            return $"IPP/{Version} code 0x{Code:X4} request {RequestId}: " +
                string.Join("; ", Sections.SelectMany(s => s.Attributes));
        }

        private static byte[] ReadField(byte[] data, ref int position)
        {
            var length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(position));
            position += 2 + length;
            return data.AsSpan(position - length, length).ToArray();
        }

        private static void WriteField(Stream stream, byte[] bytes)
        {
            stream.Write(new[] { (byte)(bytes.Length >> 8), (byte)bytes.Length });
            stream.Write(bytes);
        }

        private static object Decode(Tag tag, byte[] value)
        {
            switch (tag)
            {
                case < (Tag)0x20:
                    return null;
                case Tag.Boolean:
                    return value[0] != 0;
                case Tag.Integer:
                case Tag.Enum:
                    return BinaryPrimitives.ReadInt32BigEndian(value);
                case Tag.TextWithLanguage:
                case Tag.NameWithLanguage:
                    // Only the text part of a textWithLanguage or nameWithLanguage value is kept
                    // and its language tag is dropped, whereas SharpIpp returns the text together
                    // with its language as one value.
                    var text = value.AsSpan(2 + BinaryPrimitives.ReadUInt16BigEndian(value));
                    return Encoding.UTF8.GetString(text.Slice(2, BinaryPrimitives.ReadUInt16BigEndian(text)));
                case >= (Tag)0x40 and <= (Tag)0x5F:
                    return Encoding.UTF8.GetString(value);
                default:
                    // Resolution, rangeOfInteger and dateTime values stay raw bytes in this stub,
                    // whereas SharpIpp decodes them into its own value types.
                    return value;
            }
        }

        private static byte[] Encode(object value)
        {
            switch (value)
            {
                case null:
                    return Array.Empty<byte>();
                case bool flag:
                    return new[] { (byte)(flag ? 1 : 0) };
                case int number:
                    var bytes = new byte[4];
                    BinaryPrimitives.WriteInt32BigEndian(bytes, number);
                    return bytes;
                case string text:
                    return Encoding.UTF8.GetBytes(text);
                case byte[] raw:
                    return raw;
                default:
                    throw new ArgumentException($"No IPP encoding for {value.GetType()}.", nameof(value));
            }
        }
    }
}
