using System;
using Obrotro.Diagnostics;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>
    /// A CDF trace module as a log: its messages are written through Obrotro.Diagnostics.Trace. Built from a
    /// trace module type, the lines carry that module's name; built from a name and GUID (no type to hand to
    /// Trace; the GUID names the ETW provider, which Obrotro.Diagnostics does not use), each message is preceded
    /// by the name.
    /// </summary>
    public class LogSourceModule : IFmaLog
    {
        private readonly string prefix;

        public LogSourceModule(string name, string guid)
        {
            ModuleName = name;
            CdfRecorder = new Trace(null);
            prefix = name + ": ";
        }

        public LogSourceModule(string name, Type traceModule)
        {
            ModuleName = name;
            CdfRecorder = new Trace(traceModule);
            prefix = string.Empty;
        }

        public string ModuleName { get; private set; }

        public Trace CdfRecorder { get; private set; }

        public void TraceMsg(FmaLog.SeverityLevel level, string message)
        {
            CdfRecorder.LogTrace(Trace.Category.Information,
                level == FmaLog.SeverityLevel.Info ? Trace.SeverityLevel.Info : Trace.SeverityLevel.Verbose,
                prefix + message);
        }

        public void TraceErr(string message)
        {
            CdfRecorder.LogTrace(Trace.Category.Error, Trace.SeverityLevel.Error, prefix + message);
        }

        public void TraceEntryExit(string message)
        {
            CdfRecorder.LogTrace(Trace.Category.Entry, Trace.SeverityLevel.Verbose, prefix + message);
        }

        public bool IsTracingMessage()
        {
            return true;
        }

        public bool IsTracingError()
        {
            return true;
        }
    }
}
