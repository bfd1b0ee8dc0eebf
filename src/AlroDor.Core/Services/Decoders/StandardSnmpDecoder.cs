using AlroDor.Core.Models;
using System;
using System.Text;

namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// 제조사 고유 확장이 아닌 일반 표준(IETF) SNMP 바이트 배열 디코더
    /// </summary>
    public class StandardSnmpDecoder : ISnmpDecoder
    {
        public int Priority => 10; // 가장 낮은 우선순위 (Fallback)

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            // 다른 디코더에서 모두 실패했거나 대상이 없을 때 최종적으로 호출되므로 항상 true 반환
            return true; 
        }

        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            try
            {
                // 바이너리 배열이 아스키 제어문자를 많이 포함하는지 판별하여 디코딩
                bool isBinary = false;
                foreach (byte b in data)
                {
                    // 제어문자(0~31) 대역 중 줄바꿈(13,10), 탭(9), null(0) 이 아닌 다른 제어문자가 섞여 있으면 바이너리로 간주
                    if (b < 32 && b != 0x00 && b != 0x0D && b != 0x0A && b != 0x09)
                    {
                        isBinary = true;
                        break;
                    }
                }

                // 모두 0인 값(정수 0)도 빈 문자열이 아닌 바이너리로 간주
                if (isBinary || Array.TrueForAll(data, b => b == 0x00))
                {
                    // Hex String 반환 (예: 04 02 00 01 -> 04020001)
                    return BitConverter.ToString(data).Replace("-", "");
                }

                // 일반적인 문자열로 판단될 경우 UTF-8로 디코딩
                string result = Encoding.UTF8.GetString(data).Trim('\0', ' ', '\r', '\n', '\t');
                
                // 제어문자가 섞여 있다면 기본 인코딩으로 재시도
                if (IsPrintable(result))
                {
                    return result;
                }

                return Encoding.Default.GetString(data).Trim('\0', ' ', '\r', '\n', '\t');
            }
            catch
            {
                return BitConverter.ToString(data).Replace("-", "");
            }
        }

        private bool IsPrintable(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            foreach (char c in s)
            {
                if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
