using System.ServiceModel;
using Obrotro.Networking.WebSocket.Hub;

namespace Obrotro.Networking.WebSocket.Example
{
    /// <summary>
    /// The hub's service in the hub job: a hub routes no call between two of its plain clients (only between
    /// gateway clients of joined hubs), so a client reaches another through the hub, which holds a channel to
    /// each client by its host id.
    /// </summary>
    [ServiceContract]
    public interface IRelay
    {
        [OperationContract]
        string GreetAt(string hostId, string name);
    }

    public class Relay : IRelay
    {
        private readonly RpcHubServer m_hub;

        public Relay(RpcHubServer hub)
        {
            m_hub = hub;
        }

        public string GreetAt(string hostId, string name) => m_hub.GetChannelByHostId<IGreeter>(hostId).Greet(name);
    }
}
