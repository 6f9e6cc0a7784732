using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// Reads the newest event that a source wrote to a log: GetLastEvent through the event-log channels
    /// (such as "Source/Admin"), GetLastEventLogLegacy through the classic event logs. Null when the source
    /// wrote nothing there.
    /// </summary>
    public static class ObrotroEventLog
    {
        public static ObrotroEventLogEntry GetLastEvent(string logName, string source)
        {
            EventLogQuery query = new EventLogQuery(logName, PathType.LogName, "*[System/Provider/@Name='" + source + "']");
            query.ReverseDirection = true;
            using (EventLogReader reader = new EventLogReader(query))
            using (EventRecord record = reader.ReadEvent())
            {
                if (record == null)
                {
                    return null;
                }
                return new ObrotroEventLogEntry
                {
                    EventID = record.Id,
                    Message = record.FormatDescription(),
                    Created = record.TimeCreated,
                    Level = record.LevelDisplayName,
                };
            }
        }

        public static ObrotroEventLogEntry GetLastEventLogLegacy(string logName, string source)
        {
            if (!EventLog.Exists(logName))
            {
                return null;
            }
            using (EventLog log = new EventLog(logName))
            {
                for (int i = log.Entries.Count - 1; i >= 0; i--)
                {
                    EventLogEntry entry = log.Entries[i];
                    if (entry.Source == source)
                    {
                        return new ObrotroEventLogEntry
                        {
                            EventID = entry.InstanceId,
                            Message = entry.Message,
                            Created = entry.TimeGenerated,
                            Level = entry.EntryType.ToString(),
                        };
                    }
                }
            }
            return null;
        }
    }
}
