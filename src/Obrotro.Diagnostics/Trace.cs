/*
 * A per-module trace writer whose module name is fixed when it is built from a type. Each method
 * sends one line through TraceWriter under a kind string naming its level.
 */
using System;

namespace Obrotro.Diagnostics
{
    /// <summary>Writes the trace lines of one trace module (a <see cref="TraceModule"/> subclass).</summary>
    public class Trace
    {
        public enum Category
        {
            Information = 0,
            Error = 1,
            Entry = 2,
            Utilities = 3,
            USER0 = 16,
            USER1 = 17,
            USER7 = 23,
            PERFORMANCE = 30
        }

        public enum SeverityLevel
        {
            Error = 1,
            Warning = 2,
            Info = 4,
            Verbose = 5
        }

        private readonly string moduleName;

        public Trace(Type traceModuleType)
        {
            // Uses the type's TracingModuleAttribute name, else the type's simple name.
            moduleName = TraceWriter.ModuleName(traceModuleType);
        }

        public void TraceMsg(string fmt, params object[] args)
        {
            // The format is applied only when arguments are given; a null format writes an empty
            // message.
            TraceWriter.Write(moduleName, "Message", TraceWriter.Format(fmt, args));
        }

        /// <summary>A message of the first trace level.</summary>
        public void TraceMsg1(string fmt, params object[] args)
        {
            TraceWriter.Write(moduleName, "Message1", TraceWriter.Format(fmt, args));
        }

        public void TraceErr(string fmt, params object[] args)
        {
            TraceWriter.Write(moduleName, "Error", TraceWriter.Format(fmt, args));
        }

        public void TraceEntryExit(string fmt, params object[] args)
        {
            TraceWriter.Write(moduleName, "EntryExit", TraceWriter.Format(fmt, args));
        }

        /// <summary>
        /// The kind is the two enum names joined by a slash. For example, Category.Error with
        /// SeverityLevel.Warning gives "Error/Warning". The message is written as given, without
        /// formatting.
        /// </summary>
        public void LogTrace(Category category, SeverityLevel level, string message)
        {
            TraceWriter.Write(moduleName, category + "/" + level, message);
        }
    }
}
