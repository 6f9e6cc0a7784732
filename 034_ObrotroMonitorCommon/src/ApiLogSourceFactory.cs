using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Builds the log source for Monitor API entries, tagged with virtual site and transaction ids.
    /// </summary>
    public sealed class ApiLogSourceFactory : IStaticLogHelperFactory
    {
        public IFmaLog BuildFmaLog()
        {
            // fma log of Monitor API category
            var logSourceModule = new LogSourceModule("MonitorApi", "F9773D45-AF62-4E8D-BD14-29910C87533F");

            // Used as a part of the FMA log, decorates each log entry with MonitorVirtualSiteId
            // that represents the virtual site associated to the context being logged from.
            return logSourceModule.WithMonitorVirtualSiteId()
                .WithTransactionId()
                ; // note FmaLog should never be null
        }
    }

    /// <summary>
    /// Static Monitor API logger; the private constructor stops instances from being created.
    /// </summary>
    public sealed class ApiLog : StaticLogHelper<ApiLogSourceFactory>
    {
        private ApiLog()
        { }

        /// <summary>
        /// Traces a message at verbose severity
        /// </summary>
        /// <param name="traceMessage"></param>
        /// <param name="args"></param>
        public static void TraceVerbose(string traceMessage, params object[] args)
        {
            // Same as TraceMsg, but at Verbose severity.
            Logger.TraceMsg(FmaLog.SeverityLevel.Verbose, traceMessage, args);
        }
    }
}
