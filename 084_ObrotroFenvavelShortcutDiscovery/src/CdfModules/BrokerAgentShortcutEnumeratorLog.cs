/*
 * Wraps the shared Log facility for the shortcut enumerator, passing one fixed LogSourceModule
 * with every call, so callers give only a format string and its arguments.
 */
using Obrotro.Diagnostics;
using Obrotro.Fenvavel.FenvavelUtilities;

namespace ShortcutDiscovery.CdfModules
{
    /// <summary>
    /// The shortcut enumerator's trace module: its messages go through Log under this module's name.
    /// </summary>
    internal static class BrokerAgentShortcutEnumeratorLog
    {
        /// <summary>
        /// Created once and shared by every trace call, so all messages carry the same module name.
        /// </summary>
        private static readonly LogSourceModule Module = new LogSourceModule("BrokerAgentShortcutEnumerator");

        public static bool IsEnabled
        {
            // Tests only the Information category at Info severity.
            get { return Log.IsEnabled(Module, Trace.Category.Information, Trace.SeverityLevel.Info); }
        }

        public static void TraceMsg(string traceMessage, params object[] args)
        {
            Log.TraceMsg(Module, traceMessage, args);
        }

        public static void TraceErr(string traceMessage, params object[] args)
        {
            Log.TraceErr(Module, traceMessage, args);
        }

        public static void TraceEntryExit(string traceMessage, params object[] args)
        {
            Log.TraceEntryExit(Module, traceMessage, args);
        }
    }
}
