using System;
using System.Collections.Generic;

namespace AlroDor.Core.Services;

/// <summary>
/// Printer SNMP OID 상수 정의
/// </summary>
public static class PrinterOidConstants
{
    /// <summary>
    /// sysObjectId에서 Enterprise Number(Private Enterprise Number) 추출
    /// sysObjectId 형식: .1.3.6.1.4.1.{Enterprise Number}.{추가 번호}
    /// </summary>
    /// <param name="sysObjectId">SNMP sysObjectId 값</param>
    /// <returns>Enterprise Number (추출 실패 시 null)</returns>
    public static int? ParseEnterpriseNumber(string? sysObjectId)
    {
        if (string.IsNullOrWhiteSpace(sysObjectId))
        {
            return null;
        }

        // 앞의 모든 점(.) 문자 제거 (예: ".1.3.6.1.4.1.11..." → "1.3.6.1.4.1.11...")
        var normalized = sysObjectId.TrimStart('.');
        
        // 점으로 분리
        var parts = normalized.Split('.');
        
        // 최소 7개 부분 필요: [1, 3, 6, 1, 4, 1, {EnterpriseNumber}]
        if (parts.Length < 7)
        {
            return null;
        }

        // 1.3.6.1.4.1 이후 첫 번째 숫자가 Enterprise Number
        if (parts[0] == "1" && parts[1] == "3" && parts[2] == "6" && 
            parts[3] == "1" && parts[4] == "4" && parts[5] == "1" &&
            int.TryParse(parts[6], out var enterpriseNumber))
        {
            return enterpriseNumber;
        }

        return null;
    }

    /// <summary>
    /// 제조사별 Enterprise Number 패턴
    /// Enterprise Number는 제조사가 SNMP OID를 정의하기 위해 IANA로부터 할당받은 고유 번호입니다.
    /// 경로: .1.3.6.1.4.1.{Enterprise Number}
    /// 참조: https://www.iana.org/assignments/enterprise-numbers/
    /// </summary>
    private static readonly Dictionary<string, List<int>> ManufacturerEnterpriseNumbers = new(StringComparer.OrdinalIgnoreCase)
    {
        // HP / Hewlett-Packard
        { "HP", new List<int> { 11, 14823, 16383, 16401 } },
        { "Hewlett-Packard", new List<int> { 11, 14823, 16383, 16401 } },
        { "Hewlett Packard", new List<int> { 11, 14823, 16383, 16401 } },
        
        // Canon
        { "Canon", new List<int> { 1065, 1552, 1602, 5502, 22025, 101129, 111009 } },
        
        // Samsung / Samsung Electronics (236)
        { "Samsung", new List<int> { 236 } },
        { "Samsung Electronics", new List<int> { 236 } },
        
        // Ricoh
        { "Ricoh", new List<int> { 367, 88669, 136277 } },
        
        // Xerox / Fuji Xerox / FUJIFILM Business Innovation
        { "Xerox", new List<int> { 253 } },
        { "Fuji Xerox", new List<int> { 253, 297, 114849 } },
        { "FUJIFILM", new List<int> { 253, 297, 114849 } },
        { "FUJIFILM Business Innovation", new List<int> { 253, 297, 114849 } },
        { "FUJIFILM Business Innovation Corp.", new List<int> { 253, 297, 114849 } },
        
        // Brother Industries
        { "Brother", new List<int> { 2435 } },
        
        // Epson / Seiko Epson
        { "Epson", new List<int> { 345, 1248 } },
        
        // Konica Minolta
        { "Konica Minolta", new List<int> { 2364, 18334, 50919, 73353, 203693 } },
        { "KonicaMinolta", new List<int> { 2364, 18334, 50919, 73353, 203693 } },
        
        // Kyocera / Kyocera Mita
        { "Kyocera", new List<int> { 1347 } },
        
        // Lexmark
        { "Lexmark", new List<int> { 641 } },
        
        // Sindoh / Sindoricoh
        { "Sindoh", new List<int> { 27278 } },
        
        // Dell
        { "Dell", new List<int> { 674 } },
        
        // OKI / Oki Data
        { "OKI", new List<int> { 666, 2001, 20459 } },
        
        // Olivetti
        { "Olivetti", new List<int> { 279, 26270 } },
        
        // Pantum
        { "Pantum", new List<int> { 40093 } },
        
        // Sharp
        { "Sharp", new List<int> { 2385, 127089, 181549 } },
        
        // Toshiba / Toshiba Tec
        { "Toshiba", new List<int> { 186, 43845, 175397 } },
    };


    /// <summary>
    /// SNMP OID Constants for Printer Model Detection
    /// 프린터 모델명 감지를 위한 SNMP OID 상수 정의
    /// 
    /// Standard RFC 1759 / RFC 2026 OIDs
    /// 표준 RFC 1759 / RFC 2026 OID
    /// </summary>
    public static class Standard
    {
        /// <summary>
        /// Standard OID for Printer Manufacturer / Vendor Name (RFC 1759)
        /// OID: .1.3.6.1.2.1.43.5.1.1.1.1
        /// 
        /// Legacy app compatibility note:
        /// Some operator PCs are known to work reliably with the standard GET OID, while
        /// others appear only reachable through the historical instance OID. Keep both
        /// candidates in sync.
        /// </summary>
        public const string VendorName = "1.3.6.1.2.1.43.5.1.1.1.1";

