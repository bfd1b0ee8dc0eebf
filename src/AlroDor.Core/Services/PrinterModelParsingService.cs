using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlroDor.Core.Services;

public class PrinterModelParsingService
{
    private static readonly Dictionary<string, string> ManufacturerMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "hp", "HP" },
        { "hewlett-packard", "HP" },
        { "hewlett packard", "HP" },
        { "samsung", "Samsung" },
        { "canon", "Canon" },
        { "epson", "Epson" },
        { "seiko epson", "Epson" },
        { "brother", "Brother" },
        { "xerox", "Xerox" },
        { "ricoh", "Ricoh" },
        { "kyocera", "Kyocera" },
        { "kyocera mita", "Kyocera" },
        { "lexmark", "Lexmark" },
        { "oki", "OKI" },
        { "oki data", "OKI" },
        { "dell", "Dell" },
        { "konica", "Konica Minolta" },
        { "konica minolta", "Konica Minolta" },
        { "sharp", "Sharp" },
        { "toshiba", "Toshiba" },
        { "fuji", "Fuji Xerox" },
        { "fuji xerox", "Fuji Xerox" },
        { "fujixerox", "Fuji Xerox" },
        { "fujifilm", "Fuji Xerox" },
        { "fujifilm business innovation", "Fuji Xerox" },
        { "fujifilm business innovation corp.", "Fuji Xerox" },
        { "sindoh", "Sindoh" },
        { "sindoricoh", "Sindoh" },
        { "신도", "Sindoh" },
        { "신도리코", "Sindoh" },
        { "pantum", "Pantum" },
        { "develop", "Develop" },
        { "olivetti", "Olivetti" },
        { "oki electric", "OKI" },
    };

    private static readonly Dictionary<string, string> ModelPatternToManufacturer = new(StringComparer.OrdinalIgnoreCase)
    {
        // Samsung patterns
        { "M262", "Samsung" },
        { "M282", "Samsung" },
        { "M283", "Samsung" },
        { "M332", "Samsung" },
        { "M382", "Samsung" },
        { "M452", "Samsung" },
        { "SL-", "Samsung" },
        { "SCX-", "Samsung" },
        { "CLX-", "Samsung" },
        { "CLP-", "Samsung" },
        { "ML-", "Samsung" },
        { "Xpress", "Samsung" },
        { "ProXpress", "Samsung" },
        // HP patterns
        { "LaserJet", "HP" },
        { "DeskJet", "HP" },
        { "OfficeJet", "HP" },
        { "PageWide", "HP" },
        { "ENVY", "HP" },
        // Canon patterns
        { "imageRUNNER", "Canon" },
        { "imageCLASS", "Canon" },
        { "PIXMA", "Canon" },
        { "MAXIFY", "Canon" },
        { "LBP", "Canon" },
        { "MF", "Canon" },
        // Brother patterns
        { "HL-", "Brother" },
        { "MFC-", "Brother" },
        { "DCP-", "Brother" },
        // Epson patterns
        { "WorkForce", "Epson" },
        { "EcoTank", "Epson" },
        { "Expression", "Epson" },
        // Kyocera patterns
        { "ECOSYS", "Kyocera" },
        { "TASKalfa", "Kyocera" },
        // Ricoh patterns
        { "Aficio", "Ricoh" },
        { "MP C", "Ricoh" },
        { "SP ", "Ricoh" },
        // Xerox patterns
        { "Phaser", "Xerox" },
        { "WorkCentre", "Xerox" },
        { "VersaLink", "Xerox" },
        { "AltaLink", "Xerox" },
    };

    private static readonly string[] ModelSuffixes = new[]
    {
        " Printer",
        " Network",
        " Network Printer",
        " PCL6",
        " PCL 6",
        " PS",
        " Postscript",
        " PostScript",
        " PCL",
        " USB",
        " (USB)",
        " (Network)",
    };

    public class ParseResult
    {
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public bool IsSuccess { get; set; }
        public string OriginalString { get; set; } = string.Empty;
    }

    /// <summary>
    /// 프린터 장치 정보 문자열에서 제조사와 모델명을 파싱합니다.
    /// </summary>
    public ParseResult ParseDeviceInfo(string deviceInfo)
    {
        if (string.IsNullOrWhiteSpace(deviceInfo))
        {
            return new ParseResult { IsSuccess = false, OriginalString = deviceInfo ?? string.Empty };
        }

        var result = new ParseResult
        {
            OriginalString = deviceInfo,
            IsSuccess = false
        };

        try
        {
            // 문자열 정리: 특수문자, 캐리지 리턴 등 제거
            var cleaned = CleanDeviceString(deviceInfo);
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return result;
            }

            // 제조사 추출
            var parts = cleaned.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return result;
            }

            // 제조사 찾기: 첫 번째 단어부터 확인
            result.Manufacturer = ExtractManufacturer(parts);
            
            // 모델명 추출 (제조사 이후의 나머지 부분)
            result.Model = ExtractModel(parts, result.Manufacturer);

            // 제조사와 모델명 정규화
            result.Manufacturer = NormalizeManufacturer(result.Manufacturer);
            result.Model = NormalizeModelName(result.Model, result.Manufacturer);

            // 유효성 검증
            var isValidModel = IsValidPrinterModel(result.Model, result.Manufacturer);
            result.IsSuccess = isValidModel && (!string.IsNullOrEmpty(result.Manufacturer) || !string.IsNullOrEmpty(result.Model));
        }
        catch (Exception)
        {
            // 파싱 오류 발생 시 실패로 처리
            result.IsSuccess = false;
        }

        return result;
    }

    /// <summary>
    /// 여러 소스에서 수집한 정보를 종합하여 파싱합니다.
    /// </summary>
    public ParseResult ParseMultipleSources(
        string? sysDescr,
        string? hrDeviceDescr,
        string? printerName)
    {
        // 우선순위: hrDeviceDescr > printerName > sysDescr
        var candidates = new[]
        {
            hrDeviceDescr,
            printerName,
            sysDescr
        };

        ParseResult? bestResult = null;

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var result = ParseDeviceInfo(candidate);
            if (result.IsSuccess)
            {
                if (bestResult == null)
                {
                    bestResult = result;
                }
                else if (!string.IsNullOrEmpty(result.Manufacturer) && !string.IsNullOrEmpty(result.Model))
                {
                    // 더 완전한 정보가 있는 결과 선택
                    if (string.IsNullOrEmpty(bestResult.Manufacturer) || string.IsNullOrEmpty(bestResult.Model))
                    {
                        bestResult = result;
                    }
                }
            }
        }

        return bestResult ?? new ParseResult { IsSuccess = false };
    }

    private string CleanDeviceString(string deviceInfo)
    {
        if (string.IsNullOrWhiteSpace(deviceInfo))
        {
            return string.Empty;
        }

        // 캐리지 리턴, 줄바꿈, 탭 문자 제거
        var cleaned = Regex.Replace(deviceInfo.Trim(), @"[\r\n\t]+", " ");
        
        // 연속된 공백을 하나로
        cleaned = Regex.Replace(cleaned, @"\s+", " ");
        
        // 앞뒤 공백 제거
        return cleaned.Trim();
    }

    private string? ExtractManufacturer(string[] parts)
    {
        if (parts.Length == 0)
        {
            return null;
        }

        // 전체 문자열에서 제조사 패턴 찾기 (첫 번째 단어뿐만 아니라)
        var fullText = string.Join(" ", parts);
        
        // 두 단어로 구성된 제조사 먼저 확인 (Fuji Xerox 등)
        if (parts.Length > 1)
        {
            var twoWordCandidate = parts[0] + " " + parts[1];
            if (ManufacturerMap.TryGetValue(twoWordCandidate, out var manufacturerTwoWord))
            {
                return manufacturerTwoWord;
            }
        }

        // 단일 단어 제조사 확인
        var firstWord = parts[0];
        if (ManufacturerMap.TryGetValue(firstWord, out var manufacturer))
        {
            return manufacturer;
        }

        // 전체 문자열에서 제조사 이름 포함 여부 확인
        foreach (var kvp in ManufacturerMap)
        {
            var key = kvp.Key;
            var mfg = kvp.Value;
            
            if (fullText.AsSpan().Contains(key.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return mfg;
            }
        }
        
        // 모델명 패턴으로 제조사 추론 시도
        foreach (var patternKvp in ModelPatternToManufacturer)
        {
            var pattern = patternKvp.Key;
            var patternManufacturer = patternKvp.Value;
            
            if (fullText.AsSpan().Contains(pattern.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return patternManufacturer;
            }
        }

        // 제조사를 찾지 못함
        return null;
    }

    private string? ExtractModel(string[] parts, string? manufacturer)
    {
        if (parts.Length == 0)
        {
            return null;
        }

        // 전체 문자열 사용
        var fullText = string.Join(" ", parts);
        var remaining = fullText;

        // 제조사가 있으면 제조사 부분 제거
        if (!string.IsNullOrEmpty(manufacturer))
        {
            // 제조사 이름을 찾아서 제거 (대소문자 무시)
            var escapedManufacturer = Regex.Escape(manufacturer);
            remaining = Regex.Replace(remaining, $@"\b{escapedManufacturer}\b", "", RegexOptions.IgnoreCase);
            
            // 제조사 매핑에 있는 다른 변형들도 제거
            foreach (var kvp in ManufacturerMap)
            {
                var mappedKey = kvp.Key;
                if (kvp.Value.Equals(manufacturer, StringComparison.OrdinalIgnoreCase))
                {
                    var escapedKey = Regex.Escape(mappedKey);
                    remaining = Regex.Replace(remaining, $@"\b{escapedKey}\b", "", RegexOptions.IgnoreCase);
                }
            }
        }

        // 연속된 공백 정리 및 앞뒤 공백 제거
        remaining = Regex.Replace(remaining, @"\s+", " ").Trim();

        // 쉼표로 구분된 여러 값이 있으면 첫 번째만 사용
        if (remaining.Contains(","))
        {
            var firstCommaIndex = remaining.IndexOf(",");
            var candidate = remaining.Substring(0, firstCommaIndex).Trim();
            if (!string.IsNullOrEmpty(candidate))
            {
                remaining = candidate;
            }
        }

        return string.IsNullOrWhiteSpace(remaining) ? fullText : remaining;
    }

    /// <summary>
    /// 제조사 이름을 정규화합니다.
    /// </summary>
    public string NormalizeManufacturerName(string? manufacturer)
    {
        return NormalizeManufacturer(manufacturer);
    }

    private string? NormalizeManufacturer(string? manufacturer)
    {
        if (string.IsNullOrWhiteSpace(manufacturer))
        {
            return null;
        }

        var trimmed = manufacturer.Trim();
        
        // 매핑된 이름이 있으면 사용
        foreach (var kvp in ManufacturerMap)
        {
            var key = kvp.Key;
            var value = kvp.Value;
            
            if (trimmed.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        // 첫 글자를 대문자로
        if (trimmed.Length > 1)
        {
            return char.ToUpper(trimmed[0]) + trimmed.Substring(1).ToLower();
        }

        return trimmed.ToUpper();
    }

    /// <summary>
    /// 모델명을 정규화합니다.
    /// 제조사 이름이 모델명에 포함되어 있으면 제거합니다.
    /// </summary>
    public string? NormalizeModelName(string? model, string? manufacturer = null)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        var modelNormalized = model.Trim();
        
        // 제조사 이름이 제공된 경우, 모델명에서 제조사 이름 제거
        if (!string.IsNullOrEmpty(manufacturer))
        {
            // 제조사 이름이 모델명 앞에 포함되어 있으면 제거
            if (modelNormalized.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase) && 
                modelNormalized.Length > manufacturer.Length)
            {
                modelNormalized = modelNormalized.Substring(manufacturer.Length).Trim();
            }
            
            // 여러 단어로 된 제조사 이름은 첫 단어만 제거
            var shortManufacturer = manufacturer.Split(' ')[0];
            if (modelNormalized.StartsWith(shortManufacturer, StringComparison.OrdinalIgnoreCase) &&
                modelNormalized.Length > shortManufacturer.Length &&
                modelNormalized[shortManufacturer.Length] == ' ')
            {
                modelNormalized = modelNormalized.Substring(shortManufacturer.Length).Trim();
            }
        }

        // 원본 대소문자를 최대한 보존하면서 제조사/확장자/PostScript suffix 제거
        modelNormalized = DriverHelper.NormalizeModelNamePreservingCase(modelNormalized);
        
        // 모델명 변환: "286.1" -> "286_1"
        modelNormalized = modelNormalized.Replace(".", "_");

        return modelNormalized;
    }

    /// <summary>
    /// 제조사 이름이 유효한지 확인합니다.
    /// </summary>
    public bool IsKnownManufacturer(string? manufacturer)
    {
        if (string.IsNullOrWhiteSpace(manufacturer))
        {
            return false;
        }

        return ManufacturerMap.Values.Any(m => 
            m.Equals(manufacturer, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 제조사 목록을 반환합니다.
    /// </summary>
    public IEnumerable<string> GetKnownManufacturers()
    {
        return ManufacturerMap.Values.Distinct().OrderBy(m => m);
    }

    private bool IsValidPrinterModel(string? model, string? manufacturer)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        var normalized = model.ToLowerInvariant();
        
        // Brother 프린터의 NC- 또는 NW- 같은 코드는 네트워크 카드를 나타내므로 프린터 모델이 아님
        // 하지만 다른 제조사나 모델명은 정상
        if (string.Equals(manufacturer, "Brother", StringComparison.OrdinalIgnoreCase))
        {
            // Brother에서 NC-로 시작하는 모델명은 네트워크 카드 코드일 가능성이 높음
            // NC-XXX 형식만 제외하고, HL-, MFC-, DCP- 같은 일반 모델명은 유지
            if (normalized.StartsWith("nc-") || normalized.StartsWith("nw-"))
            {
                // NC- 또는 NW-로 시작하는 모델명은 프린터 모델명이 아닐 가능성이 높음
                // 단, 다른 제조사나 다른 형식이면 유지
                if (!normalized.Contains("hl-") && !normalized.Contains("mfc-") && !normalized.Contains("dcp-"))
                {
                    return false;
                }
            }
        }

        // 제외할 패턴
        var invalidPatterns = new[]
        {
            "network card",
            "print server",
            "internal print server",
            "network interface",
            "ethernet interface",
            "wireless interface"
        };

        foreach (var pattern in invalidPatterns)
        {
            if (normalized.Contains(pattern))
            {
                return false;
            }
        }

        // 3자 미만이면서 숫자로만 이루어지지 않은 경우는 제외
        if (normalized.Length < 3 && !normalized.All(char.IsDigit))
        {
            return false;
        }

        return true;
    }
}
