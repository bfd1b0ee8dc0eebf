/*
 * SNMP walk modes that choose between GETNEXT and GETBULK requests.
 */
namespace AlroDor.Core.Services
{
    public enum SnmpWalkExecutionMode
    {
        Default,
        GetNext,
        GetBulk,
        NextThenBulk
    }
}
