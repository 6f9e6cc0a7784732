using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Launcher
{
    /// <summary>
    /// Logging class for AppVLauncher
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Logs when a method is entered
        /// </summary>
        /// <param name="method">the name of the method which is being entered</param>
        internal static void LogEntry([CallerMemberName] string method = "")
        {
            FileLogger.TraceMsg(string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} >> Entered method", method), Globals.ModuleName);
        }
        /// <summary>
        /// Logs when exiting the method
        /// </summary>
        /// <param name="method">The name of the method which is getting exited</param>
        internal static void LogExit([CallerMemberName] string method = "")
        {
            FileLogger.TraceMsg(string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} << Exit method", method), Globals.ModuleName);
        }
        /// <summary>
        /// Logs a message with method name and message at start
        /// </summary>
        /// <param name="message">The message to be logged</param>
        /// <param name="method">The name of the method which needs to be logged.</param>
        internal static void LogMessage(string message, bool toSplunk = false, Dictionary<string, object> dictionary = null, [CallerMemberName] string method = "")
        {
            // Every line carries the calling member's name. The compiler fills it in through
            // CallerMemberName unless a caller passes one explicitly.
            string msg = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} MESSAGE: {1}", method, message);
            // Properties are attached only on the forwarded path. When toSplunk is false, the
            // dictionary is ignored.
            if (toSplunk)
            {
                if (dictionary != null)
                {
                    AppVLog.Logger.ToSplunk().WithProperties(dictionary).TraceMsg(msg);
                }
                else
                {
                    AppVLog.Logger.ToSplunk().TraceMsg(msg);
                }
            }
            else
            {
                AppVLog.Logger.TraceMsg(msg);
            }
            // The file log always receives the message, whichever AppVLog path was taken above.
            FileLogger.TraceMsg(msg, Globals.ModuleName);
        }
        /// <summary>
        /// Logs a message with method name and message at start
        /// </summary>
        /// <param name="message">The message to be logged</param>
        /// <param name="ex">The exception which needs to be logged.</param>
        /// <param name="method">The name of the method which needs to be logged.</param>
        internal static void LogError(string message, Exception ex = null, [CallerMemberName] string method = "", Dictionary<string, object> dictionary = null)
        {
            // Unlike LogMessage, errors always go to AppVLog as errors, and the dictionary applies
            // without a forwarding flag.
            string msg = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} ERROR MESSAGE: {1}", method, message);
            // With an exception, the message and stack trace are appended on separate lines. Inner
            // exceptions are not included.
            if (ex != null)
            {
                msg = string.Format(CultureInfo.InvariantCulture, "{0}\nEXCEPTION DETAILS:\n{1}\n{2}",
                                    msg, ex.Message, ex.StackTrace);
            }
            if (dictionary != null)
            {
                AppVLog.Logger.WithProperties(dictionary).TraceErr(msg);
            }
            else
            {
                AppVLog.Logger.TraceErr(msg);
            }
            // Errors reach the file log through TraceMsg, the same call used for ordinary
            // messages.
            FileLogger.TraceMsg(msg, Globals.ModuleName);
        }
    }
}
/*********************** End of File ************************/
