// Stand-in for System.Management.ManagementEventWatcher with WMI's registry event provider:
// RegistryValueChangeEvent (Hive, KeyPath, ValueName) and RegistryKeyChangeEvent (Hive, KeyPath), raised
// when Mono's registry changes, found by polling it; and the event classes of WMI.NET 1.0 providers, fired in
// this process (System.Management.Instrumentation.Instrumentation.Fire). Other event classes are not served
// ("Invalid class").
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        internal static int PollMilliseconds = 500;
        Timer timer;
        string last;
        Action<object> fired;

        public ManagementEventWatcher() : this(new ManagementScope(), new EventQuery())
        {
        }

        public ManagementEventWatcher(string query) : this(new ManagementScope(), new EventQuery(query))
        {
        }

        public ManagementEventWatcher(EventQuery query) : this(new ManagementScope(), query)
        {
        }

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            Scope = scope;
            Query = query;
        }

        public ManagementScope Scope { get; set; }

        public EventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            Scope.Connect();
            var eventClass = Regex.Match(Query.QueryString ?? "", @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var cls = WmiRepository.Find(Scope.Path.NamespacePath, eventClass);
            if (cls?.Instrumentation?.InstrumentationType == Instrumentation.InstrumentationType.Event)
            {
                var query = WqlSelect.Parse(Query.QueryString);
                Stop();
                fired = data =>
                {
                    var e = cls.Type.IsInstanceOfType(data) ? cls.Snapshot(data) : null;
                    if (e != null && query.Matches(e))
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(e));
                };
                Instrumentation.Instrumentation.Fired += fired;
                return;
            }
            bool valueEvent = eventClass.Equals("RegistryValueChangeEvent", StringComparison.OrdinalIgnoreCase);
            if (!valueEvent && !eventClass.Equals("RegistryKeyChangeEvent", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException(ManagementStatus.InvalidClass);
            var q = WqlSelect.Parse(Query.QueryString);
            string hiveName = q.Condition("Hive"), keyPath = q.Condition("KeyPath"), valueName = q.Condition("ValueName");
            RegistryKey hive = hiveName == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine : hiveName == "HKEY_USERS" ? Registry.Users : null;
            if (hive == null || keyPath == null || (valueEvent && valueName == null))
                throw new ManagementException(ManagementStatus.InvalidQuery);
            Stop();
            Func<string> read = () =>
            {
                using (var key = hive.OpenSubKey(keyPath))
                {
                    if (key == null)
                        return null;
                    var names = valueEvent ? new[] { valueName } : key.GetValueNames().OrderBy(n => n).ToArray();
                    return string.Join("\n", names.Select(n => n + "=" + Text(key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames))));
                }
            };
            last = read();
            timer = new Timer(_ =>
            {
                var now = read();
                if (now == last)
                    return;
                last = now;
                var e = new ManagementBaseObject(valueEvent ? "RegistryValueChangeEvent" : "RegistryKeyChangeEvent", Scope.Path.NamespacePath);
                e.properties.Add("Hive", hiveName);
                e.properties.Add("KeyPath", keyPath);
                if (valueEvent)
                    e.properties.Add("ValueName", valueName);
                e.properties.Add("TIME_CREATED", (ulong)DateTime.UtcNow.ToFileTimeUtc());
                EventArrived?.Invoke(this, new EventArrivedEventArgs(e));
            }, null, PollMilliseconds, PollMilliseconds);
        }

        static string Text(object value) =>
            value is Array a ? string.Join(",", a.Cast<object>()) : value == null ? "\0" : value.GetType().Name + ":" + value;

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
            if (fired != null)
                Instrumentation.Instrumentation.Fired -= fired;
            fired = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
