namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Implementations take a composite format string plus its arguments, in the same way as the
    /// Logger delegate.
    /// </summary>
    public interface ILog 
    {
        /// <summary>
        /// Trace entry and exit into a method.
        /// </summary>
        /// <param name="traceMessage">Detailed text message to emit to log file.</param>
        /// <param name="args">optional arguments to include in trace entry.</param>
        void TraceEntryExit(string traceMessage, params object[] args);

        /// <summary>
        /// Trace a message.
        /// </summary>
        /// <param name="traceMessage">Text message to emit to log file.</param>
        /// <param name="args">optional arguments to include in trace entry.</param>
        void TraceMsg(string traceMessage, params object[] args);

        /// <summary>
        /// Trace an error.
        /// </summary>
        /// <param name="traceMessage">Detailed text message to emit to log file.</param>
        /// <param name="args">optional arguments to include in trace entry.</param>
        void TraceErr(string traceMessage, params object[] args);
    }
}
