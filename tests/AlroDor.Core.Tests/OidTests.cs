/*
 * Tests the OID services: they get the enterprise number and maker from a sysObjectID, choose
 * serial-number fallback OIDs and enterprise profiles, match walked rows to counters and toner
 * levels, match entered values to OIDs, and format registration text. Each test calls one service
 * and flattens the outcome into one joined string or tuple, so a single assert checks the values
 * and their order. Walk rows are written as compact "line|oid|value|description" text, and the
 * Walk helper parses them before the matcher sees them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlroDor.Core.Services;
using Xunit;

namespace AlroDor.Core.Tests
{
    public class OidTests
    {
        /// <summary>
        /// The two HP serial OIDs joined with commas, the form SerialFallback_ByNameThenSysObjectId
        /// compares against. Both an HP-style maker name and an HP sysObjectID must give exactly
        /// this list.
        /// </summary>
        private const string HpSerialOids = "1.3.6.1.4.1.11.2.3.9.1.1.3.0,1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0";

        /// <summary>
        /// One or two leading dots are accepted, and the number right after 1.3.6.1.4.1 is taken. A
        /// number with no known maker (99999) gives a null maker. A non-enterprise OID, the bare
        /// enterprise prefix or null gives no number.
        /// </summary>
        [Theory]
        [InlineData(".1.3.6.1.4.1.11.2.3.9.1", 11, "HP")]
        [InlineData("..1.3.6.1.4.1.1602.4.7", 1602, "Canon")]
        [InlineData("1.3.6.1.4.1.253.8.62", 253, "Xerox")]
        [InlineData("1.3.6.1.4.1.99999.1", 99999, null)]
        [InlineData("1.3.6.1.2.1.43.5.1.1.17.1", null, null)]
        [InlineData("1.3.6.1.4.1", null, null)]
        [InlineData(null, null, null)]
        public void EnterpriseNumber_ParsedAndNamed(string? sysObjectId, int? number, string? maker)
        {
            Assert.Equal(number, PrinterOidConstants.ParseEnterpriseNumber(sysObjectId));
            // The lookup gets the expected number, not the parsed one, so the null rows also check
            // that a null number names no maker.
            Assert.Equal(maker, PrinterOidConstants.GetManufacturerByEnterpriseNumber(number));
        }

        /// <summary>
        /// The maker name is matched with trimming and case ignored (" epson ", "Hewlett Packard").
        /// With no name, the enterprise number in the sysObjectID picks the list. A Canon name with
        /// a Canon OID gives an empty list.
        /// </summary>
        [Theory]
        [InlineData("Hewlett Packard", null, HpSerialOids)]
        [InlineData(" epson ", null, "1.3.6.1.4.1.1248.1.2.2.1.1.1.3.1")]
        [InlineData(null, ".1.3.6.1.4.1.11.2.3.9.1", HpSerialOids)]
        [InlineData("Canon", ".1.3.6.1.4.1.1602.4.7", "")]
        public void SerialFallback_ByNameThenSysObjectId(string? maker, string? sysObjectId, string expected)
        {
            // Joining keeps the candidate order, so order is part of what the test checks.
            Assert.Equal(expected, string.Join(",", PrinterOidConstants.GetSerialNumberFallbackCandidates(maker, sysObjectId)));
        }

        /// <summary>
        /// Each expected entry reads "profileId:matchKind:matchedValue". The input is trimmed and
        /// its leading dot dropped, and an exact sysObjectID match comes before the
        /// enterprise-number match. The 236 tree and empty input select nothing.
        /// </summary>
        [Theory]
        [InlineData(".1.3.6.1.4.1.11.2.3.9.1", "hp-enterprise11:EnterpriseNumber:11")]
        [InlineData(" .1.3.6.1.4.1.29999.1 ", "hp-officejetpro-8600-n911:SysObjectIdExact:1.3.6.1.4.1.29999.1,hp-enterprise29999:EnterpriseNumber:29999")]
        [InlineData(".1.3.6.1.4.1.236.11.5.1", "")]
        [InlineData("", "")]
        public void SelectCandidates_ExactBeforeEnterpriseNumber(string sysObjectId, string expected)
        {
            var matches = new SnmpEnterpriseProfileSelector().SelectCandidates(sysObjectId);

            // Flattening each match to one string compares profile, kind and matched value in a
            // single assert.
            Assert.Equal(expected, string.Join(",", matches.Select(m => $"{m.Profile.ProfileId}:{m.MatchKind}:{m.MatchedValue}")));
        }

        /// <summary>
        /// A maker's enterprise numbers come back in the listed order, each target with the same
        /// validation OID and walk root. A maker with none yields an empty sequence, so Assert.All
        /// passes trivially.
        /// </summary>
        [Theory]
        [InlineData(" HP ", new[] { 11, 14823, 16383, 16401 }, "1.3.6.1.4.1.11.2.3.9.1.1.7.0", "1.3.6.1.4.1.11")]
        [InlineData("Canon", new[] { 1065, 1552, 1602, 5502 }, "1.3.6.1.4.1.1602.1.1.1.1.0", "1.3.6.1.4.1.1602")]
        [InlineData("epson", new[] { 345, 1248 }, "1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1", "1.3.6.1.4.1.1248")]
        [InlineData("Samsung", new int[0], null, null)]
        public void FallbackTargets_OnlyNumbersWithValidationOid(string maker, int[] numbers, string? validationOid, string? root)
        {
            var targets = new SnmpEnterpriseProfileSelector().GetManufacturerFallbackTargets(maker);

            Assert.Equal(numbers, targets.Select(t => t.EnterpriseNumber));
            // the walk root is the tree that holds the validation OID, as in the registry's profiles
            Assert.All(targets, t => Assert.Equal((validationOid, root, maker.Trim()), (t.ValidationOid, t.EnterpriseRootOid, t.Manufacturer)));
        }

        // rows "line|oid|value|description;..."
        private static List<SnmpWalkItem> Walk(string rows) => rows.Split(';').Select(r => r.Split('|'))
            .Select(p => new SnmpWalkItem { LineNumber = int.Parse(p[0]), Oid = p[1], Value = p[2], Description = p[3] }).ToList();

        /// <summary>
        /// Renders toner levels as "Color:value" in result order, so colour assignment and order
        /// are checked together.
        /// </summary>
        private static string Toners(OidMatchResult result) => string.Join(",", result.TonerLevels.Select(t => $"{t.Color}:{t.Item.Value}"));

        [Fact]
        public void MatchOids_FindsCountersAndTonerSet()
        {
            var result = new SmartOidMatchingService().MatchOids(Walk("1|1.1|54321|Total impressions;2|2.1|40000|Mono impressions;"
                + "3|2.2|14321|Colour impressions;20|6.1|Black Toner|;21|6.2|Cyan Toner|;22|6.3|Magenta Toner|;23|6.4|Yellow Toner|;"
                + "24|9.1|50|;25|9.2|75|;26|9.3|25|;27|9.4|100|"));

            // All three counters plus a full toner set give a confidence score of 100.
            Assert.Equal(("54321", "40000", "14321", 100.0), (result.TotalPrintCount?.Value, result.BlackPrintCount?.Value, result.ColorPrintCount?.Value, result.ConfidenceScore));
            Assert.Equal("Black:50,Cyan:75,Magenta:25,Yellow:100", Toners(result));
        }

        /// <summary>
        /// In the first row, a total found by OID shape plus a colour counter scores 60. A lone
        /// black toner scores 40, and a "Black count" counter beside it is not taken as toner. Two
        /// named toners, or four bare colour names with three values, yield no toner set and score
        /// 0.
        /// </summary>
        [Theory]
        [InlineData("1|43.10.2.1.4.1.1|54321|;2|1.9.1|40000|Black count;40|1.9.3|14321|", "54321", "14321", "", 60)]
        [InlineData("50|1.8.1|99|Total pages;2|1.9.2|40000|Black count;3|1.9.3|54321|", "", "", "", 0)]
        [InlineData("10|1.6.1|Black Cartridge|;11|1.9.1|80|", "", "", "Black:80", 40)]
        [InlineData("10|1.6.1|Black Toner|;11|1.6.2|Cyan Toner|;12|1.9.1|80|;13|1.9.2|60|", "", "", "", 0)]
        [InlineData("10|1.6.1|Black|;11|1.6.2|Cyan|;12|1.6.3|Magenta|;13|1.6.4|Yellow|;14|1.9.1|80|;15|1.9.2|60|;16|1.9.3|40|", "", "", "", 0)]
        [InlineData("2|1.9.1|40000|Black count;20|6.1|Black Toner|;21|9.1|80|", "", "", "Black:80", 40)] // a black counter is no toner
        public void MatchOids_Rules(string walk, string total, string colour, string toners, double score)
        {
            var result = new SmartOidMatchingService().MatchOids(Walk(walk));

            // An unmatched counter becomes "", so one tuple comparison covers both found and
            // unfound counters.
            Assert.Equal((total, colour, toners, score), (result.TotalPrintCount?.Value ?? "", result.ColorPrintCount?.Value ?? "", Toners(result), result.ConfidenceScore));
        }

        /// <summary>
        /// Candidates are "oid=raw" pairs, and assigned lists function=oid pairs in result order.
        /// "54,321" and "50%" still match 54321 and 50. In the second row b (50.00005) gets
        /// TonerBlack and TonerCyan stays unmatched, even though a is also near 50. In the third,
        /// the empty-OID candidate holding 50 is not used and "n/a" matches nothing.
        /// </summary>
        [Theory]
        [InlineData("43.10.2.1.4.1.1=54,321;81.1.2.0=14321;9.1.1=50%", "TotalPrintCount=54321;ColorPrintCount=14321;TonerBlack=50;TonerCyan=75",
            "TotalPrintCount=43.10.2.1.4.1.1,ColorPrintCount=81.1.2.0,TonerBlack=9.1.1", "TonerCyan")]
        [InlineData("a=50.0002;b=50.00005", "TonerBlack=50;TonerCyan=50", "TonerBlack=b", "TonerCyan")]
        [InlineData("=50;b=n/a;c=1,234", "TotalPrintCount=1234;TonerBlack=50", "TotalPrintCount=c", "TonerBlack")]
        public void ManualMatch_AssignsEachEnteredValueToOneOid(string candidates, string entered, string assigned, string unmatched)
        {
            var input = new ManualOidMatchInput();
            // Each "Name=value" entry sets the ManualOidMatchInput property of that name by
            // reflection. A misspelled name makes GetProperty return null, and SetValue then
            // throws.
            foreach (var pair in entered.Split(';').Select(e => e.Split('=')))
            {
                typeof(ManualOidMatchInput).GetProperty(pair[0]).SetValue(input, double.Parse(pair[1]));
            }

            // "=50" splits into an empty OID and "50", which is how the third row feeds a
            // candidate with no OID.
            var result = new ManualOidValueMatcher().Match(
                candidates.Split(';').Select(c => c.Split('=')).Select(p => new ManualOidCandidate { Oid = p[0], RawValue = p[1] }), input);

            Assert.Equal(assigned, string.Join(",", result.Assignments.Select(a => a.FunctionName + "=" + a.Candidate.Oid)));
            Assert.Equal(unmatched, string.Join(",", result.UnmatchedFunctions));
        }

        [Fact]
        public void RegistrationText_SanitisedTabLinePerOid_NullItemsRejected()
        {
            var rows = new[]
            {
                (Oid: " 43.10.2.1.4.1.1 ", Value: "54321", Raw: "Counter32: 54321", Version: "v2c"),
                (Oid: "1.1.0", Value: "HP\tLaserJet \r\nPro", Raw: (string)null, Version: "v1")
            };

            // Build takes the rows plus four selectors for OID, value, raw text and version, so
            // any row shape works, here a named tuple.
            var text = PrinterOidRegistrationTextFormatter.Build(rows, r => r.Oid, r => r.Value, r => r.Raw, r => r.Version);

            // A null row sequence must throw ArgumentNullException rather than return empty text.
            Assert.Throws<ArgumentNullException>(() => PrinterOidRegistrationTextFormatter.Build<string>(null, s => s, s => s, s => s, s => s));
            // Each row becomes oid, value, raw and version joined by tabs and ended with
            // Environment.NewLine. The OID is trimmed, and the tab and " \r\n" run in the value
            // each become one space, giving "HP LaserJet Pro". A null raw value leaves an empty
            // field between two tabs.
            Assert.Equal("43.10.2.1.4.1.1\t54321\tCounter32: 54321\tv2c" + Environment.NewLine + "1.1.0\tHP LaserJet Pro\t\tv1" + Environment.NewLine, text);
        }
    }
}