        /// <summary>
        /// Historical instance OID for vendor detection.
        /// Kept as the compatibility fallback for environments that only answer this path.
        /// </summary>
        public const string VendorNameLegacyInstance = "1.3.6.1.2.1.43.5.1.1.1.1.1";

        /// <summary>
        /// Standard OID for Printer Model Name (RFC 1759)
        /// OID: .1.3.6.1.2.1.43.5.1.1.2.1
        /// </summary>
        public const string ModelName = "1.3.6.1.2.1.43.5.1.1.2.1";

        /// <summary>
        /// Historical instance OID for printer model detection.
        /// </summary>
        public const string ModelNameLegacyInstance = "1.3.6.1.2.1.43.5.1.1.2.1.1";

        /// <summary>
        /// Ordered SNMP GET candidates used by the operator-facing vendor detection path.
        /// Do not reorder casually: 1.1.1.1.1 is intentionally first for compatibility.
        /// </summary>
        public static IReadOnlyList<string> VendorNameGetCandidates { get; } = new[]
        {
            VendorNameLegacyInstance,
            VendorName
        };

        /// <summary>
        /// Ordered SNMP GET candidates used by the operator-facing model detection path.
        /// Do not reorder casually: 2.1.1 is intentionally first for compatibility.
        /// </summary>
        public static IReadOnlyList<string> ModelNameGetCandidates { get; } = new[]
        {
            ModelNameLegacyInstance,
            ModelName
        };

        /// <summary>
        /// Ordered SNMP WALK candidates for vendor detection.
        /// </summary>
        public static IReadOnlyList<string> VendorNameWalkCandidates { get; } = new[]
        {
            VendorNameLegacyInstance,
            VendorName
        };

        /// <summary>
        /// Ordered SNMP WALK candidates for model detection.
        /// </summary>
        public static IReadOnlyList<string> ModelNameWalkCandidates { get; } = new[]
        {
            ModelNameLegacyInstance,
            ModelName
        };

        /// <summary>
        /// Standard OID for Printer Serial Number (RFC 1759)
        /// OID: .1.3.6.1.2.1.43.5.1.1.17.1
        /// </summary>
        public const string SerialNumber = "1.3.6.1.2.1.43.5.1.1.17.1";

        /// <summary>
        /// Standard OID for Printer General Name (more detailed)
        /// OID: .1.3.6.1.2.1.43.5.1.1.16.1
        /// </summary>
        public const string PrtGeneralName = "1.3.6.1.2.1.43.5.1.1.16.1";

        /// <summary>
        /// Standard SNMP system.description OID (RFC 2026)
        /// OID: .1.3.6.1.2.1.1.1.0
        /// </summary>
        public const string SysDescr = "1.3.6.1.2.1.1.1.0";

        /// <summary>
        /// Standard SNMP system.objectId OID (RFC 2026)
        /// OID: .1.3.6.1.2.1.1.2.0
        /// </summary>
        public const string SysObjectId = "1.3.6.1.2.1.1.2.0";

        /// <summary>
        /// Standard Windows SNMP HOST-RESOURCES-MIB Device Description OID (RFC 2790)
        /// OID: .1.3.6.1.2.1.25.3.2.1.3.1
        /// </summary>
        public const string HrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3.1";

        /// <summary>
        /// Standard SNMP system.name OID (RFC 2026)
        /// OID: .1.3.6.1.2.1.1.5.0
        /// </summary>
        public const string SysName = "1.3.6.1.2.1.1.5.0";
    }

    /// <summary>
    /// HP-specific OID Definitions
    /// </summary>
    public static class HP
    {
        /// <summary>
        /// HP Product Name OID
        /// OID: .1.3.6.1.4.1.11.2.3.9.1.1.7.0
        /// </summary>
        public const string ModelName = "1.3.6.1.4.1.11.2.3.9.1.1.7.0";

        /// <summary>
        /// HP Serial Number OID
        /// OID: .1.3.6.1.4.1.11.2.3.9.1.1.3.0
        /// </summary>
        public const string SerialNumber = "1.3.6.1.4.1.11.2.3.9.1.1.3.0";

        /// <summary>
        /// Alternative HP Serial Number OID
        /// OID: .1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0
        /// </summary>
        public const string AlternateSerialNumber = "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0";
    }

    /// <summary>
    /// Canon-specific OID Definitions
    /// </summary>
    public static class Canon
    {
        /// <summary>
        /// Canon Model Name OID
        /// OID: .1.3.6.1.4.1.1602.1.1.1.1.0
        /// </summary>
        public const string ModelName = "1.3.6.1.4.1.1602.1.1.1.1.0";
    }

