/*
 * Turns a sequence of items into tab-separated text with one line per item, holding OID, value,
 * raw value and SNMP version in that order; each field is pulled out by a caller-supplied selector
 * and sanitized.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AlroDor.Core.Services;

public static class PrinterOidRegistrationTextFormatter
{
    public static string Build<T>(
        IEnumerable<T> items,
        Func<T, string?> oidSelector,
        Func<T, string?> valueSelector,
        Func<T, string?> rawValueSelector,
        Func<T, string?> snmpVersionSelector)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        var builder = new StringBuilder();
        foreach (var item in items)
        {
            var oid = Sanitize(oidSelector(item)?.Trim());
            var value = Sanitize(valueSelector(item));
            var rawValue = Sanitize(rawValueSelector(item));
            var snmpVersion = Sanitize(snmpVersionSelector(item));
            builder.AppendLine($"{oid}\t{value}\t{rawValue}\t{snmpVersion}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// A null field becomes empty, tabs become spaces and CR/LF are dropped, so a field can never
    /// split its line or add a column; for example "a\tb\r\n" yields "a b". Only the OID is also
    /// trimmed, in Build.
    /// </summary>
    private static string Sanitize(string? value) =>
        (value ?? string.Empty).Replace("\t", " ").Replace("\r", string.Empty).Replace("\n", string.Empty);
}
