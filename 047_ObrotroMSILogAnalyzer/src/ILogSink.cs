using System;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// A log output. Same member set as 081's ILogSink (in 081's MetaInstallerCore.cs, which can't be
    /// built alone), here with this assembly's LogSourceModule.
    /// </summary>
    public interface ILogSink
    {
        void DebugMsg(string message, LogSourceModule source);

        void TraceEntryExit(string message, LogSourceModule source);

        void TraceMsg(string message, LogSourceModule source);

        void TraceErr(string message, LogSourceModule source);

        void TraceException(Exception e, LogSourceModule source);
    }
}
