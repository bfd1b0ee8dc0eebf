// Example: probes one printer by IP with ManualPrinterSearchService and prints what it found.
using System;
using System.Net;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;

namespace ManualSearch
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Anything other than exactly one argument that parses as an IP address prints the
            // usage line and exits with code 2.
            if (args.Length != 1 || !IPAddress.TryParse(args[0], out var ip))
            {
                Console.WriteLine("usage: dotnet run --project examples/ManualSearch -- <printer IPv4 address>");
                return 2;
            }

            // A new search service runs a single probe, and its status is checked before
            // PrinterInfo is read.
            var result = await new ManualPrinterSearchService().ExecuteAsync(ip);
            if (result.Status != ManualPrinterSearchStatus.Success)
            {
                // NotFound and Error both end here with exit code 1, and a null
                // NotInstallableReason prints as empty parentheses.
                Console.WriteLine($"{ip}: {(result.Status == ManualPrinterSearchStatus.NotFound ? "not found" : "error")} ({result.NotInstallableReason})");
                return 1;
            }

            var printer = result.PrinterInfo;
            Console.WriteLine($"{printer.IP}: {printer.Manufacturer} {printer.Model}, serial {printer.SerialNumber}");
            Console.WriteLine($"colour {printer.SupportsColor}, duplex {printer.SupportsDuplex}, manual feed {printer.SupportsManualFeed}, A3 {printer.SupportsA3}, method {printer.PrinterMethod}");
            Console.WriteLine($"scanner {printer.SupportsScanner}, eSCL {printer.EsclBaseUri ?? "-"}, WSD uuid {printer.ScannerUuid ?? "-"}");
            // The line shows "-" when no standard driver is set, and it adds the failure message
            // only when DriverLookupFailed is true.
            Console.WriteLine($"driver {printer.StandardDriver?.DisplayName ?? "-"}{(printer.DriverLookupFailed ? " (driver lookup failed: " + printer.DriverLookupFailureMessage + ")" : string.Empty)}");
            return 0;
        }
    }
}
