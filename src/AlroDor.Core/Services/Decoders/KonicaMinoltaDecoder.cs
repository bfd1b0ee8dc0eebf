using System;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// Konica Minolta 프린터 전용 디코더
    /// Konica Minolta 특유의 데이터 형식을 처리합니다
    /// </summary>
    public class KonicaMinoltaDecoder : ISnmpDecoder
    {
        /// <summary>
        /// Konica Minolta 제조사 식별자
        /// </summary>
        public string[] SupportedManufacturers => new[] { "Konica Minolta", "KonicaMinolta" };

        /// <summary>
        /// 우선순위 (낮을수록 먼저 시도)
        /// </summary>
        public int Priority => 3;

        /// <summary>
        /// 이 디코더가 주어진 제조사와 모델을 디코딩할 수 있는지 확인
        /// </summary>
        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            return System.Linq.Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)SupportedManufacturers, manufacturer, (System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Konica Minolta 프린터의 SNMP 응답 데이터를 디코딩합니다
        /// </summary>
        public string Decode(byte[] data)
        {
            if (data.Length == 4)
            {
                int num = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data);
                if (num >= 0)
                    return num.ToString();
            }

            long val = 0;
            for (int i = 0; i < Math.Min(data.Length, 8); i++)
            {
                val = (val << 8) | data[i];
            }

            if (val < 0)
            {
                return BitConverter.ToString(data).Replace("-", "");
            }

            return val.ToString();
        }
    }
}
