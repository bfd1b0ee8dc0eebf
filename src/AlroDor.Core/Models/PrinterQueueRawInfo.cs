/*
 * Raw print-queue documents (capabilities and default and user print tickets as XML), and the
 * encoded form that carries them compressed in Base64 with a hash and both sizes.
 */
namespace AlroDor.Core.Models;

/// <summary>
/// 프린터 큐의 원본 문서 (v2 raw payload)
/// </summary>
public class PrinterQueueRawInfoEnvelope
{
    public PrinterQueueRawInfoDocuments? Raw { get; set; }
}

public class PrinterQueueRawInfoDocuments
{
    public string? PrintCapabilitiesXml { get; set; }
    public string? DefaultPrintTicketXml { get; set; }
    public string? UserPrintTicketXml { get; set; }
}

public class PrinterQueueRawInfoEncodedPayload
{
    public string CompressedPayloadBase64 { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public int RawSizeBytes { get; set; }
    public int CompressedSizeBytes { get; set; }
}
