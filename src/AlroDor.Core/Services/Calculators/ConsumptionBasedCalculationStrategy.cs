using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 소모량 기반 계산 전략
    /// TonerLevelUsed를 사용하는 방식
    /// 예: Dell 모델 등
    /// </summary>
    public class ConsumptionBasedCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// 카운터 계산: TonerLevelUsed 직접 반환
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            return rawData.TryGetValue("TonerLevelUsed", out var used) ? used.GetValueOrDefault() : 0;
        }

        /// <summary>
        /// 토너 계산: 사용량을 기반으로 남은 양 계산
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            var max = rawData.TryGetValue("TonerLevelMax", out var m) ? m : null;
            var used = rawData.TryGetValue("TonerLevelUsed", out var u) ? u : null;

            // 계산 불가능한 경우
            if (!max.HasValue || !used.HasValue || max.Value == 0)
                return null;

            // 남은 토너 = 최대 - 사용
            var remaining = max.Value - used.Value;

            // 음수 방지
            if (remaining < 0)
                remaining = 0;

            // 퍼센트로 변환 (최대 100%로 제한)
            var percentage = (remaining * 100) / max.Value;
            return Math.Min(percentage, 100);
        }
    }
}
