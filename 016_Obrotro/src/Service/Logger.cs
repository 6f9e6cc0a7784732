/*
 * Sends every log line to two sinks: the trace built from the CdfTrace module, and FileLogger
 * under Globals.ModuleName. Each method puts the caller's name in front of the text. The compiler
 * fills that name in through CallerMemberName, so callers pass nothing. Formatting uses the
 * invariant culture, so the text is the same on any machine locale.
 */
using Obrotro.Diagnostics;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.Service
{
    public static class Logger
    {
        internal static Trace cdfTrace = new Trace(typeof(CdfTrace));

        /// <summary>
        /// Entry and exit lines go to the trace's entry/exit channel, not TraceMsg, so they can be
        /// filtered apart from messages and errors.
        /// </summary>
        internal static void LogEntry([CallerMemberName] string method = "")
        {
            string message = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} >> Entered method", method);
            cdfTrace.TraceEntryExit(message);
            FileLogger.TraceMsg(message, Globals.ModuleName);
        }

        internal static void LogExit([CallerMemberName] string method = "")
        {
            string message = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} << Exit method", method);
            cdfTrace.TraceEntryExit(message);
            FileLogger.TraceMsg(message, Globals.ModuleName);
        }

        public static void LogMessage(string message, [CallerMemberName] string method = "")
        {
            string localMessage = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} MESSAGE: {1}", method, message);
            cdfTrace.TraceMsg(localMessage);
            FileLogger.TraceMsg(localMessage, Globals.ModuleName);
        }

        internal static void LogError(string message, Exception ex = null, [CallerMemberName] string method = "")
        {
            string localMessage = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} ERROR MESSAGE: {1}", method, message);

            // With an exception, its message and stack trace are appended on their own lines.
            // Without one, only the prefixed text is logged.
            if (ex != null)
            {
                localMessage = string.Format(CultureInfo.InvariantCulture, "{0}\nEXCEPTION DETAILS:\n{1}\n{2}", localMessage, ex.Message, ex.StackTrace);
            }

            cdfTrace.TraceErr(localMessage);
            FileLogger.TraceMsg(localMessage, Globals.ModuleName);
        }

    }
}
