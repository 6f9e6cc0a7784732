// Stand-in for System.Management.ManagementEventWatcher with WMI's registry event provider:
// RegistryValueChangeEvent (Hive, KeyPath, ValueName) and RegistryKeyChangeEvent (Hive, KeyPath), raised
// when Mono's registry changes, found by polling the key's file; and the event classes of WMI.NET 1.0 providers, fired in
// this process (System.Management.Instrumentation.Instrumentation.Fire). Other event classes are not served
// ("Invalid class").
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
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
            string hive = hiveName == "HKEY_LOCAL_MACHINE" ? "LocalMachine" : hiveName == "HKEY_USERS" ? "Users" : null;
            if (hive == null || keyPath == null || (valueEvent && valueName == null))
                throw new ManagementException(ManagementStatus.InvalidQuery);
            Stop();
            string folder = Path.Combine(HiveFolder(hive), keyPath.Replace('\\', '/').Trim('/').ToLowerInvariant());
            // Mono serves a key that the process holds open from the copy it read first, and closing any handle on
            // the key drops that copy (the other handles then read no values). So the key is polled in its file, and
            // only when it has changed is a handle opened and closed, so that the handlers, which open the key again,
            // read it as it is now; one watcher of the process does this at a time.
            Func<string> read = () =>
            {
                if (!Directory.Exists(folder))
                    return null;
                string file = Path.Combine(folder, "values.xml");
                if (!File.Exists(file))
                    return "";
                try
                {
                    var document = new XmlDocument();
                    document.Load(file);
                    return string.Join("\n", document.SelectNodes("/values/value").Cast<XmlElement>()
                        .Where(v => !valueEvent || v.GetAttribute("name").Equals(valueName, StringComparison.OrdinalIgnoreCase))
                        .Select(v => v.OuterXml).OrderBy(v => v, StringComparer.Ordinal));
                }
                catch (Exception e) when (e is IOException || e is XmlException)
                {
                    return last; // being written: read again at the next poll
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
                lock (Registries)
                {
                    using ((hive == "Users" ? Registry.Users : Registry.LocalMachine).OpenSubKey(keyPath))
                    {
                    }
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(e));
                }
            }, null, PollMilliseconds, PollMilliseconds);
        }

        static readonly object Registries = new object();

        [DllImport("libc")]
        static extern int access(string path, int mode);

        /// <summary>Where Mono keeps a hive: the machine's folder ($MONO_REGISTRY_PATH, else /etc/mono/registry) when it
        /// may write there, else ~/.mono/registry.</summary>
        static string HiveFolder(string hive)
        {
            string machine = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry";
            return access(machine, 2) == 0 ? Path.Combine(machine, hive)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "registry", hive);
        }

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
