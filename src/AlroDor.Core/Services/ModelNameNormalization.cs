/*
 * Turns a Windows printer hardware ID into a plain model name. It drops one enumerator prefix,
 * strips leading manufacturer names, removes a trailing hex checksum, and turns underscore
 * separators into spaces. Empty results and any exception give null.
 */
using System;
using System.Text.RegularExpressions;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    internal static class ModelNameNormalizationCompat
    {
        public static string? ParseHardwareIdToModelOrNull(string? hardwareId)
        {
            if (string.IsNullOrEmpty(hardwareId)) return null;
            try
            {
                var text = hardwareId!;
                // Only the first matching prefix is removed, because the loop breaks after it.
                foreach (var prefix in new[] { @"USBPRINT\", @"WSDPRINT\", @"LPTENUM\", @"MF\" })
                {
                    if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        text = text.Substring(prefix.Length);
                        break;
                    }
                }

                // The replace that follows removes a trailing "_XXXX" only when one of the four
                // characters is a letter A-F, so "_2A1F" is dropped while "_1234" stays.
                var modelPart = CleanManufacturerPrefix(text);
                // 끝의 4자리 16진수 체크섬만 제거 (모델 번호는 유지)
                modelPart = Regex.Replace(modelPart, "_(?=[0-9]*[A-F])[0-9A-F]{4}$", "", RegexOptions.IgnoreCase);
                modelPart = NormalizeUnderscores(modelPart);
                modelPart = modelPart.Trim();
                return string.IsNullOrEmpty(modelPart) ? null : modelPart;
            }
            catch { return null; }
        }

        public static string ParseHardwareIdToModelOrEmpty(string? hardwareId)
        {
            return ParseHardwareIdToModelOrNull(hardwareId) ?? string.Empty;
        }

        /// <summary>
        /// Repeats until no known manufacturer name leads the string, trimming separators after
        /// each removal. For example, "Samsung_M2020" becomes "M2020", and the Samsung rule below
        /// then turns it into "SL-M2020".
        /// </summary>
        public static string CleanManufacturerPrefix(string modelPart)
        {
            var result = modelPart;
            bool changed;
            do
            {
                changed = false;
                if (result.StartsWith("Canon", StringComparison.OrdinalIgnoreCase)) { result = result.Substring(5); changed = true; }
                else if (result.StartsWith("HP", StringComparison.OrdinalIgnoreCase)) { result = result.Substring(2); changed = true; }
                else if (result.StartsWith("Samsung", StringComparison.OrdinalIgnoreCase)) { result = result.Substring(7); changed = true; }
                else if (result.StartsWith("Kyocera", StringComparison.OrdinalIgnoreCase)) { result = result.Substring(7); changed = true; }
                else if (result.StartsWith("Brother", StringComparison.OrdinalIgnoreCase)) { result = result.Substring(7); changed = true; }
                else if (result.StartsWith("Epson", StringComparison.OrdinalIgnoreCase)) { result = result.Substring(5); changed = true; }
                
                if (changed) result = result.TrimStart('_', '-', ' ');
            } while (changed);

            // This checks the input rather than the result, so a Samsung name anywhere in the
            // original still triggers the prefix. The letter-digit test is case-sensitive, so a
            // lowercase first letter gets no prefix.
            if (modelPart.IndexOf("Samsung", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!result.StartsWith("SL-", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(result, @"^[A-Z][0-9]"))
                {
                    result = "SL-" + result;
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces "&amp;" with a space, then an underscore between a run of letters or hyphens
        /// and an uppercase letter or digit. For example, "LaserJet_M402" becomes "LaserJet M402",
        /// while "M402_dn" is left unchanged.
        /// </summary>
        public static string NormalizeUnderscores(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var result = text.Replace("&", " ");
            return Regex.Replace(result, @"([A-Za-z\-]+)_([A-Z0-9])", "$1 $2");
        }
    }
}
