/*
 * Gathers per-session logon and auto-reconnect metrics from WMI events and forwards them on a
 * pipeline. CheckPrerequisites makes sure the configured service is running, builds the event
 * watcher, and creates the push timer and the auto-reconnect caches. Each event goes through
 * OnWmiEventData, which calls PoolWmiData. PoolWmiData sends client and server startup payloads at
 * once, but buffers auto-reconnects in dataCache, and the timer's PushData sends that buffer
 * later. For sessions marked as reconnects in EventWatcher.preparedSessions,
 * CollectEuemStartupData joins the client and server halves in the static EuemReconnectData and
 * raises EventWatcher.OnUxEuemDataCollected once both have arrived.
 */
using Obrotro.Monitor.Diagnostics.Exceptions;
using Obrotro.SessionIdKeyConversion;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;

namespace Obrotro.Monitor.VdaPlugin
{
    public class EuemWmiDataProvider : WmiDataProvider
    {
        /// <summary>
        /// Auto-reconnect payloads waiting for the next timer tick. PoolWmiData adds to it under a
        /// lock on the list itself, and PushData copies it and then clears it. It stays null until
        /// CheckPrerequisites creates it.
        /// </summary>
        private List<VdaCommands.VdaEuemSessionAutoReconnect> dataCache;
        /// <summary>
        /// Fires PushData immediately, because the due time is 0, and then every
        /// AutoReconnectPushInterval seconds.
        /// </summary>
        private Timer dataCollection;
        private readonly object syncLock = new object();
        /// <summary>
        /// Static, so it is shared by every instance. It is keyed by the numeric session id string,
        /// not the session key Guid. It holds a half-built startup record until the matching client
        /// or server half arrives.
        /// </summary>
        public static ConcurrentDictionary<string, UxEuemDataEventArgs> EuemReconnectData = new ConcurrentDictionary<string, UxEuemDataEventArgs>();

        /// <summary>
        /// Holds, for each session key, the time of the last auto-reconnect that was accepted, so
        /// that repeats can be dropped. PushData clears it on each push, so the drop window never
        /// reaches past a push.
        /// </summary>
        private IDictionary<Guid, DateTime> uniqueAutoReconnects;
        /// <summary>
        /// The comparison uses a strict less-than on TotalSeconds, so an event exactly 15 seconds
        /// after the previous one is kept.
        /// </summary>
        public const Double AutoReconnectTimeDiff = 15;  //15 seconds, Filter autoReconnects arriving in 15 seconds from previous
        private EuemWmiConfigSection _euemConfigSection;

        public EuemWmiDataProvider() : base("EuemWmiDataProvider", "EuemWmiConfigSection")
        {
            // _providerConfig comes from the base class. The cast throws if the named section is
            // not an EuemWmiConfigSection, so a wrong section type fails here, at construction.
            _euemConfigSection = (EuemWmiConfigSection)_providerConfig.GetSection(ConfigSectionName);
        }

