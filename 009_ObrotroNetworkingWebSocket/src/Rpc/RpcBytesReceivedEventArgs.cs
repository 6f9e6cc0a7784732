using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// Represents the stream of bytes that has been received from the remote endpoint.
	/// </summary>
	public sealed class RpcBytesReceivedEventArgs : RpcConnectionEventArgs
	{
		internal RpcBytesReceivedEventArgs(RpcConnection rpcConnection, Stream bytes)
			: base(rpcConnection)
		{
			Bytes = bytes;
		}

		/// <summary>
		/// Gets the <see cref="Stream"/> of bytes received from the remote endpoint.
		/// </summary>
		public Stream Bytes { get; }

		/// <summary>
		/// Gets a blob of bytes from the remaining bytes in the stream.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public byte[] GetBlob()
		{
			// The cast to int assumes fewer than 2 GB remain, and the stream must support Length
			// and Position.
			var count = (int)(Bytes.Length - Bytes.Position);
			var blob = new byte[count];
			// A single Read may return fewer bytes than asked for, and its return value is ignored
			// here.
			Bytes.Read(blob, 0, count);
			return blob;
		}

		/// <summary>
		/// Gets a string of text from the remaining bytes in the stream.
		/// </summary>
		/// <param name="encoding">The encoding to decode the bytes.</param>
		/// <returns>The text obtained by decoding the remaining bytes</returns>
		public string GetText(Encoding encoding)
		{
			// Disposing the reader also disposes Bytes, so the stream cannot be read again after
			// GetText.
			using (var sr = new StreamReader(Bytes, encoding))
			{
				return sr.ReadToEnd();
			}
		}
	}
}
