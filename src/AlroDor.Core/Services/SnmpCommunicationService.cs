/*
 * Reads values from SNMP agents through SharpSnmpLib and walks OID subtrees. Single and batch GETs
 * try one protocol version and retry failed OIDs with the other; the plain getters return null on
 * any failure, and the diagnostic getter reports a status and message instead. Walks run on a
 * thread-pool task and use either the library's own subtree walk or a hand-driven GETNEXT/GETBULK
 * loop, which is bounded by request and item caps and keeps partial data when a later request
 * fails. Walked values are turned into text, colon hex or MAC notation, and the class keeps no
 * mutable state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using TimeoutException = Lextm.SharpSnmpLib.Messaging.TimeoutException;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// SNMP 통신을 담당하는 서비스 (System.Management 대체)
    /// </summary>
    public class SnmpCommunicationService
    {
        /// <summary>
        /// Passed as the per-request timeout to Messenger.Get and request.GetResponse, which take
        /// milliseconds.
        /// </summary>
        private const int DefaultTimeout = 3000; // 3 seconds
        private const int DefaultWalkTimeout = 3000; // 3 seconds
        /// <summary>
        /// Together with MaxDirectWalkRequests, this bounds the direct walk loops, and whichever
        /// limit is hit first ends the walk. GETNEXT adds at most one item per request, so it stops
        /// at 20000 items. GETBULK can add up to 50 per request (20000 × 50 = 1,000,000), so for
        /// bulk this 100000-item cap is the one that applies.
        /// </summary>
        private const int MaxDirectWalkItems = 100000;
        private const int MaxDirectWalkRequests = 20000;

        /// <summary>
        /// Get SNMP value, trying v1 first and falling back to v2c
        /// </summary>
        public string GetSnmpValue(IPEndPoint endpoint, OctetString community, string oid, int timeout = DefaultTimeout)
        {
            // A null from the v1 call covers a thrown exception, an error marker or a blank value,
            // and any of these triggers the v2 retry. The v2 result is returned as is, so null
            // means both versions failed.
            string value = GetSnmpValue(VersionCode.V1, endpoint, community, oid, timeout);
            if (value != null)
            {
                return value;
            }

            return GetSnmpValue(VersionCode.V2, endpoint, community, oid, timeout);
        }

        /// <summary>
        /// Null and whitespace OIDs are dropped and duplicates are collapsed with ordinal
        /// comparison. Every remaining OID is a key in the returned dictionary, with null where
        /// neither version produced a non-blank value.
        /// </summary>
        public Dictionary<string, string> GetSnmpValues(
            IPEndPoint endpoint,
            OctetString community,
            IEnumerable<string> oids,
            int timeout = DefaultTimeout)
        {
            List<string> distinctOids = oids?
                .Where(oid => !string.IsNullOrWhiteSpace(oid))
                .Distinct(StringComparer.Ordinal)
                .ToList()
                ?? new List<string>();

            // Pre-seeding every key with null lets callers tell which OIDs failed without checking
            // whether the key exists.
            var results = distinctOids.ToDictionary(oid => oid, _ => (string)null, StringComparer.Ordinal);
            if (distinctOids.Count == 0)
            {
                return results;
            }

            // MergeSnmpResults copies only non-blank values, so a failed v1 batch leaves the null
            // placeholders in place rather than overwriting anything.
            MergeSnmpResults(results, GetSnmpValues(VersionCode.V1, endpoint, community, distinctOids, timeout));

            // Only the OIDs still blank after v1 go into the v2 request, so values v1 already
            // answered are never asked for again.
            List<string> missingOids = results
                .Where(pair => string.IsNullOrWhiteSpace(pair.Value))
                .Select(pair => pair.Key)
                .ToList();

            if (missingOids.Count > 0)
            {
                MergeSnmpResults(results, GetSnmpValues(VersionCode.V2, endpoint, community, missingOids, timeout));
            }

            return results;
        }

        /// <summary>
        /// Get SNMP value with specific version
        /// </summary>
        public string GetSnmpValue(VersionCode version, IPEndPoint endpoint, OctetString community, string oid, int timeout = DefaultTimeout)
        {
            // OID parsing is inside the try as well, so a malformed OID string gives null just
            // like a network failure.
            try
            {
                var variables = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(oid))
                };

                var result = Messenger.Get(version, endpoint, community, variables, timeout);

                if (result.Count > 0)
                {
                    // Exactly one variable was requested, so only the first entry of the response
                    // is examined.
                    var data = result[0].Data;
                    // Check for SNMPv2c error responses
                    if (data is NoSuchObject || data is NoSuchInstance || data is EndOfMibView)
                    {
                        return null;
                    }

                    string value = data.ToString();
                    // A value that is blank after conversion counts as missing, so the
                    // version-fallback callers retry it.
                    return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                }
            }
            catch
            {
                // Timeouts, protocol errors and parse errors all collapse to null here.
                // TryGetSnmpValueDetailed sends the same request but keeps them apart.
                return null;
            }

            return null;
        }

        /// <summary>
        /// Sends the same single-OID GET as GetSnmpValue, but records the outcome in an
        /// SnmpGetDiagnosticResult instead of returning null. Status is set on every path and Value
        /// only on success, trimmed. UsedVersion is the version passed in, even when the call
        /// fails.
        /// </summary>
        public SnmpGetDiagnosticResult TryGetSnmpValueDetailed(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            string oid,
            int timeout = DefaultTimeout)
        {
            var result = new SnmpGetDiagnosticResult
            {
                UsedVersion = version
            };

            try
            {
                var variables = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(oid))
                };

                var messageResult = Messenger.Get(version, endpoint, community, variables, timeout);
                // Both a null response list and an empty one are reported as EmptyValue rather
                // than as an exception.
                if (messageResult == null || messageResult.Count == 0)
                {
                    result.Status = SnmpGetDiagnosticStatus.EmptyValue;
                    result.ErrorMessage = "응답이 비어 있습니다.";
                    return result;
                }

                var data = messageResult[0].Data;
                // Each of the three SNMPv2 exception markers gets its own status, so callers can
                // tell a missing object from a missing instance or the end of the MIB.
                if (data is NoSuchObject)
                {
                    result.Status = SnmpGetDiagnosticStatus.NoSuchObject;
                    result.ErrorMessage = "NoSuchObject";
                    return result;
                }

                if (data is NoSuchInstance)
                {
                    result.Status = SnmpGetDiagnosticStatus.NoSuchInstance;
                    result.ErrorMessage = "NoSuchInstance";
                    return result;
                }

                if (data is EndOfMibView)
                {
                    result.Status = SnmpGetDiagnosticStatus.EndOfMibView;
                    result.ErrorMessage = "EndOfMibView";
                    return result;
                }

                string value = data?.ToString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    result.Status = SnmpGetDiagnosticStatus.EmptyValue;
                    result.ErrorMessage = "응답 값이 비어 있습니다.";
                    return result;
                }

                result.Status = SnmpGetDiagnosticStatus.Success;
                result.Value = value?.Trim();
                result.ErrorMessage = null;
                return result;
            }
            catch (TimeoutException ex)
            {
                result.Status = SnmpGetDiagnosticStatus.Timeout;
                result.ErrorMessage = ex.Message;
                return result;
            }
            catch (SnmpException ex)
            {
                result.Status = SnmpGetDiagnosticStatus.Exception;
                result.ErrorMessage = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Status = SnmpGetDiagnosticStatus.Exception;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Tries v2c first, the reverse of the order GetSnmpValue uses. If v2c succeeds, no v1
        /// request is sent.
        /// </summary>
        public SnmpGetDiagnosticResult TryGetSnmpValueDetailedWithFallback(
            IPEndPoint endpoint,
            OctetString community,
            string oid,
            int timeout = DefaultTimeout)
        {
            SnmpGetDiagnosticResult v2Result = TryGetSnmpValueDetailed(
                VersionCode.V2,
                endpoint,
                community,
                oid,
                timeout);

            if (v2Result.IsSuccess)
            {
                return v2Result;
            }

            SnmpGetDiagnosticResult v1Result = TryGetSnmpValueDetailed(
                VersionCode.V1,
                endpoint,
                community,
                oid,
                timeout);

            if (v1Result.IsSuccess)
            {
                return v1Result;
            }

            // When both attempts fail, the status and version come from the v1 attempt and the
            // message joins both. For example, a v2 timeout followed by a v1 exception yields "v2:
            // Timeout (message) | v1: Exception (message)", with "-" standing in for any null
            // message.
            return new SnmpGetDiagnosticResult
            {
                UsedVersion = v1Result.UsedVersion,
                Status = v1Result.Status,
                Value = null,
                ErrorMessage = $"v2: {v2Result.Status} ({v2Result.ErrorMessage ?? "-"}) | v1: {v1Result.Status} ({v1Result.ErrorMessage ?? "-"})"
            };
        }

        /// <summary>
        /// Sends all distinct OIDs in one GET PDU at the given version. An exception from the
        /// request itself leaves every value null, and the caught exception is not passed on.
        /// </summary>
        public Dictionary<string, string> GetSnmpValues(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            IEnumerable<string> oids,
            int timeout = DefaultTimeout)
        {
            List<string> distinctOids = oids?
                .Where(oid => !string.IsNullOrWhiteSpace(oid))
                .Distinct(StringComparer.Ordinal)
                .ToList()
                ?? new List<string>();

            Dictionary<string, string> results = distinctOids.ToDictionary(oid => oid, _ => (string)null, StringComparer.Ordinal);
            if (distinctOids.Count == 0)
            {
                return results;
            }

            try
            {
                List<Variable> variables = distinctOids
                    .Select(oid => new Variable(new ObjectIdentifier(oid)))
                    .ToList();

                IList<Variable> responses = Messenger.Get(version, endpoint, community, variables, timeout);
                foreach (Variable variable in responses)
                {
                    // Responses are matched to requests by the OID's printed form. A requested
                    // string that differs from that printed form of the same OID never matches and
                    // keeps its null value, and response OIDs that were not requested are ignored.
                    string key = variable.Id.ToString();
                    if (!results.ContainsKey(key))
                    {
                        continue;
                    }

                    object data = variable.Data;
                    if (data is NoSuchObject || data is NoSuchInstance || data is EndOfMibView)
                    {
                        results[key] = null;
                        continue;
                    }

                    string value = data?.ToString();
                    results[key] = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                }
            }
            catch
            {
                return results;
            }

            return results;
        }

        /// <summary>
        /// Copies only non-blank source values into target, so blank or null entries never erase a
        /// value the target already has. A source key that is missing from target is added.
        /// </summary>
        private static void MergeSnmpResults(
            IDictionary<string, string> target,
            IReadOnlyDictionary<string, string> source)
        {
            foreach (KeyValuePair<string, string> pair in source)
            {
                if (!string.IsNullOrWhiteSpace(pair.Value))
                {
                    target[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// SNMP WALK operation (async)
        /// </summary>
        public async Task<List<(string oid, string value)>> WalkAsync(
            string ipAddress,
            string community = "public",
            string rootOid = "1.3.6.1.2.1",
            VersionCode version = VersionCode.V2,
            int timeout = DefaultWalkTimeout,
            SnmpWalkOptions walkOptions = null)
        {
            // The blocking walk runs inside Task.Run. Every exception thrown inside the try is
            // caught and reported only through the caller's DiagnosticProgress, if any, so callers
            // cannot tell a failed walk from an empty subtree. An exception thrown by the walk
            // itself leaves the list empty.
            return await Task.Run(() =>
            {
                var results = new List<(string oid, string value)>();

                // IPAddress.TryParse accepts only literal addresses, so a host name yields an
                // empty list and no diagnostic message.
                if (!IPAddress.TryParse(ipAddress, out IPAddress ip))
                {
                    return results;
                }

                // Walks always target port 161, the standard SNMP agent port.
                IPEndPoint endpoint = new IPEndPoint(ip, 161);
                // The ObjectIdentifier is built before the try, so an exception from an invalid
                // rootOid is not caught here and surfaces from the awaited task.
                var objectId = new ObjectIdentifier(rootOid);

                try
                {
                    SnmpWalkOptions normalizedWalkOptions = NormalizeWalkOptions(walkOptions);
                    var community_os = new OctetString(community);
                    // Default mode hands the walk to the library's Messenger.Walk. Every other
                    // mode goes through ExecuteDirectWalk, which chooses GETBULK or GETNEXT
                    // itself, and no count progress is passed from this method.
                    List<Variable> variables = normalizedWalkOptions.ExecutionMode == SnmpWalkExecutionMode.Default
                        ? ExecuteDefaultWalk(version, endpoint, community_os, objectId, timeout)
                        : ExecuteDirectWalk(version, endpoint, community_os, objectId, timeout, normalizedWalkOptions, null);

                    foreach (var variable in variables)
                    {
                        string value = FormatVariableValue(variable);
                        results.Add((variable.Id.ToString(), value));
                    }
                }
                catch (TimeoutException ex)
                {
                    walkOptions?.DiagnosticProgress?.Report($"SNMP WALK 타임아웃 - {ex.Message}");
                }
                catch (SnmpException ex)
                {
                    walkOptions?.DiagnosticProgress?.Report($"SNMP WALK 예외 - {DescribeException(ex)}");
                }
                catch (Exception ex)
                {
                    walkOptions?.DiagnosticProgress?.Report($"SNMP WALK 예외 - {DescribeException(ex)}");
                }

                return results;
            });
        }

        /// <summary>
        /// SNMP WALK with item count progress reporting
        /// </summary>
        public async Task<List<(string oid, string value)>> WalkWithProgressAsync(
            string ipAddress,
            string community,
            string rootOid,
            VersionCode version,
            IProgress<int> countProgress = null,
            int timeout = DefaultWalkTimeout,
            SnmpWalkOptions walkOptions = null)
        {
            // Unlike WalkAsync, this path catches nothing, so timeouts and protocol errors fault
            // the returned task.
            return await Task.Run(() => ExecuteWalkWithProgressSync(ipAddress, community, rootOid, version, countProgress, timeout, walkOptions));
        }

        private List<(string oid, string value)> ExecuteWalkWithProgressSync(
            string ipAddress,
            string community,
            string rootOid,
            VersionCode version,
            IProgress<int> countProgress,
            int timeout,
            SnmpWalkOptions walkOptions)
        {
            var results = new List<(string oid, string value)>();

            if (!IPAddress.TryParse(ipAddress, out IPAddress ip))
            {
                return results;
            }

            IPEndPoint endpoint = new IPEndPoint(ip, 161);
            var objectId = new ObjectIdentifier(rootOid);

            var community_os = new OctetString(community);
            SnmpWalkOptions normalizedWalkOptions = NormalizeWalkOptions(walkOptions);
            List<Variable> variables = normalizedWalkOptions.ExecutionMode == SnmpWalkExecutionMode.Default
                ? ExecuteDefaultWalk(version, endpoint, community_os, objectId, timeout)
                : ExecuteDirectWalk(version, endpoint, community_os, objectId, timeout, normalizedWalkOptions, countProgress);

            // In Default mode the library walk has already finished before this loop, so progress
            // is reported while results are formatted. Direct modes report during collection via
            // ReportDirectWalkCount and are skipped here. Tracing 250 variables: reports go out at
            // 10, 20, …, 90, then 140, 190 and 240 (each 50 past the last report), and finally 250
            // because it equals the total.
            int lastReportedCount = 0;
            bool useDefaultAdaptiveProgress = normalizedWalkOptions.ExecutionMode == SnmpWalkExecutionMode.Default;
            for (int i = 0; i < variables.Count; i++)
            {
                Variable variable = variables[i];
                string value = FormatVariableValue(variable);
                results.Add((variable.Id.ToString(), value));

                int currentCount = i + 1;
                int interval = currentCount < 100 ? 10 : 50;
                if (useDefaultAdaptiveProgress && (currentCount - lastReportedCount >= interval || currentCount == variables.Count))
                {
                    countProgress?.Report(currentCount);
                    lastReportedCount = currentCount;
                }
            }

            if (useDefaultAdaptiveProgress && variables.Count != lastReportedCount)
            {
                countProgress?.Report(variables.Count);
            }

            return results;
        }

        /// <summary>
        /// Messenger.Walk fills the list in place within the subtree under startOid. If it throws,
        /// the list is never returned, so partially collected variables are lost to the caller.
        /// </summary>
        private static List<Variable> ExecuteDefaultWalk(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            ObjectIdentifier startOid,
            int timeout)
        {
            var variables = new List<Variable>();
            Messenger.Walk(version, endpoint, community, startOid, variables, timeout, WalkMode.WithinSubtree);
            return variables;
        }

        private static List<Variable> ExecuteDirectWalk(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            ObjectIdentifier startOid,
            int timeout,
            SnmpWalkOptions walkOptions,
            IProgress<int> countProgress)
        {
            // GETBULK does not exist in SNMPv1, so a v1 walk always uses GETNEXT, even when
            // GetBulk or NextThenBulk was requested. NextThenBulk is treated the same as GetBulk
            // on this path.
            if ((walkOptions.ExecutionMode == SnmpWalkExecutionMode.GetBulk ||
                 walkOptions.ExecutionMode == SnmpWalkExecutionMode.NextThenBulk) &&
                version != VersionCode.V1)
            {
                return ExecuteGetBulkWalk(version, endpoint, community, startOid, timeout, walkOptions.BulkMaxRepetitions, countProgress, walkOptions.DiagnosticProgress);
            }

            return ExecuteGetNextWalk(version, endpoint, community, startOid, timeout, countProgress, walkOptions.DiagnosticProgress);
        }

        /// <summary>
        /// Each request asks for the successor of currentOid and takes the one variable it gets
        /// back. The walk ends when a stop condition is met or a cap is hit, and the count progress
        /// is forced once more at the end.
        /// </summary>
        private static List<Variable> ExecuteGetNextWalk(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            ObjectIdentifier startOid,
            int timeout,
            IProgress<int> countProgress,
            IProgress<string> diagnosticProgress)
        {
            var results = new List<Variable>();
            ObjectIdentifier currentOid = startOid;

            for (int requestIndex = 0; requestIndex < MaxDirectWalkRequests && results.Count < MaxDirectWalkItems; requestIndex++)
            {
                // Each request gets a fresh id from Messenger.NextRequestId so its response can be
                // told apart from earlier ones.
                var request = new GetNextRequestMessage(
                    Messenger.NextRequestId,
                    version,
                    community,
                    new List<Variable> { new Variable(currentOid) });

                ISnmpMessage response;
                try
                {
                    response = request.GetResponse(timeout, endpoint);
                }
                catch (TimeoutException)
                {
                    // A timeout on the very first request is rethrown, so the caller sees a failed
                    // walk. Once data has been collected, a timeout ends the walk with what it has
                    // and sends a diagnostic message.
                    if (results.Count == 0)
                    {
                        throw;
                    }

                    string stopMessage = $"GETNEXT 중단 - 부분 수집 후 타임아웃, 마지막 성공 OID: {currentOid}, 수집: {results.Count}";
                    ReportWalkDiagnostic(diagnosticProgress, stopMessage);
                    break;
                }
                catch (Exception ex) when (results.Count > 0)
                {
                    string stopMessage =
                        $"GETNEXT 중단 - 부분 수집 후 예외, 마지막 성공 OID: {currentOid}, 수집: {results.Count}, 예외: {DescribeException(ex)}";
                    ReportWalkDiagnostic(diagnosticProgress, stopMessage);
                    break;
                }

                ISnmpPdu responsePdu;
                try
                {
                    responsePdu = response.Pdu();
                }
                catch (Exception ex) when (results.Count > 0)
                {
                    string stopMessage =
                        $"GETNEXT 중단 - PDU 해석 예외, 마지막 성공 OID: {currentOid}, 수집: {results.Count}, 예외: {DescribeException(ex)}";
                    ReportWalkDiagnostic(diagnosticProgress, stopMessage);
                    break;
                }

                // NoSuchName is how SNMPv1 agents signal that nothing follows, so it ends the walk
                // normally.
                if (responsePdu.ErrorStatus.ToErrorCode() == ErrorCode.NoSuchName)
                {
                    break;
                }

                // This throw sits outside the try blocks, so any other error status propagates
                // even after partial collection, and the collected list is not returned.
                if (responsePdu.ErrorStatus.ToInt32() != (int)ErrorCode.NoError)
                {
                    throw ErrorException.Create("error in response", endpoint.Address, response);
                }

                if (responsePdu.Variables.Count == 0)
                {
                    break;
                }

                Variable candidate = responsePdu.Variables[0];
                // Stopping when the returned OID is not strictly greater than the previous one
                // prevents an endless loop against an agent that keeps answering with the same or
                // an earlier OID.
                if (ShouldStopDirectWalk(startOid, currentOid, candidate))
                {
                    break;
                }

                results.Add(candidate);
                currentOid = candidate.Id;
                ReportDirectWalkCount(countProgress, results.Count);
            }

            ReportDirectWalkCount(countProgress, results.Count, force: true);
            return results;
        }

        /// <summary>
        /// Each GETBULK uses zero non-repeaters and the clamped max-repetitions count, so one
        /// response can carry many successors of currentOid. The loop continues from the last
        /// accepted OID until a boundary, an empty response or a cap ends it.
        /// </summary>
        private static List<Variable> ExecuteGetBulkWalk(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            ObjectIdentifier startOid,
            int timeout,
            int maxRepetitions,
            IProgress<int> countProgress,
            IProgress<string> diagnosticProgress)
        {
            var results = new List<Variable>();
            ObjectIdentifier currentOid = startOid;
            // Set either when a returned variable fails the stop checks or when the item cap is
            // reached mid-response, so the outer loop ends without sending another request.
            bool reachedBoundary = false;

            for (int requestIndex = 0; requestIndex < MaxDirectWalkRequests && results.Count < MaxDirectWalkItems && !reachedBoundary; requestIndex++)
            {
                var request = new GetBulkRequestMessage(
                    Messenger.NextRequestId,
                    version,
                    community,
                    0,
                    maxRepetitions,
                    new List<Variable> { new Variable(currentOid) });

                ISnmpMessage response;
                try
                {
                    response = request.GetResponse(timeout, endpoint);
                }
                catch (TimeoutException)
                {
                    if (results.Count == 0)
                    {
                        throw;
                    }

                    string stopMessage = $"GETBULK 중단 - 부분 수집 후 타임아웃, 마지막 성공 OID: {currentOid}, 수집: {results.Count}";
                    ReportWalkDiagnostic(diagnosticProgress, stopMessage);
                    break;
                }
                catch (Exception ex) when (results.Count > 0)
                {
                    string stopMessage =
                        $"GETBULK 중단 - 부분 수집 후 예외, 마지막 성공 OID: {currentOid}, 수집: {results.Count}, 예외: {DescribeException(ex)}";
                    ReportWalkDiagnostic(diagnosticProgress, stopMessage);
                    break;
                }

                ISnmpPdu responsePdu;
                try
                {
                    responsePdu = response.Pdu();
                }
                catch (Exception ex) when (results.Count > 0)
                {
                    string stopMessage =
                        $"GETBULK 중단 - PDU 해석 예외, 마지막 성공 OID: {currentOid}, 수집: {results.Count}, 예외: {DescribeException(ex)}";
                    ReportWalkDiagnostic(diagnosticProgress, stopMessage);
                    break;
                }

                if (responsePdu.ErrorStatus.ToErrorCode() == ErrorCode.NoSuchName)
                {
                    break;
                }

                if (responsePdu.ErrorStatus.ToInt32() != (int)ErrorCode.NoError)
                {
                    throw ErrorException.Create("error in response", endpoint.Address, response);
                }

                if (responsePdu.Variables.Count == 0)
                {
                    break;
                }

                bool addedAny = false;
                // Variables in a response are accepted in order up to the first one that fails the
                // stop checks. Everything after it in the same response is discarded, because bulk
                // replies run past the end of the subtree.
                foreach (Variable candidate in responsePdu.Variables)
                {
                    if (ShouldStopDirectWalk(startOid, currentOid, candidate))
                    {
                        reachedBoundary = true;
                        break;
                    }

                    results.Add(candidate);
                    currentOid = candidate.Id;
                    addedAny = true;
                    ReportDirectWalkCount(countProgress, results.Count);

                    // The cap is checked per item because a single bulk response can carry the
                    // count past MaxDirectWalkItems, which the outer loop condition checks only
                    // between requests.
                    if (results.Count >= MaxDirectWalkItems)
                    {
                        reachedBoundary = true;
                        break;
                    }
                }

                if (!addedAny)
                {
                    break;
                }
            }

            ReportDirectWalkCount(countProgress, results.Count, force: true);
            return results;
        }

        /// <summary>
        /// Stops on any of three conditions: an exception marker, an OID outside the root subtree,
        /// or an OID not strictly after the previous one. For example, with root 1.3.6.1.2.1 and
        /// previous 1.3.6.1.2.1.1.5.0, a candidate 1.3.6.1.2.2.1.1.0 stops the walk because it
        /// leaves the subtree.
        /// </summary>
        private static bool ShouldStopDirectWalk(ObjectIdentifier rootOid, ObjectIdentifier previousOid, Variable variable)
        {
            return IsTerminalSnmpData(variable.Data) ||
                   !IsWithinSubtree(rootOid, variable.Id) ||
                   variable.Id.CompareTo(previousOid) <= 0;
        }

        private static bool IsTerminalSnmpData(ISnmpData data)
        {
            return data is EndOfMibView || data is NoSuchObject || data is NoSuchInstance;
        }

        /// <summary>
        /// Compares numeric components rather than string prefixes, and only strict descendants
        /// count, so the root OID itself is outside its own subtree. With root 1.3.6.1.2.1,
        /// 1.3.6.1.2.1.1.1.0 is inside, while 1.3.6.1.2.10.1 is outside because its sixth component
        /// is 10, not 1.
        /// </summary>
        private static bool IsWithinSubtree(ObjectIdentifier rootOid, ObjectIdentifier candidateOid)
        {
            uint[] root = rootOid.ToNumerical();
            uint[] candidate = candidateOid.ToNumerical();

            if (candidate.Length <= root.Length)
            {
                return false;
            }

            for (int i = 0; i < root.Length; i++)
            {
                if (candidate[i] != root[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Throttles count reports to every 10 items below 100 and every 50 from 100 on, giving 10,
        /// 20, …, 90, 100, 150, 200 and so on. With force set, the current count is reported
        /// regardless, including zero.
        /// </summary>
        private static void ReportDirectWalkCount(IProgress<int> countProgress, int count, bool force = false)
        {
            if (countProgress == null)
            {
                return;
            }

            int interval = count < 100 ? 10 : 50;
            if (force || (count > 0 && count % interval == 0))
            {
                countProgress.Report(count);
            }
        }

        private static void ReportWalkDiagnostic(IProgress<string> diagnosticProgress, string message)
        {
            diagnosticProgress?.Report(message);
        }

        /// <summary>
        /// Flattens the exception and all its inner exceptions into one line, outermost first, such
        /// as "ErrorException: message -&gt; SocketException: message".
        /// </summary>
        private static string DescribeException(Exception ex)
        {
            var parts = new List<string>();
            Exception current = ex;
            while (current != null)
            {
                parts.Add($"{current.GetType().Name}: {current.Message}");
                current = current.InnerException;
            }

            return string.Join(" -> ", parts);
        }

        /// <summary>
        /// Returns a new options object, so the caller's instance is never modified. Null falls
        /// back to SnmpWalkOptions.Default, an undefined enum value becomes Default mode, and
        /// BulkMaxRepetitions is clamped to 1–50 (0 becomes 1, 200 becomes 50). DiagnosticProgress
        /// is passed through unchanged.
        /// </summary>
        private static SnmpWalkOptions NormalizeWalkOptions(SnmpWalkOptions walkOptions)
        {
            SnmpWalkOptions options = walkOptions ?? SnmpWalkOptions.Default;
            SnmpWalkExecutionMode executionMode = Enum.IsDefined(typeof(SnmpWalkExecutionMode), options.ExecutionMode)
                ? options.ExecutionMode
                : SnmpWalkExecutionMode.Default;
            int bulkMaxRepetitions = Math.Max(1, Math.Min(50, options.BulkMaxRepetitions));

            return new SnmpWalkOptions
            {
                ExecutionMode = executionMode,
                BulkMaxRepetitions = bulkMaxRepetitions,
                DiagnosticProgress = options.DiagnosticProgress
            };
        }

        /// <summary>
        /// SNMP WALK with manufacturer-specific OID support
        /// </summary>
        public async Task<List<(string oid, string value, string source)>> WalkEnterpriseAsync(
            string ipAddress,
            string manufacturer,
            string community = "public",
            VersionCode version = VersionCode.V2)
        {
            // Each enterprise number returned for the manufacturer is walked in turn under the
            // private-enterprises arc 1.3.6.1.4.1. Every row is tagged with the manufacturer name,
            // and a null or empty manufacturer yields an empty list. WalkAsync runs with its
            // default timeout and no options, so a failed walk of one arc gives no rows and no
            // diagnostic message.
            var results = new List<(string oid, string value, string source)>();

            // Get enterprise OID for manufacturer
            if (!string.IsNullOrEmpty(manufacturer))
            {
                var enterpriseNumbers = PrinterOidConstants.GetEnterpriseNumbers(manufacturer);
                foreach (var enterpriseNumber in enterpriseNumbers)
                {
                    var enterpriseOid = $"1.3.6.1.4.1.{enterpriseNumber}";
                    var enterpriseResults = await WalkAsync(ipAddress, community, enterpriseOid, version);
                    foreach (var result in enterpriseResults)
                    {
                        results.Add((result.oid, result.value, $"Enterprise-{manufacturer}"));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Comprehensive SNMP WALK with manufacturer-specific fallback
        /// </summary>
        public async Task<List<(string oid, string value, string source)>> WalkWithEnterpriseAsync(
            string ipAddress,
            string manufacturer = null,
            string community = "public",
            VersionCode version = VersionCode.V2)
        {
            // Rows from the standard MIB-2 walk come first, tagged "Standard", followed by any
            // enterprise rows. WalkAsync catches errors raised inside the walk, so a failure in
            // one walk generally does not prevent the other.
            var allResults = new List<(string oid, string value, string source)>();

            // Standard MIB WALK
            var standardResults = await WalkAsync(ipAddress, community, "1.3.6.1.2.1", version);
            foreach (var result in standardResults)
            {
                allResults.Add((result.oid, result.value, "Standard"));
            }

            // Manufacturer-specific WALK if manufacturer is known
            if (!string.IsNullOrEmpty(manufacturer))
            {
                var enterpriseResults = await WalkEnterpriseAsync(ipAddress, manufacturer, community, version);
                allResults.AddRange(enterpriseResults);
            }

            return allResults;
        }

        /// <summary>
        /// SNMP 변수 값을 문자열로 변환 (6바이트 값은 MAC 주소 형식)
        /// </summary>
        private string FormatVariableValue(Variable variable)
        {
            // An octet string of exactly six bytes is always printed as a MAC address, even when
            // it is printable text; the six bytes of "abcdef" become 61:62:63:64:65:66.
            if (variable.Data is OctetString octetString)
            {
                byte[] raw = octetString.GetRaw();
                if (raw.Length == 6)
                {
                    return FormatMacAddress(raw);
                }

                // Leading and trailing NULs and spaces are trimmed. Encoding.ASCII decodes bytes
                // above 0x7F as '?', which is not a control character, so such values still come
                // out as text.
                string textValue = System.Text.Encoding.ASCII
                    .GetString(raw)
                    .Trim('\0', ' ');

                // A value that is blank after trimming, or that has any control character left, is
                // shown instead as lowercase colon-separated hex of all the raw bytes, for example
                // 0a:ff:00.
                if (string.IsNullOrWhiteSpace(textValue) || textValue.Any(c => char.IsControl(c)))
                {
                    return BitConverter.ToString(raw).Replace('-', ':').ToLowerInvariant();
                }

                return textValue;
            }

            // Types other than octet strings, such as integers, counters and OIDs, use the
            // library's own string form.
            return variable.Data.ToString();
        }

        /// <summary>
        /// 바이트 배열 MAC 주소를 문자열로 변환 (마스킹 지원)
        /// </summary>
        public static string FormatMacAddress(byte[] macBytes, bool mask = false)
        {
            // Null or empty input gives an empty string. Otherwise each byte becomes two hex
            // digits, joined with colons and lowercased, such as 00:1a:2b:3c:4d:5e.
            if (macBytes == null || macBytes.Length == 0)
                return string.Empty;

            var formatted = macBytes.Select(b => b.ToString("X2")).ToArray();

            // Masking replaces the last three bytes, so 00:1a:2b:3c:4d:5e becomes
            // 00:1a:2b:xx:xx:xx. With fewer than three bytes the index check skips negative
            // positions and every byte is masked.
            if (mask)
            {
                // 하위 3바이트(6자리)만 마스킹
                for (int i = formatted.Length - 3; i < formatted.Length; i++)
                {
                    if (i >= 0 && i < formatted.Length)
                    {
                        formatted[i] = "xx";
                    }
                }
            }

            return string.Join(":", formatted).ToLowerInvariant();
        }
    }
}