        public override void CheckPrerequisites()
        {
            PluginLog.TraceMsg("{0} check prerequisites", WmiDataProviderName);
            try
            {
                var euemService = new ServiceController(_euemConfigSection.EuemServiceName);
                // The start-and-wait steps run only when the service is not already running.
                if (euemService.Status != ServiceControllerStatus.Running)
                {
                    try
                    {
                        euemService.Start();
                        // WaitForStatus throws a timeout exception if Running is not reached
                        // within EuemWaitForStatusChange seconds, and that sends control to the
                        // catch below.
                        euemService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(Convert.ToInt32(_euemConfigSection.EuemWaitForStatusChange)));
                    }
                    catch (Exception)
                    {
                        PluginLog.TraceErr("{0} cannot access service {1}, waiting {2} seconds", WmiDataProviderName, _euemConfigSection.EuemServiceName, _euemConfigSection.EuemWaitForStatusChange);
                        // Gives the service a second wait of the same length. For example, a
                        // setting of 30 allows up to about 60 seconds in total. A second timeout
                        // throws again, this time to the outer catch.
                        euemService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(Convert.ToInt32(_euemConfigSection.EuemWaitForStatusChange)));
                        if (euemService.Status != ServiceControllerStatus.Running)
                        {
                            // This exception is caught by the outer handler at the end of the
                            // method, which only logs it. CheckPrerequisites therefore never
                            // throws, but the watcher and timer are not set up on this path.
                            throw new ServiceNotRunningException(String.Format(CultureInfo.InvariantCulture, "cannot access service {0}", _euemConfigSection.EuemServiceName));
                        }
                    }
                }
                try
                {
                    // The watcher is assigned to the base class field before
                    // base.CheckPrerequisites runs. A failure in this block is only logged, and
                    // the timer setup below still runs.
                    _watcher = new ManagementEventWatcher(new ManagementScope(_euemConfigSection.EuemWmiNamespace),
                        new EventQuery(_euemConfigSection.EuemEventQuery));
                    base.CheckPrerequisites();
                    PluginLog.TraceMsg("{0} check prerequisites ok", WmiDataProviderName);
                }
                catch (Exception)
                {
                    PluginLog.TraceErr("{0} check prerequisites failed. Failed to initialize ManagementEventWatcher for {1} namespace.", WmiDataProviderName, _euemConfigSection.EuemWmiNamespace);
                }
                try
                {
                    // Without braces, the lock covers only the single statement that assigns the
                    // timer.
                    lock(syncLock)
                    dataCollection = new Timer(state =>
                    {
                        PushData();
                    }, null, 0, _euemConfigSection.AutoReconnectPushInterval * 1000);
                    // The caches are created after the timer has started with a due time of 0.
                    // PushData returns early while dataCache is still null, so an early tick does
                    // nothing.
                    dataCache = new List<VdaCommands.VdaEuemSessionAutoReconnect>();
                    // A ConcurrentDictionary stored behind the IDictionary field type.
                    uniqueAutoReconnects = new ConcurrentDictionary<Guid, DateTime>();
                    PluginLog.TraceErr("{0} Initialization of auto reconnect data cache ok", WmiDataProviderName);
                }
                catch (Exception ex)
                {
                    PluginLog.TraceErr("{0} Initialization of auto reconnect data cache failed , {1}", WmiDataProviderName, ex.Message);
                    //do nothing SessionAutoReconnect feature will be disabled.
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("{0} check prerequisites failed, {1}", WmiDataProviderName, ex.Message);
            }
        }

        public override void OnWmiEventData(object sender, EventArrivedEventArgs eventArgs)
        {
            // SessionId and UpdateType are read from the event object itself. The detailed metrics
            // are fetched afterwards by separate WMI queries.
            var sessionId = eventArgs.NewEvent.GetPropertyValue("SessionId").ToString();
            var updateType = eventArgs.NewEvent.GetPropertyValue("UpdateType").ToString();
            PluginLog.TraceMsg("{0} event, session id : {1}, updateType : {2}", WmiDataProviderName, sessionId, updateType);

            // Runs for every event, whether or not the session is found in preparedSessions below.
            PoolWmiData(sessionId, updateType);

            //FMA dependency to get username for client startup and reconnect
            PrepareSessionDetails sessionDetail;
            bool isPresent;
            // A non-numeric SessionId makes Convert.ToInt32 throw a FormatException here.
            var sessionKey = Obrotro.SessionIdKeyConversion.SessionIdKeyConversion.SessionIdToSessionKey(Convert.ToInt32(sessionId)).ToString();

            // The entry is written back after setting isConsumed, so the flag is stored whether
            // PrepareSessionDetails is a value type or a reference type.
            lock (EventWatcher.preparedSessions)
            {
                isPresent = EventWatcher.preparedSessions.TryGetValue(sessionKey, out sessionDetail);
                if (isPresent)
                {
                    sessionDetail.isConsumed = true;
                    EventWatcher.preparedSessions[sessionKey] = sessionDetail;
                }
            }

            if (isPresent)
            {
                // Only reconnecting sessions take part in pairing the startup halves. First logons
                // are handled by PoolWmiData alone.
                if(sessionDetail.isReconnect)
                {
                    CollectEuemStartupData(sessionId, updateType, sessionDetail);
                }
            }
            else
            {
                // The startup payloads from PoolWmiData were already sent. Only the pairing step
                // is skipped here.
                PluginLog.TraceErr("SessionKey {0} not found in PreparedSessions", sessionKey);
            }

        }

