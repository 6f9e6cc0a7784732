// Stand-in for System.Core's event-log watcher (System.Diagnostics.Eventing.Reader), which Mono lacks, and for the
// Windows event-log channel it watches. Compiled into Obrotro.Monitor.Pipeline (038) in place of System.Core's.
// The channel is a text file: the appSettings key named as the query's log (e.g.
// "Obrotro-RalveVan-BrokerMonitor/Operational") gives its path. Each line is one record, tab-separated:
//   id <TAB> version <TAB> type:value <TAB> type:value ...
// with the types string, guid, datetime (round-trip text), bool, int and long. While Enabled, the file is read from
// its start and then followed; each record is handed to EventRecordWritten. The XPath query is not applied.
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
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
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            PathType = pathType;
            Query = query;
        }

        public string Path { get; }

        public PathType PathType { get; }

        public string Query { get; }
    }

    internal sealed class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    internal sealed class EventRecord
    {
        public int Id { get; internal set; }

        public byte? Version { get; internal set; }

        public IList<EventProperty> Properties { get; internal set; }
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
        private long _position;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            _file = eventQuery.PathType == PathType.FilePath ? eventQuery.Path : ConfigurationManager.AppSettings[eventQuery.Path];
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
                var fields = line.Split('\t');
                var properties = new List<EventProperty>();
                for (int i = 2; i < fields.Length; i++)
                {
                    properties.Add(new EventProperty(ParseValue(fields[i])));
                }

                record = new EventRecord
                {
                    Id = int.Parse(fields[0], CultureInfo.InvariantCulture),
                    Version = byte.Parse(fields[1], CultureInfo.InvariantCulture),
                    Properties = properties
                };
            }
            catch (Exception e)
            {
                error = new EventLogException("Bad event record: " + line, e);
            }

            EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record, error));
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
                case "long": return long.Parse(text, CultureInfo.InvariantCulture);
                default: throw new FormatException("Unknown property type " + type);
            }
        }
    }

    internal class EventLogException : Exception
    {
        public EventLogException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
