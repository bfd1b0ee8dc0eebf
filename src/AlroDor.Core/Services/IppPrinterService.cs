/*
 * Finds a printer's IPP capabilities from its IP address by trying a fixed list of port, path and
 * scheme combinations in order. Each probe gets one second, and the whole search gets three
 * seconds. The first endpoint that answers a Get-Printer-Attributes request is parsed into an
 * IppPrinterCapabilities. Its attributes from all response sections are flattened, and the color,
 * duplex, manual-feed, media, quality and laser-or-inkjet flags come from substring tests. A probe
 * that throws or times out counts as no answer and the next endpoint is tried. If nothing answers,
 * a default object with IsAvailable false is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SharpIpp;
using SharpIpp.Models;
using SharpIpp.Protocol.Models;

namespace AlroDor.Core.Services
{
    public class IppPrinterService
    {
        /// <summary>
        /// Limit for a single endpoint probe. Within the 3-second overall budget, only about three
        /// probes that hang for the full second fit, while probes that fail at once leave room for
        /// more of the list.
        /// </summary>
        private static readonly TimeSpan IppTimeout = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Order matters because the first endpoint that answers wins, so all ipps entries are
        /// tried before any plain ipp entry.
        /// </summary>
        private static readonly (int Port, string Path, bool UseTls)[] IppEndpoints = new[]
        {
            // Prefer secure-first discovery to reduce noise and improve reliability.
            (631, "/ipp/print", true),
            (631, "/ipp", true),
            (443, "/ipp/print", true),
            (443, "/ipp", true),

            // Keep a small plaintext tail for devices that still expose it.
            (631, "/ipp/print", false),
            (631, "/ipp", false),
            (631, "/", false),
            (80, "/ipp/print", false),
            (80, "/ipp", false),
            (8080, "/ipp/print", false)
        };
        /// <summary>
        /// Shared by every plaintext probe instead of being created per request.
        /// </summary>
        private static readonly HttpClient DefaultHttpClient = new HttpClient();
        private static readonly HttpClient TlsHttpClient = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true
        });

        /// <summary>
        /// Never returns null. A canceled caller token or an exhausted budget ends the loop and
        /// yields an unavailable result instead of throwing, because every probe's exceptions are
        /// swallowed.
        /// </summary>
        public virtual async Task<IppPrinterCapabilities> GetPrinterCapabilitiesAsync(string printerIp, CancellationToken cancellationToken = default)
        {
            using var overallTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Keep total discovery time bounded.
            overallTimeout.CancelAfter(TimeSpan.FromSeconds(3));

            foreach (var endpoint in IppEndpoints)
            {
                // Checked between probes so that an expired budget stops the search instead of
                // starting a request that would be canceled at once.
                if (overallTimeout.Token.IsCancellationRequested)
                {
                    break;
                }

                var caps = await TryGetCapabilitiesWithTimeoutAsync(printerIp, endpoint.Port, endpoint.Path, overallTimeout.Token, endpoint.UseTls);
                // A non-null result from TryGetCapabilitiesAsync always has IsAvailable true, so
                // in practice this checks whether the endpoint answered at all.
                if (caps?.IsAvailable == true)
                {
                    return caps;
                }
            }

            return new IppPrinterCapabilities();
        }

        /// <summary>
        /// The linked token fires at whichever comes first, one second or the overall budget. The
        /// bare catch turns timeouts, connection or TLS failures and parsing errors alike into
        /// null, meaning this endpoint should be skipped.
        /// </summary>
        private async Task<IppPrinterCapabilities?> TryGetCapabilitiesWithTimeoutAsync(string ip, int port, string path, CancellationToken cancellationToken, bool useTls)
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(IppTimeout);

                return await TryGetCapabilitiesAsync(ip, port, path, timeoutCts.Token, useTls);
            }
            catch
            {
                return null;
            }
        }

        private async Task<IppPrinterCapabilities?> TryGetCapabilitiesAsync(string ip, int port, string path, CancellationToken cancellationToken, bool useTls)
        {
            var scheme = useTls ? "ipps" : "ipp";
            var uri = new Uri($"{scheme}://{ip}:{port}{path}");
            using var client = useTls
                ? new SharpIppClient(TlsHttpClient)
                : new SharpIppClient(DefaultHttpClient);

            // Asks for "all" together with the specific attributes read below.
            var request = new GetPrinterAttributesRequest
            {
                PrinterUri = uri,
                RequestedAttributes = new[]
                {
                    "all", "marker-names", "marker-colors",
                    "print-color-mode-supported", "color-supported",
                    "sides-supported", "media-source-supported",
                    "printer-device-id", "finishings-supported",
                    "output-bin-supported", "printer-make-and-model",
                    "media-supported", "print-quality-supported",
                    "marker-types"
                }
            };

            var response = await client.GetPrinterAttributesAsync(request, cancellationToken);
            if (response == null)
            {
                return null;
            }

            // Marked available as soon as any response arrives, even if none of the attributes
            // below are present.
            var caps = new IppPrinterCapabilities
            {
                IsAvailable = true
            };

            // Attributes from every group are merged into one list, so later lookups by name
            // search across all groups.
            var allAttributes = response.Sections.SelectMany(s => s.Attributes).ToList();

            caps.ModelName = GetAttributeValue<string>(allAttributes, "printer-make-and-model");

            // The device ID can only turn color and duplex on. Later checks may add to color,
            // while sides-supported may still overwrite duplex.
            var deviceId = GetAttributeValue<string>(allAttributes, "printer-device-id");
            if (!string.IsNullOrEmpty(deviceId))
            {
                if (deviceId.Contains("COLOR", System.StringComparison.OrdinalIgnoreCase))
                {
                    caps.SupportsColor = true;
                }
                if (deviceId.Contains("DUPLEX", System.StringComparison.OrdinalIgnoreCase))
                {
                    caps.SupportsDuplex = true;
                }

            }

            // The result is ORed, so a missing or false color-supported keeps any earlier evidence
            // of color.
            caps.SupportsColor |= GetAttributeValue<bool>(allAttributes, "color-supported");

            var colorModes = GetAttributeValues<string>(allAttributes, "print-color-mode-supported");
            if (colorModes.Any(m => m != null && m.Contains("color", System.StringComparison.OrdinalIgnoreCase)))
            {
                caps.SupportsColor = true;
            }

            var markerNames = GetAttributeValues<string>(allAttributes, "marker-names");
            // Any marker named cyan, magenta or yellow is taken as proof of color printing.
            if (markerNames.Any(n => n != null && (n.Contains("cyan", System.StringComparison.OrdinalIgnoreCase) || n.Contains("magenta", System.StringComparison.OrdinalIgnoreCase) || n.Contains("yellow", System.StringComparison.OrdinalIgnoreCase))))
            {
                caps.SupportsColor = true;
            }

            var sides = GetAttributeValues<string>(allAttributes, "sides-supported");
            if (sides.Any())
            {
                // Unlike color, duplex is overwritten here. A device ID containing DUPLEX combined
                // with a sides list holding only "one-sided" ends up false.
                caps.SupportsDuplex = sides.Any(s =>
                    (s != null && s.Contains("two-sided", System.StringComparison.OrdinalIgnoreCase)) ||
                    (s != null && s.Contains("duplex", System.StringComparison.OrdinalIgnoreCase)));
            }

            var trays = GetAttributeValues<string>(allAttributes, "media-source-supported");
            // The tray list is always replaced, so it is empty when the attribute is absent.
            // Manual feed is decided only when at least one tray is listed.
            caps.SupportedTrays = trays.Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (trays.Any())
            {
                caps.SupportsManualFeed = trays.Any(s =>
                {
                    if (string.IsNullOrEmpty(s)) return false;
                    var lower = s.ToLowerInvariant();
                    // Exclude standard auto trays
                    if (lower == "tray-1" || lower == "tray1" || lower == "auto" || lower == "autoselect") return false;

                    return lower.Contains("rear") || 
                           lower.Contains("manual") || 
                           lower.Contains("bypass") || 
                           lower.Contains("mp-tray") || 
                           lower.Contains("mptray") || 
                           lower.Contains("multipurpose") ||
                           lower.Contains("top") || 
                           lower.Contains("envelope") || 
                           lower.Contains("large") ||
                           lower.Contains("tray-2") || 
                           lower.Contains("tray-3") || 
                           lower.Contains("tray-4");
                });
            }

            var media = GetAttributeValues<string>(allAttributes, "media-supported");
            caps.SupportedMediaSizes = media.Where(s => !string.IsNullOrEmpty(s)).ToList();
            // SupportsA4 starts true, so it stays true when media-supported is absent. It becomes
            // false only when a media list exists and no entry contains a4, letter or 210x297.
            if (media.Any())
            {
                caps.SupportsA3 = media.Any(m => {
                    if (string.IsNullOrEmpty(m)) return false;
                    var lower = m.ToLowerInvariant();
                    // Tested after lowercasing, so "iso_a3_297x420mm" and "na_ledger_11x17in" both
                    // set SupportsA3.
                    return lower.Contains("a3") || lower.Contains("tabloid") || lower.Contains("297x420") || lower.Contains("ledger") || lower.Contains("11x17");
                });
                caps.SupportsA4 = media.Any(m => {
                    if (string.IsNullOrEmpty(m)) return false;
                    var lower = m.ToLowerInvariant();
                    return lower.Contains("a4") || lower.Contains("letter") || lower.Contains("210x297");
                });
            }

            var qualities = GetAttributeValues<int>(allAttributes, "print-quality-supported");
            if (qualities.Any())
            {
                // Quality values arrive as integers and are compared with the numeric value of
                // PrintQuality.High. If the attribute is absent, the flag stays false.
                caps.SupportsHighQuality = qualities.Contains((int)PrintQuality.High);
            }

            var markerTypes = GetAttributeValues<string>(allAttributes, "marker-types");
            if (markerTypes.Any())
            {
                var normalizedMarkerTypes = markerTypes
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.ToLowerInvariant())
                    .ToList();

                // Toner is checked first, so a device listing both toner and ink is classed as
                // laser (1). If neither appears, PrinterMethod keeps its default of -1.
                if (normalizedMarkerTypes.Any(x => x.Contains("toner")))
                {
                    // Laser
                    caps.PrinterMethod = 1;
                }
                else if (normalizedMarkerTypes.Any(x => x.Contains("ink")))
                {
                    // Inkjet
                    caps.PrinterMethod = 0;
                }
            }

            return caps;
        }

        /// <summary>
        /// Takes the first attribute whose name matches case-insensitively. It returns the value
        /// directly when the type matches, otherwise tries Convert.ChangeType, and falls back to
        /// default (false for bool, null for string) on a missing value or a failed conversion.
        /// </summary>
        private static T? GetAttributeValue<T>(IEnumerable<IppAttribute> attributes, string name)
        {
            var attr = attributes.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (attr?.Value == null) return default;

            if (attr.Value is T t) return t;
            
            try
            {
                return (T)Convert.ChangeType(attr.Value, typeof(T));
            }
            catch
            {
                return default;
            }
        }
        /// <summary>
        /// Collects values from every attribute with the name, because multi-valued attributes may
        /// appear as repeated entries. It expands non-string collections item by item and treats a
        /// string as one value rather than as a sequence of characters.
        /// </summary>
        private static List<T> GetAttributeValues<T>(IEnumerable<IppAttribute> attributes, string name)
        {
            var values = new List<T>();
            var relatedAttrs = attributes.Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var attr in relatedAttrs)
            {
                if (attr?.Value == null) continue;
                if (attr.Value is System.Collections.IEnumerable enumerable and not string)
                {
                    foreach (var item in enumerable)
                    {
                        TryAddConvertedValue(item, values);
                    }
                }
                else
                {
                    TryAddConvertedValue(attr.Value, values);
                }
            }
            return values;
        }

        /// <summary>
        /// Null values and values that Convert.ChangeType cannot convert are dropped without an
        /// error, so the list holds only usable values.
        /// </summary>
        private static void TryAddConvertedValue<T>(object? value, List<T> values)
        {
            if (value == null) return;
            if (value is T t)
            {
                values.Add(t);
                return;
            }

            try
            {
                values.Add((T)Convert.ChangeType(value, typeof(T)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Defaults describe an unreachable printer: IsAvailable false, SupportsA4 true and
        /// PrinterMethod -1. PrinterState and StateReasons are not filled by
        /// TryGetCapabilitiesAsync.
        /// </summary>
        public class IppPrinterCapabilities
        {
            public bool IsAvailable { get; set; }
            public string? ModelName { get; set; }
            public bool SupportsColor { get; set; }
            public bool SupportsDuplex { get; set; }
            public bool SupportsManualFeed { get; set; }
            public string? PrinterState { get; set; }
            public List<string> SupportedTrays { get; set; } = new();
            public List<string> StateReasons { get; set; } = new();
            public List<string> SupportedMediaSizes { get; set; } = new();
            public bool SupportsHighQuality { get; set; }
            public bool SupportsA3 { get; set; }
            public bool SupportsA4 { get; set; } = true;
            public int PrinterMethod { get; set; } = -1; // -1 = unknown/default
        }
    }
}
