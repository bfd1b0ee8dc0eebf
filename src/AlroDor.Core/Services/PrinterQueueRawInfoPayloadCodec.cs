/*
 * Checks that a raw envelope holds capabilities XML plus at least one print ticket, then
 * serializes it to JSON, gzips that into Base64 and hashes the uncompressed JSON.
 * GetCompletenessRank scores envelopes by how many of the three documents they carry, and Encode
 * refuses any envelope that IsValid rejects.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services;

/// <summary>
/// v2 raw payload를 JSON+GZip Base64로 감싸고 SHA-256 hash를 계산합니다.
/// </summary>
public static class PrinterQueueRawInfoPayloadCodec
{
    public static bool IsValid(PrinterQueueRawInfoEnvelope? envelope)
    {
        // Capabilities plus only a user ticket is valid; capabilities alone, or tickets without
        // capabilities, are not.
        return envelope?.Raw != null &&
            !string.IsNullOrEmpty(envelope.Raw.PrintCapabilitiesXml) &&
            (!string.IsNullOrEmpty(envelope.Raw.DefaultPrintTicketXml) ||
             !string.IsNullOrEmpty(envelope.Raw.UserPrintTicketXml));
    }

    /// <summary>
    /// Counts the non-empty documents, from 0 to 3: a full envelope ranks 3, capabilities alone
    /// ranks 1, and a null envelope or Raw ranks 0.
    /// </summary>
    public static int GetCompletenessRank(PrinterQueueRawInfoEnvelope? envelope)
    {
        if (envelope?.Raw == null)
        {
            return 0;
        }

        var rank = 0;
        if (!string.IsNullOrEmpty(envelope.Raw.PrintCapabilitiesXml))
        {
            rank++;
        }

        if (!string.IsNullOrEmpty(envelope.Raw.DefaultPrintTicketXml))
        {
            rank++;
        }

        if (!string.IsNullOrEmpty(envelope.Raw.UserPrintTicketXml))
        {
            rank++;
        }

        return rank;
    }

    public static PrinterQueueRawInfoEncodedPayload Encode(PrinterQueueRawInfoEnvelope envelope, CancellationToken cancellationToken = default)
    {
        if (!IsValid(envelope))
        {
            throw new ArgumentException("유효한 raw 원본 문서 조합이 필요합니다.", nameof(envelope));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var rawBytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
        if (rawBytes.Length > 16 * 1024 * 1024)
        {
            throw new InvalidDataException("raw payload가 허용 크기를 초과했습니다.");
        }

        byte[] compressed;
        using (var output = new MemoryStream())
        {
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            {
                // Feeds the compressor in 80 KiB chunks so cancellation is checked between them;
                // 200 KiB goes in as 80, 80 and 40 KiB.
                for (var offset = 0; offset < rawBytes.Length; offset += 80 * 1024)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var count = Math.Min(80 * 1024, rawBytes.Length - offset);
                    gzip.Write(rawBytes, offset, count);
                }
            }

            // The gzip stream has been disposed by now, which flushes its final block and trailer
            // into output; reading output earlier would give a truncated archive.
            compressed = output.ToArray();
        }

        return new PrinterQueueRawInfoEncodedPayload
        {
            CompressedPayloadBase64 = Convert.ToBase64String(compressed),
            PayloadHash = ComputeSha256Hex(rawBytes),
            RawSizeBytes = rawBytes.Length,
            CompressedSizeBytes = compressed.Length
        };
    }

    public static string? ComputeDocumentHash(string? value)
    {
        // Null or empty text gives null instead of the hash of zero bytes.
        return string.IsNullOrEmpty(value) ? null : ComputeSha256Hex(Encoding.UTF8.GetBytes(value));
    }

    public static string ComputeSha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        var builder = new StringBuilder(hash.Length * 2);
        foreach (var value in hash)
        {
            // Two lowercase hex characters per byte, so a SHA-256 result is always 64 characters.
            builder.Append(value.ToString("x2"));
        }

        return builder.ToString();
    }
}
