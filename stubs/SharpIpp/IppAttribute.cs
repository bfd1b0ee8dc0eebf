// Stand-in for SharpIpp (not served by any registry): IPP attributes, attribute groups and the tags they are encoded with (RFC 8010).
using System.Collections.Generic;

namespace SharpIpp.Protocol.Models
{
    /// <summary>One value of an IPP attribute; each further value of a 1setOf is another IppAttribute with the same name.</summary>
    public class IppAttribute
    {
        public IppAttribute(Tag tag, string name, object value)
        {
            Tag = tag;
            Name = name;
            Value = value;
        }

        public Tag Tag { get; }

        public string Name { get; }

        /// <summary>bool, int, string, null (out-of-band) or byte[] (any other syntax).</summary>
        public object Value { get; }

        public override string ToString()
        {
            return $"{Name} ({Tag}) = {Value}";
        }
    }

    /// <summary>An attribute group.</summary>
    public class IppSection
    {
        public IppSection(SectionTag tag)
        {
            Tag = tag;
        }

        public SectionTag Tag { get; }

        public List<IppAttribute> Attributes { get; } = new List<IppAttribute>();
    }

    public enum SectionTag : byte
    {
        OperationAttributes = 0x01,
        JobAttributes = 0x02,
        EndOfAttributes = 0x03,
        PrinterAttributes = 0x04,
        UnsupportedAttributes = 0x05
    }

    public enum Tag : byte
    {
        Unsupported = 0x10,
        Unknown = 0x12,
        NoValue = 0x13,
        Integer = 0x21,
        Boolean = 0x22,
        Enum = 0x23,
        OctetStringWithAnUnspecifiedFormat = 0x30,
        DateTime = 0x31,
        Resolution = 0x32,
        RangeOfInteger = 0x33,
        BegCollection = 0x34,
        TextWithLanguage = 0x35,
        NameWithLanguage = 0x36,
        EndCollection = 0x37,
        TextWithoutLanguage = 0x41,
        NameWithoutLanguage = 0x42,
        Keyword = 0x44,
        Uri = 0x45,
        UriScheme = 0x46,
        Charset = 0x47,
        NaturalLanguage = 0x48,
        MimeMediaType = 0x49,
        MemberAttrName = 0x4A
    }

    public enum PrintQuality
    {
        Draft = 3,
        Normal = 4,
        High = 5
    }
}
