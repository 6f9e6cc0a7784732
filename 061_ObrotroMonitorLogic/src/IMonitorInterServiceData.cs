using System.ServiceModel;
using Obrotro.Fma.Sdk.ServiceCore;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Defines the interface for the MonitorIP
    /// </summary>
    [ServiceContract]
    public interface IMonitorInterServiceData
    {
        /// <summary>
        /// check status of condition evaluation
        /// </summary>
        /// <returns>task scheduler status</returns>
        [OperationContract]
        bool CheckODataSdkApiStatus();
    }
}
