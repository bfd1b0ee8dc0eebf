using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Utility class for driver analysis, INF parsing, and model name normalization.
    /// </summary>
    public class DriverHelper
    {
        // GUID for Printer class devices
        private const string PRINTER_CLASS_GUID = "4d36e979-e325-11ce-bfc1-08002be10318";
        // GUID for Scanner/Imaging devices
        private const string SCANNER_CLASS_GUID = "6bdd1fc6-810f-11d0-bec7-08002be2092f";

        /// <summary>
        /// Builds the download URL of a driver package from the manufacturer and model names.
        /// </summary>
        public static string BuildDriverDownloadUrl(string baseUrl, string manufacturer, string model)
        {
            // e.g. "Fuji Xerox+"
            string encodedManufacturer = manufacturer.Trim().Replace(" ", "_");
            // e.g. "A12344+2c"
            string encodedModel = model.Trim().Replace(" ", "_");

            // e.g. baseUrl + "Fuji_Xerox+/A12344+2c.zip"
            return baseUrl + encodedManufacturer + "/" + encodedModel + ".zip";
        }


        /// <summary>
        /// Gets information about the driver from an INF file using native parser.
        /// </summary>
        public static (bool isPrinterDriver, string className, string classGuid) ValidateInfFile(string infFilePath)
        {
            try
            {
                using var parser = new NativeInfParser(infFilePath);
                var (className, classGuid) = parser.GetClassInfo();
                
                // Check Class GUID first (most reliable)
                bool isPrinterDriver = false;
                if (!string.IsNullOrEmpty(classGuid))
                {
                    isPrinterDriver = classGuid.Equals(PRINTER_CLASS_GUID, StringComparison.OrdinalIgnoreCase) ||
                                      classGuid.Equals(SCANNER_CLASS_GUID, StringComparison.OrdinalIgnoreCase);
                }

                // Fallback to Class Name if GUID didn't match or was missing
                if (!isPrinterDriver && !string.IsNullOrEmpty(className))
                {
                    isPrinterDriver = className.Equals("Printer", StringComparison.OrdinalIgnoreCase) ||
                                      className.Equals("Printers", StringComparison.OrdinalIgnoreCase) ||
                                      className.Equals("Image", StringComparison.OrdinalIgnoreCase);
                }

                return (isPrinterDriver, className, classGuid);
            }
            catch (Exception)
            {
                return (false, null, null);
            }
        }

        /// <summary>
        /// Reorders an array of INF file absolute paths found in the same driver directory tree.
        /// Places architecture-specific directories (x64, x86, amd64, i386, etc.) at the top based on the OS bitness.
        /// </summary>
        public static string[] SortInfFilesByArchitecture(string[] infFiles)
        {
            if (infFiles.Length <= 1) return infFiles;

            bool is64BitOS = Environment.Is64BitOperatingSystem;

            List<string> sortedFiles = new List<string>();
            List<string> remainingFiles = new List<string>(infFiles);

            if (is64BitOS)
            {
                // First priority: x64 directories
                var x64Files = remainingFiles.Where(f => f.AsSpan().Contains("x64".AsSpan(), StringComparison.OrdinalIgnoreCase)).ToList();
                // Second priority: amd64 directories (Microsoft often uses amd64 instead of x64)
                var amd64Files = remainingFiles.Where(f => f.AsSpan().Contains("amd64".AsSpan(), StringComparison.OrdinalIgnoreCase) && !f.AsSpan().Contains("x64".AsSpan(), StringComparison.OrdinalIgnoreCase)).ToList();

                sortedFiles.AddRange(x64Files);
                sortedFiles.AddRange(amd64Files);
                remainingFiles.RemoveAll(f => x64Files.Contains(f) || amd64Files.Contains(f));
            }
            else
            {
                // First priority: x86 directories
                var x86Files = remainingFiles.Where(f => f.AsSpan().Contains("x86".AsSpan(), StringComparison.OrdinalIgnoreCase)).ToList();
                // Second priority: i386 directories
                var i386Files = remainingFiles.Where(f => f.AsSpan().Contains("i386".AsSpan(), StringComparison.OrdinalIgnoreCase) && !f.AsSpan().Contains("x86".AsSpan(), StringComparison.OrdinalIgnoreCase)).ToList();

                sortedFiles.AddRange(x86Files);
                sortedFiles.AddRange(i386Files);
                remainingFiles.RemoveAll(f => x86Files.Contains(f) || i386Files.Contains(f));
            }

            // Add the rest (universal or mismatched architectures)
            sortedFiles.AddRange(remainingFiles);

            return sortedFiles.ToArray();
        }

        /// <summary>
        /// Parses all supported model names and evaluated pnp-id entries from an INF file
        /// using the robust native C# INF parser.
        /// </summary>
        public static List<DriverInfo> GetAllDriverModelsFromInf(string infFilePath)
        {
            try
            {
                using var parser = new NativeInfParser(infFilePath);
                return parser.GetAllModels(infFilePath);
            }
            catch (Exception)
            {
                return new List<DriverInfo>();
            }
        }

        private static string ExtractHardwareId(string rightSideOfEquals)
        {
            if (string.IsNullOrEmpty(rightSideOfEquals)) return null;

            string[] parts = rightSideOfEquals.Split(',');
            if (parts.Length < 2) return null;

            string candidate = parts[1].Trim();
            if (candidate.AsSpan().Contains("USBPRINT\\".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                candidate.AsSpan().Contains("WSDPRINT\\".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                candidate.AsSpan().Contains("LPTENUM\\".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                candidate.AsSpan().Contains("MF\\".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                candidate.AsSpan().Contains("VID_".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }

            return null;
        }

        private static string ParseHardwareIdToModel(string hardwareId)
        {
            return ModelNameNormalizationCompat.ParseHardwareIdToModelOrNull(hardwareId);
        }

        private static string CleanManufacturerPrefix(string modelPart)
        {
            return ModelNameNormalizationCompat.CleanManufacturerPrefix(modelPart);
        }

        private static string NormalizeUnderscores(string text)
        {
            return ModelNameNormalizationCompat.NormalizeUnderscores(text);
        }

        private static Dictionary<string, string> ParseStringsSection(string[] lines)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool inStringsSection = false;

            foreach (var lineRaw in lines)
            {
                string clean = lineRaw.Trim();
                if (clean.Contains(";"))
                    clean = clean.Substring(0, clean.IndexOf(';')).Trim();

                if (string.IsNullOrEmpty(clean)) continue;

                if (clean.StartsWith("[Strings", StringComparison.OrdinalIgnoreCase) && clean.EndsWith("]"))
                {
                    inStringsSection = true;
                    continue;
                }
                if (clean.StartsWith("[") && clean.EndsWith("]"))
                {
                    if (inStringsSection)
                        inStringsSection = false; // Left the Strings section completely
                    continue;
                }

                if (inStringsSection && clean.Contains("="))
                {
                    var parts = clean.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        string k = parts[0].Trim();
                        string v = parts[1].Trim().Trim('"');
                        if (!string.IsNullOrEmpty(k) && !string.IsNullOrEmpty(v) && !dict.ContainsKey(k))
                        {
                            dict[k] = v;
                        }
                    }
                }
            }
            return dict;
        }

        private static string ReplaceVariables(string text, Dictionary<string, string> variables)
        {
            if (string.IsNullOrEmpty(text) || !text.Contains("%"))
                return text;

            string result = text;
            var matches = Regex.Matches(text, @"%([^%]+)%");
            foreach (Match m in matches)
            {
                string key = m.Groups[1].Value;
                if (variables.TryGetValue(key, out string val))
                {
                    result = result.Replace(m.Value, val);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the exact or highly matching DriverInfo from a list based on SNMP model.
        /// </summary>
        public static DriverInfo FindBestDriverInfo(string snmpModel, List<DriverInfo> driverInfos)
        {
            if (string.IsNullOrWhiteSpace(snmpModel) || driverInfos == null || driverInfos.Count == 0)
                return null;

            // 1. Exact full name match
            var exactMatch = driverInfos.FirstOrDefault(di =>
                snmpModel.Equals(di.DisplayModelName, StringComparison.OrdinalIgnoreCase));
            if (exactMatch != null)
                return exactMatch;

            // 2. Exact match ignoring Manufacturer prefix
            string snmpWithoutMfr = RemoveManufacturer(snmpModel);
            var strippedMatch = driverInfos.FirstOrDefault(di =>
                snmpWithoutMfr.Equals(RemoveManufacturer(di.DisplayModelName), StringComparison.OrdinalIgnoreCase));
            if (strippedMatch != null)
                return strippedMatch;

            // 3. Fuzzy match for driver variations
            var inputNames = driverInfos.Select(di => di.DisplayModelName).ToList();
            string bestName = FindBestStringMatch(snmpModel, inputNames);

            if (bestName != null)
            {
                var bestInf = driverInfos.FirstOrDefault(di => di.DisplayModelName == bestName);
                if (bestInf != null)
                {
                    return bestInf;
                }
            }

            return null;
        }

        /// <summary>
        /// Fuzzy match for driver name variations. Returns best matching candidate or null.
        /// </summary>
        public static string FindBestStringMatch(string targetModel, IEnumerable<string> candidates)
        {
            if (string.IsNullOrWhiteSpace(targetModel) || candidates == null || !candidates.Any())
                return null;

            // 1. Exact full match
            var exactMatch = candidates.FirstOrDefault(c => targetModel.Equals(c, StringComparison.OrdinalIgnoreCase));
            if (exactMatch != null) return exactMatch;

            // 2. Exact full match without manufacturer prefix
            string targetWithoutMfr = RemoveManufacturer(targetModel);
            var exactStripMatch = candidates.FirstOrDefault(c => targetWithoutMfr.Equals(RemoveManufacturer(c), StringComparison.OrdinalIgnoreCase));
            if (exactStripMatch != null) return exactStripMatch;

            // 3. Word token match: Check candidates containing all significant words of the target
            // Strip noise to focus on core model tokens
            string noisePattern = @"\b(multifunction|multifunctional|mfp|aio|all-in-one|for|with|series|driver|pcl6?|mono|color|laser|inkjet|printer)\b";

            // Extract significant tokens (length > 1 or digits)
            var targetTokens = Regex.Replace(NormalizeModelName(targetModel), noisePattern, " ", RegexOptions.IgnoreCase)
                                    .Split(new[] { ' ', '-', '_', '.', '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Where(t => t.Length >= 2 || char.IsDigit(t[0])) // Keep single-digit tokens like "5"
                                    .Take(5)
                                    .ToList();

            if (targetTokens.Count == 0)
            {
                // Fallback: Just use the first 4 normalized words
                targetTokens = NormalizeModelName(targetModel).Split(new[] { ' ', '-', '_', '.', '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                                .Take(4)
                                .ToList();
            }

            if (targetTokens.Count == 0) return null;

            List<(string candidate, double score, bool isNumberMatch)> scores = new List<(string candidate, double score, bool isNumberMatch)>();

            foreach (var candidate in candidates)
            {
                string cleanCand = Regex.Replace(NormalizeModelName(candidate), noisePattern, " ", RegexOptions.IgnoreCase);
                int matchCount = 0;
                bool hasNumberTokenMatch = false;

                foreach (var token in targetTokens)
                {
                    // Direct token match
                    if (cleanCand.AsSpan().Contains(token.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        matchCount++;
                    }
                    else
                    {
                        // Normalized digit pattern match (e.g. "2055" matches "2056" because we match 205x)
                        var matchNum = Regex.Match(token, @"\d{3,}");
                        if (matchNum.Success)
                        {
                            string digits = matchNum.Value;
                            foreach (Match mCand in Regex.Matches(cleanCand, @"\d{3,}"))
                            {
                                string dCand = mCand.Value;
                                if (digits.Length == dCand.Length && digits.Substring(0, digits.Length - 1) == dCand.Substring(0, dCand.Length - 1))
                                {
                                    hasNumberTokenMatch = true;
                                    matchCount++;
                                    break;
                                }
                            }
                        }
                    }
                }

                double score = (double)matchCount / targetTokens.Count;
                if (hasNumberTokenMatch) score += 0.2; // Strong boost

                if (score >= 0.7)
                {
                    scores.Add((candidate, score, hasNumberTokenMatch));
                }
            }

            // Return highest scoring candidate
            // If scores are equal, favor a number match, then the candidate closest in length to the target
            var best = scores.OrderByDescending(m => m.score)
                             .ThenByDescending(m => m.isNumberMatch)
                             .ThenBy(m => Math.Abs(m.candidate.Length - targetModel.Length))
                             .FirstOrDefault();

            return best.candidate;
        }

        /// <summary>
        /// Removes common manufacturer prefixes from printer model strings, returning the model name body.
        /// </summary>
        public static string RemoveManufacturer(string model)
        {
            if (string.IsNullOrEmpty(model)) return string.Empty;
            string input = model.Trim();

            string[] upperManufacturers = { "HP ", "Samsung ", "Canon ", "Epson ", "Brother ", "Lexmark ", "Xerox " };
            foreach (var mfr in upperManufacturers)
            {
                if (input.StartsWith(mfr, StringComparison.OrdinalIgnoreCase))
                    return input.Substring(mfr.Length).Trim();
            }

            return input;
        }

        /// <summary>
        /// Normalizes a printer model name by lowercasing and stripping common manufacturer prefixes and suffixes.
        /// </summary>
        public static string NormalizeModelName(string model)
        {
            if (string.IsNullOrEmpty(model)) return string.Empty;
            return NormalizeModelNamePreservingCase(model).ToLowerInvariant();
        }

        /// <summary>
        /// Normalizes a printer model name by stripping manufacturer prefixes and suffixes while preserving display case.
        /// Whitespace is collapsed.
        /// </summary>
        public static string NormalizeModelNamePreservingCase(string model)
        {
            if (string.IsNullOrEmpty(model)) return string.Empty;

            string input = model.Trim();

            // Remove common manufacturer prefixes (case-insensitive)
            string[] manufacturers = { "hp", "samsung", "canon", "epson", "brother", "lexmark", "xerox", "sindoh", "kyocera", "ricoh", "sharp", "toshiba", "fuji xerox" };
            foreach (var mfr in manufacturers)
            {
                if (input.StartsWith(mfr, StringComparison.OrdinalIgnoreCase))
                {
                    string afterMfr = input.Substring(mfr.Length);
                    if (afterMfr.StartsWith(" ") || afterMfr.StartsWith("_") || afterMfr.StartsWith("-"))
                    {
                        input = afterMfr.Substring(1).Trim();
                        break; // Only remove one match
                    }
                    else if (string.IsNullOrWhiteSpace(afterMfr))
                    {
                        input = "";
                        break;
                    }
                }
            }

            // Find and remove "Series" followed by everything after it
            int seriesIndex = input.IndexOf("series", StringComparison.OrdinalIgnoreCase);
            if (seriesIndex != -1)
            {
                input = input.Substring(0, seriesIndex).Trim();
            }

            // Remove version numbers (e.g. v6.6.1.1, 1.2.3.4, v2.5, 1.0.0)
            input = Regex.Replace(input, @"\b[v]?\s*\d+(\s*[._]\s*\d+)+\b", " ", RegexOptions.IgnoreCase);

            // Find first underscore and check if it's a version/architecture signifier
            int firstUnderscore = input.IndexOf("_");
            if (firstUnderscore != -1)
            {
                string afterUnderscore = input.Substring(firstUnderscore + 1);
                if (Regex.IsMatch(afterUnderscore, @"^(v?\d|x86|x64|amd64|arm64|bin|inf|tmp|bak|old|copy|[\w\d]{1,3}$)", RegexOptions.IgnoreCase))
                {
                    input = input.Substring(0, firstUnderscore).Trim();
                }
                else
                {
                    // The underscore is part of the display name (e.g., KX_DRIVER), replace it with a space
                    input = input.Remove(firstUnderscore, 1).Insert(firstUnderscore, " ");
                }
            }

            // Remove parenthesized suffixes immediately following model names
            input = Regex.Replace(input, @"\s*\([^)]*\)\s*", " ");

            // Remove common name suffixes/suffixed technology indicators repeatedly
            string[] suffixes = { " network printer", " pcl6", " pcl 5", " pcl 6", " ps", " postscript", " postscript", " pcl", " usb", " (usb)", " (network)", " wide format", " all-in-one", " kx", " kx driver", " multifunction system", " multifunction printer", " printer", " t" };

            bool removed;
            do
            {
                removed = false;
                foreach (var sfx in suffixes)
                {
                    if (input.EndsWith(sfx, StringComparison.OrdinalIgnoreCase))
                    {
                        input = input.Substring(0, input.Length - sfx.Length).Trim();
                        removed = true;
                    }
                }
            } while (removed);

            // Remove text after semicolon for normalization
            int semicolonIndex = input.IndexOf(";", StringComparison.Ordinal);
            if (semicolonIndex != -1)
            {
                input = input.Substring(0, semicolonIndex).TrimEnd();
            }

            // Final cleanup: replace multiple spaces with a single space
            input = Regex.Replace(input, @"\s+", " ").Trim();

            return input;
        }

        /// <summary>
        /// Finds a matching DriverInfo by its system driver inf name (Primary Inf File).
        /// </summary>
        public static DriverInfo FindDriverInfoByInfName(string dbInfDriverName, List<DriverInfo> driverInfos)
        {
            if (string.IsNullOrWhiteSpace(dbInfDriverName) || driverInfos == null || !driverInfos.Any())
                return null;

            var exactMatch = driverInfos.FirstOrDefault(d =>
                d.SystemDriverName.Equals(dbInfDriverName, StringComparison.OrdinalIgnoreCase));

            if (exactMatch != null)
                return exactMatch;

            return null;
        }
    }
}
