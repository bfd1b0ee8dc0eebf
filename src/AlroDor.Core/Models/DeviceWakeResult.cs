/*
 * Outcome of one wake attempt: address, success, optional diagnostic text and a list of attempts.
 */
using System.Collections.Generic;

namespace AlroDor.Core.Models;

public class DeviceWakeResult
{
    public string IpAddress { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? DiagnosticMessage { get; set; }
    public List<string> Attempts { get; } = new();
}
