/*
 * Cleans printer serial strings and judges whether they look real. Normalization trims and strips
 * non-alphanumeric runs at both ends; reliability then rejects listed placeholders, results under
 * four characters and a single repeated character. NormalizeReliableSerialNumber combines both
 * steps and returns null for anything rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlroDor.Core.Services;

public static class PrinterSerialNumberHelper
{
    private static readonly HashSet<string> UnreliableSerials = new(StringComparer.OrdinalIgnoreCase)
    {
        "00000000",
        "11111111",
        "XXXXXXXX",
        "UNKNOWN",
        "N/A",
        "-",
        "",
        "0",
        "1",
        "123456",
        "000000"
    };

    private static readonly Regex LeadingOrTrailingNonAlphanumericRegex =
        new("(^[^A-Za-z0-9]+)|([^A-Za-z0-9]+$)", RegexOptions.Compiled);

    public static string? NormalizeSerialNumber(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return null;
        }

        // Only the ends are stripped, so " -AB12.34- " becomes "AB12.34" with the inner dot kept.
        var normalized = LeadingOrTrailingNonAlphanumericRegex
            .Replace(serial.Trim(), string.Empty)
            .Trim();

        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    public static bool IsReliableSerialNumber(string? serial)
    {
        var normalized = NormalizeSerialNumber(serial);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var serialUpper = normalized.ToUpperInvariant();
        // Placeholders are matched after normalization, so "--N/A--" becomes "N/A" and is
        // rejected.
        if (UnreliableSerials.Contains(serialUpper))
        {
            return false;
        }

        if (serialUpper.Length < 4)
        {
            return false;
        }

        // "7777777" and "AAAA" fail here while "AAAB" passes.
        return !serialUpper.All(c => c == serialUpper[0]);
    }

    public static string? NormalizeReliableSerialNumber(string? serial)
    {
        var normalized = NormalizeSerialNumber(serial);
        return IsReliableSerialNumber(normalized) ? normalized : null;
    }
}
