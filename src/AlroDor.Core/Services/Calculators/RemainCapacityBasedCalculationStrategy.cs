using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 잔여용량 기반 계산 전략
    /// 잔여 용량을 기반으로 사용량 역추산
    /// 예: TonerLevel이 실제 잔여량을 나타내는 경우
    /// </summary>
    public class RemainCapacityBasedCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// 카운터 계산: TotalPrintCount 우선, 폴백으로 Black+Color 합산
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // 전략: TotalPrintCount > Black+Color 합산
            var total = rawData.TryGetValue("TotalPrintCount", out var t) ? t.GetValueOrDefault() : 0;
            if (total > 0)
                return total;

            var black = rawData.TryGetValue("BlackPrintCount", out var b) ? b.GetValueOrDefault() : 0;
            var color = rawData.TryGetValue("ColorPrintCount", out var c) ? c.GetValueOrDefault() : 0;

            return black + color;
        }

        /// <summary>
        /// 토너 계산: TonerLevel과 TonerLevelMax의 비율로 잔여 토너 계산
        /// MaxCapacity가 없으면 직접 TonerLevel 사용
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            var level = rawData.TryGetValue("TonerLevel", out var l) ? l : null;
            var max = rawData.TryGetValue("TonerLevelMax", out var m) ? m : null;

            // TonerLevel과 TonerLevelMax가 모두 있는 경우
            if (level.HasValue && max.HasValue && max.Value > 0)
            {
                // 퍼센트 계산
                var percentage = (level.Value * 100) / max.Value;
                return Math.Min(Math.Max(percentage, 0), 100);
            }

            // TonerLevel만 있는 경우 (0-100 범위)
            if (level.HasValue && level.Value >= 0 && level.Value <= 100)
            {
                return level.Value;
            }

            // Xerox의 TonerRemainPages/TonerTotalPages 계산
            var remainPages = rawData.TryGetValue("TonerRemainPages", out var rp) ? rp : null;
            var totalPages = rawData.TryGetValue("TonerTotalPages", out var tp) ? tp : null;

            if (remainPages.HasValue && totalPages.HasValue && totalPages.Value > 0)
            {
                var percentage = (remainPages.Value * 100) / totalPages.Value;
                return Math.Min(Math.Max(percentage, 0), 100);
            }

            return null;
        }
    }
}
