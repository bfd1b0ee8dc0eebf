/*
 * Holds the outcome of an OID lookup: a success flag and message, optional toner calculation
 * details, the OID mappings (empty by default) and a counter formula string.
 */
using System.Collections.Generic;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public class OidLookupResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public TonerCalculationInfo? TonerCalculation { get; set; }
        public List<OidMappingInfo> OidMappings { get; set; } = new();
        public string? CounterFormula { get; set; }
    }
}
