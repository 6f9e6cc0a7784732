/*
 * Static trace helpers for the VDA stack, each forwarding to one shared Trace built from
 * typeof(Log).
 */
namespace Obrotro.Dmc.Vda.Common
{
    using Obrotro.Diagnostics;

    /// <summary>The Director VDA stack's trace, written through the project's tracing library.</summary>
    public static class Log
    {
        /// <summary>
        /// Log carries no TracingModuleAttribute, so its lines are written under the module name
        /// "Log".
        /// </summary>
        private static readonly Trace trace = new Trace(typeof(Log));

        public static void TraceMsg(string fmt, params object[] args)
        {
            trace.TraceMsg(fmt, args);
        }

        public static void TraceErr(string fmt, params object[] args)
        {
            trace.TraceErr(fmt, args);
        }

        public static void TraceEntryExit(string fmt, params object[] args)
        {
            trace.TraceEntryExit(fmt, args);
        }
    }
}
