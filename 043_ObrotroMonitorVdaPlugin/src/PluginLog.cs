namespace Obrotro.Monitor.VdaPlugin
{
    using System.Security;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;

    /// <summary>
    /// This file contains the VDA Plugin trcae and log framework
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static ILog Instance
        {
            // Each call returns a new adapter. All adapters forward to the same static sources, so
            // keeping one instance is not required.
            get
            {
                return new PluginLogInstance();
            }
        }

        /// <summary>
        /// Tracing source for trace messages
        /// </summary>
        internal static LogSourceModule Source { get; set; }

        /// <summary>
        /// Tracing source for Workflow messages
        /// </summary>
        internal static LogSourceModule TrackingSource { get; set; }

        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        internal static LogSourceModule FilterSource { get; set; }

        /// <summary>
        /// Writes out a trace message for entering or exiting a method or function
        /// </summary>
        /// <param name="traceMessage">The message to write out</param>
        /// <param name="args">The arguments (used to format the trace message)</param>
        public static void TraceEntryExit(string traceMessage, params object[] args)
        {
            // Logging does nothing until Source is assigned, so messages logged before setup are
            // lost without error.
            if (Source != null)
            {
                Log.TraceEntryExit(Source, traceMessage, args);
            }
        }

        /// <summary>
        /// Writes out a message to the trace output
        /// </summary>
        /// <param name="traceMessage">The message to write out</param>
        /// <param name="args">The arguments (used to format the trace message)</param>
        public static void TraceMsg(string traceMessage, params object[] args)
        {
            if (Source != null)
            {
                Log.TraceMsg(Source, traceMessage, args);
            }
        }

        /// <summary>
        /// Writes out a message to the trace output
        /// </summary>
        /// <param name="logLevel">The seriousity level of the log message</param>
        /// <param name="traceMessage">The message to write out</param>
        /// <param name="args">The arguments (used to format the trace message)</param>
        public static void TraceMsg(FmaLog.SeverityLevel logLevel, string traceMessage, params object[] args)
        {
            if (Source != null)
            {
                Log.TraceMsg(Source, logLevel, traceMessage, args);
            }
        }

        /// <summary>
        /// Writes out an error message
        /// </summary>
        /// <param name="traceMessage">The message to write out</param>
        /// <param name="args">The arguments (used to format the trace message)</param>
        public static void TraceErr(string traceMessage, params object[] args)
        {
            if (Source != null)
            {
                Log.TraceErr(Source, traceMessage, args);
            }
        }
        
        /// <summary>
        /// Track UG analytics events
        /// </summary>
        /// <param name="traceMessage">The message to write out</param>
        public static void TrackWorkflowMessage(string traceMessage)
        {
            // Workflow tracking has its own source and is skipped when only Source is set.
            if (TrackingSource != null)
            {
                // The message goes through a "{0}" format, so braces inside it are not read as
                // format items.
                Log.TraceMsg(TrackingSource, "{0}", traceMessage);
            }
        }

        /// <summary>
        /// The plugin log instance
        /// </summary>
        private sealed class PluginLogInstance : ILog
        {
            /// <summary>
            /// Traces the entry exit.
            /// </summary>
            /// <param name="traceMessage">The trace message.</param>
            /// <param name="args">The arguments.</param>
            void ILog.TraceEntryExit(string traceMessage, params object[] args)
            {
                PluginLog.TraceEntryExit(traceMessage, args);
            }

            /// <summary>
            /// Traces the error.
            /// </summary>
            /// <param name="traceMessage">The trace message.</param>
            /// <param name="args">The arguments.</param>
            void ILog.TraceErr(string traceMessage, params object[] args)
            {
                PluginLog.TraceErr(traceMessage, args);
            }

            /// <summary>
            /// Traces the message.
            /// </summary>
            /// <param name="traceMessage">The trace message.</param>
            /// <param name="args">The arguments.</param>
            void ILog.TraceMsg(string traceMessage, params object[] args)
            {
                PluginLog.TraceMsg(traceMessage, args);
            }
        }
    }
}
