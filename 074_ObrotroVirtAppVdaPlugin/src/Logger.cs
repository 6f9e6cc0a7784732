/*
 * Writes each log line to two sinks: the CDF trace module bound to CdfTrace and the shared
 * FileLogger, tagged with the assembly name from Globals. The compiler fills in the caller's name
 * through CallerMemberName unless a caller passes one explicitly, as VirtAppClientConfig does with
 * MethodBase names. Entry and exit lines use the trace module's entry/exit call, messages the
 * plain one and errors the error one.
 */
using Obrotro.Diagnostics;
using Obrotro.VirtApp.Studio.PowerShellManager;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Obrotro.VirtApp.Vda.Plugin
{
    internal static class Logger
    {
        /// <summary>
        /// Cdf trace module object.
        /// </summary>
        internal static Obrotro.Diagnostics.Trace cdfTrace = new Obrotro.Diagnostics.Trace(typeof(CdfTrace));
        /// <summary>
        /// Callers pair this with LogExit inside try/finally, so a thrown exception still produces
        /// a matching exit line.
        /// </summary>
        internal static void LogEntry([CallerMemberName] string method = "")
        {
            var logMsg = string.Format(CultureInfo.InvariantCulture, @"FUNCTION: {0} >> Entered method", method);
            cdfTrace.TraceEntryExit(logMsg);
            FileLogger.TraceMsg(logMsg, Globals.ModuleName);
        }

        internal static void LogExit([CallerMemberName] string method = "")
        {
            var logMsg = string.Format(CultureInfo.InvariantCulture, @"FUNCTION: {0} << Exit method", method);
            cdfTrace.TraceEntryExit(logMsg);
            FileLogger.TraceMsg(logMsg, Globals.ModuleName);
        }

        internal static void LogMessage(string message, [CallerMemberName] string method = "")
        {
            var logMsg = string.Format(CultureInfo.InvariantCulture, @"FUNCTION: {0} MESSAGE: {1}", method, message);
            cdfTrace.TraceMsg(logMsg);
            FileLogger.TraceMsg(logMsg, Globals.ModuleName);
        }

        internal static void LogError(string message, Exception ex = null, [CallerMemberName] string method = "")
        {
            var logMsg = string.Format(CultureInfo.InvariantCulture, @"FUNCTION: {0} ERROR MESSAGE: {1}", method, message);

            // With an exception, its message and stack trace follow the error text; without one,
            // only the message is written.
            if (ex != null)
            {
                logMsg = string.Format(CultureInfo.InvariantCulture, @"{0}/nEXCEPTION DETAILS:/n{1}/n{2}", logMsg, ex.Message, ex.StackTrace);
            }

            cdfTrace.TraceErr(logMsg);
            FileLogger.TraceMsg(logMsg, Globals.ModuleName);
        }
    }
}
