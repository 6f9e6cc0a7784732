/*
 * Message-tracing overloads that format their arguments and hand one finished string to the log;
 * the forms without a level trace at Info. Format is shared with the error extensions and
 * StaticLogHelper.
 */
using System.Globalization;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Formatted trace messages on an <see cref="IFmaLog"/>.</summary>
    public static class LoggingMsgExtensions
    {
        public static void TraceMsg<T1>(this IFmaLog log, string traceMessage, T1 arg1)
        {
            log.TraceMsg(traceMessage, new object[] { arg1 });
        }

        public static void TraceMsg(this IFmaLog log, string traceMessage, params object[] args)
        {
            log.TraceMsg(FmaLog.SeverityLevel.Info, Format(traceMessage, args));
        }

        public static void TraceMsg(this IFmaLog log, FmaLog.SeverityLevel level, string traceMessage, params object[] args)
        {
            log.TraceMsg(level, Format(traceMessage, args));
        }

        public static void TraceEntryExit(this IFmaLog log, string traceMessage, params object[] args)
        {
            log.TraceEntryExit(Format(traceMessage, args));
        }

        /// <summary>The message with its arguments filled in; a message without arguments stays as it is.</summary>
        internal static string Format(string traceMessage, object[] args)
        {
            // Null or empty args return the text untouched, so a message with braces but no
            // arguments never reaches string.Format; with arguments, "{0} s" and 1.5 give "1.5 s"
            // whatever the thread's culture.
            return args == null || args.Length == 0
                ? traceMessage
                : string.Format(CultureInfo.InvariantCulture, traceMessage, args);
        }
    }
}
