/*
 * Builds counter-upload records for printers, chooses between the v2 and legacy upload routes, and
 * folds the server's batch replies into one result. CreateUploadData stamps each record with a
 * schema version from CounterUploadRoutePolicy.ShouldUseV2. SplitByEndpoint then groups the
 * records by that stamp into one batch per endpoint path. After sending, each reply goes through
 * NormalizeBatchResult, MergeBatchResults and ToCounterUploadResult, which all use the same
 * failure rule: any rejected or failed record, or an explicit Success of false, makes the whole
 * result a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public static class CounterUploadRoutePolicy
    {
        public const string LegacyBatchPath = "api/printers/data/batch";
        public const string LegacyAliasBatchPath = "api/printers/data/legacy-batch";
        public const string V2BatchPath = "api/v2/printers/data/batch";
        public const string LegacySchemaVersion = "legacy";
        public const string V2SchemaVersion = "v2";

        /// <summary>
        /// V2 needs every condition at once; a null id counts as 0, so memberId null with printerId
        /// 5 still gives false.
        /// </summary>
        public static bool ShouldUseV2(int? memberId, int? printerId, bool isServerIdentityVerified, string instanceId)
        {
            return isServerIdentityVerified
                && memberId.GetValueOrDefault() > 0
                && printerId.GetValueOrDefault() > 0
                && !string.IsNullOrWhiteSpace(instanceId);
        }

        public static string GetSchemaVersion(bool useV2)
        {
            return useV2 ? V2SchemaVersion : LegacySchemaVersion;
        }

        /// <summary>
        /// The alias flag only matters for the legacy route; with useV2 true it is ignored.
        /// </summary>
        public static string GetBatchPath(bool useV2, bool useLegacyAlias = false)
        {
            if (useV2)
            {
                return V2BatchPath;
            }

            return useLegacyAlias ? LegacyAliasBatchPath : LegacyBatchPath;
        }
    }

    public static class CounterUploadService
    {
        /// <summary>
        /// Non-generic shortcut that fixes the record type to the base DTO.
        /// </summary>
        public static CounterUploadDataDto CreateUploadData(
            int? memberId,
            int? printerId,
            bool isServerIdentityVerified,
            string instanceId,
            int? siteId,
            string serialNumber,
            string computerName,
            string name,
            string ipAddress,
            PrinterCounterData counterData)
        {
            return CreateUploadData<CounterUploadDataDto>(
                memberId,
                printerId,
                isServerIdentityVerified,
                instanceId,
                siteId,
                serialNumber,
                computerName,
                name,
                ipAddress,
                counterData);
        }

        /// <summary>
        /// Maps one PrinterCounterData reading onto a new TData; counter, toner, status and OID
        /// fields are copied unchanged, and only the identity and text fields get defaults.
        /// </summary>
        public static TData CreateUploadData<TData>(
            int? memberId,
            int? printerId,
            bool isServerIdentityVerified,
            string instanceId,
            int? siteId,
            string serialNumber,
            string computerName,
            string name,
            string ipAddress,
            PrinterCounterData counterData) where TData : CounterUploadDataDto, new()
        {
            if (counterData == null)
            {
                throw new ArgumentNullException(nameof(counterData));
            }

            // The route choice is stored in ClientSchemaVersion, and SplitByEndpoint reads it
            // later to pick the endpoint, so the two must stay in step.
            bool useV2 = CounterUploadRoutePolicy.ShouldUseV2(memberId, printerId, isServerIdentityVerified, instanceId);
            // A null printerId becomes 0, a null name or IP becomes empty, and a blank computer
            // name falls back to Environment.MachineName.
            var data = new TData
            {
                PrinterId = printerId.GetValueOrDefault(),
                MemberId = memberId,
                ClientSchemaVersion = CounterUploadRoutePolicy.GetSchemaVersion(useV2),
                SiteId = siteId,
                PrinterName = name ?? string.Empty,
                IpAddress = ipAddress ?? string.Empty,
                ComputerName = string.IsNullOrWhiteSpace(computerName) ? Environment.MachineName : computerName,
                SerialNumber = serialNumber,
                InstanceId = instanceId,
                TotalPrintCount = counterData.TotalPrintCount,
                BlackPrintCount = counterData.BlackPrintCount,
                ColorPrintCount = counterData.ColorPrintCount,
                BlackTonerLevel = counterData.BlackTonerLevel,
                CyanTonerLevel = counterData.CyanTonerLevel,
                MagentaTonerLevel = counterData.MagentaTonerLevel,
                YellowTonerLevel = counterData.YellowTonerLevel,
                DeviceStatus = counterData.DeviceStatus,
                CollectedAt = counterData.CollectedAt,
                OidVerificationData = counterData.OidVerificationData,
                IsSuccess = counterData.IsSuccess
            };

            return data;
        }

        /// <summary>
        /// Produces at most two batches, one for v2 records and one for all the others; batch order
        /// follows the first record of each kind in the input.
        /// </summary>
        public static IReadOnlyList<CounterUploadEndpointBatch<TData>> SplitByEndpoint<TData>(IEnumerable<TData> dataList)
            where TData : CounterUploadDataDto
        {
            if (dataList == null)
            {
                throw new ArgumentNullException(nameof(dataList));
            }

            // Matching ignores case, so "V2" also counts as v2; any other value, including null,
            // goes to the legacy alias path rather than LegacyBatchPath.
            return dataList
                .GroupBy(d => string.Equals(d.ClientSchemaVersion, CounterUploadRoutePolicy.V2SchemaVersion, StringComparison.OrdinalIgnoreCase))
                .Select(g => new CounterUploadEndpointBatch<TData>(
                    g.Key ? CounterUploadRoutePolicy.V2BatchPath : CounterUploadRoutePolicy.LegacyAliasBatchPath,
                    g.ToList()))
                .ToList();
        }

        /// <summary>
        /// Changes the passed object in place and returns it; only a null input gets a new object,
        /// a failure carrying a fixed message and zero counts.
        /// </summary>
        public static CounterUploadBatchResult NormalizeBatchResult(CounterUploadBatchResult result)
        {
            if (result == null)
            {
                return new CounterUploadBatchResult
                {
                    Success = false,
                    Message = "카운터 업로드 응답이 비어 있습니다."
                };
            }

            // Example: Success true with RejectedRecords 1 is still turned into a failure.
            if (result.RejectedRecords > 0 || result.FailedRecords > 0 || !result.Success)
            {
                result.Success = false;
                // The "(거부 " marker is the one BuildCounterUploadFailureMessage adds, so a message
                // that was already expanded, such as merged messages from normalized replies, is
                // not wrapped a second time.
                if (result.Message?.Contains("(거부 ") != true)
                {
                    result.Message = BuildCounterUploadFailureMessage(result);
                }
            }

            return result;
        }

        /// <summary>
        /// A null or empty sequence counts as success with nothing to send. Otherwise counts are
        /// summed, messages that aren't blank are joined with " | ", every rejection reason is
        /// kept, and printer ids are de-duplicated.
        /// </summary>
        public static CounterUploadBatchResult MergeBatchResults(IEnumerable<CounterUploadBatchResult> results)
        {
            var materialized = results?.ToList() ?? new List<CounterUploadBatchResult>();
            if (materialized.Count == 0)
            {
                return new CounterUploadBatchResult
                {
                    Success = true,
                    Message = "전송할 데이터 없음"
                };
            }

            // The merged result is normalized again, so a single rejected record in any part marks
            // the whole merge as failed.
            return NormalizeBatchResult(new CounterUploadBatchResult
            {
                Success = materialized.All(r => r.Success),
                Message = string.Join(" | ", materialized.Select(r => r.Message).Where(m => !string.IsNullOrWhiteSpace(m))),
                TotalProcessed = materialized.Sum(r => r.TotalProcessed),
                NewRecords = materialized.Sum(r => r.NewRecords),
                UpdatedRecords = materialized.Sum(r => r.UpdatedRecords),
                RejectedRecords = materialized.Sum(r => r.RejectedRecords),
                FailedRecords = materialized.Sum(r => r.FailedRecords),
                RejectionReasons = materialized.SelectMany(r => r.RejectionReasons ?? new List<string>()).ToList(),
                RejectedPrinterIds = materialized.SelectMany(r => r.RejectedPrinterIds ?? new List<int>()).Distinct().ToList()
            });
        }

        /// <summary>
        /// UploadedCount takes TotalProcessed, which counts every processed record and not only the
        /// successful ones.
        /// </summary>
        public static CounterUploadResult ToCounterUploadResult(CounterUploadBatchResult result)
        {
            result = NormalizeBatchResult(result);
            return new CounterUploadResult
            {
                Success = result.Success,
                UploadedCount = result.TotalProcessed,
                Message = result.Message,
                RejectedRecords = result.RejectedRecords,
                FailedRecords = result.FailedRecords,
                RejectionReasons = result.RejectionReasons,
                RejectedPrinterIds = result.RejectedPrinterIds
            };
        }

        /// <summary>
        /// Example: Message "X", 2 rejected, 1 failed, reasons ["a","b"] gives "X (거부 2개, 실패 1개) -
        /// a | b"; a null Message uses a fixed default text.
        /// </summary>
        private static string BuildCounterUploadFailureMessage(CounterUploadBatchResult batchResult)
        {
            var reasonSummary = batchResult.RejectionReasons?.Count > 0
                ? " - " + string.Join(" | ", batchResult.RejectionReasons)
                : string.Empty;

            return $"{(batchResult.Message ?? "카운터 업로드 실패")} (거부 {batchResult.RejectedRecords}개, 실패 {batchResult.FailedRecords}개){reasonSummary}";
        }
    }

    /// <summary>
    /// Pairs an endpoint path with the records to post there; the list is held by reference, not
    /// copied.
    /// </summary>
    public sealed class CounterUploadEndpointBatch<TData> where TData : CounterUploadDataDto
    {
        public CounterUploadEndpointBatch(string relativePath, List<TData> dataList)
        {
            RelativePath = relativePath;
            DataList = dataList;
        }

        public string RelativePath { get; }
        public List<TData> DataList { get; }
    }

    public class CounterUploadDataDto
    {
        public int PrinterId { get; set; }
        public int? MemberId { get; set; }
        /// <summary>
        /// Defaults to the legacy version, so a record built without CreateUploadData is routed to
        /// the legacy path.
        /// </summary>
        public string ClientSchemaVersion { get; set; } = CounterUploadRoutePolicy.LegacySchemaVersion;
        public int? SiteId { get; set; }
        public string PrinterName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string? SerialNumber { get; set; }
        public string? InstanceId { get; set; }
        public string? ComputerName { get; set; }
        public int? TotalPrintCount { get; set; }
        public int? BlackPrintCount { get; set; }
        public int? ColorPrintCount { get; set; }
        public int? BlackTonerLevel { get; set; }
        public int? CyanTonerLevel { get; set; }
        public int? MagentaTonerLevel { get; set; }
        public int? YellowTonerLevel { get; set; }
        public string? DeviceStatus { get; set; }
        public DateTime CollectedAt { get; set; }
        public List<OidVerificationData>? OidVerificationData { get; set; }
        public bool IsSuccess { get; set; }
    }

    public class CounterUploadBatchResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int TotalProcessed { get; set; }
        public int NewRecords { get; set; }
        public int UpdatedRecords { get; set; }
        public int RejectedRecords { get; set; }
        public int FailedRecords { get; set; }
        public List<string>? RejectionReasons { get; set; }
        public List<int>? RejectedPrinterIds { get; set; }
    }
}
