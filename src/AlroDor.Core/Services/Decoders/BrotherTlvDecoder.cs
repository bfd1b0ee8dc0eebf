/*
 * Parses Brother SNMP values as a run of records, each a tag byte, a one-byte length and that many
 * value bytes, and renders them as "TLV:" followed by comma-separated hex-tag=value pairs.
 * CanDecode gates it to Brother data longer than four bytes.
 */
using AlroDor.Core.Models;
using System;
using System.Linq;
using System.Text;

namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// Brother 메인보드 고유 TLV(Tag-Length-Value) 형태 데이터 디코더
    /// </summary>
    public class BrotherTlvDecoder : ISnmpDecoder
    {
        public int Priority => 1; // 가장 높은 우선순위로 처리

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            // Brother 장비이면서 OID 데이터 길이가 4byte 초과인 경우(TLV 형태가 보통 이보다 김)
            if (string.IsNullOrEmpty(manufacturer)) return false;
            
            // Substring match, case-insensitive, so "Brother Industries" also qualifies; null data
            // is rejected here.
            return manufacturer.AsSpan().Contains("Brother".AsSpan(), StringComparison.OrdinalIgnoreCase)
                && data != null && data.Length > 4;
        }

        public string Decode(byte[] data)
        {
            if (data == null || data.Length < 2) return string.Empty;

            try
            {
                StringBuilder resultBuilder = new StringBuilder();
                resultBuilder.Append("TLV:");
                
                int idx = 0;
                while(idx < data.Length)
                {
                    byte tag = data[idx];
                    idx++; // move to length

                    if (idx >= data.Length) break;
                    int valueLength = data[idx];
                    idx++; // move to value

                    // A truncated record ends parsing quietly, keeping the pairs already decoded.
                    if (idx + valueLength > data.Length) break;
                    
                    byte[] valueData = new byte[valueLength];
                    Array.Copy(data, idx, valueData, 0, valueLength);
                    idx += valueLength;

                    string tagStr = tag.ToString("X2");
                    string valueStr;

                    // Brother 특유의 Reverse Byte Endianness 반영
                    if (valueLength == 1) valueStr = valueData[0].ToString();
                    else if (valueLength == 2) valueStr = BitConverter.ToUInt16(valueData.Reverse().ToArray(), 0).ToString();
                    else if (valueLength == 4) valueStr = BitConverter.ToUInt32(valueData.Reverse().ToArray(), 0).ToString();
                    else valueStr = BitConverter.ToString(valueData).Replace("-", ""); // 기본 Fallback

                    // Length above 4 means a pair follows the "TLV:" prefix, so commas only
                    // separate pairs: bytes 10 01 05 20 02 01 02 give "TLV:10=5,20=258".
                    if (resultBuilder.Length > 4) resultBuilder.Append(",");
                    resultBuilder.Append($"{tagStr}={valueStr}");
                }

                return resultBuilder.ToString();
            }
            catch
            {
                return BitConverter.ToString(data).Replace("-", "");
            }
        }
    }
}
