/*
 * Runs three periodic collectors and pushes their aggregated payloads onto the pipeline. The
 * constructor loads two configuration sections from the plugin config file that sits beside the
 * executing assembly. StartDataMonitor creates machine, process and disk-operations providers,
 * plus a timer that pushes the Aggregate of each provider reporting itself initialized.
 * StopDataMonitor disposes all of them. One syncLock guards the provider and timer fields against
 * the timer callbacks, so no push runs while start or stop is replacing them. Push wraps each
 * payload in a VdaDataContainer, sets its urgency from the configured flags and hands it to
 * SendData.
 */
using Obrotro.Monitor.Diagnostics.Exceptions;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System;

namespace Obrotro.Monitor.VdaPlugin
{
    public class ResourceUtilizationDataProvider : Provider
    {
        private const string ProviderName = "ResourceUtilizationDataProvider";
        private const string ProviderConfigSection = "ResourceUtilizationConfigSection";
        private const string PayloadConfigSection = "PayloadConfigSection";

        /// <summary>
        /// Kept as a field because both sections below are read from it.
        /// </summary>
        System.Configuration.Configuration providerConfig;

        private ResourceUtilizationConfigSection configSection;
        private PayloadConfigSection payloadConfigSection;

        private MachineDataProvider machineDataProvider;
        private ProcessDataProvider processDataProvider;
        private DiskOperationsDataProvider iopsDataprovider; 
        private Timer machineDataPushTimer;
        private Timer processDataPushTimer;
        private Timer iopsDataPushTimer; 

        private readonly object syncLock = new object();

        public ResourceUtilizationDataProvider() : base()
        {

            this.InitializeResourceUtilizationDataProvider();
        }

        /// <summary>
        /// initializes provider configuration
        /// </summary>
        private void InitializeResourceUtilizationDataProvider()
        {
            PluginLog.TraceMsg("{0} load configuration", ProviderName);

            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            // The config file is looked up next to this assembly's location, not in the host's
            // working directory or its own app config.
            map.ExeConfigFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), MonitorVdaPlugin.PluginConfigName);

