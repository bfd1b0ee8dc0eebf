/*
 * Integration tests against SNMP agents at the StandIns addresses. They cover identity reads,
 * single and multi-OID GETs with detailed status and version fallback, subtree and enterprise
 * walks in each execution mode, counter and toner collection with its failure messages, numeric
 * reads, connection checks and device wake. The constant comments record what each agent serves,
 * and several tests bound elapsed time, so a fallback path that waits out extra timeouts fails
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using Lextm.SharpSnmpLib;
using Xunit;
using static Lextm.SharpSnmpLib.VersionCode;
using Mode = AlroDor.Core.Services.SnmpWalkExecutionMode;
using Status = AlroDor.Core.Services.SnmpGetDiagnosticStatus;

namespace AlroDor.Core.Tests
{
    public class SnmpTests
    {
        /// <summary>
        /// Silent is an address where every test expects no reply: null results, timeouts or socket
        /// errors.
        /// </summary>
        private const string Hp = StandIns.HpPrinter, Samsung = StandIns.SamsungPrinter, Canon = StandIns.CanonPrinter, Silent = StandIns.Silent;
        private const string SnmpOnly = StandIns.HpSnmpOnlyPrinter;
        /// <summary>
        /// SysDescr is the MIB-II sysDescr.0 OID; HpDescr is what the HP agent returns for it.
        /// </summary>
        private const string SysDescr = "1.3.6.1.2.1.1.1.0", HpDescr = "HP LaserJet Pro MFP M428fdw";
        private const string HpTree = "PHBQA12345|MFG:HP;MDL:" + HpDescr + ";CMD:PJL,PCL,PDF;"; // 1.3.6.1.4.1.11, the end of the view
        private const string Legacy = "1.3.6.1.2.1.43.5.1.1.2.1.1"; // first model candidate, only on HP
        /// <summary>
        /// On the Samsung agent, a v2c GET for this OID gives NoSuchObject, unlike Legacy, which
        /// gives NoSuchInstance.
        /// </summary>
        private const string Missing = "1.3.6.1.2.1.43.99.0";
        private const string Levels = "1.3.6.1.2.1.43.11.1.1.9"; // Samsung: 5000, 7500, 2500, 10000 of max 10000
        private const string Used = "1.3.6.1.4.1.236.11.5.11.55.1.1.{0}.0"; // Samsung: 5000, 2500, 7500, 0
        private const string Percent = "1.3.6.1.4.1.236.11.5.11.55.2.1.{0}.0"; // Samsung: 50, 75, 25, -3 (some remains)
        private const string Impressions = "1.3.6.1.4.1.236.11.5.11.81.1.1.{0}.0"; // Samsung black 40000, colour 14321
        /// <summary>
        /// The smallest counter formula: a single black item naming OID function id 1, for tests
        /// where only one counter matters.
        /// </summary>
        private const string OneItem = "{\"BlackItems\":[{\"OidFunctionId\":1}]}";
        private static readonly OctetString Public = new OctetString("public");
        /// <summary>
        /// One service instance shared by all tests, so it must hold no per-call state.
        /// </summary>
        private static readonly SnmpCommunicationService Snmp = new SnmpCommunicationService();

        /// <summary>
        /// Port 161 is the standard SNMP agent port.
        /// </summary>
        private static IPEndPoint At(string ip) => new IPEndPoint(IPAddress.Parse(ip), 161);

        /// <summary>
        /// Defaults are function id 0 and version "v2c", the values toner mappings in
        /// SamsungPrinter rely on.
        /// </summary>
        private static OidMappingInfo Map(string name, string oid, int id = 0, string version = "v2c") =>
            new OidMappingInfo { FunctionName = name, Oid = oid, OidFunctionId = id, SnmpVersion = version };

        // impressions (ids 1, 2), per colour toner level before max (the plain fallback takes the first match)
        private static Printer SamsungPrinter(string formula, string levelName = "", string levelOid = "") => new Printer
        {
            IpAddress = Samsung,
            CounterFormula = formula,
            OidMappings = new[] { "Black", "Color" }.Select((c, i) => Map(c + "Impressions", string.Format(Impressions, i + 1), i + 1))
                .Concat(levelName.Length == 0 ? new OidMappingInfo[0] : new[] { "Black", "Cyan", "Magenta", "Yellow" }.SelectMany((c, i) => new[]
                {
                    Map(c + levelName, string.Format(levelOid, i + 1)), Map(c + "TonerLevelMax", $"1.3.6.1.2.1.43.11.1.1.8.1.{i + 1}")
                })).ToList()
        };

        /// <summary>
        /// Toner levels joined with commas in black, cyan, magenta, yellow order.
        /// </summary>
        private static string Toner(PrinterCounterData d) => $"{d.BlackTonerLevel},{d.CyanTonerLevel},{d.MagentaTonerLevel},{d.YellowTonerLevel}";

        /// <summary>
        /// Unlike Progress&lt;T&gt;, Report appends at once with no synchronization context, so the
        /// list is complete when the awaited call returns.
        /// </summary>
        private sealed class Sink<T> : List<T>, IProgress<T>
        {
            public void Report(T value) => Add(value);
        }

        /// <summary>
        /// Cases: HP over v1; Samsung after a rejected "nope" community; Canon, which needs the
        /// walk; the SNMP-only HP; and Samsung with a community that only v2c accepts.
        /// </summary>
        [Theory]
        [InlineData(Hp, V1, "public", false, "HP", "LaserJet Pro MFP M428fdw", "PHBQA12345")]
        [InlineData(Samsung, V2, "nope,public", false, "Samsung", "SL-C3060FR", "ZDD3B07K300012F")]
        [InlineData(Canon, V2, "public", true, "Canon", "iR-ADV C3525", "2YK01234")]
        [InlineData(SnmpOnly, V1, "public", false, "HP", "LaserJet Enterprise M507", "JPBCS12345")]
        [InlineData(Samsung, V2, "v2only", false, "Samsung", "SL-C3060FR", "ZDD3B07K300012F")] // v2c asked first, not after a v1 timeout on each OID
        public void GetPrinterInfo_ReadsIdentity(string ip, VersionCode version, string communities, bool walk, string maker, string model, string serial)
        {
            var watch = Stopwatch.StartNew();
            var info = new SnmpPrinterScanner().GetPrinterInfo(IPAddress.Parse(ip), version, communities.Split(','), walk, 300);

            Assert.Equal((ip, maker, model, serial, true), (info.IP, info.Manufacturer, info.Model, info.SerialNumber, info.IsSuccess));
            // With a 300 ms timeout, the one-second bound fails any path that waits out a timeout
            // per community, version or OID.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
        }

        [Theory]
        [InlineData(Hp, "nope", false)]
        [InlineData(Silent, "public", true)]
        [InlineData(Canon, "public", false)]
        public void GetPrinterInfo_NoPrinter_NullWithinTimeout(string ip, string community, bool walk)
        {
            var watch = Stopwatch.StartNew();

            // Null for a wrong community, for the silent address even with walking, and for Canon
            // without the walk.
            Assert.Null(new SnmpPrinterScanner().GetPrinterInfo(IPAddress.Parse(ip), V2, new[] { community }, walk, 300));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
        }

        [Fact]
        public void GetSnmpValues_FallsBackToV2c()
        {
            Assert.Equal(HpDescr, Snmp.GetSnmpValue(At(Hp), Public, SysDescr, 500));
            // A single GET for an OID the Samsung agent lacks yields null rather than throwing.
            Assert.Null(Snmp.GetSnmpValue(At(Samsung), Public, Legacy, 500));

            // v1 refuses the whole request (noSuchName), v2c gives what exists
            var values = Snmp.GetSnmpValues(At(Samsung), Public, new[] { SysDescr, Legacy, SysDescr }, 500);
            // The repeated SysDescr becomes one dictionary key, and the missing OID maps to null
            // instead of sinking the whole request.
            Assert.Equal(new Dictionary<string, string> { [SysDescr] = "Samsung SL-C3060FR", [Legacy] = null }, values);
        }

        [Theory]
        [InlineData(V2, Hp, "public", SysDescr, Status.Success, HpDescr)]
        [InlineData(V2, Samsung, "public", Legacy, Status.NoSuchInstance, null)]
        [InlineData(V2, Samsung, "public", Missing, Status.NoSuchObject, null)]
        [InlineData(V1, Samsung, "public", Legacy, Status.Exception, null)]
        [InlineData(V2, Hp, "nope", SysDescr, Status.Timeout, null)]
        public void TryGetSnmpValueDetailed_GivesStatus(VersionCode version, string ip, string community, string oid, Status status, string? value)
        {
            // The result must report the version that was asked for. Over v1, a missing OID is
            // reported as Exception, where v2c reports NoSuchInstance.
            var result = Snmp.TryGetSnmpValueDetailed(version, At(ip), new OctetString(community), oid, 200);

            Assert.Equal((status, value, version), (result.Status, result.Value, result.UsedVersion.Value));
        }

        [Fact]
        public void TryGetSnmpValueDetailedWithFallback_TriesV2ThenV1()
        {
            var found = Snmp.TryGetSnmpValueDetailedWithFallback(At(Hp), Public, SysDescr, 500);
            // Neither version yields a value here, so the result reports the last attempt, which
            // is v1.
            var missing = Snmp.TryGetSnmpValueDetailedWithFallback(At(Samsung), Public, Legacy, 500);

            Assert.Equal((Status.Success, V2, HpDescr), (found.Status, found.UsedVersion.Value, found.Value));
            Assert.Equal((Status.Exception, V1, null), (missing.Status, missing.UsedVersion.Value, missing.Value));
            // ErrorMessage joins each attempt's status with " | ", v2 first.
            Assert.StartsWith("v2: NoSuchInstance (NoSuchInstance) | v1: Exception (", missing.ErrorMessage);
        }

        [Theory]
        [InlineData(Samsung, Levels, Mode.Default, V2, "5000|7500|2500|10000")]
        [InlineData(Samsung, Levels, Mode.GetBulk, V2, "5000|7500|2500|10000")]
        [InlineData(Samsung, Levels, Mode.GetBulk, V1, "5000|7500|2500|10000")]
        [InlineData(Hp, "1.3.6.1.4.1.11", Mode.GetNext, V1, HpTree)]
        [InlineData(Hp, "1.3.6.1.4.1.11", Mode.GetBulk, V2, HpTree)]
        public async Task WalkAsync_StaysInSubtree(string ip, string root, Mode mode, VersionCode version, string values)
        {
            // 3 repetitions: Samsung's second GETBULK runs past the subtree
            var rows = await Snmp.WalkAsync(ip, "public", root, version, 500, new SnmpWalkOptions { ExecutionMode = mode, BulkMaxRepetitions = 3 });

            // Row values joined with "|" must equal the constant, so both content and order are
            // checked.
            Assert.Equal(values, string.Join("|", rows.Select(r => r.value)));
            // Every OID must lie under root plus ".", so rows a GETBULK returns past the subtree
            // must be dropped.
            Assert.All(rows, r => Assert.StartsWith(root + ".", r.oid));
        }

        /// <summary>
        /// Expected diagnostic prefixes: a timeout for a wrong community, and an exception naming
        /// SocketException for the silent address.
        /// </summary>
        [Theory]
        [InlineData(Hp, "nope", "SNMP WALK 타임아웃 - ")]
        [InlineData(Silent, "public", "SNMP WALK 예외 - SocketException")]
        public async Task WalkAsync_Failure_EmptyWithDiagnostic(string ip, string community, string diagnostic)
        {
            var log = new Sink<string>();

            // A failed walk returns an empty list instead of throwing, and reports exactly one
            // diagnostic.
            Assert.Empty(await Snmp.WalkAsync(ip, community, Levels, V2, 200, new SnmpWalkOptions { ExecutionMode = Mode.GetNext, DiagnosticProgress = log }));
            Assert.StartsWith(diagnostic, Assert.Single(log));
        }

        [Theory]
        [InlineData(Mode.Default)]
        [InlineData(Mode.GetNext)]
        [InlineData(Mode.GetBulk)]
        public async Task WalkWithProgressAsync_ReportsEveryTenAndTheEnd(Mode mode)
        {
            var counts = new Sink<int>();

            var rows = await Snmp.WalkWithProgressAsync(Samsung, "public", "1.3.6.1.2.1.43", V2, counts, 500, new SnmpWalkOptions { ExecutionMode = mode });

            // The Samsung printer MIB holds 13 rows, reported at 10 and then at the final 13 in
            // every mode.
            Assert.Equal((13, "10,13"), (rows.Count, string.Join(",", counts)));
        }

        [Fact]
        public async Task WalkEnterprise_AddsTheManufacturerTrees()
        {
            var hp = await Snmp.WalkEnterpriseAsync(Hp, "HP");
            var all = await Snmp.WalkWithEnterpriseAsync(Samsung, "Samsung");

            // The HP enterprise walk yields just these two OIDs, each tagged "Enterprise-HP".
            Assert.Equal(new[] { "1.3.6.1.4.1.11.2.3.9.1.1.3.0", "1.3.6.1.4.1.11.2.3.9.1.1.7.0" }, hp.Select(r => r.oid));
            Assert.All(hp, r => Assert.Equal("Enterprise-HP", r.source));
            // The combined walk keeps standard rows tagged "Standard" and adds 10 rows from the
            // Samsung enterprise trees.
            Assert.Contains(("1.3.6.1.2.1.43.5.1.1.17.1", "ZDD3B07K300012F", "Standard"), all);
            Assert.Equal(10, all.Count(r => r.source == "Enterprise-Samsung"));
        }

        [Fact]
        public async Task ScannerWrappers_PassThrough()
        {
            var scanner = new SnmpPrinterScanner();

            Assert.Equal(HpDescr, await scanner.GetOidValueAsync(Hp, SysDescr, V1));
            // An unparsable address gives null instead of an exception.
            Assert.Null(await scanner.GetOidValueAsync("not-an-ip", SysDescr, V2));
            // Only the root is given, so the default community and version must reach the Samsung
            // levels, giving 4 rows.
            Assert.Equal(4, (await scanner.WalkAsync(Samsung, rootOid: Levels)).Count);
            Assert.Equal(13, (await scanner.WalkWithProgressAsync(Samsung, "public", "1.3.6.1.2.1.43", V2)).Count);
            Assert.Equal(2, (await scanner.WalkEnterpriseAsync(Hp, "HP")).Count);
        }

        /// <summary>
        /// Items can be selected by id or by function name, ignoring case. A plain "items" list
        /// counts both impressions as black: 40000 + 14321 = 54321, with colour 0.
        /// </summary>
        [Theory]
        [InlineData("{\"BlackItems\":[{\"OidFunctionId\":1}],\"ColorItems\":[{\"OidFunctionId\":2}]}", 40000, 14321)]
        [InlineData("{\"items\":[{\"oidFunctionId\":1},{\"oidFunctionId\":2}]}", 54321, 0)]
        [InlineData("{\"BlackItems\":[{\"FunctionName\":\"BLACKIMPRESSIONS\"}],\"ColorItems\":[{\"FunctionName\":\"ColorImpressions\"}]}", 40000, 14321)]
        public async Task CollectCountersAsync_CountsByFormula(string formula, int black, int colour)
        {
            var data = await new CounterCollectionService().CollectCountersAsync(SamsungPrinter(formula));

            // The total must equal black plus colour, and a success has no error message.
            Assert.Equal((true, null, black, colour, black + colour), (data.IsSuccess, data.ErrorMessage, data.BlackPrintCount.Value, data.ColorPrintCount.Value, data.TotalPrintCount.Value));
        }

        /// <summary>
        /// With a max of 10000, MaxAndRemaining and MaxAndCurrent give level × 100 / max (7500
        /// gives 75). MaxAndUsed gives (max − used) × 100 / max (used 2500 gives 75, used 0 gives
        /// 100). Direct, and a missing method, take the percent as read, -3 included.
        /// </summary>
        [Theory]
        [InlineData("MaxAndRemaining", "TonerRemaining", Levels + ".1.{0}", "50,75,25,100")]
        [InlineData("MaxAndCurrent", "TonerRemaining", Levels + ".1.{0}", "50,75,25,100")]
        [InlineData("MaxAndUsed", "TonerUsed", Used, "50,75,25,100")]
        [InlineData("Direct", "TonerLevel", Percent, "50,75,25,-3")]
        [InlineData(null, "TonerLevel", Percent, "50,75,25,-3")]
        public async Task CollectCountersAsync_TonerMethods(string? method, string levelName, string levelOid, string levels)
        {
            var printer = SamsungPrinter(OneItem, levelName, levelOid);
            // A null method leaves TonerCalculation null, which must act like Direct.
            printer.TonerCalculation = method == null ? null : new TonerCalculationInfo { CalculationMethod = method };

            Assert.Equal(levels, Toner(await new CounterCollectionService().CollectCountersAsync(printer)));
        }

        /// <summary>
        /// Empty IP, no mappings, no formula, an empty formula and bad JSON all fail before any
        /// SNMP read, so OidVerificationData stays null. Once the agent is read, one verification
        /// entry records the failing black OID.
        /// </summary>
        [Theory]
        [InlineData("", OneItem, "v2c", "IP 주소가 없습니다.", -1)]
        [InlineData(Samsung, OneItem, null, "OID 매핑이 구성되어 있지 않습니다.", -1)]
        [InlineData(Samsung, null, "v2c", "CounterFormula가 설정되지 않았습니다.", -1)]
        [InlineData(Samsung, "{}", "v2c", "CounterFormula에 유효한 항목이 없습니다.", -1)]
        [InlineData(Samsung, "{", "v2c", "CounterFormula JSON 파싱 오류: ", -1)]
        [InlineData(Samsung, OneItem, "v2c", "카운터 수집 실패: Black: 비정상 응답: NoSuchObject", 1)]
        [InlineData(Samsung, OneItem, "v1", "카운터 수집 실패: Black: SNMP 에러 (2)", 1)]
        [InlineData(Silent, OneItem, "v2c", "카운터 수집 실패: Black: ", 1)]
        [InlineData(Samsung, OneItem, "v2c", "카운터 수집 실패: Black: 비정상 응답: NoSuchObject", 1, true)] // a toner level read is no success
        public async Task CollectCountersAsync_Failure_SaysWhy(string ip, string? formula, string? version, string message, int verified, bool withToner = false)
        {
            // on the Samsung agent the mapped OID is one it lacks
            var printer = new Printer { IpAddress = ip, CounterFormula = formula };
            if (version != null)
            {
                // The silent address gets SysDescr, since no reply comes whatever the OID.
                printer.OidMappings.Add(Map("Black", ip == Silent ? SysDescr : Missing, 1, version));
            }
            if (withToner)
            {
                // The Percent OID exists on the Samsung agent, so this toner read succeeds while
                // the counter still fails.
                printer.OidMappings.Add(Map("BlackToner", string.Format(Percent, 1)));
            }

            var data = await new CounterCollectionService().CollectCountersAsync(printer);

            // -1 stands for a null OidVerificationData.
            Assert.Equal((false, verified), (data.IsSuccess, data.OidVerificationData?.Count ?? -1));
            Assert.StartsWith(message, data.ErrorMessage);
        }

        /// <summary>
        /// An index-1 supply level and a numeric counter parse as ints. The sysDescr text, a silent
        /// agent and a bad address give null.
        /// </summary>
        [Theory]
        [InlineData(Hp, Levels + ".1.1", 1800)]
        [InlineData(Hp, "1.3.6.1.2.1.43.10.2.1.4.1.1", 123456)]
        [InlineData(Hp, SysDescr, null)]
        [InlineData(Silent, SysDescr, null)]
        [InlineData("not-an-ip", SysDescr, null)]
        public async Task ReadIntValueAsync_ReadsNumbersOnly(string ip, string oid, int? expected)
        {
            Assert.Equal(expected, await new SnmpTonerReader().ReadIntValueAsync(ip, oid, timeout: 500));
        }

        [Theory]
        [InlineData(Hp, true)]
        [InlineData(Silent, false)]
        public async Task TestConnectionAsync_TellsWhetherTheAgentAnswers(string ip, bool expected)
        {
            Assert.Equal(expected, await new SnmpTonerReader().TestConnectionAsync(ip));
        }

        /// <summary>
        /// HP answers on TCP port 631 at the fourth attempt, and the SNMP-only printer answers SNMP
        /// at the fifth. The silent address makes five attempts ending in an SNMP timeout, and a
        /// bad address makes none.
        /// </summary>
        [Theory]
        [InlineData(Hp, true, "TCP 631 연결 응답", 4, "TCP:631:success")]
        [InlineData(SnmpOnly, true, "SNMP 응답 확인", 5, "SNMP:success")]
        [InlineData(Silent, false, "응답 없음", 5, "SNMP:timeout")]
        [InlineData("not-an-ip", false, "잘못된 IP 주소", 0, null)]
        public async Task TryWakeAsync_ReportsWhatAnswered(string ip, bool success, string message, int tries, string? last)
        {
            var result = await new DeviceWakeService().TryWakeAsync(ip);

            // Attempts are "protocol:port:outcome" or "SNMP:outcome" strings; only the last one is
            // checked.
            Assert.Equal((success, message, tries, last), (result.Success, result.DiagnosticMessage, result.Attempts.Count, result.Attempts.LastOrDefault()));
        }
    }
}
