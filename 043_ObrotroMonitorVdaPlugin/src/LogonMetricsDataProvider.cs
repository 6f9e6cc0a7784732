/*
 * Collects logon metrics (group policy extension results, reconnect timings, profile load figures
 * and profile management figures) from static events on EventWatcher. Each handler wraps its
 * values in a LogonMetricsData payload inside a new VdaDataContainer and passes it to SendData.
 * The constructor loads settings from the plugin's own config file. StartDataMonitor then starts a
 * registry watcher whose callback reads a toggle value into IsFeatureEnabled. That property's
 * setter raises ToggleFeature only on a real change, and OnFeatureStateChanged then attaches or
 * detaches the four handlers, so collection follows the registry value. In simulation mode a timer
 * also sends fixed sample payloads of all four kinds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.Diagnostics;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Obrotro.Monitor.Registry;
using Microsoft.Win32;
using System.Configuration;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security;
using Newtonsoft.Json;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Provider that turns logon-related events into pipeline payloads; all sends go through
    /// SendData on the base class, tagged with PipelineName and providerName.
    /// </summary>
    public class LogonMetricsDataProvider : Provider
    {
        /// <summary>
        /// Assigned to Name in the constructor and used as the source name of every
        /// VdaDataContainer and as the prefix of error traces.
        /// </summary>
        protected const string providerName = "LogonMetricsDataProvider";

        //default registry and key
        private const string VDA_REGISTRY = @"SOFTWARE\Obrotro\VirtualDesktopAgent";
        /// <summary>
        /// Subkey that holds the LogonMetricsDataCollection value; it sits under VDA_REGISTRY, so
        /// changes to it fall inside the subtree the watcher observes.
        /// </summary>
        private const string FEATURE_TOGGLE_REGISTRY = @"SOFTWARE\Obrotro\VirtualDesktopAgent\VdaFeatureToggle";

        #region State fields

        /// <summary>
        /// Backing field for IsFeatureEnabled; write through the property so that ToggleFeature
        /// fires and the event subscriptions stay in step with this flag.
        /// </summary>
        private bool isFeatureEnabled = default;

        // Watches the agent registry keys
        private RegistryWatcher ralveVanKeyRegistryWatcher = default;

        // Represents if we are subscribed to logon complete event
        protected bool _LogonCompleteWatcherStarted = default;

        /// <summary>
        /// Set once in the constructor from the config section's SimulationMode, where only the
        /// value 1 enables it; StartDataMonitor reads it to decide whether to start the sample
        /// timer.
        /// </summary>
        private bool isSimulationMode = default;

        /// <summary>
        /// Holds the sample timer, so the timer is reachable only while this provider instance is.
        /// </summary>
        private Timer simulatedDataCollection = default;

        /// <summary>
        /// Guards the assignment of simulatedDataCollection in StartDataMonitor.
        /// </summary>
        private readonly object simulatorLock = new object();

        #endregion


        #region Config fields

        /// <summary>
        /// Name of the provider-specific section read from the mapped configuration; set in
        /// InitializeLogonMetricsDataProvider before the section is loaded.
        /// </summary>
        protected string ConfigSectionName = default;


        /// <summary>
        /// Copied from MonitorVdaPlugin during construction so this provider shares the plugin's
        /// handler.
        /// </summary>
        protected MonitorVdaPlugin.PluginExceptionHandler _exceptionHandler = default;

        /// <summary>
        /// Configuration opened from the plugin's own config file beside the executing assembly;
        /// both config sections below are read from it.
        /// </summary>
        protected System.Configuration.Configuration _providerConfig = default;

        /// <summary>
        /// Holds the globally-configurable properties of the provider
        /// </summary>
        protected PayloadConfigSection _payloadConfigSection = default;

        /// <summary>
        /// Holds the provider-specific config properties
        /// </summary>
        private LogonMetricsConfigSection _logonMetricsConfigSection = default;

        #endregion

        /// <summary>
        /// Raised when the feature toggle changes
        /// </summary>
        private event ToggleFeatureHandler ToggleFeature;

        /// <summary>
        /// Feature toggle from the registry
        /// </summary>
        public bool IsFeatureEnabled
        {
            // Only reads the flag; reading has no side effects.
            get
            {
                return isFeatureEnabled;
            }

            set
            {
                // Comparing first means repeated reads of the same registry value raise no event,
                // so the handlers are subscribed at most once per false-to-true change.
                if(isFeatureEnabled != value)
                {
                    isFeatureEnabled = value;
                    //call event handler for a feature toogle change
                    if (ToggleFeature != null)
                    {
                        // Invokes OnFeatureStateChanged, which was attached in the constructor;
                        // the flag is already updated, so the handler sees the new state.
                        ToggleFeature();
                    }
                }
            }
        }

        #region Constructors

        /// <summary>
        /// All setup happens in InitializeLogonMetricsDataProvider; no registry work or timer
        /// starts until StartDataMonitor is called.
        /// </summary>
        public LogonMetricsDataProvider() : base()
        {
            
            InitializeLogonMetricsDataProvider();
        }

        /// <summary>
        /// Attached to VdaSessionEventListener.RegistrationEvent during construction; it only
        /// writes a trace entry.
        /// </summary>
        public void OnPluginRegistration(object sender, EventArgs e)
        {
            PluginLog.TraceMsg("LogonMetricsDataProvider OnPluginRegistration");
        }

        /// <summary>
        /// Order matters here: ToggleFeature must be wired before any registry read can change
        /// IsFeatureEnabled, and the config file must be opened before the sections and the
        /// simulation flag can be read.
        /// </summary>
        private void InitializeLogonMetricsDataProvider()
        {
            PluginLog.TraceMsg("In InitializeLogonMetricsDataProvider");

            _exceptionHandler = MonitorVdaPlugin._exceptionHandler;

            VdaSessionEventListener.RegistrationEvent += new EventHandler(OnPluginRegistration);
            // Wiring this before StartDataMonitor means the first toggle read already subscribes
            // the collection handlers when the feature is on.
            ToggleFeature += new ToggleFeatureHandler(OnFeatureStateChanged);
            Name = providerName;
            ConfigSectionName = "LogonMetricsConfigSection";
            // the plugin's own config file

            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            // The path is built from the executing assembly's location, not the host process, so
            // the plugin's config is found beside the plugin binary wherever the host runs.
            string baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            fileMap.ExeConfigFilename = Path.Combine(baseDirectory, MonitorVdaPlugin.PluginConfigName);
            // ConfigurationUserLevel.None opens the machine-level file named by fileMap rather
            // than any per-user configuration.
            _providerConfig = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            // load the app-wide simplex payload config
            _payloadConfigSection = (PayloadConfigSection)_providerConfig.GetSection("PayloadConfigSection");

            // load the logon metrics config
            _logonMetricsConfigSection = (LogonMetricsConfigSection)(_providerConfig.GetSection(ConfigSectionName));
            // Any SimulationMode value other than 1, including 0, leaves simulation off.
            isSimulationMode = _logonMetricsConfigSection.SimulationMode == 1;
        }
#endregion

        /// <summary>
        /// Registry monitoring starts first so real event collection can turn on; the sample timer
        /// is added only in simulation mode.
        /// </summary>
        public override void StartDataMonitor()
        {
            PluginLog.TraceMsg("{0} start data monitor", providerName);
            InitializeRegistryWatcher();
            if (isSimulationMode)
            {
                lock (simulatorLock)
                {
                    // With a due time of 0 and a period of 900000 ms, the callback fires
                    // immediately and then every 15 minutes, each time sending one payload of each
                    // of the four kinds.
                    simulatedDataCollection = new Timer(state =>
                    {
                        PluginLog.TraceMsg("timer Started");
                        // Runs on a thread-pool thread, so the sample sends can overlap with sends
                        // from real events.
                        CollectsimulatedVDAGPOData();
                        CollectsimulatedVDAEuemData();
                        CollectsimulatedVDAProfileLoadData();
                        CollectsimulatedVDAProfileLoadUPM();
                    }, null, 0, 900000);
                }
                PluginLog.TraceMsg("{0} Initialization of simulated Data for euem, gpo and profileload.");
            }
        }

        /// <summary>
        /// Creates the watcher only when the agent key can be read in at least one registry view;
        /// otherwise no toggle read happens and IsFeatureEnabled stays false.
        /// </summary>
        private void InitializeRegistryWatcher()
        {
            try
            {
                // An InvalidOperationException from this call is swallowed so the registry checks
                // below still run.
                Obrotro.RalveVan.VirtualDesktopAgentAccessors.Initialize();
            }
            catch (System.InvalidOperationException)
            {
               
            }
            // check if registry key exists
            bool key32 = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, VDA_REGISTRY);
            // Both views are probed because the key may exist in either the 32-bit or the 64-bit
            // view; either one is enough to continue.
            bool key64 = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, VDA_REGISTRY);


            if (key32 || key64)
            {
                PluginLog.TraceMsg(FmaLog.SeverityLevel.Debug, "A feature Toggle key exists 32: {0}, 64: {1}", key32, key64);

                try
                {
                    //monitor the registry directory
                    RegistryView bitness = (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    // Watches the whole VDA_REGISTRY subtree under HKLM, in the view that matches
                    // the OS bitness, so any change under the agent key, the toggle subkey
                    // included, triggers OnFeatureToggle.
                    ralveVanKeyRegistryWatcher = new RegistryWatcher(PluginLog.Instance, bitness, RegistryHive.LocalMachine, VDA_REGISTRY);

                    PluginLog.TraceMsg(FmaLog.SeverityLevel.Debug, "Registry watcher initialized for {0} ", VDA_REGISTRY);

                    // Subscribing before BeginWatching ensures no change notification arrives
                    // without a handler.
                    ralveVanKeyRegistryWatcher.RegistrySubtreeChanged += OnFeatureToggle ;
                    ralveVanKeyRegistryWatcher.BeginWatching();

                    // Read the current switch value once so an already enabled feature is active
                    // without waiting for a registry change.
                    OnFeatureToggle(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    // Any failure in creating or starting the watcher is only traced, so
                    // StartDataMonitor still goes on to the simulation setup.
                    PluginLog.TraceErr("Error occured in watching Registry {0}", e.Message);
                }

            }
        }

        /// <summary>
        /// Event delegate for handling feature toggle events
        /// </summary>
        private delegate void ToggleFeatureHandler();


        //OnFeatureToggle Handler
        private void OnFeatureToggle(object sender , EventArgs args)
        {

            // Uses the same OS-bitness view as the watcher, so the value read is the one whose
            // changes are being watched.
            RegistryView bitness = (Environment.Is64BitOperatingSystem   ? RegistryView.Registry64 : RegistryView.Registry32);
            RegistryHive hiveType = RegistryHive.LocalMachine;

            // Defaults the feature to on; it stays on if the toggle subkey is absent or cannot be
            // opened. If the value then reads false, the setter fires twice in a row, first
            // subscribing and then unsubscribing the handlers.
            IsFeatureEnabled = true;

            try
            {
                // The using blocks dispose both handles even when reading throws.
                using (var baseKey = RegistryKey.OpenBaseKey(hiveType, bitness))
                using (var keyHandle = baseKey.OpenSubKey(FEATURE_TOGGLE_REGISTRY, true)) //open the key in read write mode
                {
                    // A missing subkey yields null here rather than an exception, which leaves the
                    // default of true in place.
                    if (keyHandle != null)
                    {
                        // If the value name is absent, GetValue returns false. A DWORD of 1
                        // converts to true and 0 to false; a string must parse as "True" or
                        // "False".
                        IsFeatureEnabled = Convert.ToBoolean(keyHandle.GetValue("LogonMetricsDataCollection", false));
                        PluginLog.TraceMsg(FmaLog.SeverityLevel.Debug, "Logon Metrics Data Collection feature enabled: {0}", IsFeatureEnabled);
                    }
                }
            }
            catch (Exception e)
            {
                // Read errors are only traced, so IsFeatureEnabled keeps whatever was last
                // assigned, which is true if the failure came after the default was set.
                PluginLog.TraceErr("Error occurred in reading Registry {0}" , e.Message);
            }

        }

        /// <summary>
        /// Send the logon Metrics data to registered listeners (the pipeline)
        /// </summary>
        /// <returns></returns>
        public bool SendGpoData(LogonMetricsDataEventArgs e)
        {
            // A new container per call means each send carries exactly one payload.
            VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);
            container.Payloads = new List<VdaEventPayload>();

            // Split GPO Data as it maybe bigger than the threshold



            List<GPORecord> gporecords = new List<GPORecord>(e.gporecords);
            // Split GPO to feed into it infra
            int maxDescriptionThersholdPerGPO = 30;

            List<GPORecord> SplitGPO = new List<GPORecord>();
            for(int i = 0; i < gporecords.Count; i++)
            {
                GPORecord gponextrecord = gporecords[i];
                if(gponextrecord.Description.Count < maxDescriptionThersholdPerGPO)
                {
                    SplitGPO.Add(gponextrecord);
                }
               else
                {
                    //In Case the Description count is more than Threshold then we split the record, capturing partial GPO data rather not sending data at all
                    GPORecord gpoSplitRecord = new GPORecord();
                    gpoSplitRecord.CseName = gponextrecord.CseName;
                    gpoSplitRecord.Time = gponextrecord.Time;
                    gpoSplitRecord.ErrorCode = gponextrecord.ErrorCode;
                    gpoSplitRecord.State = gponextrecord.State;
                    // GetRange returns a new list, so the truncated record does not share its
                    // Description list with the original record.
                    gpoSplitRecord.Description = gponextrecord.Description.GetRange(0, maxDescriptionThersholdPerGPO);

                    SplitGPO.Add(gpoSplitRecord);
                }

               
            }

            // The sid, user and session come straight from the event args; only GPOData is the
            // rebuilt list.
            LogonMetricsData logonmetrics = new LogonMetricsData
            {
                SessionKey = e.sessionid,
                UserName = e.username,
                userSid = e.userSid,
                GPOData = SplitGPO,

            };
            logonmetrics.Urgent = false;

            try
            {
                container.Payloads.Add(logonmetrics);

                SendData(container);

                return true;
            }
            catch (NotSupportedException ex)
            {
                PluginLog.TraceErr("{0}: Failed to send GPO data payload : {1}", providerName, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("{0} Failed to send GPO data payload  : {1}", providerName, ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Sends one fixed sample: the same GPORecord instance added three times, with a fresh
        /// random session key on each timer tick.
        /// </summary>
        private void CollectsimulatedVDAGPOData()
        {

            PluginLog.TraceMsg("CollectsimulatedVDAData");

            VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);

            List<VdaEventPayload> payloads = new List<VdaEventPayload>();

            container.Payloads = payloads;


            //Dummy GPO Data

            GPORecord GPORecord = new GPORecord
            {
                CseName = "Obrotro Profile Management",
                Description = new List<string>() { "GPO1", "GPO2", "GPO3" },
                ErrorCode = 0,
                Time = 719,
                State = CSEState.Passed
            };
            // All three entries refer to one object, so the payload holds three identical
            // references rather than three separate records.
            List<GPORecord> gporecord = new List<GPORecord>();
            gporecord.Add(GPORecord);
            gporecord.Add(GPORecord);
            gporecord.Add(GPORecord);

            LogonMetricsData logonmetrics = new LogonMetricsData
            {
                SessionKey = Guid.NewGuid(),
                UserName = "user5",
                userSid = "S-1-5-21-4074988700-825335515-2550794265-1002",
                GPOData = gporecord
            };
            logonmetrics.Urgent = false;
            container.Payloads.Add(logonmetrics);
            SendData(container);
        }

        /// <summary>
        /// Attached to EventWatcher.UxEuemDataCollected only while the feature is on; returns false
        /// after tracing any failure in building or sending the payload.
        /// </summary>
        public bool CollectVDAEuemData(UxEuemDataEventArgs e)
        {
            try
            {
                VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);

                List<VdaEventPayload> payloads = new List<VdaEventPayload>();

                container.Payloads = payloads;


                // This payload sets no userSid, unlike the GPO and profile payloads.
                LogonMetricsData logonmetrics = new LogonMetricsData
                {
                    SessionKey = e.sessionid,
                    UserName = e.username,
                    EuemReconnectData = new EuemReconnectRecord
                    {
                        IsReconnect = e.isReconnect,
                        SCD = e.SCD,
                        SSSD = e.SSSD
                    }
                };
                logonmetrics.Urgent = false;
                container.Payloads.Add(logonmetrics);
                SendData(container);
                return true;
            }
            catch(Exception ex)
            {
                PluginLog.TraceErr("{0} Failed to send clientStartup Metrics Data : {1}", providerName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Timer sample for the reconnect payload, with fixed SCD and SSSD values and a new session
        /// key each call.
        /// </summary>
        public void CollectsimulatedVDAEuemData()
        {
            PluginLog.TraceMsg("CollectsimulatedVDAEuemData");

            VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);

            List<VdaEventPayload> payloads = new List<VdaEventPayload>();

            container.Payloads = payloads;



            LogonMetricsData logonmetrics = new LogonMetricsData
            {
                SessionKey = Guid.NewGuid(),
                UserName = "user4",
                EuemReconnectData = new EuemReconnectRecord
                {
                    IsReconnect = true,
                    SCD = 4456,
                    SSSD = 2345
                }
            };
            logonmetrics.Urgent = false;
            container.Payloads.Add(logonmetrics);
            SendData(container);
        }


        /// <summary>
        /// Attached to EventWatcher.ProfileLoadDataCollected while the feature is on; the counts
        /// and the size are copied from the event args unchanged.
        /// </summary>
        public bool CollectProfileLoadData(ProfileLoadDataEventArgs e)
        {
            try
            {
                VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);

                List<VdaEventPayload> payloads = new List<VdaEventPayload>();

                container.Payloads = payloads;

                LogonMetricsData logonmetrics = new LogonMetricsData
                {
                    SessionKey = e.sessionid,
                    UserName = e.username,
                    userSid = e.userSid,
                    ProfileLoadData = new ProfileLoadDataRecord
                    {
                        filesCount = e.filesCount,
                        largeFilesCount = e.largeFilesCount,
                        profileSize= e.profileSize
                    }
                };
                logonmetrics.Urgent = false;
                container.Payloads.Add(logonmetrics);
                SendData(container);
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("{0} Failed to send ProfileLoad Data : {1}", providerName, ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Timer sample for the profile load payload; its profileSize value needs the UInt64 range.
        /// </summary>
        public void CollectsimulatedVDAProfileLoadData()
        {
            PluginLog.TraceMsg("CollectsimulatedVDAProfileLoadData");

            VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);

            List<VdaEventPayload> payloads = new List<VdaEventPayload>();

            container.Payloads = payloads;


            LogonMetricsData logonmetrics = new LogonMetricsData
            {
                SessionKey = Guid.NewGuid(),
                UserName = "user4",
                userSid = "S-1-5-21-4074988700-825335515-2550794265-1002",
                ProfileLoadData = new ProfileLoadDataRecord
                {
                    filesCount = 5345345,
                    largeFilesCount = 342,
                    profileSize = 423647892346
                }
            };
            logonmetrics.Urgent = false;
            container.Payloads.Add(logonmetrics);
            SendData(container);
        }
        /// <summary>
        /// Attached to EventWatcher.ProfileLoadUPMCollected while the feature is on; maps the event
        /// args' fields one-to-one into a ProfileLoadUPMRecord and returns false after tracing any
        /// failure.
        /// </summary>
        public bool CollectProfileLoadUPM(ProfileLoadUPMEventArgs e)
        {
            try
            {
                VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);

                List<VdaEventPayload> payloads = new List<VdaEventPayload>();

                container.Payloads = payloads;

                LogonMetricsData logonmetrics = new LogonMetricsData
                {
                    SessionKey = e.SessionId,
                    UserName = e.userName,
                    userSid = e.userSid,
                    ProfileLoadUPM = new ProfileLoadUPMRecord
                    {
                        logonSession = e.logonSession,
                        ProfileFileCount = e.ProfileFileCount,
                        ProfileFolderCount = e.ProfileFolderCount,
                        ProfileProvider = e.ProfileProvider,
                        ProfileSize = e.ProfileSize,
                        ProfileType = e.ProfileType,
                    }
                };
                logonmetrics.Urgent = false;
                container.Payloads.Add(logonmetrics);
                SendData(container);
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("{0} Failed to send ProfileLoad Data : {1}", providerName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Timer sample for the profile management payload, reported with logonSession set to
        /// "LogonComplete".
        /// </summary>
        public void CollectsimulatedVDAProfileLoadUPM()
        {
            PluginLog.TraceMsg("CollectsimulatedVDAProfileLoadUPM");

            VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);

            List<VdaEventPayload> payloads = new List<VdaEventPayload>();

            container.Payloads = payloads;


            LogonMetricsData logonmetrics = new LogonMetricsData
            {
                SessionKey = Guid.NewGuid(),
                UserName = "user4",
                userSid = "S-1-5-21-4074988700-825335515-2550794265-1002",
                ProfileLoadUPM = new ProfileLoadUPMRecord
                {
                    logonSession = "LogonComplete",
                    ProfileFileCount = 1234,
                    ProfileFolderCount = 2341,
                    ProfileProvider = 2134341,
                    ProfileSize = 213434,
                    ProfileType = 313543

                }
            };
            logonmetrics.Urgent = false;
            container.Payloads.Add(logonmetrics);
            SendData(container);
        }

        /// <summary>
        /// Handler for feature state change to in/activate logon metrics data collection
        /// </summary>
        private void OnFeatureStateChanged()
        {
            //Subscribe/unsubscribe from events depending on the feaure state
            if (IsFeatureEnabled)
            {
                EventWatcher.LogonMetricsDataCollected += new LogonMetricsDataEventHandler(SendGpoData);
                EventWatcher.UxEuemDataCollected += new UxEuemDataEventHandler(CollectVDAEuemData);
                EventWatcher.ProfileLoadDataCollected += new ProfileLoadDataEventHandler(CollectProfileLoadData); 
                EventWatcher.ProfileLoadUPMCollected += new ProfileLoadUPMEventHandler(CollectProfileLoadUPM);             
            }
            else
            {
                // Removing works with new delegate objects because delegate equality compares the
                // target instance and the method, so these match the ones added above.
                EventWatcher.LogonMetricsDataCollected -= new LogonMetricsDataEventHandler(SendGpoData);
                EventWatcher.UxEuemDataCollected -= new UxEuemDataEventHandler(CollectVDAEuemData);
                EventWatcher.ProfileLoadDataCollected -= new ProfileLoadDataEventHandler(CollectProfileLoadData);
                EventWatcher.ProfileLoadUPMCollected -= new ProfileLoadUPMEventHandler(CollectProfileLoadUPM);
            }
        }

        /// <summary>
        /// Disposes and clears the watcher; the null-conditional call covers the case where the
        /// agent key was absent and no watcher was ever created.
        /// </summary>
        public override void StopDataMonitor()
        {
            try
            {
                ralveVanKeyRegistryWatcher?.Dispose();
                ralveVanKeyRegistryWatcher = null;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("StopDataMonitor failed for LogonMetricsDataProvider with Exception {0}" , e.Message);
            }
        } 
    }

    /// <summary>
    /// Input to SendGpoData; its gporecords list must be non-null for the copy in that method to
    /// succeed.
    /// </summary>
    public class LogonMetricsDataEventArgs : EventArgs
    {
        public List<GPORecord> gporecords;
        public DateTime eventTime { get; set; }
        public Guid   sessionid;
        public String username;
        public String userSid;
    }

    /// <summary>
    /// Input to CollectVDAEuemData; SSSD, SCD and isReconnect are copied into an
    /// EuemReconnectRecord.
    /// </summary>
    public class UxEuemDataEventArgs : EventArgs
    {
        public DateTime eventTime { get; set; }
        public Guid sessionid;
        public String username;
        public UInt32 SSSD;
        public UInt32 SCD;
        public bool isReconnect;
    }

    /// <summary>
    /// Input to CollectProfileLoadData; the counts are 32-bit and profileSize is 64-bit.
    /// </summary>
    public class ProfileLoadDataEventArgs : EventArgs
    {
        public DateTime eventTime { get; set; }
        public Guid sessionid;
        public String username;
        public String userSid;
        public UInt32 filesCount;
        public UInt32 largeFilesCount;
        public UInt64 profileSize;
    }


    /// <summary>
    /// Input to CollectProfileLoadUPM, which copies every field except the session, user and sid
    /// into a ProfileLoadUPMRecord.
    /// </summary>
    public class ProfileLoadUPMEventArgs : EventArgs
    {
        public Guid SessionId;
        public string userName;
        public String userSid;
        public string logonSession;
        public UInt32 ProfileFileCount;
        public UInt32 ProfileFolderCount;
        public UInt32 ProfileProvider;
        public UInt64 ProfileSize;
        public UInt32 ProfileType;
    }
}
