// Stand-in for reading the "Process" performance counter category whole (PerformanceCounterCategory.ReadCategory),
// which Mono lacks (NotImplementedException). Compiled into Obrotro.Dmc.Vda.Command.Implementation (012) in place of
// System's PerformanceCounterCategory and of the two collections that ReadCategory returns; the instance names and the
// other categories are System's own (reached through the alias system). Per process (Mono names an instance
// "<pid>/<name>"): "ID Process" is the pid, "% Processor Time" the process's processor time (utime + stime of
// /proc/<pid>/stat, in clock ticks of 1/100 s) as a 100 ns timer, and "Working Set - Private" the process's private
// resident memory (RssAnon of /proc/<pid>/status), in bytes.
extern alias system;

namespace System.Diagnostics
{
    using System.Collections.Generic;
    using System.IO;
    using RealCategory = system::System.Diagnostics.PerformanceCounterCategory;

    internal sealed class PerformanceCounterCategory
    {
        private readonly RealCategory category;

        public PerformanceCounterCategory(string categoryName)
        {
            this.category = new RealCategory(categoryName);
        }

        public string[] GetInstanceNames()
        {
            return this.category.GetInstanceNames();
        }

        public InstanceDataCollectionCollection ReadCategory()
        {
            if (this.category.CategoryName != "Process")
            {
                throw new NotImplementedException("Only the Process category is read whole here");
            }

            var ids = new InstanceDataCollection();
            var cpu = new InstanceDataCollection();
            var memory = new InstanceDataCollection();
            foreach (string name in this.GetInstanceNames())
            {
                int pid;
                long privateBytes = -1;
                if (!int.TryParse(name.Split('/')[0], out pid))
                {
                    continue;
                }

                try
                {
                    foreach (string line in File.ReadAllLines("/proc/" + pid + "/status"))
                    {
                        if (line.StartsWith("RssAnon:", StringComparison.Ordinal))
                        {
                            privateBytes = long.Parse(line.Substring(8).Trim().Split(' ')[0]) * 1024;
                        }
                    }

                    string stat = File.ReadAllText("/proc/" + pid + "/stat");
                    string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    long now = DateTime.UtcNow.Ticks, ticks = long.Parse(fields[11]) + long.Parse(fields[12]);
                    var processorTime = new CounterSample(ticks * 100000, 0, 10000000, 10000000, now, now, PerformanceCounterType.Timer100Ns);
                    if (privateBytes >= 0)
                    {
                        ids.Add(name, new InstanceData(name, new CounterSample(pid, 0, 0, 0, 0, 0, PerformanceCounterType.NumberOfItems32)));
                        cpu.Add(name, new InstanceData(name, processorTime));
                        memory.Add(name, new InstanceData(name, new CounterSample(privateBytes, 0, 0, 0, 0, 0, PerformanceCounterType.NumberOfItems64)));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // The process has ended (or is a kernel thread without memory of its own).
                }
            }

            var data = new InstanceDataCollectionCollection();
            data.Add("ID Process", ids);
            data.Add("% Processor Time", cpu);
            data.Add("Working Set - Private", memory);
            return data;
        }
    }

    /// <summary>The values of one counter, by instance name.</summary>
    internal sealed class InstanceDataCollection
    {
        private readonly Dictionary<string, InstanceData> values = new Dictionary<string, InstanceData>();

        public InstanceData this[string instanceName]
        {
            get { return this.values[instanceName]; }
        }

        public bool Contains(string instanceName)
        {
            return this.values.ContainsKey(instanceName);
        }

        internal void Add(string instanceName, InstanceData value)
        {
            this.values[instanceName] = value;
        }
    }

    /// <summary>The counters of a category, by counter name.</summary>
    internal sealed class InstanceDataCollectionCollection
    {
        private readonly Dictionary<string, InstanceDataCollection> counters = new Dictionary<string, InstanceDataCollection>();

        public InstanceDataCollection this[string counterName]
        {
            get { return this.counters[counterName]; }
        }

        internal void Add(string counterName, InstanceDataCollection value)
        {
            this.counters[counterName] = value;
        }
    }
}
