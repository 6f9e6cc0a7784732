using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Collections.Concurrent;
using System.Xml.Serialization;

using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Obrotro.SessionIdKeyConversion;
using Obrotro.Diagnostics;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Samples are buffered per process key between timer ticks and averaged when Aggregate is
    /// read; the buffer is cleared on each read.
    /// </summary>
    internal class ProcessDataProvider : ResourceDataProvider, IDisposable
    {
        private const string ProviderName = "ProcessDataProvider";

        // IsOS value identifying any server edition of Windows
        private const ulong OsAnyServer = 29ul;

        // Query searcher for process-specific details
        private ManagementObjectSearcher memoryTotalSearcher;
        private ManagementObjectSearcher processDetailsSearcher;

        // Configuration section
        private ResourceUtilizationConfigSection configSection;

        // Total usable physical memory for process memory consumption calculation
        private long totalMemory;

        // Performance counters for CPU Usage
        private Dictionary<string, PerformanceCounter> perfCounters;

        // Previous CPU counter sample
        private readonly ConcurrentDictionary<string, CounterSample> previousCPUCounterSample = new ConcurrentDictionary<string, CounterSample>();

        // Application names corresponding to process titles
        private Dictionary<string, string> applicationNameMap;

        // Represents the list of process data collected for the interval
        private Dictionary<string, List<ProcessData>> processDataLive;

        // Boolean to indicate whether provider initialized successfully
        // This will be used to determine if queries should be run
        private bool isInitialized;

        // Mutex to ensure one thread
        private Mutex mutexSimulationMode;

        // Storage of data values to be played back in simulation mode
        private Dictionary<string, List<ProcessData>> simulatedProcessDataLive;

        // Overridden members from ResourceDataProvider
        // To determine whether or not this data provider has been
        // initialized successfully.
        public override bool IsInitialized
        {
            get
            {
                return isInitialized;
            }
        }

        /// <summary>
        /// The timer starts with a due time of zero, so the first collection can run before the
        /// constructor returns. The period is ProcessCollectionInterval seconds, so 15 gives 15000
        /// ms.
        /// </summary>
        public ProcessDataProvider(ResourceUtilizationConfigSection configSection)
        {
            // Load configuration settings
            this.configSection = configSection;

            // Live WMI setup is skipped in simulation mode. WriteSimulationData calls Initialize
            // later, only when it has to build the file.
            if (!CheckAndPrepareSimulationMode(this.configSection))
            {
                // Initialize the data collection provider if simulation mode is disabled
                Initialize(this.configSection);
            }

            // In simulation mode, process data will be collected
            // to allow creating a starter simulation file
            dataCollection = new Timer(OnCollect, null, 0, configSection.ProcessCollectionInterval * 1000);
        }

        /// <summary>
        /// isInitialized always ends up true, even if a searcher failed to build. A failed
        /// processDetailsSearcher is left null, and the null is only caught by the outer catch in
        /// CollectProcessData.
        /// </summary>
        private void Initialize(ResourceUtilizationConfigSection configSection)
        {
            processDataLive = new Dictionary<string, List<ProcessData>>();

            try
            {
                processDetailsSearcher = new ManagementObjectSearcher(configSection.ProcessNamespace, configSection.ProcessDetailsQuery);
            }
            catch
            {
                PluginLog.TraceMsg("{0}: failed to initialize WMI ManagementObjectSearcher for Obrotro_ResourceUtilization ", ProviderName);
            }
            
            try
            {
                memoryTotalSearcher = new ManagementObjectSearcher(configSection.ResourceNamespace, configSection.TotalMemoryQuery);
                // Only the first returned object is read. If the query returns nothing,
                // totalMemory stays zero and every memory percentage becomes 0.
                foreach (ManagementObject tm in memoryTotalSearcher.Get())
                {
                    totalMemory = Convert.ToInt64(tm.GetPropertyValue("TotalPhysicalMemory"));
                    break;
                }
            }
            catch
            {
                PluginLog.TraceMsg("{0}: failed to initialize WMI ProcessDataProvider", ProviderName);
                isInitialized = false;
            }

            PluginLog.TraceMsg("{0}: Initialized WMI ProcessDataProvider", ProviderName);

            perfCounters = new Dictionary<string, PerformanceCounter>();
            applicationNameMap = new Dictionary<string, string>();
            isInitialized = true;
        }

        private bool CheckAndPrepareSimulationMode(ResourceUtilizationConfigSection configSection)
        {
            // Only the value 1 enables simulation; any other value means live collection.
            isSimulationMode = configSection.SimulationMode == 1;

            if (isSimulationMode)
            {
                mutexSimulationMode = new Mutex();
                simulatedProcessDataLive = new Dictionary<string, List<ProcessData>>();

                if (!String.IsNullOrEmpty(configSection.SimulationFilePath))
                {
                    // The file name is fixed, so the simulation snapshot is always
                    // "ProcessDataProvider.xml" in the chosen folder.
                    simulationDataFile = Path.Combine(configSection.SimulationFilePath, "ProcessDataProvider.xml");
                }
                else
                {
                    simulationDataFile = Path.Combine(Path.GetTempPath(), "ProcessDataProvider.xml");
                }
                isInitialized = true;
            }
            return isSimulationMode;
        }
        
        public override bool CanCollect
        {
            get 
            { 
                return MachineDataCollectionEnabled && ProcessDataCollectionEnabled && ResourceUtilizationFeatureEnabled; 
            }
        }

        // Overriden methods from ResourceDataProvider

        // This method will be called periodically. It attempts to collect Process
        // data and cache it in a subset of the provider.
        // We also keep the simulation-mode CollectData functionality (which creates or updates a saved file)
        // while deferring the live collection to CollectProcessData().
        public override void OnCollect(Object state)
        {
            // When collection is disabled, nothing is sampled, so Aggregate returns null because
            // the buffer stays empty.
            if (!CanCollect)
                return;

            // === seperate live and simulation data collection ===
            if (isSimulationMode)
            {
                // In simulation mode, CollectSimulatedData() writes or replays
                // the simulation XML file.
                CollectSimulatedData();
                return;
            }

            // In live mode, call the live collection method.
            CollectProcessData();
        }


        /// <summary>
        /// This method collects process related data and caches it for aggregation.
        /// </summary>
        private void CollectProcessData()
        {
            Stopwatch collectionWatch = Stopwatch.StartNew();
            var runningApplications = ApplicationInformation.EnumerateApplications();
            var procData = new Dictionary<uint, ProcessData>();

            try
            {
                // === PerformanceCounter-based code snippet ===
                var procPerfCounters = new PerformanceCounterCategory("Process");
                // ReadCategory takes one snapshot of every instance. The ID and CPU values below
                // therefore come from the same moment.
                var instance = procPerfCounters.ReadCategory();
                var instanceNames = procPerfCounters.GetInstanceNames();

                // Because ReadCategory already reads all instance counters,
                // we can treat them like an in-memory snapshot:
                var processIdCollection = instance["ID Process"];
                var cpuTimeCollection = instance["% Processor Time"];

                foreach (var instanceName in instanceNames)
                {
                    // "_Total" is a summary instance with no process behind it.
                    if (instanceName == "_Total")
                        continue;

                    var pd = new ProcessData();

                    // The counter instance's RawValue is the process ID
                    var processIdData = processIdCollection[instanceName];
                    var cpuTimeData = cpuTimeCollection[instanceName];

                    long processIdRaw = processIdData.RawValue;
                    // A zero ID marks an instance with no real process, such as Idle, so it is
                    // skipped.
                    if (processIdRaw == 0)
                        continue;  // skip if 0 (no process ID)

                    pd.ProcessID = (uint)processIdRaw;

                    double cpuPercent;
                    // The previous sample is kept per instance name across ticks, so the CPU value
                    // is the rate over one collection interval. The single-sample overload on a
                    // first sight gives no rate, usually 0.
                    if (previousCPUCounterSample.TryGetValue(instanceName, out var prev))
                    {
                        // Compute difference from the previous sample
                        cpuPercent = CounterSample.Calculate(prev, cpuTimeData.Sample);
                        // TryUpdate only succeeds if the stored sample is still prev, so a
                        // concurrent writer's newer sample is not overwritten.
                        previousCPUCounterSample.TryUpdate(instanceName, cpuTimeData.Sample, prev);
                    }
                    else
                    {
                        // First sample for this instance
                        cpuPercent = CounterSample.Calculate(cpuTimeData.Sample);
                        previousCPUCounterSample.TryAdd(instanceName, cpuTimeData.Sample);
                    }

                    // The counter sums usage over all cores. A process fully using 2 of 8 cores
                    // reads 200, which becomes 25. The integer cast truncates.
                    pd.PercentCPU = (int)(cpuPercent / Environment.ProcessorCount);
                    // Add throws on a repeated PID, and that aborts the whole snapshot through the
                    // outer catch.
                    procData.Add(pd.ProcessID, pd);
                }

                // === WMI query for process-specific details ===
                // For each process, if it exists in our procData dictionary, set name, creation date, etc.
                foreach (ManagementObject mo in processDetailsSearcher.Get())
                {
                    try
                    {
                        var pid = Convert.ToUInt32(mo.GetPropertyValue("ProcessID"));
                        // Processes seen by WMI but absent from the counter snapshot are dropped,
                        // so both sources must agree on the PID.
                        if (!procData.ContainsKey(pid))
                            continue;

                        var pd = procData[pid];

                        // Process name
                        pd.Name = mo.GetPropertyValue("Name").ToString();
                        if (string.IsNullOrEmpty(pd.Name))
                            continue;

                        // Creation date
                        pd.CreationDate = WmiDataProvider.TryParseDmtfToUtc(mo, "CreationDate", ProviderName);
                        // A creation date that cannot be parsed drops the process, because that
                        // date is part of its key.
                        if (pd.CreationDate == DateTime.MinValue)
                            continue;

                        // Session ID
                        pd.SessionId = Obrotro.SessionIdKeyConversion.SessionIdKeyConversion.SessionIdToSessionKey(Convert.ToInt32(mo.GetPropertyValue("SessionId")));

                        // Application name from ApplicationInformation or the process file name
                        bool appNameFound = false;
                        if (runningApplications.ContainsKey(pd.ProcessID))
                        {
                            string appTitle = runningApplications[pd.ProcessID]?.Title;
                            if (!string.IsNullOrEmpty(appTitle))
                            {
                                pd.ApplicationName = appTitle;
                                appNameFound = true;
                            }
                        }

                        if (!appNameFound)
                        {
                            // File-derived names are cached by process name for the provider's
                            // lifetime. Window titles are never cached, because they change.
                            if (applicationNameMap.ContainsKey(pd.Name))
                            {
                                pd.ApplicationName = applicationNameMap[pd.Name];
                            }
                            else
                            {
                                pd.ApplicationName = Path.GetFileNameWithoutExtension(pd.Name);
                                applicationNameMap[pd.Name] = pd.ApplicationName;
                            }
                        }

                        // Memory usage (private bytes / total physical memory => percentage)
                        var privateUsed = Convert.ToUInt64(mo.GetPropertyValue("WorkingSetPrivate"));
                        if (totalMemory > 0)
                        {
                            // The byte count is multiplied before dividing. For example, 512 MB
                            // private on 8 GB total gives 6.25.
                            pd.PercentMemory = (float)(privateUsed * 100) / totalMemory;
                        }
                        else
                        {
                            pd.PercentMemory = 0.0f;
                        }

                        string key = GetProcessKey(pd);
                        // This step also runs in simulation mode. It is how WriteSimulationData
                        // fills the buffer it serializes.
                        AddProcessData(isSimulationMode ? simulatedProcessDataLive : processDataLive, pd, key);
                    }
                    catch
                    {
                        PluginLog.TraceMsg("{0}: process data collection failed.", ProviderName);
                    }
                }
            }
            catch
            {
                PluginLog.TraceMsg("{0}: process data enumeration failed.", ProviderName);
            }

            collectionWatch.Stop();
        }

            
        private void CollectSimulatedData()
        {
            //check and create the simulation  file if one is not available
            WriteSimulationData();

            // read stats in from specified file
            UseSimulatedData();
        }
        
        /// <summary>
        /// Callers on the timer thread and the aggregation reader lock on the dictionary itself, so
        /// both must pass the same instance.
        /// </summary>
        private void AddProcessData(Dictionary<string, List<ProcessData>> rawProcessData, ProcessData processData, string key)
        {
            // modify the live data structure
            lock (rawProcessData)
            {
                if (rawProcessData.ContainsKey(key))
                {
                    rawProcessData[key].Add(processData);
                }
                else
                {
                    rawProcessData.Add(key, new List<ProcessData> { processData });
                }
            }
        }

        /// <summary>
        /// The file is checked again after the mutex is taken, so only the first caller builds the
        /// snapshot. An existing file is never refreshed.
        /// </summary>
        private void WriteSimulationData()
        {
            // if the simulation file exists, do not attempt to recreate it
            if (!File.Exists(simulationDataFile))
            {
                try
                {
                    // get a lock on the mutex
                    mutexSimulationMode.WaitOne();

                    // check if the simulation data file exists
                    if (File.Exists(simulationDataFile))
                    {
                        // another thread has created the data file
                        return;
                    }

                    // initialize the provider
                    Initialize(configSection);

                    // Collect the data
                    CollectProcessData();

                    // construct the process data serialization structure
                    List<ProcessData> pDataList = new List<ProcessData>();

                    // synchronize access to the raw process data structure
                    lock (simulatedProcessDataLive)
                    {
                        foreach (var item in simulatedProcessDataLive)
                        {
                            pDataList.AddRange(item.Value);
                        }
                    }

                    // The snapshot is the raw, non-averaged samples of a single collection pass.
                    var pDataSerializer = new XmlSerializer(typeof(List<ProcessData>));

                    // Serialize the collected data
                    using (var pDataStream = new FileStream(simulationDataFile, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        pDataSerializer.Serialize(pDataStream, pDataList);
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, ex.Message);
                }
                finally
                {
                    // release the mutex
                    mutexSimulationMode.ReleaseMutex();                    
                }
            }
        }

        /// <summary>
        /// Each tick re-adds every recorded sample. The averages replayed per key therefore equal
        /// the recorded values.
        /// </summary>
        private void UseSimulatedData()
        {
            try
            {
                var pDataSerializer = new XmlSerializer(typeof(List<ProcessData>));

                // Deserialize the file being used for simulation input
                using (var pDataStream = new FileStream(simulationDataFile, FileMode.Open, FileAccess.Read))
                {
                    var recordedSamples = pDataSerializer.Deserialize(pDataStream) as List<ProcessData>;
                    if (recordedSamples != null)
                    {
                        foreach (var metric in recordedSamples)
                        {
                            string key = GetProcessKey(metric);

                            AddProcessData(simulatedProcessDataLive, metric, key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceMsg("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, ex.Message);
            }
        }

        // This method will be called between data collection
        // intervals to average the number of samples and determine
        // the aggregate.
        public override VdaEventPayload Aggregate
        {
            get
            {
                try
                {
                    List<ProcessData> pdList = new List<ProcessData>();
                    // A null result means no samples were buffered since the last read; no payload
                    // is sent then.
                    pdList = GetAverageProcessData(isSimulationMode ? simulatedProcessDataLive : processDataLive);

                    if (pdList == null) // Perf Counters are not yet available after reboot.
                        return null;

                    DateTime currentTime = DateTime.UtcNow;
                    List<ProcessData> topCPU = null;
                    List<ProcessData> topMemory = null;

                    if (NativeMethods.IsOS(OsAnyServer))
                    {
                        // If this is a Server OS, select only numTopServerProcesses top CPU and Memory processes.
                        topCPU = new List<ProcessData>(pdList.OrderByDescending(e => e.PercentCPU).Take(configSection.ServerOsNumTopProcesses));
                        topMemory = new List<ProcessData>(pdList.OrderByDescending(e => e.PercentMemory).Take(configSection.ServerOsNumTopProcesses));
                    }
                    else
                    {
                        // If this is not a Server OS, select only numTopDesktopProcesses top CPU and Memory processes.
                        topCPU = new List<ProcessData>(pdList.OrderByDescending(e => e.PercentCPU).Take(configSection.DesktopOsNumTopProcesses));
                        topMemory = new List<ProcessData>(pdList.OrderByDescending(e => e.PercentMemory).Take(configSection.DesktopOsNumTopProcesses));
                    }

                    // The timestamp is truncated to the whole minute in UTC, so 10:42:37 becomes
                    // 10:42:00.
                    return new VdaProcessData
                    {
                        Now = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, 
                                           currentTime.Hour, currentTime.Minute, 0, 0),
                        ProcessInfo = MergeProcessData(topCPU, topMemory)
                    };
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg("Exception during aggregation of process data :{0}", ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// The first sample of each key is reused and overwritten with the averages, so the
        /// identity fields come from the earliest sample in the interval. The buffer is emptied
        /// under the same lock.
        /// </summary>
        private List<ProcessData> GetAverageProcessData(Dictionary<string, List<ProcessData>> liveProcessData)
        {
            List<ProcessData> averagePD = new List<ProcessData>();
            lock (liveProcessData)
            {
                // is there data to aggregate
                if (liveProcessData.Count == 0)
                {
                    return null;
                }

                foreach (var key in liveProcessData.Keys)
                {
                    if (liveProcessData[key].Any())
                    {
                        var avgCPU = liveProcessData[key].Average(pd => pd.PercentCPU);
                        var avgMemory = liveProcessData[key].Average(pd => pd.PercentMemory);

                        // Build the ProcessData package 
                        ProcessData processData = liveProcessData[key].First();
                        processData.PercentCPU = avgCPU;
                        processData.PercentMemory = avgMemory;
                        averagePD.Add(processData);
                    }
                }
                // reset collected list
                liveProcessData.Clear();
            }

            return averagePD;
        }

        // Method to create a process key 
        private string GetProcessKey(ProcessData pd)
        {
            // The creation date is part of the key, so a reused PID counts as a different process.
            // The "G" format cuts the time to whole seconds.
            return pd.ProcessID.ToString() + "_" + pd.Name + "_" + pd.CreationDate.ToString("G");
        }

        // Merge processData lists and remove duplicate
        private List<ProcessData> MergeProcessData(List<ProcessData> p1, List<ProcessData> p2)
        {
            // ToDictionary throws on a duplicate key. Keys within one averaged list are unique,
            // because they come from the buffer's keys.
            var merged = p1.ToDictionary(pd1 => GetProcessKey(pd1), pd1 => pd1);
            
            foreach (var pd2 in p2)
            {
                if (pd2 == null)
                {
                    continue;
                }
                var key  = GetProcessKey(pd2);
                if (!merged.ContainsKey(key))
                {
                    merged.Add(key, pd2);
                }
            }

            return merged.Values.ToList();
        }

        // The members below deal with Disposing and finalization of the provider
        private bool isDisposed;

        // Private Dispose method
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!isDisposed)
            {
                if (disposing)
                {
                    base.Dispose();
                }

                // Note disposing has been done.
                isDisposed = true;
            }
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code
        // This destructor will run only if the Dispose method does not get called.
        // It gives your base class the opportunity to finalize.
        // olny instance that has not been disposed will be placed in finalize queue.
        ~ProcessDataProvider()
        {
            Dispose(false);
        }
    }
}
