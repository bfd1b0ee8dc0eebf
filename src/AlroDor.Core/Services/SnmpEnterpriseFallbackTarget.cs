/*
 * Immutable record of one manufacturer fallback probe: the enterprise number, the OID queried to
 * validate it, the root OID to collect under, and the manufacturer name.
 */
namespace AlroDor.Core.Services
{
    public sealed class SnmpEnterpriseFallbackTarget
    {
        public SnmpEnterpriseFallbackTarget(
            int enterpriseNumber,
            string validationOid,
            string enterpriseRootOid,
            string manufacturer)
        {
            EnterpriseNumber = enterpriseNumber;
            ValidationOid = validationOid;
            EnterpriseRootOid = enterpriseRootOid;
            Manufacturer = manufacturer;
        }

        public int EnterpriseNumber { get; }
        public string ValidationOid { get; }
        /// <summary>
        /// The selector builds this from the first seven dot-separated parts of ValidationOid.
        /// </summary>
        public string EnterpriseRootOid { get; }
        public string Manufacturer { get; }
    }
}
