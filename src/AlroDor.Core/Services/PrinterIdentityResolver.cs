/*
 * Combines several SNMP identification strings into one manufacturer, model and serial. For each
 * field it takes the first non-blank candidate in a fixed priority order. The description strings
 * are parsed once through PrinterModelParsingService, and that result feeds both the manufacturer
 * chain and the model chain. The resolved manufacturer is then passed into model name
 * normalization.
 */
using System;
using System.Linq;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// SNMP 식별 정보에서 제조사/모델/시리얼을 확정한다.
    /// 제조사: 예비 파싱 > prtGeneralPrinter 벤더 > 설명 문자열 파싱 > sysObjectID Enterprise Number
    /// 모델: 예비 파싱 > prtGeneralPrinter 모델(없으면 일반 이름) > 설명 문자열 파싱
    /// </summary>
    public class PrinterIdentityResolver
    {
        private readonly PrinterModelParsingService _parsingService;

        public PrinterIdentityResolver(PrinterModelParsingService parsingService)
        {
            // A null parsing service is rejected here, so later calls use it without checks.
            _parsingService = parsingService ?? throw new ArgumentNullException(nameof(parsingService));
        }

        public PrinterIdentityResult Resolve(PrinterIdentityInput input)
        {
            var parsed = ParseSources(input);
            // The manufacturer is resolved first because model normalization takes it as input.
            var manufacturer = ResolveManufacturer(input, parsed);
            var model = FirstNonEmpty(
                input.InitialParsedModel,
                _parsingService.NormalizeModelName(FirstNonEmpty(input.ModelName, input.PrtGeneralName), manufacturer),
                parsed.Model);

            return new PrinterIdentityResult
            {
                IsSuccess = model != null,
                Manufacturer = manufacturer,
                Model = model,
                SerialNumber = PrinterSerialNumberHelper.NormalizeReliableSerialNumber(input.SerialNumber)
            };
        }

        /// <summary>
        /// Parses the sources itself, for callers that need only the manufacturer.
        /// </summary>
        public string? ResolveManufacturer(PrinterIdentityInput input)
        {
            return ResolveManufacturer(input, ParseSources(input));
        }

        private string? ResolveManufacturer(PrinterIdentityInput input, PrinterModelParsingService.ParseResult parsed)
        {
            // The enterprise number from sysObjectID is used only when every earlier candidate is
            // blank.
            return FirstNonEmpty(
                input.InitialParsedManufacturer,
                _parsingService.NormalizeManufacturerName(input.VendorName),
                parsed.Manufacturer,
                PrinterOidConstants.GetManufacturerByEnterpriseNumber(PrinterOidConstants.ParseEnterpriseNumber(input.SysObjectId)));
        }

        private PrinterModelParsingService.ParseResult ParseSources(PrinterIdentityInput input)
        {
            return _parsingService.ParseMultipleSources(input.SysDescr, input.HrDeviceDescr, FirstNonEmpty(input.ModelName, input.PrtGeneralName));
        }

        private static string? FirstNonEmpty(params string?[] values)
        {
            // Null and whitespace-only values are skipped and the chosen value is trimmed. For
            // example, (null, "  ", " M1 ") gives "M1", and all-blank input gives null.
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        }
    }
}
