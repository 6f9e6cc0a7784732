/*
 * Error-tracing overloads that all end in the log's single-string TraceErr. The generic ones pack
 * their arguments into an array, and the params one formats it with the shared invariant-culture
 * Format.
 */
namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Formatted error messages on an <see cref="IFmaLog"/>.</summary>
    public static class LoggingErrExtensions
    {
        public static void TraceErr<T1>(this IFmaLog log, string traceMessage, T1 arg1)
        {
            // Passing an object array makes the non-generic params overload win, rather than this
            // generic method calling itself.
            log.TraceErr(traceMessage, new object[] { arg1 });
        }

        public static void TraceErr<T1, T2>(this IFmaLog log, string traceMessage, T1 arg1, T2 arg2)
        {
            log.TraceErr(traceMessage, new object[] { arg1, arg2 });
        }

        public static void TraceErr<T1, T2, T3>(this IFmaLog log, string traceMessage, T1 arg1, T2 arg2, T3 arg3)
        {
            log.TraceErr(traceMessage, new object[] { arg1, arg2, arg3 });
        }

        public static void TraceErr(this IFmaLog log, string traceMessage, params object[] args)
        {
            log.TraceErr(LoggingMsgExtensions.Format(traceMessage, args));
        }
    }
}
