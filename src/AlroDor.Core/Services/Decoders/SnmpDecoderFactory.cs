using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// 제조사별 디코더를 통합적으로 관리하는 팩토리 클래스
    /// </summary>
    public class SnmpDecoderFactory
    {
        private readonly List<ISnmpDecoder> _decoders;

        /// <summary>
        /// SnmpDecoderFactory 생성자 (기본 디코더 자동 등록)
        /// </summary>
        public SnmpDecoderFactory()
        {
            _decoders = new List<ISnmpDecoder>
            {
                new BrotherTlvDecoder(),
                new HpDecoder(),
                new RicohDecoder(),
                new CanonDecoder(),
                new SamsungDecoder(),
                new XeroxDecoder(),
                new KonicaMinoltaDecoder(),
                new StandardSnmpDecoder() // 제조사 무관 기본 디코더를 마지막(최하위)에 배치
            };
            
            // IETF 표준 규약 등 마지막 폴백 디코더를 우선순위 맨 뒤로 밀기 위해 정렬
            _decoders = _decoders.OrderBy(d => d.Priority).ToList();
        }

        /// <summary>
        /// 주어진 정보에 가장 적합한 디코더를 획득
        /// </summary>
        public ISnmpDecoder GetDecoder(string manufacturer, string model, byte[] data)
        {
            foreach (var decoder in _decoders)
            {
                if (decoder.CanDecode(manufacturer, model, data))
                {
                    return decoder;
                }
            }
            
            // 어떤 디코더도 CanDecode가 true를 반환하지 않는 경우 (거의 불가능하지만 방어 코드)
            return _decoders.Last();
        }

        /// <summary>
        /// 편의성을 위한 디코더 해석 단축 메서드
        /// </summary>
        public string Decode(string manufacturer, string model, byte[] data)
        {
            var decoder = GetDecoder(manufacturer, model, data);
            try
            {
                return decoder.Decode(data);
            }
            catch
            {
                // 파싱 실패 시 기본 방식으로 fallback
                return System.BitConverter.ToString(data).Replace("-", "");
            }
        }
    }
}
