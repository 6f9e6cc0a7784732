/*
 * Abstract base that subclasses extend to handle each received datagram stream, with its
 * connection and text flag.
 */
using System.IO;

namespace Obrotro.Networking.WebSocket.Datagram
{
	public abstract class DatagramReceiver : IDatagramReceiver
	{
		public abstract void DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText);
	}
}
