using System;

namespace Obrotro.Diagnostics.Recorder.Cdf
{
    /// <summary>Records the trace lines of one module, given by name and GUID, by category and level.</summary>
    public class TraceRecorder
    {
        private string moduleName = string.Empty;

        public void Initialize(string moduleName, Guid moduleGuid)
        {
            this.moduleName = moduleName;
        }

        public bool IsEnabled(int category, int level)
        {
            return TraceWriter.HasListener;
        }

        public void RecordTrace(int category, int level, string message)
        {
            TraceWriter.Write(moduleName, category + "/" + level, message);
        }
    }
}
