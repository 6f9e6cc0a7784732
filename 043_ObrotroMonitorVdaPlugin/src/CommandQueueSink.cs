/*
 * Collects VDA event payloads from the pipeline and forwards them through a registered command
 * receiver. Logon-related session payloads are held back so they can be merged into one logon
 * duration record per session. ProcessData sends most payloads straight on, but routes session
 * payloads into three MemoryCache instances keyed by session GUID, one per payload type. Only UPM
 * logon entries carry an update callback. When one expires, OnPayloadUpdate calls JoinPayloads to
 * pull the matching entries from all three caches, check the timings against the session
 * validation timestamp and send the result unless the session is flagged as a reconnection. Cache
 * changes and the per-session UPM expiry dictionary are guarded by cacheLockObject, and the
 * constructor calls Start so the receiver exists before sends happen.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Runtime.Caching;
using System.Threading;

using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Diagnostics.Exceptions;
using Obrotro.SessionIdKeyConversion;

namespace Obrotro.Monitor.VdaPlugin
{
    public class CommandQueueSink : AbstractVdaPlugin, IPipelineSink
    {
        #region private member variables

        /// <summary>
        /// Serialises the session key lookup in ProcessSessionPayload.
        /// </summary>
        protected readonly object eventLockObject = new object();
        /// <summary>
        /// Guards the three caches and UpmPayloadAbsoluteExpiration; AddPayloadToCache,
        /// OnPayloadUpdate (and so JoinPayloads) and ReinsertUpmLogonData all take it.
        /// </summary>
        protected readonly object cacheLockObject = new object();

        /// <summary>
        /// Each cache maps a session key GUID string to the latest payload of one type; the cache
        /// name is that type's full name, which CachedPayloads compares with the payload's type to
        /// skip its own cache.
        /// </summary>
        protected MemoryCache VdaEuemLogonClientStartupCache;
        protected MemoryCache VdaEuemLogonServerStartupCache;
        /// <summary>
        /// The only cache whose entries get an update callback, so the expiry of a UPM entry is
        /// what starts a join.
        /// </summary>
        protected MemoryCache VdaUpmLogonCache;

        // Keep track of each sessions payload cache expiry time which is updated each time a new payload is 
        // added to the UPM logon cache. This is used for cases where the expiry time may be set too short.
        protected Dictionary<Guid, DateTimeOffset> UpmPayloadAbsoluteExpiration;

        /// <summary>
        /// Plugin-wide handler taken from MonitorVdaPlugin; invoked asynchronously for unexpected
        /// exceptions in ProcessData and OnPayloadUpdate.
        /// </summary>
        protected MonitorVdaPlugin.PluginExceptionHandler _exceptionHandler;

        // Session validation timestamps of current and historical sessions, each item tagged 
        // with a flag indicating whether the session is a reconnection.
        public static ConcurrentDictionary<Guid, Tuple<DateTime, bool>> SessionValidationTimestamp;

        /// <summary>
        /// Runtime type name, so a derived sink logs under its own name.
        /// </summary>
        protected string CommandQueueName;

        /// <summary>
        /// Created in Start and cleared in Stop; SendPayload hands it to each payload to send
        /// through.
        /// </summary>
        protected VdaCommandReceiver vdaCommandReceiver;
        protected VdaSessionEventListener vdaSessionEventListener;
        /// <summary>
        /// Both sections are read once in the constructor: the command queue section supplies
        /// expirations and duration limits, the payload section supplies per-type flags such as
        /// Urgent.
        /// </summary>
        protected CommandQueueConfigSection _commandQueueConfig;
        protected PayloadConfigSection _payloadConfigSection;

        #endregion
        #region constructors

        /// <summary>
        /// Builds all state first and calls Start last, so an instance is registered as soon as it
        /// is constructed and no separate start call is needed.
        /// </summary>
        public CommandQueueSink()
        {
            _exceptionHandler = MonitorVdaPlugin._exceptionHandler;
            CommandQueueName = GetType().Name;
            PluginLog.TraceMsg("{0} create", CommandQueueName);

            vdaCommandReceiver = null;
            vdaSessionEventListener = null;

            // The static dictionary is reassigned here, so constructing an instance starts it
            // empty for every reader of the static.
            SessionValidationTimestamp = new ConcurrentDictionary<Guid, Tuple<DateTime, bool>>();
            UpmPayloadAbsoluteExpiration = new Dictionary<Guid, DateTimeOffset>();

            // The config file is looked up beside the executing assembly rather than through the
            // host's own config; the mapped file is opened once per section.
            var execFileMap = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), MonitorVdaPlugin.PluginConfigName) };
            _commandQueueConfig = (CommandQueueConfigSection)ConfigurationManager.OpenMappedExeConfiguration(execFileMap, ConfigurationUserLevel.None).GetSection("CommandQueueConfigSection");
            _payloadConfigSection = (PayloadConfigSection)ConfigurationManager.OpenMappedExeConfiguration(execFileMap, ConfigurationUserLevel.None).GetSection("PayloadConfigSection");

            // Create all of the event command caches
            VdaEuemLogonClientStartupCache = new MemoryCache(typeof(VdaEuemLogonClientStartup).ToString());
            // Cache names come from type full names, the same strings GetType().ToString() gives
            // for payloads of those types.
            VdaEuemLogonServerStartupCache = new MemoryCache(typeof(VdaEuemLogonServerStartup).ToString());
            VdaUpmLogonCache = new MemoryCache(typeof(VdaUpmLogon).ToString());

            MaxQueueItemsBeforeProcessing = 10;

            Start();
        }
        /// <summary>
        /// Deregisters if Stop was never called; if Stop already ran, both null branches there only
        /// log errors.
        /// </summary>
        ~CommandQueueSink()
        {
            PluginLog.TraceMsg("{0} end", CommandQueueName);
            Stop();
        }
        #endregion
        
        #region variable properties

        public String Name { get; set; }
        public static bool VdaRegistered { get; set; }
        #endregion
        #region protected methods

        /// <summary>
        /// Convert.ToInt32 throws FormatException or OverflowException for a non-numeric or
        /// out-of-range id; that exception ends the current ProcessData batch through its general
        /// catch.
        /// </summary>
        protected Guid GetSessionKey(string sessionId)
        {
            return SessionIdKeyConversion.SessionIdKeyConversion.SessionIdToSessionKey(Convert.ToInt32(sessionId));
        }


        /// <summary>
        /// Every exception from sending is caught and only traced here, so a failed send neither
        /// reaches the plugin exception handler nor stops the rest of a batch.
        /// </summary>
        protected virtual void SendPayload(VdaEventPayload payload)
        {
             try
            {
                payload.SendPayload(vdaCommandReceiver,
                                                                            "Monitor",
                                                                            payload.Urgent);

                PluginLog.TraceMsg(payload.FormatTraceMsg(VdaEventPayload.PayloadMsgType.MSG_PAYLOAD_SENT, CommandQueueName));

            }
            catch (Exception ex)
            {
                PluginLog.TraceMsg("{0} exception, {1}, {2}", CommandQueueName, ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Creates a new receiver and session event listener and registers both through the base
        /// class.
        /// </summary>
        public void Start()
        {
            PluginLog.TraceMsg("{0} start", CommandQueueName);
            vdaCommandReceiver = new VdaCommandReceiver();
            RegisterCommandReceiver(vdaCommandReceiver);
            vdaSessionEventListener = new VdaSessionEventListener();
            RegisterSessionEventListener(vdaSessionEventListener);
        }

        /// <summary>
        /// Deregisters and nulls both references, so a second call, for example from the finalizer,
        /// only logs errors instead of deregistering twice.
        /// </summary>
        public void Stop()
        {
            PluginLog.TraceMsg("{0} stop", CommandQueueName);
            if (vdaCommandReceiver != null)
            {
                DeregisterCommandReceiver(vdaCommandReceiver);
                vdaCommandReceiver = null;
            }
            else
            {
                PluginLog.TraceErr("{0} command receiver found null on de-registration", CommandQueueName);
            }
            if (vdaSessionEventListener != null)
            {
                DeregisterSessionEventListener(vdaSessionEventListener);
                vdaSessionEventListener = null;
            }
            else
            {
                PluginLog.TraceErr("{0} session event listener found null on de-registration", CommandQueueName);
            }
        }
        #endregion


        #region vda message handlers

        /// <summary>
        /// Exposes OnEvent as the pipeline provider handler; events enter through the inherited
        /// AddToQueue and come back in batches through ProcessData.
        /// </summary>
        public ProviderHandler EventHandler
        {
            get
            {
                return this.OnEvent;
            }
        }

        public MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }

        /// <summary>
        /// The sender is ignored; only the data container is queued.
        /// </summary>
        protected virtual void OnEvent(Object sender, IDataContainer payload)
        {
           AddToQueue(payload);
        }




        /// <summary>
        /// The try wraps the whole loop, so an exception from any container or session payload
        /// skips the rest of the batch. Only exception types other than BadConfigurationException
        /// and InvalidCastException are passed on to the plugin exception handler.
        /// </summary>
        protected override void ProcessData(Collection<IDataContainer> data)
        {
            try
            {
                foreach (IDataContainer container in data)
                {
                    // Validate that an node/ADM is registered with the Broker
                    if (!VdaRegistered)
                    {
                        PluginLog.TraceMsg("{0} not registered with the Broker, payload dropped.", CommandQueueName);                        
                    }

                    if (container is VdaDataContainer vdaData)
                    {
                        foreach (VdaEventPayload eventPayload in vdaData.Payloads)
                        {
                            // Exact type checks: LogonMetricsData and VdaAnalyticsData are session
                            // payloads that bypass caching and are sent at once, while every other
                            // session payload takes the cache path; a subclass of either would be
                            // cached, since GetType is compared exactly.
                            if (eventPayload is VdaSessionPayload &&
                                    eventPayload.GetType() != typeof(LogonMetricsData) &&
                                   eventPayload.GetType() != typeof(VdaAnalyticsData))
                            {
                                ProcessSessionPayload(eventPayload);
                            }
                            else
                            {
                                SendPayload(eventPayload);
                            }
                        }
                    }
                    else
                    {
                        // A container of any other type throws, and the BadConfigurationException
                        // catch below only logs it.
                        throw new BadConfigurationException("{0} {1} is not configured to handle data of type {2}", CommandQueueName, GetType().Name,container.GetType().Name);
                    }
                }
            }
            catch (BadConfigurationException ex)
            {
                PluginLog.TraceErr("{0} exception, {1}, {2}", CommandQueueName, ex.Message, ex.InnerException);
            }
            catch (InvalidCastException ex)
            {
                PluginLog.TraceErr("{0} exception, {1}, {2}", CommandQueueName, ex.Message, ex.InnerException);
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("{0} exception, {1}, {2}", CommandQueueName, ex.Message, ex.InnerException);
                // Invoked asynchronously with a callback that ends the call, so ProcessData
                // returns without waiting for the handler.
                _exceptionHandler.BeginInvoke(this, ex, result => { _exceptionHandler.EndInvoke(result); }, _exceptionHandler);
            }            
        }

        /// <summary>
        /// The expiry is computed before the lock, from how many other caches already hold the
        /// session. A session payload of a type none of the branches match is neither cached nor
        /// sent.
        /// </summary>
        protected void AddPayloadToCache(VdaSessionPayload eventPayload)
        {
            // Invalid UPM payloads are dropped here without logging; a null payload throws from
            // the validator instead.
            if (!VdaPayloadIsValid(eventPayload))
            {
                return;
            }

            // Attached only to UPM entries below; EUEM entries have no callback, so they leave
            // their caches only through JoinPayloads or by expiring silently.
            var cacheCallback = new CacheEntryUpdateCallback(OnPayloadUpdate);
            var policy = new CacheItemPolicy() { Priority = CacheItemPriority.Default, AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(DetermineItemExpiration(eventPayload)) };
           
            lock (cacheLockObject)
            {
                if (eventPayload.GetType() == typeof(VdaUpmLogon))
                {
                    if (eventPayload is VdaUpmLogon upmLogonPayload)
                    {
                        policy.UpdateCallback = cacheCallback;
                        // A repeat UPM for the same session replaces the entry but can't push its
                        // expiry past the one recorded for the first UPM. Example: a first UPM at
                        // T with a 30 second PayloadExpiration records T+30; a second at T+10 that
                        // computes T+40 is clamped to T+30, while one computing T+10 keeps T+10.
                        if (VdaUpmLogonCache.Contains(upmLogonPayload.SessionKey.ToString()))
                        {
                            // Ensure policy expiration time is not greater than the other trigger
                            if (UpmPayloadAbsoluteExpiration.ContainsKey(upmLogonPayload.SessionKey) &&
                                DateTimeOffset.Compare(policy.AbsoluteExpiration, UpmPayloadAbsoluteExpiration[upmLogonPayload.SessionKey]) > 0)
                            {
                                policy.AbsoluteExpiration = UpmPayloadAbsoluteExpiration[upmLogonPayload.SessionKey];
                                PluginLog.TraceMsg("{0} cache {1}, payload key {2}, expiration set to {3} seconds", CommandQueueName, VdaUpmLogonCache.Name, eventPayload.SessionKey, policy.AbsoluteExpiration.Offset.TotalSeconds);
                            }
                            // Remove then Set installs the new payload with the possibly clamped
                            // policy.
                            VdaUpmLogonCache.Remove(upmLogonPayload.SessionKey.ToString());
                            VdaUpmLogonCache.Set(upmLogonPayload.SessionKey.ToString(), upmLogonPayload, policy);
                            PluginLog.TraceMsg("{0} cache {1}, updated payload with key {2}", CommandQueueName, VdaUpmLogonCache.Name, eventPayload.SessionKey);
                        }
                        else
                        {
                            // Records the first UPM's expiry for this session; JoinPayloads
                            // removes the record once the UPM is joined.
                            UpmPayloadAbsoluteExpiration[upmLogonPayload.SessionKey] = policy.AbsoluteExpiration;
                            VdaUpmLogonCache.Set(eventPayload.SessionKey.ToString(), upmLogonPayload, policy);
                            PluginLog.TraceMsg("{0} cache {1}, added payload with key {2}", CommandQueueName, VdaUpmLogonCache.Name, eventPayload.SessionKey.ToString());
                        }
                    }
                    else
                    {
                        PluginLog.TraceMsg("{0} null UPM payload found", CommandQueueName);
                    }
                }
                else if (eventPayload.GetType() == typeof(VdaEuemLogonClientStartup))
                {
                    // The same key overwrites any earlier payload of this type, together with its
                    // expiry.
                    VdaEuemLogonClientStartupCache.Set(eventPayload.SessionKey.ToString(), eventPayload, policy);                    
                    PluginLog.TraceMsg("{0} cache {1}, added payload with key {2}", CommandQueueName, VdaEuemLogonClientStartupCache.Name, eventPayload.SessionKey.ToString());
                }
                else if (eventPayload.GetType() == typeof(VdaEuemLogonServerStartup))
                {
                    VdaEuemLogonServerStartupCache.Set(eventPayload.SessionKey.ToString(), eventPayload, policy);
                    PluginLog.TraceMsg("{0} cache {1}, added payload with key {2}", CommandQueueName, VdaEuemLogonServerStartupCache.Name, eventPayload.SessionKey.ToString());
                }
            }
        }

        /// <summary>
        /// Registered as the UPM entries' UpdateCallback, which MemoryCache calls before removing
        /// an expiring entry, so the entry can still be read from arguments.Source here.
        /// </summary>
        protected void OnPayloadUpdate(CacheEntryUpdateArguments arguments)
        {
            lock (cacheLockObject)
            { 
                if (arguments == null)
                {
                    return;
                }
                if(arguments.Source.Contains(arguments.Key))
                {
                    if (arguments.Source.GetCacheItem(arguments.Key).Value is VdaSessionPayload tempPayload)
                    {
                        try
                        {
                            PluginLog.TraceErr("{0} payload expired, key {1}, type {2}", CommandQueueName, tempPayload.SessionKey.ToString(), tempPayload.GetType());

                            // JoinPayloads has already taken the matching entries out of all three
                            // caches, so a zero result still leaves them removed, apart from a UPM
                            // copy it may have queued for reinsertion.
                            if (JoinPayloads(tempPayload, out var logonDurationPayload) == 0)
                            {
                                PluginLog.TraceErr("{0} payload formation, no cached payloads found for key {1}", CommandQueueName, tempPayload.SessionKey.ToString());
                                return;
                            }

                            // Item2 marks a reconnection; the joined record is then dropped, after
                            // the caches were already emptied.
                            if (SessionValidationTimestamp.ContainsKey(tempPayload.SessionKey) )
                            {
                                if  (SessionValidationTimestamp[tempPayload.SessionKey].Item2)
                                {
                                    PluginLog.TraceErr("{0} payload generated by a session re-connect and subsequently dropped", CommandQueueName, tempPayload.SessionKey.ToString());
                                    return;
                                }
                            }
                            // SendPayload handles its own exceptions, so the catches below see
                            // only failures from the join and the lookups.
                            SendPayload(logonDurationPayload);

                        }
                        catch (InvalidCastException ex)
                        {
                            PluginLog.TraceErr("{0} exception, {1}, {2}", CommandQueueName, ex.Message, ex.InnerException);
                        }
                        catch (Exception ex)
                        {
                            PluginLog.TraceErr("{0} exception, {1}, {2}", CommandQueueName, ex.Message, ex.InnerException);
                            _exceptionHandler.BeginInvoke(this, ex, result => { _exceptionHandler.EndInvoke(result); }, _exceptionHandler);
                        }
                    }
                    else
                    {
                        PluginLog.TraceErr("Expired payload is null");
                    }                
                }
                else
                {
                    PluginLog.TraceErr("{0} cached payload null for key {1}", CommandQueueName, arguments.Key);
                }
            }
        }
        /// <summary>
        /// Counts the caches, other than the one named after the payload's type, that already hold
        /// this session key. Example: a server startup payload arrives while the client startup
        /// cache has the key and the UPM cache does not, giving 1.
        /// </summary>
        private int CachedPayloads(VdaSessionPayload wmiPayload)
        {
            var wmiString = wmiPayload.GetType().ToString();
            var sessionId = wmiPayload.SessionKey.ToString();

            int cachedCount = 0;
            if (VdaEuemLogonClientStartupCache.Name != wmiString)
            {
                if (VdaEuemLogonClientStartupCache.Contains(sessionId))
                {
                    cachedCount++;
                }
            }
            if (VdaEuemLogonServerStartupCache.Name != wmiString)
            {
                if (VdaEuemLogonServerStartupCache.Contains(sessionId))
                {
                    cachedCount++;
                }
            }
            if (VdaUpmLogonCache.Name != wmiString)
            {
                if (VdaUpmLogonCache.Contains(sessionId))
                {
                    cachedCount++;
                }
            }
            return cachedCount;
        }

        /// <summary>
        /// Merges whatever is cached for the session into a new VdaLogonDuration and returns how
        /// many payloads were merged. It returns 0 when no SessionValidate timestamp exists or the
        /// overall timings are out of range. Breakdown intervals that fail their own checks are
        /// nulled rather than failing the whole record.
        /// </summary>
        private int JoinPayloads(VdaSessionPayload wmiPayload, out VdaLogonDuration logonDurationPayload)
        {
            var sessionId = wmiPayload.SessionKey.ToString();
            if (string.IsNullOrEmpty(sessionId))
                throw new InvalidCastException("null cache key");
            
            logonDurationPayload = new VdaLogonDuration();

            // The per-type config value is treated as a flags value; only the Urgent bit is read
            // here.
            VdaEventPayload.PayloadFlags payloadFlags = (VdaEventPayload.PayloadFlags)_payloadConfigSection.VdaLogonDuration;

            logonDurationPayload.Urgent = ((payloadFlags & VdaEventPayload.PayloadFlags.Urgent) == VdaEventPayload.PayloadFlags.Urgent);
            var objectCounter = 0;
            

            // Each found entry is re-set with this policy, which expires now and has no update
            // callback, before it is removed.
            CacheItemPolicy policy = new CacheItemPolicy()
            {
                Priority = CacheItemPriority.Default,
                AbsoluteExpiration = DateTimeOffset.UtcNow,
                UpdateCallback = null
            };

            // Caches are read in the order client, server, UPM, so by the time the UPM switch
            // runs, objectCounter is 1 plus the number of EUEM payloads found.
            if (VdaEuemLogonClientStartupCache.Contains(sessionId))
            {
                var tempPayload = VdaEuemLogonClientStartupCache.GetCacheItem(sessionId).Value as VdaEventPayload;
                if (tempPayload != null)
                {
                    logonDurationPayload.LoadPayload(tempPayload);

                    VdaEuemLogonClientStartupCache.Set(sessionId, tempPayload, policy);
                    objectCounter++;
                    VdaEuemLogonClientStartupCache.Remove(sessionId);
                    PluginLog.TraceMsg("{0} cache {1}, removed key {2}", CommandQueueName, VdaEuemLogonClientStartupCache.Name, sessionId);
                }
                else
                {
                    PluginLog.TraceMsg("{0} cache {1}, null payload found for key {2}, ignoring", CommandQueueName, VdaEuemLogonClientStartupCache.Name, sessionId);
                }

            }
            if (VdaEuemLogonServerStartupCache.Contains(sessionId))
            {
                var tempPayload = VdaEuemLogonServerStartupCache.GetCacheItem(sessionId).Value as VdaEventPayload;
                if (tempPayload != null)
                {
                    logonDurationPayload.LoadPayload(tempPayload);

                    VdaEuemLogonServerStartupCache.Set(sessionId, tempPayload, policy);
                    objectCounter++;
                    VdaEuemLogonServerStartupCache.Remove(sessionId);
                    PluginLog.TraceMsg("{0} cache {1}, removed key {2}", CommandQueueName, VdaEuemLogonServerStartupCache.Name, sessionId);
                }
                else
                {
                    PluginLog.TraceMsg("{0} cache {1}, null payload found for key {2}, ignoring", CommandQueueName, VdaEuemLogonClientStartupCache.Name, sessionId);
                }
            }
            if (VdaUpmLogonCache.Contains(sessionId))
            {
                var tempPayload = VdaUpmLogonCache.GetCacheItem(sessionId).Value as VdaSessionPayload;
                if (tempPayload != null)
                {
                    logonDurationPayload.LoadPayload(tempPayload);
                    
                    VdaUpmLogonCache.Set(sessionId, tempPayload, policy);
                    objectCounter++;
                    VdaUpmLogonCache.Remove(sessionId);
                    PluginLog.TraceMsg("{0} cache {1}, removed key {2}", CommandQueueName, VdaUpmLogonCache.Name, sessionId);

                    // Case 1 is a UPM alone and case 2 a UPM with one EUEM payload. If the session
                    // still has its expiry record, the record is removed and a copy of the UPM is
                    // put back on a pool thread for the missing EUEM payloads. That thread waits
                    // for cacheLockObject, which OnPayloadUpdate holds while this runs. Because
                    // the record goes first, each record allows one reinsertion.
                    switch (objectCounter)
                    {
                        case 1:
                        case 2:
                            if (UpmPayloadAbsoluteExpiration.ContainsKey(tempPayload.SessionKey))
                            {
                                UpmPayloadAbsoluteExpiration.Remove(tempPayload.SessionKey);
                                // Not all EUEM logon payloads were joined with the UPM payload, so reinsert
                                // the UPM data into the cache on a worker thread for the remaining payloads.
                                ThreadPool.QueueUserWorkItem(ReinsertUpmLogonData, tempPayload);
                            }
                            break;
                        case 3:
                            // All three payloads were joined, so only the expiry record is left to
                            // clear.
                            UpmPayloadAbsoluteExpiration.Remove(tempPayload.SessionKey);
                            PluginLog.TraceMsg("{0} cache {1}, UPM and two EUEM data instances present.", CommandQueueName, sessionId);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    PluginLog.TraceMsg("{0} cache {1}, null payload found for key {2}, ignoring", CommandQueueName, VdaEuemLogonClientStartupCache.Name, sessionId);
                }
            }
            // Add the session validation
            if (SessionValidationTimestamp.ContainsKey(wmiPayload.SessionKey))
            {
                // Item1 is the validation time every later check measures against; without it the
                // record can't be timed and nothing is sent.
                logonDurationPayload.SessionValidate = SessionValidationTimestamp[wmiPayload.SessionKey].Item1;
                PluginLog.TraceMsg("{0} SessionValidate {1} found for session key {2}", CommandQueueName, logonDurationPayload.SessionValidate, wmiPayload.SessionKey);
            }
            else
            {
                PluginLog.TraceMsg("{0} SessionValidate timestamp not available for session key {1}", CommandQueueName, wmiPayload.SessionKey);
                return 0;
            }

            // Example with PermissibleLogonDuration 5: SessionValidate 10:00:00 and DesktopReady
            // 10:00:45 pass; a DesktopReady before SessionValidate, or more than 5 minutes after
            // it, rejects the record.
            if (logonDurationPayload.DesktopReady == null ||
                logonDurationPayload.SessionValidate.Value.CompareTo(logonDurationPayload.DesktopReady.Value) > 0 ||
                (logonDurationPayload.DesktopReady.Value - logonDurationPayload.SessionValidate.Value).TotalMinutes > _commandQueueConfig.PermissibleLogonDuration ||
                (logonDurationPayload.DesktopReady.Value - logonDurationPayload.ProfileLoaded.Value).TotalMinutes > _commandQueueConfig.PermissibleLogonDuration)
            {
                PluginLog.TraceMsg("{0} Session logon duration invalid, session validate {1}, session ready {2}, profile loaded {3}",
                    CommandQueueName, logonDurationPayload.SessionValidate.Value, logonDurationPayload.DesktopReady.EmptyOrValueAsString(), logonDurationPayload.ProfileLoaded.EmptyOrValueAsString());
                return 0;
            }
            else
            {
                // DesktopReady minus SessionValidate, 45 seconds in the example above; the
                // percentage checks below use it as their base.
                TimeSpan clientLogonDuration = logonDurationPayload.DesktopReady.Value - logonDurationPayload.SessionValidate.Value;
                PluginLog.TraceMsg("{0} client logon duration calculated as {1}", CommandQueueName, clientLogonDuration);
                // HDX timings are checked only against the absolute minute limit, not as a share
                // of the client duration.
                if (!IsBreakdownLogonDurationValid("HDX logon", logonDurationPayload.HdxStart, logonDurationPayload.HdxEnd, _commandQueueConfig.PermissibleLogonDuration))
                {
                    logonDurationPayload.HdxStart = null;
                    logonDurationPayload.HdxEnd = null;
                }

                // CASD and CONSD are summed as milliseconds and checked as a share of the client
                // duration; either being null drops both.
                if (logonDurationPayload.CASD == null || 
                        logonDurationPayload.CONSD == null ||
                       !IsBreakdownLogonDurationValid("HDX authentication", clientLogonDuration, TimeSpan.FromMilliseconds(logonDurationPayload.CASD.Value + logonDurationPayload.CONSD.Value)))
                { 
                    logonDurationPayload.CASD = null;
                    logonDurationPayload.CONSD = null;
                }
                
                if (!IsBreakdownLogonDurationValid("UPM GPO", clientLogonDuration, logonDurationPayload.GroupPolicyStart, logonDurationPayload.GroupPolicyComplete))
                {
                    logonDurationPayload.GroupPolicyStart = null;
                    logonDurationPayload.GroupPolicyComplete = null;
                }

                // Passing false skips the share check, so the logon script interval only has to be
                // present and ordered.
                if (!IsBreakdownLogonDurationValid("UPM Logon Script", clientLogonDuration, logonDurationPayload.LogonScriptStart, logonDurationPayload.LogonScriptComplete, false))
                {
                    logonDurationPayload.LogonScriptStart = null;
                    logonDurationPayload.LogonScriptComplete = null;
                }

                if (!IsBreakdownLogonDurationValid("UPM Profile Load", clientLogonDuration, logonDurationPayload.ProfileLoadStart, logonDurationPayload.ProfileLoaded))
                {
                    logonDurationPayload.ProfileLoadStart = null;
                    logonDurationPayload.ProfileLoaded = null;
                }

                if (!IsBreakdownLogonDurationValid("UPM User Initialization", clientLogonDuration, logonDurationPayload.UserInitStart, logonDurationPayload.UserInitComplete))
                {
                    logonDurationPayload.UserInitStart = null;
                    logonDurationPayload.UserInitComplete = null;
                }
            }
            return objectCounter;
        }

        /// <summary>
        /// Runs on a thread pool thread, so every exception is caught here; a null argument throws
        /// from VdaPayloadIsValid into that catch. The entry gets ExtendedExpiration and the same
        /// update callback, so its expiry starts another join with any EUEM payloads that arrive
        /// meanwhile. No expiry record is written for it.
        /// </summary>
        private void ReinsertUpmLogonData(Object upmData)
        {
            try
            {
                VdaSessionPayload tempPayload = upmData as VdaSessionPayload;
                if(!VdaPayloadIsValid(tempPayload))
                {
                    return;
                }

                var policy = new CacheItemPolicy()
                {
                    Priority = CacheItemPriority.Default,
                    AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(_commandQueueConfig.ExtendedExpiration),
                    UpdateCallback = new CacheEntryUpdateCallback(OnPayloadUpdate)
                };

                lock (cacheLockObject)
                {
                    if (tempPayload is VdaUpmLogon upmLogonPayload)
                    {
                        VdaUpmLogonCache.Set(upmLogonPayload.SessionKey.ToString(), upmLogonPayload, policy);
                        PluginLog.TraceMsg("{0} cache {1}, re-added payload with key {2}", CommandQueueName, VdaUpmLogonCache.Name, upmLogonPayload.SessionKey.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                //suppress exceptions on this worker thread
                PluginLog.TraceMsg("{0} UPM data reinsert exception, {1}, {2}", CommandQueueName, ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Null throws InvalidCastException, which the callers' catches handle. A UPM payload whose
        /// DesktopReady falls in DateTime.MinValue's year, year 1 as in a default DateTime, is
        /// rejected; every other payload passes.
        /// </summary>
        private bool VdaPayloadIsValid(VdaSessionPayload eventPayload)
        {
            if (eventPayload == null)
            {
                // No payload available to validate
                throw new InvalidCastException("null event payload cannot be validated");
            }
            else if (eventPayload is VdaUpmLogon upmLogonPayload)
            {
                //validate UPM specific payload contents
                if (upmLogonPayload.DesktopReady.Year == DateTime.MinValue.Year)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns seconds. With CachedPayloads configured as 3, the final pass is when the other
        /// two caches already hold the session: a UPM then expires at once and fires the join,
        /// while a last EUEM payload waits ExtendedExpiration for a UPM. A UPM arriving earlier
        /// waits PayloadExpiration, and any other early payload waits ExtendedExpiration.
        /// </summary>
        private int DetermineItemExpiration(VdaSessionPayload wmiPayload)
        {
            // Determine how many objects are present
            if (CachedPayloads(wmiPayload) == _commandQueueConfig.CachedPayloads - 1)
            {
                // This is the final pass
                if (wmiPayload.GetType() == typeof(VdaUpmLogon))
                {
                    // Return almost immediately
                    return 0;
                }
                // Return tad bit longer to allow for UPM to arrive
                return _commandQueueConfig.ExtendedExpiration;
            }
            else if (wmiPayload is VdaUpmLogon)
            {
                // UPM payloads that arrive first wait for the EUEM payloads
                return _commandQueueConfig.PayloadExpiration;
            }
            // EUEM payloads that arrive first wait for the remaining payloads
            return _commandQueueConfig.ExtendedExpiration;
        }

        /// <summary>
        /// Resolves the numeric session id to a session key GUID, then caches the payload unless
        /// the session is flagged as a reconnection. An empty id leaves whatever SessionKey the
        /// payload already carries; an empty GUID discards the payload.
        /// </summary>
        private void ProcessSessionPayload(VdaEventPayload eventPayload)
        {
            // Session payloads need to be cached up until either the expiration time or a subsequent payload is received
            // Note: this is decied within OnPayloadUpdate(CacheEntryUpdateArguments)

            VdaSessionPayload sessionPayload = eventPayload as VdaSessionPayload;
            if (sessionPayload == null)
            {
                // Caught by ProcessData's InvalidCastException handler, which logs it and ends the
                // batch.
                throw new InvalidCastException("null session payload");
            }

            var sessionId = sessionPayload.SessionId;
            PluginLog.TraceMsg("{0} finding session key for session id {1}", CommandQueueName, sessionId);
            if (!string.IsNullOrEmpty(sessionId))
            {
                lock (eventLockObject)
                {
                    sessionPayload.SessionKey = GetSessionKey(sessionId);
                }
            }

            if (!sessionPayload.SessionKey.Equals(Guid.Empty))
            {
                // Add a new evnt into the cache with a specified expiration
                PluginLog.TraceMsg("{0} session Key {1} found, caching payload", CommandQueueName, sessionPayload.SessionKey);
                // A session with no timestamp yet is treated as a new logon and cached.
                if (!SessionValidationTimestamp.ContainsKey(sessionPayload.SessionKey) || !SessionValidationTimestamp[sessionPayload.SessionKey].Item2)
                {
                    AddPayloadToCache(sessionPayload);
                }
                else
                {
                    PluginLog.TraceMsg("{0} session {1} is reconect, payload {2} not cached", CommandQueueName, sessionPayload.SessionKey, eventPayload.GetType());

                }
            }
            else
            {
                // Throw this event away, invalid session
                PluginLog.TraceErr("{0} session Key not found, payload discarded", CommandQueueName);
            }
        }

        /// <summary>
        /// Test if the logon duration time span is valid and does not exceed the maximum permissible minutes
        /// </summary>
        private bool IsBreakdownLogonDurationValid(string logPrefix, DateTime? startDate, DateTime? endDate, int maxPermissable)
        {
            // Rejects a missing bound or a start after the end, then applies the minute limit.
            // Example with a 5 minute limit: HdxStart 10:00:05 and HdxEnd 10:06:05 span 6 minutes
            // and fail.
            if (startDate == null || endDate == null || startDate.Value.CompareTo(endDate.Value) > 0)
            {
                PluginLog.TraceMsg("{0} {1} duration invalid, start {2}, end {3}", CommandQueueName, logPrefix, startDate.EmptyOrValueAsString(), endDate.EmptyOrValueAsString());
                return false;
            }
            if ((endDate.Value - startDate.Value).TotalMinutes > maxPermissable)
            {
                PluginLog.TraceMsg("{0} {1} duration invalid.Exceeded Maximum.", CommandQueueName, logPrefix);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Test if the logon duration time span is valid, optionally checking it against the client logon duration
        /// </summary>
        private bool IsBreakdownLogonDurationValid(string logPrefix, TimeSpan clientLogonDuration, DateTime? startDate, DateTime? endDate, bool checkPercentageDuration = true)
        {
            // Same presence and ordering check as the overload above; with both values present,
            // endDate - startDate yields a non-null TimeSpan.
            if (startDate == null || endDate == null || startDate.Value.CompareTo(endDate.Value) > 0)
            {
                // Logon extremes are invalid
                PluginLog.TraceMsg("{0} {1} duration invalid, start {2}, end {3}", CommandQueueName, logPrefix, startDate.EmptyOrValueAsString(), endDate.EmptyOrValueAsString());
                return false;
            }
            // Lets an interval skip the share check once it is known to be ordered.
            if (!checkPercentageDuration)
            {
                return true;
            }
            return IsBreakdownLogonDurationValid(logPrefix, clientLogonDuration, endDate - startDate);
        }
        /// <summary>
        /// Fails when the breakdown times IndividualLogonDurationMaxPercentage exceeds the client
        /// duration. Example with a setting of 2 and a 40 second client duration: a 25 second
        /// breakdown gives 50 and fails, a 15 second one gives 30 and passes. A null breakdown
        /// always fails.
        /// </summary>
        private bool IsBreakdownLogonDurationValid(string logPrefix, TimeSpan clientLogonDuration, TimeSpan? breakdownDuration)
        {
            if (breakdownDuration.HasValue)
            {
                if ((breakdownDuration.Value.TotalMilliseconds * _commandQueueConfig.IndividualLogonDurationMaxPercentage) > clientLogonDuration.TotalMilliseconds)
                {
                    PluginLog.TraceMsg("{0} {1} duration exceedingly large, duration {2}", CommandQueueName, logPrefix, breakdownDuration.EmptyOrValueAsString());
                    return false;
                }
            }
            else
            {
                // invalid breakdown duration
                PluginLog.TraceMsg("{0} {1} breakdown duration invalid, duration {2}", CommandQueueName, logPrefix, breakdownDuration.EmptyOrValueAsString());
                return false;
            }
            return true;
        }

        #endregion
    }

}
