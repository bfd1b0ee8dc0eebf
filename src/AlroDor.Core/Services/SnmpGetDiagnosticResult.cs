/*
 * Reports one SNMP GET attempt. Status starts as Exception, so a result nobody updates reads as
 * failed, and IsSuccess follows Status alone.
 */
using Lextm.SharpSnmpLib;

namespace AlroDor.Core.Services
{
    public sealed class SnmpGetDiagnosticResult
    {
        public bool IsSuccess => Status == SnmpGetDiagnosticStatus.Success;
        public SnmpGetDiagnosticStatus Status { get; set; } = SnmpGetDiagnosticStatus.Exception;
        public string Value { get; set; }
        public VersionCode? UsedVersion { get; set; }
        public string ErrorMessage { get; set; }
    }
}
