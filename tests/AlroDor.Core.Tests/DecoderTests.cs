/*
 * Checks how SnmpDecoderFactory picks a decoder from a manufacturer name and raw SNMP bytes, and
 * what string each decoder makes of them. Inputs are written as Latin-1 strings so each char is
 * one byte. Each case compares the chosen decoder type or the decoded result, which is cleaned
 * text, a decimal number or uppercase hex depending on the bytes.
 */
using System;
using System.Text;
using AlroDor.Core.Services.Decoders;
using Xunit;

namespace AlroDor.Core.Tests
{
    public class DecoderTests
    {
        // Latin-1 maps each char 0-255 to one byte, so "\u0001\u0000" is { 0x01, 0x00 }.
        private static byte[] B(string data) => Encoding.Latin1.GetBytes(data);

        /// <summary>
        /// The same maker can get its vendor decoder or StandardSnmpDecoder depending on the bytes.
        /// The standard decoder renders non-text bytes as hex, and in text it keeps an inner tab
        /// while dropping trailing CR, LF and NUL.
        /// </summary>
        [Theory]
        [InlineData("Brother Industries", "\u0001\u0002\u0001\u0000\u0002\u0001\u0005", typeof(BrotherTlvDecoder), "TLV:01=256,02=5")]
        [InlineData("Brother", "\u0000\u0000\u0001\u0000", typeof(StandardSnmpDecoder), "00000100")]
        [InlineData("Hewlett-Packard", "Hewlett-Packard HP LaserJet  Pro MFP M428fdw\0", typeof(HpDecoder), "HP LaserJet Pro MFP M428fdw")]
        [InlineData("Ricoh", "\u0000\u0001\u0000\u0000", typeof(RicohDecoder), "65536")]
        [InlineData("Ricoh", "ABC", typeof(StandardSnmpDecoder), "ABC")]
        [InlineData("Canon", "\u0001\u0000", typeof(CanonDecoder), "256")]
        [InlineData("Samsung Electronics", "SL-C3060", typeof(SamsungDecoder), "SL-C3060")]
        [InlineData("Fuji Xerox", "\u0000\u0000\u0027\u0010", typeof(XeroxDecoder), "10000")]
        [InlineData("KONICA MINOLTA", "\u0000\u0000\u0027\u0010", typeof(KonicaMinoltaDecoder), "10000")]
        [InlineData("Kyocera", "ECOSYS\tM2540dn\r\n\0", typeof(StandardSnmpDecoder), "ECOSYS\tM2540dn")]
        public void Factory_PicksVendorDecoderAndDecodes(string maker, string data, Type decoderType, string expected)
        {
            var factory = new SnmpDecoderFactory();

            Assert.IsType(decoderType, factory.GetDecoder(maker, "", B(data)));
            Assert.Equal(expected, factory.Decode(maker, "", B(data)));
        }

        /// <summary>
        /// Each item is a tag byte, a length byte and that many value bytes read big-endian: 10 04
        /// 00 01 86 A0 gives tag 10 with 0x186A0 = 100000. Text bytes come out as hex, an item
        /// whose length runs past the end is dropped, and a lone byte gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("\u0010\u0004\u0000\u0001\u0086\u00A0", "TLV:10=100000")]
        [InlineData("\u0020\u0003ABC", "TLV:20=414243")]
        [InlineData("\u0001\u0001\u0007\u0002\u0005\u00AA", "TLV:01=7")]
        [InlineData("\u0001", "")]
        public void Brother_DecodesTagLengthBigEndianValues(string data, string expected)
        {
            Assert.Equal(expected, new BrotherTlvDecoder().Decode(B(data)));
        }

        /// <summary>
        /// Text has tabs and doubled spaces reduced to single spaces and trailing control bytes
        /// cut. Short non-text data is read as a big-endian number (0x80 0x41 = 32833), and nine
        /// bytes go to hex.
        /// </summary>
        [Theory]
        [InlineData("HP  LaserJet 400\0\u0001", "HP LaserJet 400")]
        [InlineData("Color\tLaserJet", "Color LaserJet")] // no maker taken off, none put on
        [InlineData("\u0001\u0000", "256")]
        [InlineData("2", "50")] // one byte is a number
        [InlineData("\u0080A", "32833")] // a byte above 127 is no text
        [InlineData("\u0001\u0001\u0001\u0001\u0001\u0001\u0001\u0001\u0001", "010101010101010101")]
        public void Hp_CleansTextElseNumberElseHex(string data, string expected)
        {
            Assert.Equal(expected, new HpDecoder().Decode(B(data)));
        }

        /// <summary>
        /// All-zero and nine-byte values come out as hex rather than text or a number. With eight
        /// bytes, one maker's decoder reads a number (2^32 = 4294967296), while another's gives hex
        /// for all-FF bytes.
        /// </summary>
        [Theory]
        [InlineData("Canon", " iR-ADV C3525 ", "iR-ADV C3525")]
        [InlineData("Canon", "Ready", "Ready")]
        [InlineData("Xerox", "Idle", "Idle")]
        [InlineData("Kyocera", "\u0000\u0000\u001E\u0041", "00001E41")]
        [InlineData("Kyocera", "\u0000\u0000\u0000\u0000", "00000000")] // an all-zero value is no empty text
        [InlineData("Xerox", "\u0001\u0001\u0001\u0001\u0001\u0001\u0001\u0001\u0001", "010101010101010101")]
        [InlineData("Samsung", "\u0000\u0000\u009C\u0040", "40000")]
        [InlineData("Samsung", "2", "50")] // one byte is a number, as for HP
        [InlineData("Konica Minolta", "\u0001\u0000", "256")]
        [InlineData("Konica Minolta", "\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF", "FFFFFFFFFFFFFFFF")]
        [InlineData("Ricoh", "\u0000\u0000\u0000\u0001\u0000\u0000\u0000\u0000", "4294967296")]
        public void VendorDecoders_ChooseBetweenNumberTextAndHex(string maker, string data, string expected)
        {
            Assert.Equal(expected, new SnmpDecoderFactory().Decode(maker, "", B(data)));
        }
    }
}
