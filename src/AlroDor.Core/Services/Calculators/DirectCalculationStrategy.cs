using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// TotalPrintCount 직접 제공 전략
    /// 프린터가 TotalPrintCount를 직접 제공하는 방식
    /// 예: HP M554dn, Ricoh 등 TotalPrintCount 지원 모델
    /// </summary>
    public class DirectCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// 카운터 계산: TotalPrintCount 우선, 폴백으로 Max(Black, Color)
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // 전략: TotalPrintCount > Black+Color의 최대값
            if (rawData.TryGetValue("TotalPrintCount", out var total) && total.HasValue)
            {
                return total.Value;
            }

            var blackCount = rawData.TryGetValue("BlackPrintCount", out var black) ? black.GetValueOrDefault() : 0;
            var colorCount = rawData.TryGetValue("ColorPrintCount", out var color) ? color.GetValueOrDefault() : 0;

            return Math.Max(blackCount, colorCount);
        }

        /// <summary>
        /// 토너 계산: 검정색 토너 레벨 직접 사용
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            if (rawData.TryGetValue("BlackTonerLevel", out var blackToner)
                && blackToner.HasValue
                && blackToner.Value >= 0)
            {
                return blackToner.Value;
            }

            return null;
        }
    }
}
