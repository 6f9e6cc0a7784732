/*
 * Callback that receives each datagram as a stream, along with its connection and whether it is
 * text.
 */
using System.IO;

namespace Obrotro.Networking.WebSocket.Datagram
{
    public interface IDatagramReceiver
    {
        void DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText);
    }
}
