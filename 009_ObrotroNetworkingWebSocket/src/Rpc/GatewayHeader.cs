/*
 * Header value made of a Guid subject, one flags byte and three reserved bytes; transports
 * overwrite it through a pointer.
 */
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal struct GatewayHeader
    {
        public System.Guid Subject;
        public byte Flags;
        public byte Reserved1;
        public byte Reserved2;
        public byte Reserved3;
    }
}
