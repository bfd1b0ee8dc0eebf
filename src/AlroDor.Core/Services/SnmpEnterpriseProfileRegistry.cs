/*
 * Holds the fixed, shared list of enterprise profiles that SnmpEnterpriseProfileSelector filters,
 * and GetProfiles returns the same array instance on every call. Only the first profile matches by
 * exact sysObjectID; the rest match by enterprise number. Several numbers can map to one profile,
 * as 1065, 1552, 1602 and 5502 do.
 */
using System.Collections.Generic;

namespace AlroDor.Core.Services
{
    public static class SnmpEnterpriseProfileRegistry
    {
        /// <summary>
        /// Priorities run from 10 to 130 and only order results within a single match pass. The
        /// exact sysObjectID profile at 10 shares its validation and root OIDs with the two
        /// enterprise-number profiles at 90 and 100, so any of them leads to the same queries.
        /// </summary>
        static readonly IReadOnlyList<SnmpEnterpriseProfile> Profiles = new[]
        {
            new SnmpEnterpriseProfile(
                "hp-officejetpro-8600-n911",
                new[] { "1.3.6.1.4.1.29999.1" },
                System.Array.Empty<int>(),
                "1.3.6.1.4.1.11.2.3.9.1.1.7.0",
                new[] { "1.3.6.1.4.1.11" },
                10,
                "HP OfficeJet Pro 8600 계열 sysObjectID를 HP enterprise 11 확장으로 연결"),
            new SnmpEnterpriseProfile(
                "hp-enterprise29999",
                System.Array.Empty<string>(),
                new[] { 29999 },
                "1.3.6.1.4.1.11.2.3.9.1.1.7.0",
                new[] { "1.3.6.1.4.1.11" },
                90,
                "HP 29999 계열 sysObjectID를 HP enterprise 11 확장으로 연결"),
            new SnmpEnterpriseProfile(
                "hp-enterprise11",
                System.Array.Empty<string>(),
                new[] { 11 },
                "1.3.6.1.4.1.11.2.3.9.1.1.7.0",
                new[] { "1.3.6.1.4.1.11" },
                100,
                "HP enterprise 11 전용 확장"),
            new SnmpEnterpriseProfile(
                "epson-enterprise1248",
                System.Array.Empty<string>(),
                new[] { 345, 1248 },
                "1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1",
                new[] { "1.3.6.1.4.1.1248" },
                120,
                "Epson 확장 OID 수집"),
            new SnmpEnterpriseProfile(
                "canon-enterprise1602",
                System.Array.Empty<string>(),
                new[] { 1065, 1552, 1602, 5502 },
                "1.3.6.1.4.1.1602.1.1.1.1.0",
                new[] { "1.3.6.1.4.1.1602" },
                130,
                "Canon 확장 OID 수집")
        };

        public static IReadOnlyList<SnmpEnterpriseProfile> GetProfiles()
        {
            return Profiles;
        }
    }
}
