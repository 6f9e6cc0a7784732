/*
 * Collects application error and fault events from the Windows event log through WMI, batches them
 * and sends them down the monitoring pipeline; in simulation mode it generates random sample
 * failures instead. The constructor loads the provider and payload sections from the plugin's
 * config file. StartDataMonitor then builds two WMI event watchers that both feed
 * ReadLogEventData, which filters events by exclusion list and tracking level and puts them in an
 * error queue or a warning queue. A process timer drains both queues into processedFailures under
 * syncObject, and a push timer takes and clears that list through FailurePayload and sends it with
 * Push. The watchers run only while IsFeatureEnabled is true, and a registry watcher on the agent
 * key keeps that flag in step with the feature toggle value.
 */
#region
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.Registry;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Obrotro.RalveVan;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;

#endregion

namespace Obrotro.Monitor.VdaPlugin
{
    public class ApplicationLaunchFailuresDataProvider : Provider, IDisposable
    {
        /// <summary>
        /// Signature for ToggleFeature; the only subscriber is OnFeatureStateChanged, added during
        /// initialization.
        /// </summary>
        private delegate void ToggleFeatureHandler();

        /// <summary>
        /// Used in every log line and as the source name on each container sent by Push.
        /// </summary>
        private const string PROVIDERNAME = "ApplicationLaunchFailuresDataProvider";
        private const string PROVIDERCONFIGSECTION = "ApplicationLaunchFailuresConfigSection";
        private const string PAYLOADCONFIGSECTION = "PayloadConfigSection";
        /// <summary>
        /// Key whose subtree the registry watcher observes; if this key is readable in neither
        /// registry view, no registry watcher is set up at all.
        /// </summary>
        private const string VDA_REGISTRY = @"SOFTWARE\Obrotro\VirtualDesktopAgent";
        /// <summary>
        /// Subkey under the watched key that holds the ApplicationLaunchFailureTracking value read
        /// by OnFeatureToggle; because it sits inside VDA_REGISTRY, changes to it raise the
        /// watcher's subtree event.
        /// </summary>
        private const string FEATURE_TOGGLE_REGISTRY = @"SOFTWARE\Obrotro\VirtualDesktopAgent\FeatureToggle";

        private Configuration providerConfig;

        private ApplicationLaunchFailuresConfigSection configSection;

        private PayloadConfigSection payloadConfigSection;

        private Registry.RegistryWatcher ralveVanKeyRegistryWatcher;

        /// <summary>
        /// Starts false, so the watchers created in StartDataMonitor stay stopped until the first
        /// OnFeatureToggle sets it true.
        /// </summary>
        private bool isFeatureEnabled = false;

        private event ToggleFeatureHandler ToggleFeature;

        public bool IsFeatureEnabled
        {
            get { return isFeatureEnabled; }
            // The event fires only on an actual change, so assigning the same value twice does not
            // restart or stop the watchers again. Example: false to true runs
            // OnFeatureStateChanged once; a later true to true does nothing.
            set
            {
                if(isFeatureEnabled != value)
                {
                    isFeatureEnabled = value;
                    if(ToggleFeature != null)
                    {
                        ToggleFeature();
                    }
                }
            }
        }

        /// <summary>
        /// Filled by WMI event callbacks and drained by the process timer; ConcurrentQueue lets
        /// both threads use it without the lock. It is replaced with a new empty queue on disable
        /// and set to null on stop.
        /// </summary>
        private ConcurrentQueue<ApplicationFaultEtwTrace> errorLogFailureData;

        /// <summary>
        /// Counterpart of the error queue for events at the Fault level, filled and drained the
        /// same way.
        /// </summary>
        private ConcurrentQueue<ApplicationFaultEtwTrace> warningLogFailureData;

        private ManagementEventWatcher errorLogWatcher;

        private ManagementEventWatcher warningLogWatcher;

        private Timer processAppDataTimer;

        private Timer pushAppDataTimer;

        /// <summary>
        /// Converted failures waiting for the next push. The process timer adds to it, or the push
        /// tick does in simulation mode, and FailurePayload reads and clears it.
        /// </summary>
        private List<FailureData> processedFailures;

        /// <summary>
        /// Guards processedFailures between the process timer adding entries and FailurePayload
        /// copying and clearing them.
        /// </summary>
        private object syncObject;

