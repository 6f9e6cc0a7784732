/*
 * Carries IWasLogger calls to the static log helper for DataProcessingLogSourceFactory, passing
 * message and arguments unchanged. Entry and exit both go to TraceEntryExit, so only the message
 * text tells them apart in the log.
 */
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.WorkspaceAnalytics.Common;

namespace Obrotro.Monitor.Repository.Helpers
{
    public class MonitorLogger : IWasLogger
    {
        public void TraceEntry(string traceMessage, params object[] args)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit(traceMessage, args);
        }

        public void TraceErr(string traceMessage, params object[] args)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr(traceMessage, args);
        }

        /// <summary>
        /// Same target as TraceEntry, with no exit marker added.
        /// </summary>
        public void TraceExit(string traceMessage, params object[] args)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit(traceMessage, args);
        }

        public void TraceMsg(string traceMessage, params object[] args)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg(traceMessage, args);
        }

        public void TracePerformance(string traceMessage, params object[] args)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TracePerformance(traceMessage, args);
        }
    }
}
