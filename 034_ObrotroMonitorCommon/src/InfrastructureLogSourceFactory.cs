using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Log source used by the scheduler and other infrastructure code.
    /// </summary>
    public sealed class InfrastructureLogSourceFactory : IStaticLogHelperFactory
    {
        public IFmaLog BuildFmaLog()
        {
            // fma log of Monitor Process category
            var logSourceModule = new LogSourceModule("MonitorInfrastructure", "9AF76A0C-18A2-4E91-B2BA-870DE8B6C9B2");

            // Used as a part of the FMA log, decorates each log entry with MonitorVirtualSiteId
            // that represents the virtual site associated to the context being logged from.
            return logSourceModule.WithMonitorVirtualSiteId()
                .WithTransactionId()
                ; // note FmaLog should never be null
        }
    }

    public sealed class InfrastructureLog : StaticLogHelper<InfrastructureLogSourceFactory>
    {
        private InfrastructureLog()
        {
        }

        /// <summary>
        /// Traces a message at verbose severity
        /// </summary>
        /// <param name="traceMessage"></param>
        /// <param name="args"></param>
        public static void TraceVerbose(string traceMessage, params object[] args)
        {
            // Gives the infrastructure log a Verbose severity level that plain TraceMsg does not
            // offer.
            InfrastructureLog.Logger.TraceMsg(FmaLog.SeverityLevel.Verbose, traceMessage, args);
        }

        public static ILog Instance
        {
            // Returns a new stateless wrapper on each call, so callers can use the static log
            // through the ILog interface.
            get { return new InfrastructureLogInstance(); }
        }

        /// <summary>
        /// Forwards each ILog call to the shared static Logger.
        /// </summary>
        private sealed class InfrastructureLogInstance : ILog
        {
            void ILog.TraceEntryExit(string traceMessage, params object[] args)
            {
                Logger.TraceEntryExit(traceMessage, args);
            }

            void ILog.TraceErr(string traceMessage, params object[] args)
            {
                Logger.TraceErr(traceMessage, args);
            }

            void ILog.TraceMsg(string traceMessage, params object[] args)
            {
                Logger.TraceMsg(traceMessage, args);
            }
        }
    }
}
