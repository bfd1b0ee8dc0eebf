/*
 * Runs the manual printer search and its helpers end to end against the StandIns addresses and
 * backends. The tests cover IPP capability queries, scanner discovery through eSCL and
 * WS-Discovery, the full ManualPrinterSearchService lookup, the scanner install rules of
 * PrinterInfo and the ManualSearch example program. Several tests change the saved AppSettings, so
 * the class joins the StorageCollection test collection, whose members xUnit does not run in
 * parallel with each other.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using Xunit;

namespace AlroDor.Core.Tests
{
    [Collection(StorageCollection.Name)]
    public class ManualSearchTests
    {
        /// <summary>
        /// ExecuteAsync takes only the address, so the backend is chosen through the saved
        /// settings. StandIns.Backend is saved back in finally even when the search throws, so
        /// later tests use the default backend.
        /// </summary>
        private static async Task<ManualPrinterSearchResult> SearchAsync(string ip, string backend)
        {
            var storage = new StorageService();
            await storage.SaveSettingsAsync(new AppSettings { ApiBaseUrl = backend });
            try
            {
                return await new ManualPrinterSearchService().ExecuteAsync(IPAddress.Parse(ip));
            }
            finally
            {
                await storage.SaveSettingsAsync(new AppSettings { ApiBaseUrl = StandIns.Backend });
            }
        }

        /// <summary>
        /// The tuple lists colour, duplex, manual feed, A3, A4, high quality and printer method.
        /// Duplex and A4 are expected true, A3 false and the method 1 for both printers.
        /// </summary>
        [Theory]
        [InlineData(StandIns.SamsungPrinter, true, true, true)]
        [InlineData(StandIns.HpPrinter, false, false, false)]
        public async Task IppCapabilitiesComeFromThePrinterAttributes(string ip, bool colour, bool manualFeed, bool highQuality)
        {
            var caps = await new IppPrinterService().GetPrinterCapabilitiesAsync(ip);

            Assert.True(caps.IsAvailable);
            Assert.Equal((colour, true, manualFeed, false, true, highQuality, 1),
                (caps.SupportsColor, caps.SupportsDuplex, caps.SupportsManualFeed, caps.SupportsA3, caps.SupportsA4, caps.SupportsHighQuality, caps.PrinterMethod));
        }

        [Fact]
        public async Task IppOnASilentAddressIsUnavailableWithinItsBound()
        {
            // An address that never answers must be reported unavailable within 4 seconds.
            var watch = Stopwatch.StartNew();
            var caps = await new IppPrinterService().GetPrinterCapabilitiesAsync(StandIns.Silent);

            Assert.False(caps.IsAvailable);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4), $"took {watch.Elapsed}");
        }

        /// <summary>
        /// With eSCL, the base URI, serial and model are filled and the UUID stays null. Without
        /// eSCL, or when it is skipped, only the WS-Discovery UUID is filled and the protocol is
        /// WSD.
        /// </summary>
        [Theory]
        [InlineData(StandIns.SamsungPrinter, true, "http://127.0.0.22:8080/eSCL", null, "ZDD3B07K300012F", "Samsung SL-C3060FR", "eSCL")]
        [InlineData(StandIns.HpPrinter, false, null, "564e4333-4b38-3032-3142-b05cda4280fd", null, null, "WSD")]
        [InlineData(StandIns.SamsungPrinter, false, null, "16a65700-007c-1000-bb49-30cda7a1b2c3", null, null, "WSD", true)]
        public async Task ScannerMetadataComesFromEsclOrElseTheWsDiscoveryUuid(
            string ip, bool escl, string? esclBaseUri, string? uuid, string? serial, string? model, string protocol, bool skipEscl = false)
        {
            var meta = await new WsdDiscoveryService().GetMetadataAsync(ip, skipEscl);

            // Every row is available, and eSCL counts as attempted exactly when it was not
            // skipped.
            Assert.True(meta.IsAvailable && meta.EsclValidationAttempted != skipEscl);
            Assert.Equal((escl, esclBaseUri, uuid, serial, model, protocol),
                (meta.SupportsEscl, meta.EsclBaseUri, meta.DeviceUuid, meta.ScannerSerial, meta.Model, meta.DiscoveryProtocol));
        }

        /// <summary>
        /// A maxAttempts of 0 still makes one probe, as the attempted flag of the last row shows,
        /// while skip makes none. Availability follows SupportsEscl in every row.
        /// </summary>
        [Theory]
        [InlineData(StandIns.SamsungPrinter, 2, false, true, true)]
        [InlineData(StandIns.SamsungPrinter, 2, true, false, false)]
        [InlineData(StandIns.HpPrinter, 0, false, false, true)]
        public async Task EsclRetryProbesAtLeastOnceUnlessSkipped(string ip, int maxAttempts, bool skip, bool escl, bool attempted)
        {
            var meta = await new WsdDiscoveryService().GetMetadataViaEsclScannerCapabilitiesWithRetryAsync(ip, maxAttempts, skip);

            Assert.Equal((escl, escl, attempted), (meta.IsAvailable, meta.SupportsEscl, meta.EsclValidationAttempted));
        }

        [Fact]
        public async Task KnownDeviceGetsDriversCapabilitiesAndScannerFromTheDatabase()
        {
            // A device the backend knows gets its standard, scanner and single fax driver by id,
            // plus its capabilities and MFP type. Together with the eSCL data, this selects both
            // InstallScanner and InstallNaps2.
            var result = await SearchAsync(StandIns.SamsungPrinter, StandIns.Backend);

            Assert.Equal(ManualPrinterSearchStatus.Success, result.Status);
            var p = result.PrinterInfo;
            Assert.Equal(("Samsung", "SL-C3060FR", "ZDD3B07K300012F"), (p.Manufacturer, p.Model, p.SerialNumber));
            Assert.Equal("SL-C3060FR", result.MatchedDbModel);
            Assert.Equal(101, p.StandardDriver.DriverId);
            Assert.Equal(102, p.ScannerDriver.DriverId);
            Assert.Equal(103, Assert.Single(p.FaxDrivers).DriverId);
            Assert.Equal((true, true, true, false, 1, true, true, "MFP"),
                (p.SupportsColor, p.SupportsDuplex, p.SupportsManualFeed, p.SupportsA3, p.PrinterMethod, p.SupportsScanner, p.SupportsFax, p.PrinterTypeName));
            // eSCL found but no WS-Discovery UUID: the eSCL-only fallback keeps the default scanner install.
            Assert.Equal(("http://127.0.0.22:8080/eSCL", true, "ZDD3B07K300012F", null), (p.EsclBaseUri, p.SupportsEscl, p.ScannerSerial, p.ScannerUuid));
            Assert.True(p.InstallScanner && p.InstallNaps2 && p.IsSelected && !p.DriverLookupFailed);
        }

        [Fact]
        public async Task UnknownDeviceGetsIppCapabilitiesInstead()
        {
            // With no database match, DriverSearchResult and the standard driver stay null, and
            // the capabilities come from IPP instead (IppQueried).
            var result = await SearchAsync(StandIns.HpPrinter, StandIns.Backend);

            Assert.Equal(ManualPrinterSearchStatus.Success, result.Status);
            var p = result.PrinterInfo;
            Assert.Equal(("HP", "LaserJet Pro MFP M428fdw", "PHBQA12345"), (p.Manufacturer, p.Model, p.SerialNumber));
            Assert.Null(result.DriverSearchResult);
            Assert.Null(p.StandardDriver);
            Assert.Equal((true, false, true, false, false, 1), (p.IppQueried, p.SupportsColor, p.SupportsDuplex, p.SupportsManualFeed, p.SupportsA3, p.PrinterMethod));
            // No scanner known: no scanner probe, nothing to install.
            Assert.False(p.SupportsScanner || p.EsclValidationAttempted || p.InstallScanner || p.InstallNaps2);
        }

        [Fact]
        public async Task FailedBackendLookupIsReportedOnThePrinter()
        {
            // A failing backend does not fail the search: the printer is still found, flagged with
            // DriverLookupFailed and a non-blank message, and nothing is set to install.
            var result = await SearchAsync(StandIns.SamsungPrinter, StandIns.DeadBackend);

            Assert.Equal(ManualPrinterSearchStatus.Success, result.Status);
            var p = result.PrinterInfo;
            Assert.True(p.DriverLookupFailed);
            Assert.False(string.IsNullOrWhiteSpace(p.DriverLookupFailureMessage));
            Assert.Null(p.StandardDriver);
            Assert.False(p.InstallScanner || p.InstallNaps2 || p.SupportsEscl);
        }

        [Fact]
        public async Task NoDeviceIsNotFound()
        {
            // An address with no device gives NotFound and no PrinterInfo, and is marked as a
            // candidate for a retry after a wake.
            var result = await SearchAsync(StandIns.Silent, StandIns.Backend);

            Assert.Equal(ManualPrinterSearchStatus.NotFound, result.Status);
            Assert.Null(result.PrinterInfo);
            Assert.True(result.IsWakeRetryCandidate);
        }

        /// <summary>
        /// A plain printer type installs no scanner even when it has one, yet its eSCL URI still
        /// counts as the eSCL-only fallback. An MFP with a scanner installs both even with a false
        /// server hint, and there the fallback is false. A blank URI gives no fallback.
        /// </summary>
        [Theory]
        [InlineData("printer", true, null, "http://127.0.0.22:8080/eSCL", false, true)]
        [InlineData("MFP", true, false, "http://127.0.0.22:8080/eSCL", true, false)]
        [InlineData("MFP", false, true, " ", false, false)]
        public void ScannerInstallRules(string type, bool scanner, bool? serverEscl, string esclBaseUri, bool install, bool esclOnly)
        {
            var p = new PrinterInfo(StandIns.SamsungPrinter) { PrinterTypeName = type, SupportsScanner = scanner, SupportsEscl = true, EsclBaseUri = esclBaseUri };
            p.ApplyServerSupportsEsclHint(serverEscl);
            p.ApplyDefaultPrinterSettings();

            Assert.Equal((install, install, esclOnly), (p.InstallScanner, p.InstallNaps2, p.HasEsclProfileOnlyFallback()));
        }

        [Theory]
        [InlineData(StandIns.SamsungPrinter, 0, "127.0.0.22: Samsung SL-C3060FR, serial ZDD3B07K300012F",
            "colour True, duplex True, manual feed True, A3 False, method 1", "driver Samsung C306x Series PCL6")]
        [InlineData(StandIns.Silent, 1, "127.0.0.29: not found")]
        [InlineData("127.0.0.300", 2, "usage:")]
        public async Task ExampleProgramPrintsTheSearch(string arg, int exitCode, params string[] expected)
        {
            // Walks up from the test output folder to the folder holding AlroDor.slnx, so the
            // example's build output can be found from the repository root. Reaching the top
            // without finding it throws.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "AlroDor.slnx")))
            {
                root = root.Parent ?? throw new DirectoryNotFoundException("the repository root (AlroDor.slnx)");
            }

            // As in SearchAsync, the default backend is saved before the separate process starts.
            await new StorageService().SaveSettingsAsync(new AppSettings { ApiBaseUrl = StandIns.Backend });
            var dll = Path.Combine(root.FullName, "examples", "ManualSearch", "bin", "Debug", "net10.0", "ManualSearch.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Standard error is read in the background while standard output is read, so neither
            // redirected pipe can fill and stall the child process. Both are complete once the
            // process has exited.
            var error = process.StandardError.ReadToEndAsync();
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();

            // Exit code 0 means found, 1 not found and 2 a bad argument such as an invalid IPv4
            // address, which prints the usage text. Any output on standard error fails the test.
            Assert.Equal(exitCode, process.ExitCode);
            Assert.Empty(await error);
            Assert.All(expected, line => Assert.Contains(line, output));
        }
    }
}
