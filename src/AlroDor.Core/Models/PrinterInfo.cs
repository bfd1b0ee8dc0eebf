/*
 * Describes one printer found by a search and the install choices made for it, tied to an IP that
 * is fixed at construction. Capability flags, driver database results and scanner discovery data
 * (eSCL address, WSD UUID) are filled in separately. ApplyDefaultPrinterSettings reads
 * SupportsScanner and PrinterTypeName when it is called, so it gives the intended choices only
 * after both have been set.
 */
using System;
using System.Collections.Generic;

namespace AlroDor.Core.Models;

/// <summary>
/// 검색으로 찾은 프린터와 설치 선택
/// </summary>
public class PrinterInfo
{
    /// <summary>
    /// 스캐너를 설치하지 않는 프린터 유형 (단일 기능 프린터)
    /// </summary>
    public const string PrinterOnlyTypeName = "Printer";

    /// <summary>
    /// IP is get-only, so an instance stays bound to the address it was created with.
    /// </summary>
    public PrinterInfo(string ip)
    {
        IP = ip;
    }

    public string IP { get; }
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public bool IsSuccess { get; set; }
    public bool IsSelected { get; set; }

    public bool IppQueried { get; set; }
    public bool SupportCheckCompleted { get; set; }
    public bool SupportsColor { get; set; }
    public bool SupportsDuplex { get; set; }
    public bool SupportsManualFeed { get; set; }
    public bool SupportsA3 { get; set; }
    public bool SupportsScanner { get; set; }
    public bool SupportsFax { get; set; }
    /// <summary>
    /// Starts at -1, the unknown value in the coding used by ModelCapabilities.
    /// </summary>
    public int PrinterMethod { get; set; } = -1;

    public bool DriverLookupFailed { get; set; }
    public string? DriverLookupFailureMessage { get; set; }
    public int? PrinterTypeId { get; set; }
    public string? PrinterTypeName { get; set; }
    public DriverSearchResult? StandardDriver { get; set; }
    public DriverSearchResult? CompatibilityDriver { get; set; }
    public DriverSearchResult? ScannerDriver { get; set; }
    public DriverSearchResult? FaxDriver { get; set; }
    public List<DriverSearchResult> FaxDrivers { get; set; } = new();
    public List<DriverInstallProfile> DriverInstallProfiles { get; set; } = new();
    public string? CompatibleTargetModel { get; set; }

    /// <summary>
    /// ApplyServerSupportsEsclHint overwrites this only when the server hint is non-null, and a
    /// null hint keeps the current value. HasEsclProfileOnlyFallback needs this flag and a
    /// non-blank EsclBaseUri.
    /// </summary>
    public bool SupportsEscl { get; set; }
    public string? EsclBaseUri { get; set; }
    public bool EsclValidationAttempted { get; set; }
    public string? EsclProbeDebugText { get; set; }
    public bool HasScannerPageResponse { get; set; }
    public string? ScannerHardwareId { get; set; }
    public string? ScannerUuid { get; set; }
    public string? ScannerSerial { get; set; }

    /// <summary>
    /// ApplyDefaultPrinterSettings sets InstallScanner and InstallNaps2 together. For example,
    /// SupportsScanner true with PrinterTypeName "PRINTER" gives false for both.
    /// </summary>
    public bool InstallScanner { get; set; }
    public bool InstallNaps2 { get; set; }

    /// <summary>
    /// The comparison ignores case, so "printer" also blocks the scanner install, while a null
    /// PrinterTypeName never blocks it.
    /// </summary>
    public bool IsScannerInstallBlockedByType =>
        string.Equals(PrinterTypeName, PrinterOnlyTypeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// WSD UUID가 없어도 eSCL 주소만으로 스캐너를 설치할 수 있는지
    /// </summary>
    public bool HasEsclProfileOnlyFallback() => SupportsEscl && !string.IsNullOrWhiteSpace(EsclBaseUri);

    /// <summary>
    /// 서버가 알려준 eSCL 지원 여부가 있으면 따른다
    /// </summary>
    public void ApplyServerSupportsEsclHint(bool? supportsEscl) => SupportsEscl = supportsEscl ?? SupportsEscl;

    /// <summary>
    /// 기본 설치 선택: 스캐너가 있고 유형이 막지 않으면 스캐너와 NAPS2를 설치
    /// </summary>
    public void ApplyDefaultPrinterSettings() => InstallScanner = InstallNaps2 = SupportsScanner && !IsScannerInstallBlockedByType;
}
