/*
 * Exception raised when a proxy call names a method key that has no invoker registered.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [Serializable]
    public class RpcOperationIdNotFoundException : Exception
    {
        public RpcOperationIdNotFoundException() { }
        public RpcOperationIdNotFoundException(string message) : base(message) { }
        public RpcOperationIdNotFoundException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Lets runtime serialization rebuild the exception from stored data.
        /// </summary>
        protected RpcOperationIdNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
