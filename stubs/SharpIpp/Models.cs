// Stand-in for SharpIpp (not served by any registry): the Get-Printer-Attributes request and response.
using System;
using SharpIpp.Protocol;

namespace SharpIpp.Models
{
    public class GetPrinterAttributesRequest
    {
        public Uri PrinterUri { get; set; }

        public string[] RequestedAttributes { get; set; }
    }

    /// <summary>The decoded response; Sections holds every attribute group the printer sent.</summary>
    public class GetPrinterAttributesResponse : IppMessage
    {
    }
}
