/*
 * Samples the disk transfer rate and the average seconds per transfer for all physical disks
 * combined on a timer, caches each sample, and hands their average to callers of Aggregate. In
 * live mode each tick reads two performance counters into dataCache. In simulation mode the first
 * successful tick records one real sample to an XML file, and every tick replays that file into
 * simulatedDataCache. Aggregate drains whichever cache is active, so each sample counts toward one
 * aggregate only. The constructor fixes the mode once, before the timer starts.
 */
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin
{
    internal class DiskOperationsDataProvider : ResourceDataProvider, IDisposable
    {

        private const string ProviderName = "DiskOperationsDataProvider";

        /// <summary>
        /// _Total makes both counters cover all physical disks combined instead of a single disk
        /// instance.
        /// </summary>
        private const string instanceName = "_Total";
        private const string categoryName = "PhysicalDisk";

        
        private const string diskLatencyCounterName = "Avg. Disk sec/Transfer";
        private const string diskIopsCounterName     = "Disk Transfers/sec";



        private PerformanceCounter diskLatencyCounter;
        private PerformanceCounter diskIopsCounter;

        private ResourceUtilizationConfigSection configSection;
        private List<VdaEventPayload> dataCache;
        private bool isInitialized = false;

        /// <summary>
        /// Serializes creation of the simulation file between overlapping timer callbacks of this
        /// instance; being unnamed, it does not coordinate with other processes.
        /// </summary>
        private Mutex mutexSimulationMode;
        private List<VdaEventPayload> simulatedDataCache;

        public override bool IsInitialized { get { return isInitialized; } }

        private bool isDisposed;

        public DiskOperationsDataProvider(ResourceUtilizationConfigSection configSection)
        {
            this.configSection = configSection;

            // In simulation mode the counters are not created here; WriteSimulationData creates
            // them later, only to record the one sample.
            if (!this.CheckAndPrepareSimulationMode(this.configSection))
            {
                Initialize(this.configSection);
            }

            // Due time 0 runs the first collection at once; the period converts the configured
            // seconds to milliseconds, e.g. 60 gives 60000.
            dataCollection = new System.Threading.Timer(OnCollect, null, 0, (configSection.DiskMetricsCollectionInterval * 1000));
        }
        private void Initialize(ResourceUtilizationConfigSection configSection)
        {
            try
            {
                // The cache is created before the counters, so it exists even when counter
                // creation fails, and later collections then log a failure instead of adding
                // samples.
                dataCache = new List<VdaEventPayload>();

                diskLatencyCounter = new PerformanceCounter(categoryName, diskLatencyCounterName, instanceName);
                diskIopsCounter = new PerformanceCounter(categoryName, diskIopsCounterName, instanceName);
            }
            catch
            {
                // Any failure, such as a missing counter category, is swallowed and leaves the
                // provider uninitialized.
                PluginLog.TraceMsg("{0}: failed to initialize WMI DiskOperationsDataProvider", ProviderName);
                isInitialized = false;
                return;
            }

            PluginLog.TraceMsg("{0}: Initialized WMI DiskOperationsDataProvider", ProviderName);
            isInitialized = true;



    }
        public override bool CanCollect
        {
            get { return MachineDataCollectionEnabled && DiskOperationsFeatureEnabled ; }
        }
        public override VdaEventPayload Aggregate
        {
            get
            {
                try
                {
                    DateTime dateTime = DateTime.UtcNow;

                    // Draining the cache here means samples gathered after this point go into the
                    // next aggregate.
                    var payLoads = this.GetVdaEventPayloads();

                    if (payLoads.Count == 0)
                    {
                        return null;
                    }

                    PluginLog.TraceMsg("Completed Collection Disk payload at:{0}", System.DateTime.Now);

                    PluginLog.TraceMsg("AVG IOPS :{0}", payLoads.Average(p => (p as VdaDiskOperationData).DiskOperationsPerSecond));
                    PluginLog.TraceMsg("AVG latency:{0}", payLoads.Average(p => (p as VdaDiskOperationData).AverageDiskSecsPerTransfer));
                    PluginLog.TraceMsg("PAYLOADS :{0}", payLoads.Count);


                    // The timestamp is the start of the previous UTC hour, e.g. 14:37 becomes
                    // 13:00; the IOPS average is truncated to a whole number, so samples 100 and
                    // 101 give 100, while latency keeps its fractional average.
                    return new VdaDiskOperationData()
                    {
                        Now = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, 0, 0, 0).AddHours(-1),
                        DiskOperationsPerSecond = (uint)payLoads.Average(p => (p as VdaDiskOperationData).DiskOperationsPerSecond),
                        AverageDiskSecsPerTransfer = payLoads.Average(p => (p as VdaDiskOperationData).AverageDiskSecsPerTransfer),
                    };
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg("Exception during aggregation of iops data :{0}", ex.Message);
                    return null;
                }
            }
        }

        private List<VdaEventPayload> GetVdaEventPayloads()
        {
            List<VdaEventPayload> payloads;

            // Copying and clearing under one lock keeps a concurrent collection from adding a
            // sample between the two steps, where it would be lost.
            if (isSimulationMode)
            {
                lock (simulatedDataCache)
                {
                    payloads = new List<VdaEventPayload>(simulatedDataCache);

                    simulatedDataCache.Clear();
                }
            }
            else
            {
                lock (dataCache)
                {
                    payloads = new List<VdaEventPayload>(dataCache);

                    dataCache.Clear();
                }
            }

            return payloads;
        }

        public override void OnCollect(object state)
        {

            if (!CanCollect)
                return;

            if (this.isSimulationMode)
            {
                this.CollectSimulatedData();
                return;
            }

            CollectDiskOperationData();
        }

        /// <summary>
        /// Internal collection workhorse
        /// </summary>
        /// <returns>
        /// The disk operation data structure
        /// </returns>
        private VdaDiskOperationData CollectDiskOperationData()
        {
            VdaDiskOperationData vdaDiskOperationData = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                vdaDiskOperationData = new VdaDiskOperationData();

                vdaDiskOperationData.Now = System.DateTime.UtcNow;
                // Convert.ToUInt32 rounds the float rate to the nearest whole number, with halves
                // going to the even neighbour, e.g. 12.5 gives 12 and 13.5 gives 14.
                vdaDiskOperationData.DiskOperationsPerSecond = Convert.ToUInt32(diskIopsCounter.NextValue());
                // Latency is in seconds, rounded to five decimals, e.g. 0.0123456 becomes 0.01235.
                vdaDiskOperationData.AverageDiskSecsPerTransfer = Math.Round(Convert.ToDouble(diskLatencyCounter.NextValue()), 5);
            }
            catch
            {
                // A failed read returns null and adds nothing to the cache, so this tick
                // contributes no sample.
                vdaDiskOperationData = null;
                PluginLog.TraceMsg("{0}: data collection failed.", ProviderName);
            }

            sw.Stop();

            if (vdaDiskOperationData != null)
            {
                lock (dataCache)
                {
                    dataCache.Add(vdaDiskOperationData);
                }
            }

            return vdaDiskOperationData;
        }

        private void CollectSimulatedData()
        {
            // The file is written first so that the following read has something to load; once the
            // file exists, each call only reads it.
            this.WriteSimulationData();
            this.UseSimulatedData();
        }

        private void WriteSimulationData()
        {
            // This unlocked check skips the mutex on every tick after the file exists; the second
            // check inside the mutex covers a callback that wrote the file while this one was
            // waiting.
            if (File.Exists(this.simulationDataFile))
            {
                return;
            }

            try
            {
                this.mutexSimulationMode.WaitOne();

                if (File.Exists(this.simulationDataFile))
                {
                    return;
                }

                // Counters are created only now, so simulation mode reads live counters just for
                // this one sample, which also lands in dataCache.
                this.Initialize(this.configSection);
                VdaDiskOperationData vdaDiskOperationData = this.CollectDiskOperationData();

                // If the sample fails, no file is written and the next tick tries again.
                if (vdaDiskOperationData != null)
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(VdaDiskOperationData));

                    using (FileStream xmlFileStream = new FileStream(this.simulationDataFile, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        xmlSerializer.Serialize(xmlFileStream, vdaDiskOperationData);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceMsg("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, ex.Message);
                return;
            }
            finally
            {
                // Runs on the early return inside the try and after the catch as well, so the
                // mutex taken above is released on each of those paths.
                this.mutexSimulationMode.ReleaseMutex();
            }
        }

        private void UseSimulatedData()
        {
            try
            {
                // Each tick reloads the same file, so every cached simulated sample carries the
                // recorded values and the aggregate average equals them.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(VdaDiskOperationData));

                using (FileStream xmlFileStream = new FileStream(this.simulationDataFile, FileMode.Open, FileAccess.Read))
                {

                    VdaDiskOperationData vdaDiskOperationData = xmlSerializer.Deserialize(xmlFileStream) as VdaDiskOperationData;

                    if (vdaDiskOperationData != null)
                    {
                        lock (this.simulatedDataCache)
                        {
                            this.simulatedDataCache.Add(vdaDiskOperationData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceMsg("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, ex.Message);
                return;
            }

        }

        /// <summary>
        /// Checks if we are using simulated mode.  Returns true if a simulation mode is requested.
        /// </summary>

        private bool CheckAndPrepareSimulationMode(ResourceUtilizationConfigSection configSection)
        {
            // Only the value 1 turns simulation on; any other value means live collection.
            this.isSimulationMode = (configSection.SimulationMode == 1);

            if (this.isSimulationMode)
            {
                this.mutexSimulationMode = new Mutex();
                this.simulatedDataCache = new List<VdaEventPayload>();

                if (!string.IsNullOrEmpty(configSection.SimulationFilePath))
                {
                    this.simulationDataFile = Path.Combine(configSection.SimulationFilePath, "DiskOperationsDataProvider.xml");
                }
                else
                {
                    this.simulationDataFile = Path.Combine(Path.GetTempPath(), "DiskOperationsDataProvider.xml");
                }

                // Marked initialized although no counters exist yet, because this mode reads from
                // the file instead.
                this.isInitialized = true;
            }

            return this.isSimulationMode;
        }

        private void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    // The base class is disposed only on an explicit Dispose call, never from the
                    // finalizer.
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

        ~DiskOperationsDataProvider()
        {
            this.Dispose(false);
        }


    }
}
