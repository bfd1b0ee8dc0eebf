using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using AlroDor.Core.Services;
using Xunit;

namespace AlroDor.Core.Tests
{
    // only in the network namespace run-tests.sh makes (10.77.0.1/24, a Brother agent on 10.77.0.20)
    [Trait("Category", "Netns")]
    public class ScanTests
    {
        [Fact]
        public async Task ScanPrintersAsync_FindsSubnetPrinterAndAppliesIpp()
        {
            // anywhere else the scan would reach a real network: stop before sending anything
            Assert.Equal(IPAddress.Parse("10.77.0.1"), NetworkDiscoveryHelper.GetLocalIpAndMask().LocalIp);

            var asked = new List<string>();
            var scanner = new SnmpPrinterScanner();
            scanner.SetIppQueryCallback(ip =>
            {
                lock (asked)
                {
                    asked.Add(ip);
                }

                // a mono model: colour and manual feed can only come from this answer, not from the model name
                return Task.FromResult(new IppCapabilitiesResult { IsAvailable = true, SupportsColor = true, SupportsManualFeed = true, SupportsA3 = true, PrinterMethod = 2 });
            });

            var printer = Assert.Single(await scanner.ScanPrintersAsync());

            Assert.Equal(("10.77.0.20", "Brother", "HL-L2350DW", "E78123A0N123456"), (printer.IP, printer.Manufacturer, printer.Model, printer.SerialNumber));
            Assert.Equal(new[] { "10.77.0.20" }, asked);
            Assert.Equal((true, true, true, true, false, 2), (printer.IppQueried, printer.SupportsColor, printer.SupportsManualFeed, printer.SupportsA3, printer.SupportsDuplex, printer.PrinterMethod));
        }
    }
}
