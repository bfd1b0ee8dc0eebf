// Stand-in for SharpIpp (not served by any registry): sends Get-Printer-Attributes as IPP/1.1 over HTTP POST.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using SharpIpp.Exceptions;
using SharpIpp.Models;
using SharpIpp.Protocol;
using SharpIpp.Protocol.Models;

namespace SharpIpp
{
    public class SharpIppClient : IDisposable
    {
        private const int GetPrinterAttributesOperation = 0x000B;
        private readonly HttpClient _httpClient;
        private int _requestId;

        /// <summary>The HttpClient stays the caller's: Dispose leaves it open.</summary>
        public SharpIppClient(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public async Task<GetPrinterAttributesResponse> GetPrinterAttributesAsync(GetPrinterAttributesRequest request, CancellationToken cancellationToken = default)
        {
            var operation = new IppSection(SectionTag.OperationAttributes);
            operation.Attributes.Add(new IppAttribute(Tag.Charset, "attributes-charset", "utf-8"));
            operation.Attributes.Add(new IppAttribute(Tag.NaturalLanguage, "attributes-natural-language", "en"));
            operation.Attributes.Add(new IppAttribute(Tag.Uri, "printer-uri", request.PrinterUri.AbsoluteUri));
            foreach (var name in request.RequestedAttributes ?? Array.Empty<string>())
            {
                operation.Attributes.Add(new IppAttribute(Tag.Keyword, "requested-attributes", name));
            }

            var message = new IppMessage { Code = GetPrinterAttributesOperation, RequestId = Interlocked.Increment(ref _requestId) };
            message.Sections.Add(operation);

            var printerUri = request.PrinterUri;
            var httpUri = new UriBuilder(printerUri)
            {
                Scheme = printerUri.Scheme == "ipps" ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Port = printerUri.Port < 0 ? 631 : printerUri.Port
            }.Uri;
            using var content = new ByteArrayContent(message.ToBytes());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
            using var response = await _httpClient.PostAsync(httpUri, content, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // Only the raw attribute groups are filled in here, whereas SharpIpp's
            // GetPrinterAttributesResponse also maps the printer attributes onto typed properties.
            var result = IppMessage.Read<GetPrinterAttributesResponse>(body);
            if (result.StatusCode > 0x00FF)
            {
                throw new IppResponseException($"IPP status 0x{result.StatusCode:X4} from {printerUri}", result);
            }

            return result;
        }

        public void Dispose()
        {
        }
    }
}
