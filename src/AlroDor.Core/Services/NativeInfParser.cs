/*
 * Reads a Windows INF file through SetupAPI and turns it into driver model records and registry
 * entries. The constructor opens the handle and loads the [Strings] section into a
 * case-insensitive map before anything else, because every later field read through GetField
 * replaces %token% references from that map. GetAllModels walks [Manufacturer], visits each
 * decorated models section (falling back to the undecorated one), and adds one DriverInfo per
 * model line plus extra entries for hardware IDs that normalize to a different model name.
 * GetAddRegSections and GetRegistryEntries read an install section's AddReg targets and their
 * lines. Dispose closes the handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AlroDor.Core.Models;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text;

namespace AlroDor.Core.Services
{
    public class NativeInfParser : IDisposable
    {
        // INF_STYLE_WIN4 = 0x00000002
        private const uint INF_STYLE_WIN4 = 0x00000002;
        private const uint ALIGN_8 = 0x8;

        /// <summary>
        /// Managed mirror of SetupAPI's INFCONTEXT; sequential layout keeps the field order the
        /// native calls expect when the struct is passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct INFCONTEXT
        {
            public IntPtr Inf;              // PVOID
            public IntPtr CurrentInf;       // PVOID
            public uint Section;
            public uint Line;
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupOpenInfFileW(string fileName, string infClass, uint infStyle, out uint errorLine);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern void SetupCloseInfFile(IntPtr infHandle);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupFindFirstLineW(IntPtr infHandle, string section, string key, ref INFCONTEXT context);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupFindNextLine(ref INFCONTEXT context, ref INFCONTEXT nextContext);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupGetStringFieldW(ref INFCONTEXT context, uint fieldIndex, StringBuilder returnBuffer, uint returnBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern uint SetupGetFieldCount(ref INFCONTEXT context);

        private IntPtr _hInf = IntPtr.Zero;
        private Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public NativeInfParser(string infPath)
        {
            uint errorLine;
            // A null class name lets any INF class open; errorLine receives the line SetupAPI
            // stopped at when parsing fails.
            _hInf = SetupOpenInfFileW(infPath, null, INF_STYLE_WIN4, out errorLine);
            // SetupAPI reports failure as INVALID_HANDLE_VALUE (-1), so both zero and -1 are
            // rejected.
            if (_hInf == IntPtr.Zero || _hInf == new IntPtr(-1))
            {
                throw new Exception($"Failed to open INF file. Error at line {errorLine}");
            }

            // Must run here, before any public read, since GetField substitutes from _strings.
            ParseStrings();
        }

        public (string ClassName, string ClassGuid) GetClassInfo()
        {
            string className = string.Empty;
            string classGuid = string.Empty;

            INFCONTEXT ctx = new INFCONTEXT();
            // The same context is reused; each SetupFindFirstLineW call repositions it, so a
            // missing Class line does not affect the ClassGuid lookup. Either value stays empty
            // when its key is absent.
            if (SetupFindFirstLineW(_hInf, "Version", "Class", ref ctx))
            {
                className = GetField(ref ctx, 1);
            }
            if (SetupFindFirstLineW(_hInf, "Version", "ClassGuid", ref ctx))
            {
                // Drops surrounding braces, so "{ABC}" becomes "ABC".
                classGuid = GetField(ref ctx, 1).Trim('{', '}');
            }

            return (className, classGuid);
        }

        public string GetDriverVersion()
        {
            INFCONTEXT ctx = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, "Version", "DriverVer", ref ctx))
            {
                // Reads the last field. SetupAPI splits "date,version" at the comma, so the last
                // field is normally the version already; if that field still holds a comma, the
                // text after the first comma is returned instead.
                string verStr = GetField(ref ctx, SetupGetFieldCount(ref ctx));
                // DriverVer is usually date,version
                if (verStr.Contains(","))
                {
                    var parts = verStr.Split(',');
                    if (parts.Length > 1) return parts[1].Trim();
                }
                return verStr;
            }
            return string.Empty;
        }

        public List<DriverInfo> GetAllModels(string infPath)
        {
            var driverInfos = new List<DriverInfo>();
            string driverVersion = GetDriverVersion();
            var (infClass, infClassGuid) = GetClassInfo();
            // An Image-class INF marks every model as a scanner, whatever its section names say.
            bool isImageClass = string.Equals(infClass, "Image", StringComparison.OrdinalIgnoreCase);

            INFCONTEXT context = new INFCONTEXT();
            // Each [Manufacturer] line has the form name=ModelsSection[,decoration...]; field 0 is
            // the key, field 1 the models section, fields 2 and up the target decorations.
            if (SetupFindFirstLineW(_hInf, "Manufacturer", null, ref context))
            {
                do
                {
                    string mfrName = GetField(ref context, 0);
                    string sectionName = GetField(ref context, 1);
                    uint fieldCount = SetupGetFieldCount(ref context);

                    if (!string.IsNullOrEmpty(sectionName))
                    {
                        bool isScanner = isImageClass || sectionName.AsSpan().Contains("Scanner".AsSpan(), StringComparison.OrdinalIgnoreCase) || sectionName.AsSpan().Contains("WIA".AsSpan(), StringComparison.OrdinalIgnoreCase);
                        
                        // First pass: collects the architectures the decorations name, ignoring
                        // decorations that map to "Any".
                        HashSet<string> architectures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (uint i = 2; i <= fieldCount; i++)
                        {
                            string decorationOrArch = GetField(ref context, i);
                            if (!string.IsNullOrEmpty(decorationOrArch))
                            {
                                string arch = ParseArchitecture(decorationOrArch);
                                if (!string.Equals(arch, "Any", StringComparison.OrdinalIgnoreCase))
                                {
                                    architectures.Add(arch);
                                }
                            }
                        }

                        int countBefore = driverInfos.Count;

                        // Second pass: reads "Section.Decoration" for every decoration, e.g.
                        // "Models,NTamd64,NTx86" reads Models.NTamd64 and Models.NTx86 and yields
                        // architectures {x64, x86}.
                        for (uint i = 2; i <= fieldCount; i++)
                        {
                            string decorationOrArch = GetField(ref context, i);
                            if (!string.IsNullOrEmpty(decorationOrArch))
                            {
                                string targetSection = sectionName + "." + decorationOrArch;
                                ParseModelsInSection(targetSection, mfrName, driverInfos, infPath, driverVersion, isScanner);
                            }
                        }

                        bool addedFromArchSections = driverInfos.Count > countBefore;
                        // The undecorated section is read when no decoration names an architecture
                        // (e.g. only "NT.6.0"), or when the decorated sections added nothing; if
                        // decorated sections did add models it is skipped.
                        if (architectures.Count == 0 || !addedFromArchSections)
                        {
                            ParseModelsInSection(sectionName, mfrName, driverInfos, infPath, driverVersion, isScanner);
                        }
                    }
                } while (SetupFindNextLine(ref context, ref context));
            }

            return driverInfos;
        }

        private void ParseModelsInSection(string sectionName, string mfrName, List<DriverInfo> driverInfos, string infPath, string driverVersion, bool isScanner)
        {
            INFCONTEXT context = new INFCONTEXT();
            // A section that does not exist adds nothing.
            if (SetupFindFirstLineW(_hInf, sectionName, null, ref context))
            {
                do
                {
                    // Model lines have the form
                    // DisplayName=InstallSection,HardwareId[,HardwareId...]; names matching
                    // IsIgnoredItem are dropped entirely, with their hardware IDs.
                    string displayModelName = GetField(ref context, 0);
                    string installSectionName = GetField(ref context, 1);
                    uint fieldCount = SetupGetFieldCount(ref context);

                    if (!string.IsNullOrEmpty(displayModelName) && !IsIgnoredItem(displayModelName))
                    {
                        // Architecture comes from the section name, so entries from an undecorated
                        // section get "Any".
                        string arch = ParseArchitecture(sectionName);
                        DriverRole role = ResolveDriverRole(displayModelName, installSectionName, isScanner);

                        driverInfos.Add(new DriverInfo
                        {
                            DisplayModelName = displayModelName,
                            SystemDriverName = displayModelName,
                            InstallSectionName = installSectionName,
                            Architecture = arch,
                            Manufacturer = mfrName,
                            InfPath = infPath,
                            Version = driverVersion,
                            IsScanner = role == DriverRole.Scanner,
                            DriverRole = role
                        });

                        // Hardware IDs become alias entries that keep SystemDriverName pointing at
                        // the INF display name, so a lookup by the normalized model still resolves
                        // to the installable driver.
                        for (uint i = 2; i <= fieldCount; i++)
                        {
                            string hardwareId = GetField(ref context, i);
                            if (!string.IsNullOrEmpty(hardwareId))
                            {
                                // A FAX hardware ID under a non-fax model is skipped, so fax IDs
                                // do not produce printer or scanner aliases.
                                if (role != DriverRole.Fax && hardwareId.AsSpan().Contains("FAX".AsSpan(), StringComparison.OrdinalIgnoreCase))
                                    continue;

                                string parsedModel = ParseHardwareIdToModel(hardwareId);
                                // An empty normalized result, or one equal to the display name
                                // ignoring case, adds nothing.
                                if (!string.IsNullOrEmpty(parsedModel) && !string.Equals(parsedModel, displayModelName, StringComparison.OrdinalIgnoreCase))
                                {
                                    driverInfos.Add(new DriverInfo
                                    {
                                        DisplayModelName = parsedModel,
                                        SystemDriverName = displayModelName,
                                        InstallSectionName = installSectionName,
                                        Architecture = arch,
                                        Manufacturer = mfrName,
                                        InfPath = infPath,
                                        Version = driverVersion,
                                        IsScanner = role == DriverRole.Scanner,
                                        DriverRole = role
                                    });
                                }
                            }
                        }
                    }
                } while (SetupFindNextLine(ref context, ref context));
            }
        }

        private static DriverRole ResolveDriverRole(string systemDriverName, string installSection, bool isScanner)
        {
            // 스캐너 판별을 먼저: MFP 드라이버에 "FAX"가 섞여 있어도 T&I(WIA)면 스캐너로 분류한다
            if (isScanner || systemDriverName.AsSpan().Contains("Scanner".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || systemDriverName.AsSpan().Contains("Imaging".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || systemDriverName.AsSpan().Contains("WIA".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return DriverRole.Scanner;
            }

            // Fax is judged from both the model name and the install section; e.g. a model "X MFP
            // Fax" is Fax in a Printer-class INF but Scanner in an Image-class INF. Anything
            // matching neither test is a Printer.
            if (systemDriverName.AsSpan().Contains("FAX".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                installSection.AsSpan().Contains("FAX".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return DriverRole.Fax;
            }

            return DriverRole.Printer;
        }

        private string GetField(ref INFCONTEXT context, uint index)
        {
            uint requiredSize;
            // First call asks only for the size; requiredSize counts the terminating null, so 1 or
            // less means an empty field.
            if (!SetupGetStringFieldW(ref context, index, null, 0, out requiredSize) || requiredSize <= 1)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder((int)requiredSize);
            if (SetupGetStringFieldW(ref context, index, sb, requiredSize, out _))
            {
                string result = sb.ToString();
                // Anything after the first null character is cut before substitution and trimming.
                int nullIdx = result.IndexOf('\0');
                if (nullIdx != -1) result = result.Substring(0, nullIdx);
                return ReplaceVariables(result).Trim();
            }
            return string.Empty;
        }

        private void ParseStrings()
        {
            INFCONTEXT context = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, "Strings", null, ref context))
            {
                do
                {
                    // Read raw, without %token% substitution, so stored values are kept literally;
                    // a later duplicate key overwrites an earlier one, and lines with an empty key
                    // or value are skipped.
                    string key = GetFieldRaw(ref context, 0);
                    string value = GetFieldRaw(ref context, 1);
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    {
                        _strings[key] = value;
                    }
                } while (SetupFindNextLine(ref context, ref context));
            }
        }

        /// <summary>
        /// Same two-call read as GetField, but with no variable replacement and with surrounding
        /// double quotes stripped after trimming.
        /// </summary>
        private string GetFieldRaw(ref INFCONTEXT context, uint index)
        {
            uint requiredSize;
            if (!SetupGetStringFieldW(ref context, index, null, 0, out requiredSize) || requiredSize <= 1)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder((int)requiredSize);
            if (SetupGetStringFieldW(ref context, index, sb, requiredSize, out _))
            {
                string result = sb.ToString();
                int nullIdx = result.IndexOf('\0');
                if (nullIdx != -1) result = result.Substring(0, nullIdx);
                return result.Trim().Trim('"');
            }
            return string.Empty;
        }

        private string ReplaceVariables(string text)
        {
            if (string.IsNullOrEmpty(text) || !text.Contains("%")) return text;

            string result = text;
            // Matches are taken from the original text and replaced once, so a value that itself
            // contains %x% is not expanded further; unknown tokens stay as written, and "%%" never
            // matches because at least one non-% character is required.
            var matches = Regex.Matches(text, @"%([^%]+)%");
            foreach (Match m in matches)
            {
                string key = m.Groups[1].Value;
                if (_strings.TryGetValue(key, out string? value))
                {
                    result = result.Replace(m.Value, value);
                }
            }
            return result;
        }

        private bool IsIgnoredItem(string name)
        {
            // Plain substring tests on the upper-cased name: "UI " carries a trailing space so
            // names like "QUIET" are not dropped, while any name containing e.g. "MONITOR" or
            // "SETUP" is.
            string upper = name.ToUpper();
            return upper.Contains("UTILITY") || upper.Contains("MONITOR") || 
                   upper.Contains("STATUS") || upper.Contains("SETUP") || 
                   upper.Contains("SOFTWARE") || upper.Contains("UI ") || 
                   upper.Contains("LANGUAGE PACK");
        }

        private string ParseArchitecture(string sectionName)
        {
            // Checks run in this order and the first hit wins; a name with none of the three
            // substrings gives "Any".
            if (sectionName.AsSpan().Contains("amd64".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "x64";
            if (sectionName.AsSpan().Contains("arm64".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "arm64";
            if (sectionName.AsSpan().Contains("x86".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "x86";
            return "Any";
        }

        private string ParseHardwareIdToModel(string hardwareId)
        {
            return ModelNameNormalizationCompat.ParseHardwareIdToModelOrEmpty(hardwareId);
        }

        private static string CleanManufacturerPrefix(string modelPart)
        {
            return ModelNameNormalizationCompat.CleanManufacturerPrefix(modelPart);
        }

        private static string NormalizeUnderscores(string text)
        {
            return ModelNameNormalizationCompat.NormalizeUnderscores(text);
        }


        public List<string> GetAddRegSections(string installSection)
        {
            var sections = new List<string>();
            INFCONTEXT context = new INFCONTEXT();
            // The key lookup only finds the first AddReg line; SetupFindNextLine then walks every
            // later line of the section, which is why the key is checked again below.
            if (SetupFindFirstLineW(_hInf, installSection, "AddReg", ref context))
            {
                do
                {
                    if (!string.Equals(GetField(ref context, 0), "AddReg", StringComparison.OrdinalIgnoreCase)) continue;
                    uint fieldCount = SetupGetFieldCount(ref context);
                    // One AddReg line can list several targets, so "AddReg=A,B" yields A and B.
                    for (uint i = 1; i <= fieldCount; i++)
                    {
                        string sectionName = GetField(ref context, i);
                        if (!string.IsNullOrEmpty(sectionName))
                        {
                            sections.Add(sectionName);
                        }
                    }
                } while (SetupFindNextLine(ref context, ref context));
            }
            return sections;
        }

        /// <summary>
        /// One AddReg line: root, subkey, value name, flags and value by field position, plus a
        /// role label derived from the value name.
        /// </summary>
        public class RegEntry
        {
            public string Root { get; set; } = string.Empty;
            public string SubKey { get; set; } = string.Empty;
            public string? ValueName { get; set; }
            public uint Flags { get; set; }
            public string? Value { get; set; }
            public string? Role { get; set; }
        }

        public List<RegEntry> GetRegistryEntries(string addRegSection)
        {
            var entries = new List<RegEntry>();
            INFCONTEXT context = new INFCONTEXT();
            // AddReg lines carry no key, so their values start at field 1; lines with fewer than
            // two fields are skipped.
            if (SetupFindFirstLineW(_hInf, addRegSection, null, ref context))
            {
                do
                {
                    uint fieldCount = SetupGetFieldCount(ref context);
                    if (fieldCount >= 2)
                    {
                        var entry = new RegEntry
                        {
                            Root = GetField(ref context, 1),
                            SubKey = GetField(ref context, 2),
                            ValueName = fieldCount >= 3 ? GetField(ref context, 3) : null,
                            Value = fieldCount >= 5 ? GetField(ref context, 5) : null
                        };

                        string flags = fieldCount >= 4 ? GetField(ref context, 4) : string.Empty;
                        // Flags may be hex with a 0x prefix or decimal; e.g. "0x00010001" parses
                        // to 65537. An absent or unparsable flag leaves Flags at 0. Only field 5
                        // is kept as the value.
                        if (flags.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                            ? uint.TryParse(flags.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out uint flagsValue)
                            : uint.TryParse(flags, out flagsValue))
                        {
                            entry.Flags = flagsValue;
                        }

                        if (!string.IsNullOrEmpty(entry.ValueName))
                        {
                            string valStr = entry.ValueName.ToLower();
                            // "address" also covers the two longer names, and the Port test runs
                            // only when no address match was found, so "PortAddress" becomes IP.
                            if (valStr.Contains("ipaddress") || valStr.Contains("networkaddress") || valStr.Contains("address")) entry.Role = "IP";
                            else if (valStr.Contains("port")) entry.Role = "Port";
                        }

                        // Entries with an empty subkey are not returned.
                        if (!string.IsNullOrEmpty(entry.SubKey))
                        {
                            entries.Add(entry);
                        }
                    }
                } while (SetupFindNextLine(ref context, ref context));
            }
            return entries;
        }

        public void Dispose()
        {
            if (_hInf != IntPtr.Zero && _hInf != new IntPtr(-1))
            {
                SetupCloseInfFile(_hInf);
                // Zeroing the handle lets a second Dispose call skip the close.
                _hInf = IntPtr.Zero;
            }
        }
    }
}
