using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// The exception raised when an RPC service ID cannot be found.
	/// </summary>
	[Serializable]
	public class RpcServiceIdNotFoundException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RpcServiceIdNotFoundException"/> class.
		/// </summary>
		public RpcServiceIdNotFoundException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RpcServiceIdNotFoundException"/> class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public RpcServiceIdNotFoundException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RpcServiceIdNotFoundException"/> class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that caused this exception.</param>
		public RpcServiceIdNotFoundException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RpcServiceIdNotFoundException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected RpcServiceIdNotFoundException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
