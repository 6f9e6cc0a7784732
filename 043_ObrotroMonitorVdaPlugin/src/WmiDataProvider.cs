/*
 * Provides an abstract base for data providers that receive WMI events through a
 * ManagementEventWatcher, plus static helpers that turn WMI DMTF timestamps into UTC DateTime
 * values. The constructor loads the plugin's mapped configuration file and reads the session
 * auto-reconnect feature toggle from the registry. When the agent key is readable, it also starts
 * a registry watcher that re-reads the toggle on any change. StartDataMonitor sets _running and
 * calls CheckPrerequisites under _lockRoot, which hooks OnWmiEventData to _watcher and starts it;
 * StopDataMonitor stops and releases both watchers under the same lock, so subclasses must assign
 * _watcher before StartDataMonitor runs.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using Microsoft.Win32;
    using Obrotro.Monitor.Pipeline;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Registry;

    public abstract class WmiDataProvider : Provider
    {
        /// <summary>
        /// Length of a complete DMTF string: 14 date-time digits, a dot, 6 microsecond digits, a
        /// sign and a 3-digit minute offset, so 14 + 1 + 6 + 1 + 3 = 25.
        /// </summary>
        private const int Sizeofdmtfdatetime = 25;
        private const string VDA_REGISTRY = @"SOFTWARE\Obrotro\VirtualDesktopAgent";
        /// <summary>
        /// Created only in the constructor, and only when the agent key is readable; once
        /// StopDataMonitor disposes and clears it, OnFeatureToggle is no longer raised for this
        /// instance.
        /// </summary>
        private RegistryWatcher ralveVanKeyRegistryWatcher;

        protected string WmiDataProviderName;
        protected string ConfigSectionName;
        protected bool _running;
        protected ManagementEventWatcher _watcher;
        protected Configuration _providerConfig;
        protected PayloadConfigSection _payloadConfigSection;
        /// <summary>
        /// Guards _running and the start and stop of _watcher so StartDataMonitor and
        /// StopDataMonitor do not interleave.
        /// </summary>
        protected readonly object _lockRoot = new object();
        protected MonitorVdaPlugin.PluginExceptionHandler _exceptionHandler;

        /// <summary>
        /// Gets a value indicating whether Session AutoReconnect feature enabled.
        /// </summary>
        public bool SessionAutoReconnectFeatureEnabled { get; private set; }

        protected WmiDataProvider(string providerName, string configName)
        {
            InitializeWmiDataProvider(providerName, configName);
        }

        private void InitializeWmiDataProvider(string providerName, string configName)
        {
            // Initialize the exception handler
            _exceptionHandler = MonitorVdaPlugin._exceptionHandler;

            // save provider name
            WmiDataProviderName = providerName;
            ConfigSectionName = configName;

            PluginLog.TraceMsg("{0} create", WmiDataProviderName);

            // set the event watcher to null
            _watcher = null;

            // set the provider name
            Name = WmiDataProviderName;

            PluginLog.TraceMsg("{0} load configuration", WmiDataProviderName);
            // load configuration...
            // load monitor plugin configuration
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            // The config file is looked up beside the executing assembly rather than the host
            // process, so every provider instance reads the same file named by
            // MonitorVdaPlugin.PluginConfigName.
            string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            fileMap.ExeConfigFilename = Path.Combine(assemblyLocation, MonitorVdaPlugin.PluginConfigName);

            _providerConfig = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            // get the payload section
            _payloadConfigSection = (PayloadConfigSection)_providerConfig.GetSection("PayloadConfigSection");

            // Starts from the enabled state; InitializeFeatures keeps it true unless the
            // FeatureToggle key exists and its SessionAutoReconnect value converts to false.
            SessionAutoReconnectFeatureEnabled = true;
            InitializeFeatures();

            try
            {
                // Only InvalidOperationException is swallowed here, so construction carries on;
                // any other exception leaves the constructor.
                Obrotro.RalveVan.VirtualDesktopAgentAccessors.Initialize();
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                // The watcher is created if the agent key is readable in either the 32-bit or the
                // 64-bit view, but it then watches the view that matches the OS bitness.
                bool isKeyAccessibleFor32 = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, VDA_REGISTRY);
                bool isKeyAccessibleFor64 = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, VDA_REGISTRY);

                if (isKeyAccessibleFor32 || isKeyAccessibleFor64)
                {
                    PluginLog.TraceMsg("A feature Toggle key exists 32: {0}, 64: {1}", isKeyAccessibleFor32, isKeyAccessibleFor64);
                    try
                    {
                         // A failure creating or starting the watcher is logged and ignored, and
                         // the provider keeps the toggle value read at construction.
                         ralveVanKeyRegistryWatcher = new RegistryWatcher(PluginLog.Instance, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32, RegistryHive.LocalMachine, VDA_REGISTRY);
                         PluginLog.TraceMsg("Registry watcher initialized for {0} ", VDA_REGISTRY);

                         // The handler is attached before BeginWatching so it is in place before
                         // any change can be raised.
                         ralveVanKeyRegistryWatcher.RegistrySubtreeChanged += OnFeatureToggle;
                         ralveVanKeyRegistryWatcher.BeginWatching();
                    }
                    catch (Exception ex)
                    {
                        PluginLog.TraceErr("Error occured in watching Registry {0}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the key accessibility checks; they are logged at trace
                // level and construction continues without a registry watcher.
                PluginLog.TraceMsg("Error in registering feature toggle {0}", ex.Message);
            }
        }

        public override void StartDataMonitor()
        {
            PluginLog.TraceMsg("{0} start data monitor", WmiDataProviderName);

            // CheckPrerequisites runs while the lock is held, so overrides are serialized with
            // StopDataMonitor and must not wait on anything that needs this lock.
            lock (_lockRoot)
            {
                _running = true;
                
                // do subclass specific checks
                CheckPrerequisites();
            }
        }

        public override void StopDataMonitor()
        {
            PluginLog.TraceMsg("{0} stop data monitor", WmiDataProviderName);

            lock (_lockRoot)
            {
                _running = false;

                // The null checks let StopDataMonitor run before any watcher exists or more than
                // once; because the fields are cleared, a second call only logs.
                if (_watcher != null)
                {
                    _watcher.Stop();
                    _watcher = null;
                }

                if (ralveVanKeyRegistryWatcher != null)
                {
                    ralveVanKeyRegistryWatcher.Dispose();
                    ralveVanKeyRegistryWatcher = null;
                }
            }

            PluginLog.TraceMsg("{0} data monitor stopped", WmiDataProviderName);
        }

        /// <summary>
        /// Subclasses handle each arriving WMI event here; CheckPrerequisites attaches it to
        /// _watcher.
        /// </summary>
        public abstract void OnWmiEventData(object sender, EventArrivedEventArgs eventArgs);

        /// <summary>
        /// Precondition: _watcher must be non-null because the constructor sets it to null and this
        /// method dereferences it, so overrides assign it before calling base. Call it only once
        /// per watcher instance, since each call adds another EventArrived subscription.
        /// </summary>
        public virtual void CheckPrerequisites()
        {
            // check server for correct prerequisites

            // register the event handler and start receiving events
            _watcher.EventArrived += new EventArrivedEventHandler(OnWmiEventData);
            _watcher.Start();
        }

        public static DateTime ConvertDmtfStringtoDateTime(string dmtfDateTime)
        {
            // The fields start at DateTime.MinValue's parts (year 1, month 1, day 1, 00:00:00),
            // and these values are kept for any field written as asterisks.
            int year = DateTime.MinValue.Year;
            int month = DateTime.MinValue.Month;
            int day = DateTime.MinValue.Day;
            int hour = DateTime.MinValue.Hour;
            int minute = DateTime.MinValue.Minute;
            int second = DateTime.MinValue.Second;
            int milisecond = 0;
            string dmtf = dmtfDateTime;
            DateTime initializer = DateTime.MinValue;
            IFormatProvider provider = (IFormatProvider)CultureInfo.InvariantCulture.GetFormat(typeof(int));
            long ticks = 0;

            try
            {
                string value = string.Empty;
                //  yyyymmddHHMMSS.mmmmmmsUUU
                // 01234567890123456789012345
                //           1         2

                value = dmtf.Substring(0, 4);
                // Each field is read from a fixed offset, and an all-asterisk field leaves the
                // default in place. For example, "103045" at offsets 8 to 13 gives hour 10, minute
                // 30 and second 45.
                if ("****" != value)
                {
                    year = int.Parse(value, provider);
                }

                value = dmtf.Substring(4, 2);
                if ("**" != value)
                {
                    month = int.Parse(value, provider);
                }

                value = dmtf.Substring(6, 2);
                if ("**" != value)
                {
                    day = int.Parse(value, provider);
                }

                value = dmtf.Substring(8, 2);
                if ("**" != value)
                {
                    hour = int.Parse(value, provider);
                }

                value = dmtf.Substring(10, 2);
                if ("**" != value)
                {
                    minute = int.Parse(value, provider);
                }

                value = dmtf.Substring(12, 2);
                if ("**" != value)
                {
                    second = int.Parse(value, provider);
                }

                // Offset 14 is the dot, so the six microsecond digits start at 15; one microsecond
                // is 10 ticks, so "123456" gives 1,234,560 ticks, or 0.123456 s.
                value = dmtf.Substring(15, 6);
                if ("******" != value)
                {
                    ticks = long.Parse(value, (IFormatProvider)CultureInfo.InvariantCulture.GetFormat(typeof(long))) * 10;
                }

                // Any negative part ends the conversion with DateTime.MinValue, which callers test
                // for as the failure value.
                if (year < 0 || month < 0 || day < 0 || hour < 0 || minute < 0 || second < 0 || ticks < 0)
                {
                    PluginLog.TraceMsg("{0} DMTF string is of invalid length, {1}", dmtf, dmtf.Length);

                    return initializer;
                }
            }
            catch
            {
                // A short string, a non-numeric field or a parse overflow lands here and also
                // yields DateTime.MinValue; the log text says invalid length for every one of
                // these cases.
                PluginLog.TraceMsg("{0} DMTF string is of invalid length, {1}", dmtf, dmtf.Length);

                return initializer;
            }

            // This runs outside the try, so an out-of-range part such as month 13 throws
            // ArgumentOutOfRangeException to the caller; TryParseDmtfToUtc catches it and returns
            // DateTime.MinValue.
            DateTime result = new DateTime(year, month, day, hour, minute, second, milisecond);
            result = result.AddTicks(ticks);

            return result;
        }

        /// <summary>
        /// Reads a DMTF property from a WMI object and returns it in UTC. It returns
        /// DateTime.MinValue on a length other than 25, a conversion failure or any exception, so
        /// callers must check for that value.
        /// </summary>
        public static DateTime TryParseDmtfToUtc(ManagementBaseObject instance, string propertyName, string providerName)
        {
            DateTime timeFromDmtf = DateTime.MinValue;
            try
            {
                string dmtfDateTime = instance.GetPropertyValue(propertyName).ToString();
                // If the len of the dmtf string is not set, just return the default time
                if (dmtfDateTime.Length == 0 || dmtfDateTime.Length != Sizeofdmtfdatetime)
                {
                    PluginLog.TraceMsg("{0} DMTF string is of invalid length, {1}", dmtfDateTime, dmtfDateTime.Length);

                    return default(DateTime);
                }

                // determine if the time zone is positive
                string timeZoneString = dmtfDateTime.Substring(dmtfDateTime.Length - 3, 3);
                // The last four characters are the sign and the minute offset from UTC; they are
                // cut off before the date-time part is converted.
                string positiveOrNegative = dmtfDateTime.Substring(dmtfDateTime.Length - 4, 1);

                // preapare the datetime and timezone strings
                string dmtfDateTimeString = dmtfDateTime.Substring(0, dmtfDateTime.Length - 4);
                IFormatProvider provider = (IFormatProvider)CultureInfo.InvariantCulture.GetFormat(typeof(int));

                // parse the datetime string
                timeFromDmtf = ConvertDmtfStringtoDateTime(dmtfDateTimeString);

                // parse the timezone string
                if (timeFromDmtf != DateTime.MinValue && timeZoneString != "***")
                {
                    int timeZone = int.Parse(timeZoneString, provider);
                    // A positive offset is subtracted and a negative one added to reach UTC: local
                    // 10:30 with +060 becomes 09:30, and with -300 becomes 15:30.
                    timeFromDmtf = positiveOrNegative.Contains("+") ? timeFromDmtf.AddMinutes((timeZone * -1)) : timeFromDmtf.AddMinutes(timeZone);

                    PluginLog.TraceMsg("{0} DMTF to UTC conversion successful, {1}", providerName, timeFromDmtf);
                }
                else
                {
                    // If the offset is asterisks but the date-time parsed, the unadjusted local
                    // value is still returned after this log line.
                    PluginLog.TraceMsg("{0} DMTF to UTC conversion error for date {1}", providerName, dmtfDateTimeString);
                }

                return timeFromDmtf;
            }
            catch (Exception ex)
            {
                PluginLog.TraceMsg("{0} DMTF to UTC conversion error, {1}", providerName, ex.Message);
                return timeFromDmtf;
            }
        }

        // Feature Toggle specific methods

        /// <summary>
        /// Event Handler for FeatureToggle
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="eventArgs">EventArgs of self</param>
        private void OnFeatureToggle(object sender, EventArgs eventArgs)
        {
            //The subkey was added, deleted, or subtree changed
            PluginLog.TraceEntryExit("Registry change for WMI triggered");
            // Re-reads the toggle on every change anywhere under the watched agent key, not only
            // on changes to the FeatureToggle subkey.
            InitializeFeatures();
        }

        /// <summary>
        /// Initializes the features.
        /// </summary>
        private void InitializeFeatures()
        {
            // Reads from the view that matches the OS bitness, the same view the registry watcher
            // uses.
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            RegistryHive hive = RegistryHive.LocalMachine;
            try
            {
                using (RegistryKey rootKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    // Open the subkey for overriding session state
                    using (RegistryKey key = rootKey.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent\FeatureToggle", false))
                    {
                        if (key != null)
                        {
                            // A missing value defaults to 1, which means enabled; a DWORD of 0
                            // gives false and any non-zero value gives true. A value that
                            // Convert.ToBoolean cannot handle throws, is logged, and falls through
                            // to the enabled default.
                            SessionAutoReconnectFeatureEnabled = Convert.ToBoolean(key.GetValue("SessionAutoReconnect", 1));
                            PluginLog.TraceMsg("Session AutoReconnect : {0}", SessionAutoReconnectFeatureEnabled);

                            // Returning here skips the reset below, so the value just read is
                            // kept.
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("Error occurred in reading Registry {0}", ex.Message);
            }

            // Reached when the FeatureToggle key is missing or reading it failed; the feature
            // reverts to enabled even if an earlier read had turned it off.
            SessionAutoReconnectFeatureEnabled = true;
        }
    }
}
