/*
 * Result of one counter collection from a printer: timestamp, reachability, print counts,
 * per-colour toner levels and raw per-OID answers, plus the outcome of uploading collected
 * records. Count and toner fields are nullable, so a value that was not read can stay null rather
 * than zero.
 */
using System;
using System.Collections.Generic;

namespace AlroDor.Core.Models;

/// <summary>
/// 프린터 1대의 카운터/토너 수집 결과
/// </summary>
public class PrinterCounterData
{
    public DateTime CollectedAt { get; set; }
    /// <summary>
    /// IsSuccess and IsReachable are set independently of each other.
    /// </summary>
    public bool IsSuccess { get; set; }
    public bool IsReachable { get; set; }
    public string? ErrorMessage { get; set; }
    public int? TotalPrintCount { get; set; }
    public int? BlackPrintCount { get; set; }
    public int? ColorPrintCount { get; set; }
    public int? BlackTonerLevel { get; set; }
    public int? CyanTonerLevel { get; set; }
    public int? MagentaTonerLevel { get; set; }
    public int? YellowTonerLevel { get; set; }
    public string? DeviceStatus { get; set; }
    public List<OidVerificationData>? OidVerificationData { get; set; }
}

/// <summary>
/// OID별 원시 응답 (검증용)
/// </summary>
public class OidVerificationData
{
    public string? FunctionName { get; set; }
    public string? RawValue { get; set; }
    public string? Error { get; set; }
}

public class CounterUploadResult
{
    public bool Success { get; set; }
    public int UploadedCount { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// RejectedRecords and FailedRecords are counted apart from UploadedCount, and the reason and
    /// printer-id lists may be null.
    /// </summary>
    public int RejectedRecords { get; set; }
    public int FailedRecords { get; set; }
    public List<string>? RejectionReasons { get; set; }
    public List<int>? RejectedPrinterIds { get; set; }
}
