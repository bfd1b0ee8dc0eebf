using System;
using System.Linq;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// HP (Hewlett-Packard) 프린터 전용 디코더
    /// HP 특유의 데이터 형식을 처리합니다
    /// </summary>
    public class HpDecoder : ISnmpDecoder
    {
        /// <summary>
        /// HP 제조사 식별자
        /// </summary>
        public string[] SupportedManufacturers => new[] { "HP", "Hewlett-Packard", "Hewlett Packard" };

        /// <summary>
        /// 우선순위 (낮을수록 먼저 시도)
        /// </summary>
        public int Priority => 2;

        /// <summary>
        /// 이 디코더가 주어진 제조사와 모델을 디코딩할 수 있는지 확인
        /// </summary>
        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            return SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// HP 프린터의 SNMP 응답 데이터를 디코딩합니다
        /// </summary>
        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // 1바이트 값은 인쇄 가능한 범위여도 문자가 아닌 정수
            if (data.Length == 1)
                return data[0].ToString();

            // 먼저 16진수 문자열인지 확인 (HP 특유의 2526667D 같은 형태)
            try
            {
                string hexString = this.ConvertHpHexString(data);
                if (!string.IsNullOrEmpty(hexString))
                {
                    return hexString;
                }
            }
            catch
            {
                // 16진수 변환 실패 시 다음 단계로
            }

            // 문자열 디코딩 시도
            try
            {
                string testString = System.Text.Encoding.ASCII.GetString(data);

                // 인쇄 가능한 문자만 포함된 경우 문자열로 반환
                if (data.All(b => b < 128) && testString.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(testString))
                {
                    string cleanString = testString.Trim();

                    // 모델명 정리 (제조사명 제거)
                    cleanString = CleanHpModelName(cleanString);

                    return cleanString;
                }
            }
            catch
            {
                // 문자열 디코딩 실패 시 다음 방법으로
            }

            // 숫자인지 확인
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
                catch
                {
                    // 숫자 변환 실패 시 다음 방법으로
                }
            }

            // 바이너리 데이터를 16진수 문자열로 변환
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// HP의 바이트 데이터를 ASCII 문자열로 변환하는 헬퍼 메서드
        /// 널 종료자까지의 인쇄 가능한 문자만 사용합니다
        /// </summary>
        private string ConvertHpHexString(byte[] data)
        {
            try
            {
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                bool hasBinaryData = false;

                foreach (byte b in data)
                {
                    // ASCII 인쇄 가능한 문자만 추가
                    if (b >= 32 && b <= 126)
                    {
                        result.Append((char)b);
                    }
                    else if (b == 0x00) // 널 종료자
                    {
                        break; // 널 종료자가 나오면 문자열 끝
                    }
                    else
                    {
                        // ASCII 범위 밖의 문자가 나오면 바이너리 데이터로 간주
                        hasBinaryData = true;
                    }
                }

                string resultStr = result.ToString().Trim();

                // 유효한 문자열이 생성된 경우에만 반환
                if (resultStr.Length > 0 && !hasBinaryData)
                {
                    return CleanHpModelName(resultStr);
                }
            }
            catch
            {
                // 변환 실패
            }

            return string.Empty;
        }

        /// <summary>
        /// HP 모델명에서 제조사 정보를 제거하고 모델명만 추출합니다
        /// 예: "Hewlett-Packard HP LaserJet Pro M404n" -> "HP LaserJet Pro M404n"
        /// </summary>
        private string CleanHpModelName(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName))
                return modelName;

            // 제조사명 제거 (대소문자 구분 없음)
            string withManufacturer = modelName;
            modelName = System.Text.RegularExpressions.Regex.Replace(
                modelName,
                @"^(Hewlett-Packard|Hewlett Packard|HP)\s*",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool hadManufacturer = modelName.Length != withManufacturer.Length;

            // 여러 공백을 단일 공백으로 변경
            modelName = System.Text.RegularExpressions.Regex.Replace(modelName, @"\s+", " ");

            // 앞뒤 공백 제거
            modelName = modelName.Trim();

            // 제조사명을 뗀 모델명이 HP로 시작하지 않으면 제조사 정보를 다시 추가
            if (hadManufacturer && !modelName.StartsWith("HP", StringComparison.OrdinalIgnoreCase))
            {
                modelName = "HP " + modelName;
            }

            return modelName;
        }
    }
}
