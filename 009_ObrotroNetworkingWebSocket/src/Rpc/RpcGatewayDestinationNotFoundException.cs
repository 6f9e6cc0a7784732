namespace Obrotro.Networking.WebSocket.Rpc {
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents an exception that occurred while trying to forward a request to the destination
    /// but unable to locate a valid gateway based on the destination.
    /// </summary>
    [Serializable]
    public class RpcGatewayDestinationNotFoundException : Exception {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcGatewayDestinationNotFoundException"/> class.
        /// </summary>
        public RpcGatewayDestinationNotFoundException() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcGatewayDestinationNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public RpcGatewayDestinationNotFoundException(String message)
            : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcGatewayDestinationNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public RpcGatewayDestinationNotFoundException(String message, Exception innerException)
            : base(message, innerException) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcGatewayDestinationNotFoundException"/> class serialized with data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the
        /// exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the
        /// source or destination.</param>
        protected RpcGatewayDestinationNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) {
        }
    }
}
