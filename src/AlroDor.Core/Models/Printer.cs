using System;
using System.Collections.Generic;

namespace AlroDor.Core.Models;

/// <summary>
/// 저장되고 카운터를 수집하는 프린터
/// </summary>
public class Printer
{
    public string IpAddress { get; set; } = string.Empty;
    public string Community { get; set; } = "public";
    public string? SerialNumber { get; set; }
    public List<OidMappingInfo> OidMappings { get; set; } = new();

    /// <summary>
    /// 카운터 수식 (CounterFormula JSON)
    /// </summary>
    public string? CounterFormula { get; set; }
    public TonerCalculationInfo? TonerCalculation { get; set; }
    public string? InstanceId { get; set; }
    public bool IsServerIdentityVerified { get; set; }
    public DateTime FirstSeenAt { get; set; }
    public DateTime LastSeenAt { get; set; }
}

/// <summary>
/// 기능별 OID 매핑
/// </summary>
public class OidMappingInfo
{
    public string Oid { get; set; } = string.Empty;

    /// <summary>
    /// "v1" 또는 "v2c"
    /// </summary>
    public string? SnmpVersion { get; set; }
    public string? FunctionName { get; set; }
    public int OidFunctionId { get; set; }
    public string? Category { get; set; }
}

/// <summary>
/// 토너 계산 방식 (MaxAndRemaining, MaxAndCurrent, MaxAndUsed, 그 외는 잔량 그대로)
/// </summary>
public class TonerCalculationInfo
{
    public string? CalculationMethod { get; set; }
}