    /// <summary>
    /// Epson-specific OID Definitions
    /// </summary>
    public static class Epson
    {
        /// <summary>
        /// Epson Model Name OID
        /// OID: .1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1
        /// </summary>
        public const string ModelName = "1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1";

        /// <summary>
        /// Epson real device serial number candidate.
        /// Vendor-specific Epson MIB/source material shows this serial number at
        /// epson(1248).epsoft(1).PR-Laser-MIB.epsNet-PR-Laser-MIB.epsNpiPrivateMib.systemVariables(1).prnInfo(2).prnInfoBase(1).prntType(1).prntTypeBase(1).devlopSerial(3).1.
        /// This is broader than the generic 43.5.1.1.17 printer MIB and must not be treated as a registration key.
        /// OID: .1.3.6.1.4.1.1248.1.2.2.1.1.1.3.1
        /// </summary>
        public const string SerialNumber = "1.3.6.1.4.1.1248.1.2.2.1.1.1.3.1";
    }

    /// <summary>
    /// 제조사별 Enterprise Number 목록 반환
    /// </summary>
    /// <param name="manufacturer">제조사 이름</param>
    /// <returns>Enterprise Number 목록 (없으면 빈 리스트)</returns>
    public static List<int> GetEnterpriseNumbers(string manufacturer)
    {
        if (!ManufacturerEnterpriseNumbers.TryGetValue(manufacturer.Trim(), out var enterpriseNumbers))
        {
            return new List<int>();
        }

        return enterpriseNumbers;
    }

    /// <summary>
    /// 제조사가 알려진 제조사인지 확인
    /// </summary>
    public static bool IsKnownManufacturer(string manufacturer)
    {
        if (string.IsNullOrWhiteSpace(manufacturer))
        {
            return false;
        }

        return ManufacturerEnterpriseNumbers.ContainsKey(manufacturer.Trim());
    }

    /// <summary>
    /// Enterprise Number가 알려진 제조사인지 확인
    /// </summary>
    public static bool IsKnownEnterpriseNumber(int enterpriseNumber)
    {
        foreach (var enterpriseNumbers in ManufacturerEnterpriseNumbers.Values)
        {
            if (enterpriseNumbers.Contains(enterpriseNumber))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 제조사별 시리얼 번호 대체 OID 후보 목록 반환
    /// </summary>
    /// <returns>대체 OID 목록 (없으면 빈 배열)</returns>
    public static IReadOnlyList<string> GetSerialNumberFallbackCandidates(string? manufacturer, string? sysObjectId)
    {
        var normalizedManufacturer = NormalizeManufacturerForSerialFallback(manufacturer, sysObjectId);
        if (string.Equals(normalizedManufacturer, "HP", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { HP.SerialNumber, HP.AlternateSerialNumber };
        }

        if (string.Equals(normalizedManufacturer, "Epson", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { Epson.SerialNumber };
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Enterprise Number로 제조사 이름 찾기 (첫 번째 매칭만 반환)
    /// </summary>
    /// <returns>제조사 이름 (정규화된 형식, 없으면 null)</returns>
    public static string? GetManufacturerByEnterpriseNumber(int? enterpriseNumber)
    {
        if (!enterpriseNumber.HasValue)
        {
            return null;
        }

        foreach (var kvp in ManufacturerEnterpriseNumbers)
        {
            if (kvp.Value.Contains(enterpriseNumber.Value))
            {
                // 제조사명 정규화
                if (kvp.Key.Equals("Hewlett-Packard", StringComparison.OrdinalIgnoreCase) ||
                    kvp.Key.Equals("Hewlett Packard", StringComparison.OrdinalIgnoreCase))
                {
                    return "HP";
                }
                if (kvp.Key.Equals("Samsung Electronics", StringComparison.OrdinalIgnoreCase))
                {
                    return "Samsung";
                }
                if (kvp.Key.Equals("KonicaMinolta", StringComparison.OrdinalIgnoreCase))
                {
                    return "Konica Minolta";
                }
                return kvp.Key;
            }
        }

        return null;
    }

    private static string? NormalizeManufacturerForSerialFallback(string? manufacturer, string? sysObjectId)
    {
        if (!string.IsNullOrWhiteSpace(manufacturer))
        {
            var trimmed = manufacturer.Trim();
            if (trimmed.Equals("Hewlett-Packard", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("Hewlett Packard", StringComparison.OrdinalIgnoreCase))
            {
                return "HP";
            }

            if (trimmed.Equals("HP", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("Epson", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
        }

        // 제조사 이름으로 판단할 수 없으면 sysObjectId의 Enterprise Number로 추론
        return GetManufacturerByEnterpriseNumber(ParseEnterpriseNumber(sysObjectId));
    }

    /// <summary>
    /// 제조사의 첫 번째 Enterprise Number 반환 (하위 호환성) - DEPRECATED
    /// </summary>
    [Obsolete("GetEnterpriseNumbers를 사용하세요")]
    public static int? GetEnterpriseNumber(string manufacturer)
    {
        var numbers = GetEnterpriseNumbers(manufacturer);
        return numbers.Count > 0 ? numbers[0] : null;
    }
}
