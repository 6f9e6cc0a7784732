using System.ServiceModel;

namespace Obrotro.Fma.CommandQueues
{
    /// <summary>The WCF contract of a service's command-queue endpoint ("Command" in its endpoint map).</summary>
    [ServiceContract]
    public interface ICommand
    {
    }
}
