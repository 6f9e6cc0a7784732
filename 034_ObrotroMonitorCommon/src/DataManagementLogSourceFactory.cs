using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Log source for data management entries, tagged with virtual site and transaction ids.
    /// </summary>
    public sealed class DataManagementLogSourceFactory : IStaticLogHelperFactory
    {
        public IFmaLog BuildFmaLog()
        {
            var logSourceModule = new LogSourceModule("MonitorDataManagement", "06a87876-66af-4307-a60b-48e73516e6cc");
            return logSourceModule.WithMonitorVirtualSiteId()
                .WithTransactionId()
                ; // note FmaLog should never be null
        }
    }
    // If you want to use static logging helper 'DataManagementLog.Trace()' in Monitor, create a class like this and inherit from StaticLogHelper
    public sealed class DataManagementLog : StaticLogHelper<DataManagementLogSourceFactory>
    {
        private DataManagementLog()
        { }
    }
}
