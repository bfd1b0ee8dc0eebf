/*
 * Outcomes of one SNMP GET, including the exception values and a timeout.
 */
namespace AlroDor.Core.Services
{
    public enum SnmpGetDiagnosticStatus
    {
        Success,
        Exception,
        EmptyValue,
        NoSuchObject,
        NoSuchInstance,
        EndOfMibView,
        Timeout
    }
}
