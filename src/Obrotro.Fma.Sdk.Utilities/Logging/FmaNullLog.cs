/*
 * A null-object log: one shared instance whose methods discard their input and whose tracing
 * checks both answer false, so callers that test first skip building messages.
 */
namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>A log that writes nothing.</summary>
    public sealed class FmaNullLog : IFmaLog
    {
        public static readonly FmaNullLog Instance = new FmaNullLog();

        /// <summary>
        /// The private constructor keeps Instance as the only object.
        /// </summary>
        private FmaNullLog()
        {
        }

        public void TraceMsg(FmaLog.SeverityLevel level, string message)
        {
        }

        public void TraceErr(string message)
        {
        }

        public void TraceEntryExit(string message)
        {
        }

        public bool IsTracingMessage()
        {
            return false;
        }

        public bool IsTracingError()
        {
            return false;
        }
    }
}
