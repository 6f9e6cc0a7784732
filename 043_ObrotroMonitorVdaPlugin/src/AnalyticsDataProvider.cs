using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Obrotro.Monitor.Pipeline;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// This is the main Analytics Data provider implementation.
    /// It forwards the collected analytics data, or simulated data, to the Monitor pipeline.
    /// </summary>
    public class AnalyticsDataProvider : global::Obrotro.Monitor.Pipeline.Provider
    {
        /// <summary>
        /// Name of the payload provider
        /// </summary>
        protected const string providerName = "AnalyticsDataProvider";

        /// <summary>
        /// The Exception handler for this plugin, if necessary
        /// </summary>
        protected MonitorVdaPlugin.PluginExceptionHandler _exceptionHandler;

        /// <summary>
        /// Name of the provider configuration section
        /// </summary>
        protected string ConfigSectionName;

        /// <summary>
        /// Configuration object for the plugin
        /// </summary>
        protected Configuration _providerConfig;

        /// <summary>
        /// Payload information of the plugin
        /// </summary>
        protected PayloadConfigSection _payloadConfigSection;

        /// <summary>
        /// The AnalyticsData config section.
        /// </summary>
        private AnalyticsDataConfigSection _analyticsDataConfigSection;

        /// <summary>
        /// Specifies whether simulated data is being used or not.
        /// </summary>
        private bool isSimulationMode = false;

        /// <summary>
        /// Specifies a timer that fires defined on the interval data should be collected.
        /// </summary>
        private Timer simulatedDataCollection;

        /// <summary>
        /// Locking object for synchronization
        /// </summary>
        private readonly object simulatorLock = new object();

        /// <summary>
        /// Specify the size of the simulated data payload.
        /// </summary>
        private int payloadSizeKB = 5;

        /// <summary>
        /// The number of payloads that will be sent.
        /// </summary>
        private int payloadCount = 1;

        /// <summary>
        /// The time a payload will be sent in minutes.
        /// </summary>
        private int triggerTime = 5;

        /// <summary>
        /// Random data generator
        /// </summary>
        private static Random random = new Random();

        /// <summary>
        /// The constructor for the payload provider class.
        /// </summary>
        public AnalyticsDataProvider()
            : base()
        {
            // Configuration is read once here, so changes to the plugin config file take effect
            // only when a new provider instance is constructed.
            InitializeAnalyticsDataProvider();
        }

        /// <summary>
        /// This is called when collector registration event triggers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnPluginRegistration(object sender, EventArgs e)
        {
            PluginLog.TraceMsg("Analytics Data Provider OnPluginRegistration");
        }

        /// <summary>
        /// Initialize the payload provider - this gets the latest config values, etc
        /// </summary>
        private void InitializeAnalyticsDataProvider()
        {
            PluginLog.TraceMsg("In InitializeAnalyticsDataProvider");

            _exceptionHandler = MonitorVdaPlugin._exceptionHandler;

            // Subscribes to a static event, so the event keeps a reference to this instance for as
            // long as the subscription lasts; nothing in this class removes it.
            VdaSessionEventListener.RegistrationEvent += OnPluginRegistration;

            this.Name = providerName;
            this.ConfigSectionName = "AnalyticsDataConfigSection";

            // This contains the configuration of the plugin, including log settings
            ExeConfigurationFileMap exeConfigurationFileMap = new ExeConfigurationFileMap();
            // The config file is looked up beside this assembly rather than the host process, so
            // the plugin config must be deployed in the same folder as the plugin DLL.
            exeConfigurationFileMap.ExeConfigFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), MonitorVdaPlugin.PluginConfigName);

            this._providerConfig = ConfigurationManager.OpenMappedExeConfiguration(exeConfigurationFileMap, ConfigurationUserLevel.None);
            this._payloadConfigSection = (PayloadConfigSection)this._providerConfig.GetSection("PayloadConfigSection");
            // GetSection returns null when the section is absent, and the next line would then
            // throw inside the constructor.
            this._analyticsDataConfigSection = (AnalyticsDataConfigSection)this._providerConfig.GetSection(ConfigSectionName);

            // Only the exact value 1 enables simulation; any other number leaves real collection
            // in place.
            isSimulationMode = this._analyticsDataConfigSection.SimulationMode == 1;
            payloadSizeKB = this._analyticsDataConfigSection.PayloadSizeKB;
            payloadCount = this._analyticsDataConfigSection.PayloadCount;
            triggerTime = this._analyticsDataConfigSection.TriggerTime;
        }


        /// <summary>
        /// Starts the data provider
        /// </summary>
        public override void StartDataMonitor()
        {
            PluginLog.TraceMsg("{0}: start data monitor", providerName);

            // start scheduled job if simulation is enabled
            if (isSimulationMode)
            {
                // a lock is used to synchronize usage of the timer
                lock (simulatorLock)
                {
                    // generate the simulated payload based on payload size configured.
                    List<object> simData = new List<object>();
                    // Each entry is a 1024 character string, so the payload grows by about one
                    // kilobyte per unit; the default of 5 gives five strings of 1024 characters
                    // each. A value of zero or less produces an empty list.
                    for (int i = 0; i < payloadSizeKB; i++)
                    {
                        // The simulated data is generated once here and the same list is reused on
                        // every timer tick, so every simulated send carries identical content.
                        simData.Add(RandomString(1024));
                    }

                    // start the timer.
                    simulatedDataCollection = new System.Threading.Timer((object state) =>
                    {
                        PluginLog.TraceMsg("timer Started");
                        // Runs on a thread pool thread, so it can overlap with real data sends
                        // from the collection event.
                        SendSimulatedVdaWmiData(payloadCount, simData);

                    }, null, (0), triggerTime * 60 * 1000);
                }

                PluginLog.TraceMsg("Initialization of simulated Data for Vda WMI Data.");
            }

            // The real data subscription is added even in simulation mode, so real and simulated
            // payloads can both reach the pipeline.
            AnalyticsDataCollectionEngine.DataCollectionResult.VdaWmiDataCollected += SendVdaWmiData;
        }

        /// <summary>
        /// This is the main logic that packages up the collected data
        /// ready to transmit to Monitor.
        /// This method is an event handler subscribed to the AnalyticsDataCollectionEngine.DataCollectionResult.VdaWmiDataCollected event.
        /// </summary>
        public bool SendVdaWmiData(VdaAnalyticsData vdawmipayload)
        {
            try
            {
                // create the VDA WMI payload container for passing up to the Monitor pipeline.
                VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);
                List<VdaEventPayload> payloads = new List<VdaEventPayload>();
                container.Payloads = payloads;

                // Analytics payloads are always sent as non-urgent.
                vdawmipayload.Urgent = false;
                container.Payloads.Add(vdawmipayload);

                // send the pipeline WMI data payloads to Monitor.
                this.SendData(container);
                
                // The automation dump runs after the payload has been sent, so a failure while
                // writing the file never prevents or undoes the send.
                if(AnalyticsDataCollectionEngine.VdaDataCollectionConfig.isAutomation)
                {
                    try
                    {
                        // The file name uses the current local time as a file time, so each call
                        // writes a separate file in the temp folder; two calls within the same
                        // tick would target the same name.
                        string datapath = Path.GetTempPath() + "p" + DateTime.Now.ToFileTime().ToString() + ".json";
                        using (StreamWriter sw = new StreamWriter(datapath))
                        {
                            List<object> PushIntervalResults = new List<object>();
                            // Each item must be a JSON string: a non-string element throws on the
                            // foreach conversion, which is caught below and logged only.
                            foreach (string pushIntervalResult in vdawmipayload.PushIntervalResult)
                            {
                                // The strings are parsed into JObjects so that the dump file holds
                                // nested JSON rather than escaped strings.
                                Newtonsoft.Json.Linq.JObject _pushIntervalResult= Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(pushIntervalResult);
                                PushIntervalResults.Add(_pushIntervalResult);
                            }
                            VdaAnalyticsData vdaanalyticsdata = new VdaAnalyticsData
                            {
                                PushIntervalResult = PushIntervalResults,
                                M = Environment.MachineName,
                                V = AnalyticsDataCollectionEngine.VdaDataCollectionConfig.configversion
                            };
                            string output = Newtonsoft.Json.JsonConvert.SerializeObject(vdaanalyticsdata);
                            PluginLog.TraceMsg("Payload {0}", output);
                            sw.WriteLine(output);
                        }
                    }
                    catch (Exception e)
                    {
                        PluginLog.TraceErr("Automation write in  sendWmiData failed. " + e.Message);
                    }
                }                
                // Returns true once SendData completes, whatever happened with the automation
                // file.
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("{0} Failed to send VdaHdxData Data : {1}", providerName, ex.Message);
                // Returns false only when building or sending the container throws.
                return false;
            }
        }

        /// <summary>
        /// This the main logic for uploading simulated data to Monitor.
        /// </summary>
        /// <param name="payloadCount"></param>
        /// <param name="simData"></param>
        public void SendSimulatedVdaWmiData(int payloadCount, List<object> simData)
        {
            // The count comes from configuration; zero or a negative value skips the loop and
            // sends an empty container.
            PluginLog.TraceMsg("SendSimulatedVdaWmiData is called with payloadCount: {0}", payloadCount);
            try
            {
                // create the VDA WMI payload container for passing up to the Monitor pipeline.
                VdaDataContainer container = new VdaDataContainer(this.PipelineName, providerName);

                List<VdaEventPayload> payloads = new List<VdaEventPayload>();
                container.Payloads = payloads;

                // generate the number of payloads specified.
                for (int i = 0; i < payloadCount; i++)
                {
                    // generate the simulated payload based on payload size configured.
                    VdaAnalyticsData vdaanalyticsdata = new VdaAnalyticsData();
                    vdaanalyticsdata.V = AnalyticsDataCollectionEngine.VdaDataCollectionConfig.configversion;
                    // Every payload in the batch shares the same simData list instance.
                    vdaanalyticsdata.PushIntervalResult = simData;
                    vdaanalyticsdata.M = System.Environment.MachineName;
                    vdaanalyticsdata.Urgent = false;
                    container.Payloads.Add(vdaanalyticsdata);
                }

                // send the simulated payloads to Monitor.
                this.SendData(container);

            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("{0} Failed to send VdaAnalyticsData Data : {1}", providerName, ex.Message);
            }
        }

        /// <summary>
        /// Generates the random string.
        /// </summary>
        /// <param name="length"> The length of the string that needs to be generated . </param>
        public static string RandomString(int length)
        {
            // Uses the shared static Random, which is not thread-safe; calls from several threads
            // at once can corrupt its state.
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }


        /// <summary>
        /// Stops the data provider
        /// </summary>
        override public void StopDataMonitor()
        {
            try
            {
                // The event subscription is removed and the simulation timer, if any, is disposed
                // here.
                PluginLog.TraceErr("Stopping the Data Monitor for {0}", providerName);

                // unregister this provider from the monitor analytics event
                AnalyticsDataCollectionEngine.DataCollectionResult.VdaWmiDataCollected -= SendVdaWmiData;

                // stop the simulation timer; StartDataMonitor creates a new one on restart.
                lock (simulatorLock)
                {
                    if (simulatedDataCollection != null)
                    {
                        simulatedDataCollection.Dispose();
                        simulatedDataCollection = null;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("StopDataMonitor failed for AnalyticsDataProvider with Exception {0}", ex.Message);
            }
        }
    }


    /// <summary>
    /// Configuration information for the analytics data provider
    /// </summary>
    class AnalyticsDataConfigSection : ConfigurationSection
    {
        /// <summary>
        /// Flag to enable the simulation mode.
        /// </summary>
        [ConfigurationProperty("SimulationMode", IsRequired = false, DefaultValue = SimModes.Off)]
        public int SimulationMode
        {
            get
            {
                return (int)this["SimulationMode"];
            }
            set
            {
                this["SimulationMode"] = value;
            }
        }

        /// <summary>
        /// Simulated payload size that will be generated.
        /// </summary>
        [ConfigurationProperty("PayloadSizeKB", IsRequired = false, DefaultValue = 5)]
        public int PayloadSizeKB
        {
            get
            {
                return (int)this["PayloadSizeKB"];
            }
            set
            {
                this["PayloadSizeKB"] = value;
            }
        }

        /// <summary>
        /// Number of payloads that will be sent.
        /// </summary>
        [ConfigurationProperty("PayloadCount", IsRequired = false, DefaultValue = 1)]
        public int PayloadCount
        {
            get
            {
                return (int)this["PayloadCount"];
            }
            set
            {
                this["PayloadCount"] = value;
            }
        }

        /// <summary>
        /// The time in minutes the simulated data will be generated.
        /// </summary>
        [ConfigurationProperty("TriggerTime", IsRequired = false, DefaultValue = 5)]
        public int TriggerTime
        {
            get
            {
                return (int)this["TriggerTime"];
            }
            set
            {
                this["TriggerTime"] = value;
            }
        }
    }
}
