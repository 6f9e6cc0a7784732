/*
 * Static front for tracing. The first group of methods forwards to a base log that Init can swap,
 * while the overloads taking a LogSourceModule write straight to that module and ignore the base
 * log. Formatting happens in the extension overloads on the log interface.
 */
using System;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>The process's base trace log. It writes nothing until Init gives it a log.</summary>
    public static class Log
    {
        /// <summary>
        /// Never null: it starts as the null log and Init maps null back to it, so callers need no
        /// checks.
        /// </summary>
        private static IFmaLog baseFmaLog = FmaNullLog.Instance;

        public static IFmaLog BaseFmaLog
        {
            get { return baseFmaLog; }
        }

        public static void Init(IFmaLog log)
        {
            // Init may be called again; each call replaces the base log for all later traces.
            baseFmaLog = log ?? FmaNullLog.Instance;
        }

        /// <summary>Makes the trace module <paramref name="traceModule"/> the base log.</summary>
        public static void Init(Type traceModule, string baseModuleName)
        {
            Init(new LogSourceModule(baseModuleName, traceModule));
        }

        public static void TraceMsg(string traceMessage, params object[] args)
        {
            baseFmaLog.TraceMsg(traceMessage, args);
        }

        public static void TraceErr(string traceMessage, params object[] args)
        {
            baseFmaLog.TraceErr(traceMessage, args);
        }

        public static void TraceError(string message)
        {
            // Hands the text straight to the log's own TraceErr, bypassing the formatting
            // extension.
            baseFmaLog.TraceErr(message);
        }

        public static void TraceEntryExit(string traceMessage, params object[] args)
        {
            baseFmaLog.TraceEntryExit(traceMessage, args);
        }

        /// <summary>
        /// These overloads do not depend on Init, since they trace through the module passed in.
        /// </summary>
        public static void TraceMsg(LogSourceModule source, string traceMessage, params object[] args)
        {
            source.TraceMsg(traceMessage, args);
        }

        public static void TraceMsg(LogSourceModule source, FmaLog.SeverityLevel level, string traceMessage, params object[] args)
        {
            source.TraceMsg(level, traceMessage, args);
        }

        public static void TraceErr(LogSourceModule source, string traceMessage, params object[] args)
        {
            source.TraceErr(traceMessage, args);
        }

        public static void TraceEntryExit(LogSourceModule source, string traceMessage, params object[] args)
        {
            source.TraceEntryExit(traceMessage, args);
        }
    }
}
