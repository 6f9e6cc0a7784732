namespace Obrotro.Networking.WebSocket.Rpc {
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents an exception that occurred while trying to forward a request to or from a host.
    /// </summary>
    [Serializable]
    public class RpcInterGatewayNotFoundException : Exception {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcInterGatewayNotFoundException"/> class.
        /// </summary>
        public RpcInterGatewayNotFoundException() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcInterGatewayNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public RpcInterGatewayNotFoundException(String message)
            : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcInterGatewayNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public RpcInterGatewayNotFoundException(String message, Exception innerException)
            : base(message, innerException) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcInterGatewayNotFoundException"/> class serialized with data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the
        /// exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the
        /// source or destination.</param>
        protected RpcInterGatewayNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) {
        }
    }
}