            providerConfig = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            // A missing section leaves the field null; a section of another type makes the direct
            // cast throw.
            configSection = (ResourceUtilizationConfigSection)providerConfig.GetSection(ResourceUtilizationDataProvider.ProviderConfigSection);
            payloadConfigSection = (PayloadConfigSection)providerConfig.GetSection(ResourceUtilizationDataProvider.PayloadConfigSection);
        }

      
        /// <summary>
        /// starts data monitoring, calls Push data after every monitoring interval configured in VdaPlugin.config
        /// </summary>
        public override void StartDataMonitor()
        {
            PluginLog.TraceMsg("{0} start data monitor", ProviderName);
            lock (syncLock)
            {

                // start machine data collection {CpuUtilization, MemoryUtilization}
                this.machineDataProvider = new MachineDataProvider(configSection);
                // A provider that fails to initialize stays in its field but gets no timer, so it
                // never pushes; StopDataMonitor still disposes it.
                if (this.machineDataProvider.IsInitialized)
                {
                    // Due time 0 makes the first push happen at once. Intervals are configured in
                    // seconds and multiplied by 1000 for milliseconds, so 60 gives 60000. A tick
                    // that fires while StartDataMonitor holds the lock waits until the method
                    // returns.
                    this.machineDataPushTimer = new Timer(
                    (state) =>
                    {
                        lock (syncLock)
                        {
                            // This check matters because StopDataMonitor clears the field under
                            // the same lock, and a tick already queued must then do nothing.
                            if (this.machineDataProvider != null)
                            {
                                Push(this.machineDataProvider.Aggregate);
                            }
                        }
                    }, null, 0, configSection.ResourcePushInterval * 1000);
                }
                else
                {
                    PluginLog.TraceMsg("Failed to initialize MachineDataProvider.");
                }

                // start process data collection {Top5M, Top5C}
                this.processDataProvider = new ProcessDataProvider(configSection);
                if (this.processDataProvider.IsInitialized)
                {
                    this.processDataPushTimer = new Timer(
                    (state) =>
                    {
                        lock (syncLock)
                        {
                            if (this.processDataProvider != null)
                            {
                                Push(this.processDataProvider.Aggregate);
                            }
                        }
                    }, null, 0, configSection.ProcessPushInterval * 1000);
                }
                else
                {
                    PluginLog.TraceMsg("Failed to initialize ProcessDataProvider.");
                }

                //start IOPs metrics data collection
                int OffsetInMins = 60 - DateTime.UtcNow.Minute;
                this.iopsDataprovider = new DiskOperationsDataProvider(configSection);
                if (this.iopsDataprovider.IsInitialized) 
                {
                    // The first push waits OffsetInMins converted to milliseconds, then repeats
                    // every DiskMetricsPushInterval seconds.
                    this.iopsDataPushTimer = new Timer( 
                    (state) =>
                    {
                        lock (syncLock)
                        {
                            if (this.iopsDataprovider != null)
                            {
                                Push(this.iopsDataprovider.Aggregate);
                            }
                        }
                    }, null, OffsetInMins *60*1000, configSection.DiskMetricsPushInterval * 1000);
                }
                else 
                {
                    PluginLog.TraceMsg("Failed to initialize DiskOperationsDataProvider.");
                }
                
             }
        }

        /// <summary>
        ///  stops data monitoring
        /// </summary>
        public override void StopDataMonitor()
        {
            PluginLog.TraceMsg("{0} stop data monitor", ProviderName);
            lock (syncLock)
            {
                // Each timer is disposed before its provider, so no new tick is queued for a
                // provider about to go. A callback takes the same lock and skips a released provider.
                if (this.machineDataPushTimer != null)
                {
                    this.machineDataPushTimer.Dispose();
                    this.machineDataPushTimer = null;
                }

                if (this.machineDataProvider != null)
                {
                    this.machineDataProvider.Dispose();
                    this.machineDataProvider = null;
                }

                if (this.processDataPushTimer != null)
                {
                    this.processDataPushTimer.Dispose();
                    this.processDataPushTimer = null;
                }

                if (this.processDataProvider != null)
                {
                    this.processDataProvider.Dispose();
                    this.processDataProvider = null;
                }
                if (this.iopsDataPushTimer != null)
                {
                    this.iopsDataPushTimer.Dispose();
                    this.iopsDataPushTimer = null;
                }

                if (this.iopsDataprovider != null)
                {
                    this.iopsDataprovider.Dispose();
                    this.iopsDataprovider = null;
                }
            }
            // Logged after the lock is released, so a waiting callback may run before this line,
            // but it finds the fields null.
            PluginLog.TraceMsg("{0} data monitor stopped", ProviderName);
        }

        /// <summary>
        /// pushes machine/process payload data along a pipeline
        /// </summary>
        /// <param name="data">VdaEventPayloadArgs data collected</param>
        public void Push(VdaEventPayload data)
        {
            // A null aggregate is dropped silently, so a provider with nothing to report causes no
            // pipeline traffic.
            if (data == null)
            {
                return;
            }
            VdaDataContainer container = new VdaDataContainer(this.PipelineName, ProviderName);
            container.Payloads = new List<VdaEventPayload>();
            // The configured integer is treated as a PayloadFlags bit set, and only the Urgent bit
            // is read from it.
            VdaEventPayload.PayloadFlags flags = (VdaEventPayload.PayloadFlags)payloadConfigSection.VdaResourceUtilization;

            // Overwrites the payload's own Urgent value on every push: true when the configured
            // value contains Urgent's bit, false otherwise.
            data.Urgent = ((flags & VdaEventPayload.PayloadFlags.Urgent) == VdaEventPayload.PayloadFlags.Urgent);
            PluginLog.TraceMsg("{0}: {1} data put on the pipeline", ProviderName, data.GetType().ToString());
            container.Payloads.Add(data);
            // Each container carries exactly one payload.
            this.SendData(container);
        }

        protected override void Dispose(bool disposing)
        {
            // Adds nothing beyond the base call; the timers and providers are released in
            // StopDataMonitor.
            base.Dispose(disposing);
        }
    }
}
