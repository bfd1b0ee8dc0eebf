using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// 스마트 OID 매칭 서비스
    /// Vendor별 상이한 OID 구조에서 총출력량, 흑백, 컬러, 토너잔량 OID를 정확하게 찾음
    /// </summary>
    public class SmartOidMatchingService
    {
        /// <summary>
        /// 총출력량용 키워드
        /// </summary>
        private static readonly string[] TotalCountKeywords = new[]
        {
            "total", "life", "total print", "life count", "total page", "page count",
            "overall", "lifetime", "prtMarkerLifeCount"
        };

        /// <summary>
        /// 흑백출력량용 키워드
        /// </summary>
        private static readonly string[] BlackCountKeywords = new[]
        {
            "black", "mono", "monochrome", "k print", "bk", "blk", "black page", "mono page"
        };

        /// <summary>
        /// 토너 색상 키워드
        /// </summary>
        private static readonly string[] TonerColorKeywords = new[] { "black", "cyan", "yellow", "magenta" };

        /// <summary>
        /// 토너 관련 키워드
        /// </summary>
        private static readonly string[] TonerKeywords = new[] { "toner", "cartridge", "supply", "marker", "ink" };

        /// <summary>
        /// 근접 범위 (같은 OID prefix 내에서 몇 개 떨어진 항목까지 확장 검색할지)
        /// </summary>
        private const int ProximityRange = 10;

        /// <summary>
        /// OID 매칭 실행 (Vendor 무관)
        /// </summary>
        /// <param name="walkResults">SNMP walk 결과</param>
        /// <returns>찾은 토너 정보</returns>
        public OidMatchResult MatchOids(List<SnmpWalkItem> walkResults)
        {
            var result = new OidMatchResult();

            // Step 1: 총출력량 찾기
            result.TotalPrintCount = FindTotalPrintCount(walkResults);
            if (result.TotalPrintCount != null)
            {
                result.MatchDetails.Add($"[총 출력량] {result.TotalPrintCount.Oid} = {result.TotalPrintCount.Value}");
            }

            // Step 2: 흑백 출력량 찾기
            var (blackCount, colorCount) = FindBlackAndColorPrintCounts(walkResults);
            result.BlackPrintCount = blackCount;
            result.ColorPrintCount = colorCount;

            if (result.BlackPrintCount != null)
            {
                result.MatchDetails.Add($"[흑백 출력량] {result.BlackPrintCount.Oid} = {result.BlackPrintCount.Value}");
            }
            if (result.ColorPrintCount != null)
            {
                result.MatchDetails.Add($"[컬러 출력량] {result.ColorPrintCount.Oid} = {result.ColorPrintCount.Value}");
            }

            // Step 3: 토너 잔량 찾기
            result.TonerLevels = FindTonerLevels(walkResults);
            if (result.TonerLevels.Any())
            {
                var details = string.Join(", ", result.TonerLevels.Select(t => $"{t.Color}:{t.Item.Value}"));
                result.MatchDetails.Add($"[토너 잔량] {result.TonerLevels.Count}색 - {details}");
            }

            // 신뢰도 점수 계산
            result.ConfidenceScore = CalculateConfidence(result);

            return result;
        }

        /// <summary>
        /// 총출력량 OID 찾기
        /// </summary>
        private SnmpWalkItem? FindTotalPrintCount(List<SnmpWalkItem> items)
        {
            // 설명에서 키워드 검색 (높은 신뢰도)
            var totalCountItems = items
                .Where(item => TotalCountKeywords.Any(kw =>
                    (item.Description ?? "").Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                    item.Oid.Contains("43.10.2.1.4", StringComparison.Ordinal))) // Brother 총출력량 OID
                .Where(item =>
                {
                    // 숫자값 검증 (100 초과)
                    if (int.TryParse(item.Value, out int val) && val > 100)
                    {
                        return true;
                    }
                    return false;
                })
                .OrderByDescending(item => int.Parse(item.Value)) // 값이 큰 것 우선
                .ToList();

            return totalCountItems.FirstOrDefault();
        }

        /// <summary>
        /// 흑백 및 컬러 출력량 OID 찾기 (근접 라인 검색)
        /// </summary>
        private (SnmpWalkItem? black, SnmpWalkItem? color) FindBlackAndColorPrintCounts(List<SnmpWalkItem> items)
        {
            // Step 1: 흑백 출력량 찾기
            var blackCandidates = items
                .Where(item => BlackCountKeywords.Any(kw =>
                    (item.Description ?? "").Contains(kw, StringComparison.OrdinalIgnoreCase)))
                .Where(item => int.TryParse(item.Value, out int val) && val > 0)
                .OrderByDescending(item => int.Parse(item.Value))
                .ToList();

            if (!blackCandidates.Any())
            {
                return (null, null);
            }

            // Step 2: 각 흑백 후보에서 근접 라인의 컬러 찾기
            foreach (var blackCandidate in blackCandidates)
            {
                var blackLineNumber = blackCandidate.LineNumber;
                var blackValue = int.Parse(blackCandidate.Value);

                // 근접 범위 내 OID 검색
                var colorCandidate = items
                    .Where(item =>
                    {
                        // 라인 번호 근접성 확인
                        int lineDiff = Math.Abs(item.LineNumber - blackLineNumber);
                        if (lineDiff > ProximityRange) return false;

                        // 자기 자신 제외
                        if (item.LineNumber == blackLineNumber) return false;
                        if (item.Oid == blackCandidate.Oid) return false;

                        // 값 유효성 확인
                        if (!int.TryParse(item.Value, out int val) || val <= 0) return false;

                        // 흑백보다 크면 컬러가 아님
                        if (val > blackValue) return false;

                        return true;
                    })
                    .OrderByDescending(item => int.Parse(item.Value))
                    .FirstOrDefault();

                if (colorCandidate != null)
                {
                    return (blackCandidate, colorCandidate);
                }

                // Step 3: 근접 검색 실패 시 OID 패턴 기반 검색
                var fallbackColorCandidate = FindOidByPattern(items, blackCandidate.Oid, blackValue);
                if (fallbackColorCandidate != null)
                {
                    return (blackCandidate, fallbackColorCandidate);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// OID 패턴 기반 검색 (Fallback 전략)
        /// </summary>
        private SnmpWalkItem? FindOidByPattern(List<SnmpWalkItem> items, string baseOid, int? maxValue = null)
        {
            // OID를 부분으로 분리 (예: "1.3.6.1.2.1.43.10.2.1.4" → 마지막 숫자)
            var oidParts = baseOid.Split('.');
            if (oidParts.Length < 2) return null;

            var lastPart = oidParts[oidParts.Length - 1];
            if (!int.TryParse(lastPart, out int lastNum)) return null;

            // 가능한 패턴: ...4.1 또는 ...4.2 등 마지막 수 1-10 범위 확장 검색
            for (int offset = 1; offset <= ProximityRange; offset++)
            {
                var candidateParts = oidParts.ToArray();
                candidateParts[candidateParts.Length - 1] = (lastNum + offset).ToString();
                var candidateOid = string.Join(".", candidateParts);

                var found = items.FirstOrDefault(item =>
                    item.Oid == candidateOid &&
                    int.TryParse(item.Value, out int val) &&
                    val > 0 &&
                    (maxValue == null || val <= maxValue));

                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// 토너 잔량 OID 찾기 (CMYK 순서 유지)
        /// </summary>
        private List<TonerLevelMatch> FindTonerLevels(List<SnmpWalkItem> items)
        {
            var results = new List<TonerLevelMatch>();

            // 색상별로 먼저 찾기
            var colorItems = new List<(string color, int lineNum, SnmpWalkItem item)>();
            foreach (var color in TonerColorKeywords)
            {
                var item = items.FirstOrDefault(item =>
                    ((item.Description ?? "").Contains(color, StringComparison.OrdinalIgnoreCase) ||
                     (item.Value ?? "").Contains(color, StringComparison.OrdinalIgnoreCase)) &&
                    TonerKeywords.Any(kw =>
                        (item.Description ?? "").Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                        (item.Value ?? "").Contains(kw, StringComparison.OrdinalIgnoreCase)));

                if (item != null)
                {
                    colorItems.Add((color, item.LineNumber, item));
                }
            }

            // 라인 번호 순으로 정렬
            colorItems = colorItems.OrderBy(c => c.lineNum).ToList();

            if (!colorItems.Any()) return results;

            // SINGLE 또는 FULL SET 감지
            bool isSingleColorDevice = colorItems.Count == 1 && colorItems[0].color.Equals("black", StringComparison.OrdinalIgnoreCase);
            bool isFullColorDevice = colorItems.Count == 4;

            if (!isSingleColorDevice && !isFullColorDevice)
                return results;

            // 발견된 OID의 패턴으로 잔량 OID 검색 (CMYK 순서 유지)
            var firstColor = colorItems.First();
            var nearbyItems = items
                .Where(item => Math.Abs(item.LineNumber - firstColor.lineNum) <= ProximityRange)
                .Where(item => int.TryParse(item.Value, out int val) && val >= 0 && val <= 100)
                .OrderBy(item => item.LineNumber)
                .ToList();

            if (!nearbyItems.Any()) return results;

            // 근처에서 0~100 값을 찾아서 색상별로 매핑
            var baseOidParts = nearbyItems.First().Oid.Split('.');
            if (baseOidParts.Length < 2) return results;
            if (!int.TryParse(baseOidParts[baseOidParts.Length - 1], out int baseOidNum)) return results;

            results = new List<TonerLevelMatch>();

            for (int i = 0; i < colorItems.Count; i++)
            {
                var expectedOidParts = baseOidParts.ToArray();
                expectedOidParts[expectedOidParts.Length - 1] = (baseOidNum + i).ToString();
                var expectedOid = string.Join(".", expectedOidParts);

                var valueItem = items.FirstOrDefault(item => item.Oid == expectedOid);

                if (valueItem != null)
                {
                    results.Add(new TonerLevelMatch
                    {
                        Color = char.ToUpper(colorItems[i].color[0]) + colorItems[i].color.Substring(1).ToLower(),
                        Item = valueItem,
                        Order = i + 1
                    });
                }
            }

            // SINGLE 또는 FULL SET만 완전한 매칭이 있으면 반환
            if ((isSingleColorDevice && results.Count == 1) ||
                (isFullColorDevice && results.Count == 4))
            {
                return results;
            }

            return new List<TonerLevelMatch>();
        }

        /// <summary>
        /// 신뢰도 점수 계산 (0~100)
        /// </summary>
        private double CalculateConfidence(OidMatchResult result)
        {
            double score = 0;

            // 총출력량 찾음: +20점
            if (result.TotalPrintCount != null) score += 20;

            // 흑백 및 컬러 출력량 모두 찾음: +40점
            if (result.BlackPrintCount != null && result.ColorPrintCount != null) score += 40;

            // 토너 SINGLE 또는 FULL SET 찾음: +40점
            if (result.TonerLevels.Count == 4 || result.TonerLevels.Count == 1) score += 40;

            return score;
        }
    }

    /// <summary>
    /// OID 매칭 결과
    /// </summary>
    public class OidMatchResult
    {
        /// <summary>
        /// 총출력량
        /// </summary>
        public SnmpWalkItem? TotalPrintCount { get; set; }

        /// <summary>
        /// 흑백출력량
        /// </summary>
        public SnmpWalkItem? BlackPrintCount { get; set; }

        /// <summary>
        /// 컬러출력량
        /// </summary>
        public SnmpWalkItem? ColorPrintCount { get; set; }

        /// <summary>
        /// 토너 잔량 목록
        /// </summary>
        public List<TonerLevelMatch> TonerLevels { get; set; } = new();

        /// <summary>
        /// 신뢰도 점수 (0~100)
        /// </summary>
        public double ConfidenceScore { get; set; }

        /// <summary>
        /// 상세 설명 (UI 로그용)
        /// </summary>
        public List<string> MatchDetails { get; set; } = new();
    }

    /// <summary>
    /// SNMP walk 결과 항목
    /// </summary>
    public class SnmpWalkItem
    {
        /// <summary>
        /// OID 문자열
        /// </summary>
        public string Oid { get; set; } = string.Empty;

        /// <summary>
        /// 값
        /// </summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// 설명
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// 라인 번호 (근접성 판단용)
        /// </summary>
        public int LineNumber { get; set; }

        public override string ToString() => $"[{LineNumber}] {Oid} = {Value} ({Description})";
    }

    /// <summary>
    /// 토너 잔량 매칭 정보
    /// </summary>
    public class TonerLevelMatch
    {
        /// <summary>
        /// 토너 색상
        /// </summary>
        public string Color { get; set; } = string.Empty;

        /// <summary>
        /// 찾은 SNMP 항목
        /// </summary>
        public SnmpWalkItem Item { get; set; } = new();

        /// <summary>
        /// CMYK 순서
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// MaxCapacity는 제공되지 않으면 null
        /// </summary>
        public int? MaxCapacity { get; set; }
    }
}
