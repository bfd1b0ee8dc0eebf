/*
 * Registers the two Validate-Job mappings. The first turns a ValidateJobRequest into an
 * IppRequestMessage, writing the shared printer-request fields, then the new-job attributes, then
 * the document attributes into it. The second builds a ValidateJobResponse from an
 * IppResponseMessage through the common response mapping.
 */
using SharpIpp.Models;
using SharpIpp.Protocol;
using SharpIpp.Protocol.Models;
using System;

namespace SharpIpp.Mapping.Profiles
{
    /// <summary>
    /// Profile for Validate-Job operation.
    /// </summary>
    internal class ValidateJobProfile : IProfile
    {
        /// <inheritdoc />
        public void CreateMaps(IMapperConstructor mapper)
        {
            mapper.CreateMap<ValidateJobRequest, IppRequestMessage>((src, map) =>
            {
                if (src.Document == null)
                {
                    throw new ArgumentException("Document must be set");
                }

                var ippRequestMessage = new IppRequestMessage
                {
                    IppOperation = IppOperation.ValidateJob,
                    Document = src.Document
                };

                // The same message object is passed to each following map, so all three sources
                // write into one request.
                map.Map<IIppPrinterRequest, IppRequestMessage>(src, ippRequestMessage);

                if (src.NewJobAttributes != null)
                {
                    map.Map(src.NewJobAttributes, ippRequestMessage);
                }

                if (src.DocumentAttributes != null)
                {
                    map.Map(src.DocumentAttributes, ippRequestMessage);
                }

                return ippRequestMessage;
            });

            mapper.CreateMap<IppResponseMessage, ValidateJobResponse>((src, map) =>
            {
                var validateJobResponse = new ValidateJobResponse();
                // Copies the common response fields onto the new object through its
                // IIppResponseMessage view.
                map.Map<IppResponseMessage, IIppResponseMessage>(src, validateJobResponse);

                return validateJobResponse;
            });
        }
    }
}
