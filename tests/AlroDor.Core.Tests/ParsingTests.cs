/*
 * Tests how printer description strings become maker and model. PrinterModelParsingService splits
 * one string or chooses among several SNMP sources, and PrinterIdentityResolver combines the
 * parsed values, vendor name, sysObjectID enterprise number and serial. DriverHelper is also
 * covered: model-name normalising, fuzzy name matching, download URL building and INF file
 * ordering. One static parser is reused across cases, so these tests rely on it keeping no state
 * between calls.
 */
using System;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using Xunit;

namespace AlroDor.Core.Tests
{
    public class ParsingTests
    {
        private static readonly PrinterModelParsingService Parser = new PrinterModelParsingService();

        /// <summary>
        /// Maker aliases are normalised (KYOCERA to Kyocera), whitespace and line endings are
        /// trimmed, two-word makers stay whole, "LaserJet" alone implies HP, and a trailing ", KX"
        /// is dropped. A print server, an internal server or a very short model still yields maker
        /// and model but IsSuccess false. Blank input gives nulls.
        /// </summary>
        [Theory]
        [InlineData("HP LaserJet Pro MFP M428fdw", "HP", "LaserJet Pro MFP M428fdw", true)]
        [InlineData("Samsung\tSL-C3060FR\r\n", "Samsung", "SL-C3060FR", true)]
        [InlineData("Fuji Xerox ApeosPort C3060", "Fuji Xerox", "ApeosPort C3060", true)]
        [InlineData("LaserJet 400 M401dn", "HP", "LaserJet 400 M401dn", true)]
        [InlineData("KYOCERA ECOSYS M2540dn, KX", "Kyocera", "ECOSYS M2540dn", true)]
        [InlineData("Brother NC-8300h", "Brother", "NC-8300h", false)]
        [InlineData("Canon Internal Print Server", "Canon", "Internal Print Server", false)]
        [InlineData("Epson L3", "Epson", "L3", false)]
        [InlineData(" ", null, null, false)]
        public void ParseDeviceInfo_SplitsMakerAndModel(string info, string? maker, string? model, bool success)
        {
            var result = Parser.ParseDeviceInfo(info);

            Assert.Equal((maker, model, success), (result.Manufacturer, result.Model, result.IsSuccess));
            // IsKnownManufacturer must be true exactly when a maker is expected, so every maker
            // name the parser returns must also be one it recognises.
            Assert.Equal(maker != null, Parser.IsKnownManufacturer(result.Manufacturer));
        }

        /// <summary>
        /// A complete hrDeviceDescr beats sysDescr (Samsung over HP). A complete name beats an
        /// hrDeviceDescr that has no maker (Canon over "C3525i"). When only "Epson L3" is
        /// available, nothing is accepted.
        /// </summary>
        [Theory]
        [InlineData("HP LaserJet M428fdw", "Samsung SL-C3060FR", null, "Samsung", "SL-C3060FR")]
        [InlineData("Samsung SL-C3060FR", "C3525i", "Canon iR-ADV C3525", "Canon", "iR-ADV C3525")]
        [InlineData(null, " ", "Epson L3", null, null)]
        public void ParseMultipleSources_PrefersDeviceDescrThenComplete(string? sysDescr, string hrDescr, string? name, string? maker, string? model)
        {
            var result = Parser.ParseMultipleSources(sysDescr, hrDescr, name);

            // Success is expected exactly when a model is.
            Assert.Equal((maker, model, model != null), (result.Manufacturer, result.Model, result.IsSuccess));
        }

        [Fact]
        public void Resolve_HpStandInIdentity()
        {
            // When every source agrees, the resolved model loses the "HP " prefix that ModelName
            // carries.
            var identity = new PrinterIdentityResolver(new PrinterModelParsingService()).Resolve(new PrinterIdentityInput
            {
                SysDescr = "HP LaserJet Pro MFP M428fdw", VendorName = "HP", ModelName = "HP LaserJet Pro MFP M428fdw",
                SysObjectId = ".1.3.6.1.4.1.11.2.3.9.1", SerialNumber = "PHBQA12345"
            });

            Assert.Equal((true, "HP", "LaserJet Pro MFP M428fdw", "PHBQA12345"), (identity.IsSuccess, identity.Manufacturer, identity.Model, identity.SerialNumber));
        }

        // Maker: initial parse > vendor name > parsed descriptions > sysObjectID enterprise number.
        [Theory]
        [InlineData("Ricoh", "IM C3000", "Samsung Electronics", "Samsung SL-C3060FR", null, null, "Ricoh", "IM C3000")]
        [InlineData(null, null, "KONICA MINOLTA", "KONICA bizhub C300i", null, null, "Konica Minolta", "bizhub C300i")]
        [InlineData(null, null, "Sindoh", "N410", "Samsung N410 Series", null, "Sindoh", "N410")]
        [InlineData(null, null, null, null, "Develop ineo+ 250i", ".1.3.6.1.4.1.18334.1.1.1", "Develop", "ineo+ 250i")]
        [InlineData(null, null, null, "iR-ADV C3525", null, ".1.3.6.1.4.1.1602.4.7", "Canon", "iR-ADV C3525")]
        [InlineData(null, null, "hewlett-packard", null, null, null, "HP", null)]
        public void Resolve_TakesSourcesInOrder(string? initMaker, string? initModel, string? vendor, string? modelName, string? hrDescr, string? sysObjectId, string maker, string? model)
        {
            // An initial parse beats a conflicting vendor and model name. "KONICA MINOLTA" is
            // normalised and the "KONICA" prefix removed from the model. A Sindoh vendor outweighs
            // a Samsung hrDeviceDescr. Enterprise number 1602 supplies Canon when nothing else
            // names a maker. A vendor with no model source gives HP with IsSuccess false.
            var identity = new PrinterIdentityResolver(Parser).Resolve(new PrinterIdentityInput
            {
                InitialParsedManufacturer = initMaker, InitialParsedModel = initModel, VendorName = vendor,
                ModelName = modelName, HrDeviceDescr = hrDescr, SysObjectId = sysObjectId
            });

            Assert.Equal((maker, model, model != null), (identity.Manufacturer, identity.Model, identity.IsSuccess));
        }

