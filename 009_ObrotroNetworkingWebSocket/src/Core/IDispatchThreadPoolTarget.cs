/*
 * Unit of work that a dispatch thread pool runs by calling Dispatch.
 */
namespace Obrotro.Networking.WebSocket.Core
{
    public interface IDispatchThreadPoolTarget
    {
        void Dispatch();
    }
}
