using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 사용자 정의 수식 전략
    /// 매우 특수한 모델이나 DB 설정으로 처리하기 어려운 경우 사용
    /// 동적 수식 평가 지원
    /// </summary>
    public class CustomFormulaCalculationStrategy : ICounterCalculationStrategy
    {
        private readonly string _counterFormula;
        private readonly string _tonerFormula;

        /// <summary>
        /// 생성자: 수식으로 초기화
        /// </summary>
        public CustomFormulaCalculationStrategy(string counterFormula = null, string tonerFormula = null)
        {
            _counterFormula = counterFormula;
            _tonerFormula = tonerFormula;
        }

        /// <summary>
        /// 카운터 계산: 수식 평가
        /// 수식이 없으면 Black + Color 사용
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            if (string.IsNullOrWhiteSpace(_counterFormula))
            {
                // 수식이 없으면 기본: Black + Color
                var black = rawData.TryGetValue("BlackPrintCount", out var b) ? b.GetValueOrDefault() : 0;
                var color = rawData.TryGetValue("ColorPrintCount", out var c) ? c.GetValueOrDefault() : 0;
                return black + color;
            }

            return EvaluateFormula(_counterFormula, rawData) ?? 0;
        }

        /// <summary>
        /// 토너 계산: 수식 평가
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            if (string.IsNullOrWhiteSpace(_tonerFormula))
                return null;

            var result = EvaluateFormula(_tonerFormula, rawData);

            // 0-100 범위로 제한
            if (result < 0 || result > 100)
                return null;

            return result;
        }

        /// <summary>
        /// 수식을 평가하는 메서드
        /// OID 값으로 변수를 치환 후 계산 (실패하면 null)
        /// </summary>
        private int? EvaluateFormula(string formula, Dictionary<string, int?> rawData)
        {
            try
            {
                // OID 값으로 치환
                var processedFormula = formula;

                // rawData의 모든 값으로 치환
                foreach (var kvp in rawData)
                {
                    var key = kvp.Key;
                    var value = kvp.Value.GetValueOrDefault();

                    // "OID_BlackPrintCount" 형태로 지원
                    processedFormula = Regex.Replace(
                        processedFormula,
                        @"\b" + Regex.Escape($"OID_{key}") + @"\b",
                        value.ToString(),
                        RegexOptions.IgnoreCase);
                }

                // DataTable.Compute를 사용해 수식 평가
                var dt = new DataTable();
                var result = dt.Compute(processedFormula, null);

                return Convert.ToInt32(result ?? 0);
            }
            catch
            {
                return null;
            }
        }
    }
}
