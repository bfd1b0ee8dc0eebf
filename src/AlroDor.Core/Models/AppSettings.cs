namespace AlroDor.Core.Models;

public class AppSettings
{
    /// <summary>
    /// 백엔드 주소 (예: "https://server/"), 비어 있으면 드라이버 DB 조회를 하지 않음
    /// </summary>
    public string? ApiBaseUrl { get; set; }
}
