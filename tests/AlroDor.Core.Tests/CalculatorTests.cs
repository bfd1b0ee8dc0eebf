/*
 * Checks the counter and toner arithmetic of the calculation strategies and of the three
 * calculator services, using table-driven cases. Strategy cases build a name-to-value map from a
 * compact string with Raw and pick the strategy by name with Strategy. The remaining facts pass
 * typed models straight to the calculators. Null inputs and null results both stand for an unknown
 * reading, and many rows check that out-of-range or failing input gives null or a clamped value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using AlroDor.Core.Services.Calculators;
using Xunit;

namespace AlroDor.Core.Tests
{
    public class CalculatorTests
    {
        // "Key=1,Other=" -> { Key: 1, Other: null }
        private static Dictionary<string, int?> Raw(string pairs) => pairs
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('='))
            .ToDictionary(p => p[0], p => p[1].Length == 0 ? (int?)null : int.Parse(p[1]));

        // Any other name is a CustomFormula counter and toner formula.
        private static ICounterCalculationStrategy Strategy(string name) => name switch
        {
            "ColorAggregate" => new ColorAggregateCalculationStrategy(),
            "Consumption" => new ConsumptionBasedCalculationStrategy(),
            "Direct" => new DirectCalculationStrategy(),
            "MultiCounter" => new MultiCounterCalculationStrategy(),
            "RemainCapacity" => new RemainCapacityBasedCalculationStrategy(),
            "Custom" => new CustomFormulaCalculationStrategy(),
            _ => new CustomFormulaCalculationStrategy(name, name)
        };

        /// <summary>
        /// Aggregating strategies add the counters they read, with null as zero (MultiCounter: 1 +
        /// 2 + 3 + 4 = 10). When TotalPrintCount is missing, Direct falls back to the black count
        /// alone (300), while RemainCapacity, given a total of 0, adds black and color (420).
        /// Formula rows show OID_ names matched without regard to case, a plain key such as Black
        /// not read as OID_BlackPrintCount (300 + 120 * 2 = 540), and an absent OID giving 0.
        /// </summary>
        [Theory]
        [InlineData("ColorAggregate", "BlackPrintCount=100,ColorPrintCount=50", 150)]
        [InlineData("MultiCounter", "BlackPrintCount=1,ColorPrintCount=2,FaxCount=3,CopyCount=4,ScanCount=", 10)]
        [InlineData("Consumption", "TonerLevelUsed=250,BlackPrintCount=999", 250)]
        [InlineData("Direct", "TotalPrintCount=500,BlackPrintCount=999", 500)]
        [InlineData("Direct", "TotalPrintCount=,BlackPrintCount=300,ColorPrintCount=120", 300)]
        [InlineData("RemainCapacity", "TotalPrintCount=500,BlackPrintCount=999", 500)]
        [InlineData("RemainCapacity", "TotalPrintCount=0,BlackPrintCount=300,ColorPrintCount=120", 420)]
        [InlineData("Custom", "BlackPrintCount=300,ColorPrintCount=120", 420)]
        [InlineData("OID_BlackPrintCount + oid_colorprintcount * 2", "Black=1,BlackPrintCount=300,ColorPrintCount=120", 540)]
        [InlineData("OID_FaxCount + 1", "BlackPrintCount=300", 0)]
        public void Strategy_CalculatesCounter(string strategy, string raw, int expected)
        {
            Assert.Equal(expected, Strategy(strategy).CalculateCounter(Raw(raw)));
        }

        /// <summary>
        /// ColorAggregate and MultiCounter report the lowest level, skipping 0 and null (80, 0, 30
        /// and null give 30). Consumption gives the unused share, (1000 - 250) / 1000 = 75, kept
        /// within 0..100 and null for a zero maximum. RemainCapacity uses remaining over total
        /// pages (200 / 800 = 25) or level over maximum (1500 / 3000 = 50, capped at 100). It
        /// returns the level itself for a zero maximum and null for a bare level.
        /// </summary>
        [Theory]
        [InlineData("ColorAggregate", "BlackTonerLevel=80,CyanTonerLevel=0,MagentaTonerLevel=30,YellowTonerLevel=", 30)]
        [InlineData("ColorAggregate", "BlackTonerLevel=0", null)]
        [InlineData("MultiCounter", "BlackTonerLevel=90,CyanTonerLevel=60,MagentaTonerLevel=0", 60)]
        [InlineData("MultiCounter", "", null)]
        [InlineData("Consumption", "TonerLevelMax=1000,TonerLevelUsed=250", 75)]
        [InlineData("Consumption", "TonerLevelMax=1000,TonerLevelUsed=1200", 0)]
        [InlineData("Consumption", "TonerLevelMax=1000,TonerLevelUsed=-100", 100)]
        [InlineData("Consumption", "TonerLevelMax=0,TonerLevelUsed=0", null)]
        [InlineData("Direct", "BlackTonerLevel=40", 40)]
        [InlineData("Direct", "BlackTonerLevel=-2", null)]
        [InlineData("RemainCapacity", "TonerLevel=1500,TonerLevelMax=3000", 50)]
        [InlineData("RemainCapacity", "TonerLevel=4000,TonerLevelMax=3000", 100)]
        [InlineData("RemainCapacity", "TonerLevel=40,TonerLevelMax=0", 40)]
        [InlineData("RemainCapacity", "TonerLevel=150,TonerRemainPages=200,TonerTotalPages=800", 25)]
        [InlineData("RemainCapacity", "TonerLevel=150", null)]
        [InlineData("Custom", "TonerLevelUsed=30", null)]
        [InlineData("100 - OID_TonerLevelUsed", "TonerLevelUsed=30", 70)]
        [InlineData("100 - OID_TonerLevelUsed", "TonerLevelUsed=150", null)]
        [InlineData("100 - OID_TonerLevelMax", "TonerLevelUsed=30", null)] // a formula that fails is unknown, not 0
        public void Strategy_CalculatesToner(string strategy, string raw, int? expected)
        {
            // A negative Direct level and a formula result below 0, such as 100 - 150, give null
            // rather than being clamped to 0.
            Assert.Equal(expected, Strategy(strategy).CalculateToner(Raw(raw)));
        }

        [Fact]
        public void CounterCalculator_SumsBlackAndColorItems_MissingValueCountsZero()
        {
            var formula = new CounterFormula
            {
                BlackItems = new List<CounterFormulaItem> { new() { OidFunctionId = 1 }, new() { OidFunctionId = 2 } },
                ColorItems = new List<CounterFormulaItem> { new() { OidFunctionId = 3 }, new() { OidFunctionId = 4 } }
            };
            var values = new Dictionary<int, long> { [1] = 100, [2] = 50, [3] = 20 };

            Assert.Equal(150, CounterCalculator.CalculateBlack(formula, values));
            // Id 4 has no value, so the color sum is 20 + 0 and the black sum is 100 + 50.
            Assert.Equal(20, CounterCalculator.CalculateColor(formula, values));
            // the legacy shape fills only Items, the former name of BlackItems
            Assert.Equal(150, CounterCalculator.CalculateBlack(new CounterFormula { Items = formula.BlackItems }, values));
        }

        [Fact]
        public void TonerCalculator_ParsesPlainLevel()
        {
            Assert.Equal(42, TonerCalculator.CalculatePercent(" 42 "));
        }

        /// <summary>
        /// Method names match without regard to case. MaxAndRemaining and MaxAndCurrent use level /
        /// max (1200 / 1000 is capped at 100), and MaxAndUsed uses the unused share (250 used of
        /// 1000 gives 75). A zero maximum gives null, and a null method returns the level
        /// unchanged, even -3.
        /// </summary>
        [Theory]
        [InlineData("MaxAndRemaining", 750, 1000, 75)]
        [InlineData("maxandcurrent", 1200, 1000, 100)]
        [InlineData("MaxAndUsed", 250, 1000, 75)]
        [InlineData("MaxAndRemaining", 750, 0, null)]
        [InlineData(null, -3, 0, -3)]
        public void TonerCalculator_AppliesMethod(string? method, int level, int max, int? expected)
        {
            Assert.Equal(expected, TonerCalculator.CalculatePercent(method, level, max));
        }

        /// <summary>
        /// Percentage is clamped to 0..100, MaxAndCurrent rounds 2 / 3 to 67 and needs a current
        /// level, and TenthsPercentage drops the fraction (555 gives 55) before capping at 100.
        /// CurrentOnly and CustomRange depend on the manufacturer, matched without regard to case:
        /// the same 51 gives 20 for one maker and 51 for another. Some negative readings map to
        /// fixed values or null, and a maker with no rule gives null.
        /// </summary>
        [Theory]
        [InlineData(TonerLevelType.Percentage, null, null, null, 55, 55)]
        [InlineData(TonerLevelType.Percentage, null, null, null, 120, 100)]
        [InlineData(TonerLevelType.Percentage, null, null, null, -5, 0)]
        [InlineData(TonerLevelType.Percentage, null, null, null, null, null)]
        [InlineData(TonerLevelType.MaxAndCurrent, null, 2, 3, null, 67)]
        [InlineData(TonerLevelType.MaxAndCurrent, null, null, 3, null, null)]
        [InlineData(TonerLevelType.CurrentOnly, "Canon", 51, null, null, 20)]
        [InlineData(TonerLevelType.CurrentOnly, "HP", 51, null, null, 51)]
        [InlineData(TonerLevelType.TenthsPercentage, null, 555, null, null, 55)]
        [InlineData(TonerLevelType.TenthsPercentage, null, 1500, null, null, 100)]
        [InlineData(TonerLevelType.CustomRange, "brother", 50, null, null, 50)]
        [InlineData(TonerLevelType.CustomRange, "Brother", 150, null, null, null)]
        [InlineData(TonerLevelType.CustomRange, "Samsung", -3, null, null, 100)]
        [InlineData(TonerLevelType.CustomRange, "Samsung", -2, null, null, 20)]
        [InlineData(TonerLevelType.CustomRange, "HP", -1, null, null, null)]
        [InlineData(TonerLevelType.CustomRange, "HP", 150, null, null, 100)]
        [InlineData(TonerLevelType.CustomRange, "Canon", 204, null, null, 80)]
        [InlineData(TonerLevelType.CustomRange, "Canon", 300, null, null, 100)]
        [InlineData(TonerLevelType.CustomRange, "Xerox", 50, null, null, null)]
        public void TonerLevelCalculator_MapsLevelTypes(TonerLevelType type, string? maker, int? current, int? max, int? percentage, int? expected)
        {
            var info = new TonerLevelInfo { LevelType = type, Manufacturer = maker, CurrentLevel = current, MaxLevel = max, PercentageLevel = percentage };

            Assert.Equal(expected, new TonerLevelCalculator().CalculateTonerPercentage(info));
        }
    }
}
