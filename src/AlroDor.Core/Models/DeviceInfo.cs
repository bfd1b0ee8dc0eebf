using System.Text.Json.Serialization;

namespace AlroDor.Core.Models;

/// <summary>
/// 토너 잔량 레벨 타입
/// </summary>
public enum TonerLevelType
{
    /// <summary>
    /// 백분율로 직접 제공 (0-100)
    /// </summary>
    Percentage,

    /// <summary>
    /// Max/Current로 계산 필요
    /// </summary>
    MaxAndCurrent,

    /// <summary>
    /// Current만 제공 (벤더별 공식 필요)
    /// </summary>
    CurrentOnly,

    /// <summary>
    /// 10분율 (0-1000을 0-100으로 변환)
    /// </summary>
    TenthsPercentage,

    /// <summary>
    /// 벤더별 특수 범위 (-3 = 100%, -2 = 20% 등)
    /// </summary>
    CustomRange
}

/// <summary>
/// 토너 잔량 정보
/// </summary>
public class TonerLevelInfo
{
    /// <summary>
    /// 레벨 타입
    /// </summary>
    public TonerLevelType LevelType { get; set; }

    /// <summary>
    /// 최대 용량 (MaxAndCurrent 타입일 때 사용)
    /// </summary>
    public int? MaxLevel { get; set; }

    /// <summary>
    /// 현재 잔량 (원시 값)
    /// </summary>
    public int? CurrentLevel { get; set; }

    /// <summary>
    /// 백분율 (계산된 값, 0-100)
    /// </summary>
    public int? PercentageLevel { get; set; }

    /// <summary>
    /// 제조사
    /// </summary>
    public string? Manufacturer { get; set; }

    /// <summary>
    /// 토너 색상 이름
    /// </summary>
    public string ColorName { get; set; } = string.Empty;
}
