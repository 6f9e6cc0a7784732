namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>
    /// A trace log of the FMA services. The members take finished messages; the formatting forms
    /// (message, args) are the extension methods of LoggingMsgExtensions and LoggingErrExtensions.
    /// </summary>
    public interface IFmaLog
    {
        void TraceMsg(FmaLog.SeverityLevel level, string message);

        void TraceErr(string message);

        void TraceEntryExit(string message);

        bool IsTracingMessage();

        bool IsTracingError();
    }
}
