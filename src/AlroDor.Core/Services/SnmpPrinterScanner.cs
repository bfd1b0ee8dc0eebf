/*
 * Discovers printers on the local subnet over SNMP and can optionally enrich each one with IPP
 * capabilities. ScanPrintersAsync expands the local address and mask into an address range and
 * probes up to 32 addresses at a time through GetPrinterInfo. It then hands the printers it found
 * to the IPP callback, using a model-name guess when that callback fails. For each community
 * string, GetPrinterInfo runs a staged probe: one sysDescr GET decides whether to go on, then
 * model OIDs, then vendor, name, serial and sysObjectID. An optional subtree walk serves as a
 * fallback, and extra serial OIDs are tried when no serial was found. Single GETs and walks retry
 * with the other SNMP version when they get no answer, and PrinterIdentityResolver makes the final
 * printer/not-printer decision.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Core printer scanner class.
    /// Searches for printers via SNMP and extracts model information.
    /// </summary>
    public class SnmpPrinterScanner
    {
        #region Private Fields

        /// <summary>
        /// The same parsing service instance is handed to the identity resolver in the constructor,
        /// so both use the same parsing behaviour.
        /// </summary>
        private readonly PrinterModelParsingService _parsingService;
        private readonly SnmpCommunicationService _snmpService;
        private readonly PrinterIdentityResolver _identityResolver;

        // IPP 기능 조회 콜백
        private Func<string, Task<IppCapabilitiesResult>> _ippQueryCallback;

        /// <summary>
        /// Default timeout in milliseconds for each SNMP request. The scan path also passes it on
        /// as the total budget for a walk fallback.
        /// </summary>
        private const int SnmpTimeout = 3000;
        /// <summary>
        /// Subtrees walked in this order by ProbePrinterSnmpDataByWalk: the MIB-II system group,
        /// the Host Resources device table and the Printer MIB general table. When two roots return
        /// the same OID, the earlier root's value is kept.
        /// </summary>
        private static readonly string[] ManualWalkRootOids =
        {
            "1.3.6.1.2.1.1",
            "1.3.6.1.2.1.25.3.2",
            "1.3.6.1.2.1.43.5.1.1",
        };
        #endregion

        #region Constructor

        public SnmpPrinterScanner()
        {
            _parsingService = new PrinterModelParsingService();
            _snmpService = new SnmpCommunicationService();
            // The resolver is built from the already constructed parsing service, so
            // _parsingService must be assigned first.
            _identityResolver = new PrinterIdentityResolver(_parsingService);
        }

        #endregion

        #region IPP Query Callback

        /// <summary>
        /// IPP 기능 조회 콜백 설정
        /// </summary>
        public void SetIppQueryCallback(Func<string, Task<IppCapabilitiesResult>> callback)
        {
            // Replaces any earlier callback, and null turns the IPP step off. The field is read
            // only after the SNMP pass finishes, so setting it during a scan affects that scan's
            // IPP step.
            _ippQueryCallback = callback;
        }

        #endregion

        #region Public Scan Methods

        /// <summary>
        /// IP 범위 스캔하여 프린터 목록 검색 (SNMP + IPP)
        /// </summary>
        /// <param name="statusReporter">상태 메시지 전달용</param>
        /// <param name="progressReporter">진행율 전달용 (0~100)</param>
        /// <param name="snmpVersion">SNMP 버전 (V1 또는 V2, 기본값: V2)</param>
        /// <param name="cancellationToken">취소 토큰</param>
        /// <param name="printerDiscovered">프린터 1대 발견 시 즉시 호출되는 콜백</param>
        /// <returns>발견된 프린터 목록</returns>
        public virtual async Task<List<PrinterInfo>> ScanPrintersAsync(
            IProgress<string> statusReporter = null,
            IProgress<int> progressReporter = null,
            VersionCode snmpVersion = VersionCode.V2,
            CancellationToken cancellationToken = default,
            Action<PrinterInfo> printerDiscovered = null)
        {
            // If no local address or mask can be found, an empty list is returned and nothing is
            // probed.
            var (ip, mask) = NetworkDiscoveryHelper.GetLocalIpAndMask();
            if (ip == null || mask == null)
            {
                statusReporter?.Report("IP 정보를 찾을 수 없습니다.");
                return new List<PrinterInfo>();
            }

            // Every address in the range is probed once, and total is the size of this array.
            var ipList = NetworkDiscoveryHelper.GetIpRange(ip, mask);
            statusReporter?.Report($"프린터 검색 중... ({ipList.Length}개 IP)");

            int total = ipList.Length;
            int current = 0;
            int foundCount = 0;
            // Results are stored by position, so each worker writes only its own slot without a
            // lock. The returned list follows ipList order, not the order in which probes
            // finished.
            var results = new PrinterInfo[total];

            // Task.Run keeps the blocking Parallel.For off the caller's thread. If the token is
            // already canceled before the task starts, the await itself throws instead of reaching
            // the check below.
            await Task.Run(() =>
            {
                try
                {
                    // At most 32 addresses are probed at once. Each probe blocks its worker for up
                    // to timeout per GET, and up to twice that when the version retry in
                    // GetSnmpValue also gets no answer.
                    Parallel.For(0, total, new ParallelOptions
                    {
                        MaxDegreeOfParallelism = 32,
                        CancellationToken = cancellationToken
                    }, i =>
                    {
                        // Iterations that were already scheduled when cancellation arrives return
                        // without probing.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // current and foundCount are passed by ref so that every worker updates
                        // these two locals through Interlocked.
                        ScanSingleAddress(
                            ipList[i],
                            snmpVersion,
                            i,
                            total,
                            results,
                            ref current,
                            ref foundCount,
                            statusReporter,
                            progressReporter,
                            cancellationToken,
                            printerDiscovered);
                    });
                }
                catch (OperationCanceledException)
                {
                    // 취소됨
                }
            }, cancellationToken);

            // On cancellation, partial results are discarded and an empty list is returned, even
            // though printerDiscovered may already have reported some printers.
            if (cancellationToken.IsCancellationRequested)
            {
                return new List<PrinterInfo>();
            }

            // 프린터만 필터링
            var foundPrinters = results.Where(r => r != null).Select(r => r).ToList();

            // IPP 기능 조회 (콜백이 설정된 경우)
            if (_ippQueryCallback != null && foundPrinters.Any() && !cancellationToken.IsCancellationRequested)
            {
                // The IPP step runs only when a callback is set, at least one printer was found
                // and the scan was not canceled. It updates the same PrinterInfo objects already
                // passed to printerDiscovered.
                statusReporter?.Report($"프린터 {foundPrinters.Count}대 IPP 기능 조회 중...");
                try
                {
                    await QueryIppCapabilitiesAsync(foundPrinters, cancellationToken);
                    statusReporter?.Report("IPP 조회 완료");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the IPP step reaches the caller as an exception, unlike
                    // cancellation during the SNMP pass, which returns an empty list.
                    throw;
                }
                catch (Exception)
                {
                    // IPP 조회 실패 시 프린터 검색 결과는 유지
                }
            }

            // Other IPP failures are swallowed, so the list keeps whatever capability fields were
            // set before the failure.
            return foundPrinters;
        }

        /// <summary>
        /// Runs on a Parallel.For worker thread for one address and records its result, the shared
        /// counters and the progress reports.
        /// </summary>
        private void ScanSingleAddress(
            IPAddress ipAddress,
            VersionCode snmpVersion,
            int index,
            int total,
            PrinterInfo[] results,
            ref int current,
            ref int foundCount,
            IProgress<string> statusReporter,
            IProgress<int> progressReporter,
            CancellationToken cancellationToken,
            Action<PrinterInfo> printerDiscovered)
        {
            // This overload uses the "public" community, no walk fallback and SnmpTimeout. It
            // returns null both for non-printers and when an exception occurs.
            var printerInfo = GetPrinterInfo(ipAddress, snmpVersion);
            // Each index is written by exactly one worker, so no synchronization is needed for the
            // array.
            results[index] = printerInfo;

            if (printerInfo != null)
            {
                // The count is incremented before the status message below, so that message can
                // include this printer. printerDiscovered is then invoked on this worker thread,
                // possibly at the same time as other workers, so a UI handler must marshal to its
                // own thread.
                Interlocked.Increment(ref foundCount);

                // 프린터 1대 발견 시 즉시 콜백 호출 → UI에 바로 표시
                printerDiscovered?.Invoke(printerInfo);
            }

            // Interlocked.Increment gives each finished address a unique number. For example, with
            // total 254, the 127th address reports 127*100/254 = 50. Reports can still arrive out
            // of order because reporting happens after the increment.
            int scanned = Interlocked.Increment(ref current);
            // Integer division means 100 is reported only when scanned equals total.
            progressReporter?.Report(scanned * 100 / total);

            // 10개마다 또는 마지막에 상태 업데이트 (UI 스레드 부하 감소)
            if (scanned % 10 == 0 || scanned == total)
            {
                // foundCount is read without Interlocked, so the number in the message is a
                // snapshot that other workers may change right after.
                if (!cancellationToken.IsCancellationRequested)
                {
                    statusReporter?.Report($"{scanned}/{total} 검사 중... (프린터 {foundCount}대 발견)");
                }
            }
        }

        /// <summary>
        /// 발견된 프린터들의 IPP 기능 조회 (병렬 실행)
        /// </summary>
        private async Task QueryIppCapabilitiesAsync(List<PrinterInfo> printers, CancellationToken cancellationToken)
        {
            // Same guard as in ScanPrintersAsync, so the method is also safe to call when no
            // callback is set.
            if (_ippQueryCallback == null)
            {
                return;
            }

            // 병렬 처리 (최대 5개 동시)
            using (var semaphore = new SemaphoreSlim(5))
            {
                // One task per printer starts immediately, and the semaphore limits callback calls
                // to 5 at once.
                await Task.WhenAll(printers.Select(async printer =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The wait is outside the try, so a wait canceled by the token throws without
                    // releasing a slot it never acquired.
                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // The callback receives the printer's IP string.
                        var result = await _ippQueryCallback(printer.IP);

                        // The flag is set before the result is checked, so it means a query was
                        // attempted, whether or not IPP answered.
                        printer.IppQueried = true; // 조회 완료 표시

                        // A null result throws when this property is read; the general catch below
                        // handles it and falls back to the estimate.
                        if (result.IsAvailable)
                        {
                            // Capabilities, including A3 support and the print method, are copied
                            // only when IPP reported itself available.
                            printer.SupportsColor = result.SupportsColor;
                            printer.SupportsDuplex = result.SupportsDuplex;
                            printer.SupportsManualFeed = result.SupportsManualFeed;
                            printer.SupportsA3 = result.SupportsA3;
                            printer.PrinterMethod = result.PrinterMethod; // IPP 출력 방식
                        }
                        else
                        {
                            // IPP 조회 실패 시 모델명으로 추정
                            EstimateCapabilitiesFromModel(printer);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so that Task.WhenAll completes as canceled and
                        // ScanPrintersAsync passes the cancellation on to its caller.
                        throw;
                    }
                    catch
                    {
                        // Any other callback error still counts as queried and falls back to the
                        // model-name estimate.
                        printer.IppQueried = true; // 오류 발생해도 조회 완료로 표시
                        EstimateCapabilitiesFromModel(printer);
                    }
                    finally
                    {
                        // Released in finally so the slot is freed on the early return and on
                        // every exception after the wait succeeded.
                        semaphore.Release();
                    }
                }));
            }
        }

        /// <summary>
        /// 모델명으로 기능 추정 (IPP 조회 실패 시)
        /// </summary>
        private void EstimateCapabilitiesFromModel(PrinterInfo printer)
        {
            // Lowercasing makes the substring checks case-insensitive. A null model becomes "",
            // which matches no color token but does pass the duplex rule, giving color false and
            // duplex true.
            string model = (printer.Model ?? "").ToLowerInvariant();

            // 컬러 여부 추정
            if (model.Contains("color") || model.Contains("colour") ||
                model.Contains("clr") || model.Contains("clj") ||  // CLJ = Color LaserJet
                model.Contains("cp") || model.Contains("clp") ||
                model.Contains("clx") || model.Contains("wf-c") ||
                model.Contains("mc") || model.Contains("mfc-") ||
                model.Contains("cm") || model.Contains("cx") ||
                model.Contains("officejet") || model.Contains("designjet") ||  // HP 잉크젯/디자인젯
                model.Contains("photosmart") || model.Contains("pixma") ||  // HP Photosmart, Canon Pixma
                model.Contains("phaser") || (model.Contains("workcentre") && !model.Contains("mono")))  // Xerox 컬러 계열
            {
                // Any listed substring anywhere in the name counts. For example, "xerox workcentre
                // 5335" matches "workcentre" and has no "mono", so color is true, while "laserjet
                // pro m404" matches nothing and gets false.
                printer.SupportsColor = true;
            }
            else
            {
                printer.SupportsColor = false;
            }

            // 양면 여부 추정 (대부분 양면 지원으로 가정 - 최근 프린터 기준)
            if (model.Contains("duplex") || model.Contains("d") ||
                !model.Contains("mono") && !model.Contains("express") && !model.Contains("lite"))
            {
                // && binds tighter than ||, so the test reads: contains "d", or contains none of
                // "mono", "express" or "lite". For example, "sl-m2020 express" has no "d" and has
                // "express", so duplex is false, while "laserjet pro m404" gets true.
                printer.SupportsDuplex = true;
            }
            else
            {
                // SupportsA3 and PrinterMethod are not touched by the estimate, and manual feed is
                // then forced to false.
                printer.SupportsDuplex = false;
            }

            // 수동급지: IPP 조회 실패 시 판단 불가로 기본값 false 유지
            printer.SupportsManualFeed = false;
        }

        #endregion

        #region SNMP Query Methods

        /// <summary>
        /// 특정 IP의 프린터 정보 조회
        /// </summary>
        public PrinterInfo GetPrinterInfo(IPAddress ip, VersionCode snmpVersion = VersionCode.V1)
        {
            // Defaults to V1 here, while ScanPrintersAsync passes its own version, which defaults
            // to V2.
            return GetPrinterInfo(ip, snmpVersion, new[] { "public" });
        }

        /// <summary>
        /// 특정 IP의 프린터 정보 조회 (다중 커뮤니티 시도)
        /// </summary>
        /// <param name="ip">대상 IP</param>
        /// <param name="snmpVersion">SNMP 버전</param>
        /// <param name="communities">시도할 community 목록</param>
        public PrinterInfo GetPrinterInfo(IPAddress ip, VersionCode snmpVersion, IEnumerable<string> communities)
        {
            // Walk fallback is off in this overload.
            return GetPrinterInfo(ip, snmpVersion, communities, enableWalkFallback: false);
        }

        /// <summary>
        /// 특정 IP의 프린터 정보 조회 (다중 커뮤니티 시도, walk fallback 옵션)
        /// </summary>
        /// <param name="ip">대상 IP</param>
        /// <param name="snmpVersion">SNMP 버전</param>
        /// <param name="communities">시도할 community 목록</param>
        /// <param name="enableWalkFallback">전용 OID 실패 시 walk fallback 시도 여부</param>
        public PrinterInfo GetPrinterInfo(IPAddress ip, VersionCode snmpVersion, IEnumerable<string> communities, bool enableWalkFallback)
        {
            // SnmpTimeout applies to each individual request, not to the whole probe.
            return GetPrinterInfo(ip, snmpVersion, communities, enableWalkFallback, SnmpTimeout);
        }

        /// <summary>
        /// 특정 IP의 프린터 정보 조회 (다중 커뮤니티 시도, timeout 지정 가능)
        /// </summary>
        public virtual PrinterInfo GetPrinterInfo(IPAddress ip, VersionCode snmpVersion, IEnumerable<string> communities, bool enableWalkFallback, int timeoutMs)
        {
            // Any exception yields null, so callers cannot tell a failure apart from a device that
            // is not a printer.
            try
            {
                // A null list returns null. An empty or all-blank list also ends with null after
                // the loop.
                if (communities == null)
                {
                    return null;
                }

                // Port 161 is the standard SNMP agent port.
                IPEndPoint endpoint = new IPEndPoint(ip, 161);

                foreach (var community in communities)
                {
                    // Blank community entries are skipped, and all others are trimmed before use.
                    if (string.IsNullOrWhiteSpace(community))
                    {
                        continue;
                    }

                    var communityValue = community.Trim();
                    var communityOctet = new OctetString(communityValue);
                    // timeoutMs is passed to each GET inside the probe, so one probe can take
                    // several timeouts in total.
                    var snmpData = ProbePrinterSnmpData(endpoint, communityOctet, snmpVersion, timeoutMs);

                    // When the device is not a printer candidate with this community, an optional
                    // walk is tried with the same community before moving on to the next one.
                    if (!IsPrinterCandidate(snmpData))
                    {
                        if (enableWalkFallback)
                        {
                            // The same timeoutMs becomes the total time budget shared by all
                            // walked subtrees.
                            PrinterInfo fallbackPrinterInfo = TryBuildFromWalkSearch(ip, communityValue, snmpVersion, timeoutMs);
                            if (fallbackPrinterInfo != null)
                            {
                                return fallbackPrinterInfo;
                            }
                        }

                        continue;
                    }

                    // The serial lookup runs before BuildPrinterInfo so that the identity input
                    // already carries any fallback serial.
                    EnsureReliableSerialForProbeData(ip, communityValue, snmpVersion, timeoutMs, snmpData);
                    // The first community that yields a resolved identity wins, and later
                    // communities are not tried.
                    var printerInfo = BuildPrinterInfo(ip, snmpData);
                    if (printerInfo != null)
                    {
                        return printerInfo;
                    }

                    // A candidate that the resolver rejected still gets a walk attempt before the
                    // next community.
                    if (enableWalkFallback)
                    {
                        PrinterInfo fallbackPrinterInfo = TryBuildFromWalkSearch(ip, communityValue, snmpVersion, timeoutMs);
                        if (fallbackPrinterInfo != null)
                        {
                            return fallbackPrinterInfo;
                        }
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Probes in stages and returns early with partly filled data. The early returns leave
        /// PrtModel and HrDeviceDescr empty, so the caller's IsPrinterCandidate check is false for
        /// them.
        /// </summary>
        private SnmpProbeData ProbePrinterSnmpData(IPEndPoint endpoint, OctetString community, VersionCode snmpVersion, int timeoutMs)
        {
            // sysDescr.0 is fetched first on its own, so non-printers cost only this GET, or two
            // when the version retry runs.
            string sysDescr = GetSnmpValue(snmpVersion, endpoint, community, "1.3.6.1.2.1.1.1.0", timeoutMs);
            var snmpData = new SnmpProbeData
            {
                SysDescr = sysDescr
            };

            // Stops unless sysDescr parses successfully or names a known manufacturer.
            if (!ShouldContinueBySysDescr(sysDescr))
            {
                return snmpData;
            }

            // The model candidates plus hrDeviceDescr for device index 1 are fetched one OID per
            // request, each with its own version retry.
            var modelValues = GetSnmpValuesIndividually(
                endpoint,
                community,
                snmpVersion,
                PrinterOidConstants.Standard.ModelNameGetCandidates.Concat(new[] { "1.3.6.1.2.1.25.3.2.1.3.1" }),
                timeoutMs);

            (string prtModel, string prtModelSourceOid) = ResolveRequestedValue(modelValues, PrinterOidConstants.Standard.ModelNameGetCandidates);
            snmpData.PrtModel = prtModel;
            snmpData.PrtModelSourceOid = prtModelSourceOid;
            // A missing or unanswered hrDeviceDescr is stored as null.
            snmpData.HrDeviceDescr = modelValues.TryGetValue("1.3.6.1.2.1.25.3.2.1.3.1", out var hrDeviceDescr) ? hrDeviceDescr : null;
            // Stores the preliminary manufacturer and model parsed from the three text sources for
            // the identity resolver to use later.
            ApplyInitialNormalizedIdentity(snmpData);

            // SysDescr/HrDeviceDescr/PrtModel 기준으로 예비 파싱해서 후보 판정
            if (!IsPrinterCandidate(snmpData))
            {
                // A device continues only when a model OID or hrDeviceDescr answered.
                return snmpData;
            }

            // Vendor candidates, sysDescr, sysObjectID, printer name and serial are requested in
            // one GetSnmpValues call. That call is given no SNMP version argument.
            var extendedValues = _snmpService.GetSnmpValues(
                endpoint,
                community,
                PrinterOidConstants.Standard.VendorNameGetCandidates.Concat(new[]
                {
                    "1.3.6.1.2.1.1.1.0",
                    "1.3.6.1.2.1.1.2.0",
                    "1.3.6.1.2.1.43.5.1.1.16.1",
                    "1.3.6.1.2.1.43.5.1.1.17.1"
                }),
                timeoutMs);

            (string prtVendor, string prtVendorSourceOid) = ResolveRequestedValue(extendedValues, PrinterOidConstants.Standard.VendorNameGetCandidates);
            snmpData.PrtVendor = prtVendor;
            snmpData.PrtVendorSourceOid = prtVendorSourceOid;
            // The re-read sysDescr replaces the first one only when it is non-blank.
            snmpData.SysDescr = extendedValues.TryGetValue("1.3.6.1.2.1.1.1.0", out var extendedSysDescr) &&
                                !string.IsNullOrWhiteSpace(extendedSysDescr)
                ? extendedSysDescr
                : snmpData.SysDescr;
            snmpData.SysObjectId = extendedValues.TryGetValue("1.3.6.1.2.1.1.2.0", out var extendedSysObjectId)
                ? extendedSysObjectId
                : null;
            // The printer name and serial come from the Printer MIB general table for printer
            // index 1.
            snmpData.PrtName = extendedValues.TryGetValue("1.3.6.1.2.1.43.5.1.1.16.1", out var standardPrtName)
                ? standardPrtName
                : null;
            // The serial is normalized here, and EnsureReliableSerialForProbeData normalizes it
            // again later.
            snmpData.Serial = extendedValues.TryGetValue("1.3.6.1.2.1.43.5.1.1.17.1", out var standardSerialNumber)
                ? PrinterSerialNumberHelper.NormalizeReliableSerialNumber(standardSerialNumber)
                : null;

            return snmpData;
        }

        /// <summary>
        /// Returns true when sysDescr parses fully, or when the parse at least yields a known
        /// manufacturer. Blank input returns false without parsing.
        /// </summary>
        private bool ShouldContinueBySysDescr(string sysDescr)
        {
            if (string.IsNullOrWhiteSpace(sysDescr))
            {
                return false;
            }

            var sysDescrParse = _parsingService.ParseDeviceInfo(sysDescr);
            if (sysDescrParse.IsSuccess)
            {
                return true;
            }

            if (_parsingService.IsKnownManufacturer(sysDescrParse.Manufacturer))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks each root within one overall time budget. For example, with a budget of 3000 ms
        /// and a first root that takes 1200 ms, the second root gets 1800 ms. When the budget runs
        /// out, the remaining roots are skipped.
        /// </summary>
        private SnmpProbeData ProbePrinterSnmpDataByWalk(IPAddress ip, string community, VersionCode snmpVersion, int totalWalkTimeoutMs)
        {
            var collected = new Dictionary<string, string>(StringComparer.Ordinal);
            var stopwatch = Stopwatch.StartNew();

            foreach (var rootOid in ManualWalkRootOids)
            {
                int remainingBudgetMs = totalWalkTimeoutMs - (int)stopwatch.ElapsedMilliseconds;
                if (remainingBudgetMs <= 0)
                {
                    break;
                }

                var walkRows = WalkWithVersionFallback(ip, community, rootOid, snmpVersion, remainingBudgetMs);
                foreach (var row in walkRows)
                {
                    // The first value seen for an OID is kept. Blank values are stored as null and
                    // others are trimmed.
                    if (!collected.ContainsKey(row.Item1))
                    {
                        collected[row.Item1] = string.IsNullOrWhiteSpace(row.Item2) ? null : row.Item2.Trim();
                    }
                }
            }

            (string prtModel, string prtModelSourceOid) = ResolveWalkValue(collected, PrinterOidConstants.Standard.ModelNameWalkCandidates);
            // Each TryGetValue leaves its variable null when the OID was not collected.
            collected.TryGetValue("1.3.6.1.2.1.25.3.2.1.3.1", out var hrDeviceDescr);
            (string prtVendor, string prtVendorSourceOid) = ResolveWalkValue(collected, PrinterOidConstants.Standard.VendorNameWalkCandidates);
            collected.TryGetValue("1.3.6.1.2.1.1.1.0", out var sysDescr);
            collected.TryGetValue("1.3.6.1.2.1.1.2.0", out var sysObjectId);
            collected.TryGetValue("1.3.6.1.2.1.43.5.1.1.16.1", out var prtName);
            collected.TryGetValue("1.3.6.1.2.1.43.5.1.1.17.1", out var serial);

            // When no model OID answered, the printer name is used as the model and its OID is
            // recorded as the source.
            if (string.IsNullOrWhiteSpace(prtModel) && !string.IsNullOrWhiteSpace(prtName))
            {
                prtModel = prtName;
                prtModelSourceOid = "1.3.6.1.2.1.43.5.1.1.16.1";
            }

            // InitialParsedManufacturer and InitialParsedModel stay null on this path, unlike the
            // GET-based probe.
            return new SnmpProbeData
            {
                PrtModel = prtModel,
                PrtModelSourceOid = prtModelSourceOid,
                HrDeviceDescr = hrDeviceDescr,
                PrtVendor = prtVendor,
                PrtVendorSourceOid = prtVendorSourceOid,
                SysDescr = sysDescr,
                SysObjectId = sysObjectId,
                PrtName = prtName,
                Serial = PrinterSerialNumberHelper.NormalizeReliableSerialNumber(serial)
            };
        }

        /// <summary>
        /// Returns null when there is no time budget or when the walk found none of the four
        /// identifying fields.
        /// </summary>
        private PrinterInfo TryBuildFromWalkSearch(IPAddress ip, string community, VersionCode snmpVersion, int walkTimeoutMs)
        {
            if (walkTimeoutMs <= 0)
            {
                return null;
            }

            var walkData = ProbePrinterSnmpDataByWalk(ip, community, snmpVersion, walkTimeoutMs);
            // This gate is looser than IsPrinterCandidate: sysDescr or the printer name alone is
            // enough, and the identity resolver makes the final decision.
            if (!HasWalkSearchCandidate(walkData))
            {
                return null;
            }
            // Serial fallback GETs get the full walk budget each, on top of the time already spent
            // walking.
            EnsureReliableSerialForProbeData(ip, community, snmpVersion, Math.Max(1, walkTimeoutMs), walkData);
            return BuildPrinterInfo(ip, walkData);
        }

        /// <summary>
        /// The first candidate in list order with a non-blank value wins, and its value is trimmed.
        /// For example, with candidates [A, B], A=" " and B="M404", the result is ("M404", B).
        /// </summary>
        private static (string value, string sourceOid) ResolveRequestedValue(IReadOnlyDictionary<string, string> response, IEnumerable<string> candidateOids)
        {
            foreach (var candidateOid in candidateOids)
            {
                string value = TryGetNonEmptyValue(response, candidateOid);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return (value, candidateOid);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// SNMP walk 결과에서 후보 OID 값을 확정한다.
        /// 우선순위:
        /// 1) exact match
        /// 2) OID+".1" normalized match
        /// 3) key starts with OID+"." and value non-empty (index 1.1 선호)
        /// </summary>
        private static (string value, string sourceOid) ResolveWalkValue(IReadOnlyDictionary<string, string> response, IEnumerable<string> candidateOids)
        {
            // Candidates are tried in list order, and each one goes through three steps before the
            // next candidate is tried.
            foreach (var candidateOid in candidateOids)
            {
                string exactValue = TryGetNonEmptyValue(response, candidateOid);
                if (!string.IsNullOrWhiteSpace(exactValue))
                {
                    return (exactValue, candidateOid);
                }

                // The ".1" suffix is tried only for OIDs that do not already end in ".1". For
                // example, "X.2" is not present but "X.2.1" is, so ("X.2.1" value, "X.2.1") is
                // returned.
                if (!candidateOid.EndsWith(".1", StringComparison.Ordinal))
                {
                    string normalizedOid = candidateOid + ".1";
                    string normalizedValue = TryGetNonEmptyValue(response, normalizedOid);
                    if (!string.IsNullOrWhiteSpace(normalizedValue))
                    {
                        return (normalizedValue, normalizedOid);
                    }
                }

                // Among non-blank keys under the candidate, the shortest key wins, and ties are
                // broken ordinally. For example, under "C", the keys "C.1.1", "C.2.1" and "C.1.10"
                // give "C.1.1".
                var instancePair = response
                    .Where(pair => pair.Key.StartsWith(candidateOid + ".", StringComparison.Ordinal) &&
                                   !string.IsNullOrWhiteSpace(pair.Value))
                    .OrderBy(pair => GetWalkCandidatePriority(candidateOid, pair.Key))
                    .ThenBy(pair => pair.Key.Length)
                    .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                    .FirstOrDefault();
                // FirstOrDefault on KeyValuePair returns a default pair with a null Value when
                // nothing matches, so this blank check also detects no match.
                if (!string.IsNullOrWhiteSpace(instancePair.Value))
                {
                    return (instancePair.Value.Trim(), instancePair.Key);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Rank 0 is an exact match, rank 1 is requested+".1" when the requested OID does not
        /// already end in ".1", and rank 2 is anything else.
        /// </summary>
        private static int GetWalkCandidatePriority(string requestedOid, string actualOid)
        {
            if (string.Equals(actualOid, requestedOid, StringComparison.Ordinal))
            {
                return 0;
            }

            if (!requestedOid.EndsWith(".1", StringComparison.Ordinal) &&
                string.Equals(actualOid, requestedOid + ".1", StringComparison.Ordinal))
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Returns null for a blank OID, a missing key or a blank value, and otherwise the trimmed
        /// value.
        /// </summary>
        private static string TryGetNonEmptyValue(IReadOnlyDictionary<string, string> response, string oid)
        {
            if (string.IsNullOrWhiteSpace(oid))
            {
                return null;
            }

            if (!response.TryGetValue(oid, out var value) || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Trim();
        }

        private static bool HasWalkSearchCandidate(SnmpProbeData snmpData)
        {
            return !string.IsNullOrWhiteSpace(snmpData.HrDeviceDescr) ||
                   !string.IsNullOrWhiteSpace(snmpData.PrtName) ||
                   !string.IsNullOrWhiteSpace(snmpData.SysDescr) ||
                   !string.IsNullOrWhiteSpace(snmpData.PrtModel);
        }

        /// <summary>
        /// Tries the preferred version first and then the other, all within the remaining budget.
        /// For example, if a V2 walk uses up its whole 3000 ms budget, the V1 attempt is skipped.
        /// The async walk is blocked on because the whole probe path is synchronous.
        /// </summary>
        private IEnumerable<(string, string)> WalkWithVersionFallback(
            IPAddress ip,
            string community,
            string rootOid,
            VersionCode preferredVersion,
            int remainingBudgetMs)
        {
            var versionSequence = preferredVersion == VersionCode.V2
                ? new[] { VersionCode.V2, VersionCode.V1 }
                : new[] { VersionCode.V1, VersionCode.V2 };

            var stopwatch = Stopwatch.StartNew();
            foreach (var version in versionSequence)
            {
                int attemptBudget = remainingBudgetMs - (int)stopwatch.ElapsedMilliseconds;
                if (attemptBudget <= 0)
                {
                    break;
                }

                var attemptTimeout = Math.Max(1, attemptBudget);
                var walkRows = _snmpService.WalkAsync(ip.ToString(), community, rootOid, version, attemptTimeout).GetAwaiter().GetResult();
                // The first version that returns any rows wins, and if both return nothing the
                // result is an empty array.
                if (walkRows.Count > 0)
                {
                    return walkRows;
                }
            }

            return Array.Empty<(string, string)>();
        }

        /// <summary>
        /// IsNullOrEmpty is used here, so a whitespace-only model or description still counts as
        /// present.
        /// </summary>
        private static bool IsPrinterCandidate(SnmpProbeData snmpData)
        {
            return !string.IsNullOrEmpty(snmpData.PrtModel) || !string.IsNullOrEmpty(snmpData.HrDeviceDescr);
        }

        /// <summary>
        /// Returns null when the resolver rejects the input. Otherwise, missing parts default to
        /// "Unknown" for manufacturer and model and to "-" for the serial.
        /// </summary>
        private PrinterInfo BuildPrinterInfo(IPAddress ip, SnmpProbeData snmpData)
        {
            PrinterIdentityResult identity = _identityResolver.Resolve(BuildIdentityInput(snmpData));
            if (!identity.IsSuccess)
            {
                return null;
            }

            return new PrinterInfo(ip.ToString())
            {
                Manufacturer = identity.Manufacturer ?? "Unknown",
                Model = identity.Model ?? "Unknown",
                SerialNumber = identity.SerialNumber ?? "-",
                IsSuccess = true
            };
        }

        /// <summary>
        /// Normalizes the existing serial first, and queries more only when it is still empty and a
        /// community is known. The fallback OIDs are chosen from the resolved manufacturer and
        /// sysObjectID and tried in order, and the first reliable serial wins.
        /// </summary>
        private void EnsureReliableSerialForProbeData(IPAddress ip, string community, VersionCode snmpVersion, int timeoutMs, SnmpProbeData snmpData)
        {
            snmpData.Serial = PrinterSerialNumberHelper.NormalizeReliableSerialNumber(snmpData.Serial);
            if (!string.IsNullOrWhiteSpace(snmpData.Serial) || string.IsNullOrWhiteSpace(community))
            {
                return;
            }

            IReadOnlyList<string> fallbackCandidates = PrinterOidConstants.GetSerialNumberFallbackCandidates(
                _identityResolver.ResolveManufacturer(BuildIdentityInput(snmpData)),
                snmpData.SysObjectId);
            if (fallbackCandidates.Count == 0)
            {
                return;
            }

            var endpoint = new IPEndPoint(ip, 161);
            var communityOctet = new OctetString(community);
            foreach (var oid in fallbackCandidates)
            {
                var rawSerial = GetSnmpValue(snmpVersion, endpoint, communityOctet, oid, timeoutMs);
                var reliableSerial = PrinterSerialNumberHelper.NormalizeReliableSerialNumber(rawSerial);
                if (!string.IsNullOrWhiteSpace(reliableSerial))
                {
                    snmpData.Serial = reliableSerial;
                    break;
                }

                if (!string.IsNullOrWhiteSpace(rawSerial))
                {
                    PrinterSerialNumberHelper.NormalizeSerialNumber(rawSerial);
                }
            }
        }

        /// <summary>
        /// Copies the probe fields one to one, except that PrtName feeds PrtGeneralName.
        /// </summary>
        private static PrinterIdentityInput BuildIdentityInput(SnmpProbeData snmpData)
        {
            return new PrinterIdentityInput
            {
                SysDescr = snmpData.SysDescr,
                HrDeviceDescr = snmpData.HrDeviceDescr,
                PrtGeneralName = snmpData.PrtName,
                VendorName = snmpData.PrtVendor,
                ModelName = snmpData.PrtModel,
                SysObjectId = snmpData.SysObjectId,
                SerialNumber = snmpData.Serial,
                InitialParsedManufacturer = snmpData.InitialParsedManufacturer,
                InitialParsedModel = snmpData.InitialParsedModel
            };
        }

        /// <summary>
        /// Removes blank and duplicate OIDs and treats a null sequence as empty. Every remaining
        /// OID appears as a key, with null when no value came back.
        /// </summary>
        private Dictionary<string, string> GetSnmpValuesIndividually(IPEndPoint endpoint, OctetString community, VersionCode snmpVersion, IEnumerable<string> oids, int timeoutMs)
        {
            List<string> requestedOids = oids
                ?.Where(oid => !string.IsNullOrWhiteSpace(oid))
                .Distinct(StringComparer.Ordinal)
                .ToList() ?? new List<string>();

            var result = requestedOids.ToDictionary(oid => oid, _ => (string)null, StringComparer.Ordinal);
            foreach (var oid in requestedOids)
            {
                result[oid] = GetSnmpValue(snmpVersion, endpoint, community, oid, timeoutMs);
            }

            return result;
        }

        /// <summary>
        /// 요청한 SNMP 버전으로 먼저 조회하고, 응답이 없으면 다른 버전으로 조회 (walk fallback과 같은 순서)
        /// </summary>
        private string GetSnmpValue(VersionCode preferredVersion, IPEndPoint endpoint, OctetString community, string oid, int timeoutMs)
        {
            // Only a null answer triggers the retry; an empty string does not. V1 retries as V2,
            // and any other version retries as V1, so one call can take up to two timeouts.
            return _snmpService.GetSnmpValue(preferredVersion, endpoint, community, oid, timeoutMs)
                ?? _snmpService.GetSnmpValue(preferredVersion == VersionCode.V1 ? VersionCode.V2 : VersionCode.V1, endpoint, community, oid, timeoutMs);
        }

        /// <summary>
        /// When the combined parse finds no model but PrtModel exists, PrtModel is normalized, and
        /// the raw value is used if normalization returns null. Results are trimmed, and blank
        /// results are stored as null.
        /// </summary>
        private void ApplyInitialNormalizedIdentity(SnmpProbeData snmpData)
        {
            var initialParsed = _parsingService.ParseMultipleSources(
                snmpData.SysDescr,
                snmpData.HrDeviceDescr,
                snmpData.PrtModel);

            if (string.IsNullOrWhiteSpace(initialParsed.Model) && !string.IsNullOrWhiteSpace(snmpData.PrtModel))
            {
                initialParsed.Model = _parsingService.NormalizeModelName(snmpData.PrtModel, initialParsed.Manufacturer)
                    ?? snmpData.PrtModel;
            }

            snmpData.InitialParsedManufacturer = string.IsNullOrWhiteSpace(initialParsed.Manufacturer) ? null : initialParsed.Manufacturer.Trim();
            snmpData.InitialParsedModel = string.IsNullOrWhiteSpace(initialParsed.Model) ? null : initialParsed.Model.Trim();
        }

        /// <summary>
        /// SNMP Walk 실행 (인덱스 제거된 OID:값 쌍 리스트)
        /// </summary>
        public async Task<List<(string, string)>> WalkAsync(
            string ipAddress,
            string community = "public",
            string rootOid = "1.3.6.1.2.1",
            VersionCode version = VersionCode.V2)
        {
            // Pass-through to the communication service using SnmpTimeout and the requested
            // version only, with no version retry.
            return await _snmpService.WalkAsync(ipAddress, community, rootOid, version, SnmpTimeout);
        }

        /// <summary>
        /// SNMP Walk 실행 (진행상황 보고 지원)
        /// </summary>
        public async Task<List<(string, string)>> WalkWithProgressAsync(
            string ipAddress,
            string community,
            string rootOid,
            VersionCode version,
            IProgress<int> countProgress = null,
            SnmpWalkOptions walkOptions = null)
        {
            // Same pass-through with progress reporting and optional walk options, also using
            // SnmpTimeout.
            return await _snmpService.WalkWithProgressAsync(ipAddress, community, rootOid, version, countProgress, SnmpTimeout, walkOptions);
        }

        /// <summary>
        /// 제조사별 Walk 실행
        /// </summary>
        public async Task<List<(string, string, string)>> WalkEnterpriseAsync(
            string ipAddress,
            string manufacturer,
            string community = "public",
            VersionCode version = VersionCode.V2)
        {
            // No timeout argument is passed, so the service's own default applies.
            return await _snmpService.WalkEnterpriseAsync(ipAddress, manufacturer, community, version);
        }

        /// <summary>
        /// Walk 확장 모드로 Enterprise OID Walk (enterprise 전체 트리 순회)
        /// </summary>
        public async Task<List<(string, string, string)>> WalkWithEnterpriseAsync(
            string ipAddress,
            string manufacturer = null,
            string community = "public",
            VersionCode version = VersionCode.V2)
        {
            // manufacturer may be null here, and it is passed on unchanged.
            return await _snmpService.WalkWithEnterpriseAsync(ipAddress, manufacturer, community, version);
        }

        /// <summary>
        /// 단일 OID 조회
        /// </summary>
        public async Task<string> GetOidValueAsync(string ipAddress, string oid, VersionCode version, string community = "public")
        {
            // An unparseable address returns null without sending any request.
            if (!IPAddress.TryParse(ipAddress, out var ip))
            {
                return null;
            }

            IPEndPoint endpoint = new IPEndPoint(ip, 161);
            // Runs the GET synchronously on the caller's thread and wraps the result. It calls the
            // service directly, so there is no version retry.
            return await Task.FromResult(_snmpService.GetSnmpValue(version, endpoint, new OctetString(community), oid, SnmpTimeout));
        }

        #endregion

        #region Internal Types

        /// <summary>
        /// Mutable bag filled in stages by the two probe paths. The *SourceOid properties record
        /// which candidate OID supplied the model or vendor.
        /// </summary>
        private sealed class SnmpProbeData
        {
            public string PrtModel { get; set; }
            public string PrtModelSourceOid { get; set; }
            public string HrDeviceDescr { get; set; }
            public string PrtVendor { get; set; }
            public string PrtVendorSourceOid { get; set; }
            public string SysDescr { get; set; }
            public string SysObjectId { get; set; }
            public string PrtName { get; set; }
            public string Serial { get; set; }
            public string InitialParsedManufacturer { get; set; }
            public string InitialParsedModel { get; set; }
        }
        #endregion
    }
}
