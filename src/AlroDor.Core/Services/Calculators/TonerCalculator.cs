using System.Globalization;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 토너 계산 방식별 잔량 백분율 (백분율 규칙은 TonerLevelCalculator)
    /// </summary>
    public static class TonerCalculator
    {
        private static readonly TonerLevelCalculator LevelCalculator = new TonerLevelCalculator();

        /// <summary>
        /// 잔량 값을 그대로 백분율로 (0-100)
        /// </summary>
        public static int CalculatePercent(string value)
        {
            return CalculatePercent(null, int.Parse(value.Trim(), CultureInfo.InvariantCulture), 0) ?? 0;
        }

        /// <summary>
        /// MaxAndRemaining/MaxAndCurrent: 잔량/최대, MaxAndUsed: (최대-사용량)/최대, 그 외: 잔량 그대로
        /// </summary>
        public static int? CalculatePercent(string? method, int level, int max)
        {
            var info = (method ?? string.Empty).ToLowerInvariant() switch
            {
                "maxandremaining" or "maxandcurrent" => new TonerLevelInfo { LevelType = TonerLevelType.MaxAndCurrent, MaxLevel = max, CurrentLevel = level },
                "maxandused" => new TonerLevelInfo { LevelType = TonerLevelType.MaxAndCurrent, MaxLevel = max, CurrentLevel = max - level },
                _ => new TonerLevelInfo { LevelType = TonerLevelType.Percentage, PercentageLevel = level }
            };

            return LevelCalculator.CalculateTonerPercentage(info);
        }
    }
}
