using System.Collections.Generic;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 기능명별 원시 값으로 카운터와 토너 잔량을 계산하는 전략
    /// </summary>
    public interface ICounterCalculationStrategy
    {
        int CalculateCounter(Dictionary<string, int?> rawData);
        int? CalculateToner(Dictionary<string, int?> rawData);
    }
}
