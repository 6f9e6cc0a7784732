/*
 * Signature for awaitable event handlers; contravariant arguments let a handler for a base type
 * serve derived events.
 */
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    public delegate Task AsyncEventHandler<in TEventArgs>(TEventArgs e);
}
