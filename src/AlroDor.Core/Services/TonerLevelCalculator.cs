using AlroDor.Core.Models;
using System;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// 토너 잔량 계산 서비스
    /// </summary>
    public class TonerLevelCalculator
    {
        /// <summary>
        /// TonerLevelInfo를 기반으로 백분율 계산
        /// </summary>
        /// <param name="info">토너 정보</param>
        /// <returns>계산된 백분율 (0-100), 계산 불가능하면 null</returns>
        public int? CalculateTonerPercentage(TonerLevelInfo info)
        {
            return info.LevelType switch
            {
                TonerLevelType.Percentage => CalculateFromPercentage(info),
                TonerLevelType.MaxAndCurrent => CalculateFromMaxAndCurrent(info),
                TonerLevelType.CurrentOnly => CalculateFromCurrentOnly(info),
                TonerLevelType.TenthsPercentage => CalculateFromTenths(info),
                TonerLevelType.CustomRange => CalculateFromCustomRange(info),
                _ => null
            };
        }

        /// <summary>
        /// Percentage 타입 계산 (0-100 직접 제공)
        /// </summary>
        private int? CalculateFromPercentage(TonerLevelInfo info)
        {
            if (!info.PercentageLevel.HasValue)
                return null;

            var level = info.PercentageLevel.Value;

            // 범위 검증
            if (level < 0) return 0;
            if (level > 100) return 100;

            return level;
        }

        /// <summary>
        /// Max/Current 타입 계산
        /// </summary>
        private int? CalculateFromMaxAndCurrent(TonerLevelInfo info)
        {
            if (!info.MaxLevel.HasValue || !info.CurrentLevel.HasValue)
                return null;

            if (info.MaxLevel.Value <= 0)
                return null;

            var percentage = (double)info.CurrentLevel.Value / info.MaxLevel.Value * 100;
            return (int)Math.Round(Math.Clamp(percentage, 0, 100));
        }

        /// <summary>
        /// Current Only 타입 계산
        /// 벤더별 최대 용량 추정 필요 (0-100%)
        /// </summary>
        private int? CalculateFromCurrentOnly(TonerLevelInfo info)
        {
            if (!info.CurrentLevel.HasValue)
                return null;

            var maxLevel = EstimateMaxLevel(info.Manufacturer, info.ColorName);
            if (maxLevel <= 0)
                return null;

            var percentage = (double)info.CurrentLevel.Value / maxLevel * 100;
            return (int)Math.Round(Math.Clamp(percentage, 0, 100));
        }

        /// <summary>
        /// Tenths 타입 계산 (0-1000을 0-100으로 변환)
        /// </summary>
        private int? CalculateFromTenths(TonerLevelInfo info)
        {
            if (!info.CurrentLevel.HasValue)
                return null;

            return Math.Clamp(info.CurrentLevel.Value / 10, 0, 100);
        }

        /// <summary>
        /// CustomRange 타입 계산
        /// 벤더별 특수 범위 처리 (-3 = 100%, -2 = 20% 등)
        /// </summary>
        private int? CalculateFromCustomRange(TonerLevelInfo info)
        {
            if (!info.CurrentLevel.HasValue)
                return null;

            var value = info.CurrentLevel.Value;

            // Brother의 경우 특별 매핑 (-2=낮음 20%, -3=정상 100%, 0=비었음 0%)
            if (info.Manufacturer?.ToUpperInvariant() == "BROTHER")
            {
                return value switch
                {
                    -3 => 100, // 정상
                    -2 => 20, // 낮음 (위험 구간)
                    0 => 0, // 비었음
                    var v when v >= 0 && v <= 100 => v, // 이미 계산된 백분율
                    _ => null
                };
            }

            // 일반적 규칙: 음수 = 특수 상태
            // -3 = 정상 (100%), -2 = 낮음 (20%), 그 외 음수 = 계산 불가
            if (value < 0)
            {
                return value switch
                {
                    -3 => 100, // 정상
                    -2 => 20, // 낮음
                    -1 => null,
                    _ => null
                };
            }

            // 양수는 벤더별 변환
            return info.Manufacturer?.ToUpperInvariant() switch
            {
                "HP" => CalculateHpCustom(value),
                "CANON" => CalculateCanonCustom(value),
                "RICOH" => CalculateRicohCustom(value),
                "EPSON" => CalculateEpsonCustom(value),
                _ => null
            };
        }

        /// <summary>
        /// 벤더별 최대 용량 추정
        /// </summary>
        private int EstimateMaxLevel(string? manufacturer, string colorName)
        {
            if (string.IsNullOrEmpty(manufacturer))
                return 100; // 기본값

            return manufacturer.ToUpperInvariant() switch
            {
                "HP" => 100, // 대부분 0-100 정규화
                "CANON" => 255, // Canon은 0-255 범위
                "RICOH" => 100,
                "EPSON" => 100,
                "XEROX" => 100,
                "BROTHER" => 100,
                "SAMSUNG" => 100,
                _ => 100
            };
        }

        /// <summary>
        /// HP 벤더 특수 계산
        /// </summary>
        private int? CalculateHpCustom(int value)
        {
            // HP는 일반적으로 0-100 범위 사용
            return Math.Clamp(value, 0, 100);
        }

        /// <summary>
        /// Canon 특수 계산
        /// </summary>
        private int? CalculateCanonCustom(int value)
        {
            // Canon은 0-255 범위가 정상
            // 100 초과 255 이하는 255 기준으로 환산
            if (value > 100 && value <= 255)
            {
                return (int)Math.Round((value / 255.0) * 100);
            }

            // 그 외는 0-100 범위로 제한
            return Math.Clamp(value, 0, 100);
        }

        /// <summary>
        /// Ricoh 특수 계산
        /// </summary>
        private int? CalculateRicohCustom(int value)
        {
            // Ricoh(Lanier/Nashuatec)는 0-100 범위 사용
            return Math.Clamp(value, 0, 100);
        }

        /// <summary>
        /// Epson 특수 계산
        /// </summary>
        private int? CalculateEpsonCustom(int value)
        {
            // Epson은 일반적으로 0-100 범위 사용
            return Math.Clamp(value, 0, 100);
        }
    }
}
