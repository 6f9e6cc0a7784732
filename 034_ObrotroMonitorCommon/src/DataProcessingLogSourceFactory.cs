using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Log source for data processing entries, tagged with virtual site and transaction ids.
    /// </summary>
    public sealed class DataProcessingLogSourceFactory : IStaticLogHelperFactory
    {
        public IFmaLog BuildFmaLog()
        {
            var logSourceModule = new LogSourceModule("MonitorDataProcessing", "4978F970-C530-4FC0-97C6-727C43407AB2");
            return logSourceModule.WithMonitorVirtualSiteId()
                .WithTransactionId()
                ; // note FmaLog should never be null
        }
    }

    // If you want to use static logging helper 'DataProcessingLog.Trace()' in Monitor, create a class like this and inherit from StaticLogHelper
    public sealed class DataProcessingLog : StaticLogHelper<DataProcessingLogSourceFactory>
    {
        private DataProcessingLog()
        {}

        /// <summary>
        /// Traces a message at verbose severity
        /// </summary>
        /// <param name="traceMessage"></param>
        /// <param name="args"></param>
        public static void TraceVerbose(string traceMessage, params object[] args)
        {
            // Same as TraceMsg, but at Verbose severity.
            DataProcessingLog.Logger.TraceMsg(FmaLog.SeverityLevel.Verbose, traceMessage, args);
        }
    }
}
