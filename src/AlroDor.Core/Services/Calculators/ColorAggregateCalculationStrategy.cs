using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 컬러 토너 합산 전략
    /// 흑백과 컬러가 분리된 프린터에서 전체 인쇄 수 계산
    /// 예: C435, 608 시리즈
    /// </summary>
    public class ColorAggregateCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// 카운터 계산: Black + Color 합산
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            var blackCount = rawData.TryGetValue("BlackPrintCount", out var black) ? black.GetValueOrDefault() : 0;
            var colorCount = rawData.TryGetValue("ColorPrintCount", out var color) ? color.GetValueOrDefault() : 0;

            return blackCount + colorCount;
        }

        /// <summary>
        /// 토너 계산: 가장 적은 양의 토너 레벨 사용
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            var black = rawData.TryGetValue("BlackTonerLevel", out var blackToner) ? blackToner.GetValueOrDefault() : 0;
            var cyan = rawData.TryGetValue("CyanTonerLevel", out var cyanToner) ? cyanToner.GetValueOrDefault() : 0;
            var magenta = rawData.TryGetValue("MagentaTonerLevel", out var magentaToner) ? magentaToner.GetValueOrDefault() : 0;
            var yellow = rawData.TryGetValue("YellowTonerLevel", out var yellowToner) ? yellowToner.GetValueOrDefault() : 0;

            // 모든 토너가 0이면 null 반환
            if (black == 0 && cyan == 0 && magenta == 0 && yellow == 0)
                return null;

            // 가장 적은 값 찾기 (0인 건 제외)
            var values = new[] { black, cyan, magenta, yellow }
                .Where(v => v > 0)
                .ToList();

            return values.Any() ? values.Min() : (int?)null;
        }
    }
}
