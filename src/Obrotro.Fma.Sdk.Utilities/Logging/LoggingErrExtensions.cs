namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Formatted error messages on an <see cref="IFmaLog"/>.</summary>
    public static class LoggingErrExtensions
    {
        public static void TraceErr(this IFmaLog log, string traceMessage, params object[] args)
        {
            log.TraceErr(LoggingMsgExtensions.Format(traceMessage, args));
        }
    }
}
