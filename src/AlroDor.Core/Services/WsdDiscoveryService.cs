/*
 * Collects identity and capability metadata for a scanner at one IP address by probing it over
 * eSCL (HTTP/HTTPS) and WS-Discovery (UDP). GetMetadataAsync first tries a fixed list of eSCL base
 * URIs. For each one it fetches ScannerCapabilities, and if that validates it then fetches
 * ScannerStatus from a derived list of endpoints. A validated status document ends the search;
 * otherwise a unicast WS-Discovery Probe is sent and its result is merged over the eSCL result.
 * Every HTTP request shares the one injected HttpClient. The class also holds mDNS/DNS-SD query
 * and parse helpers that turn PTR/SRV/TXT records into endpoint candidates, plus a helper that
 * reads a vendor configuration XML page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Probes a scanner by IP over eSCL (HTTP/HTTPS) and WS-Discovery to collect its metadata.
    /// </summary>
    public class WsdDiscoveryService
    {
        /// <summary>
        /// Shared by every HTTP probe in the class. The constructor forces its timeout to 5
        /// seconds, so each capabilities, status or config request is bounded by that value unless
        /// the cancellation token fires first.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// mDNS uses this port both for the local bind and for the multicast destination, so one
        /// socket sends the query and receives the answers.
        /// </summary>
        private const int MdnsPort = 5353;
        /// <summary>
        /// The timeout applies to each Receive call, so collection stops after the first 250 ms gap
        /// with no datagram, not after 250 ms in total.
        /// </summary>
        private const int MdnsReceiveTimeoutMilliseconds = 250;
        /// <summary>
        /// DNS record type codes, compared with the Type parsed from each answer record. The PTR
        /// code is also written into the outgoing question.
        /// </summary>
        private const ushort MdnsRecordTypePtr = 12;
        private const ushort MdnsRecordTypeTxt = 16;
        private const ushort MdnsRecordTypeSrv = 33;

        /// <summary>
        /// Builds the default client and chains to the injecting constructor, which applies the
        /// 5-second timeout again.
        /// </summary>
        public WsdDiscoveryService() : this(CreateDefaultHttpClient())
        {
        }

        public WsdDiscoveryService(HttpClient httpClient)
        {
            // A null client is rejected at once rather than failing on the first probe.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // Replaces any timeout the caller configured. HttpClient rejects Timeout changes after
            // it has sent its first request, so an injected client must not have been used yet or
            // this line throws.
            _httpClient.Timeout = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// Asynchronously probes the target IP for a WSD scanner metadata endpoint.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<WsdMetadata> GetMetadataAsync(
            string ip,
            bool skipEsclProbe = false,
            string? manufacturerHint = null,
            string? modelHint = null,
            System.Threading.CancellationToken cancellationToken = default,
            bool allowAddressOnlyUuidFallback = false)
        {
            // With skipEsclProbe the eSCL stage yields empty metadata whose SupportsEscl is false,
            // so control always falls through to WS-Discovery.
            var esclResult = skipEsclProbe
                ? new WsdMetadata()
                : await GetMetadataViaEsclScannerCapabilitiesAsync(ip, cancellationToken);
            // SupportsEscl is true only when both a capabilities document and a status document
            // passed validation. In that case the WS-Discovery round trip is skipped entirely.
            if (esclResult.SupportsEscl)
            {
                return esclResult;
            }

            // Reached when eSCL was skipped, unreachable, or reachable but its status check
            // failed.
            var wsDiscoveryResult = await GetMetadataViaWsDiscoveryAsync(ip, cancellationToken, allowAddressOnlyUuidFallback);
            // WS-Discovery is the primary side. When it found a UUID, its DiscoverySource and
            // DiscoveryProtocol ("WSD") win. Model, Manufacturer, serial and the debug text still
            // come from eSCL, because the WS-Discovery path never sets them. Example: valid
            // capabilities, legacy-only status and a WSD UUID merge into IsAvailable true,
            // SupportsEscl false, protocol "WSD", with the model taken from eSCL.
            var mergedResult = MergeMetadata(wsDiscoveryResult, esclResult);

            return mergedResult;
        }

        /// <summary>
        /// Checks the target IP with a compatibility Status request, retrying the
        /// complete Capabilities + Status flow so slower/legacy WSDScan firmware has a
        /// chance before AlroDor drops to a WSD-only fallback.
        /// </summary>
        public async Task<WsdMetadata> GetMetadataViaEsclScannerCapabilitiesWithRetryAsync(
            string ip,
            int maxAttempts = 2,
            bool skipEsclProbe = false,
            string? manufacturerHint = null,
            string? modelHint = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Clamps the attempt count so that 0 or a negative value still runs one attempt.
            if (maxAttempts < 1)
            {
                maxAttempts = 1;
            }

            // The loop runs at least once, so this initial value is always replaced before it is
            // returned.
            WsdMetadata? lastResult = new WsdMetadata();

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Cancellation between attempts propagates as OperationCanceledException. Inside
                // the capabilities probe, exceptions are caught per candidate instead.
                cancellationToken.ThrowIfCancellationRequested();

                // Each attempt reruns the whole endpoint candidate list. With skipEsclProbe every
                // attempt yields empty metadata, so the method returns an empty result after
                // maxAttempts iterations.
                var result = skipEsclProbe
                    ? new WsdMetadata()
                    : await GetMetadataViaEsclScannerCapabilitiesAsync(ip, cancellationToken).ConfigureAwait(false);
                lastResult = result;

                // A result whose capabilities validated but whose status failed (IsAvailable true,
                // SupportsEscl false) still counts as a miss and triggers the next attempt.
                if (result.IsAvailable && result.SupportsEscl)
                {
                    return result;
                }
            }

            // Returns the final attempt's result, including its debug text. Example: two attempts
            // that both end at a failed status return the second attempt's metadata.
            return lastResult;
        }

        /// <summary>
        /// Runs blocking UDP socket I/O on a thread-pool thread. The returned metadata either is
        /// empty or has only IsAvailable, DeviceUuid, DiscoverySource and DiscoveryProtocol set.
        /// </summary>
        private async System.Threading.Tasks.Task<WsdMetadata> GetMetadataViaWsDiscoveryAsync(
            string ip,
            System.Threading.CancellationToken cancellationToken,
            bool allowAddressOnlyUuidFallback)
        {
            // The token passed to Task.Run only prevents the task from starting. Once the task is
            // running, cancellation is observed only at the explicit ThrowIfCancellationRequested
            // checks.
            return await System.Threading.Tasks.Task.Run(() =>
            {
                var result = new WsdMetadata();
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A host name or any other non-IP string yields the empty result; no DNS
                    // resolution happens here.
                    if (!System.Net.IPAddress.TryParse(ip, out var targetIp))
                    {
                        return result;
                    }

                    // Gets a fresh MessageID per call, and both sends below reuse the same bytes.
                    var probeMessage = BuildWsDiscoveryProbeMessage();
                    var probeBytes = System.Text.Encoding.UTF8.GetBytes(probeMessage);

                    using (var udpClient = new System.Net.Sockets.UdpClient())
                    {
                        // 우리는 전송 이벤트와 수신 이벤트를 분리하기 위해 수신 타임아웃을 설정합니다. (1.2초 동안 대기)
                        udpClient.Client.ReceiveTimeout = 1200;
                        // Bounds the send call; receives are governed by the receive timeout set
                        // just above.
                        udpClient.Client.SendTimeout = 1200;

                        // The destination is the target's own address on the WS-Discovery port
                        // 3702, not a multicast group. The probe is therefore unicast and replies
                        // are expected from that host directly.
                        var multicastEndpoint = new System.Net.IPEndPoint(targetIp, 3702);

                        // 유니캐스트 프로브 패킷을 2회 전송하여 패킷 손실 가능성을 방어합니다.
                        for (int attempt = 1; attempt <= 2; attempt++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // The second send happens only after the first receive loop has timed
                            // out without a matching reply.
                            udpClient.Send(probeBytes, probeBytes.Length, multicastEndpoint);

                            // Keeps reading while datagrams arrive. Each Receive restarts the 1.2
                            // s timeout, so a steady stream of non-matching packets keeps this
                            // loop waiting longer than 1.2 s.
                            while (true)
                            {
                                var remoteEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                                try
                                {
                                    var responseBytes = udpClient.Receive(ref remoteEndPoint);
                                    // Datagrams from other hosts are dropped. Datagrams from the
                                    // target that hold no usable ProbeMatch are also ignored, and
                                    // the loop keeps reading.
                                    if (remoteEndPoint.Address.Equals(targetIp))
                                    {
                                        var responseText = System.Text.Encoding.UTF8.GetString(responseBytes);
                                        var probeMatch = ExtractWsDiscoveryScannerProbeMatch(
                                            responseText,
                                            allowAddressOnlyUuidFallback);
                                        if (probeMatch != null && !string.IsNullOrWhiteSpace(probeMatch.DeviceUuid))
                                        {
                                            result.IsAvailable = true;
                                            result.DeviceUuid = probeMatch.DeviceUuid;
                                            // Labels which tier matched. The address-only fallback
                                            // is checked first, then legacy; otherwise the strict
                                            // scanner-type plus HTTP-XAddr match produced the
                                            // UUID.
                                            result.DiscoverySource = probeMatch.UsedAddressOnlyFallback
                                                ? "WS-Discovery(AddressOnlyUuidFallback)"
                                                : probeMatch.UsedLegacyFallback
                                                ? "WS-Discovery(Unicast+LegacyUuidFallback)"
                                                : "WS-Discovery(Unicast+Types/XAddrs)";
                                            result.DiscoveryProtocol = "WSD";
                                            return result;
                                        }
                                    }
                                }
                                catch (System.Net.Sockets.SocketException sockEx) when (sockEx.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
                                {
                                    // A timeout checks cancellation first, so a cancelled token
                                    // ends the probe between sends. The break leaves only the
                                    // receive loop, and the outer loop then sends again or
                                    // finishes.
                                    cancellationToken.ThrowIfCancellationRequested();
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation is not swallowed by the general catch below.
                    throw;
                }
                catch (Exception)
                {
                    // WS-Discovery 실패는 eSCL 프로브 파이프라인에 영향이 없도록 격리합니다.
                }

                // Reached after both sends time out without a match, or after a non-cancellation
                // error; IsAvailable stays false.
                return result;
            }, cancellationToken);
        }

        private static string BuildWsDiscoveryProbeMessage()
        {
            // WS-Discovery Probe XML with the canonical action and discovery namespace.
            var messageId = System.Guid.NewGuid().ToString();
            // The SOAP 1.2 Probe carries no Types filter, so any WS-Discovery device may answer.
            // Scanner filtering happens later, when the reply is parsed.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\"\r\n" +
                "            xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\"\r\n" +
                "            xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\">\r\n" +
                "  <e:Header>\r\n" +
                "    <w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action>\r\n" +
                "    <w:MessageID>urn:uuid:" + messageId + "</w:MessageID>\r\n" +
                "    <w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>\r\n" +
                "  </e:Header>\r\n" +
                "  <e:Body>\r\n" +
                "    <d:Probe />\r\n" +
                "  </e:Body>\r\n" +
                "</e:Envelope>";
        }

        /// <summary>
        /// Regex-based UUID lookup that returns the first Address element whose text starts with
        /// urn:uuid:. Example: "&lt;wsa:Address&gt;urn:uuid:abc&lt;/wsa:Address&gt;" gives "abc".
        /// Addresses without that prefix are skipped, and blank input or no hit gives null.
        /// </summary>
        private string? ExtractWsDiscoveryUuid(string? responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return null;
            }

            try
            {
                // The optional prefix group accepts any namespace prefix, and Singleline lets the
                // value span line breaks. The value group excludes '<', so an Address that holds
                // nested elements never matches.
                var addressMatches = Regex.Matches(
                    responseText,
                    @"<(?:[^:>]+:)?Address[^>]*>\s*(?<value>[^<]+)\s*</(?:[^:>]+:)?Address>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);

                // Iterates in document order and stops at the first urn:uuid: value.
                foreach (Match addressMatch in addressMatches)
                {
                    var candidate = addressMatch.Groups["value"].Value.Trim();
                    if (candidate.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
                    {
                        return NormalizeUuid(candidate);
                    }
                }
            }
            catch
            {
                // Let other probe paths continue even when this WS-Discovery response is unusable.
            }

            return null;
        }

        /// <summary>
        /// Picks a device UUID from a ProbeMatches reply using three tiers. The first tier is a
        /// strict match: a scanner type token plus an HTTP(S) XAddr, returned immediately. The
        /// second is a legacy match: no Types at all plus an HTTP(S) XAddr. The third, only when
        /// allowed, accepts any ProbeMatch with an address. Only the first candidate of each
        /// fallback tier is kept. Non-XML or malformed input yields null.
        /// </summary>
        private WsDiscoveryProbeMatch? ExtractWsDiscoveryScannerProbeMatch(string? responseText, bool allowAddressOnlyUuidFallback)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return null;
            }

            try
            {
                // Parse throws on a datagram that is not well-formed XML; the catch below turns
                // that into null.
                var document = System.Xml.Linq.XDocument.Parse(responseText);
                // Matching uses the local name, ignoring namespace and case, so a ProbeMatch
                // element counts whatever discovery namespace version it uses.
                var probeMatches = document.Descendants()
                    .Where(element => string.Equals(element.Name.LocalName, "ProbeMatch", StringComparison.OrdinalIgnoreCase));

                WsDiscoveryProbeMatch? legacyFallback = null;
                WsDiscoveryProbeMatch? addressOnlyFallback = null;

                foreach (var probeMatch in probeMatches)
                {
                    // Takes the first Address descendant anywhere inside the ProbeMatch, normally
                    // the one in its EndpointReference.
                    var address = probeMatch.Descendants()
                        .FirstOrDefault(element => string.Equals(element.Name.LocalName, "Address", StringComparison.OrdinalIgnoreCase));
                    
                    // The address is not required to be a urn:uuid. NormalizeUuid only strips such
                    // prefixes, so any non-blank address text becomes the DeviceUuid.
                    var deviceUuid = NormalizeUuid(address?.Value?.Trim());
                    if (string.IsNullOrWhiteSpace(deviceUuid))
                    {
                        continue;
                    }

                    // Extract the advertised device types and XAddrs to support different WSDScan stacks:
                    var typesValue = probeMatch.Descendants()
                        .FirstOrDefault(element => string.Equals(element.Name.LocalName, "Types", StringComparison.OrdinalIgnoreCase))?.Value;
                    // Types and XAddrs are whitespace-separated lists. Example:
                    // "wscn:ScanDeviceType wsdp:Device" becomes two tokens, and the first marks a
                    // scanner.
                    var types = SplitWsDiscoveryValues(typesValue);
                    
                    var xAddrsValue = probeMatch.Descendants()
                        .FirstOrDefault(element => string.Equals(element.Name.LocalName, "XAddrs", StringComparison.OrdinalIgnoreCase))?.Value;
                    var xAddrs = SplitWsDiscoveryValues(xAddrsValue);

                    // Any one qualifying token or address is enough for each flag.
                    var hasTechnicalScannerType = types.Any(IsScannerDeviceTypeToken);
                    var hasHttpXAddr = xAddrs.Any(IsHttpMetadataAddress);

                    // A strict match returns even when an earlier ProbeMatch already set a
                    // fallback, so a strict match wins regardless of its position in the reply.
                    if (hasTechnicalScannerType && hasHttpXAddr)
                    {
                        // Scanner type and HTTP metadata address both present.
                        return new WsDiscoveryProbeMatch
                        {
                            DeviceUuid = deviceUuid!,
                            UsedLegacyFallback = false
                        };
                    }
                    
                    // Devices that omit Types but advertise an HTTP XAddr are kept as a legacy fallback.
                    if (!types.Any() && hasHttpXAddr && legacyFallback == null)
                    {
                        // Only the first qualifying ProbeMatch is kept. A ProbeMatch that lists
                        // Types but no scanner token, such as a print-only device with an HTTP
                        // XAddr, fits neither the strict nor the legacy tier.
                        legacyFallback = new WsDiscoveryProbeMatch
                        {
                            DeviceUuid = deviceUuid!,
                            UsedLegacyFallback = true
                        };
                    }

                    // When enabled, the first ProbeMatch with an address qualifies whatever its
                    // Types or XAddrs are, even one that also filled the legacy slot.
                    if (allowAddressOnlyUuidFallback &&
                        addressOnlyFallback == null)
                    {
                        addressOnlyFallback = new WsDiscoveryProbeMatch
                        {
                            DeviceUuid = deviceUuid!,
                            UsedAddressOnlyFallback = true
                        };
                    }
                }

                // Prefer the legacy fallback over the address-only fallback:
                return legacyFallback ?? addressOnlyFallback;
            }
            catch (Exception)
            {
                // Ignore malformed packets instead of crashing.
            }

            // Reached only when parsing or enumeration threw.
            return null;
        }

        /// <summary>
        /// Splits on whitespace, because a null separator array makes Split use white-space
        /// characters. Blank input gives an empty array, which lets callers test for absent or
        /// empty Types with Any().
        /// </summary>
        private static string[] SplitWsDiscoveryValues(string? rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return Array.Empty<string>();
            }

            // The Trim and blank filter are defensive after RemoveEmptyEntries and leave tokens
            // such as "a:b" unchanged.
            return rawValue!
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray();
        }

        /// <summary>
        /// True when the token contains a scan device or scan service type name, ignoring case and
        /// namespace prefix.
        /// </summary>
        private static bool IsScannerDeviceTypeToken(string typeToken)
        {
            if (string.IsNullOrWhiteSpace(typeToken))
            {
                return false;
            }

            // Example: "wscn:ScanDeviceType" becomes "wscnScanDeviceType", which contains
            // "ScanDeviceType" and passes; "wprt:PrintDeviceType" fails.
            var normalizedToken = typeToken
                .Replace(":", string.Empty)
                .Trim();

            return normalizedToken.IndexOf("ScanDeviceType", StringComparison.OrdinalIgnoreCase) >= 0
                || normalizedToken.IndexOf("ScanServiceType", StringComparison.OrdinalIgnoreCase) >= 0
                || normalizedToken.IndexOf("ScannerServiceType", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsHttpMetadataAddress(string xAddr)
        {
            if (string.IsNullOrWhiteSpace(xAddr))
            {
                return false;
            }

            return Uri.TryCreate(xAddr, UriKind.Absolute, out var uri) &&
                (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                 uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Classifies hint text into a vendor group. A match means the combined
        /// manufacturer-plus-model text either starts with one of the two vendor tokens or contains
        /// one surrounded by spaces. Any other non-blank text is Other, and two blank hints give
        /// Unknown.
        /// </summary>
        private static VendorGroup ResolveVendorGroup(string? manufacturerHint, string? modelHint)
        {
            var manufacturer = (manufacturerHint ?? string.Empty).Trim();
            var model = (modelHint ?? string.Empty).Trim();
            // Joined with a space and trimmed, so a blank manufacturer lets the model alone supply
            // the leading token.
            var combined = (manufacturer + " " + model).Trim();

            // Only HP/Samsung vendors are candidates for the ProductConfigDyn.xml probe.
            if (combined.StartsWith("HP", StringComparison.OrdinalIgnoreCase) ||
                combined.StartsWith("SAMSUNG", StringComparison.OrdinalIgnoreCase))
            {
                return VendorGroup.HpOrSamsung;
            }

            // Both surrounding spaces are required, so a vendor token at the very end of the
            // trimmed text does not match, and neither does one glued to another word.
            if (combined.IndexOf(" HP ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf(" SAMSUNG ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return VendorGroup.HpOrSamsung;
            }

            // Other whenever any hint text remains; Unknown only when both hints are blank or
            // whitespace.
            if (!string.IsNullOrWhiteSpace(combined))
            {
                return VendorGroup.Other;
            }

            return VendorGroup.Unknown;
        }

        private static bool ShouldProbeProductConfigDyn(VendorGroup vendorGroup)
        {
            // Unknown and Other both give false, so missing or unmatched hints never lead to the
            // config page probe.
            return vendorGroup == VendorGroup.HpOrSamsung;
        }

        /// <summary>
        /// Walks the endpoint candidates in order. The first one whose capabilities document
        /// validates decides the outcome, even when its status check then fails, and later
        /// candidates are not tried. Every step is recorded in probeLines, which becomes
        /// EsclProbeDebugText.
        /// </summary>
        private async System.Threading.Tasks.Task<WsdMetadata> GetMetadataViaEsclScannerCapabilitiesAsync(string ip, System.Threading.CancellationToken cancellationToken)
        {
            var result = new WsdMetadata();
            var probeLines = new List<string>();
            // Returns a completed task holding the static candidate list.
            var endpointCandidates = await GetEsclEndpointCandidatesAsync(ip, cancellationToken).ConfigureAwait(false);

            foreach (var endpoint in endpointCandidates)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    probeLines.Add($"Capabilities 시도: {endpoint.ScannerCapabilitiesUri} ({endpoint.DiscoverySource})");
                    // Set before the request, so a candidate that only times out or refuses the
                    // connection still marks validation as attempted.
                    result.EsclValidationAttempted = true;
                    var response = await _httpClient.GetAsync(endpoint.ScannerCapabilitiesUri, cancellationToken).ConfigureAwait(false);
                    probeLines.Add($"Capabilities 응답: {(int)response.StatusCode} {response.ReasonPhrase}");

                    // A non-2xx status moves on to the next candidate.
                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    // Decoded as UTF-8 whatever charset the response declares.
                    var contentBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var content = System.Text.Encoding.UTF8.GetString(contentBytes);
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        probeLines.Add("Capabilities 본문: 비어 있음");
                        continue;
                    }

                    // A text-level check: the body must look like XML and mention
                    // ScannerCapabilities. Its structure is not parsed.
                    if (!IsValidEsclScannerCapabilitiesResponse(response, content))
                    {
                        probeLines.Add("Capabilities XML 검증: 실패");
                        continue;
                    }

                    probeLines.Add("Capabilities XML 검증: 성공");

                    // Metadata enrichment
                    var serial = ExtractTagValue(content, "SerialNumber");

                    // Status validation runs only after the capabilities document passed. It
                    // appends its own lines to probeLines, so the debug text shows both phases in
                    // order.
                    var statusValidatedEndpoint = await ValidateEsclScannerStatusAsync(ip, endpoint, cancellationToken, probeLines).ConfigureAwait(false);
                    var isEsclSupported = statusValidatedEndpoint != null;
                    // When status fails, the capabilities endpoint is used only for the
                    // DiscoverySource label; EsclBaseUri stays null.
                    var selectedEndpoint = statusValidatedEndpoint ?? endpoint;

                    probeLines.Add(isEsclSupported
                        ? $"최종 eSCL 판정: 지원 / 유효 주소: {selectedEndpoint.BaseUri}"
                        : "최종 eSCL 판정: 미지원 / 유효 주소 없음 (WSD 폴백 대상)");

                    // From here the method returns. IsAvailable and HasScannerPageResponse are
                    // true whether or not the status step succeeded.
                    result.IsAvailable = true;
                    result.HasScannerPageResponse = true;
                    result.SupportsEscl = isEsclSupported;
                    result.EsclProbeDebugText = string.Join(Environment.NewLine, probeLines);
                    result.DiscoverySource = isEsclSupported && !string.Equals(endpoint.BaseUri, selectedEndpoint.BaseUri, StringComparison.OrdinalIgnoreCase)
                        ? endpoint.DiscoverySource + "->" + selectedEndpoint.DiscoverySource
                        : selectedEndpoint.DiscoverySource;
                    result.DiscoveryProtocol = "eSCL";
                    // ModelName is preferred and MakeAndModel is the fallback. Without a
                    // Manufacturer tag, the manufacturer is guessed from the model's leading word.
                    result.Model = ExtractTagValue(content, "ModelName") ?? ExtractTagValue(content, "MakeAndModel");
                    result.Manufacturer = ExtractTagValue(content, "Manufacturer") ?? GuessManufacturerFromModel(result.Model);
                    // The same SerialNumber value fills both identifier fields; both are null when
                    // the tag is absent.
                    result.HardwareId = serial;
                    result.ScannerSerial = serial;
                    result.EsclBaseUri = isEsclSupported ? selectedEndpoint.BaseUri : null;

                    return result;
                }
                catch (Exception ex)
                {
                    // Any exception lands here, including HttpClient timeouts and the
                    // OperationCanceledException from the check above. It is logged with its
                    // message and the next candidate is tried, so cancellation does not propagate
                    // out of this method.
                    probeLines.Add($"Capabilities 예외: {endpoint.ScannerCapabilitiesUri} / {ex.Message}");
                    continue;
                }
            }

            // All candidates failed, so IsAvailable stays false. The placeholder text appears only
            // when no candidate was tried at all.
            result.EsclProbeDebugText = probeLines.Any()
                ? string.Join(Environment.NewLine, probeLines)
                : "eSCL 검사 이력이 없습니다.";
            return result;
        }

        /// <summary>
        /// Tries the ScannerStatus candidates derived from a capabilities endpoint and
        /// returns the first one that answers with a NAPS2-compatible status document.
        /// </summary>
        private async System.Threading.Tasks.Task<EsclEndpointCandidate?> ValidateEsclScannerStatusAsync(
            string ip,
            EsclEndpointCandidate endpoint,
            System.Threading.CancellationToken cancellationToken,
            List<string> probeLines)
        {
            // Status endpoints are derived from the capabilities endpoint and tried in order; the
            // first status document classified as Naps2Compatible wins.
            var statusCandidates = GetScannerStatusEndpointCandidates(ip, endpoint);

            foreach (var statusEndpoint in statusCandidates)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    probeLines.Add($"Status 시도: {statusEndpoint.ScannerStatusUri} ({statusEndpoint.DiscoverySource})");
                    var response = await _httpClient.GetAsync(statusEndpoint.ScannerStatusUri, cancellationToken).ConfigureAwait(false);
                    probeLines.Add($"Status 응답: {(int)response.StatusCode} {response.ReasonPhrase}");

                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    var contentBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var content = System.Text.Encoding.UTF8.GetString(contentBytes);
                    var statusCompatibility = GetEsclScannerStatusCompatibility(response, content);

                    // LegacyHpOnly is rejected just like Invalid; only the logged reason differs.
                    if (statusCompatibility != EsclScannerStatusCompatibility.Naps2Compatible)
                    {
                        probeLines.Add($"Status XML 검증: 실패 ({DescribeEsclScannerStatusCompatibility(statusCompatibility)})");
                        continue;
                    }

                    probeLines.Add($"Status XML 검증: 성공 ({DescribeEsclScannerStatusRoot(content)})");
                    // May differ in scheme or port from the capabilities endpoint; the caller uses
                    // its BaseUri as EsclBaseUri.
                    return statusEndpoint;
                }
                catch (Exception ex)
                {
                    probeLines.Add($"Status 예외: {statusEndpoint.ScannerStatusUri} / {ex.Message}");
                    continue;
                }
            }

            // Null means every status candidate failed or threw, and the caller then reports eSCL
            // as unsupported.
            return null;
        }

        /// <summary>
        /// Produces the fixed eSCL candidates for the IP. Their order is the probe priority: HTTPS
        /// 443, then HTTP 80, then HTTP 8080.
        /// </summary>
        private System.Threading.Tasks.Task<IReadOnlyList<EsclEndpointCandidate>> GetEsclEndpointCandidatesAsync(
            string ip,
            System.Threading.CancellationToken cancellationToken)
        {
            var candidates = new List<EsclEndpointCandidate>
            {
                CreateEsclEndpointCandidate("https", ip, 443, "/eSCL", "eSCL-StaticFallback(HTTPS)"),
                CreateEsclEndpointCandidate("http", ip, 80, "/eSCL", "eSCL-StaticFallback(HTTP)"),
                CreateEsclEndpointCandidate("http", ip, 8080, "/eSCL", "eSCL-StaticFallback(HTTP:8080)")
            };

            // Removes duplicate BaseUris case-insensitively and keeps the first, so the earlier,
            // higher-priority entry survives.
            return System.Threading.Tasks.Task.FromResult<IReadOnlyList<EsclEndpointCandidate>>(
                candidates
                    .Where(candidate => !string.IsNullOrWhiteSpace(candidate.BaseUri))
                    .GroupBy(candidate => candidate.BaseUri, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList());
        }

        /// <summary>
        /// Asks the local network over mDNS for the secure and plain scanner service types and
        /// turns answers from the target into endpoint candidates. Errors end the search and return
        /// whatever was gathered.
        /// </summary>
        private async System.Threading.Tasks.Task<List<EsclEndpointCandidate>> DiscoverEsclEndpointsViaMdnsAsync(
            System.Net.IPAddress targetAddress,
            System.Threading.CancellationToken cancellationToken)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                var candidates = new List<EsclEndpointCandidate>();
                // Cancellation thrown inside this try is caught by the general catch, so once the
                // task has started a cancelled token returns a partial list rather than a
                // cancelled task.
                try
                {
                    // A loopback target yields no candidates and sends no queries.
                    if (System.Net.IPAddress.IsLoopback(targetAddress))
                    {
                        return candidates;
                    }

                    // Service types are queried one after another, and each takes at least one 250
                    // ms silence window.
                    foreach (var serviceDefinition in MdnsServiceDefinitions)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var records = QueryMdnsResourceRecords(targetAddress, serviceDefinition.ServiceType, cancellationToken);
                        candidates.AddRange(ExtractEsclCandidatesFromMdnsRecords(targetAddress, serviceDefinition, records));
                    }
                }
                catch (Exception)
                {
                }

                // Runs after an exception as well, keeping the first candidate per BaseUri.
                return candidates
                    .GroupBy(candidate => candidate.BaseUri, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
            }, cancellationToken);
        }

        /// <summary>
        /// Sends one PTR question for the service type to the mDNS group and collects every
        /// resource record from datagrams sent by the target until the line goes quiet. Any failure
        /// returns the records gathered so far.
        /// </summary>
        private List<MdnsResourceRecord> QueryMdnsResourceRecords(
            System.Net.IPAddress targetAddress,
            string serviceType,
            System.Threading.CancellationToken cancellationToken)
        {
            var records = new List<MdnsResourceRecord>();

            try
            {
                using (var udpClient = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork))
                {
                    // Turning off exclusive use and enabling address reuse lets this socket bind
                    // port 5353 next to another mDNS responder on the machine. If the bind still
                    // fails, the outer catch returns an empty list.
                    udpClient.ExclusiveAddressUse = false;
                    udpClient.Client.SetSocketOption(
                        System.Net.Sockets.SocketOptionLevel.Socket,
                        System.Net.Sockets.SocketOptionName.ReuseAddress,
                        true);
                    udpClient.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, MdnsPort));
                    // Joining the group is needed for multicast answers sent to the group address
                    // to reach this socket.
                    udpClient.JoinMulticastGroup(MdnsMulticastAddress);
                    udpClient.Client.ReceiveTimeout = MdnsReceiveTimeoutMilliseconds;

                    var query = BuildMdnsPtrQuery(serviceType);
                    // The question goes to the multicast group, not to the target; the sender
                    // filter below keeps only the target's answers.
                    udpClient.Send(query, query.Length, new System.Net.IPEndPoint(MdnsMulticastAddress, MdnsPort));

                    // Ends at the first receive timeout, meaning 250 ms with no datagram.
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var remoteEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                        byte[] responseBytes;
                        try
                        {
                            responseBytes = udpClient.Receive(ref remoteEndPoint);
                        }
                        catch (System.Net.Sockets.SocketException sockEx) when (sockEx.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
                        {
                            break;
                        }

                        // Answers from other hosts are skipped without parsing.
                        if (!remoteEndPoint.Address.Equals(targetAddress))
                        {
                            continue;
                        }

                        // Records from several responses accumulate, duplicates included. The
                        // consumers take the first match or apply Distinct.
                        records.AddRange(ParseMdnsResourceRecords(responseBytes));
                    }
                }
            }
            catch (Exception)
            {
            }

            return records;
        }

        private List<EsclEndpointCandidate> ExtractEsclCandidatesFromMdnsRecords(
            System.Net.IPAddress targetAddress,
            MdnsServiceDefinition serviceDefinition,
            List<MdnsResourceRecord> records)
        {
            var candidates = new List<EsclEndpointCandidate>();

            foreach (var instance in records
                .Where(record => record.Type == MdnsRecordTypePtr && NamesEqual(record.Name, serviceDefinition.ServiceType))
                .Select(ReadPtrTarget)
                .Where(instance => !string.IsNullOrWhiteSpace(instance))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList())
            {
                // Only the first SRV record for the instance is used, and an instance without one
                // is skipped.
                var srvRecord = records.FirstOrDefault(record => record.Type == MdnsRecordTypeSrv && NamesEqual(record.Name, instance));
                if (srvRecord == null)
                {
                    continue;
                }

                var port = ReadSrvPort(srvRecord);
                // Port 0 comes from an SRV record too short to hold a port; such instances are
                // skipped.
                if (port <= 0)
                {
                    continue;
                }

                // A missing TXT record or "rs" key gives null, which normalizes to "/eSCL".
                var path = NormalizeEsclResourcePath(
                    ReadTxtValue(
                        records.FirstOrDefault(record => record.Type == MdnsRecordTypeTxt && NamesEqual(record.Name, instance)),
                        "rs"));

                candidates.Add(CreateEsclEndpointCandidate(
                    serviceDefinition.Scheme,
                    targetAddress.ToString(),
                    port,
                    path,
                    $"eSCL-mDNS({serviceDefinition.ServiceType})"));
            }

            return candidates;
        }

        /// <summary>
        /// Builds the ScannerStatus endpoints to try for a validated capabilities endpoint. All of
        /// them keep its resource path.
        /// </summary>
        private IReadOnlyList<EsclEndpointCandidate> GetScannerStatusEndpointCandidates(string ip, EsclEndpointCandidate capabilitiesEndpoint)
        {
            var candidates = new List<EsclEndpointCandidate>();

            // For an HTTPS capabilities endpoint, try it first and then the same
            // resource path over plain HTTP on ports 80 and 8080.
            if (string.Equals(capabilitiesEndpoint.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(capabilitiesEndpoint);
                candidates.Add(CreateEsclEndpointCandidate("http", ip, 80, capabilitiesEndpoint.ResourcePath, "eSCL-StatusFallback(HTTP)"));
                candidates.Add(CreateEsclEndpointCandidate("http", ip, 8080, capabilitiesEndpoint.ResourcePath, "eSCL-StatusFallback(HTTP:8080)"));
            }
            else if (string.Equals(capabilitiesEndpoint.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            {
                // For HTTP, try ports 80 and 8080 first, then the original port if it differs.
                candidates.Add(CreateEsclEndpointCandidate("http", ip, 80, capabilitiesEndpoint.ResourcePath, "eSCL-StatusFallback(HTTP)"));
                candidates.Add(CreateEsclEndpointCandidate("http", ip, 8080, capabilitiesEndpoint.ResourcePath, "eSCL-StatusFallback(HTTP:8080)"));
                // Example: an HTTP capabilities endpoint on 80 gives only ports 80 and 8080; one
                // on 8081 also appends port 8081 last.
                if (capabilitiesEndpoint.Port != 80 && capabilitiesEndpoint.Port != 8080)
                {
                    candidates.Add(CreateEsclEndpointCandidate(
                        capabilitiesEndpoint.Scheme,
                        ip,
                        capabilitiesEndpoint.Port,
                        capabilitiesEndpoint.ResourcePath,
                        capabilitiesEndpoint.DiscoverySource));
                }
            }
            else
            {
                // Used for a scheme other than http or https; only the capabilities endpoint
                // itself is tried.
                candidates.Add(capabilitiesEndpoint);
            }

            // Removes repeated base URIs, such as the HTTP port-80 entry for an HTTP port-80
            // endpoint, while keeping the first occurrence.
            return candidates
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.BaseUri))
                .GroupBy(candidate => candidate.BaseUri, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        private static EsclEndpointCandidate CreateEsclEndpointCandidate(
            string scheme,
            string host,
            int port,
            string? resourcePath,
            string discoverySource)
        {
            // Normalizing here and again inside BuildEsclBaseUri gives the same path, because
            // normalization leaves an already normalized path unchanged.
            var normalizedPath = NormalizeEsclResourcePath(resourcePath);
            var baseUri = BuildEsclBaseUri(scheme, host, port, normalizedPath);

            // Any scheme other than "https" (case-insensitive) is stored as "http". The
            // capabilities and status URIs are the base URI plus a fixed suffix.
            return new EsclEndpointCandidate
            {
                BaseUri = baseUri,
                ScannerCapabilitiesUri = baseUri + "/ScannerCapabilities",
                ScannerStatusUri = baseUri + "/ScannerStatus",
                DiscoverySource = discoverySource,
                Scheme = string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase) ? "https" : "http",
                Host = host,
                Port = port,
                ResourcePath = normalizedPath
            };
        }

        private static string BuildEsclBaseUri(string scheme, string host, int port, string resourcePath)
        {
            var normalizedScheme = string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
            var portSuffix = (normalizedScheme == "https" && port == 443) || (normalizedScheme == "http" && port == 80)
                ? host
                : host + ":" + port;

            return (normalizedScheme + "://" + portSuffix) + NormalizeEsclResourcePath(resourcePath);
        }

        /// <summary>
        /// Turns a resource path into a leading-slash path with no trailing slash, query or
        /// fragment. Blank input or an absolute URI falls back to "/eSCL". Examples: "eSCL/?x=1"
        /// gives "/eSCL", "/scan/" gives "/scan", and "/" gives "/eSCL".
        /// </summary>
        private static string NormalizeEsclResourcePath(string? resourcePath)
        {
            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                return "/eSCL";
            }

            var normalized = resourcePath!.Trim();
            // An absolute URI in the TXT value is replaced by the default rather than parsed.
            if (Uri.TryCreate(normalized, UriKind.Absolute, out _))
            {
                return "/eSCL";
            }

            // Everything from the first '?' or '#' onward is dropped.
            var queryOrFragmentIndex = normalized.IndexOfAny(new[] { '?', '#' });
            if (queryOrFragmentIndex >= 0)
            {
                normalized = normalized.Substring(0, queryOrFragmentIndex);
            }

            if (!normalized.StartsWith("/", StringComparison.Ordinal))
            {
                normalized = "/" + normalized;
            }

            // Strips every trailing slash, so "//" collapses to an empty string and becomes
            // "/eSCL" below.
            normalized = normalized.TrimEnd('/');

            return string.IsNullOrWhiteSpace(normalized) || normalized == "/" ? "/eSCL" : normalized;
        }

        /// <summary>
        /// Builds an mDNS PTR query for a DNS-SD service type.
        /// </summary>
        private static byte[] BuildMdnsPtrQuery(string serviceType)
        {
            // Layout: a 12-byte header, then the encoded name, then a 4-byte type and class.
            // Example: "_uscan._tcp.local" encodes to 19 bytes (6+1, 4+1, 5+1, plus the
            // terminating zero), for a 35-byte packet.
            var encodedName = EncodeDnsName(serviceType);
            var payload = new byte[12 + encodedName.Length + 4];

            // Only the question count is set to 1. ID and flags stay zero, which is a standard
            // mDNS query.
            WriteUInt16(payload, 4, 1);
            Buffer.BlockCopy(encodedName, 0, payload, 12, encodedName.Length);

            var questionOffset = 12 + encodedName.Length;
            // QTYPE is PTR and QCLASS is 1, the Internet class, both written big-endian.
            WriteUInt16(payload, questionOffset, MdnsRecordTypePtr);
            WriteUInt16(payload, questionOffset + 2, 1);

            return payload;
        }

        /// <summary>
        /// Parses a DNS message and returns its answer, authority and additional records. It stops
        /// early at truncation and returns the records read so far.
        /// </summary>
        private static List<MdnsResourceRecord> ParseMdnsResourceRecords(byte[] message)
        {
            var records = new List<MdnsResourceRecord>();
            // A message shorter than the 12-byte header yields no records.
            if (message == null || message.Length < 12)
            {
                return records;
            }

            // The four section counts sit at header offsets 4, 6, 8 and 10, big-endian.
            var offset = 4;
            var questionCount = ReadUInt16(message, offset);
            var answerCount = ReadUInt16(message, offset + 2);
            var authorityCount = ReadUInt16(message, offset + 4);
            var additionalCount = ReadUInt16(message, offset + 6);

            offset = 12;
            for (var i = 0; i < questionCount; i++)
            {
                ReadDnsName(message, ref offset);
                // Skips QTYPE and QCLASS after each question name.
                offset += 4;
                if (offset > message.Length)
                {
                    return records;
                }
            }

            // All three record sections are read as one flat sequence; section membership is not
            // kept.
            var totalRecords = answerCount + authorityCount + additionalCount;
            for (var i = 0; i < totalRecords; i++)
            {
                var recordName = ReadDnsName(message, ref offset);
                // Each record has 10 fixed bytes after its name: type, class, a 4-byte TTL that is
                // skipped, and the data length.
                if (offset + 10 > message.Length)
                {
                    break;
                }

                var recordType = ReadUInt16(message, offset);
                var recordClass = ReadUInt16(message, offset + 2);
                var dataLength = ReadUInt16(message, offset + 8);
                var dataOffset = offset + 10;
                // Advances past the record data, which is not validated here; the readers
                // interpret it later.
                offset = dataOffset + dataLength;
                if (offset > message.Length)
                {
                    break;
                }

                // Each record keeps a reference to the whole message, because compressed names
                // inside its data point to other parts of the message. The class is stored as
                // received.
                records.Add(new MdnsResourceRecord
                {
                    Message = message,
                    Name = recordName,
                    Type = recordType,
                    RecordClass = recordClass,
                    DataOffset = dataOffset,
                    DataLength = dataLength
                });
            }

            return records;
        }

        /// <summary>
        /// Decodes a possibly compressed DNS name starting at offset and moves offset to the byte
        /// after the name's encoding in place. After a compression pointer, offset stays just past
        /// that pointer.
        /// </summary>
        private static string ReadDnsName(byte[] message, ref int offset)
        {
            var labels = new List<string>();
            var pos = offset;
            var jumped = false;
            // Caps the number of steps at the message length, so a pointer loop cannot run
            // forever.
            var guard = 0;

            while (pos < message.Length && guard++ < message.Length)
            {
                var length = message[pos];
                if (length == 0)
                {
                    pos++;
                    if (!jumped)
                    {
                        offset = pos;
                    }

                    break;
                }

                // The top two bits set mark a compression pointer with a 14-bit target. Example:
                // bytes C0 0C jump to offset 12.
                if ((length & 0xC0) == 0xC0)
                {
                    if (pos + 1 >= message.Length)
                    {
                        break;
                    }

                    var pointer = ((length & 0x3F) << 8) | message[pos + 1];
                    // Only the first jump sets the caller's offset, to the two bytes after the
                    // pointer; later labels are read elsewhere in the message.
                    if (!jumped)
                    {
                        offset = pos + 2;
                        jumped = true;
                    }

                    pos = pointer;
                    continue;
                }

                pos++;
                // A label that runs past the end stops decoding, and the labels read so far are
                // returned.
                if (pos + length > message.Length)
                {
                    break;
                }

                labels.Add(System.Text.Encoding.UTF8.GetString(message, pos, length));
                pos += length;
                if (!jumped)
                {
                    offset = pos;
                }
            }

            // Example: 4 "host" 5 "local" 0 gives "host.local", with no trailing dot.
            return string.Join(".", labels);
        }

        private static string ReadPtrTarget(MdnsResourceRecord record)
        {
            // PTR data is a single name that may be compressed, so it is read with the shared
            // decoder on a copy of the data offset.
            var offset = record.DataOffset;
            return ReadDnsName(record.Message, ref offset);
        }

        private static int ReadSrvPort(MdnsResourceRecord record)
        {
            // SRV data holds priority, weight and port as three 16-bit fields; data shorter than 6
            // bytes gives 0, which callers skip.
            if (record.DataLength < 6)
            {
                return 0;
            }

            // The port is at data offset 4. Example: bytes 1F 90 give 8080.
            return ReadUInt16(record.Message, record.DataOffset + 4);
        }

        /// <summary>
        /// Scans TXT data as length-prefixed "key=value" strings and returns the first value whose
        /// key matches case-insensitively. Example: 07 "rs=eSCL" with key "rs" gives "eSCL". A
        /// missing record or no match gives null.
        /// </summary>
        private static string? ReadTxtValue(MdnsResourceRecord? record, string key)
        {
            if (record == null || record.DataLength <= 0)
            {
                return null;
            }

            var offset = record.DataOffset;
            var end = record.DataOffset + record.DataLength;
            while (offset < end)
            {
                var length = record.Message[offset++];
                // A zero-length string or one running past the record's data ends the scan.
                if (length <= 0 || offset + length > end)
                {
                    break;
                }

                var entry = System.Text.Encoding.UTF8.GetString(record.Message, offset, length);
                offset += length;
                var separator = entry.IndexOf('=');
                // Entries without '=' or with an empty key are skipped.
                if (separator > 0 && entry.Substring(0, separator).Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Substring(separator + 1);
                }
            }

            return null;
        }

        /// <summary>
        /// Compares names case-insensitively, ignoring surrounding whitespace and trailing dots, so
        /// "X._uscan._tcp.local." equals "x._uscan._tcp.local"; null counts as empty.
        /// </summary>
        private static bool NamesEqual(string? left, string? right)
        {
            return string.Equals(
                (left ?? string.Empty).Trim().TrimEnd('.'),
                (right ?? string.Empty).Trim().TrimEnd('.'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the low 16 bits big-endian; example: 12 is written as 00 0C.
        /// </summary>
        private static void WriteUInt16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 1] = (byte)(value & 0xFF);
        }

        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            // Reads a big-endian 16-bit value; the caller must keep offset+1 inside the buffer.
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        /// <summary>
        /// Encodes a dotted name as length-prefixed UTF-8 labels followed by a zero byte. Empty
        /// labels and a trailing dot are dropped, and null or blank input gives the single zero
        /// byte of the root name.
        /// </summary>
        private static byte[] EncodeDnsName(string dnsName)
        {
            var labels = (dnsName ?? string.Empty)
                .Trim()
                .TrimEnd('.')
                .Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

            var bytes = new List<byte>();
            foreach (var label in labels)
            {
                var labelBytes = System.Text.Encoding.UTF8.GetBytes(label);
                bytes.Add((byte)labelBytes.Length);
                bytes.AddRange(labelBytes);
            }

            bytes.Add(0);
            return bytes.ToArray();
        }

        /// <summary>
        /// HP printers often expose a DevMgmt/ProductConfigDyn.xml endpoint over HTTP port 80
        /// that carries the model, manufacturer and serial number.
        /// </summary>
        private async System.Threading.Tasks.Task<WsdMetadata> GetMetadataViaHpProductConfigDynAsync(string ip, WsdMetadata baseMetadata)
        {
            // Reads the vendor device-management XML page. A fresh result replaces the base
            // metadata only when the reported model or manufacturer starts with one of the two
            // vendor prefixes; otherwise the base metadata is returned unchanged.
            try
            {
                // Always plain HTTP on port 80 at a fixed path. No cancellation token is passed,
                // so only the client timeout bounds the request.
                var url = "http://" + ip + "/DevMgmt/ProductConfigDyn.xml";
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return baseMetadata;
                }

                var contentBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var content = System.Text.Encoding.UTF8.GetString(contentBytes);
                if (string.IsNullOrWhiteSpace(content))
                {
                    return baseMetadata;
                }

                // Each field falls back to the base metadata when its tag is missing. Manufacturer
                // also tries a top-level Name tag before that.
                var modelName = ExtractTagValue(content, "MakeAndModel") ?? baseMetadata.Model;
                var manufacturer = ExtractTagValue(content, "Manufacturer") ?? ExtractTagValue(content, "Name") ?? baseMetadata.Manufacturer;
                var serial = ExtractTagValue(content, "SerialNumber") ?? baseMetadata.HardwareId;

                // && binds tighter than ||, so either a qualifying model or a qualifying
                // manufacturer is enough.
                if (!string.IsNullOrWhiteSpace(modelName) &&
                    (modelName!.StartsWith("HP", StringComparison.OrdinalIgnoreCase) ||
                     modelName.StartsWith("Samsung", StringComparison.OrdinalIgnoreCase)) ||
                    !string.IsNullOrWhiteSpace(manufacturer) &&
                    (manufacturer!.StartsWith("HP", StringComparison.OrdinalIgnoreCase) ||
                     manufacturer.StartsWith("Samsung", StringComparison.OrdinalIgnoreCase)))
                {
                    // A new object. DeviceUuid, SupportsEscl, EsclBaseUri and the debug text from
                    // baseMetadata are not carried over; only EsclValidationAttempted is.
                    return new WsdMetadata
                    {
                        IsAvailable = true,
                        DiscoverySource = "ProductConfigDyn(HTTP)",
                        DiscoveryProtocol = "eSCL",
                        Model = modelName,
                        Manufacturer = manufacturer,
                        HardwareId = serial,
                        ScannerSerial = serial,
                        EsclValidationAttempted = baseMetadata.EsclValidationAttempted
                    };
                }
            }
            catch
            {
                // Fallback silently
            }

            // Reached when the vendor check fails or any step threw.
            return baseMetadata;
        }

        /// <summary>
        /// Merges two WSD metadata results, prioritizing the first one.
        /// </summary>
        private static WsdMetadata MergeMetadata(WsdMetadata primary, WsdMetadata secondary)
        {
            // Flags are OR-ed and each string takes primary when it is non-blank, else secondary.
            // Example: primary with DeviceUuid "u" and a blank Model, merged with secondary Model
            // "m", gives both "u" and "m".
            return new WsdMetadata
            {
                IsAvailable = primary.IsAvailable || secondary.IsAvailable,
                HasScannerPageResponse = primary.HasScannerPageResponse || secondary.HasScannerPageResponse,
                SupportsEscl = primary.SupportsEscl || secondary.SupportsEscl,
                EsclValidationAttempted = primary.EsclValidationAttempted || secondary.EsclValidationAttempted,
                DeviceUuid = !string.IsNullOrWhiteSpace(primary.DeviceUuid) ? primary.DeviceUuid : secondary.DeviceUuid,
                HardwareId = !string.IsNullOrWhiteSpace(primary.HardwareId) ? primary.HardwareId : secondary.HardwareId,
                ScannerSerial = !string.IsNullOrWhiteSpace(primary.ScannerSerial) ? primary.ScannerSerial : secondary.ScannerSerial,
                Manufacturer = !string.IsNullOrWhiteSpace(primary.Manufacturer) ? primary.Manufacturer : secondary.Manufacturer,
                Model = !string.IsNullOrWhiteSpace(primary.Model) ? primary.Model : secondary.Model,
                DiscoverySource = !string.IsNullOrWhiteSpace(primary.DiscoverySource) ? primary.DiscoverySource : secondary.DiscoverySource,
                DiscoveryProtocol = !string.IsNullOrWhiteSpace(primary.DiscoveryProtocol) ? primary.DiscoveryProtocol : secondary.DiscoveryProtocol,
                EsclBaseUri = !string.IsNullOrWhiteSpace(primary.EsclBaseUri) ? primary.EsclBaseUri : secondary.EsclBaseUri,
                EsclProbeDebugText = !string.IsNullOrWhiteSpace(primary.EsclProbeDebugText) ? primary.EsclProbeDebugText : secondary.EsclProbeDebugText
            };
        }

        /// <summary>
        /// Extracts the node value from XML by searching for the tag name.
        /// </summary>
        private static string? ExtractTagValue(string xml, string tagName)
        {
            try
            {
                // Matches <wsdd:Tag>, <d:Tag>, <Tag>, or any other generic namespace prefix
                var pattern = $@"<(?:[^:>]+:)?{tagName}[^>]*>(?<val>.*?)</(?:[^:>]+:)?{tagName}>";
                // tagName is inserted without escaping, so callers must pass plain element names.
                // The pattern accepts any prefix and attributes, and the lazy body match stops at
                // the first closing tag of the same name.
                var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var match = regex.Match(xml);
                if (match.Success)
                {
                    // The trimmed inner text of the first match may itself contain markup.
                    var val = match.Groups["val"].Value.Trim();
                    // Handle HP's nested manufacturer tags: <Manufacturer><Name>HP</Name></Manufacturer>
                    if (val.StartsWith("<", StringComparison.Ordinal) && val.Contains(">") && string.Equals(tagName, "Manufacturer", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "<Manufacturer><Name>Acme</Name></Manufacturer>" gives "Acme"
                        // instead of the raw nested markup; a blank Name falls back to that raw
                        // text.
                        var nestedName = ExtractTagValue(val, "Name");
                        if (!string.IsNullOrWhiteSpace(nestedName))
                        {
                            return nestedName;
                        }
                    }
                    return val;
                }
            }
            catch { /* Regex failure safely skipped */ }

            // Null when the tag is absent or the regex threw.
            return null;
        }

        /// <summary>
        /// Extracts UUID from xaddr or raw xml text.
        /// </summary>
        private static string? ExtractUuidFromText(string? text)
        {
            // Searches in three tiers, returning at the first hit. It tries tag values (UUID,
            // DeviceID, DeviceId), then the text after a "urn:uuid:" or "uuid:" keyword, then any
            // GUID-shaped substring.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            try
            {
                // Search for explicit tags first (case-insensitive or namespaced like uuid:UUID)
                var candidateTags = new[] { "UUID", "DeviceID", "DeviceId" };
                // Tag lookup is case-insensitive, so the two DeviceID spellings find the same
                // elements.
                foreach (var tag in candidateTags)
                {
                    var val = ExtractTagValue(text!, tag);
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        return NormalizeUuid(val);
                    }
                }

                // Search for urn:uuid: or uuid: substrings manually
                var keywords = new[] { "urn:uuid:", "uuid:" };
                foreach (var kw in keywords)
                {
                    var idx = text!.IndexOf(kw, StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        var startSub = idx + kw.Length;
                        var endSub = startSub;
                        // Takes the run of letters, digits and hyphens after the keyword. Example:
                        // "uuid:1234-abcd/x" gives "1234-abcd".
                        while (endSub < text.Length && (char.IsLetterOrDigit(text[endSub]) || text[endSub] == '-'))
                        {
                            endSub++;
                        }
                        var rawUuid = text.Substring(startSub, endSub - startSub);
                        // An empty run, such as a keyword followed by a space, normalizes to null
                        // and returns at once without trying the GUID pattern.
                        return NormalizeUuid(rawUuid);
                    }
                }

                // Last resort: any GUID-shaped substring
                var regex = Regex.Match(text!, @"[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}");
                if (regex.Success)
                {
                    // The GUID-shaped match is returned as found, without prefix stripping.
                    return regex.Value;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns a clean UUID string.
        /// </summary>
        private static string? NormalizeUuid(string? rawUuid)
        {
            // Blank input gives null.
            if (string.IsNullOrWhiteSpace(rawUuid))
            {
                return null;
            }

            var normalized = rawUuid!.Trim();
            if (normalized.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("urn:uuid:".Length);
            }
            // Strips the two prefixes in sequence, so "urn:uuid:uuid:x" gives "x" and " uuid:ab "
            // gives "ab".
            if (normalized.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("uuid:".Length);
            }

            return normalized.Trim();
        }

        /// <summary>
        /// Predicts manufacturers if not explicitly reported.
        /// </summary>
        private static string? GuessManufacturerFromModel(string? model)
        {
            // Maps the model's leading word to a vendor name for a short fixed list; no match or a
            // blank model gives null.
            if (string.IsNullOrWhiteSpace(model))
            {
                return null;
            }

            // Lowercased invariantly, so the prefix checks match any capitalisation of the model
            // string.
            var lower = model!.ToLowerInvariant();
            if (lower.StartsWith("hp")) return "HP";
            if (lower.StartsWith("samsung")) return "Samsung";
            if (lower.StartsWith("canon")) return "Canon";
            if (lower.StartsWith("epson")) return "Epson";
            if (lower.StartsWith("brother")) return "Brother";
            if (lower.StartsWith("xerox")) return "Xerox";
            return null;
        }

        /// <summary>
        /// Requires an XML-looking response that mentions ScannerCapabilities anywhere in its text.
        /// A firmware error page with an XML content type but no such mention fails.
        /// </summary>
        private static bool IsValidEsclScannerCapabilitiesResponse(HttpResponseMessage response, string content)
        {
            if (!LooksLikeXmlResponse(response, content))
            {
                // A firmware error page or non-XML response does not count as a
                // successfully parsed eSCL capability document.
                return false;
            }

            // Require the ScannerCapabilities structure before treating this as eSCL.
            return content.IndexOf("ScannerCapabilities", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("scan:ScannerCapabilities", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("pwg:ScannerCapabilities", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Classifies a ScannerStatus response: a root in the HP 2011/05/03 eSCL namespace
        /// is NAPS2-compatible, a root in the legacy HP 2011/02/08 namespace is not, and
        /// anything without a pwg:State element or another root is invalid.
        /// </summary>
        private static EsclScannerStatusCompatibility GetEsclScannerStatusCompatibility(HttpResponseMessage response, string content)
        {
            // Classification order matters. A non-XML response, a parse error, a missing root or a
            // missing pwg:State child under the root each give Invalid before the root name is
            // examined. A legacy-namespace root without pwg:State is therefore Invalid, not
            // LegacyHpOnly.
            if (!LooksLikeXmlResponse(response, content))
            {
                return EsclScannerStatusCompatibility.Invalid;
            }

            try
            {
                var document = System.Xml.Linq.XDocument.Parse(content);
                var root = document.Root;
                if (root == null)
                {
                    return EsclScannerStatusCompatibility.Invalid;
                }

                // eSCL ScannerStatus documents carry a pwg:State element; this also rules
                // out firmware error pages that merely happen to be valid XML.
                if (root.Element(PwgNamespace + "State") == null)
                {
                    return EsclScannerStatusCompatibility.Invalid;
                }

                // Root names are compared as full XNames, so the namespace URI must match exactly;
                // the local name is case-sensitive.
                if (root.Name == Naps2CompatibleEsclNamespace + "ScannerStatus")
                {
                    return EsclScannerStatusCompatibility.Naps2Compatible;
                }

                if (root.Name == LegacyHpEsclNamespace + "ScannerStatus")
                {
                    return EsclScannerStatusCompatibility.LegacyHpOnly;
                }

                return EsclScannerStatusCompatibility.Invalid;
            }
            catch (Exception)
            {
                return EsclScannerStatusCompatibility.Invalid;
            }
        }

        private static string DescribeEsclScannerStatusCompatibility(EsclScannerStatusCompatibility compatibility)
        {
            // Maps each classification to the reason text written into the probe log.
            return compatibility switch
            {
                EsclScannerStatusCompatibility.Naps2Compatible => "NAPS2 호환 Status",
                EsclScannerStatusCompatibility.LegacyHpOnly => "구형 HP 2011/02/08 Status 감지, NAPS2 미호환 -> WSD 폴백 대상",
                _ => "NAPS2 호환 Status 형식 아님"
            };
        }

        /// <summary>
        /// Labels the status document's root for the log. An unknown root yields its namespace URI,
        /// which is an empty string for an unqualified root.
        /// </summary>
        private static string DescribeEsclScannerStatusRoot(string content)
        {
            try
            {
                var document = System.Xml.Linq.XDocument.Parse(content, System.Xml.Linq.LoadOptions.None);
                var root = document.Root;
                if (root == null)
                {
                    return "루트 없음";
                }
                if (root.Name == Naps2CompatibleEsclNamespace + "ScannerStatus")
                {
                    return "HP eSCL 2011/05/03";
                }
                if (root.Name == LegacyHpEsclNamespace + "ScannerStatus")
                {
                    return "HP eSCL 2011/02/08";
                }
                return root.Name.NamespaceName;
            }
            catch
            {
                return "루트 파싱 실패";
            }
        }

        private static bool LooksLikeXmlResponse(HttpResponseMessage response, string content)
        {
            // The content type counts when its media type contains "xml" or "soap", such as
            // application/xml or application/soap+xml.
            var mediaType = response.Content?.Headers?.ContentType?.MediaType;
            var contentTypeLooksLikeXml =
                !string.IsNullOrWhiteSpace(mediaType) &&
                (mediaType!.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 mediaType.IndexOf("soap", StringComparison.OrdinalIgnoreCase) >= 0);

            var trimmedContent = content.TrimStart();
            // Any body whose first non-whitespace character is '<' counts, an HTML page included.
            // The content checks that follow are what reject such pages.
            var contentLooksLikeXml = trimmedContent.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
                || trimmedContent.StartsWith("<", StringComparison.Ordinal);

            // Either signal is enough.
            return contentTypeLooksLikeXml || contentLooksLikeXml;
        }

        private static HttpClient CreateDefaultHttpClient()
        {
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true
            };

            // The constructor sets this 5-second timeout again, so it governs injected clients as
            // well.
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(5)
            };

            return client;
        }

        /// <summary>
        /// The status root namespace that ValidateEsclScannerStatusAsync accepts.
        /// </summary>
        private static readonly System.Xml.Linq.XNamespace Naps2CompatibleEsclNamespace =
            System.Xml.Linq.XNamespace.Get("http://schemas.hp.com/imaging/escl/2011/05/03");

        /// <summary>
        /// The older status root namespace, recognised only so the log can name it; it is never
        /// accepted.
        /// </summary>
        private static readonly System.Xml.Linq.XNamespace LegacyHpEsclNamespace =
            System.Xml.Linq.XNamespace.Get("http://schemas.hp.com/imaging/escl/2011/02/08");

        /// <summary>
        /// Namespace of the State element that every accepted status document must have directly
        /// under its root.
        /// </summary>
        private static readonly System.Xml.Linq.XNamespace PwgNamespace =
            System.Xml.Linq.XNamespace.Get("http://www.pwg.org/schemas/2010/12/sm");

        /// <summary>
        /// The standard IPv4 mDNS multicast group; it is joined and used as the query destination.
        /// </summary>
        private static readonly System.Net.IPAddress MdnsMulticastAddress =
            System.Net.IPAddress.Parse("224.0.0.251");

        /// <summary>
        /// Each DNS-SD service type is paired with the URI scheme its candidates get: the "s"
        /// variant maps to https, the other to http.
        /// </summary>
        private static readonly MdnsServiceDefinition[] MdnsServiceDefinitions =
        {
            new MdnsServiceDefinition("_uscans._tcp.local", "https"),
            new MdnsServiceDefinition("_uscan._tcp.local", "http")
        };

        /// <summary>
        /// Unified result payload for target scanner WSD queries.
        /// </summary>
        public class WsdMetadata
        {
            /// <summary>
            /// True once some protocol produced usable data: a validated capabilities document, a
            /// WS-Discovery UUID, or a qualifying config page.
            /// </summary>
            public bool IsAvailable { get; set; }
            /// <summary>
            /// Set when a capabilities document validated, whatever the status outcome.
            /// </summary>
            public bool HasScannerPageResponse { get; set; }
            /// <summary>
            /// True only after both the capabilities and status checks passed.
            /// </summary>
            public bool SupportsEscl { get; set; }
            /// <summary>
            /// True once any capabilities request was started, even one that failed.
            /// </summary>
            public bool EsclValidationAttempted { get; set; }
            /// <summary>
            /// Newline-joined log of every eSCL request, response and verdict.
            /// </summary>
            public string? EsclProbeDebugText { get; set; }


            /// <summary>
            /// Filled from the SerialNumber tag, the same value as ScannerSerial.
            /// </summary>
            public string? HardwareId { get; set; }
            /// <summary>
            /// Set only by the WS-Discovery path, with the urn:uuid: prefix removed.
            /// </summary>
            public string? DeviceUuid { get; set; }
            public string? ScannerSerial { get; set; }
            public string? Manufacturer { get; set; }
            public string? Model { get; set; }
            /// <summary>
            /// Label of the path that produced the data; eSCL labels may chain two sources with
            /// "-&gt;".
            /// </summary>
            public string? DiscoverySource { get; set; }
            public string? DiscoveryProtocol { get; set; }
            /// <summary>
            /// Non-null only when the status check succeeded; it holds the base URI whose status
            /// document validated.
            /// </summary>
            public string? EsclBaseUri { get; set; }
        }

        private sealed class WsDiscoveryProbeMatch
        {
            /// <summary>
            /// Never blank when returned by the extractor. At most one of the two flags is set, and
            /// both false means the strict tier matched.
            /// </summary>
            public string DeviceUuid { get; set; } = string.Empty;
            public bool UsedLegacyFallback { get; set; }
            public bool UsedAddressOnlyFallback { get; set; }
        }

        private sealed class EsclEndpointCandidate
        {
            /// <summary>
            /// Scheme, host, port (omitted when default) and normalized path; deduplication and
            /// comparisons use it case-insensitively.
            /// </summary>
            public string BaseUri { get; set; } = string.Empty;
            public string ScannerCapabilitiesUri { get; set; } = string.Empty;
            public string ScannerStatusUri { get; set; } = string.Empty;
            /// <summary>
            /// Log and result label naming how this candidate was produced.
            /// </summary>
            public string DiscoverySource { get; set; } = string.Empty;
            /// <summary>
            /// Always "http" or "https" after creation.
            /// </summary>
            public string Scheme { get; set; } = string.Empty;
            public string Host { get; set; } = string.Empty;
            public int Port { get; set; }
            /// <summary>
            /// Always starts with '/' and has no trailing slash; "/eSCL" is the fallback.
            /// </summary>
            public string ResourcePath { get; set; } = "/eSCL";
        }

        private sealed class MdnsServiceDefinition
        {
            /// <summary>
            /// Pairs a DNS-SD service type with the scheme used for its endpoints.
            /// </summary>
            public MdnsServiceDefinition(string serviceType, string scheme)
            {
                ServiceType = serviceType;
                Scheme = scheme;
            }

            public string ServiceType { get; }
            public string Scheme { get; }
        }

        private sealed class MdnsResourceRecord
        {
            /// <summary>
            /// The whole DNS message, shared by every record parsed from it, so compressed names in
            /// the data can still be resolved.
            /// </summary>
            public byte[] Message { get; set; } = Array.Empty<byte>();
            public string Name { get; set; } = string.Empty;
            public ushort Type { get; set; }
            public ushort RecordClass { get; set; }
            /// <summary>
            /// DataOffset and DataLength locate this record's data inside Message.
            /// </summary>
            public int DataOffset { get; set; }
            public int DataLength { get; set; }
        }

        /// <summary>
        /// Outcome of classifying a ScannerStatus document; only Naps2Compatible makes the status
        /// check pass.
        /// </summary>
        private enum EsclScannerStatusCompatibility
        {
            Invalid,
            Naps2Compatible,
            LegacyHpOnly
        }

        private enum VendorGroup
        {
            /// <summary>
            /// Unknown means no hint text at all, Other means hints with no matching vendor token,
            /// and HpOrSamsung means a vendor token matched.
            /// </summary>
            Unknown,
            Other,
            HpOrSamsung
        }
    }
}
