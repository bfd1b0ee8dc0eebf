/*
 * Collects a printer's page counters and toner levels over SNMP and returns them in one
 * PrinterCounterData result. CollectCounters first checks the address and OID mappings. It then
 * parses the printer's JSON counter formula, reads one SNMP value per distinct formula item, and
 * passes the values, keyed by function id, to CounterCalculator for the black and colour totals.
 * Toner is read afterwards in a separate pass. That pass first uses the level and max OIDs named
 * by the printer's calculation method, then scans supply or toner OIDs and matches colour keywords
 * in their function names for any colour still unset. Failures are recorded as error text on the
 * result, because the outer catch absorbs every exception.
 */
using Lextm.SharpSnmpLib.Messaging;
using AlroDor.Core.Models;
using AlroDor.Core.Services.Calculators;
using AlroDor.Core.Services.Decoders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// 프린터 카운터 수집 서비스 구현
    /// </summary>
    public class CounterCollectionService : ICounterCollectionService
    {
        private readonly SnmpDecoderFactory _decoderFactory;

        public CounterCollectionService()
        {
            _decoderFactory = new SnmpDecoderFactory();
        }

        /// <summary>
        /// Runs the blocking SNMP reads on a thread-pool thread, so the caller's thread is not held
        /// through timeouts of up to 10 seconds per request.
        /// </summary>
        public async Task<PrinterCounterData> CollectCountersAsync(Printer printer)
        {
            return await Task.Run(() => CollectCounters(printer));
        }

        private PrinterCounterData CollectCounters(Printer printer)
        {
            // Starts as a failure stamped with local time; each early return below leaves
            // IsSuccess false with only ErrorMessage set.
            var counterData = new PrinterCounterData { CollectedAt = DateTime.Now, IsSuccess = false };

            try
            {
                if (string.IsNullOrEmpty(printer.IpAddress))
                {
                    counterData.ErrorMessage = "IP 주소가 없습니다.";
                    return counterData;
                }

                if (!printer.OidMappings.Any())
                {
                    counterData.ErrorMessage = "OID 매핑이 구성되어 있지 않습니다.";
                    return counterData;
                }

                // SNMP agents listen on UDP port 161. An address that cannot be parsed throws here
                // and ends in the outer catch as a collection error.
                var endpoint = new IPEndPoint(IPAddress.Parse(printer.IpAddress), 161);
                var community = new Lextm.SharpSnmpLib.OctetString(printer.Community);

                // ★ 유일한 수집 경로: CounterFormula ★
                if (!string.IsNullOrEmpty(printer.CounterFormula))
                {
                    // Either fills the counts or sets ErrorMessage, and returns no status, so
                    // toner collection below still runs after a formula failure.
                    CollectWithFormula(printer, endpoint, community, counterData);
                }
                else
                {
                    // CounterFormula 없으면 수집 불가
                    counterData.IsSuccess = false;
                    // Returning here skips toner collection entirely.
                    counterData.ErrorMessage = "CounterFormula가 설정되지 않았습니다. 관리자에게 문의하세요.";
                    return counterData;
                }

                // 토너 수집 (CounterFormula와 무관하게 항상 별도 수집)
                CollectToner(printer, endpoint, community, counterData);

                // Set once no exception has escaped; per-OID read failures are caught inside the
                // helpers, so this holds even when no value could be read.
                counterData.IsReachable = true;
                // Success needs no recorded error plus some data. For example, a total of 0 with
                // black toner at 40 still counts, while a total of 0 with no black toner level
                // does not.
                counterData.IsSuccess = string.IsNullOrEmpty(counterData.ErrorMessage)
                    && (counterData.TotalPrintCount > 0 || counterData.BlackTonerLevel != null);
            }
            catch (Exception ex)
            {
                counterData.ErrorMessage = $"수집 오류: {ex.Message}";
                counterData.IsSuccess = false;
            }

            return counterData;
        }

        private void CollectWithFormula(Printer printer, IPEndPoint endpoint, Lextm.SharpSnmpLib.OctetString community, PrinterCounterData counterData)
        {
            try
            {
                // Only a JsonException from parsing is handled in this method; any other exception
                // reaches the catch in CollectCounters.
                var formula = ParseAndNormalizeFormula(printer.CounterFormula!);

                if (formula == null || (!formula.BlackItems.Any() && !formula.ColorItems.Any()))
                {
                    counterData.IsSuccess = false;
                    counterData.ErrorMessage = "CounterFormula에 유효한 항목이 없습니다.";
                    return;
                }

                // Read values keyed by function id, which is the form CounterCalculator receives.
                // A later item resolving to the same id overwrites the earlier value.
                var functionIdValues = new Dictionary<int, long>();
                var oidVerificationList = new List<OidVerificationData>();

                // Each distinct OID function is queried once, even if it appears in both the black
                // and colour lists.
                foreach (var item in BuildCollectionItems(formula))
                {
                    var mapping = FindOidMapping(printer, item);
                    // Items with no matching mapping are skipped without a verification entry or
                    // error.
                    if (mapping == null)
                        continue;

                    try
                    {
                        string rawValue = SnmpGet(endpoint, community, mapping.Oid, mapping.SnmpVersion);
                        oidVerificationList.Add(new OidVerificationData
                        {
                            FunctionName = mapping.FunctionName ?? item.FunctionName,
                            RawValue = rawValue
                        });

                        // Only integer replies feed the totals; the raw text stays in the
                        // verification list either way.
                        if (long.TryParse(rawValue, out var value))
                        {
                            // Items identified only by name take the mapping's id. The list holds
                            // the formula's own item objects, so this id is written back into the
                            // formula passed to the calculator below.
                            if (item.OidFunctionId == 0)
                                item.OidFunctionId = mapping.OidFunctionId;

                            functionIdValues[item.OidFunctionId] = value;
                        }
                        else if (!string.IsNullOrEmpty(rawValue))
                        {
                            // The last entry is the one added just above for this same OID, so the
                            // non-numeric reply is tagged on it.
                            var last = oidVerificationList.LastOrDefault();
                            if (last != null)
                                last.Error = $"비정상 응답: {rawValue}";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Timeouts and SNMP error-status replies get specific text, and any other
                        // exception keeps its own message. The loop then moves on to the next
                        // item.
                        var errorMsg = ex is Lextm.SharpSnmpLib.Messaging.TimeoutException
                            ? "응답 시간 초과 (Timeout)"
                            : ex is ErrorException snmpEx
                                ? $"SNMP 에러 ({snmpEx.Body?.Pdu().ErrorStatus})"
                                : ex.Message;

                        oidVerificationList.Add(new OidVerificationData
                        {
                            FunctionName = mapping.FunctionName ?? item.FunctionName,
                            RawValue = string.Empty,
                            Error = errorMsg
                        });
                    }
                }

                // One readable value is enough to compute totals; items that failed add nothing to
                // the dictionary.
                if (functionIdValues.Any())
                {
                    long blackCount = CounterCalculator.CalculateBlack(formula, functionIdValues);
                    long colorCount = CounterCalculator.CalculateColor(formula, functionIdValues);

                    counterData.BlackPrintCount = (int)blackCount;
                    counterData.ColorPrintCount = (int)colorCount;
                    // The total is the sum of black and colour: for example, 1200 black and 300
                    // colour give 1500.
                    counterData.TotalPrintCount = (int)(blackCount + colorCount);

                    counterData.OidVerificationData = oidVerificationList.Any() ? oidVerificationList : null;
                }
                else
                {
                    // Gathers every entry that carries an error as "name: error" and joins them
                    // with commas. When no entry has error text, a generic message is used
                    // instead.
                    var firstError = oidVerificationList
                        .Where(v => !string.IsNullOrEmpty(v.Error))
                        .Select(v => $"{v.FunctionName}: {v.Error}")
                        .ToList();

                    string errMsg = firstError.Any() ? string.Join(", ", firstError) : "OID 값을 읽을 수 없습니다.";

                    counterData.IsSuccess = false;
                    counterData.ErrorMessage = $"카운터 수집 실패: {errMsg}";
                    counterData.OidVerificationData = oidVerificationList.Any() ? oidVerificationList : null;
                }
            }
            catch (JsonException jsonEx)
            {
                counterData.IsSuccess = false;
                counterData.ErrorMessage = $"CounterFormula JSON 파싱 오류: {jsonEx.Message}";
            }
        }

        /// <summary>
        /// Returns null for blank input; deserialization ignores the case of property names.
        /// </summary>
        private static CounterFormula? ParseAndNormalizeFormula(string formulaJson)
        {
            if (string.IsNullOrWhiteSpace(formulaJson))
                return null;

            var formula = JsonSerializer.Deserialize<CounterFormula>(
                formulaJson,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true 
                });

            // ★ Items 하위호환 정규화
            if (formula != null
                && !formula.BlackItems.Any()
                && !formula.ColorItems.Any()
                && formula.Items.Any())
            {
                // A formula that fills only the legacy Items list has those items treated as black
                // items.
                formula.BlackItems = formula.Items;
            }

            return formula;
        }

        /// <summary>
        /// Deduplicates by function id when it is positive and by function name otherwise, keeping
        /// the first occurrence. For example, black items {id 5} and {id 5} plus colour item {id 0,
        /// "Total"} yield two items.
        /// </summary>
        private static List<CounterFormulaItem> BuildCollectionItems(CounterFormula formula)
        {
            return formula.BlackItems
                .Concat(formula.ColorItems)
                .GroupBy(i => i.OidFunctionId > 0
                    ? i.OidFunctionId.ToString()
                    : i.FunctionName)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// The first mapping in list order wins, matched either by positive function id or by
        /// case-insensitive function name. An item with id 0 and no name never matches.
        /// </summary>
        private static OidMappingInfo? FindOidMapping(Printer printer, CounterFormulaItem item)
        {
            return printer.OidMappings.FirstOrDefault(m =>
                (item.OidFunctionId > 0 && m.OidFunctionId == item.OidFunctionId) ||
                (!string.IsNullOrEmpty(item.FunctionName) &&
                 (m.FunctionName?.Equals(item.FunctionName, StringComparison.OrdinalIgnoreCase) ?? false)));
        }

        /// <summary>
        /// A configured calculation is tried first. The keyword scan runs unless that produced all
        /// four colours, and the scan fills only colours that are still null.
        /// </summary>
        private void CollectToner(Printer printer, IPEndPoint endpoint, Lextm.SharpSnmpLib.OctetString community, PrinterCounterData counterData)
        {
            if (printer.TonerCalculation != null)
            {
                CollectTonerWithCalculation(printer, endpoint, community, counterData);
                if (counterData.BlackTonerLevel != null && counterData.CyanTonerLevel != null && counterData.MagentaTonerLevel != null && counterData.YellowTonerLevel != null)
                    return;
            }

            // Keeps mappings whose category is supply or toner, or whose function name contains
            // toner, ignoring case.
            var tonerOids = printer.OidMappings
                .Where(m => m.Category?.ToLower() == "supply" || m.Category?.ToLower() == "toner" || m.FunctionName?.ToLower().Contains("toner") == true);

            foreach (var oidInfo in tonerOids)
            {
                try
                {
                    string value = SnmpGet(endpoint, community, oidInfo.Oid, oidInfo.SnmpVersion);
                    if (!int.TryParse(value, out int level)) continue;

                    int percent = TonerCalculator.CalculatePercent(value);
                    // Readings that parse as integers but give a percentage outside -3 to 100 are
                    // dropped.
                    if (percent < -3 || percent > 100) continue;

                    // The else-if chain lets one OID fill at most one colour, checked in the order
                    // black, cyan, magenta, yellow. Colours already set are not overwritten, so
                    // the first matching OID in mapping order wins.
                    string funcName = oidInfo.FunctionName?.ToLower() ?? "";

                    // ★ 키워드 매칭 방식 변경: Contains → 정확한 단어 매칭
                    if (counterData.BlackTonerLevel == null && MatchTonerKeyword(funcName, "black", "k", "흑백", "bk"))
                        counterData.BlackTonerLevel = percent;
                    else if (counterData.CyanTonerLevel == null && MatchTonerKeyword(funcName, "cyan", "c", "시안"))
                        counterData.CyanTonerLevel = percent;
                    else if (counterData.MagentaTonerLevel == null && MatchTonerKeyword(funcName, "magenta", "m", "마젠타"))
                        counterData.MagentaTonerLevel = percent;
                    else if (counterData.YellowTonerLevel == null && MatchTonerKeyword(funcName, "yellow", "y", "노랑"))
                        counterData.YellowTonerLevel = percent;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Each colour is resolved on its own and assigned even when null; a colour the calculation
        /// cannot read stays null for the keyword fallback.
        /// </summary>
        private void CollectTonerWithCalculation(Printer printer, IPEndPoint endpoint, Lextm.SharpSnmpLib.OctetString community, PrinterCounterData counterData)
        {
            var calcInfo = printer.TonerCalculation!;

            ApplyTonerLevelByColor(printer, endpoint, community, calcInfo.CalculationMethod, "Black", level => counterData.BlackTonerLevel = level);
            ApplyTonerLevelByColor(printer, endpoint, community, calcInfo.CalculationMethod, "Cyan", level => counterData.CyanTonerLevel = level);
            ApplyTonerLevelByColor(printer, endpoint, community, calcInfo.CalculationMethod, "Magenta", level => counterData.MagentaTonerLevel = level);
            ApplyTonerLevelByColor(printer, endpoint, community, calcInfo.CalculationMethod, "Yellow", level => counterData.YellowTonerLevel = level);
        }

        private void ApplyTonerLevelByColor(Printer printer, IPEndPoint endpoint, Lextm.SharpSnmpLib.OctetString community,
                                           string? method, string colorName, Action<int?> assignLevel)
        {
            var level = GetTonerLevelByFunctionName(printer, endpoint, community, method, colorName);
            assignLevel(level);
        }

        /// <summary>
        /// Reads the level OID and, when the method names one, the max OID, then lets
        /// TonerCalculator turn the pair into a percentage. A missing or unreadable max is passed
        /// as 0. A missing level mapping, a non-integer reply or any exception yields null.
        /// </summary>
        private int? GetTonerLevelByFunctionName(Printer printer, IPEndPoint endpoint, Lextm.SharpSnmpLib.OctetString community,
                                                  string? method, string colorName)
        {
            try
            {
                var (levelFunctionName, maxFunctionName) = ResolveTonerFunctionNames(method, colorName);

                if (string.IsNullOrEmpty(levelFunctionName))
                    return null;

                var levelMapping = printer.OidMappings.FirstOrDefault(m =>
                    m.FunctionName?.Equals(levelFunctionName, StringComparison.OrdinalIgnoreCase) == true);

                if (levelMapping == null)
                    return null;

                if (!int.TryParse(SnmpGet(endpoint, community, levelMapping.Oid, levelMapping.SnmpVersion), out int levelValue))
                    return null;

                int maxValue = 0;
                if (!string.IsNullOrEmpty(maxFunctionName))
                {
                    var maxMapping = printer.OidMappings.FirstOrDefault(m =>
                        m.FunctionName?.Equals(maxFunctionName, StringComparison.OrdinalIgnoreCase) == true);

                    if (maxMapping != null)
                    {
                        if (int.TryParse(SnmpGet(endpoint, community, maxMapping.Oid, maxMapping.SnmpVersion), out int parsedMax))
                            maxValue = parsedMax;
                    }
                }

                return TonerCalculator.CalculatePercent(method, levelValue, maxValue);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For example, method "MaxAndUsed" with "Cyan" gives CyanTonerUsed and CyanTonerLevelMax,
        /// while a null or unknown method gives CyanTonerLevel with no max name.
        /// </summary>
        private static (string levelFunctionName, string? maxFunctionName) ResolveTonerFunctionNames(
            string? method, string colorName)
        {
            switch (method?.ToLowerInvariant())
            {
                case "maxandremaining":
                case "maxandcurrent":
                    return ($"{colorName}TonerRemaining", $"{colorName}TonerLevelMax");
                case "maxandused":
                    return ($"{colorName}TonerUsed", $"{colorName}TonerLevelMax");
                default:
                    return ($"{colorName}TonerLevel", null);
            }
        }

        /// <summary>
        /// Requests a single OID with a 10,000 ms timeout and returns the first variable as text,
        /// or an empty string when the reply holds no variables.
        /// </summary>
        private string SnmpGet(IPEndPoint endpoint, Lextm.SharpSnmpLib.OctetString community, string oid, string? snmpVersion)
        {
            var result = Lextm.SharpSnmpLib.Messaging.Messenger.Get(
                GetVersionCode(snmpVersion),
                endpoint, community,
                new List<Lextm.SharpSnmpLib.Variable>
                {
                    new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(oid))
                },
                10000);

            return result.Any() ? ConvertSnmpValue(result[0].Data) : string.Empty;
        }

        private Lextm.SharpSnmpLib.VersionCode GetVersionCode(string? snmpVersion)
        {
            // Compared case-insensitively; null or unrecognised version text falls back to v2c.
            return snmpVersion?.ToLower() switch
            {
                "v1" => Lextm.SharpSnmpLib.VersionCode.V1,
                "v2" or "v2c" => Lextm.SharpSnmpLib.VersionCode.V2,
                "v3" => Lextm.SharpSnmpLib.VersionCode.V3,
                _ => Lextm.SharpSnmpLib.VersionCode.V2
            };
        }

        private string ConvertSnmpValue(Lextm.SharpSnmpLib.ISnmpData data)
        {
            // Numeric SNMP types become plain decimal strings so callers can parse them, and any
            // type not listed uses the library's ToString.
            return data.TypeCode switch
            {
                Lextm.SharpSnmpLib.SnmpType.Integer32 => (data as Lextm.SharpSnmpLib.Integer32)?.ToInt32().ToString() ?? "",
                Lextm.SharpSnmpLib.SnmpType.Counter32 => (data as Lextm.SharpSnmpLib.Counter32)?.ToUInt32().ToString() ?? "",
                Lextm.SharpSnmpLib.SnmpType.Gauge32 => (data as Lextm.SharpSnmpLib.Gauge32)?.ToUInt32().ToString() ?? "",
                Lextm.SharpSnmpLib.SnmpType.Counter64 => (data as Lextm.SharpSnmpLib.Counter64)?.ToUInt64().ToString() ?? "",
                Lextm.SharpSnmpLib.SnmpType.OctetString => DecodeOctetString(data as Lextm.SharpSnmpLib.OctetString),
                _ => data.ToString() ?? ""
            };
        }

        private string DecodeOctetString(Lextm.SharpSnmpLib.OctetString? octetString)
        {
            if (octetString == null) return "";
            byte[] rawBytes = octetString.GetRaw();
            if (rawBytes.Length == 0) return "";
            // Digits sent as text are returned as they are: for example, the ASCII bytes "1234"
            // give "1234".
            string asciiValue = Encoding.ASCII.GetString(rawBytes).Trim();
            if (int.TryParse(asciiValue, out int intValue)) return asciiValue;
            // Short payloads that are not numeric text are read as a big-endian integer, so bytes
            // 01 02 give 258. Longer payloads are returned as trimmed ASCII text.
            if (rawBytes.Length <= 4)
            {
                int binaryValue = 0;
                for (int i = 0; i < rawBytes.Length; i++) binaryValue = (binaryValue << 8) | rawBytes[i];
                return binaryValue.ToString();
            }
            return asciiValue;
        }

        /// <summary>
        /// ★ 정확한 단어 매칭 — "k"가 "peak"에 매칭되던 문제 방지
        /// 매칭 규칙: 텍스트 전체가 키워드와 같거나, 키워드가 단어 경계(공백/_/-) 사이에 있어야 함
        /// </summary>
        internal static bool MatchTonerKeyword(string text, params string[] keywords)
        {
            // Returns true at the first keyword that fits. Keywords of one or two characters,
            // including the two-character Korean ones, need a boundary, so "toner_k" matches "k"
            // but "peak" does not. Longer keywords also match as plain substrings. Matching is
            // case-sensitive, which is why the caller lowercases the name first.
            foreach (var kw in keywords)
            {
                // 1) 정확한 일치 (예: "k" == "k")
                if (text == kw) return true;

                // 2) 단어 경계 기반 매칭
                //    "black_toner", "toner_black", "black toner" 등
                if (text.StartsWith(kw + " ") || text.StartsWith(kw + "_") || text.StartsWith(kw + "-"))
                    return true;
                if (text.EndsWith(" " + kw) || text.EndsWith("_" + kw) || text.EndsWith("-" + kw))
                    return true;
                if (text.Contains(" " + kw + " ") || text.Contains("_" + kw + "_") || text.Contains("-" + kw + "-"))
                    return true;
                if (text.Contains(" " + kw + "_") || text.Contains("_" + kw + " "))
                    return true;

                // 3) CMYK 색상명 특별 처리: "cyan", "magenta", "yellow" + "black", "k", "c", "m", "y"
                //    예: "cyantonerlevel" → c 매칭 X (단일 문자는 단어 경계 필요)
                //    예: "blacktoner" → black 매칭 ✅
                if (kw.Length > 2 && text.Contains(kw))
                    return true;
            }
            return false;
        }
    }
}
