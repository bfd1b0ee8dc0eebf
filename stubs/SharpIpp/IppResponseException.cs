// SharpIpp's own exception, kept unchanged in this stand-in for SharpIpp (not served by any registry).
using SharpIpp.Protocol;
using System;
using System.Runtime.Serialization;

namespace SharpIpp.Exceptions
{
    /// <summary>
    /// An exception thrown when an IPP response has an error status code or other problem.
    /// </summary>
    [Serializable]
    public class IppResponseException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IppResponseException"/> class.
        /// </summary>
        /// <param name="responseMessage">The responseMessage.</param>
        public IppResponseException(IIppResponseMessage responseMessage)
        {
            ResponseMessage = responseMessage;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IppResponseException"/> class with a specified error
        /// message.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the
        /// exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source
        /// or destination.</param>
        /// <param name="responseMessage">The response message.</param>
        protected IppResponseException(SerializationInfo info, StreamingContext context, IIppResponseMessage responseMessage)
            : base(info, context)
        {
            ResponseMessage = responseMessage;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IppResponseException"/> class with a specified error
        /// message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="responseMessage">The response message.</param>
        public IppResponseException(string message, IIppResponseMessage responseMessage)
            : base(message)
        {
            ResponseMessage = responseMessage;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IppResponseException"/> class with a specified error
        /// message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference
        /// if no inner exception is specified.</param>
        /// <param name="responseMessage">The response message.</param>
        public IppResponseException(string message, Exception innerException, IIppResponseMessage responseMessage)
            : base(message, innerException)
        {
            ResponseMessage = responseMessage;
        }

        /// <summary>
        /// Gets or sets the response message.
        /// </summary>
        /// <value>
        /// The response message.
        /// </value>
        public IIppResponseMessage ResponseMessage { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()}\n{nameof(ResponseMessage)}: {ResponseMessage}";
        }
    }
}