        /// <summary>
        /// Surrounding spaces and hyphens are stripped. "N/A", one repeated character and a
        /// three-character serial are all dropped to null.
        /// </summary>
        [Theory]
        [InlineData(" -ZDD3B07K300012F- ", "ZDD3B07K300012F")]
        [InlineData("N/A", null)]
        [InlineData("AAAA", null)]
        [InlineData("2YK", null)]
        public void Resolve_KeepsOnlyReliableSerial(string serial, string? expected)
        {
            // Only the serial is set, so this isolates serial filtering from maker and model
            // resolution.
            var identity = new PrinterIdentityResolver(Parser).Resolve(new PrinterIdentityInput { SerialNumber = serial });

            Assert.Equal(expected, identity.SerialNumber);
        }

        /// <summary>
        /// Normalising removes the maker prefix, "Series", PCL and "(PS)" tags, "Printer", version
        /// and "_x64" suffixes, and anything after ";". Other underscores become spaces.
        /// </summary>
        [Theory]
        [InlineData("HP LaserJet Pro M404 Series PCL 6", "LaserJet Pro M404")]
        [InlineData("Samsung M2070 v3.10.1", "M2070")]
        [InlineData("Canon_LBP6030_x64", "LBP6030")]
        [InlineData("Sharp MX_M2630", "MX M2630")]
        [InlineData("Xerox WorkCentre 6515 (PS)", "WorkCentre 6515")]
        [InlineData("Ricoh SP C261 PCL 6 Printer", "SP C261")]
        [InlineData("LaserJet M428fdw;CMD:PJL", "LaserJet M428fdw")]
        public void NormalizeModelName_Strips(string name, string expected)
        {
            Assert.Equal(expected, DriverHelper.NormalizeModelNamePreservingCase(name));
            // The lowercase variant must equal the case-preserving result lowercased.
            Assert.Equal(expected.ToLowerInvariant(), DriverHelper.NormalizeModelName(name));
        }

        /// <summary>
        /// An exact match ignoring case beats a one-digit-off model, and a candidate without the
        /// maker prefix still matches. A longer candidate with the same model plus "KX" matches,
        /// and the nearest same-family number (3210 for 3215) is taken when no exact one exists.
        /// Candidates sharing nothing give null.
        /// </summary>
        [Theory]
        [InlineData("Samsung M2070", new[] { "Samsung M2071", "samsung m2070" }, "samsung m2070")]
        [InlineData("HP LaserJet M428fdw", new[] { "HP LaserJet M429fdw", "LaserJet M428fdw" }, "LaserJet M428fdw")]
        [InlineData("Kyocera ECOSYS M2540dn", new[] { "Kyocera ECOSYS P2040dn KX", "Kyocera ECOSYS M2540dn KX" }, "Kyocera ECOSYS M2540dn KX")]
        [InlineData("Xerox WorkCentre 3215", new[] { "Xerox Phaser 3020", "Xerox WorkCentre 3210" }, "Xerox WorkCentre 3210")]
        [InlineData("Brother HL-L2350DW", new[] { "Epson L3150", "Canon LBP6030" }, null)]
        public void FindBestStringMatch_Steps(string target, string[] candidates, string? expected)
        {
            Assert.Equal(expected, DriverHelper.FindBestStringMatch(target, candidates));
        }

        [Fact]
        public void BuildDriverDownloadUrl_UnderscoresSpaces()
        {
            // Maker and model are trimmed, inner spaces become underscores, and the result is
            // appended to the base as maker/model.zip.
            Assert.Equal(StandIns.Backend + "drivers/Fuji_Xerox/DocuPrint_CP225w.zip",
                DriverHelper.BuildDriverDownloadUrl(StandIns.Backend + "drivers/", " Fuji Xerox ", "DocuPrint CP225w "));
        }

        [Fact]
        public void SortInfFiles_PutsX64ThenAmd64FirstOn64Bit()
        {
            // Fails outright on a 32-bit OS rather than skipping, because the expected order
            // applies only to 64-bit systems.
            Assert.True(Environment.Is64BitOperatingSystem);
            var sorted = DriverHelper.SortInfFilesByArchitecture(new[] { "i386/a.inf", "b.inf", "amd64/c.inf", "x64/d.inf", "x86/e.inf" });

            // The x64 folder comes before amd64, and every other file keeps its input order.
            Assert.Equal(new[] { "x64/d.inf", "amd64/c.inf", "i386/a.inf", "b.inf", "x86/e.inf" }, sorted);
        }
    }
}
