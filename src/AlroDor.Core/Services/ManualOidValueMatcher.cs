/*
 * Pairs manually entered counter and toner readings with candidate OIDs by numeric value. Each
 * reading supplied in ManualOidMatchInput is checked in the fixed order of GetProvidedValues and
 * takes the first unused candidate whose raw text parses to a number within 0.0001 of it. An OID
 * is assigned at most once, so earlier readings have priority. Readings with no match go to
 * UnmatchedFunctions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlroDor.Core.Services
{
    public class ManualOidValueMatcher
    {
        public ManualOidMatchResult Match(IEnumerable<ManualOidCandidate> sourceItems, ManualOidMatchInput input)
        {
            if (sourceItems == null) throw new ArgumentNullException(nameof(sourceItems));
            if (input == null) throw new ArgumentNullException(nameof(input));

            var result = new ManualOidMatchResult();
            var candidates = sourceItems.ToList();
            var usedOids = new HashSet<string>(StringComparer.Ordinal);

            // The matching is greedy and in order. With TotalPrintCount and BlackPrintCount both
            // 1500 and only one candidate reading "1,500", TotalPrintCount takes it and
            // BlackPrintCount is reported unmatched.
            foreach (var requested in input.GetProvidedValues())
            {
                var functionName = requested.functionName;
                var value = requested.value;
                // Candidates with an empty OID, already-used OIDs and text that cannot be parsed
                // are skipped, and the first one that passes every test wins.
                var matched = candidates.FirstOrDefault(candidate =>
                    !string.IsNullOrEmpty(candidate.Oid)
                    && !usedOids.Contains(candidate.Oid)
                    && TryParseCandidateValue(candidate.RawValue, out var candidateValue)
                    && AreClose(candidateValue, value));

                if (matched != null)
                {
                    usedOids.Add(matched.Oid);
                    result.Assignments.Add(new ManualOidMatchAssignment
                    {
                        FunctionName = functionName,
                        Candidate = matched
                    });
                }
                else
                {
                    result.UnmatchedFunctions.Add(functionName);
                }
            }

            return result;
        }

        private static bool TryParseCandidateValue(string? rawValue, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(rawValue)) return false;

            // Thousands separators and percent signs are removed before parsing, so "1,234"
            // becomes 1234 and "85%" becomes 85.
            var normalized = rawValue
                .Replace(",", string.Empty)
                .Replace("%", string.Empty)
                .Trim();

            // Tries the invariant culture first and falls back to the current culture.
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        private static bool AreClose(double candidate, double target)
        {
            // An absolute tolerance, so it works as an exact match for whole-number counters and
            // toner percentages.
            return Math.Abs(candidate - target) <= 0.0001;
        }

        public ManualOidValueMatcher()
        {
        }
    }

    /// <summary>
    /// A null property means the reading was not supplied and produces no match attempt.
    /// </summary>
    public class ManualOidMatchInput
    {
        public double? TotalPrintCount { get; set; }
        public double? BlackPrintCount { get; set; }
        public double? ColorPrintCount { get; set; }
        public double? TonerBlack { get; set; }
        public double? TonerCyan { get; set; }
        public double? TonerYellow { get; set; }
        public double? TonerMagenta { get; set; }

        public bool HasAnyValue => GetProvidedValues().Any();

        public IEnumerable<(string functionName, double value)> GetProvidedValues()
        {
            if (TotalPrintCount.HasValue) yield return ("TotalPrintCount", TotalPrintCount.Value);
            if (BlackPrintCount.HasValue) yield return ("BlackPrintCount", BlackPrintCount.Value);
            if (ColorPrintCount.HasValue) yield return ("ColorPrintCount", ColorPrintCount.Value);
            if (TonerBlack.HasValue) yield return ("TonerBlack", TonerBlack.Value);
            if (TonerCyan.HasValue) yield return ("TonerCyan", TonerCyan.Value);
            if (TonerYellow.HasValue) yield return ("TonerYellow", TonerYellow.Value);
            if (TonerMagenta.HasValue) yield return ("TonerMagenta", TonerMagenta.Value);
        }
    }

    public class ManualOidCandidate
    {
        public string Oid { get; set; } = string.Empty;
        public string RawValue { get; set; } = string.Empty;
    }

    public class ManualOidMatchAssignment
    {
        public string FunctionName { get; set; } = string.Empty;
        public ManualOidCandidate Candidate { get; set; } = new();
    }

    public class ManualOidMatchResult
    {
        public List<ManualOidMatchAssignment> Assignments { get; } = new();
        public List<string> UnmatchedFunctions { get; } = new();
    }
}
