/*
 * Describes one enterprise profile: the sysObjectIDs and enterprise numbers that select it, the
 * OID used to validate it, the root OIDs to collect under, and a sort priority where lower sorts
 * first. The constructor normalizes the input lists once, so the selector can compare against them
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services
{
    public sealed class SnmpEnterpriseProfile
    {
        public SnmpEnterpriseProfile(
            string profileId,
            IEnumerable<string> matchSysObjectIds,
            IEnumerable<int> matchEnterpriseNumbers,
            string validationOid,
            IEnumerable<string> enterpriseRootOids,
            int priority,
            string description)
        {
            ProfileId = profileId;
            MatchSysObjectIds = NormalizeOids(matchSysObjectIds);
            // A null list becomes empty, and repeated numbers are kept once.
            MatchEnterpriseNumbers = (matchEnterpriseNumbers ?? Array.Empty<int>())
                .Distinct()
                .ToArray();
            // Stored as given; only the list inputs are normalized.
            ValidationOid = validationOid;
            EnterpriseRootOids = NormalizeOids(enterpriseRootOids);
            Priority = priority;
            Description = description;
        }

        public string ProfileId { get; }
        public IReadOnlyList<string> MatchSysObjectIds { get; }
        public IReadOnlyList<int> MatchEnterpriseNumbers { get; }
        public string ValidationOid { get; }
        public IReadOnlyList<string> EnterpriseRootOids { get; }
        public int Priority { get; }
        public string Description { get; }

        /// <summary>
        /// Drops null or blank entries, trims, strips leading dots and removes duplicates by
        /// ordinal comparison. For example, " .1.3.6.1.4.1.11 " becomes "1.3.6.1.4.1.11".
        /// </summary>
        private static IReadOnlyList<string> NormalizeOids(IEnumerable<string> oids)
        {
            return (oids ?? Array.Empty<string>())
                .Where(oid => !string.IsNullOrWhiteSpace(oid))
                .Select(oid => oid.Trim().TrimStart('.'))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
    }
}
