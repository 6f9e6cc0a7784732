/*
 * Passes log output on to another IFmaLog with a tag put in front of every traced message, while
 * the two tracing queries go through unchanged.
 */
using System;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Writes to another log, each message preceded by a tag.</summary>
    internal sealed class TaggedLog : IFmaLog
    {
        private readonly IFmaLog inner;
        /// <summary>
        /// The tag is called once per message, so its text can change between messages. No
        /// separator is added, so a tag "[db] " and the message "open" give "[db] open".
        /// </summary>
        private readonly Func<string> tag;

        public TaggedLog(IFmaLog inner, Func<string> tag)
        {
            this.inner = inner;
            this.tag = tag;
        }

        public void TraceMsg(FmaLog.SeverityLevel level, string message)
        {
            inner.TraceMsg(level, tag() + message);
        }

        public void TraceErr(string message)
        {
            inner.TraceErr(tag() + message);
        }

        public void TraceEntryExit(string message)
        {
            inner.TraceEntryExit(tag() + message);
        }

        public bool IsTracingMessage()
        {
            return inner.IsTracingMessage();
        }

        public bool IsTracingError()
        {
            return inner.IsTracingError();
        }
    }
}
