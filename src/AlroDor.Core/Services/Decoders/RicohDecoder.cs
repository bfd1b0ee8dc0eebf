using System;
using System.Linq;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// Ricoh 프린터 전용 디코더
    /// Ricoh 특유의 데이터 형식을 처리합니다
    /// </summary>
    public class RicohDecoder : ISnmpDecoder
    {
        /// <summary>
        /// Ricoh 제조사 식별자
        /// </summary>
        public string[] SupportedManufacturers => new[] { "Ricoh", "Gestetner", "Lanier", "Savin" };

        /// <summary>
        /// 우선순위 (낮을수록 먼저 시도)
        /// </summary>
        public int Priority => 2;

        /// <summary>
        /// 이 디코더가 주어진 제조사와 모델을 디코딩할 수 있는지 확인
        /// </summary>
        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            if (!SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase))
                return false;

            // Ricoh는 주로 4바이트 정수형 데이터를 사용
            return data.Length == 4 || data.Length == 8;
        }

        /// <summary>
        /// Ricoh 프린터의 SNMP 응답 데이터를 디코딩합니다
        /// </summary>
        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // Ricoh는 대부분 정수형 데이터 사용
            try
            {
                long numValue = 0;
                int bytesToProcess = Math.Min(data.Length, 8);

                for (int i = 0; i < bytesToProcess; i++)
                {
                    numValue = (numValue << 8) | data[i];
                }

                if (numValue >= 0)
                {
                    return numValue.ToString();
                }
            }
            catch
            {
                // 정수 변환 실패 시 다음 단계로
            }

            // 문자열 처리 시도
            try
            {
                string strValue = System.Text.Encoding.UTF8.GetString(data);

                if (strValue.All(c => (c >= 0x20 && c <= 0x7E) || char.IsWhiteSpace(c)))
                {
                    string cleanStr = strValue.Trim();
                    if (!string.IsNullOrWhiteSpace(cleanStr))
                        return cleanStr;
                }
            }
            catch
            {
                // 문자열 처리 실패 시 다음 단계로
            }

            // 바이너리 데이터
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
