/*
 * Probes the single IP address a user typed in and builds a ManualPrinterSearchResult from it. It
 * first tries to wake the device, reads printer identity over SNMP, then looks up drivers in the
 * database, retrying once with a normalized model name. When the database finds nothing, it reads
 * capabilities over IPP instead. Scanner-capable devices are then checked with WSD metadata and
 * eSCL probing. Cancellation is rethrown to the caller, and any other exception becomes an Error
 * result whose wake-retry flag depends on keywords in the message.
 */
using Lextm.SharpSnmpLib;
using AlroDor.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace AlroDor.Core.Services
{
    public class ManualPrinterSearchService
    {
        /// <summary>
        /// SNMP community names used for the query. Only the first one is used when the wake
        /// attempt did not succeed.
        /// </summary>
        private static readonly string[] ManualSnmpCommunities = new[] { "public", "public2" };

        private readonly SnmpPrinterScanner _scanner;
        private readonly DriverSearchService _driverSearchService;
        private readonly IppPrinterService _ippService;
        private readonly WsdDiscoveryService _wsdService;
        private readonly IDeviceWakeService _deviceWakeService;

        /// <summary>
        /// Each null argument is replaced with a new default instance, so a caller can inject only
        /// the collaborators it needs to replace.
        /// </summary>
        public ManualPrinterSearchService(
            SnmpPrinterScanner? scanner = null,
            DriverSearchService? driverSearchService = null,
            IppPrinterService? ippService = null,
            WsdDiscoveryService? wsdService = null,
            IDeviceWakeService? deviceWakeService = null)
        {
            _scanner = scanner ?? new SnmpPrinterScanner();
            _driverSearchService = driverSearchService ?? new DriverSearchService();
            _ippService = ippService ?? new IppPrinterService();
            _wsdService = wsdService ?? new WsdDiscoveryService();
            _deviceWakeService = deviceWakeService ?? new DeviceWakeService(null);
        }

        /// <summary>
        /// Passes null timing options, which the main overload replaces with
        /// PrinterSearchTimingOptions.Default.
        /// </summary>
        public virtual Task<ManualPrinterSearchResult> ExecuteAsync(
            IPAddress ipAddress,
            CancellationToken cancellationToken = default,
            bool enableWalkFallback = true)
        {
            return ExecuteAsync(ipAddress, cancellationToken, enableWalkFallback, null);
        }

        public virtual async Task<ManualPrinterSearchResult> ExecuteAsync(
            IPAddress ipAddress,
            CancellationToken cancellationToken,
            bool enableWalkFallback,
            PrinterSearchTimingOptions? timingOptions)
        {
            try
            {
                var effectiveTimingOptions = timingOptions ?? PrinterSearchTimingOptions.Default;
                // The wake result gates two later choices: whether an SNMP walk is allowed and how
                // many communities are tried.
                var wakeResult = await _deviceWakeService.TryWakeAsync(ipAddress.ToString(), cancellationToken);
                // For example, if the wake fails, the scan uses only "public" and no walk, even
                // when enableWalkFallback is true.
                var allowWalk = enableWalkFallback && wakeResult.Success;
                var snmpCommunities = wakeResult.Success
                    ? ManualSnmpCommunities
                    : new[] { ManualSnmpCommunities[0] };

                // GetPrinterInfo is synchronous, so it runs on the thread pool. The token passed
                // to Task.Run only stops the delegate from starting; it does not interrupt a scan
                // already in progress.
                var printerInfo = await Task.Run(
                    () => _scanner.GetPrinterInfo(
                        ipAddress,
                        VersionCode.V1,
                        snmpCommunities,
                        allowWalk,
                        effectiveTimingOptions.SnmpTimeoutMilliseconds),
                    cancellationToken);

                // A null result means SNMP gave no answer. It is reported as NotFound and marked
                // as worth retrying after another wake.
                if (printerInfo == null)
                {
                    return new ManualPrinterSearchResult
                    {
                        Status = ManualPrinterSearchStatus.NotFound,
                        NotInstallableReason = "장치를 찾을 수 없음",
                        IsWakeRetryCandidate = true,
                    };
                }

                // Odd Unicode spaces and repeated whitespace are cleaned up before the database
                // lookup and before they are stored on the printer.
                printerInfo.Manufacturer = SanitizeLookupText(printerInfo.Manufacturer);
                printerInfo.Model = SanitizeLookupText(printerInfo.Model);

                var dbSearchResult = await _driverSearchService.SearchDriverAsync(
                    printerInfo.Manufacturer,
                    printerInfo.Model,
                    cancellationToken);
                // The retry happens only when the first lookup missed and normalization actually
                // changed the model name, compared ignoring case; otherwise the same query would
                // simply run again.
                if (!dbSearchResult.HasValue && !string.IsNullOrWhiteSpace(printerInfo.Model))
                {
                    var strippedModel = DriverHelper.NormalizeModelNamePreservingCase(printerInfo.Model);
                    if (!string.IsNullOrWhiteSpace(strippedModel)
                        && !string.Equals(strippedModel, printerInfo.Model, StringComparison.OrdinalIgnoreCase))
                    {
                        dbSearchResult = await _driverSearchService.SearchDriverAsync(
                            printerInfo.Manufacturer,
                            strippedModel,
                            cancellationToken);
                    }
                }

                // A database match supplies capabilities and drivers. Without a match,
                // capabilities come from IPP instead.
                if (dbSearchResult.HasValue)
                {
                    ApplyDriverSearchResult(printerInfo, dbSearchResult.Value);
                }
                else
                {
                    // This flag is set before the IPP call, so it stays true even if that call
                    // fails.
                    printerInfo.SupportCheckCompleted = true;
                    // Any exception from the IPP query is discarded, and the printer keeps only
                    // the values it got from SNMP.
                    try
                    {
                        var caps = await _ippService.GetPrinterCapabilitiesAsync(printerInfo.IP, cancellationToken);
                        if (caps.IsAvailable)
                        {
                            printerInfo.SupportsColor = caps.SupportsColor;
                            printerInfo.SupportsDuplex = caps.SupportsDuplex;
                            printerInfo.SupportsManualFeed = caps.SupportsManualFeed;
                            printerInfo.PrinterMethod = caps.PrinterMethod;
                            printerInfo.SupportsA3 = caps.SupportsA3;
                            printerInfo.IppQueried = true;
                        }
                    }
                    catch
                    {
                    }
                }

                // The scanner probe runs only when the device type does not block scanner
                // installation and either SNMP/database data reports a scanner or a scanner driver
                // was found.
                if (!printerInfo.IsScannerInstallBlockedByType && (printerInfo.SupportsScanner || printerInfo.ScannerDriver != null))
                {
                    var requireEsclAttempt = printerInfo.SupportsScanner || printerInfo.ScannerDriver != null;
                    var meta = await _wsdService.GetMetadataAsync(
                        printerInfo.IP,
                        false,
                        manufacturerHint: printerInfo.Manufacturer,
                        modelHint: printerInfo.Model,
                        cancellationToken: cancellationToken);
                    if (meta.IsAvailable)
                    {
                        printerInfo.ScannerHardwareId = meta.HardwareId;
                        printerInfo.ScannerUuid = meta.DeviceUuid;
                        printerInfo.ScannerSerial = meta.ScannerSerial;
                        printerInfo.HasScannerPageResponse = meta.HasScannerPageResponse;
                        printerInfo.EsclValidationAttempted = meta.EsclValidationAttempted;
                        printerInfo.EsclProbeDebugText = meta.EsclProbeDebugText;
                        // SupportsEscl is overwritten only when eSCL validation was actually
                        // attempted; otherwise it keeps the value hinted by the database.
                        printerInfo.SupportsEscl = meta.EsclValidationAttempted ? meta.SupportsEscl : printerInfo.SupportsEscl;

                        // The base URI is kept only alongside confirmed eSCL support, so a stale
                        // URI is never left next to a negative result.
                        printerInfo.EsclBaseUri = meta.SupportsEscl ? meta.EsclBaseUri : null;
                        // A scanner UUID can turn scanner support on, but its absence never turns
                        // it off.
                        printerInfo.SupportsScanner = !string.IsNullOrWhiteSpace(printerInfo.ScannerUuid) || printerInfo.SupportsScanner;
                    }
                    else
                    {
                        printerInfo.EsclValidationAttempted = meta.EsclValidationAttempted;
                        printerInfo.EsclProbeDebugText = meta.EsclProbeDebugText;
                        // An attempted validation with unavailable metadata forces eSCL support to
                        // false; without an attempt, the earlier value stands.
                        printerInfo.SupportsEscl = meta.EsclValidationAttempted ? false : printerInfo.SupportsEscl;
                        printerInfo.EsclBaseUri = null;
                    }

                    // Without a WSD scanner UUID and without an eSCL profile-only fallback, there
                    // is nothing to install a scanner against.
                    if (string.IsNullOrWhiteSpace(printerInfo.ScannerUuid) && !printerInfo.HasEsclProfileOnlyFallback())
                    {
                        printerInfo.InstallScanner = false;
                    }
                }
                else if (printerInfo.IsScannerInstallBlockedByType)
                {
                    // Blocked device types also get NAPS2 installation disabled, matching what
                    // ApplyDriverSearchResult does on the database path.
                    printerInfo.InstallScanner = false;
                    printerInfo.InstallNaps2 = false;
                }

                // A manually searched device comes back already selected.
                printerInfo.IsSelected = true;
                // MatchedDbModel takes the first primary model name found among the standard,
                // compatibility and scanner drivers, in that order; it is null when there was no
                // database match.
                return new ManualPrinterSearchResult
                {
                    Status = ManualPrinterSearchStatus.Success,
                    PrinterInfo = printerInfo,
                    DriverSearchResult = dbSearchResult,
                    NormalizedManufacturer = SanitizeLookupText(printerInfo.Manufacturer),
                    NormalizedModel = DriverHelper.NormalizeModelNamePreservingCase(printerInfo.Model),
                    MatchedDbModel = dbSearchResult?.StandardDriver?.PrimaryModelName
                        ?? dbSearchResult?.CompatibilityDriver?.PrimaryModelName
                        ?? dbSearchResult?.ScannerDriver?.PrimaryModelName,
                    IsWakeRetryCandidate = false,
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes back to the caller instead of being turned into an Error
                // result.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept. It also decides whether the failure is
                // offered for a wake-and-retry.
                return new ManualPrinterSearchResult
                {
                    Status = ManualPrinterSearchStatus.Error,
                    ErrorMessage = ex.Message,
                    NotInstallableReason = $"장치 확인 실패: {ex.Message}",
                    IsWakeRetryCandidate = IsWakeRetryCandidate(ex.Message),
                };
            }
        }

        /// <summary>
        /// Copies a database lookup result onto the printer: lookup status, type, eSCL hint,
        /// capabilities, mapped drivers and install profiles, then default settings.
        /// </summary>
        private static void ApplyDriverSearchResult(PrinterInfo printer, DbDriverSearchResult result)
        {
            printer.SupportCheckCompleted = true;
            printer.DriverLookupFailed = result.DriverLookupFailed;
            printer.DriverLookupFailureMessage = result.DriverLookupFailureMessage;
            printer.PrinterTypeId = result.PrinterTypeId;
            printer.PrinterTypeName = result.PrinterTypeName;
            printer.ApplyServerSupportsEsclHint(result.SupportsEscl);

            // Capabilities come from the standard driver when it exists, otherwise from the
            // compatibility driver. If the chosen driver has no capabilities, the scanner and then
            // the fax driver are tried. For example, a standard driver with null capabilities
            // sends the lookup to the scanner driver, even when the compatibility driver has
            // capabilities.
            var capabilitiesInfo = result.StandardDriver ?? result.CompatibilityDriver;
            var capabilities = capabilitiesInfo?.Capabilities;
            if (capabilities == null)
            {
                if (result.ScannerDriver?.Capabilities != null)
                {
                    capabilities = result.ScannerDriver.Value.Capabilities;
                }
                else if (result.FaxDriver?.Capabilities != null)
                {
                    capabilities = result.FaxDriver.Value.Capabilities;
                }
            }

            if (capabilities != null)
            {
                // Capability flags are nullable, so "== true" maps both null and false to false.
                printer.SupportsColor = capabilities.SupportsColor == true;
                printer.SupportsDuplex = capabilities.SupportsDuplex == true;
                printer.SupportsA3 = capabilities.SupportsA3 == true;
                printer.PrinterMethod = capabilities.PrinterMethod;
                printer.SupportsManualFeed = capabilities.SupportsManualFeed == true;
                printer.SupportsScanner = capabilities.SupportsScanner == true;
                printer.SupportsFax = capabilities.SupportsFax == true;
            }

            printer.IppQueried = true;
            printer.StandardDriver = MapToCoreModel(result.StandardDriver);
            printer.CompatibilityDriver = MapToCoreModel(result.CompatibilityDriver);
            printer.ScannerDriver = result.ScannerDriver.HasValue ? MapToCoreModel(result.ScannerDriver) : null;
            printer.FaxDriver = result.FaxDriver.HasValue ? MapToCoreModel(result.FaxDriver) : null;
            // A null fax list becomes empty. Entries are mapped one by one and any that map to
            // null are dropped.
            printer.FaxDrivers = (result.FaxDrivers ?? new List<DbDriverInfo>())
                .Select(info => MapToCoreModel((DbDriverInfo?)info))
                .Where(driver => driver != null)
                .Cast<DriverSearchResult>()
                .ToList();
            printer.DriverInstallProfiles = result.DriverInstallProfiles ?? new List<DriverInstallProfile>();
            printer.CompatibleTargetModel = result.CompatibilityDriver?.CompatibleTargetModel;
            // This check runs after the type fields above are assigned, because the blocked-type
            // decision depends on them.
            if (printer.IsScannerInstallBlockedByType)
            {
                printer.InstallScanner = false;
                printer.InstallNaps2 = false;
            }

            // Defaults are applied last so they see the final driver and capability values.
            printer.ApplyDefaultPrinterSettings();
        }

        /// <summary>
        /// Converts a database driver record into the core DriverSearchResult, returning null for a
        /// missing record. Capabilities are copied into a new ModelCapabilities object, and null
        /// ExecutablePolicies become an empty list.
        /// </summary>
        private static DriverSearchResult? MapToCoreModel(DbDriverInfo? info)
        {
            if (!info.HasValue)
            {
                return null;
            }

            return new DriverSearchResult
            {
                DriverId = info.Value.DriverId,
                PrimaryModelName = info.Value.PrimaryModelName,
                DisplayName = info.Value.DisplayName,
                FileName = info.Value.FileName,
                InfDriverName = info.Value.InfDriverName,
                Version = info.Value.Version,
                Architecture = info.Value.Architecture,
                CompatibleTargetModel = info.Value.CompatibleTargetModel,
                TargetInfFile = info.Value.TargetInfFile,
                TargetInfPath = info.Value.TargetInfPath,
                ScannerHardwareId = info.Value.ScannerHardwareId,
                RegistryConfigs = info.Value.RegistryConfigs,
                ExecutablePolicies = info.Value.ExecutablePolicies ?? new List<DriverExecutablePolicyDto>(),
                Capabilities = info.Value.Capabilities == null ? null : new ModelCapabilities
                {
                    SupportsA3 = info.Value.Capabilities.SupportsA3,
                    SupportsColor = info.Value.Capabilities.SupportsColor,
                    SupportsDuplex = info.Value.Capabilities.SupportsDuplex,
                    SupportsManualFeed = info.Value.Capabilities.SupportsManualFeed,
                    SupportsScanner = info.Value.Capabilities.SupportsScanner,
                    SupportsFax = info.Value.Capabilities.SupportsFax,
                    PrinterMethod = info.Value.Capabilities.PrinterMethod
                }
            };
        }

        private static string SanitizeLookupText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var text = value
                .Replace('\u00A0', ' ')
                .Replace('\u2007', ' ')
                .Replace('\u202F', ' ')
                .Trim();

            return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Does a case-insensitive substring match of the trimmed message against the English and
        /// Korean keywords below; a blank message is never a candidate. For example, "Request timed
        /// out." returns true.
        /// </summary>
        private static bool IsWakeRetryCandidate(string? errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                return false;
            }

            var normalized = errorMessage.Trim();
            return normalized.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("응답", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("찾을 수 없음", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("호스트", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
