/*
 * An ICommonLog whose trace methods discard every message and argument. Its scope methods still
 * create real LogScope objects tied to this log, so code that opens and disposes scopes works the
 * same as with a real log.
 */
using System;

namespace Obrotro.Console.Common
{
    /// <summary>A log that writes nothing, for callers that need an ICommonLog but no output.</summary>
    public class NullLog : ICommonLog
    {
        public void TraceMsg(string traceMessage, params object[] args)
        {
        }

        public void TraceErr(string traceMessage, params object[] args)
        {
        }

        public void DebugMsg(string traceMessage, params object[] args)
        {
        }

        public void TraceEntryExit(string traceMessage, params object[] args)
        {
        }

        public void TracePerformance(string traceMessage, params object[] args)
        {
        }

        public LogScope EnterLogScope(string logScopeName)
        {
            // EnterLogScope and NewLogScope differ only in the flag passed to LogScope, false here
            // and true below.
            return new LogScope(this, logScopeName, false);
        }

        public LogScope NewLogScope(string logScopeName)
        {
            return new LogScope(this, logScopeName, true);
        }

        public LogScope CloneLogScope(Guid logScopeId)
        {
            return new LogScope(this, logScopeId);
        }
    }
}
