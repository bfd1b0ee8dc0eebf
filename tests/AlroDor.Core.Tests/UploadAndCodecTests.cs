/*
 * Tests pure static helpers that need no network or files. They cover building counter upload
 * records and routing them to the v2 or legacy batch endpoint, folding batch responses into one
 * result with localized status messages, and encoding raw print queue documents as gzipped JSON
 * with a SHA-256 hash. They also cover length-prefixed IPC framing, serial-number normalization,
 * subnet range expansion and network interface priority. The static usings let each test call
 * these helpers unqualified.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using Xunit;
using static AlroDor.Core.Services.CounterUploadService;
using static AlroDor.Core.Services.PrinterQueueRawInfoCollectorIpcCodec;
using static AlroDor.Core.Services.PrinterQueueRawInfoPayloadCodec;

namespace AlroDor.Core.Tests
{
    public class UploadAndCodecTests
    {
        /// <summary>
        /// Relative batch paths the router must produce: V2 for records with verified IDs, Alias
        /// for legacy records.
        /// </summary>
        private const string V2 = "api/v2/printers/data/batch", Alias = "api/printers/data/legacy-batch";

        [Fact]
        public void CountersBecomeUploadDataByEndpoint()
        {
            var counters = new PrinterCounterData { TotalPrintCount = 120 };
            // The v2 record's blank computer name falls back to Environment.MachineName and its
            // null printer name becomes empty; the old record has no member ID and is unverified,
            // so it is tagged legacy and keeps PC.
            var v2 = CreateUploadData(1, 2, true, "i", 3, "SN1", " ", null, "ip", counters);
            var old = CreateUploadData(null, 4, false, null, null, "SN2", "PC", "n", "ip", counters);
            Assert.Equal((2, "v2", Environment.MachineName, "", 120, "legacy", "PC"), (v2.PrinterId, v2.ClientSchemaVersion, v2.ComputerName, v2.PrinterName, v2.TotalPrintCount.Value, old.ClientSchemaVersion, old.ComputerName));
            // Records are grouped by endpoint with the V2 batch first: the two v2 records go into
            // one batch and the legacy one into the Alias batch.
            Assert.Equal(new[] { (V2, 2), (Alias, 1) }, SplitByEndpoint(new[] { v2, old, v2 }).Select(b => (b.RelativePath, b.DataList.Count)));
            // GetBatchPath(true, true) gives V2, GetBatchPath(false) with its default second
            // argument gives the plain legacy path, and GetBatchPath(false, true) gives Alias.
            Assert.Equal(new[] { V2, "api/printers/data/batch", Alias }, new[] { CounterUploadRoutePolicy.GetBatchPath(true, true), CounterUploadRoutePolicy.GetBatchPath(false), CounterUploadRoutePolicy.GetBatchPath(false, true) });
            Assert.Throws<ArgumentNullException>(() => CreateUploadData(1, 2, true, "i", 3, "SN1", "PC", "n", "ip", null));
        }

        /// <summary>
        /// Each row breaks one condition for v2: unverified, member ID 0, no printer ID or a blank
        /// instance ID. Any one of them makes the record legacy.
        /// </summary>
        [Theory]
        [InlineData(1, 2, false, "i")]
        [InlineData(0, 2, true, "i")]
        [InlineData(1, null, true, "i")]
        [InlineData(1, 2, true, " ")]
        public void UploadIsLegacyWithoutVerifiedIds(int? member, int? printer, bool verified, string instance)
        {
            var data = CreateUploadData(member, printer, verified, instance, null, "SN1", "PC", "n", "ip", new PrinterCounterData());
            Assert.Equal(("legacy", Alias), (data.ClientSchemaVersion, Assert.Single(SplitByEndpoint(new[] { data })).RelativePath));
        }

        /// <summary>
        /// Rows: clean success keeps its message; two failed records turn success into failure with
        /// a default message plus the rejected/failed suffix; a failure gets the suffix appended; a
        /// message already ending in the suffix is not suffixed twice, and reason r is not added.
        /// UploadedCount is always TotalProcessed, 3.
        /// </summary>
        [Theory]
        [InlineData(true, 0, 0, "ok", null, true, "ok")]
        [InlineData(true, 0, 2, null, null, false, "카운터 업로드 실패 (거부 0개, 실패 2개)")]
        [InlineData(false, 0, 0, "down", null, false, "down (거부 0개, 실패 0개)")]
        [InlineData(false, 1, 0, "x (거부 1개, 실패 0개)", "r", false, "x (거부 1개, 실패 0개)")]
        public void RejectionsFailUploadWithCountsOnce(bool success, int rejected, int failed, string? message, string? reason, bool ok, string expected)
        {
            var result = ToCounterUploadResult(new CounterUploadBatchResult
            {
                Success = success, TotalProcessed = 3, RejectedRecords = rejected, FailedRecords = failed, Message = message,
                RejectionReasons = reason == null ? null : new() { reason }
            });
            Assert.Equal((ok, expected, 3), (result.Success, result.Message, result.UploadedCount));
        }

        [Fact]
        public void MergeSumsPartsOrReportsNone()
        {
            // Two successful parts still merge to failure because the second rejects 2 records.
            var merged = MergeBatchResults(new[]
            {
                new CounterUploadBatchResult { Success = true, Message = "a", TotalProcessed = 2, NewRecords = 1, UpdatedRecords = 1 },
                new CounterUploadBatchResult { Success = true, Message = "b", TotalProcessed = 3, NewRecords = 1, RejectedRecords = 2, RejectionReasons = new() { "r1", "r2" }, RejectedPrinterIds = new() { 7, 7 } }
            });
            // Messages join with " | ", the count suffix follows, and the rejection reasons come
            // after " - ", also joined with " | ".
            Assert.Equal((false, "a | b (거부 2개, 실패 0개) - r1 | r2"), (merged.Success, merged.Message));
            // Counts are summed (2+3=5 processed, 1+1=2 new, 1 updated, 2 rejected), and the
            // duplicate printer ID 7 appears once.
            Assert.Equal((5, 2, 1, 2, 7), (merged.TotalProcessed, merged.NewRecords, merged.UpdatedRecords, merged.RejectedRecords, Assert.Single(merged.RejectedPrinterIds)));
            var empty = MergeBatchResults(Array.Empty<CounterUploadBatchResult>());
            var missing = ToCounterUploadResult(null);
            // An empty batch list is a success with a nothing-to-send message, while a null
            // response is a failure with an empty-response message.
            Assert.Equal((true, "전송할 데이터 없음", false, "카운터 업로드 응답이 비어 있습니다."), (empty.Success, empty.Message, missing.Success, missing.Message));
        }

        [Fact]
        public void RawPayloadIsGzippedJsonWithHash()
        {
            // Encode serializes the envelope to JSON, gzips it and base64-encodes it; the test
            // undoes the last two steps to reach the JSON.
            var payload = Encode(new PrinterQueueRawInfoEnvelope { Raw = new PrinterQueueRawInfoDocuments { PrintCapabilitiesXml = "c", DefaultPrintTicketXml = "t" } });
            var gz = Convert.FromBase64String(payload.CompressedPayloadBase64);
            var json = new MemoryStream();
            new GZipStream(new MemoryStream(gz), CompressionMode.Decompress).CopyTo(json);
            // The exact JSON pins the property order and shows that a null document is written as
            // null rather than omitted.
            Assert.Equal("{\"Raw\":{\"PrintCapabilitiesXml\":\"c\",\"DefaultPrintTicketXml\":\"t\",\"UserPrintTicketXml\":null}}", Encoding.UTF8.GetString(json.ToArray()));
            // The hash is lowercase hex SHA-256 of the uncompressed JSON, RawSizeBytes is the JSON
            // length and CompressedSizeBytes is the gzip length.
            Assert.Equal((Convert.ToHexStringLower(SHA256.HashData(json.ToArray())), (int)json.Length, gz.Length), (payload.PayloadHash, payload.RawSizeBytes, payload.CompressedSizeBytes));
        }

        /// <summary>
        /// Validity needs capabilities plus at least one ticket, default or user, while rank counts
        /// the documents present. For example, caps with a user ticket is valid with rank 2, but
        /// tickets without caps are not. Encode throws ArgumentException on any invalid envelope.
        /// </summary>
        [Theory]
        [InlineData(false, null, null, null, false, 0)]
        [InlineData(true, null, "t", "u", false, 2)]
        [InlineData(true, "c", null, null, false, 1)]
        [InlineData(true, "c", null, "u", true, 2)]
        [InlineData(true, "c", "t", "u", true, 3)]
        public void RawPayloadNeedsCapsAndTicket(bool withRaw, string? caps, string? ticket, string? user, bool valid, int rank)
        {
            var envelope = new PrinterQueueRawInfoEnvelope { Raw = withRaw ? new PrinterQueueRawInfoDocuments { PrintCapabilitiesXml = caps, DefaultPrintTicketXml = ticket, UserPrintTicketXml = user } : null };
            Assert.Equal((valid, rank), (IsValid(envelope), GetCompletenessRank(envelope)));
            Assert.Equal(valid ? null : typeof(ArgumentException), Record.Exception(() => Encode(envelope))?.GetType());
        }

        [Fact]
        public void IpcFramesRoundTripInOrder()
        {
            var stream = new MemoryStream();
            // Two frames are written back to back on one stream.
            WriteFrame(stream, new PrinterQueueRawInfoDocuments { PrintCapabilitiesXml = "c" });
            WriteFrame(stream, new PrinterQueueRawInfoDocuments { UserPrintTicketXml = "u" });
            stream.Position = 0;
            // Reading returns the frames in write order and leaves the position exactly at the
            // end, so no bytes are skipped or left over.
            Assert.Equal(("c", "u", stream.Length), (ReadFrame<PrinterQueueRawInfoDocuments>(stream).PrintCapabilitiesXml, ReadFrame<PrinterQueueRawInfoDocuments>(stream).UserPrintTicketXml, stream.Position));
        }

        [Theory]
        [InlineData(0, typeof(InvalidDataException))]
        [InlineData(-1, typeof(InvalidDataException))]
        [InlineData(MaxFrameBytes + 1, typeof(InvalidDataException))]
        [InlineData(MaxFrameBytes, typeof(EndOfStreamException))]
        public void BadIpcFrameIsRejected(int length, Type expected)
        {
            // A 4-byte length in machine byte order is followed by only two body bytes. Zero,
            // negative and oversized lengths fail the length check, while exactly MaxFrameBytes
            // passes it and then runs out of data.
            var stream = new MemoryStream(BitConverter.GetBytes(length).Concat(new byte[] { 123, 125 }).ToArray());
            Assert.Throws(expected, () => ReadFrame<PrinterQueueRawInfoDocuments>(stream));
        }

        /// <summary>
        /// Normalization trims the value and strips surrounding # and *, so " -- " normalizes to
        /// null. A-B, unknown and aaaaaaa survive normalization but are still unreliable, so the
        /// reliable-only variant returns null for them.
        /// </summary>
        [Theory]
        [InlineData(null, null, false)]
        [InlineData(" -- ", null, false)]
        [InlineData("  #AB-1*  ", "AB-1", true)]
        [InlineData("A-B", "A-B", false)]
        [InlineData("unknown", "unknown", false)]
        [InlineData("aaaaaaa", "aaaaaaa", false)]
        public void SerialIsTrimmedAndPlaceholderRejected(string? serial, string? normalized, bool reliable)
        {
            Assert.Equal(normalized, PrinterSerialNumberHelper.NormalizeSerialNumber(serial));
            Assert.Equal(reliable, PrinterSerialNumberHelper.IsReliableSerialNumber(serial));
            Assert.Equal(reliable ? normalized : null, PrinterSerialNumberHelper.NormalizeReliableSerialNumber(serial));
        }

        [Theory]
        [InlineData("192.168.1.77", "255.255.255.0", 254, "192.168.1.1", "192.168.1.254")]
        [InlineData("10.0.0.5", "255.255.255.252", 2, "10.0.0.5", "10.0.0.6")]
        [InlineData("172.16.5.9", "255.255.0.0", 254, "172.16.5.1", "172.16.5.254")]
        [InlineData("10.0.0.5", "255.255.255.255", 0, null, null)]
        public void IpRangeIsHostsCappedToOwn24(string ip, string mask, int count, string? first, string? last)
        {
            var range = NetworkDiscoveryHelper.GetIpRange(IPAddress.Parse(ip), IPAddress.Parse(mask));
            Assert.Equal((count, first, last), (range.Length, range.FirstOrDefault()?.ToString(), range.LastOrDefault()?.ToString()));
        }

        /// <summary>
        /// Wired with a gateway ranks 1 and wireless with a gateway 2, while a missing gateway adds
        /// 100, so wired without one ranks 101.
        /// </summary>
        [Theory]
        [InlineData(NetworkInterfaceType.Ethernet, true, 1)]
        [InlineData(NetworkInterfaceType.Wireless80211, true, 2)]
        [InlineData(NetworkInterfaceType.Ethernet, false, 101)]
        public void WiredGatewayNetworkIsPreferred(NetworkInterfaceType type, bool gateway, int priority)
        {
            Assert.Equal(priority, NetworkDiscoveryHelper.GetNetworkPriority(type, gateway));
        }
    }
}
