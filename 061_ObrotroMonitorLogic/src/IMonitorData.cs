using System.ServiceModel;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Defines the interface for the IMonitorData
    /// </summary>
    [ServiceContract]
    public interface IMonitorData
    {
        /// <summary>
        /// check status of condition evaluation
        /// </summary>
        /// <returns>task scheduler status</returns>
        [OperationContract]
        bool CheckODataApiStatus();
    }
}
