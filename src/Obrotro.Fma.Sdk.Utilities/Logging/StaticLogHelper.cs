/*
 * Gives a class static trace methods bound to one log per TFactory. The factory is created and
 * asked for the log on the first use of Logger, and that log is kept for the rest of the process.
 * Every method forwards to the extension overloads on that log.
 */
using System;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Static tracing through the log that <typeparamref name="TFactory"/> builds on first use.</summary>
    public class StaticLogHelper<TFactory> where TFactory : IStaticLogHelperFactory, new()
    {
        /// <summary>
        /// Static per closed generic type, so each TFactory has its own log; Lazy's default mode
        /// builds it once even under concurrent first calls, and caches any exception the factory
        /// throws.
        /// </summary>
        private static readonly Lazy<IFmaLog> Log = new Lazy<IFmaLog>(() => new TFactory().BuildFmaLog());

        /// <summary>
        /// Protected, so a class can derive from it to reach the statics while the helper itself is
        /// never created.
        /// </summary>
        protected StaticLogHelper()
        {
        }

        public static IFmaLog Logger
        {
            get { return Log.Value; }
        }

        public static void TraceMsg(string traceMessage, params object[] args)
        {
            Logger.TraceMsg(traceMessage, args);
        }

        public static void TraceMsg<T1>(string traceMessage, T1 arg1)
        {
            Logger.TraceMsg(traceMessage, arg1);
        }

        public static void TraceErr(string traceMessage, params object[] args)
        {
            Logger.TraceErr(traceMessage, args);
        }

        public static void TraceErr<T1>(string traceMessage, T1 arg1)
        {
            Logger.TraceErr(traceMessage, arg1);
        }

        public static void TraceErr<T1, T2>(string traceMessage, T1 arg1, T2 arg2)
        {
            Logger.TraceErr(traceMessage, arg1, arg2);
        }

        public static void TraceEntryExit(string traceMessage, params object[] args)
        {
            Logger.TraceEntryExit(traceMessage, args);
        }

        public static void TracePerformance(string traceMessage, params object[] args)
        {
            // Traced at Verbose with a prefix: ("took {0} ms", 40) becomes "Performance: took 40
            // ms".
            Logger.TraceMsg(FmaLog.SeverityLevel.Verbose, "Performance: " + LoggingMsgExtensions.Format(traceMessage, args));
        }
    }
}