        /// <summary>
        /// Builds one container per event and picks a branch by comparing updateType with the
        /// configured ClientStartup, ServerStartup and AutoReconnect names. Any other type adds no
        /// payload, so nothing is sent.
        /// </summary>
        protected void PoolWmiData(string sessionId, string updateType)
        {
            var euemData = new VdaCommands.VdaDataContainer(PipelineName, WmiDataProviderName);

            var payloads = new List<VdaCommands.VdaEventPayload>();
            euemData.Payloads = payloads;

            try
            {
                if (updateType.CompareTo(_euemConfigSection.ClientStartup) == 0)
                {
                    // The query string from config is formatted with the session id as its {0}
                    // argument.
                    var euemWmiObject = new ManagementObjectSearcher(_euemConfigSection.EuemWmiNamespace, string.Format(_euemConfigSection.EuemClientStartupQuery, sessionId));
                    foreach (ManagementObject instance in euemWmiObject.Get())
                    {
                        // May be null when one of the client timestamps is missing. The payload is
                        // still sent.
                        var hdxStart = CalculateHDXStartupDateTime(instance);

                        // Urgent is set when the Urgent bit is present in the configured flags
                        // value for this payload type.
                        var clientStartup = new VdaCommands.VdaEuemLogonClientStartup()
                        {
                            SessionId = sessionId,
                            SessionKey = Guid.Empty,
                            HdxStart = hdxStart,
                            COCD = uint.Parse(instance.GetPropertyValue("COCD").ToString()),
                            Urgent = ((VdaCommands.VdaEventPayload.PayloadFlags)_payloadConfigSection.VdaEuemLogonClientStartup & VdaCommands.VdaEventPayload.PayloadFlags.Urgent) == VdaCommands.VdaEventPayload.PayloadFlags.Urgent
                        };
                        euemData.Payloads.Add(clientStartup);
                        PluginLog.TraceMsg("{0} received ClientStartup payload", WmiDataProviderName);
                    }
                }
                else if (updateType.CompareTo(_euemConfigSection.ServerStartup) == 0)
                {
                    var euemWmiObject = new ManagementObjectSearcher(_euemConfigSection.EuemWmiNamespace, string.Format(_euemConfigSection.EuemServerStartupQuery, sessionId));
                    foreach (ManagementObject instance in euemWmiObject.Get())
                    {
                        // StartTime returns a string filled with zeros when the connection is broken
                        // https://docs.microsoft.com/en-us/windows/desktop/taskservice/principal
                        DateTime? vdaStart = ManagementDateTimeConverter.ToDateTime(instance.GetPropertyValue("StartTime").ToString()).ToUniversalTime();
                        // ToDateTime always returns a value, so the null test here always passes.
                        // The year-1 test is what treats a zero-filled StartTime as missing, and
                        // HdxEnd is then sent as null.
                        if (vdaStart != null && vdaStart.Value.Year.Equals(DateTime.MinValue.Year))
                        {
                            PluginLog.TraceMsg("{0} ServerStartup.StartTime invalid, {1}", WmiDataProviderName, vdaStart?.ToString());
                            vdaStart = null;
                        }

                        var serverStartup = new VdaCommands.VdaEuemLogonServerStartup()
                        {
                            SessionId = sessionId,
                            SessionKey = Guid.Empty,
                            HdxEnd = vdaStart,
                            CASD = uint.Parse(instance.GetPropertyValue("CASD").ToString()),
                            CONSD = uint.Parse(instance.GetPropertyValue("CONSD").ToString()),
                            COSD = uint.Parse(instance.GetPropertyValue("COSD").ToString()),
                            Urgent = ((VdaCommands.VdaEventPayload.PayloadFlags)_payloadConfigSection.VdaEuemLogonServerStartup & VdaCommands.VdaEventPayload.PayloadFlags.Urgent) == VdaCommands.VdaEventPayload.PayloadFlags.Urgent
                        };
                        euemData.Payloads.Add(serverStartup);
                        PluginLog.TraceMsg("{0} received ServerStartup payload", WmiDataProviderName);
                    }
                }
                else if (updateType.CompareTo(_euemConfigSection.AutoReconnect) == 0)
                {
                    // Returns before SendData. Nothing has been added to the payloads at this
                    // point, so no send is lost.
                    if (!SessionAutoReconnectFeatureEnabled)
                    {
                        //Do not add in payload if feature is disabled.
                        return;
                    }

                    var autoReconnectWmiObject = new ManagementObjectSearcher(_euemConfigSection.EuemWmiNamespace, string.Format(_euemConfigSection.EuemAutoReconnectQuery, sessionId));
                    foreach (ManagementObject instance in autoReconnectWmiObject.Get())
                    {
                        //Currently we are just dropping AutoReconnec events received with in 15 seconds of previous same kind.
                        PluginLog.TraceMsg("{0} Getting session key for session id reconnect", WmiDataProviderName);
                        Guid sessionKey = Obrotro.SessionIdKeyConversion.SessionIdKeyConversion.SessionIdToSessionKey(Convert.ToInt32(sessionId));
                        DateTime lastReceivedAutoReconnect;
                        // For example, if the stored time for this session is 10 seconds before
                        // now, the instance is dropped; if it is 15 or more seconds before now, it
                        // is kept.
                        if (uniqueAutoReconnects.TryGetValue(sessionKey, out lastReceivedAutoReconnect) == true)
                        {
                            if (DateTime.UtcNow.Subtract(lastReceivedAutoReconnect).TotalSeconds < AutoReconnectTimeDiff)
                            {
                                PluginLog.TraceMsg("{0} Dropping the auto-reconnect payload as it is received within {1} seconds of previous", WmiDataProviderName, AutoReconnectTimeDiff);
                                continue;
                            }
                        }
                        var autoRecon = new VdaCommands.VdaEuemSessionAutoReconnect()
                        {
                            SessionId = sessionId,
                            SessionKey = sessionKey,
                            AutoReconnectCount = uint.Parse(instance.GetPropertyValue("ReconnectCount").ToString()),
                            AutoReconnectType = uint.Parse(instance.GetPropertyValue("ReconnectType").ToString()),
                            //Tentatively setting the value as string. WMI object returns it as uint
                            TimeStamp = instance.GetPropertyValue("Timestamp").ToString()
                        };
                        // Auto-reconnects go into the buffer, not into euemData, so they are sent
                        // only by PushData. The lock keeps this Add from running at the same time
                        // as the Clear in PushData.
                        lock(dataCache)
                        dataCache.Add(autoRecon);
                        // Records the payload's EventTime as the new reference point for the drop
                        // window.
                        uniqueAutoReconnects[sessionKey] = autoRecon.EventTime;
                        PluginLog.TraceMsg("{0} received AutoReconnect payload", WmiDataProviderName);

                    }
                }
            }
            catch (Exception ex)
            {
                // An exception part-way through a loop is only logged. Any payloads added before
                // it are still sent below.
                PluginLog.TraceErr("{0} exception, {1}", WmiDataProviderName, ex.Message);
            }

            if(euemData.Payloads.Any())
            {
                PluginLog.TraceMsg("{0} send EUEM payload on the pipeline", WmiDataProviderName);
                SendData(euemData);
            }
        }

