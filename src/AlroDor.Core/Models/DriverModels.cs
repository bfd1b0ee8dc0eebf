/*
 * Defines the driver data: DriverInfo for one model line of an INF file, ModelCapabilities with
 * nullable feature flags, and driver database results in two shapes. DbDriverSearchResult and
 * DbDriverInfo are structs whose lists may be null, while DriverSearchResult is a class whose
 * ExecutablePolicies starts as an empty list. DriverInstallProfile and DriverExecutablePolicyDto
 * have no members here.
 */
using System.Collections.Generic;

namespace AlroDor.Core.Models;

public enum DriverRole
{
    Printer,
    Scanner,
    Fax
}

/// <summary>
/// INF 파일의 모델 한 줄 (또는 하드웨어 ID에서 얻은 모델명)
/// </summary>
public class DriverInfo
{
    public string DisplayModelName { get; set; } = string.Empty;
    public string SystemDriverName { get; set; } = string.Empty;
    public string InstallSectionName { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string InfPath { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public bool IsScanner { get; set; }
    /// <summary>
    /// Unless set, DriverRole is Printer, the first enum member, whatever IsScanner says.
    /// </summary>
    public DriverRole DriverRole { get; set; }
}

public class ModelCapabilities
{
    /// <summary>
    /// Each flag is nullable, so null leaves a feature undecided, which is different from false.
    /// </summary>
    public bool? SupportsA3 { get; set; }
    public bool? SupportsColor { get; set; }
    public bool? SupportsDuplex { get; set; }
    public bool? SupportsManualFeed { get; set; }
    public bool? SupportsScanner { get; set; }
    public bool? SupportsFax { get; set; }

    /// <summary>
    /// 1 = 레이저, 0 = 잉크젯, -1 = 알 수 없음
    /// </summary>
    public int PrinterMethod { get; set; } = -1;
}

public class DriverInstallProfile
{
}

public class DriverExecutablePolicyDto
{
}

/// <summary>
/// 프린터에 적용된 드라이버 (드라이버 DB 결과)
/// </summary>
public class DriverSearchResult
{
    public int DriverId { get; set; }
    public string? PrimaryModelName { get; set; }
    public string? DisplayName { get; set; }
    public string? FileName { get; set; }
    public string? InfDriverName { get; set; }
    public string? Version { get; set; }
    public string? Architecture { get; set; }
    public string? CompatibleTargetModel { get; set; }
    public string? TargetInfFile { get; set; }
    public string? TargetInfPath { get; set; }
    public string? ScannerHardwareId { get; set; }
    public string? RegistryConfigs { get; set; }
    /// <summary>
    /// Starts as an empty list, unlike the nullable list in DbDriverInfo, so callers can enumerate
    /// it without a null check.
    /// </summary>
    public List<DriverExecutablePolicyDto> ExecutablePolicies { get; set; } = new();
    public ModelCapabilities? Capabilities { get; set; }
}

/// <summary>
/// 백엔드 드라이버 DB의 검색 결과
/// </summary>
public struct DbDriverSearchResult
{
    /// <summary>
    /// As struct members, these are false and null in a DbDriverSearchResult created with default.
    /// </summary>
    public bool DriverLookupFailed { get; set; }
    public string? DriverLookupFailureMessage { get; set; }
    public int? PrinterTypeId { get; set; }
    public string? PrinterTypeName { get; set; }
    public bool? SupportsEscl { get; set; }
    public DbDriverInfo? StandardDriver { get; set; }
    public DbDriverInfo? CompatibilityDriver { get; set; }
    public DbDriverInfo? ScannerDriver { get; set; }
    public DbDriverInfo? FaxDriver { get; set; }
    /// <summary>
    /// FaxDrivers can hold several fax drivers besides the single FaxDriver, and either may be
    /// null.
    /// </summary>
    public List<DbDriverInfo>? FaxDrivers { get; set; }
    public List<DriverInstallProfile>? DriverInstallProfiles { get; set; }
}

/// <summary>
/// Assigning a DbDriverInfo copies its fields, but its ExecutablePolicies list and Capabilities
/// object stay shared references.
/// </summary>
public struct DbDriverInfo
{
    public int DriverId { get; set; }
    public string? PrimaryModelName { get; set; }
    public string? DisplayName { get; set; }
    public string? FileName { get; set; }
    public string? InfDriverName { get; set; }
    public string? Version { get; set; }
    public string? Architecture { get; set; }
    public string? CompatibleTargetModel { get; set; }
    public string? TargetInfFile { get; set; }
    public string? TargetInfPath { get; set; }
    public string? ScannerHardwareId { get; set; }
    public string? RegistryConfigs { get; set; }
    public List<DriverExecutablePolicyDto>? ExecutablePolicies { get; set; }
    public ModelCapabilities? Capabilities { get; set; }
}
