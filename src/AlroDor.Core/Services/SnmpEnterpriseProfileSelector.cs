/*
 * Chooses which enterprise-specific OID sets to query for a device. SelectCandidates normalizes a
 * sysObjectID and collects registry profiles whose exact sysObjectID list contains it. It then
 * adds profiles matching the enterprise number parsed from it. Each group is sorted by ascending
 * Priority, then ProfileId, and a profile appears at most once. GetManufacturerFallbackTargets
 * starts from a manufacturer name instead, turning each enterprise number PrinterOidConstants
 * lists for it into a validation OID and a root OID. It uses a fixed mapping that repeats the
 * registry's validation OIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services
{
    public sealed class SnmpEnterpriseProfileSelector
    {
        public IReadOnlyList<SnmpEnterpriseProfileMatch> SelectCandidates(string sysObjectId)
        {
            // Normalized like the profile OIDs (trimmed, leading dots stripped), so
            // ".1.3.6.1.4.1.29999.1" equals the registry entry "1.3.6.1.4.1.29999.1". Blank input
            // returns an empty list.
            var normalizedSysObjectId = NormalizeOid(sysObjectId);
            if (string.IsNullOrWhiteSpace(normalizedSysObjectId))
                return Array.Empty<SnmpEnterpriseProfileMatch>();

            var enterpriseNumber = PrinterOidConstants.ParseEnterpriseNumber(normalizedSysObjectId);
            var results = new List<SnmpEnterpriseProfileMatch>();
            // Exact matches are added first, so a profile already found by sysObjectID is not
            // added again with the EnterpriseNumber kind.
            var seenProfileIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var profile in SnmpEnterpriseProfileRegistry.GetProfiles()
                .Where(profile => profile.MatchSysObjectIds.Contains(normalizedSysObjectId, StringComparer.Ordinal))
                .OrderBy(profile => profile.Priority)
                .ThenBy(profile => profile.ProfileId, StringComparer.Ordinal))
            {
                if (!seenProfileIds.Add(profile.ProfileId))
                    continue;

                results.Add(new SnmpEnterpriseProfileMatch(
                    profile,
                    SnmpEnterpriseProfileMatchKind.SysObjectIdExact,
                    normalizedSysObjectId));
            }

            // For example, 1.3.6.1.4.1.29999.1 yields the priority-10 profile in the exact pass.
            // If the parsed number is 29999, this pass then appends the priority-90 profile after
            // it.
            if (enterpriseNumber.HasValue)
            {
                foreach (var profile in SnmpEnterpriseProfileRegistry.GetProfiles()
                    .Where(profile => profile.MatchEnterpriseNumbers.Contains(enterpriseNumber.Value))
                    .OrderBy(profile => profile.Priority)
                    .ThenBy(profile => profile.ProfileId, StringComparer.Ordinal))
                {
                    if (!seenProfileIds.Add(profile.ProfileId))
                        continue;

                    results.Add(new SnmpEnterpriseProfileMatch(
                        profile,
                        SnmpEnterpriseProfileMatchKind.EnterpriseNumber,
                        enterpriseNumber.Value.ToString()));
                }
            }

            return results;
        }

        public IReadOnlyList<SnmpEnterpriseFallbackTarget> GetManufacturerFallbackTargets(string manufacturer)
        {
            if (string.IsNullOrWhiteSpace(manufacturer))
                return Array.Empty<SnmpEnterpriseFallbackTarget>();

            var normalizedManufacturer = manufacturer.Trim();
            var results = new List<SnmpEnterpriseFallbackTarget>();
            // Repeated enterprise numbers are skipped, so each yields at most one target.
            var seenEnterpriseNumbers = new HashSet<int>();

            foreach (var enterpriseNumber in PrinterOidConstants.GetEnterpriseNumbers(normalizedManufacturer))
            {
                if (!seenEnterpriseNumbers.Add(enterpriseNumber))
                    continue;

                var validationOid = ResolveFallbackValidationOid(normalizedManufacturer, enterpriseNumber);
                // Numbers with no known validation OID produce no target rather than a null entry.
                if (string.IsNullOrWhiteSpace(validationOid))
                    continue;

                // The root is the first seven parts of the validation OID, for example
                // 1.3.6.1.4.1.1602.1.1.1.1.0 gives 1.3.6.1.4.1.1602.
                results.Add(new SnmpEnterpriseFallbackTarget(
                    enterpriseNumber,
                    validationOid,
                    string.Join(".", validationOid.Split('.').Take(7)),
                    normalizedManufacturer));
            }

            return results;
        }

        private static string NormalizeOid(string oid)
        {
            return string.IsNullOrWhiteSpace(oid) ? string.Empty : oid.Trim().TrimStart('.');
        }

        /// <summary>
        /// Branch order decides the result. A name matching the first branch gets the first OID
        /// even with enterprise 1248. A name matching the second branch gets the second OID even
        /// with 1602, ahead of the switch. Pairs that match nothing return null.
        /// </summary>
        private static string ResolveFallbackValidationOid(string manufacturer, int enterpriseNumber)
        {
            if (enterpriseNumber == 11
                || enterpriseNumber == 29999
                || manufacturer.Equals("HP", StringComparison.OrdinalIgnoreCase)
                || manufacturer.Equals("Hewlett-Packard", StringComparison.OrdinalIgnoreCase)
                || manufacturer.Equals("Hewlett Packard", StringComparison.OrdinalIgnoreCase))
            {
                return "1.3.6.1.4.1.11.2.3.9.1.1.7.0";
            }

            if (enterpriseNumber == 345
                || enterpriseNumber == 1248
                || manufacturer.Equals("Epson", StringComparison.OrdinalIgnoreCase))
            {
                return "1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1";
            }

            switch (enterpriseNumber)
            {
                case 1065:
                case 1552:
                case 1602:
                case 5502:
                    return "1.3.6.1.4.1.1602.1.1.1.1.0";
            }

            return null;
        }
    }
}