        /// <summary>
        /// Joins the client (SCD) and server (SSSD) halves for one session, whichever arrives
        /// first. For example, if ClientStartup comes first, an entry holding SCD is stored. A
        /// later ServerStartup finds that entry, fills in SSSD, raises the event when both values
        /// are below the ceiling, and removes the entry.
        /// </summary>
        public void CollectEuemStartupData(string sessionId, string updateType, PrepareSessionDetails sessionDetails)
        {
            UxEuemDataEventArgs euemStartUpData;
            // Both SCD and SSSD must be strictly below this ceiling for the event to be raised.
            // For example, SCD 1200 with SSSD 60000 is not raised.
            var maxStartUpDuration = (uint)60000;

            try
            {
                if (updateType.CompareTo(_euemConfigSection.ClientStartup) == 0)
                {
                    var euemWmiObject = new ManagementObjectSearcher(_euemConfigSection.EuemWmiNamespace, string.Format(_euemConfigSection.EuemClientStartupQuery, sessionId));
                    foreach (ManagementObject instance in euemWmiObject.Get())
                    {
                        if (EuemReconnectData.TryGetValue(sessionId, out euemStartUpData))
                        {
                            euemStartUpData.SCD = uint.Parse(instance.GetPropertyValue("SCD").ToString());
                            euemStartUpData.eventTime = DateTime.UtcNow;

                            if (euemStartUpData.SSSD < maxStartUpDuration && euemStartUpData.SCD < maxStartUpDuration)
                            {
                                EventWatcher.OnUxEuemDataCollected(euemStartUpData);
                            }
                            UxEuemDataEventArgs removedPair;
                            // The entry is removed whether or not the event was raised, so a pair
                            // that is out of range is discarded.
                            EuemReconnectData.TryRemove(sessionId, out removedPair);
                        }
                        else
                        {
                            euemStartUpData = new UxEuemDataEventArgs()
                            {
                                sessionid = Obrotro.SessionIdKeyConversion.SessionIdKeyConversion.SessionIdToSessionKey(Convert.ToInt32(sessionId)),
                                isReconnect = sessionDetails.isReconnect,
                                username = sessionDetails.userName,
                                SCD = uint.Parse(instance.GetPropertyValue("SCD").ToString()),
                            };
                            // Adds the first half, replacing any entry already stored for this
                            // session id.
                            EuemReconnectData.AddOrUpdate(sessionId, euemStartUpData, (key, oldValue) => euemStartUpData);
                        }
                    }
                }
                else if (updateType.CompareTo(_euemConfigSection.ServerStartup) == 0)
                {
                    var euemWmiObject = new ManagementObjectSearcher(_euemConfigSection.EuemWmiNamespace, string.Format(_euemConfigSection.EuemServerStartupQuery, sessionId));
                    foreach (ManagementObject instance in euemWmiObject.Get())
                    {
                        if (EuemReconnectData.TryGetValue(sessionId, out euemStartUpData))
                        {
                            // This mirrors the client branch above, with the roles of SSSD and SCD
                            // swapped.
                            euemStartUpData.SSSD = uint.Parse(instance.GetPropertyValue("SSSD").ToString());
                            euemStartUpData.eventTime = DateTime.UtcNow;

                            if (euemStartUpData.SSSD < maxStartUpDuration && euemStartUpData.SCD < maxStartUpDuration)
                            {
                                EventWatcher.OnUxEuemDataCollected(euemStartUpData);
                            }                            
                            UxEuemDataEventArgs removedPair;
                            EuemReconnectData.TryRemove(sessionId, out removedPair);
                        }
                        else
                        {
                            euemStartUpData = new UxEuemDataEventArgs()
                            {
                                sessionid = Obrotro.SessionIdKeyConversion.SessionIdKeyConversion.SessionIdToSessionKey(Convert.ToInt32(sessionId)),
                                isReconnect = sessionDetails.isReconnect,
                                username = sessionDetails.userName,
                                SSSD = uint.Parse(instance.GetPropertyValue("SSSD").ToString()),
                            };
                            EuemReconnectData.AddOrUpdate(sessionId, euemStartUpData, (key, oldValue) => euemStartUpData);
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // Any WMI or parse failure is only logged. A half already stored stays in
                // EuemReconnectData.
                PluginLog.TraceErr("{0} exception, {1}", WmiDataProviderName, ex.Message);
            }
        }

        /// <summary>
        /// Runs on the timer thread. It sends every buffered auto-reconnect as one container
        /// payload, then resets the buffer and the drop window.
        /// </summary>
        private void PushData()
        {
            // Skips the push while the base class has no pipeline or provider name.
            if (PipelineName == null || WmiDataProviderName == null)
            {
                PluginLog.TraceMsg("{0} Pipeline not initialized. Returning Push Data for auto-reconnect", WmiDataProviderName);
                return;
            }
            // An empty buffer sends nothing and leaves uniqueAutoReconnects unchanged.
            if (dataCache == null || dataCache.Count == 0)
            {
                return;
            }

            var euemData = new VdaCommands.VdaDataContainer(PipelineName, WmiDataProviderName);

            var payloads = new List<VdaCommands.VdaEventPayload>();
            euemData.Payloads = payloads;

            var autoReconnects = new VdaCommands.VdaEuemAutoReconnectsContainer();
            // Copies the buffer into a new list, so clearing dataCache afterwards does not empty
            // the list that was sent.
            autoReconnects.sessionAutoReconnects = new List<VdaCommands.VdaEuemSessionAutoReconnect>(dataCache);
            autoReconnects.Urgent = ((VdaCommands.VdaEventPayload.PayloadFlags)_payloadConfigSection.VdaEuemAutoReconnectsContainer & VdaCommands.VdaEventPayload.PayloadFlags.Urgent) == VdaCommands.VdaEventPayload.PayloadFlags.Urgent;

            euemData.Payloads.Add(autoReconnects);

            SendData(euemData);

            PluginLog.TraceMsg("{0} Completed sending the auto-reconnect data", WmiDataProviderName);

            // The buffer is emptied only after SendData returns.
            lock(dataCache)
            dataCache.Clear();

            // Clearing here means the 15-second drop window starts again after each push.
            uniqueAutoReconnects.Clear();
        }

        /// <summary>
        /// Maps the client's event time onto the VDA clock. It adds the client-side gap (Timestamp
        /// minus ClientSendTimestamp) to WfIcaTimestamp. It returns null when any of the three
        /// timestamps has year 1.
        /// </summary>
        private DateTime? CalculateHDXStartupDateTime(ManagementObject instance)
        {
            // Timestamps returned by the client (ClientSendTimestamp, WfIcaTimestamp and Timestamp) should be in UTC
            var clientSendTimestamp = ManagementDateTimeConverter.ToDateTime(instance.GetPropertyValue("ClientSendTimestamp").ToString());
            if (clientSendTimestamp.Year.Equals(DateTime.MinValue.Year))
            {
                PluginLog.TraceMsg("{0} ClientStartup.ClientSendTimestamp invalid {1}, HDX start cannot be calculated", WmiDataProviderName, clientSendTimestamp.ToString());
                return null;
            }

            var clientRecvVdaWinstationStartTimestamp = ManagementDateTimeConverter.ToDateTime(instance.GetPropertyValue("WfIcaTimestamp").ToString());
            if (clientRecvVdaWinstationStartTimestamp.Year.Equals(DateTime.MinValue.Year))
            {
                PluginLog.TraceMsg("{0} ClientStartup.WfIcaTimestamp invalid {1}, HDX start cannot be calculated", WmiDataProviderName, clientRecvVdaWinstationStartTimestamp.ToString());
                return null;
            }

            var eventTime = ManagementDateTimeConverter.ToDateTime(instance.GetPropertyValue("Timestamp").ToString());
            if (eventTime.Year.Equals(DateTime.MinValue.Year))
            {
                PluginLog.TraceMsg("{0} ClientStartup.Timestamp invalid {1}, HDX start cannot be calculated", WmiDataProviderName, eventTime.ToString());
                return null;
            }
            // For example, with ClientSendTimestamp 12:00:00.000, Timestamp 12:00:02.500 and
            // WfIcaTimestamp 12:00:01.000, the result is 12:00:03.500, converted to UTC.
            return (clientRecvVdaWinstationStartTimestamp.Add(eventTime.Subtract(clientSendTimestamp))).ToUniversalTime();
        }
    }

    /// <summary>
    /// A configuration section with one required string attribute. If the attribute is missing,
    /// loading the section fails, and the value is exposed as a raw string.
    /// </summary>
    public class HotfixConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("HotfixHashResendPeriod", IsRequired = true)]
        public string HotfixHashResendPeriod
        {
            get { return (string)this["HotfixHashResendPeriod"]; }
            set { this["HotfixHashResendPeriod"] = value; }
        }
    }
}
