/*
 * Totals black and colour page counts from a CounterFormula by adding the collected value of each
 * listed OID function id.
 */
using System.Collections.Generic;
using System.Linq;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// CounterFormula 항목을 수집한 OID 기능 값(OidFunctionId별)으로 합산
    /// </summary>
    public static class CounterCalculator
    {
        public static long CalculateBlack(CounterFormula formula, Dictionary<int, long> functionIdValues)
        {
            // 옛 모양(Items만 채운 수식)은 Items가 흑백 항목
            bool legacy = !formula.BlackItems.Any() && !formula.ColorItems.Any();
            // If both lists are empty, Items is summed. For example, Items {1, 2} with values {1:
            // 100, 2: 50} gives 150.
            return Sum(legacy ? formula.Items : formula.BlackItems, functionIdValues);
        }

        public static long CalculateColor(CounterFormula formula, Dictionary<int, long> functionIdValues)
        {
            return Sum(formula.ColorItems, functionIdValues);
        }

        private static long Sum(IEnumerable<CounterFormulaItem> items, Dictionary<int, long> functionIdValues)
        {
            // An id with no collected value adds 0, and a repeated id is added once for each time
            // it appears.
            return items.Sum(item => functionIdValues.TryGetValue(item.OidFunctionId, out var value) ? value : 0);
        }
    }
}
