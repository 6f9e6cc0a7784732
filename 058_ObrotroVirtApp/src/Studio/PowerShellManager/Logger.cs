/*
 * Static tracing helpers that stamp each message with the calling method's name and write it both
 * to the shared AppVCommonLog logger and to FileLogger under Globals.ModuleName. Entry and exit
 * traces bracket a method. The shorter LogMessage overloads funnel into the four-argument form,
 * which sends to Splunk only when asked and attaches properties when a dictionary is given.
 * LogError always goes to Splunk as an error and appends the exception's message and stack trace
 * when one is passed.
 */
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.VirtApp.Vda.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    internal static class Logger
    {
        /// <summary>
        /// Callers pass no argument and the compiler fills in their member name. Passing a value
        /// explicitly overrides it.
        /// </summary>
        internal static void LogEntry([CallerMemberName] string method = "")
        {
            var message = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} >> Entered method", method);
            AppVCommonLog.Logger.TraceMsg(message);
            FileLogger.TraceMsg(message, Globals.ModuleName);
        }

        internal static void LogExit([CallerMemberName] string method = "")
        {
            var message = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} << Exit method", method);
            AppVCommonLog.Logger.TraceMsg(message);
            FileLogger.TraceMsg(message, Globals.ModuleName);
        }

        internal static void LogMessage(string message, bool toSplunk, Dictionary<string, object> dictionary, [CallerMemberName] string method = "")
        {
            var finalmessage = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} MESSAGE: {1}", method, message);
            // A null dictionary falls back to a plain Splunk trace, so callers need not supply
            // properties.
            if (toSplunk)
            {
                if (dictionary != null)
                AppVCommonLog.Logger.ToSplunk().WithProperties(dictionary).TraceMsg(finalmessage);
                else
                    AppVCommonLog.Logger.ToSplunk().TraceMsg(finalmessage);
            }
            else
            {
                AppVCommonLog.Logger.TraceMsg(finalmessage);
            }

            FileLogger.TraceMsg(finalmessage, Globals.ModuleName);
        }

        internal static void LogMessage(string message, bool toSplunk, [CallerMemberName] string method = "")
        {
            // Forwards method explicitly; otherwise the compiler would record this overload's own
            // name instead of the original caller's.
            LogMessage(message, toSplunk, null, method);
        }

        internal static void LogMessage(string message, [CallerMemberName] string method = "")
        {
            LogMessage(message, false, null, method);
        }

        internal static void LogError(string message, Exception ex = null, [CallerMemberName] string method = "", Dictionary<string, object> dictionary = null)
        {
            var finalMessage = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} ERROR MESSAGE: {1}", method, message);
            if (ex != null)
            {
                // Example: an exception "boom" gives the header line, then "EXCEPTION DETAILS:",
                // then "boom", then the stack trace, each on its own line.
                finalMessage = string.Format(CultureInfo.InvariantCulture, "{0}\nEXCEPTION DETAILS:\n{1}\n{2}", finalMessage, ex.Message, ex.StackTrace);
            }
            if (dictionary != null)
            AppVCommonLog.Logger.ToSplunk().WithProperties(dictionary).TraceErr(finalMessage);
            else
                AppVCommonLog.Logger.ToSplunk().TraceErr(finalMessage);
            FileLogger.TraceMsg(finalMessage, Globals.ModuleName);
        }
    }
}
