/*
 * Carries printer capability flags from an IPP query; PrinterMethod starts at -1 until a caller
 * sets it.
 */
namespace AlroDor.Core.Services
{
    public class IppCapabilitiesResult
    {
        public bool IsAvailable { get; set; }

        public bool SupportsColor { get; set; }

        public bool SupportsDuplex { get; set; }

        public bool SupportsManualFeed { get; set; }

        public bool SupportsA3 { get; set; }

        public int PrinterMethod { get; set; } = -1;
    }
}
