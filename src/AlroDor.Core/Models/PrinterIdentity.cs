/*
 * Input and output of identity resolution. Raw SNMP identification strings and earlier parsed
 * names go in, and a success flag with manufacturer, model and serial comes out.
 */
namespace AlroDor.Core.Models;

/// <summary>
/// SNMP로 읽은 식별 정보 (제조사/모델/시리얼 판정 입력)
/// </summary>
public class PrinterIdentityInput
{
    public string? SysDescr { get; set; }
    public string? HrDeviceDescr { get; set; }
    public string? PrtGeneralName { get; set; }
    public string? VendorName { get; set; }
    public string? ModelName { get; set; }
    public string? SysObjectId { get; set; }
    public string? SerialNumber { get; set; }
    public string? InitialParsedManufacturer { get; set; }
    public string? InitialParsedModel { get; set; }
}

public class PrinterIdentityResult
{
    public bool IsSuccess { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
}
