/*
 * Bundles a proxy factory with an integer service index into one holder; the constructor sets both
 * readonly fields, which never change afterwards.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    internal sealed class ProxyFactoryAndServiceIndex
    {
        public readonly IRpcProxyFactory<object> Factory;
        public readonly int ServiceIndex;
        public ProxyFactoryAndServiceIndex(IRpcProxyFactory<object> factory, int serviceIndex)
        {
            this.Factory = factory;
            this.ServiceIndex = serviceIndex;
        }
    }
}
