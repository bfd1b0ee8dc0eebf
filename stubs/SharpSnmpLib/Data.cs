// Stand-in for Lextm.SharpSnmpLib (not served by any registry): SNMP data types, OIDs, variable bindings and enums.
using System;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>SNMP version; the value is the one carried in the message.</summary>
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
        V3 = 3
    }

    /// <summary>BER tags of the SNMP data and PDU types.</summary>
    public enum SnmpType
    {
        /// <summary>
        /// Only the tags this stub reads or writes are listed, whereas SharpSnmpLib's SnmpType also
        /// has members such as SetRequestPdu and the trap PDU types.
        /// </summary>
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        ResponsePdu = 0xA2,
        GetBulkRequestPdu = 0xA5
    }

    /// <summary>PDU error-status values (RFC 1157 / RFC 3416).</summary>
    public enum ErrorCode
    {
        NoError = 0,
        TooBig = 1,
        NoSuchName = 2,
        BadValue = 3,
        ReadOnly = 4,
        GenError = 5,
        NoAccess = 6,
        WrongType = 7,
        WrongLength = 8,
        WrongEncoding = 9,
        WrongValue = 10,
        NoCreation = 11,
        InconsistentValue = 12,
        ResourceUnavailable = 13,
        CommitFailed = 14,
        UndoFailed = 15,
        AuthorizationError = 16,
        NotWritable = 17,
        InconsistentName = 18
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
    }

    public class SnmpException : Exception
    {
        public SnmpException(string message)
            : base(message)
        {
        }
    }

    public sealed class Integer32 : ISnmpData
    {
        private readonly int _value;

        public Integer32(int value)
        {
            _value = value;
        }

        public SnmpType TypeCode => SnmpType.Integer32;

        public int ToInt32() => _value;

        public ErrorCode ToErrorCode() => (ErrorCode)_value;

        public override string ToString() => _value.ToString();
    }

    /// <summary>Base of the unsigned 32-bit application types.</summary>
    public abstract class Unsigned32Data : ISnmpData
    {
        private readonly uint _value;

        protected Unsigned32Data(uint value)
        {
            _value = value;
        }

        public abstract SnmpType TypeCode { get; }

        public uint ToUInt32() => _value;

        public override string ToString() => _value.ToString();
    }

    public sealed class Counter32 : Unsigned32Data
    {
        public Counter32(uint value)
            : base(value)
        {
        }

        public override SnmpType TypeCode => SnmpType.Counter32;
    }

    public sealed class Gauge32 : Unsigned32Data
    {
        public Gauge32(uint value)
            : base(value)
        {
        }

        public override SnmpType TypeCode => SnmpType.Gauge32;
    }

    /// <summary>Hundredths of a second; ToString gives the raw tick count.</summary>
    public sealed class TimeTicks : Unsigned32Data
    {
        public TimeTicks(uint value)
            : base(value)
        {
        }

        public override SnmpType TypeCode => SnmpType.TimeTicks;
    }

    public sealed class Counter64 : ISnmpData
    {
        private readonly ulong _value;

        public Counter64(ulong value)
        {
            _value = value;
        }

        public SnmpType TypeCode => SnmpType.Counter64;

        public ulong ToUInt64() => _value;

        public override string ToString() => _value.ToString();
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;

        public OctetString(string content)
        {
            // A null string gives an empty value in this stub, whereas SharpSnmpLib's string
            // constructor throws ArgumentNullException.
            _raw = Encoding.UTF8.GetBytes(content ?? string.Empty);
        }

        /// <summary>
        /// This constructor is internal in this stub, whereas SharpSnmpLib's OctetString has a
        /// public byte-array constructor.
        /// </summary>
        internal OctetString(byte[] raw)
        {
            _raw = raw;
        }

        public SnmpType TypeCode => SnmpType.OctetString;

        public byte[] GetRaw() => (byte[])_raw.Clone();

        public override string ToString() => Encoding.UTF8.GetString(_raw);
    }

    /// <summary>An IPv4 address value (SMI IpAddress).</summary>
    public sealed class IP : ISnmpData
    {
        private readonly byte[] _raw;

        /// <summary>
        /// This constructor is internal in this stub, whereas SharpSnmpLib's IP can be built
        /// publicly from raw bytes.
        /// </summary>
        internal IP(byte[] raw)
        {
            if (raw.Length != 4)
            {
                throw new SnmpException("IpAddress must be 4 bytes");
            }

            _raw = raw;
        }

        public SnmpType TypeCode => SnmpType.IPAddress;

        public override string ToString() => string.Join(".", _raw);
    }

    public sealed class Opaque : ISnmpData
    {
        private readonly byte[] _raw;

        internal Opaque(byte[] raw)
        {
            _raw = raw;
        }

        public SnmpType TypeCode => SnmpType.Opaque;

        public override string ToString() => BitConverter.ToString(_raw).Replace('-', ' ');
    }

    public sealed class Null : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Null;

        public override string ToString() => "Null";
    }

    public sealed class NoSuchObject : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchObject;

        public override string ToString() => "NoSuchObject";
    }

    public sealed class NoSuchInstance : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchInstance;

        public override string ToString() => "NoSuchInstance";
    }

    public sealed class EndOfMibView : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.EndOfMibView;

        public override string ToString() => "EndOfMibView";
    }

    /// <summary>
    /// Equals and == are not overridden here, so two OIDs with the same arcs are unequal unless
    /// they are the same object, whereas SharpSnmpLib's ObjectIdentifier compares the arcs.
    /// </summary>
    public sealed class ObjectIdentifier : ISnmpData
    {
        private readonly uint[] _arcs;

        /// <summary>Parses dotted text, with or without a leading dot.</summary>
        public ObjectIdentifier(string text)
        {
            _arcs = (text ?? throw new ArgumentNullException(nameof(text))).Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray();
            if (_arcs.Length < 2 || _arcs[0] > 2 || (_arcs[0] < 2 && _arcs[1] > 39))
            {
                throw new ArgumentException($"invalid OID: {text}", nameof(text));
            }
        }

        /// <summary>
        /// This constructor is internal in this stub, whereas SharpSnmpLib's ObjectIdentifier takes
        /// a uint array through a public constructor.
        /// </summary>
        internal ObjectIdentifier(uint[] arcs)
        {
            _arcs = arcs;
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;

        public uint[] ToNumerical() => (uint[])_arcs.Clone();

        /// <summary>Lexicographic order on the arcs (a prefix sorts first).</summary>
        public int CompareTo(ObjectIdentifier other)
        {
            if (other == null)
            {
                return 1;
            }

            int arc = _arcs.Zip(other._arcs, (mine, theirs) => mine.CompareTo(theirs)).FirstOrDefault(order => order != 0);
            return arc != 0 ? arc : _arcs.Length.CompareTo(other._arcs.Length);
        }

        /// <summary>True when this OID lies strictly below <paramref name="root"/>.</summary>
        internal bool IsBelow(ObjectIdentifier root)
        {
            return _arcs.Length > root._arcs.Length && _arcs.Take(root._arcs.Length).SequenceEqual(root._arcs);
        }

        public override string ToString() => string.Join(".", _arcs);
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id)
            : this(id, new Null())
        {
        }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Data = data;
        }

        public ObjectIdentifier Id { get; }

        public ISnmpData Data { get; }
    }
}
