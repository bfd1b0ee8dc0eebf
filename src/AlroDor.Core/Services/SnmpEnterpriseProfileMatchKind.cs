/*
 * Kinds of SNMP profile match: exact sysObjectID or enterprise number only.
 */
namespace AlroDor.Core.Services
{
    public enum SnmpEnterpriseProfileMatchKind
    {
        SysObjectIdExact,
        EnterpriseNumber
    }
}
