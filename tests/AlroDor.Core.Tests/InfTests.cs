/*
 * Exercises DriverHelper and NativeInfParser against two INF files read from the Data folder
 * beside the test assembly, and against small INF texts written to temporary files. The checks
 * cover class validation, the list of driver models with architecture and role, the DriverVer
 * version, and AddReg sections with their registry lines. They also cover matching an SNMP model
 * name or a driver name to one of the listed models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using Xunit;

namespace AlroDor.Core.Tests
{
    public class InfTests
    {
        /// <summary>
        /// The smallest header that counts as an INF; rows without this Signature line expect the
        /// file to be rejected.
        /// </summary>
        private const string Sig = "[Version]\nSignature=\"$Windows NT$\"\n";
        private static readonly string PrinterInf = Data("alrodor-printer.inf");
        private static readonly string ScannerInf = Data("alrodor-scanner.inf");

        private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

        /// <summary>
        /// Writes the text to a uniquely named temp file, runs the check on its path and deletes
        /// the file afterwards. A null text writes no file, which gives the missing-file case, and
        /// File.Delete does not throw when the file does not exist.
        /// </summary>
        private static T WithInf<T>(string? text, Func<string, T> use)
        {
            string path = Path.Combine(Path.GetTempPath(), "inftest-" + Guid.NewGuid() + ".inf");
            try
            {
                if (text != null) File.WriteAllText(path, text);
                return use(path);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ValidateInfFile_AcceptsPrinterAndScannerByClassGuid()
        {
            Assert.Equal((true, "Printer", "4D36E979-E325-11CE-BFC1-08002BE10318"), DriverHelper.ValidateInfFile(PrinterInf));
            Assert.Equal((true, "Image", "6BDD1FC6-810F-11D0-BEC7-08002BE2092F"), DriverHelper.ValidateInfFile(ScannerInf));
        }

        /// <summary>
        /// A class named Printers or image passes, whatever the case, and ClassGuid comes back
        /// without braces, or as an empty string when absent. Any other class fails but still
        /// reports its name and GUID, while a missing Signature or file reports nulls.
        /// </summary>
        [Theory]
        [InlineData(Sig + "Class=Printers", true, "Printers", "")]
        [InlineData(Sig + "Class=image\nClassGuid={1}", true, "image", "1")]
        [InlineData(Sig + "Class=Net\nClassGuid={1}", false, "Net", "1")]
        [InlineData("[Version]\nClass=Printer", false, null, null)] // no Signature: not an INF
        [InlineData(null, false, null, null)] // missing file
        public void ValidateInfFile_FallsBackToClassName(string? text, bool ok, string? className, string? guid)
        {
            Assert.Equal((ok, className, guid), WithInf(text, DriverHelper.ValidateInfFile));
        }

        [Fact]
        public void GetAllDriverModelsFromInf_ReadsDecoratedSectionsWithRoles()
        {
            var models = DriverHelper.GetAllDriverModelsFromInf(PrinterInf);
            // Each model appears under its display name and again under a hardware-id style name
            // with the same SystemDriverName. x64 entries come before x86 ones, and the role
            // follows the install section: printer, fax or scanner.
            Assert.Equal(new[]
            {
                "AlroDor Laser 500|AlroDor Laser 500|x64|Printer|ALRODOR500.PCL6",
                "AlroDorLaser 500|AlroDor Laser 500|x64|Printer|ALRODOR500.PCL6",
                "AlroDor Laser 500 Fax|AlroDor Laser 500 Fax|x64|Fax|ALRODOR500.FAX",
                "AlroDorFax L500|AlroDor Laser 500 Fax|x64|Fax|ALRODOR500.FAX",
                "AlroDor Laser 500|AlroDor Laser 500|x86|Printer|ALRODOR500.PCL6",
                "AlroDorLaser 500|AlroDor Laser 500|x86|Printer|ALRODOR500.PCL6",
                "AlroDor Laser 700|AlroDor Laser 700|x86|Printer|ALRODOR700",
                "AlroDorLaser 700|AlroDor Laser 700|x86|Printer|ALRODOR700",
                "AlroDor Laser 700 Scanner|AlroDor Laser 700 Scanner|x86|Scanner|ALRODOR700.WIA",
            }, models.Select(m => $"{m.DisplayModelName}|{m.SystemDriverName}|{m.Architecture}|{m.DriverRole}|{m.InstallSectionName}"));
            // Manufacturer and version are shared by every model, and IsScanner is true exactly
            // when the role is Scanner.
            Assert.All(models, m => Assert.Equal(("AlroDor", "5.1.2.3", m.DriverRole == DriverRole.Scanner), (m.Manufacturer, m.Version, m.IsScanner)));
        }

        [Fact]
        public void GetAllDriverModelsFromInf_ImageClassIsScannerAndUndecoratedFallback()
        {
            var models = DriverHelper.GetAllDriverModelsFromInf(ScannerInf);
            // An Image class INF makes every model a scanner with architecture Any.
            Assert.All(models, m => Assert.Equal(("Any", DriverRole.Scanner, true), (m.Architecture, m.DriverRole, m.IsScanner)));
            Assert.Superset(new HashSet<string> { "AlroDor DocuScan 200", "AlroDor MFP 300 Scan-Fax", "AlroDor MFP 300" },
                models.Select(m => m.DisplayModelName).ToHashSet());
            Assert.Empty(WithInf(null, DriverHelper.GetAllDriverModelsFromInf));
            // The Manufacturer line names an NTamd64 decoration but only the undecorated [M]
            // section exists, so its single model is read from there with architecture Any.
            var fallback = Assert.Single(WithInf(Sig + "[Manufacturer]\nA=M,NTamd64\n[M]\n\"A B-1\"=S", DriverHelper.GetAllDriverModelsFromInf));
            Assert.Equal(("A B-1", "Any"), (fallback.DisplayModelName, fallback.Architecture));
        }

        [Fact]
        public void GetDriverVersion_ReadsVersionFieldOfDriverVer()
        {
            using var parser = new NativeInfParser(ScannerInf);
            // Only the version part of DriverVer is expected, not the whole value.
            Assert.Equal("2.0.0.7", parser.GetDriverVersion());
        }

        [Fact]
        public void GetAddRegSections_ListsAddRegOfInstallSection()
        {
            using var parser = new NativeInfParser(PrinterInf);
            // Sections come back in the order they are listed, and an install section with no
            // AddReg gives an empty list.
            Assert.Equal(new[] { "PortReg", "OtherReg" }, parser.GetAddRegSections("ALRODOR500.PCL6"));
            Assert.Empty(parser.GetAddRegSections("ALRODOR700.WIA"));
        }

        /// <summary>
        /// Each entry is shown as root, subkey, value name, value and role, with - for null.
        /// Address and port values get the roles IP and Port. A quoted value keeps its inner quotes
        /// and semicolon, and a line with only a root and subkey has no value name or value.
        /// </summary>
        [Theory]
        [InlineData("alrodor-printer.inf", "PortReg", "HKR|PrinterDriverData|IPAddress|192.168.0.50|IP",
            "HKR|PrinterDriverData|RawPort|9100|Port", "HKR|PrinterDriverData\\Network|NetworkAddress|printer.alrodor.example|IP")]
        [InlineData("alrodor-printer.inf", "OtherReg", "HKLM|SOFTWARE\\AlroDor\\Laser500|Description|AlroDor \"Laser\" driver; v5|-",
            "HKLM|SOFTWARE\\AlroDor\\Laser500|Vendor|AlroDor|-", "HKLM|SOFTWARE\\AlroDor\\Laser500|-|-|-")]
        [InlineData("alrodor-scanner.inf", "Scan200.AddReg", "HKR|DeviceData|PortName|AUTO|Port")]
        public void GetRegistryEntries_ReadsAddRegLinesWithRoles(string inf, string section, params string[] expected)
        {
            using var parser = new NativeInfParser(Data(inf));
            Assert.Equal(expected, parser.GetRegistryEntries(section)
                .Select(e => $"{e.Root}|{e.SubKey}|{e.ValueName ?? "-"}|{e.Value ?? "-"}|{e.Role ?? "-"}"));
        }

        /// <summary>
        /// Exact matches ignore case and take the first equal name, so the x64 entry wins over the
        /// x86 one. Otherwise a leading manufacturer word is removed and the model number is
        /// matched loosely, and an unrelated model gives null.
        /// </summary>
        [Theory]
        [InlineData("alrodor laser 500 fax", "AlroDor Laser 500 Fax", "x64")] // exact: first of the equal names
        [InlineData("HP AlroDor Laser 500", "AlroDor Laser 500", "x64")] // manufacturer stripped (fuzzy: Fax model)
        [InlineData("AlroDor L700", "AlroDorLaser 700", "x86")] // fuzzy: model number
        [InlineData("Zebra ZT410", null, null)]
        public void FindBestDriverInfo_MatchesModelOfInf(string snmpModel, string? display, string? arch)
        {
            var best = DriverHelper.FindBestDriverInfo(snmpModel, DriverHelper.GetAllDriverModelsFromInf(PrinterInf));
            Assert.Equal((display, arch), (best?.DisplayModelName, best?.Architecture));
        }

        /// <summary>
        /// Only SystemDriverName counts here, so a hardware-id style display name finds nothing.
        /// </summary>
        [Theory]
        [InlineData("alrodor laser 500 fax", "AlroDor Laser 500 Fax")]
        [InlineData("AlroDorLaser 500", null)] // hardware-id name, no driver name
        public void FindDriverInfoByInfName_MatchesSystemDriverName(string infName, string? display)
        {
            Assert.Equal(display, DriverHelper.FindDriverInfoByInfName(infName, DriverHelper.GetAllDriverModelsFromInf(PrinterInf))?.DisplayModelName);
        }
    }
}
