using System;
using System.Linq;
using System.Text;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// Samsung 프린터 전용 디코더
    /// Samsung 특유의 데이터 형식을 처리합니다
    /// </summary>
    public class SamsungDecoder : ISnmpDecoder
    {
        /// <summary>
        /// Samsung 제조사 식별자
        /// </summary>
        public string[] SupportedManufacturers => new[] { "Samsung", "Samsung Electronics" };

        /// <summary>
        /// 우선순위 (낮을수록 먼저 시도)
        /// </summary>
        public int Priority => 3;

        /// <summary>
        /// 이 디코더가 주어진 제조사와 모델을 디코딩할 수 있는지 확인
        /// </summary>
        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            return System.Linq.Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)SupportedManufacturers, manufacturer, (System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Samsung 프린터의 SNMP 응답 데이터를 디코딩합니다
        /// </summary>
        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // 1바이트 값은 인쇄 가능한 범위여도 문자가 아닌 정수
            if (data.Length == 1)
                return data[0].ToString();

            // Samsung은 주로 문자열과 정수를 혼합 사용
            // UTF8으로 먼저 시도
            try
            {
                string utf8String = System.Text.Encoding.UTF8.GetString(data);
                if (utf8String.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(utf8String))
                {
                    string cleanString = utf8String.Trim();

                    // 숫자/소모품 정보 우선 처리
                    if (cleanString.All(c => char.IsDigit(c) || c == '-' || c == '.'))
                    {
                        return cleanString;
                    }

                    return cleanString;
                }
            }
            catch (Exception)
            {
                // UTF8 실패 시 다음 시도
            }

            // 정수 처리 시도 (Samsung 일부 제품)
            if (data.Length <= 8) // 64비트 정수 크기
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

            // ASCII로 한번 더 시도
            try
            {
                string asciiString = System.Text.Encoding.ASCII.GetString(data);
                if (data.All(b => b < 128) && asciiString.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(asciiString))
                {
                    return asciiString.Trim();
                }
            }
            catch (Exception)
            {
                // 모든 시도 실패
            }

            // 바이너리 데이터 반환
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
