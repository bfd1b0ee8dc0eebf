using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 다중 카운터 순차 처리 전략
    /// Black, Color, Fax, Copy, Scan 등 여러 카운터를 합산하는 방식
    /// 예: MX5071 등 다기능 프린터
    /// </summary>
    public class MultiCounterCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// 카운터 계산: 모든 카운터 합산 (Black + Color + Fax + Copy + Scan)
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            var black = rawData.TryGetValue("BlackPrintCount", out var b) ? b.GetValueOrDefault() : 0;
            var color = rawData.TryGetValue("ColorPrintCount", out var c) ? c.GetValueOrDefault() : 0;
            var fax = rawData.TryGetValue("FaxCount", out var f) ? f.GetValueOrDefault() : 0;
            var copy = rawData.TryGetValue("CopyCount", out var cp) ? cp.GetValueOrDefault() : 0;
            var scan = rawData.TryGetValue("ScanCount", out var s) ? s.GetValueOrDefault() : 0;

            // 모든 기능 합산
            return black + color + fax + copy + scan;
        }

        /// <summary>
        /// 토너 계산: 색상별 토너 중 가장 적은 값 반환
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            var black = rawData.TryGetValue("BlackTonerLevel", out var blackToner) ? blackToner.GetValueOrDefault() : 0;
            var cyan = rawData.TryGetValue("CyanTonerLevel", out var cyanToner) ? cyanToner.GetValueOrDefault() : 0;
            var magenta = rawData.TryGetValue("MagentaTonerLevel", out var magentaToner) ? magentaToner.GetValueOrDefault() : 0;
            var yellow = rawData.TryGetValue("YellowTonerLevel", out var yellowToner) ? yellowToner.GetValueOrDefault() : 0;

            // 유효한 값들만 수집
            var values = new[] { black, cyan, magenta, yellow }
                .Where(v => v > 0)
                .ToList();

            return values.Any() ? values.Min() : (int?)null;
        }
    }
}
