/*
 * Pairs a registry profile with how it was selected. MatchedValue holds the normalized sysObjectID
 * for exact matches, or the enterprise number as decimal text for enterprise-number matches.
 */
namespace AlroDor.Core.Services
{
    public sealed class SnmpEnterpriseProfileMatch
    {
        public SnmpEnterpriseProfileMatch(
            SnmpEnterpriseProfile profile,
            SnmpEnterpriseProfileMatchKind matchKind,
            string matchedValue)
        {
            Profile = profile;
            MatchKind = matchKind;
            MatchedValue = matchedValue;
        }

        public SnmpEnterpriseProfile Profile { get; }
        public SnmpEnterpriseProfileMatchKind MatchKind { get; }
        public string MatchedValue { get; }
    }
}
