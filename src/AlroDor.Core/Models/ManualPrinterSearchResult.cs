/*
 * Result of probing one printer by address: a status, the found PrinterInfo, driver lookup data,
 * normalized and matched names, and reasons. PrinterSearchTimingOptions carries the SNMP timeout,
 * which defaults to 3000 ms.
 */
namespace AlroDor.Core.Models;

public enum ManualPrinterSearchStatus
{
    Success,
    NotFound,
    Error
}

public class ManualPrinterSearchResult
{
    public ManualPrinterSearchStatus Status { get; set; }
    public PrinterInfo? PrinterInfo { get; set; }
    public DbDriverSearchResult? DriverSearchResult { get; set; }
    public string? NormalizedManufacturer { get; set; }
    public string? NormalizedModel { get; set; }
    public string? MatchedDbModel { get; set; }
    public string? NotInstallableReason { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsWakeRetryCandidate { get; set; }
}

public class PrinterSearchTimingOptions
{
    /// <summary>
    /// Each read creates a new instance, so changing the returned options does not affect other
    /// callers.
    /// </summary>
    public static PrinterSearchTimingOptions Default => new PrinterSearchTimingOptions();

    public int SnmpTimeoutMilliseconds { get; set; } = 3000;
}
