/*
 * Runs a monitoring pipeline and keeps a VDA data collection setup in line with policy and
 * configuration changes. StartPlugin reads VdaPlugin.config from beside the executing assembly,
 * lays its appSettings over the process ones and sets up logging. It then calls Start, which
 * builds a PipelineManager under a static lock and, outside simulation mode, reads the automation
 * flag, hooks the collector settings and does the first configuration build. Failures go through
 * HandlePluginException, which restarts on a new thread a limited number of times before stopping.
 * Later PropertyChanged events from the collector settings reach OnConfigUpdate, which rebuilds
 * the parsed configuration and hands it to DataAggregator, DataCollectionResult and
 * VdaDataCollectionConfig.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using Obrotro.Diagnostics;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.GroupPolicy.GpfxObjects;
    using Obrotro.Monitor.Diagnostics;
    using Obrotro.Monitor.Diagnostics.Exceptions;
    using Obrotro.Monitor.Pipeline;
    using Obrotro.Monitor.Registry;
    using Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Class MonitorVdaPlugin
    /// </summary>
    public class MonitorVdaPlugin : IDisposable
    {
        /// <summary>
        /// The plugin configuration
        /// </summary>
        public static readonly string PluginConfigName = "VdaPlugin.config";

        /// <summary>
        /// The cdf module name specific for this plugin.
        /// </summary>
        private const string PluginCdfModuleName = "VdaPlugin";

        /// <summary>
        /// The cdf module guid specific for this plugin.
        /// </summary>
        private const string PluginCdfModuleGuid = "30AD4E64-EAF9-4910-A2C3-EFEBF7F87777";

        /// <summary>
        /// The maximum number of restart for the plugin.
        /// </summary>
        private const long RESTART_ATTEMPTS = 3;

        /// <summary>
        /// policy enable registry
        /// </summary>
        private static readonly string VDA_POLICY_PATH = @"SOFTWARE\Policies\Obrotro\VdaDataCollection\VdcFeatureToggle";

        /// <summary>
        /// automation registry
        /// </summary>
        private static readonly string AUTOMATION_VDA_CONFIG_VERSION_REGISTRY_PATH = @"SOFTWARE\Automation\VdaDataCollection\ConfigVersion";
        
        /// <summary>
        /// The ADMX data for monitoring vda registry watcher.
        /// </summary>

        private Obrotro.Monitor.Registry.RegistryWatcher vdaPolicyEnableRegistryWatcher;

        /// <summary>
        /// Handler to process exceptions.
        /// </summary>
        public static PluginExceptionHandler _exceptionHandler;

        /// <summary>
        /// Static, so all instances share it. OnConfigUpdate clears or replaces it on every
        /// rebuild, and it is handed to DataAggregator and serialized in automation runs.
        /// </summary>
        private static Dictionary<int, ConfigData> configDataInfoDictionary = new Dictionary<int, ConfigData>();
        /// <summary>
        /// Static flag set by GetAutomationValue. OnConfigUpdate passes it to the parser calls and
        /// uses it to decide whether to write the JSON dump files.
        /// </summary>
        private static bool isAutomationRunning = false;
        
        /// <summary>
        /// Indicates if dispose has been called.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The pipeline manager
        /// </summary>
        private PipelineManager _pipelineManager;

        /// <summary>
        /// Indicates how many attempts we can still do to restart the plugin.
        /// </summary>
        private long _canRestart;

        /// <summary>
        /// A static lock, so Start and Stop exclude each other across every instance, not just
        /// within one.
        /// </summary>
        private static object _startStopRootObject = new object();
        /// <summary>
        /// Once true, Start does nothing and HandlePluginException takes the stop branch.
        /// StartPlugin resets it, and a BadConfigurationException sets it.
        /// </summary>
        private bool _stopReceived;

        /// <summary>
        /// The process's appSettings with the plugin's own (VdaPlugin.config) over them, set by StartPlugin.
        /// </summary>
        private NameValueCollection _appSettings;

        /// <summary>
        /// Traces the monitor vda plugin module.
        /// </summary>
        [TracingModule(PluginCdfModuleName, PluginCdfModuleGuid)]
        [System.ComponentModel.RunInstaller(true)]
        public class PluginTraceModule : TraceModule
        {
        }

        /// <summary>
        /// Plugin Exception handler definition
        /// </summary>
        /// <param name="sender">the sender</param>
        /// <param name="ex">exception received</param>
        public delegate void PluginExceptionHandler(object sender, Exception ex);

        /// <summary>
        /// Gets or sets a value indicating whether vdaPolicy Enable or not.
        /// </summary>
        public bool VdcPolicyEnable { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether vdaPolicy Enable or not.
        /// </summary>
        public bool PreviousVdcPolicyEnable { get; private set; }

        /// <summary>
        /// Destructor for Monitor VDA plugin
        /// </summary>
        ~MonitorVdaPlugin()
        {
            // Finalizer path. It only does work when Dispose has not already run, because Dispose
            // suppresses finalization and DisposePlugin checks _disposed.
            this.DisposePlugin();
        }

        /// <summary>
        /// Call this to dispose the plugin
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed before cleanup, so the finalizer will not call
            // DisposePlugin a second time.
            GC.SuppressFinalize(this);
            this.DisposePlugin();
        }

        /// <summary>
        /// Delegate to handle in the VDA Plugin specific exceptions.
        /// </summary>
        /// <param name="sender">The exception generator.</param>
        /// <param name="ex">The exception thrown.</param>
        public void HandlePluginException(object sender, Exception ex)
        {
            // ServiceNotRunningException is ignored entirely: no restart, no stop, and no restart
            // attempt is used up.
            if (ex is ServiceNotRunningException)
            {
                return;
            }

            // This falls through to the check below. Because _stopReceived is now true, the stop
            // branch is always taken, and later Start calls become no-ops.
            if (ex is BadConfigurationException)
            {
                // If configuration is bad, we want to stop the plugin immediately
                _stopReceived = true;
            }

            // _canRestart starts at 3. The first three handled exceptions restart the plugin (3→2,
            // 2→1, 1→0), and the fourth one stops it.
            if (this._canRestart > 0 && !_stopReceived)
            {
                // We still accept a few restarts before giving up.
                PluginLog.TraceMsg("MonitorVdaPlugin attempting to restart ...");
                // The value is decremented atomically, but the > 0 check above is separate from
                // the decrement.
                this._canRestart = Interlocked.Decrement(ref this._canRestart);

                // We need to restart in a thread in order to receive the Stop event from the pluginholder.
                Thread restartThread = new Thread(this.RestartPlugin);
                restartThread.Start();
            }
            else
            {
                // We stop in a thread in order to receive the Stop event from the pluginholder.
                PluginLog.TraceMsg("MonitorVdaPlugin stopping ...");
                // The stop thread only disposes the pipeline. It does not set _stopReceived, so a
                // later Start call could still build a new pipeline.
                Thread stopThread = new Thread(this.Stop);
                stopThread.Start();
            }
        }

        /// <summary>
        /// Starts the Plugin.
        /// </summary>
        public void StartPlugin()
        {
            // These three lines reset the per-run state, so an instance can be started again after
            // a Dispose and a later Dispose will run its cleanup again.
            this._disposed = false;
            _stopReceived = false;
            this._canRestart = RESTART_ATTEMPTS;

            // Update the plugins exception handling structure.
            _exceptionHandler += this.HandlePluginException;

            // The plugin has its own config file beside its assembly rather than in the host
            // process's config. The same path is later passed to PipelineManager.Setup.
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
            configMap.ExeConfigFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), PluginConfigName);
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

            AppSettingsSection sect = (AppSettingsSection)config.GetSection("appSettings");
            // Each appSettings entry from the plugin file is copied over a copy of the process-wide
            // AppSettings, which are read-only. Keys that already exist there are overwritten. Later
            // reads such as IsSimulationMode depend on this copy.
            this._appSettings = new NameValueCollection(ConfigurationManager.AppSettings);
            // With an empty plugin section, _appSettings is simply a copy of the process-wide
            // settings.
            if (sect.Settings.Count != 0)
            {
                foreach (string key in sect.Settings.AllKeys)
                {
                    string value = sect.Settings[key].Value;
                    this._appSettings.Set(key, value);
                }
            }

            // Logging must be set up here, before the first PluginLog.TraceMsg below and before
            // Start, which logs throughout.
            PluginLog.Source = new LogSourceModule(PluginCdfModuleName, typeof(PluginTraceModule));
            Log.Init(typeof(PluginTraceModule), PluginCdfModuleName);

            PluginLog.TraceMsg("MonitorVdaPlugin create");
            // This clears any old pipeline reference so that Start's null check builds a fresh
            // pipeline.
            this._pipelineManager = null;

            Start();
        }

        /// <summary>
        /// Restart the plugin.
        /// </summary>
        private void RestartPlugin()
        {
            // Stop disposes the pipeline and sets it to null, which is what lets Start's null
            // check create a new one. This also disposes a pipeline left half set up when Setup or
            // Start threw.
            Stop();
            Start();
        }

        /// <summary>
        /// Start the plugin.
        /// </summary>
        private void Start()
        {
            // If a bad configuration has been reported, Start leaves the plugin without a pipeline
            // instead of retrying.
            if (!this._stopReceived)
            {
                try
                {
                    lock (_startStopRootObject)
                    {
                        // The null check makes Start a no-op when a pipeline already exists, so
                        // repeated calls do not build a second one.
                        if (this._pipelineManager == null)
                        {
                            // The field is assigned before Setup and Start, so if either throws,
                            // the half-built manager stays in the field for Stop to dispose.
                            this._pipelineManager = new Obrotro.Monitor.Pipeline.PipelineManager();
                            var configFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), PluginConfigName);
                            PluginLog.TraceMsg(configFile);
                            this._pipelineManager.Setup(configFile, "unity");
                            this._pipelineManager.Start();
                            PluginLog.TraceMsg("MonitorVdaPlugin started");
                            try
                            {
                                // This is an exact, case-sensitive string comparison. A missing
                                // key gives null, and a value such as "True" also fails to match,
                                // so data collection is initialized in both cases.
                                if(this._appSettings.Get("IsSimulationMode") != "true")
                                {
                                    // The order matters. The automation flag must be set before
                                    // OnConfigUpdate reads it, and the accessor settings must be
                                    // initialized before InitializePolicyEnable reads
                                    // VdcPolicyEnable. The final call performs the first
                                    // configuration build.
                                    GetAutomationValue();
                                    InitializeDataCollectionAccessors();
                                    OnPolicyToggle(null, null);
                                }
                            }
                            catch (Exception e)
                            {
                                // Failures in the data collection setup are only logged. The
                                // pipeline keeps running and HandlePluginException is not called.
                                PluginLog.TraceErr("Failed to Initialize Registry Watchers for Vda Data Collection" + e.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catch lies outside the lock, so the lock is already released when
                    // HandlePluginException starts a restart or stop thread that needs it.
                    PluginLog.TraceErr("MonitorVdaPlugin cannot be started, {0}", ex.Message);
                    this.HandlePluginException(this, ex);
                }
            }
        }

        /// <summary>
        /// Stop the plugin.
        /// </summary>
        private void Stop()
        {
            // This takes the same static lock as Start, so disposal never overlaps the creation or
            // setup of a pipeline.
            lock ( _startStopRootObject)
            {
                PluginLog.TraceMsg("Stop plugin received");
                if (this._pipelineManager != null)
                {
                    try
                    {
                        PluginLog.TraceMsg("Disposing pipeline");
                        // Only InvalidOperationException is absorbed here. Any other exception
                        // leaves Stop before the field is cleared.
                        this._pipelineManager.Dispose();
                    }
                    catch (InvalidOperationException ex)
                    {
                        PluginLog.TraceErr("Unexpected Condition found while disposing the PipelineManager. Message: {0}", ex.ToString());
                    }
                    // Clearing the field makes a repeated Stop a no-op and lets a later Start
                    // create a new pipeline.
                    this._pipelineManager = null;
                }
            }
        }

        /// <summary>
        /// Called when disposing MonitorVdaPlugin (through destructor or direct call).
        /// </summary>
        private void DisposePlugin()
        {
            // This guard makes repeated Dispose calls harmless. StartPlugin resets it to false.
            if (!this._disposed)
            {
                this._disposed = true;

                this.Stop();
                // _exceptionHandler is a static delegate, so unsubscribing here drops the static
                // reference to this instance that StartPlugin added.
                _exceptionHandler -= this.HandlePluginException;

                PluginLog.TraceMsg("MonitorVdaPlugin terminated");
            }
        }

        /// <summary>
        /// Gets the automation configuration values
        /// </summary>
        private void GetAutomationValue()
        {
            // The native registry view of the OS is chosen, so on a 64-bit OS the key is read from
            // the 64-bit view whatever the process bitness.
            var architecture = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            RegistryHive hive = RegistryHive.LocalMachine;
            var pathKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, architecture);
            RegistryKey configKey = null;

            try
            {                
                if (pathKey == null)
                {
                    PluginLog.TraceErr("GetAutomationValue : failed to open base Path key {0}", hive);
                    return;
                }

                configKey = pathKey.OpenSubKey(AUTOMATION_VDA_CONFIG_VERSION_REGISTRY_PATH);
                // If the key is missing, isAutomationRunning keeps its previous value, which is
                // false unless an earlier call set it.
                if (configKey == null)
                {
                    PluginLog.TraceErr("GetAutomationValue : failed to open Config Path key {0}", AUTOMATION_VDA_CONFIG_VERSION_REGISTRY_PATH);
                    return;
                }

                // The value is converted to an integer and then to a bool. For example, 1 or 2
                // gives true, 0 gives false, and a missing value (null) converts to 0 and so gives
                // false. Text that is not a number throws and is logged below.
                isAutomationRunning = Convert.ToBoolean(Convert.ToInt32(configKey.GetValue("IsAutomation")));
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("GetAutomationValue Error occurred in reading Registry {0}", ex.Message);
            }
            finally
            {
                // The keys are closed in finally, so they are released on the early returns and on
                // errors too.
                if (configKey != null) configKey.Close();
                if (pathKey != null) pathKey.Close();
            }
        }

        /// <summary>
        /// Sets up Data Collection Configuration accessors
        /// </summary>
        private void InitializeDataCollectionAccessors()
        {
            PluginLog.TraceMsg("Initializing the data collection accessor");
            
            VdaDataCollectorAccessors settings = null;
            // Initialize must run before Settings is read on the next line.
            VdaDataCollectorAccessors.Initialize();
            settings = VdaDataCollectorAccessors.Settings;
            PluginLog.TraceMsg("VdcFeatureToggle : {0}, ConfigVersion : {1}, ConfigDataSize : {2} ",
                settings.VdcPolicyEnable, settings.ConfigVersion, settings.ConfigDataSize);
            // From here on, setting changes reach ChangedEventHandler, which either compares
            // versions or redoes the policy toggle.
            settings.PropertyChanged += this.ChangedEventHandler;
        }

        /// <summary>
        /// Initializes the <see cref="RegistryWatcher"/> for monitoring the Policysettings for enabling VDA.
        /// </summary>
        private void InitializeRegistryWatcherForPolicyEnable()
        {
            // Check for key existence for both platforms.
            bool registry32Exists = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, VDA_POLICY_PATH);

            bool registry64Exists = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, VDA_POLICY_PATH);

            PluginLog.TraceMsg("MonitorVdaPlugin InitializeRegistryWatcherForPolicyEnable registry32Exists = {0}, registry64Exists = {1}", registry32Exists, registry64Exists);
            //If either registry keys exists, initialize the watcher
            if (registry32Exists || registry64Exists)
            {
                try
                {
                    //Below state is to be used based on the platform architecture
                    RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                    this.vdaPolicyEnableRegistryWatcher = new RegistryWatcher(PluginLog.Instance, registryView, RegistryHive.LocalMachine, VDA_POLICY_PATH);
                    PluginLog.TraceMsg("Registry watcher initialized for {0} ", VDA_POLICY_PATH);
                    this.vdaPolicyEnableRegistryWatcher.RegistrySubtreeChanged += OnPolicyToggle;
                    this.vdaPolicyEnableRegistryWatcher.BeginWatching();
                }
                catch (Exception ex)
                {
                    PluginLog.TraceErr("InitializeRegistryWatcherForPolicyEnable Error occured in watching Registry {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Executes on getting a change notification on the policy enable settings.
        /// </summary>
        /// <param name="sender">Represents the event source.</param>
        /// <param name="args">Inheritable argument class that can be utilized to pass the data</param>
        private void OnPolicyToggle(Object sender, EventArgs args)
        {
            // This is used at startup and for "VdcPolicyEnable" changes, and callers pass null for
            // both arguments. It always rebuilds the configuration, even if the policy value did
            // not change.
            PluginLog.TraceEntryExit("OnPolicyToggle called");
            this.InitializePolicyEnable();
            PluginLog.TraceMsg("OnPolicyToggle Feature toggle = {0}", VdcPolicyEnable);
            this.OnConfigUpdate(null, null);
        }

        /// <summary>
        /// Initializes, whether the particular registry enable settings exist or not.
        /// </summary>
        private void InitializePolicyEnable()
        {
            PluginLog.TraceMsg("InitializePolicyEnable called");
            try
            {
                // There is no catch here, so a failure reading Settings propagates to the caller
                // after the exit message is logged.
                VdcPolicyEnable = VdaDataCollectorAccessors.Settings.VdcPolicyEnable;
                PluginLog.TraceMsg("VdcPolicyEnable has got '{0}' value", VdcPolicyEnable);
            }
            finally
            {
                PluginLog.TraceMsg("InitializePolicyEnable exited");
            }
        }

        /// <summary>
        /// Registry change notification handler for Policy settings.
        /// </summary>        
        internal void ChangedEventHandler(Object sender, PropertyChangedEventArgs changedProperty)
        {
            PluginLog.TraceMsg("Changed Event Handler Called");
            try {
                // The property names are matched exactly and are case-sensitive. Any other name is
                // only logged and triggers no rebuild.
                switch (changedProperty.PropertyName)
                {
                    case "ConfigVersion":
                        PluginLog.TraceMsg("New ConfigVersion has been received.");
                        this.RestartVdaDataCollectionEngine();
                        break;

                    case "VdcPolicyEnable":
                        PluginLog.TraceMsg("Policy Enable value has been toggled.");
                        // A policy change goes through the full toggle path, which rebuilds
                        // whatever the version is.
                        this.OnPolicyToggle(null, null);
                        break;

                    default:
                        PluginLog.TraceMsg(string.Format(CultureInfo.InvariantCulture, "Update on VDC settings received from DDC : {0}", changedProperty.PropertyName));
                        break;
                }
            } finally {
                // There is no catch, so exceptions from the rebuild paths propagate to whoever
                // raised PropertyChanged.
                PluginLog.TraceMsg("Changed Event Handler Exiting");
            } 
        }

        /// <summary>
        /// Restarts VDA data collection engine if new configuration is detected.
        /// </summary>
        private void RestartVdaDataCollectionEngine()
        {
            PluginLog.TraceMsg("RestartVdaDataCollectionEngine called");
            try {
                var newVersionRead = VdaDataCollectorAccessors.Settings.ConfigVersion;
                // A null or empty ConfigVersion takes the else branch, which only logs and skips
                // the rebuild.
                if (!string.IsNullOrEmpty(newVersionRead))
                {
                    PluginLog.TraceMsg("ConfigVersion has got value {0}", newVersionRead);
                    // A rebuild happens only when a current version already exists and differs
                    // from the new one, ignoring case. For example, "v3" against "V3" does
                    // nothing, and if the current version is still empty, no rebuild happens here.
                    if (!string.IsNullOrEmpty(newVersionRead)
                        && !string.IsNullOrEmpty(VdaDataCollectionConfig.configversion)
                        && !newVersionRead.Equals(VdaDataCollectionConfig.configversion, StringComparison.OrdinalIgnoreCase))
                    {
                        PluginLog.TraceMsg("Got a new version, restarting the data collection engine.");
                        this.OnConfigUpdate(null, null);
                    }
                }
                else
                {
                    PluginLog.TraceMsg("Couldn't read the ConfigVersion, not restarting the data collection engine. ");
                }
            } finally {
                PluginLog.TraceMsg("RestartVdaDataCollectionEngine exited");
            }
        }

        /// <summary>
        /// This rebuilds the whole data collection configuration from the parser. When the policy
        /// is off, it passes an empty ParsedConfigData with enable set to false.
        /// </summary>
        private void OnConfigUpdate(Object sender, EventArgs args)
        {
            PluginLog.TraceEntryExit("OnConfigUpdate");
            int maxThread = (int)Math.Ceiling((double)1 / 3);
            int configDataSize = 0;
            int payloadChunkSizeKB = 0;
            int staticDataBatchSize = 0;
            Dictionary<int, List<ConfigData>> timerConfigDataDictionary = new Dictionary<int, List<ConfigData>>();
            List<ConfigData> eventConfigData = new List<ConfigData>();
            VdaConfigParserUtils vdaParserUtils = new VdaConfigParserUtils();

            try
            {
                if (VdaDataCollectionConfig.IsInitialized)
                {
                    PluginLog.TraceMsg("Re-initializing VdaDataCollection engine, either because of version change or policy enable toggled");
                }
                if (configDataInfoDictionary != null)
                {
                    // The shared dictionary is emptied first, so with the policy disabled it stays
                    // empty after this update.
                    configDataInfoDictionary.Clear();
                }
                PluginLog.TraceMsg("OnConfigUpdate VdcPolicyEnable = {0}  ", VdcPolicyEnable);
                ParsedConfigData configData = new ParsedConfigData();
                HashSet<int> pushIntervals = new HashSet<int>();

                // With the policy disabled, parsing and the DataAggregator and queue updates are
                // all skipped, but VdaDataCollectionConfig.Initialize below still runs.
                if (VdcPolicyEnable)
                {
                    // The out parameters overwrite all four defaults above.
                    vdaParserUtils.GetVdaDataCollectionParameter(out maxThread, out configDataSize, out payloadChunkSizeKB, out staticDataBatchSize, isAutomationRunning);
                    PluginLog.TraceMsg("OnConfigUpdate maxThread = {0}  configDataSize = {1}  payloadChunkSizeKB = {2}  staticDataBatchSize = {3}", maxThread, configDataSize, payloadChunkSizeKB, staticDataBatchSize);

                    configDataInfoDictionary = vdaParserUtils.GetVdaConfigDataDictionary(configDataSize, isAutomationRunning);

                    // A null result is replaced by an empty dictionary, because the Count in the
                    // log line and DataAggregator.UpdateConfig below both use it.
                    if (configDataInfoDictionary == null || configDataInfoDictionary.Count == 0)
                    {
                        PluginLog.TraceErr("OnConfigUpdate: No Config values found in the registry");
                        if(configDataInfoDictionary == null)
                        {
                            configDataInfoDictionary = new Dictionary<int, ConfigData>();
                        }
                    }
                    else
                    {
                        // Timer entries are grouped by CollectionInterval, and every other type
                        // goes to the event list. For example, timer entries with intervals 60, 60
                        // and 300 become {60: [a, b], 300: [c]}.
                        foreach (KeyValuePair<int, ConfigData> configInfo in configDataInfoDictionary)
                        {
                            if (configInfo.Value.Type == Operationtype.Timer)
                            {
                                if (timerConfigDataDictionary.ContainsKey(configInfo.Value.CollectionInterval))
                                {
                                    timerConfigDataDictionary[configInfo.Value.CollectionInterval].Add(configInfo.Value);
                                }
                                else
                                {
                                    List<ConfigData> configList = new List<ConfigData>();
                                    timerConfigDataDictionary.Add(configInfo.Value.CollectionInterval, configList);
                                    timerConfigDataDictionary[configInfo.Value.CollectionInterval].Add(configInfo.Value);
                                }
                            }
                            else
                            {
                                eventConfigData.Add(configInfo.Value);
                            }
                        }

                        foreach (ConfigData configEntry in configDataInfoDictionary.Values)
                        {
                            PluginLog.TraceMsg("Adding push interval: {0}", configEntry.PushInterval);
                            if (!pushIntervals.Contains(configEntry.PushInterval))
                            {
                                pushIntervals.Add(configEntry.PushInterval);
                            }
                        }
                    }
                    PluginLog.TraceMsg("OnConfigUpdate timerConfigDataDictionary = {0} , configDataInfoDictionary = {1}", timerConfigDataDictionary.Count, configDataInfoDictionary.Count);

                    // The aggregator receives the full parsed dictionary, or an empty one when
                    // nothing was found.
                    DataAggregator.Instance.UpdateConfig(configDataInfoDictionary);
                    List<int> pushIntervalsList = pushIntervals.ToList();

                    PluginLog.TraceMsg("OnConfigUpdate PushIntervalCount: {0}", pushIntervalsList.Count());
                    DataCollectionResult.Instance.InitializeQueues(pushIntervalsList);

                    // In automation runs, the parsed, event and timer results are written as
                    // indented JSON to the temp directory, replacing the files from the previous
                    // update.
                    if (isAutomationRunning)
                    {
                        PluginLog.TraceMsg("Logging in " + Path.GetTempPath() + "\\VdaParsedResult.json");
                        File.WriteAllText(Path.GetTempPath() + "VdaParsedResult.json", JsonConvert.SerializeObject(configDataInfoDictionary, Formatting.Indented));
                        File.WriteAllText(Path.GetTempPath() + "VdaEventConfigResult.json", JsonConvert.SerializeObject(eventConfigData, Formatting.Indented));
                        File.WriteAllText(Path.GetTempPath() + "VdaTimerConfigResult.json", JsonConvert.SerializeObject(timerConfigDataDictionary, Formatting.Indented));
                    }

                    string configVersion = vdaParserUtils.GetConfigVersion(isAutomationRunning);
                    // PushIntervals gets its own list built from the set, separate from the list
                    // passed to InitializeQueues.
                    configData = new ParsedConfigData
                    {
                        EventConfigData = eventConfigData,
                        TimerConfigData = timerConfigDataDictionary,
                        MaxThreads = maxThread,
                        StaticDataBatchSize = staticDataBatchSize,
                        PayloadChunkSizeKB = payloadChunkSizeKB,
                        PushIntervals = pushIntervals.ToList<int>(),
                        ConfigVersion = configVersion,
                    };
                }

                // This is reached in both policy states. An exception anywhere above skips it,
                // after the shared dictionary may already have been cleared or replaced.
                VdaDataCollectionConfig.Initialize(configData, VdcPolicyEnable, isAutomationRunning);
            }
            catch (Exception ex)
            {
                // Every failure during the rebuild is only logged and does not reach
                // HandlePluginException.
                PluginLog.TraceErr("OnConfigUpdate Error occurred in reading Registry {0}", ex.Message);
            }
        }
    }
}
