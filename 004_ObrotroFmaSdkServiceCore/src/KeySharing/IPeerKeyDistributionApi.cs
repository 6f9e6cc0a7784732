using System.ServiceModel;

namespace Obrotro.Fma.Sdk.ServiceCore.KeySharing
{
    /// <summary>The WCF contract of the peer endpoint over which services share their keys (a service's Constants
    /// map it to its "Peer" endpoint).</summary>
    [ServiceContract]
    public interface IPeerKeyDistributionApi
    {
    }
}