        protected bool isSimulationMode;

        private Random rnd;

        /// <summary>
        /// Name and path pair used only to build simulated failures.
        /// </summary>
        private struct AppData
        {
            public string Name { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// Read from the agent settings on each access, so a changed setting applies to the next
        /// event without a restart. Values 2, 3 and 4 select warnings, errors or both, as the two
        /// collection properties below decode.
        /// </summary>
        private int ApplicationFailureTrackingLevel
        {
            get
            {
                return Obrotro.RalveVan.VirtualDesktopAgentAccessors.Settings.EnableAppFailureMonitoring;
            }
        }

        private List<string> AppFailureExclusionList
        {
            get
            {
                // Splits the comma-separated setting and trims each entry: "notepad.exe, calc.exe"
                // gives ["notepad.exe", "calc.exe"]. ReadLogEventData matches with List.Contains,
                // so names must match exactly, including case. The list is rebuilt on every call.
                return Obrotro.RalveVan.VirtualDesktopAgentAccessors.Settings.AppFailureExclusionList.Split(',').ToList<string>().Select(n => n.Trim()).ToList();
            }
        }

        private bool EnableWorkstationVDAFaultMonitoring
        {
            get
            {
                return Obrotro.RalveVan.VirtualDesktopAgentAccessors.Settings.EnableWorkstationVDAFaultMonitoring;
            }
        }

        /// <summary>
        /// Errors are collected on a server OS, or on a workstation when the workstation flag is
        /// set, and only at tracking level 3 or 4. Example: a workstation with the flag off
        /// collects nothing at any level, and a server at level 2 collects no errors.
        /// </summary>
        private bool ErrorCollectionEnabled
        {
            get
            {
                return (NativeMethods.IsOS(NativeMethods.OS_ANYSERVER) || EnableWorkstationVDAFaultMonitoring) &&
                       (ApplicationFailureTrackingLevel == 3 || ApplicationFailureTrackingLevel == 4);
            }
        }

        /// <summary>
        /// Same host rule as for errors, but for levels 2 or 4. Level 4 is the only value that
        /// enables both, and values outside 2 to 4 enable neither.
        /// </summary>
        private bool WarningCollectionEnabled
        {
            get
            {
                return (NativeMethods.IsOS(NativeMethods.OS_ANYSERVER) || EnableWorkstationVDAFaultMonitoring) &&
                       (ApplicationFailureTrackingLevel == 2 || ApplicationFailureTrackingLevel == 4);
            }
        }

        public ApplicationLaunchFailuresDataProvider() : base()
        {
            InitializeApplicationLaunchFailuresDataProvider();
        }

        /// <summary>
        /// Loads configuration only; the watchers and timers are not created until
        /// StartDataMonitor.
        /// </summary>
        private void  InitializeApplicationLaunchFailuresDataProvider()
        { 
            syncObject = new object();
            rnd = new Random();
            processedFailures = new List<FailureData>();
            ExeConfigurationFileMap exeConfigurationFileMap = new ExeConfigurationFileMap();
           
            // The config file is looked up in the directory of this plugin's assembly, not next to
            // the host executable.
            exeConfigurationFileMap.ExeConfigFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), MonitorVdaPlugin.PluginConfigName);
            providerConfig = ConfigurationManager.OpenMappedExeConfiguration(exeConfigurationFileMap, ConfigurationUserLevel.None);

            // Get the specified section from the custom configuration file.
            this.configSection = (ApplicationLaunchFailuresConfigSection)providerConfig.GetSection(PROVIDERCONFIGSECTION);

            // GetSection returns null for an absent section; the payload section is first used in
            // Push.
            this.payloadConfigSection = (PayloadConfigSection)providerConfig.GetSection(PAYLOADCONFIGSECTION);

            // If the provider section is missing, configSection is null and this line throws, so
            // construction fails. Any simulation mode other than Off replaces real event
            // collection with generated data.
            this.isSimulationMode = (this.configSection.SimulationMode != SimModes.Off);

            // Subscribed before any watcher exists; OnFeatureStateChanged copes with null watchers
            // because StartWatcher and StopWatcher skip them.
            ToggleFeature += OnFeatureStateChanged;

            PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "{0} load configuration successful", PROVIDERNAME);
        }

        /// <summary>
        /// Failures are logged and swallowed, so a watcher that cannot start does not keep the
        /// other one from starting.
        /// </summary>
        void StartWatcher(ManagementEventWatcher watcher, string watcherName)
        {
            if (watcher != null)
            {
                try
                {
                    watcher.Start();
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "{0} : Failed to start {1} with exception {2}", PROVIDERNAME, watcherName, ex.Message);
                }
            }
        }

        void StopWatcher(ManagementEventWatcher watcher, string watcherName)
        {
            if (watcher != null)
            {
                try
                {
                    watcher.Stop();
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "{0} : Failed to stop {1} with exception {2}", PROVIDERNAME, watcherName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Called through the ToggleFeature event each time IsFeatureEnabled flips.
        /// </summary>
        void OnFeatureStateChanged()
        {
            if (IsFeatureEnabled)
            {
                StartWatcher(errorLogWatcher, "ErrorLogWatcher");
                StartWatcher(warningLogWatcher, "WarningLogWatcher");
            }
            else
            {
                // Disabling swaps in fresh empty queues, so events caught but not yet processed
                // are dropped; failures already moved into processedFailures are still pushed.
                errorLogFailureData = new ConcurrentQueue<ApplicationFaultEtwTrace>();
                warningLogFailureData = new ConcurrentQueue<ApplicationFaultEtwTrace>();

                StopWatcher(errorLogWatcher, "ErrorLogWatcher");
                StopWatcher(warningLogWatcher, "WarningLogWatcher");
            }
        }

        /// <summary>
        /// Every timer here uses a due time of 0, so the first tick runs at once, and a period of
        /// the configured seconds times 1000. Example: an AppFailuresPushInterval of 60 pushes
        /// every 60000 ms.
        /// </summary>
        public override void StartDataMonitor()
        {
            if (isSimulationMode)
            {
                // In simulation mode no WMI watchers or process timer exist; each push tick adds
                // one random failure and sends everything pending.
                pushAppDataTimer = new Timer(
                    state =>
                    {
                        try
                        {
                            processedFailures.AddRange(GenerateApplicationFailure());
                            Push(FailurePayload);
                            PluginLog.TraceMsg("ApplicationLaunchFailures pushing fault/error data simulation mode on");
                        }
                        catch (Exception ex)
                        {
                            PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "{0} : push tick failed with exception {1}", PROVIDERNAME, ex.Message);
                        }
                    },
                    null,
                    0,
                    configSection.AppFailuresPushInterval * 1000);
            }
            else
            {
                // The queues are created before the watchers so the callbacks have somewhere to
                // enqueue.
                errorLogFailureData = new ConcurrentQueue<ApplicationFaultEtwTrace>();
                warningLogFailureData = new ConcurrentQueue<ApplicationFaultEtwTrace>();
                // If the watcher constructor throws, the field keeps this null, and StartWatcher
                // and StopWatcher then skip it.
                errorLogWatcher = null;
                try
                {
                    errorLogWatcher = new ManagementEventWatcher();
                    // The WQL text comes from config; ReadLogEventData expects events whose
                    // TargetInstance has InsertionStrings, Message, TimeGenerated and EventType.
                    errorLogWatcher.Query = new WqlEventQuery(this.configSection.WQLEtwTraceErrorQuery);
                    // Both watchers share this handler, which chooses error or warning from the
                    // event's own type rather than from which watcher raised it.
                    errorLogWatcher.EventArrived += new EventArrivedEventHandler(ReadLogEventData);
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg(
                        FmaLog.SeverityLevel.Info,
                        "{0} : Failed to initialize Win32_NTLog ManagementEventWatcher with exception {1}",
                        PROVIDERNAME,
                        ex.Message
                        );
                }

                warningLogWatcher = null;
                try
                {
                    warningLogWatcher = new ManagementEventWatcher();
                    warningLogWatcher.Query = new WqlEventQuery(this.configSection.WQLEtwTraceWarningQuery);
                    warningLogWatcher.EventArrived += new EventArrivedEventHandler(ReadLogEventData);
                }
                catch (Exception ex)
                {
                    PluginLog.TraceMsg(
                        FmaLog.SeverityLevel.Info,
                        "{0} : Failed to initialize Win32_NTLog ManagementEventWatcher with exception {1}",
                        PROVIDERNAME,
                        ex.Message
                        );
                }

                // The watchers start when IsFeatureEnabled changes to true: OnFeatureToggle reads
                // the switch once when the registry watcher is set up, and again after each
                // registry change under the agent key.
                InitializeRegistryWatcher();

                // Moves queued events into processedFailures; on each tick the errors are drained
                // before the warnings.
                processAppDataTimer = new Timer(
                    state =>
                    {
                        try
                        {
                            ProcessApplicationErrors();
                            ProcessApplicationWarnings();
                        }
                        catch (Exception ex)
                        {
                            PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "{0} : process tick failed with exception {1}", PROVIDERNAME, ex.Message);
                        }
                    },
                    null,
                    0,
                    configSection.AppFailureProcessInterval * 1000);

                // Pushes whatever has been processed; with nothing pending, FailurePayload returns
                // null and Push returns without sending.
                pushAppDataTimer = new Timer(
                    state =>
                    {
                        try
                        {
                            Push(FailurePayload);
                        }
                        catch (Exception ex)
                        {
                            PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "{0} : push tick failed with exception {1}", PROVIDERNAME, ex.Message);
                        }
                    },
                    null,
                    0,
                    configSection.AppFailuresPushInterval * 1000);
            }
            PluginLog.TraceMsg("{0} start data monitor", PROVIDERNAME);
        }

        /// <summary>
        /// The queues are cleared before the timers and watchers are disposed. A tick or event that
        /// is already running at that moment may still run against null collections; it catches
        /// and logs the failure.
        /// </summary>
        public override void StopDataMonitor()
        {
            errorLogFailureData = null;
            warningLogFailureData = null;
            DisposeTimer(processAppDataTimer);
            DisposeTimer(pushAppDataTimer);
            DisposeManagementEventWatcher(warningLogWatcher);
            DisposeManagementEventWatcher(errorLogWatcher);
            processedFailures = null;
            PluginLog.TraceMsg("{0} stop data monitor", PROVIDERNAME);
        }

        /// <summary>
        /// Builds the registry watcher that drives IsFeatureEnabled. If the agent key is readable
        /// in neither view, no watcher is created, OnFeatureToggle never runs, and the event
        /// watchers stay stopped.
        /// </summary>
        private void InitializeRegistryWatcher()
        {
            try
            {
                // An InvalidOperationException from this setup is ignored so the registry check
                // below still runs.
                RalveVan.VirtualDesktopAgentAccessors.Initialize();
            }
            catch (InvalidOperationException)
            { }
            bool isRegistry32BitAccessible =
                RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, VDA_REGISTRY);

            bool isRegistry64BitAccessible =
                RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, VDA_REGISTRY);

            if (isRegistry32BitAccessible || isRegistry64BitAccessible)
            {
                PluginLog.TraceMsg(
                    FmaLog.SeverityLevel.Info,
                "A feature Toggle key exists 32: {0}, 64: {1}", isRegistry32BitAccessible, isRegistry64BitAccessible
                );

                try
                {
                    // The check above accepts either view, but the watcher uses the view that
                    // matches the OS bitness.
                    var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

                    ralveVanKeyRegistryWatcher = new RegistryWatcher(PluginLog.Instance, view, RegistryHive.LocalMachine, VDA_REGISTRY);
                    PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "Registry watcher initialized for {0} ", VDA_REGISTRY);
                    // Subscribed before BeginWatching, so changes reported as soon as watching
                    // begins reach the handler.
                    ralveVanKeyRegistryWatcher.RegistrySubtreeChanged += OnFeatureToggle;                    
                    ralveVanKeyRegistryWatcher.BeginWatching();

                    // Read the current switch value once so an already enabled feature is active
                    // without waiting for a registry change.
                    OnFeatureToggle(this, EventArgs.Empty);
                }
                catch (Exception exception)
                {
                    PluginLog.TraceErr("Error occured in watching Registry {0}", exception.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the registry watcher's callback and once at setup. The feature defaults to
        /// enabled: it stays true when the toggle subkey is missing, when the value is absent, or
        /// when reading fails after the default is set.
        /// </summary>
        private void OnFeatureToggle(object sender, EventArgs args)
        {
            const bool DEFAULT_FEATURE_STATE = true;

            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            var hive = RegistryHive.LocalMachine;

            // Assigned before the read so the missing-key path and the exception path both leave
            // the feature on.
            IsFeatureEnabled = DEFAULT_FEATURE_STATE; 
 
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    using (var subKey = baseKey.OpenSubKey(FEATURE_TOGGLE_REGISTRY))
                    {
                        if (subKey != null)
                        {
                            // Convert.ToBoolean turns a DWORD of 0 into false and any other number
                            // into true, and it parses "True" or "False" strings. Any other string
                            // throws FormatException, which is caught below with the feature left
                            // at the default.
                            IsFeatureEnabled = Convert.ToBoolean(subKey.GetValue("ApplicationLaunchFailureTracking", true));

                            PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "Application Launch Failure Tracking feature enabled: {0}",
                                IsFeatureEnabled);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                PluginLog.TraceErr("Error occurred in reading Registry {0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs on a WMI thread for each event from either watcher. Any parse failure, such as
        /// missing insertion strings, an unparsable version or a non-numeric EventType, is caught,
        /// and the event is dropped with a log line.
        /// </summary>
        public void ReadLogEventData(object sender, EventArrivedEventArgs eventArgs)
        {
            try
            {
                ManagementBaseObject eventPropertyValue = (ManagementBaseObject)eventArgs.NewEvent.GetPropertyValue("TargetInstance");
                string[] insertionStrings = (string[])eventPropertyValue.GetPropertyValue("InsertionStrings");
                ApplicationFaultEtwTrace applicationFaultEtwTrace = new ApplicationFaultEtwTrace();
                // Insertion strings are read by position: 0 is the application name, 1 its version
                // and 10 its path. Fewer than 11 strings throws IndexOutOfRangeException, and new
                // Version throws on text without at least major.minor, such as "1"; either way the
                // event is dropped.
                applicationFaultEtwTrace.ApplicationVersion = new Version(insertionStrings[1]);
                applicationFaultEtwTrace.ApplicationName = insertionStrings[0];
                applicationFaultEtwTrace.ApplicationPath = insertionStrings[10];
                applicationFaultEtwTrace.EventLoggedTime = WmiDataProvider.TryParseDmtfToUtc(eventPropertyValue, "TimeGenerated", PROVIDERNAME);
                applicationFaultEtwTrace.EventDescription = eventPropertyValue.GetPropertyValue("Message")?.ToString();
                applicationFaultEtwTrace.FaultLevel = int.Parse(eventPropertyValue.GetPropertyValue("EventType").ToString());
                // Excluded applications are dropped silently, without the discard log line below.
                if (!AppFailureExclusionList.Contains(applicationFaultEtwTrace.ApplicationName))
                {
                    // Error events need ErrorCollectionEnabled and Fault events need
                    // WarningCollectionEnabled, and both are re-evaluated for each event. Example:
                    // at tracking level 3 a Fault event falls through to the discard branch.
                    if (applicationFaultEtwTrace.FaultLevel == (int)EventType.Error && ErrorCollectionEnabled)
                    {
                        errorLogFailureData.Enqueue(applicationFaultEtwTrace);
                        PluginLog.TraceMsg("{0} : Added LogData with ApplicationName : {1}", PROVIDERNAME, applicationFaultEtwTrace.ApplicationName);
                    }
                    else if (applicationFaultEtwTrace.FaultLevel == (int)EventType.Fault && WarningCollectionEnabled)
                    {
                        warningLogFailureData.Enqueue(applicationFaultEtwTrace);
                        PluginLog.TraceMsg("{0} : Added LogData with ApplicationName : {1}", PROVIDERNAME, applicationFaultEtwTrace.ApplicationName);
                    }
                    else
                    {
                        PluginLog.TraceMsg("{0} : Discarded failure data with ApplicationName {1} having fault level {2}, ErrorCollectionEnabled : {3} and WarningCollectionEnabled : {4}",
                            PROVIDERNAME, applicationFaultEtwTrace.ApplicationName, applicationFaultEtwTrace.FaultLevel, ErrorCollectionEnabled, WarningCollectionEnabled);
                    }
                }
            }
            catch (Exception exception)
            {
                PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "{0} : failed to read log Event data with exception : {1}", PROVIDERNAME, exception.Message);
            }
        }

        /// <summary>
        /// Wraps one payload in a new container for this provider's pipeline and sends it; the
        /// configured flags decide only whether it is marked urgent.
        /// </summary>
        public void Push(VdaEventPayload data)
        {
            if (data ==null)
            {
                return;
            }
            var vdaDataContainer = new VdaDataContainer(PipelineName, PROVIDERNAME) { Payloads = new List<VdaEventPayload>() };

            var flags = (VdaEventPayload.PayloadFlags)payloadConfigSection.ApplicationLaunchFailures;

            // Tests only the Urgent bit of the configured value. Example: a value of Urgent
            // combined with any other flag still gives true.
            data.Urgent = (flags & VdaEventPayload.PayloadFlags.Urgent) == VdaEventPayload.PayloadFlags.Urgent;

            PluginLog.TraceMsg(FmaLog.SeverityLevel.Info, "{0}: {1} data put on the pipeline", PROVIDERNAME, data.GetType().ToString());

            vdaDataContainer.Payloads.Add(data);
            this.SendData(vdaDataContainer);
        }

        /// <summary>
        /// Reading this property drains processedFailures: it returns a copy of the pending list
        /// and clears the original under syncObject, so each failure is sent at most once. It
        /// returns null when nothing is pending, which Push treats as nothing to send.
        /// </summary>
        public VdaEventPayload FailurePayload
        {
            get
            {
                if (processedFailures.Count == 0) return null;
                lock (syncObject)
                {
                    var applicationLaunchFailuresData = new ApplicationLaunchFailureData
                    {
                        FailuresData = new List<FailureData>(processedFailures)
                    };
                    processedFailures.Clear();
                    return applicationLaunchFailuresData;
                }
            }
        }

        /// <summary>
        /// Builds one sample failure for simulation mode from a fixed set of four applications; the
        /// description text and version are fixed, and only the app, the type and the time vary.
        /// </summary>
        private IEnumerable<FailureData> GenerateApplicationFailure()
        {            
            var failureData = new List<FailureData>();
            AppData[] listOfApps = new AppData[]
            {
                new AppData {Name = "Notepad", Path = "C:\\Windows\\System32\\notepad.exe"},
                new AppData {Name = "Calculator", Path = "C:\\Windows\\System32\\calc.exe"},
                new AppData {Name = "Command Prompt", Path = "C:\\Windows\\System32\\cmd.exe"},
                new AppData {Name = "Wordpad", Path = "C:\\Windows\\System32\\wordpad.exe"}               
            };
            // rnd.Next(0, 4) returns 0 to 3, one index per entry of the four-element array; adding
            // an app means raising the upper bound too.
            var app = listOfApps[rnd.Next(0, 4)];
            // rnd.Next(0, 2) returns 0 or 1; 1 becomes true and an Error, 0 becomes a Fault.
            bool isError = Convert.ToBoolean(rnd.Next(0, 2));
            failureData.Add(new FailureData
            {
                FailureType = isError ? EventType.Error: EventType.Fault,
                FaultingApplicationName = app.Name,
                FaultingApplicationPath = app.Path,
                EventDescription = $"Faulting application name: {app.Name}" +
                $"version: 10.0.14393.594" + $"time stamp: 0x5850c96b" +
                $"Faulting module name: ntdll.dll" + $"version: 10.0.14393.479" +
                $"time stamp: 0x5825887f" + $"Exception code: 0xc0000008" + $"Fault offset: 0x00000000000a9d2a" +
                $"Faulting process id: 0x4c7c" + $"Faulting application start time: 0x01d2803f35911a61" +
                $"Faulting application path: {app.Path}" + $"Faulting module path: C:\\WINDOWS\\SYSTEM32\\ntdll.dll" +
                $"Report Id: c453528c-bdb3-4995-8d2a-a125bcab82be" + $"Faulting package full name: " +
                $"Faulting package-relative application ID",
                EventLoggedTime = DateTime.UtcNow,
                Version = new Version(10, 0, 14393, 594).ToString(),
            });
            PluginLog.TraceMsg("Generating trace data simulation mode on");
            return failureData;
        }

        /// <summary>
        /// Reads the value names of the sessions key in the 64-bit view and returns at most one
        /// GUID, built from the first name. A missing key or a key with no values gives an empty
        /// list.
        /// </summary>
        public IList<Guid> EnumerateSessionKeySimulation()
        {
            var activeSessionIdKeys = new List<Guid>();

            try
            {
                string[] subKeyValueNames = null;

                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var adminChannel = hklm.OpenSubKey(@"Software\Obrotro\Ica\Session\CtxSessions", false))
                    {
                        try
                        {
                            if (adminChannel != null)
                            {
                                subKeyValueNames = adminChannel.GetValueNames();

                                PluginLog.TraceEntryExit("EnumerateSessionKeys: SimulationEnabled - enumerating keys only from session parameters, Found={0}", subKeyValueNames != null ? subKeyValueNames.Length : 0);

                                if (subKeyValueNames != null && subKeyValueNames.Any())
                                {
                                    // A first name that is not GUID text throws FormatException,
                                    // which the inner catches do not match; the outer catch logs
                                    // it and an empty list is returned.
                                    activeSessionIdKeys.Add(new Guid(subKeyValueNames[0]));
                                }
                            }
                        }
                        catch (IOException)
                        {
                            PluginLog.TraceMsg("IOException: EnumerateSessionKeySimulation Failed with exception");

                        }
                        catch (InvalidOperationException)
                        {
                            PluginLog.TraceMsg("InvalidOperationException: EnumerateSessionKeySimulation Failed with exception");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("EnumerateSessionKeys: Exception received {0}", e);
            }

            return activeSessionIdKeys;
        }

        /// <summary>
        /// Drains the error queue into processedFailures as Error entries.
        /// </summary>
        private void ProcessApplicationErrors()
        {
            // The Count check and TryDequeue are separate calls; if the queue empties between
            // them, TryDequeue fails and the loop checks Count again. Events enqueued while the
            // loop runs are taken in the same pass.
            while (errorLogFailureData.Count != 0)
            {
                ApplicationFaultEtwTrace faultEtwTrace;
                if (errorLogFailureData.TryDequeue(out faultEtwTrace))
                {
                    // The lock is taken per item, so FailurePayload can take its copy between
                    // entries instead of waiting for the whole drain.
                    lock (syncObject)
                    {
                        processedFailures.Add(new FailureData()
                        {
                            FailureType = EventType.Error,
                            FaultingApplicationName = faultEtwTrace.ApplicationName,
                            FaultingApplicationPath = faultEtwTrace.ApplicationPath,
                            EventDescription = faultEtwTrace.EventDescription,
                            EventLoggedTime = faultEtwTrace.EventLoggedTime,
                            Version = faultEtwTrace.ApplicationVersion?.ToString(),
                        });
                    }
                }
            }

        }

        /// <summary>
        /// Mirror of ProcessApplicationErrors for the warning queue, tagging each entry as Fault.
        /// </summary>
        private void ProcessApplicationWarnings()
        {
            while (warningLogFailureData.Count != 0)
            {
                ApplicationFaultEtwTrace faultEtwTrace;
                if (warningLogFailureData.TryDequeue(out faultEtwTrace))
                {
                    lock (syncObject)
                    {
                        processedFailures.Add(new FailureData()
                        {
                            FailureType = EventType.Fault,
                            FaultingApplicationName = faultEtwTrace.ApplicationName,
                            FaultingApplicationPath = faultEtwTrace.ApplicationPath,
                            EventDescription = faultEtwTrace.EventDescription,
                            EventLoggedTime = faultEtwTrace.EventLoggedTime,
                            Version = faultEtwTrace.ApplicationVersion?.ToString()
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Stops the watcher before disposing it; unlike StopWatcher, an exception from Stop is not
        /// caught here and propagates to StopDataMonitor.
        /// </summary>
        private void DisposeManagementEventWatcher(ManagementEventWatcher watcher)
        {
            if (watcher != null)
            {
                watcher.Stop();
                watcher.Dispose();
                watcher = null;
            }
        }

        /// <summary>
        /// Disposing the timer cancels further ticks; a tick that is already running still
        /// completes.
        /// </summary>
        private void DisposeTimer(Timer timer)
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}
