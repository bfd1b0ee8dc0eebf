using System.Globalization;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 토너 계산 방식별 잔량 백분율 (최대 용량 대비 백분율 규칙은 TonerLevelCalculator)
    /// </summary>
    public static class TonerCalculator
    {
        private static readonly TonerLevelCalculator LevelCalculator = new TonerLevelCalculator();

        /// <summary>
        /// 잔량 값 그대로 (이미 백분율; -3 = 일부 남음, -2 = 알 수 없음 같은 상태 값은 호출자가 판정)
        /// </summary>
        public static int CalculatePercent(string value)
        {
            return int.Parse(value.Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// MaxAndRemaining/MaxAndCurrent: 잔량/최대, MaxAndUsed: (최대-사용량)/최대, 그 외: 잔량 그대로
        /// </summary>
        public static int? CalculatePercent(string? method, int level, int max)
        {
            return method?.ToLowerInvariant() switch
            {
                "maxandremaining" or "maxandcurrent" => FromMax(level, max),
                "maxandused" => FromMax(max - level, max),
                _ => level
            };
        }

        private static int? FromMax(int remaining, int max)
        {
            return LevelCalculator.CalculateTonerPercentage(new TonerLevelInfo
            {
                LevelType = TonerLevelType.MaxAndCurrent,
                MaxLevel = max,
                CurrentLevel = remaining
            });
        }
    }
}
