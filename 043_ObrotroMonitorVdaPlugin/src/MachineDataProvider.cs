using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    internal class MachineDataProvider : ResourceDataProvider, IDisposable
    {
        private const string ProviderName = "MachineDataProvider";

        private ManagementObjectSearcher memoryTotalSearcher;
        private ManagementObjectSearcher memoryAvailableSearcher;
        private ManagementObjectSearcher cpuUsageSearcher;
        private ManagementObjectSearcher icaRttSearcher;

        private ResourceUtilizationConfigSection configSection;
        private double totalMemory;
        private List<VdaEventPayload> dataCache;

        private bool isInitialized;
        private Mutex mutexSimulationMode;
        private List<VdaEventPayload> simulatedDataCache;
        private bool isDisposed;

        public override bool IsInitialized => isInitialized;

        public MachineDataProvider(ResourceUtilizationConfigSection configSection)
        {
            this.configSection = configSection;
            if (!CheckAndPrepareSimulationMode(this.configSection))
            {
                Initialize(this.configSection);
            }

            // The timer fires immediately (due time 0) and then every ResourceCollectionInterval
            // seconds; an interval of 30 gives a period of 30000 ms. Each tick adds at most one
            // sample, which Aggregate later drains.
            dataCollection = new Timer(this.OnCollect, null, 0, configSection.ResourceCollectionInterval * 1000);
        }

        /// <summary>
        /// Total memory is read once, from the first result only. On any failure IsInitialized
        /// stays false and later collections fail on the missing searchers.
        /// </summary>
        private void Initialize(ResourceUtilizationConfigSection configSection)
        {
            try
            {
                dataCache = new List<VdaEventPayload>();

                memoryTotalSearcher = new ManagementObjectSearcher(configSection.ResourceNamespace, configSection.TotalMemoryQuery);
                foreach (ManagementObject queryObj in memoryTotalSearcher.Get())
                {
                    totalMemory = Convert.ToDouble(queryObj.GetPropertyValue("TotalPhysicalMemory"));
                    break;
                }

                memoryAvailableSearcher = new ManagementObjectSearcher(configSection.ResourceNamespace, configSection.AvailableMemoryQuery);
                cpuUsageSearcher = new ManagementObjectSearcher(configSection.ResourceNamespace, configSection.CpuUsageQuery);
                icaRttSearcher = new ManagementObjectSearcher(configSection.IcaRttNamespace, configSection.IcaRttQuery);
            }
            catch
            {
                PluginLog.TraceMsg("{0}: failed to initialize WMI MachineDataProvider", MachineDataProvider.ProviderName);
                isInitialized = false;
                return;
            }

            PluginLog.TraceMsg("{0}: Initialized WMI MachineDataProvider", MachineDataProvider.ProviderName);
            isInitialized = true;
        }

        /// <summary>
        /// Collection needs machine data enabled plus at least one of the two features that consume
        /// it.
        /// </summary>
        public override bool CanCollect => MachineDataCollectionEnabled && (ResourceUtilizationFeatureEnabled || ProactiveNotificationsV2FeatureEnabled);

        /// <summary>
        /// Drains the collected samples and returns one per-minute payload: CPU, used and total
        /// memory averaged over all samples, RTT averaged per session key. Returns null when no
        /// sample was collected or aggregation throws.
        /// </summary>
        public override VdaEventPayload Aggregate
        {
            get
            {
                try
                {
                    DateTime now = DateTime.UtcNow;

                    List<VdaEventPayload> completeDataSet = GetVdaEventPayloads();

                    if (completeDataSet.Count == 0)
                    {
                        return null;
                    }

                    Dictionary<Guid, List<ulong>> icaRttMapping = new Dictionary<Guid, List<ulong>>();

                    // Each cached item is cast to VdaResourceData here; any other payload type
                    // throws and the whole aggregate becomes null.
                    foreach (VdaResourceData payload in completeDataSet)
                    {
                        if (payload.IcaRttMS != null)
                        {
                            foreach (IcaRttData icaRttData in payload.IcaRttMS)
                            {
                                if (icaRttData != null)
                                {
                                        if (icaRttMapping.ContainsKey(icaRttData.SessionId))
                                        {
                                            icaRttMapping[icaRttData.SessionId].Add(icaRttData.IcaRttMs);
                                        }
                                        else
                                        {
                                            icaRttMapping.Add(icaRttData.SessionId, new List <ulong> { icaRttData.IcaRttMs });
                                        }
                                }
                            }
                        }
                    }

                    Dictionary<Guid, ulong> aggregatedICARTT = new Dictionary<Guid, ulong>();

                    foreach (Guid sessionKey in icaRttMapping.Keys)
                    {
                        // Session RTTs are averaged as doubles and truncated back to whole
                        // milliseconds, so samples of 10, 11 and 11 give 10, not 11.
                        double rttAverage = icaRttMapping[sessionKey].Average(p => (double)p);
                        aggregatedICARTT.Add(sessionKey, (ulong)rttAverage);
                    }

                    // In simulation mode the session count is a fixed 100 instead of a native
                    // enumeration.
                    int totalSessions = isSimulationMode ? 100 : GetTotalSessions();
                    PluginLog.TraceMsg("Total Session collected:{0}", totalSessions);
                    PluginLog.TraceMsg("Completed Collection Resource payload at:{0}", DateTime.Now);
                    return new VdaResourceData
                    {
                        Now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, 0),
                        PercentCPU = completeDataSet.Average(p => ((VdaResourceData)p).PercentCPU),
                        UsedMemory = completeDataSet.Average(p => ((VdaResourceData)p).UsedMemory),
                        TotalMemory = completeDataSet.Average(p => ((VdaResourceData)p).TotalMemory),
                        TotalSession = totalSessions,
                        IcaRttMS = aggregatedICARTT.Select(kvp => new IcaRttData { SessionId = kvp.Key, IcaRttMs = kvp.Value }).ToList(),
                    };
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg("Exception during aggregation of machine data :{0}", ex.Message);
                    return null;
                }
            }
        }
        private static int GetTotalSessions()
        {
            int totalSessions = 0;

            var pointerToSessions = IntPtr.Zero;
            int sessionCount = 0;

            try
            {
                if (NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref pointerToSessions, ref sessionCount) != 0)
                {
                    // Calculation of session list element size
                    Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

                    // Casting Pointer to int64 
                    var currentPointer = (Int64)pointerToSessions;

                    for (int i = 0; i < sessionCount; i++)
                    {
                        // Copies data contained in an unmanaged block to a managed object of a specified type.
                        var sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)currentPointer, typeof(WTS_SESSION_INFO));

                        // Session 0 is skipped; only active or disconnected sessions with a
                        // non-zero id are counted.
                        if (sessionInfo.SessionID != 0u)
                        {
                            if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive || sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSDisconnected)
                            {
                                totalSessions++;
                            }
                        }
                        // The sessions come back as one contiguous native array, so the pointer
                        // moves by one marshalled struct size per element.
                        currentPointer += dataSize;
                    }
                }
            }
            catch(Exception ex)
            {
                totalSessions = 0;
                PluginLog.TraceErr("exception caught={0} \n{1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Memory freeup
                if(pointerToSessions != IntPtr.Zero)
                {
                    // The native buffer is freed even if marshalling throws partway through the
                    // loop.
                    NativeMethods.WTSFreeMemory(pointerToSessions);
                }
            }

            return totalSessions;
        }

        private List<VdaEventPayload> GetVdaEventPayloads()
        {
            List<VdaEventPayload> dataSet;

            if (isSimulationMode)
            {
                // Copying and clearing under the same lock means a sample added by a timer tick
                // during aggregation is kept for the next call, never lost or counted twice.
                lock (simulatedDataCache)
                {
                    dataSet = new List<VdaEventPayload>(simulatedDataCache);
                    simulatedDataCache.Clear();
                }
            }
            else
            {
                lock (dataCache)
                {
                    dataSet = new List<VdaEventPayload>(dataCache);
                    dataCache.Clear();
                }
            }

            return dataSet;
        }

        public override void OnCollect(object state)
        {
            if (!CanCollect)
            {
                return;
            }

            if (isSimulationMode)
            {
                CollectSimulatedData();
            }
            else
            {
                CollectResourceData();
            }
        }

        private VdaResourceData CollectResourceData()
        {
            VdaResourceData resourceData = null;
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                resourceData = new VdaResourceData();
                resourceData.IcaRttMS = new List<IcaRttData>();
                resourceData.Now = DateTime.UtcNow;
                resourceData.TotalMemory = totalMemory;

                foreach (ManagementObject queryObj in memoryAvailableSearcher.Get())
                {
                    double availableBytes = Convert.ToDouble(queryObj.GetPropertyValue("AvailableBytes"));

                    // A negative value skips the whole cycle: null is returned before anything is
                    // cached, so a bad reading never lowers the per-minute averages.
                    if (availableBytes < 0)
                    {
                        PluginLog.TraceMsg("WMI returned invalid value for memory: {0}, skipping data collection cycle", availableBytes);
                        return null;
                    }
                    // Used memory is total physical memory minus available bytes, e.g. 16 GB total
                    // and 6 GB available gives 10 GB.
                    resourceData.UsedMemory = resourceData.TotalMemory - Convert.ToDouble(queryObj.GetPropertyValue("AvailableBytes"));
                    break;
                }

                foreach (ManagementObject queryObj in cpuUsageSearcher.Get())
                {
                    resourceData.PercentCPU = Convert.ToSingle(queryObj.GetPropertyValue("PercentProcessorTime"));
                    break;
                }

                // RTT failures are caught on their own so CPU and memory readings are still cached
                // without RTT entries.
                try
                {
                    foreach (ManagementObject queryObj in icaRttSearcher.Get())
                    {
                        Guid sessionKey = Obrotro.SessionIdKeyConversion.SessionIdKeyConversion.SessionIdToSessionKey(Convert.ToInt32(queryObj.GetPropertyValue("SessionId")));
                        // Sessions whose id maps to an empty key are left out of the RTT list.
                        if (sessionKey != Guid.Empty)
                        {
                            resourceData.IcaRttMS.Add(
                                new IcaRttData
                                {
                                    SessionId = sessionKey,
                                    IcaRttMs = Convert.ToUInt64(queryObj.GetPropertyValue("RoundtripTime")),
                                });
                        }
                    }
                }
                catch
                {
                    PluginLog.TraceMsg("{0}: IcaRTT data collection failed", MachineDataProvider.ProviderName);
                }
            }
            catch
            {
                resourceData = null;
                PluginLog.TraceMsg("{0}: data collection failed.", MachineDataProvider.ProviderName);
            }

            stopwatch.Stop();

            if (resourceData != null)
            {
                lock (dataCache)
                {
                    dataCache.Add(resourceData);
                }
            }
            return resourceData;
        }

        private void CollectSimulatedData()
        {
            WriteSimulationData();
            UseSimulatedData();
        }

        /// <summary>
        /// The file is checked before and again after taking the mutex, so only the first caller to
        /// get in performs a real collection and writes the file.
        /// </summary>
        private void WriteSimulationData()
        {
            if (!File.Exists(simulationDataFile))
            {
                try
                {
                    mutexSimulationMode.WaitOne();

                    if (File.Exists(simulationDataFile))
                    {
                        return;
                    }

                    // WMI searchers are built lazily here because the constructor skips Initialize
                    // in simulation mode.
                    Initialize(this.configSection);

                    VdaResourceData data = CollectResourceData();

                    // A failed collection writes no file, so a real collection is tried again on
                    // the next tick.
                    if (data != null)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(VdaResourceData));

                        using (FileStream fileStream = new FileStream(simulationDataFile, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            serializer.Serialize(fileStream, data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, ex.Message);
                }
                finally
                {
                    mutexSimulationMode.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Reads the stored sample on every tick and caches it, so each minute averages identical
        /// copies of one real sample.
        /// </summary>
        private void UseSimulatedData()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(VdaResourceData));

                using (FileStream fileStream = new FileStream(simulationDataFile, FileMode.Open, FileAccess.Read))
                {
                    VdaResourceData simulatedData = serializer.Deserialize(fileStream) as VdaResourceData;

                    if (simulatedData != null)
                    {
                        lock (simulatedDataCache)
                        {
                            simulatedDataCache.Add(simulatedData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceMsg("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, ex.Message);
            }
        }

        /// <summary>
        /// Returns true when SimulationMode is 1. The replay file is named after the provider, in
        /// SimulationFilePath or else the temp folder, and the provider counts as initialized
        /// without touching WMI.
        /// </summary>
        private bool CheckAndPrepareSimulationMode(ResourceUtilizationConfigSection configSection)
        {
            isSimulationMode = configSection.SimulationMode == 1;

            if (isSimulationMode)
            {
                mutexSimulationMode = new Mutex();

                simulatedDataCache = new List<VdaEventPayload>();

                if (!string.IsNullOrEmpty(configSection.SimulationFilePath))
                {
                    simulationDataFile = Path.Combine(configSection.SimulationFilePath, $"{ProviderName}.xml");
                }
                else
                {
                    simulationDataFile = Path.Combine(Path.GetTempPath(), $"{ProviderName}.xml");
                }

                isInitialized = true;
            }

            return isSimulationMode;
        }

        private void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    base.Dispose();
                }

                this.isDisposed = true;
            }
        }

        public override void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MachineDataProvider()
        {
            this.Dispose(false);
        }
    }
}
