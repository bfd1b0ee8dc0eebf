using System;
using System.Linq;
using System.Text;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// Fuji Xerox 프린터 전용 디코더
    /// Fuji Xerox 특유의 데이터 형식을 처리합니다
    /// </summary>
    public class XeroxDecoder : ISnmpDecoder
    {
        /// <summary>
        /// Fuji Xerox 제조사 식별자
        /// </summary>
        public string[] SupportedManufacturers => new[] { "Xerox", "Fuji Xerox", "FujiXerox", "Fuji" };

        /// <summary>
        /// 우선순위 (낮을수록 먼저 시도)
        /// </summary>
        public int Priority => 3;

        /// <summary>
        /// 이 디코더가 주어진 제조사와 모델을 디코딩할 수 있는지 확인
        /// </summary>
        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            return SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fuji Xerox 프린터의 SNMP 응답 데이터를 디코딩합니다
        /// </summary>
        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // Fuji Xerox는 주로 문자열 데이터를 사용하지만 숫자 데이터도 포함
            // 숫자인지 먼저 확인 (인쇄 가능한 2바이트 이상 값은 문자열)
            if (data.Length <= 8 && (data.Length == 1 || !data.All(b => b >= 32 && b <= 126))) // 64비트 정수 크기
            {
                try
                {
                    long numericValue = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        numericValue = (numericValue << 8) | data[i];
                    }

                    // 양수인 경우에만 숫자로 반환
                    if (numericValue >= 0)
                    {
                        return numericValue.ToString();
                    }
                }
                catch (Exception)
                {
                    // 숫자 변환 실패 시 다음 단계로
                }
            }

            // ASCII로 먼저 시도
            try
            {
                string asciiString = System.Text.Encoding.ASCII.GetString(data);

                // 인쇄 가능한 문자만 포함된 경우 문자열로 반환
                if (data.All(b => b < 128) && asciiString.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(asciiString))
                {
                    string cleanString = asciiString.Trim();

                    // 숫자나 소모품 상태값 우선 처리
                    if (cleanString.All(c => char.IsDigit(c) || c == '-' || c == '.'))
                    {
                        return cleanString;
                    }

                    return cleanString;
                }
            }
            catch (Exception)
            {
                // ASCII 디코딩 실패 시 UTF8으로 시도
            }

            // UTF8으로 시도
            try
            {
                string utf8String = System.Text.Encoding.UTF8.GetString(data);
                if (utf8String.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(utf8String))
                {
                    return utf8String.Trim();
                }
            }
            catch (Exception)
            {
                // 문자열 디코딩 실패 시 다음 방법으로
            }

            // 바이너리 데이터를 16진수 문자열로 변환
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
