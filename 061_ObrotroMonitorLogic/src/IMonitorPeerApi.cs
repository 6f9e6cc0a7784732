using System.ServiceModel;
using Obrotro.Fma.Sdk.ServiceCore;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Defines the interface to the Monitor peer information
    /// </summary>
    [ServiceContract]
    public interface IMonitorPeerApi
    {
        /// <summary>
        /// Write service information to peer registry
        /// </summary>
        /// <returns>number of settings updated</returns>
        [OperationContract]
        int UpdateConfigurationSettings();
    }
}
