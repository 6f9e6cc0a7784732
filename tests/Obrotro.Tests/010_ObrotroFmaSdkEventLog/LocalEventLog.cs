namespace Obrotro.Tests.Part010
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Points Mono's EventLog at a local file store of its own (MONO_EVENTLOG_TYPE=local:folder) for one test, reads
    /// back what a source wrote there, and removes the store again. Tests using it belong to [Collection("EventLog")].
    /// </summary>
    internal sealed class LocalEventLog : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "obrotro-eventlog-" + Guid.NewGuid().ToString("N"));

        public LocalEventLog()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        }

        public EventLogEntry[] Entries(string source)
        {
            using (var log = new EventLog("Application"))
            {
                return log.Entries.Cast<EventLogEntry>().Where(e => e.Source == source).ToArray();
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            Directory.Delete(folder, true);
        }
    }
}
