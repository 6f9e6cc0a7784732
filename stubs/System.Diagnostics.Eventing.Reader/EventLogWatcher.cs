// Stand-in for System.Core's event-log watcher and reader (System.Diagnostics.Eventing.Reader), which Mono lacks, and
// for the Windows event-log channels they read. Compiled into Obrotro.Monitor.Pipeline (038) and
// Obrotro.Monitor.VdaPlugin (043) in place of System.Core's.
// The channel is a text file: the appSettings key named as the query's log (e.g.
// "Obrotro-RalveVan-BrokerMonitor/Operational") gives its path. Each line is one record, tab-separated:
//   id <TAB> version <TAB> type:value <TAB> type:value ...
// with the types string, guid, datetime (round-trip text), bool, int, uint, long and binary (hex). Optional fields
// TimeCreated=<round-trip text> and ActivityId=<guid> after the version give the record's system values. While
// Enabled, the file is read from its start and then followed; each record is handed to EventRecordWritten.
// EventLogReader reads the file once, in order or newest first (ReverseDirection). A log whose file is not set reads
// as an empty log. The XPath query is not applied.
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Diagnostics.Eventing.Reader
{
    internal enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    internal sealed class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType) : this(path, pathType, null)
        {
        }

        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            PathType = pathType;
            Query = query;
        }

        public string Path { get; }

        public PathType PathType { get; }

        public string Query { get; }

        public bool ReverseDirection { get; set; }

        internal string File => PathType == PathType.FilePath ? Path : ConfigurationManager.AppSettings[Path];
    }

    internal sealed class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    internal class EventRecord : IDisposable
    {
        public int Id { get; internal set; }

        public byte? Version { get; internal set; }

        public DateTime? TimeCreated { get; internal set; }

        public Guid? ActivityId { get; internal set; }

        public IList<EventProperty> Properties { get; internal set; }

        public void Dispose()
        {
        }

        // One record line of a channel file (see the top of this file).
        internal static EventRecord Parse(string line)
        {
            var fields = line.Split('\t');
            var record = new EventLogRecord
            {
                Id = int.Parse(fields[0], CultureInfo.InvariantCulture),
                Version = byte.Parse(fields[1], CultureInfo.InvariantCulture),
                Properties = new List<EventProperty>()
            };
            for (int i = 2; i < fields.Length; i++)
            {
                if (fields[i].StartsWith("TimeCreated=", StringComparison.Ordinal))
                {
                    record.TimeCreated = DateTime.Parse(fields[i].Substring(12), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
                else if (fields[i].StartsWith("ActivityId=", StringComparison.Ordinal))
                {
                    record.ActivityId = Guid.Parse(fields[i].Substring(11));
                }
                else
                {
                    record.Properties.Add(new EventProperty(ParseValue(fields[i])));
                }
            }

            return record;
        }

        private static object ParseValue(string field)
        {
            int colon = field.IndexOf(':');
            string type = field.Substring(0, colon), text = field.Substring(colon + 1);
            switch (type)
            {
                case "string": return text;
                case "guid": return Guid.Parse(text);
                case "datetime": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "bool": return bool.Parse(text);
                case "int": return int.Parse(text, CultureInfo.InvariantCulture);
                case "uint": return uint.Parse(text, CultureInfo.InvariantCulture);
                case "long": return long.Parse(text, CultureInfo.InvariantCulture);
                case "binary":
                    var bytes = new byte[text.Length / 2];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = byte.Parse(text.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    }

                    return bytes;
                default: throw new FormatException("Unknown property type " + type);
            }
        }
    }

    internal sealed class EventLogRecord : EventRecord
    {
        // The XPath "Event/EventData/Binary" selects the record's binary data; any other path selects nothing (null).
        public IList<object> GetPropertyValues(EventLogPropertySelector propertySelector)
        {
            var values = new List<object>();
            foreach (var path in propertySelector.Paths)
            {
                values.Add(path == "Event/EventData/Binary" ? Properties.Select(p => p.Value).OfType<byte[]>().FirstOrDefault() : null);
            }

            return values;
        }
    }

    internal sealed class EventLogPropertySelector : IDisposable
    {
        public EventLogPropertySelector(IEnumerable<string> propertyQueries)
        {
            // The paths are only stored and are never checked, so a selector with a malformed path
            // is still created here.
            Paths = new List<string>(propertyQueries);
        }

        internal IList<string> Paths { get; }

        public void Dispose()
        {
        }
    }

    internal sealed class EventLogReader : IDisposable
    {
        private readonly Queue<string> _lines = new Queue<string>();

        public EventLogReader(EventLogQuery eventQuery)
        {
            // The whole file is read into _lines here, once, so records appended after
            // construction are never returned by ReadEvent.
            var file = eventQuery.File;
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                var lines = new List<string>();
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream, Text.Encoding.UTF8))
                {
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        if (line.Trim().Length > 0)
                        {
                            lines.Add(line);
                        }
                    }
                }

                if (eventQuery.ReverseDirection)
                {
                    lines.Reverse();
                }

                lines.ForEach(_lines.Enqueue);
            }
        }

        // The next record, or null at the end of the log.
        public EventRecord ReadEvent()
        {
            if (_lines.Count == 0)
            {
                return null;
            }

            var line = _lines.Dequeue();
            try
            {
                return EventRecord.Parse(line);
            }
            catch (Exception e)
            {
                throw new EventLogException("Bad event record: " + line, e);
            }
        }

        public void Dispose()
        {
        }
    }

    internal sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record, Exception exception)
        {
            EventRecord = record;
            EventException = exception;
        }

        public EventRecord EventRecord { get; }

        public Exception EventException { get; }
    }

    internal sealed class EventLogWatcher : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
        private readonly string _file;
        private Timer _timer;
        /// <summary>
        /// Starts at zero, so the first poll hands every record already in the file to
        /// EventRecordWritten; on Windows, a watcher built from a query alone reports only events
        /// written after it is enabled.
        /// </summary>
        private long _position;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            _file = eventQuery.File;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get
            {
                return _timer != null;
            }

            set
            {
                if (value && _timer == null && !string.IsNullOrEmpty(_file))
                {
                    // The timer fires at once and then only when ReadNewRecords sets it again, so
                    // polls never overlap; new records are found by polling every 200 ms rather
                    // than by notification from the log.
                    _timer = new Timer(ReadNewRecords, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                }
                else if (!value && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }

        private void ReadNewRecords(object state)
        {
            var timer = _timer;
            if (timer == null)
            {
                return;
            }

            if (File.Exists(_file))
            {
                string text;
                using (var stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream, Text.Encoding.UTF8))
                {
                    stream.Position = _position;
                    text = reader.ReadToEnd();
                }

                // Only whole lines are records; a last line without its line feed is read again next time.
                int end = text.LastIndexOf('\n') + 1;
                _position += Text.Encoding.UTF8.GetByteCount(text.Substring(0, end));
                foreach (var line in text.Substring(0, end).Split('\n'))
                {
                    if (line.Trim().Length > 0)
                    {
                        Raise(line.TrimEnd('\r'));
                    }
                }
            }

            try
            {
                timer.Change(PollInterval, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Raise(string line)
        {
            EventRecord record = null;
            Exception error = null;
            try
            {
                record = EventRecord.Parse(line);
            }
            catch (Exception e)
            {
                error = new EventLogException("Bad event record: " + line, e);
            }

            EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record, error));
        }
    }

    internal class EventLogException : Exception
    {
        public EventLogException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
