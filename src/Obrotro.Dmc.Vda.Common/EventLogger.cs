namespace Obrotro.Dmc.Vda.Common
{
    using System.Diagnostics;

    /// <summary>Writes the Director VDA plug-in's events to the Application event log.</summary>
    public static class EventLogger
    {
        private const string Source = "Obrotro.Dmc.Vda.Plugin";

        public static void RecordEvent(EventLogEntry entry, string message)
        {
            EventLog.WriteEntry(Source, message, EventLogEntryType.Information, (int)entry);
        }
    }
}
