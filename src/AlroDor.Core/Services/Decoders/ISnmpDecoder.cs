namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// 제조사별 SNMP 바이트 배열 디코더 (Priority가 낮을수록 먼저 시도)
    /// </summary>
    public interface ISnmpDecoder
    {
        int Priority { get; }
        bool CanDecode(string manufacturer, string model, byte[] data);
        string Decode(byte[] data);
    }
}
