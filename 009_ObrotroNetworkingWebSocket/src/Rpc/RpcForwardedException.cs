namespace Obrotro.Networking.WebSocket.Rpc {
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents an exception that occurred over a remote managed RPC connection and contains information about the
    /// original exception.
    /// </summary>
    /// <remarks>
    /// Users encountering the exception may check the <see cref="Exception.InnerException"/> value for the cause of
    /// the exception. Note that services generally rely on the exception message for exception information that can
    /// be displayed to users.
    /// </remarks>
    [Serializable]
    public class RpcForwardedException : Exception {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcForwardedException"/> class.
        /// </summary>
        public RpcForwardedException() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcForwardedException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public RpcForwardedException(String message)
            : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcForwardedException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public RpcForwardedException(String message, Exception innerException)
            : base(message, innerException) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcForwardedException"/> class serialized with data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the
        /// exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the
        /// source or destination.</param>
        protected RpcForwardedException(SerializationInfo info, StreamingContext context)
            : base(info, context) {
        }
    }
}
