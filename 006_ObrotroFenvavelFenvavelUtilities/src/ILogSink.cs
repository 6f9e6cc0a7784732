using Obrotro.Diagnostics;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>A log output that Log.FixedLogSink hands every message to, with its category's level.</summary>
    public interface ILogSink
    {
        void TraceMsg(string message, LogSourceModule source);

        void TraceMsg(Trace.SeverityLevel level, string message, LogSourceModule source);

        void TraceErr(string message, LogSourceModule source);

        void TraceEntryExit(string message, LogSourceModule source);

        void TraceEntryExit(Trace.SeverityLevel level, string message, LogSourceModule source);
    }
}
