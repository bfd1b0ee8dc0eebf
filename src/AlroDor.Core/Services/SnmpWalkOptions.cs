/*
 * Holds settings for an SNMP walk: execution mode, a bulk repetition count defaulting to 10, and
 * an optional progress sink for diagnostic text.
 */
using System;

namespace AlroDor.Core.Services
{
    public sealed class SnmpWalkOptions
    {
        public const int DefaultBulkMaxRepetitions = 10;
        public const int MinBulkMaxRepetitions = 1;
        public const int MaxBulkMaxRepetitions = 50;

        public SnmpWalkExecutionMode ExecutionMode { get; set; }

        public int BulkMaxRepetitions { get; set; } = DefaultBulkMaxRepetitions;

        public IProgress<string> DiagnosticProgress { get; set; }

        /// <summary>
        /// Returns a fresh instance on each access, so changing it never affects other callers.
        /// </summary>
        public static SnmpWalkOptions Default => new SnmpWalkOptions();

        /// <summary>
        /// Copies the repetition count and the same progress object, and switches only the mode to
        /// GetNext.
        /// </summary>
        public SnmpWalkOptions CreateGetNextFallback()
        {
            return new SnmpWalkOptions
            {
                ExecutionMode = SnmpWalkExecutionMode.GetNext,
                BulkMaxRepetitions = BulkMaxRepetitions,
                DiagnosticProgress = DiagnosticProgress
            };
        }
    }
}
