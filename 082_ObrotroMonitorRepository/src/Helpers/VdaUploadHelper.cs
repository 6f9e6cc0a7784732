/*
 * Turns batches of payloads from VDA machines into database rows and event-hub messages, with one
 * entry method per payload kind that takes a list and returns a count. Most entry methods first
 * test a site feature and return 0 when it is off. The methods that store data then match payloads
 * to machines or sessions, queue rows in lists and write each list with
 * DatabaseBulkOperations.BulkInsert after the loop; the process method also flushes during the
 * loop. ProcessVdaLogOn instead edits Connection and LogOnMetric entities tracked by the shared
 * DatabaseContext and does not itself call SaveChanges. ProcessVdaHotfixHash hands unresolved
 * payloads to a scheduled retry worker. Desktop group names and per-session user data live in two
 * static caches that every instance shares, guarded by one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading;
using System.Transactions;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.HotfixInventory;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Attributes;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Unity;
using Unity.Injection;
using Unity.Resolution;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.VdaPlugin;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Holds one DatabaseContext per instance. The two caches and their lock are static, so every
    /// instance and thread in the process shares them.
    /// </summary>
    public class VdaUploadHelper
    {
        public const string MonitorPlugin = "MonitorVdaPlugin";
        /// <summary>
        /// Maps a session id string to a ConnectionInfo holding the user SID, user name and
        /// connection state that ProcessVdaResourceData puts on round-trip events. Each entry
        /// expires RefreshIntervalInHour hours after it is added, so cached values can be up to
        /// that old.
        /// </summary>
        static MemoryCache sesssionCache = new MemoryCache("SesssionCache");
        /// <summary>
        /// Maps a desktop group id string to the group's name for resource events. Entries expire
        /// on the same absolute schedule, so a renamed group may keep its old name here for up to
        /// 24 hours.
        /// </summary>
        static MemoryCache dgCache = new MemoryCache("DgCache");
        /// <summary>
        /// Guards each Contains/Get pair and each Add on both caches. Database lookups run outside
        /// the lock, so two threads that miss at the same time both query. MemoryCache.Add leaves
        /// an existing entry in place and returns false, so the second value is dropped rather than
        /// overwriting the first.
        /// </summary>
        private static readonly object lockObject = new object();
        /// <summary>
        /// Absolute lifetime in hours for entries in both caches, counted from DateTime.UtcNow at
        /// insert.
        /// </summary>
        private const int RefreshIntervalInHour = 24;
        /// <summary>
        /// Used for lookups, tracked updates and process inserts. It also supplies the
        /// VirtualSiteContext passed to feature checks, event-hub sends and bulk inserts.
        /// </summary>
        private readonly DatabaseContext _context;


        public VdaUploadHelper(DatabaseContext context)
        {
            this._context = context;
        }

        /// <summary>
        /// Fills logon timing on the first non-reconnect Connection of each payload's session and
        /// derives the session's total logon duration. A connection is filled only once: if it
        /// already has a client validate date or an interactive end date, the payload is skipped
        /// and not counted. A repeated payload for the same session therefore changes nothing. The
        /// returned count is the number of connections filled, including ones whose duration could
        /// not be computed.
        /// </summary>
        public int ProcessVdaLogOn(IList<VdaLogonDuration> logOnPayloads)
        {
            var logOnMetricsCount = 0;
            foreach (var payload in logOnPayloads)
            {

                // Stays null unless the connection is filled below; the breakdown and the audit
                // flag read it only inside that branch.
                LogOnMetric logOnMetric = null;
                // SessionValidate is checked only for null, while DesktopReady goes through
                // CheckForMinDate. A DesktopReady anywhere in year 1 therefore makes the payload
                // count as empty, and it is discarded with an error trace.
                var vdaSessionValidationDate = payload.SessionValidate;
                var vdaInteractiveEndDate = CheckForMinDate(payload.DesktopReady);
                if (vdaSessionValidationDate != null && vdaInteractiveEndDate != null)
                {
                    // Searches the context's Local entities first, so a Connection added earlier
                    // in this context but not yet saved is still found. Only when none is tracked
                    // does it query the database. Ordering by Id takes the lowest-numbered
                    // non-reconnect connection for the session.
                    var connection = _context.Set<Connection>().Local.Where(c => c.SessionKey == payload.SessionKey && !c.IsReconnect).OrderBy(sd => sd.Id).FirstOrDefault()
                                        ?? _context.Set<Connection>().Where(c => c.SessionKey == payload.SessionKey && c.IsReconnect == false).OrderBy(sd => sd.Id).FirstOrDefault();
                    if (connection != null)
                    {
                        // Makes this update one-shot per connection: both markers stay empty until
                        // this block sets them.
                        if (!connection.ClientSessionValidateDate.HasValue && !connection.InteractiveEndDate.HasValue)
                        {
                            // The LogOnMetric obtained here receives the UserInit times. The
                            // breakdown and IsSecurityAuditLogEnabled read it later.
                            logOnMetric = EventUploadHelper.FindOrCreateLogOnMetric(_context, payload.SessionKey, null, DateTime.MinValue);
                            logOnMetric.UserInitStartDate = CheckForMinDate(payload.UserInitStart);
                            logOnMetric.UserInitEndDate = CheckForMinDate(payload.UserInitComplete);
                            // Each timestamp passes through CheckForMinDate, so a year-1
                            // placeholder sent by the VDA is stored as null rather than as a real
                            // time.
                            connection.GpoStartDate = CheckForMinDate(payload.GroupPolicyStart);
                            connection.GpoEndDate = CheckForMinDate(payload.GroupPolicyComplete);
                            connection.LogOnScriptsStartDate = CheckForMinDate(payload.LogonScriptStart);
                            connection.LogOnScriptsEndDate = CheckForMinDate(payload.LogonScriptComplete);
                            connection.ProfileLoadStartDate = CheckForMinDate(payload.ProfileLoadStart);
                            connection.ProfileLoadEndDate = CheckForMinDate(payload.ProfileLoaded);
                            // The interactive phase is timed from the end of profile load, so
                            // InteractiveStartDate and ProfileLoadEndDate hold the same value.
                            connection.InteractiveStartDate = CheckForMinDate(payload.ProfileLoaded);
                            connection.InteractiveEndDate = vdaInteractiveEndDate;
                            // The authentication duration is the sum of the payload's CASD and
                            // CONSD values, converted to int with the invariant culture.
                            connection.AuthenticationDuration = Convert.ToInt32(payload.CASD + payload.CONSD, CultureInfo.InvariantCulture);
                            connection.ClientSessionValidateDate = CheckForMinDate(payload.SessionValidate);
                            connection.HdxStartDate = CheckForMinDate(payload.HdxStart);
                            connection.HdxEndDate = CheckForMinDate(payload.HdxEnd);
                            // All four timestamps are needed because the duration adds a client
                            // span and a server span. If any is missing, the values are logged and
                            // LogOnDuration is left untouched, but the connection is still counted
                            // below.
                            if (connection.InteractiveEndDate != null && connection.ClientSessionValidateDate != null && null != connection.Session.StartDate && null != connection.ServerSessionValidateDate)
                            {
                                // Worked example: client validate at 10:00:00.000 and interactive
                                // end at 10:00:25.500 give 25500 ms. Session start at 09:59:58.000
                                // and server validate at 10:00:01.000 give 3000 ms, so
                                // LogOnDuration becomes 28500. Each span is truncated to whole
                                // milliseconds before the two are added. The casts from TimeSpan?
                                // rely on the null checks above.
                                var clientLogOnDuration = (TimeSpan)(connection.InteractiveEndDate - connection.ClientSessionValidateDate);
                                var serverLogOnDuration = (TimeSpan)(connection.ServerSessionValidateDate - connection.Session.StartDate);
                                connection.Session.LogOnDuration = (int)clientLogOnDuration.TotalMilliseconds + (int)serverLogOnDuration.TotalMilliseconds;

                                // The connection itself is sent only when performance analytics is
                                // enabled for the site. The breakdown below needs that flag and a
                                // second toggle as well.
                                if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(_context.VirtualSiteContext))
                                {
                                    CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.VdaLogOnDuration, connection);
                                    if (FeatureCheck.CheckCurrentSupport("uxvdapayloaddataingestion", _context.VirtualSiteContext as IVirtualSiteFeatureCheck))
                                    {
                                        // The breakdown is sent only when steps 0, 1 and 2 all
                                        // have durations of zero or more. Any negative step drops
                                        // the whole payload and leaves only a trace message.
                                        var interactiveSessionBreakdownData = GetInteractiveSessionBreakdownData(logOnMetric, connection, payload);
                                        if (interactiveSessionBreakdownData.StepItems[0].Duration >= 0 && interactiveSessionBreakdownData.StepItems[1].Duration >= 0 && interactiveSessionBreakdownData.StepItems[2].Duration >= 0)
                                        {
                                            var jobj = JObject.FromObject(interactiveSessionBreakdownData);
                                            // Site id, site name and the UserInit flag are added
                                            // to the serialized breakdown. The flag tells
                                            // consumers which formula produced the shell step.
                                            jobj.Add("siteId", FeatureCheck.GetSiteId(_context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString());
                                            jobj.Add("siteName", FeatureCheck.GetSiteName(_context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString());
                                            jobj.Add("securityAuditLogEnabled", IsSecurityAuditLogEnabled(logOnMetric));
                                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.InteractiveSessionData, jobj);
                                        }
                                        else
                                        {
                                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Not sending Interactive Session Breakdown Payload due to invalid PreUserInit or UserInit or Shell value");
                                        }
                                    }
                                    else
                                    {
                                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("UX Vda Payload Data Ingestion toggle not enabled. Not sending Interactive Session Breakdown Payload");
                                    }
                                }
                            }
                            else
                            {
                                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Bad or missing VDA Payload data, unable to calculate session logon duration. InteractiveEndDate={0}, ClientSessionValidateDate={1}, ServerSessionValidateDate={2}, StartDate={3}",
                                    connection.InteractiveEndDate, connection.ClientSessionValidateDate, connection.ServerSessionValidateDate, connection.Session.StartDate);
                            }

                            // Counted whenever the connection was filled, whether or not
                            // LogOnDuration could be computed or any event was sent.
                            logOnMetricsCount++;
                        }
                    }
                }
                else
                {
                    // Payloads without both key timestamps are logged as errors and are not
                    // counted.
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Empty VDA Payload received, discarding payload for session: {0}.", payload.SessionKey);
                }
            }
            return logOnMetricsCount;
        }

        /// <summary>
        /// Builds a three-step breakdown of the interactive phase. The total spans
        /// InteractiveStartDate to InteractiveEndDate, step 1 is the UserInit span, and step 2, the
        /// shell, runs from the first available end point to InteractiveEndDate. logOnMetric must
        /// be non-null, because step 1 and IsSecurityAuditLogEnabled read it. ProcessVdaLogOn reads
        /// StepItems by index 0, 1 and 2, so the order of the items matters.
        /// </summary>
        public InteractiveSessionBreakdown GetInteractiveSessionBreakdownData(LogOnMetric logOnMetric, Connection connection, VdaSessionPayload payload)
        {
            // The shell step's start is chosen in this order: UserInit end when both UserInit
            // dates exist, else logon script end, else GPO end, else profile load end. Example:
            // with no UserInit dates, logon scripts ending at 10:00:10 and interactive end at
            // 10:00:15, the shell spans those five seconds and any GPO end is ignored.
            InteractiveSessionBreakdown interactiveSessionBreakdown = new InteractiveSessionBreakdown()
            {
                SessionId = payload.SessionKey,
                Duration = DateHelper.findDiffMS(connection.InteractiveStartDate, connection.InteractiveEndDate),
                StepItems = new List<InteractiveSesssionItem>()
                {
                    new InteractiveSesssionItem
                    {
                        // Step 0 adds two separate spans, logon scripts and GPO. A gap between
                        // them is not included, and any overlap is counted twice.
                        InteractiveSessionStep = 0
                        , Duration = DateHelper.findDiffMS(connection.LogOnScriptsStartDate, connection.LogOnScriptsEndDate) +
                                         DateHelper.findDiffMS(connection.GpoStartDate, connection.GpoEndDate)
                    },
                    new InteractiveSesssionItem{
                        InteractiveSessionStep = 1 // UserInit step
                        ,Duration = DateHelper.findDiffMS(logOnMetric.UserInitStartDate, logOnMetric.UserInitEndDate)
                    },
                    new InteractiveSesssionItem
                    {
                        InteractiveSessionStep = 2, // Shell step
                        Duration = IsSecurityAuditLogEnabled(logOnMetric)
                                    ? DateHelper.findDiffMS(logOnMetric.UserInitEndDate, connection.InteractiveEndDate)
                                    : connection.LogOnScriptsEndDate.HasValue
                                        ? DateHelper.findDiffMS(connection.LogOnScriptsEndDate, connection.InteractiveEndDate)
                                        : connection.GpoEndDate.HasValue
                                            ? DateHelper.findDiffMS(connection.GpoEndDate, connection.InteractiveEndDate)
                                            : DateHelper.findDiffMS(connection.ProfileLoadEndDate, connection.InteractiveEndDate)
                    },
                }
            };
            return interactiveSessionBreakdown;
        }

        /// <summary>
        /// Resolves hotfix details for each machine's hash key through
        /// HotfixEventHelper.ProcessHotfix, with MachineRole.None. Payloads whose data could not be
        /// retrieved are rescheduled together for a later try. Payloads that throw are only logged
        /// and are not rescheduled. retryAttempt is copied unchanged into the retry data.
        /// </summary>
        internal int ProcessVdaHotfixHash(IList<VdaHashKey> logOnPayloads, int retryAttempt = 0)
        {
            var hashKeysWithoutHotfixData = new List<VdaHashKey>();

            foreach (var payload in logOnPayloads)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Process VDA hash key received from machine with SID {0}", payload.workerSid);
                try
                {
                    // ProcessHotfix reports through this out flag whether hotfix data was
                    // retrieved; false marks the payload for retry.
                    var dataRetrievalSuccess = true;
                    HotfixEventHelper.ProcessHotfix(out dataRetrievalSuccess,
                    _context, payload.EventTime, payload.workerSid,
                    payload.HashKey, MachineRole.None);

                    if (!dataRetrievalSuccess)
                    {
                        hashKeysWithoutHotfixData.Add(payload);
                    }
                }
                catch (Exception ex)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr(
                        "Error obtaining hotfix details for hash '{0}'. Error details: {1}",
                        payload.HashKey, ex.ToString());
                }
            }

            // Retries are batched, so one scheduled job carries every payload that came back
            // without data.
            if (hashKeysWithoutHotfixData.Count > 0)
            {
                var retryHashKeys = new HotfixRetryData<VdaHashKey>()
                {
                    HashkeyList = hashKeysWithoutHotfixData,
                    RetryAttempt = retryAttempt
                };

                // Before the virtual site manager is initialized, the shared
                // DataRetrievalRetryWorker.Instance takes the retry. Afterwards a new worker is
                // built with this context's VirtualSiteContext. Both are scheduled with
                // DataRetrievalRetryWorker.DefaultRetrySpan.
                if (!VirtualSiteManager.Initialized)
                {
                    MonitorScheduler.Instance.Schedule(DataRetrievalRetryWorker.Instance.RetryVdaHotfixRetrieval, retryHashKeys, DataRetrievalRetryWorker.DefaultRetrySpan);
                }
                else
                {
                    MonitorScheduler.Instance.Schedule(new DataRetrievalRetryWorker(_context.VirtualSiteContext).RetryVdaHotfixRetrieval, retryHashKeys, DataRetrievalRetryWorker.DefaultRetrySpan);
                }

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to retrieve hotfixes from {0} Machines and they have been rescheduled to try again later.", hashKeysWithoutHotfixData.Count);
            }

            // Returns the number of payloads received, not the number resolved.
            return logOnPayloads.Count;
        }

        /// <summary>
        /// Returns true exactly when the metric has both UserInitStartDate and UserInitEndDate.
        /// GetInteractiveSessionBreakdownData uses it to pick the shell-step start, and
        /// ProcessVdaLogOn sends it as securityAuditLogEnabled.
        /// </summary>
        internal bool IsSecurityAuditLogEnabled(LogOnMetric logOnMetric)
        {
            if (logOnMetric.UserInitEndDate == null || logOnMetric.UserInitStartDate == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores per-machine CPU, memory and session-count samples and per-session ICA round-trip
        /// times, and sends matching event-hub messages when their features are on. Either of the
        /// two features below enables all of this work. Payloads whose workerSid matches no machine
        /// are skipped and not counted. Rows queued before an exception caught by the outer try are
        /// still bulk-inserted after it.
        /// </summary>
        public int ProcessVdaResourceData(IList<VdaResourceData> resourceDataPayloads)
        {
            var addResourceDataPayloadCount = 0;
            List<ResourceUtilizationBulkInsertModel> resourceUtilizationList = new List<ResourceUtilizationBulkInsertModel>();
            List<SessionMetricsBulkInsertModel> sessionMetricsList = new List<SessionMetricsBulkInsertModel>();

            var resourceUtilizationFeature = "ResourceUtilization";
            var proactiveNotificationFeature = "ProactiveNotificationsV2";

            var isResourceUtilizationFeatureEnabled = FeatureCheck.CheckCurrentSupport(resourceUtilizationFeature, _context.VirtualSiteContext as IVirtualSiteFeatureCheck);
            var isProactiveNotificationFeatureEnabled = FeatureCheck.CheckCurrentSupport(proactiveNotificationFeature, _context.VirtualSiteContext as IVirtualSiteFeatureCheck);

            // With neither feature on, the method returns 0 without logging or touching the
            // database.
            if (!isResourceUtilizationFeatureEnabled
                && !isProactiveNotificationFeatureEnabled)
            {
                return 0;
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Process VdaResourceData {0}", resourceDataPayloads.Count);

            try
            {
                // All SIDs are gathered first so that one query fetches every needed machine,
                // instead of one query per payload.
                var workerSids = new List<string>();
                foreach (var vdaResourceData in resourceDataPayloads)
                {
                    workerSids.Add(vdaResourceData.workerSid);
                }
                // ToLookup tolerates duplicate SIDs, and later code takes the first match for each
                // SID.
                var machineMap =
                    _context.Machines.Where(m => workerSids.Contains(m.Sid))
                    .Select(m => new
                    {
                        m.Sid,
                        MachineId = m.Id,
                        m.Name,
                        m.DesktopGroupId
                    }).ToLookup(key => key.Sid, key => key);


                // One timestamp serves as CreatedDate and ModifiedDate for every row and event
                // built in this call.
                var modifiedDate = DateTime.UtcNow;
                var siteId = FeatureCheck.GetSiteId(_context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                var siteName = FeatureCheck.GetSiteName(_context.VirtualSiteContext as IVirtualSiteFeatureCheck);

                foreach (var resourceData in resourceDataPayloads)
                {
                    if (null != resourceData && machineMap.Contains(resourceData.workerSid))
                    {
                        var machine = machineMap[resourceData.workerSid].First();
                        var machineId = machine.MachineId;
                        var desktopGroupId = machine.DesktopGroupId;
                        // If a later step in this try throws, the resource row already added stays
                        // queued and is still inserted. The payload is then not counted, and only
                        // its SID is logged.
                        try
                        {
                            resourceUtilizationList.Add(new ResourceUtilizationBulkInsertModel
                            {
                                MachineId = machineId,
                                DesktopGroupId = desktopGroupId,
                                CollectedDate = resourceData.Now,
                                PercentCpu = (double)resourceData.PercentCPU,
                                UsedMemory = resourceData.UsedMemory,
                                TotalMemory = resourceData.TotalMemory,
                                SessionCount = (short)resourceData.TotalSession,
                                CreatedDate = modifiedDate,
                                ModifiedDate = modifiedDate
                            });

                            string dgName = null;
                            // The cache is read under the lock. A machine with no desktop group
                            // leaves dgName null, and that null flows into the event payload.
                            lock (lockObject)
                            {
                                if (machine.DesktopGroupId != null && dgCache.Contains(machine.DesktopGroupId.ToString()))
                                {
                                    dgName = dgCache.Get(machine.DesktopGroupId.ToString()).ToString();
                                }
                            }
                            // On a miss the name is read with DbSet.Find, which checks entities
                            // already tracked by the context before querying. The name is then
                            // cached for 24 hours.
                            if (machine.DesktopGroupId != null && dgName == null)
                            {
                                dgName = (_context.DesktopGroups.Find(machine.DesktopGroupId.Value)).Name;
                                lock (lockObject)
                                {
                                    dgCache.Add(machine.DesktopGroupId.ToString(), dgName, DateTime.UtcNow.AddHours(RefreshIntervalInHour));
                                }
                            }

                            // Resource events go out only when operational data ingestion is
                            // enabled. The database row is queued either way.
                            if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                            {
                                VdaResourceDataPayload vdaResourceDataPayload = new VdaResourceDataPayload
                                {
                                    SiteId = siteId,
                                    SiteName = siteName,
                                    MachineId = machineId,
                                    MachineName = machine.Name,
                                    DesktopGroupId = desktopGroupId,
                                    DesktopGroupName = dgName,
                                    CollectedDate = resourceData.Now,
                                    PercentCpu = resourceData.PercentCPU,
                                    UsedMemory = resourceData.UsedMemory,
                                    TotalMemory = resourceData.TotalMemory,
                                    SessionCount = (short)resourceData.TotalSession,
                                    CreatedDate = modifiedDate,
                                    ModifiedDate = modifiedDate
                                };

                                CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.VdaResourceData, JObject.FromObject(vdaResourceDataPayload));
                            }

                            // Each non-null round-trip entry becomes one session metrics row and,
                            // when performance analytics is on, one event.
                            if (null != resourceData.IcaRttMS)
                            {
                                foreach (var item in resourceData.IcaRttMS)
                                {
                                    if (null != item)
                                    {
                                        sessionMetricsList.Add(new SessionMetricsBulkInsertModel
                                        {
                                            CollectedDate = resourceData.Now,
                                            SessionId = item.SessionId,
                                            IcaRttMS = (int)item.IcaRttMs,
                                            CreatedDate = modifiedDate,
                                            ModifiedDate = modifiedDate,
                                        });

                                        // Session lookup and send failures are caught per entry,
                                        // so one bad session does not stop the remaining entries
                                        // or this payload's count.
                                        try
                                        {
                                            // User data and state come from sesssionCache when
                                            // present. Otherwise they come from a projection of
                                            // the Sessions row with that key, and the result is
                                            // then cached.
                                            ConnectionInfo connectionInfo = null;
                                            lock (lockObject)
                                            {
                                                if (sesssionCache.Contains(item.SessionId.ToString()))
                                                {
                                                    connectionInfo = (ConnectionInfo)sesssionCache.Get(item.SessionId.ToString());
                                                }
                                            }
                                            if (connectionInfo == null)
                                            {
                                                connectionInfo = _context.Sessions.Where(sessionRec => item.SessionId == sessionRec.SessionKey).Select(sessionRec => new ConnectionInfo { UserSid = sessionRec.User.Sid, UserName = sessionRec.User.UserName, ConnectionState = sessionRec.ConnectionState }).FirstOrDefault();
                                                lock (lockObject)
                                                {
                                                    sesssionCache.Add(item.SessionId.ToString(), connectionInfo, DateTime.UtcNow.AddHours(RefreshIntervalInHour));
                                                }
                                            }

                                            // In the event, IcaRttMS is replaced by 0 when
                                            // ConnectionState equals 2. The database row queued
                                            // above keeps the measured value.
                                            SessionMetricsPayload sessionMetricsPayload = new SessionMetricsPayload()
                                            {
                                                SiteId = siteId,
                                                SiteName = siteName,
                                                EventTime = resourceData.Now.ToString("s", CultureInfo.InvariantCulture),
                                                SessionKey = item.SessionId,
                                                MachineId = machineId,
                                                MachineName = machine.Name,
                                                DesktopGroupId = desktopGroupId.Value,
                                                DesktopGroupName = dgName,
                                                IcaRttMS = connectionInfo.ConnectionState != 2 ? (int)item.IcaRttMs : 0,
                                                UserSid = connectionInfo.UserSid,
                                                UserName = connectionInfo.UserName,
                                                SessionState = connectionInfo.ConnectionState
                                            };

                                            // The session lookup above runs and fills the cache
                                            // even when this check fails and nothing is sent.
                                            if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(_context.VirtualSiteContext))
                                            {
                                                CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.Icartt, JToken.FromObject(sessionMetricsPayload));
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to Send IcaRtt payload to EventHub. For Machine: {0} Exception: {1}",
                                            resourceData.workerSid, ex.Message);
                                        }
                                    }
                                }
                            }
                            // Counted once the resource row and all of its round-trip entries were
                            // handled without an exception reaching this try.
                            addResourceDataPayloadCount++;
                        }
                        catch
                        {
                            //Log error only
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to add VdaResourceData payload. Machine: {0}", resourceData.workerSid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //Log error only
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to add VdaResourceData payload. Exception: {0}", ex.Message);
            }

            // Both lists are written after the loop, each with the site context and two false
            // flags.
            if (resourceUtilizationList.Count > 0)
            {
                DatabaseBulkOperations.BulkInsert(resourceUtilizationList, false,
                    false, _context.VirtualSiteContext);
            }

            if (sessionMetricsList.Count > 0)
            {
                DatabaseBulkOperations.BulkInsert(sessionMetricsList, false,
                    false, _context.VirtualSiteContext);
            }

            return addResourceDataPayloadCount;
        }

        /// <summary>
        /// Stores per-process CPU and memory samples, creating a Process row for each process not
        /// seen before so that samples can refer to its ProcessKey. Only the ResourceUtilization
        /// feature enables it. The work runs in three passes: resolve machines and gather ids and
        /// names, preload matching Process rows, then insert new processes and queue utilization
        /// rows. The count is of payloads whose whole process list was handled.
        /// </summary>
        public int ProcessVdaProcessData(IList<VdaProcessData> processDataPayloads)
        {
            if (!FeatureCheck.CheckCurrentSupport("ResourceUtilization", _context.VirtualSiteContext as IVirtualSiteFeatureCheck))
            {
                return 0;
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Process VDAProcessData {0}", processDataPayloads.Count);

            var addProcessDataPayloadCount = 0;
            var processes = new List<ProcessUtilizationBulkInsertModel>();
            var modifiedDate = DateTime.UtcNow;
            // Keys are worker SIDs. A SID with no machine maps to Guid.Empty, the default that
            // FirstOrDefault yields for a Guid projection.
            var machineMap = new Dictionary<string, Guid>();
            // The id and name sets feed the preload filter in the second pass.
            var processIds = new HashSet<int>();
            var processNames = new HashSet<string>();
            try
            {
                // A separate context is created and disposed for this first pass, so these reads
                // run apart from _context.
                using (var context = DatabaseContext.DatabaseContextCreator(_context.VirtualSiteContext))
                {
                    foreach (var payload in processDataPayloads)
                    {
                        if (null == payload)
                        {
                            continue;
                        }
                        // Queried once per payload, even for a repeated SID; only the first result
                        // is kept in machineMap.
                        var machineId = context.Machines.Where(m => m.Sid == payload.workerSid).Select(m => m.Id).FirstOrDefault();
                        if (!machineMap.ContainsKey(payload.workerSid))
                        {
                            machineMap.Add(payload.workerSid, machineId);
                        }
                        foreach (var data in payload.ProcessInfo)
                        {
                            processIds.Add((int)data.ProcessID);
                            processNames.Add(data.Name);
                        }
                    }
                }

                ILookup<string, int> dictProcess = null;
                var newProcessKeys = new Dictionary<string, int>();
                using (var context = DatabaseContext.DatabaseContextCreator(_context.VirtualSiteContext))
                {
                    // The filter tests machine ids, names and process ids independently. It can
                    // therefore return rows that match each set but not any single sample. Such
                    // extra rows are harmless because the lookups below use the full composite
                    // key.
                    var preloadResults = context.Processes.Where(process => machineMap.Values.Contains(process.MachineId) && processNames.Contains(process.ProcessName) && processIds.Contains(process.ProcessId));
                    // Key layout: process id, '_', name, '_', creation date in invariant 'G'
                    // format (to the second), then the machine Guid with no separator. Example: id
                    // 4120 and name app.exe give '4120_app.exe_', followed by the date text and
                    // the Guid. Two processes with the same id, name and machine created within
                    // the same second share one key. ToList ends the database query, so the
                    // formatting runs in memory.
                    dictProcess = null == preloadResults ? null : preloadResults.Select(process => new
                    {
                        process.ProcessId,
                        process.ProcessName,
                        ProcessCreationDate = process.ProcessCreationDate.Value,
                        process.MachineId,
                        process.ProcessKey
                    })
                        .ToList().Select(process => new
                        {
                            UniqueKey = String.Concat(process.ProcessId, "_", process.ProcessName, "_", process.ProcessCreationDate.ToString("G", CultureInfo.InvariantCulture), process.MachineId),
                            process.ProcessKey
                        })
                        .ToLookup(a => a.UniqueKey, a => a.ProcessKey);
                }

                foreach (var payload in processDataPayloads)
                {
                    if (null == payload)
                    {
                        continue;
                    }
                    try
                    {
                        // Every non-null payload was added to machineMap in the first pass, so
                        // this lookup finds its machine id.
                        var machineId = machineMap[payload.workerSid];
                        try
                        {
                            // Automatic change detection is switched off for the process loop and
                            // restored in finally, so an exception cannot leave _context with it
                            // disabled. Add still marks each new ProcessInfo as Added, so
                            // SaveChanges writes it.
                            _context.Configuration.AutoDetectChangesEnabled = false;
                            foreach (var data in payload.ProcessInfo)
                            {
                                // Must build exactly the same key as the preload lookup, or every
                                // sample would be treated as new and its process inserted again.
                                var dictKey = string.Concat(data.ProcessID, "_", data.Name, "_", data.CreationDate.ToString("G", CultureInfo.InvariantCulture), machineId);
                                ProcessInfo pi = null;
                                int processkey = 0;
                                // Processes already present in the preload are reused. Otherwise a
                                // row is inserted and saved right away to obtain its generated
                                // ProcessKey. That key is kept in newProcessKeys, so a later
                                // sample with the same key reuses it.
                                if (newProcessKeys.ContainsKey(dictKey))
                                {
                                    processkey = newProcessKeys[dictKey];
                                }
                                else if (!dictProcess.Contains(dictKey))
                                {
                                    pi = new ProcessInfo
                                    {
                                        ProcessId = (int)data.ProcessID,
                                        ProcessName = data.Name,
                                        ApplicationName = data.ApplicationName,
                                        ProcessCreationDate = data.CreationDate,
                                        MachineId = machineId,
                                        SessionId = data.SessionId
                                    };
                                    // SaveChanges runs once per new process because the generated
                                    // ProcessKey is only available after the insert; the key is
                                    // then read back from the entity.
                                    pi = _context.Processes.Add(pi);
                                    _context.SaveChanges();
                                    processkey = pi.ProcessKey;
                                    newProcessKeys[dictKey] = processkey;
                                }
                                else { processkey = dictProcess[dictKey].First(); }

                                processes.Add(new ProcessUtilizationBulkInsertModel
                                {
                                    MachineId = machineId,
                                    ProcessKey = processkey,
                                    CollectedDate = payload.Now ?? DateTime.UtcNow,
                                    PercentCpu = (double)data.PercentCPU,
                                    PercentMemory = (double)data.PercentMemory

                                });
                            }
                        }
                        finally
                        {
                            _context.Configuration.AutoDetectChangesEnabled = true;
                        }
                        // Counted only when all of the payload's processes were handled. A failure
                        // part way through leaves that payload's earlier samples queued.
                        addProcessDataPayloadCount++;
                    }
                    catch
                    {
                        //Log error only
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to add VdaProcessData payload. Machine: {0}", payload.workerSid);
                    }

                    // Queued rows are flushed once they exceed 5000, checked after each payload,
                    // so a flush can hold well over 5001 rows. With 4990 queued, a payload of 30
                    // processes triggers an insert of 5020 rows and clears the list.
                    if (processes.Count > 5000)
                    {
                        DatabaseBulkOperations.BulkInsert(processes, false,
                                false, _context.VirtualSiteContext);
                        processes.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                //Log error only
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to add VdaProcessData payload. Exception: {0}", ex.Message);
            }

            // Writes the remainder, including rows queued before an exception caught by the outer
            // try.
            if (processes.Count > 0)
            {
                DatabaseBulkOperations.BulkInsert(processes, false,
                    false, _context.VirtualSiteContext);
            }

            return addProcessDataPayloadCount;
        }

        /// <summary>
        /// Stores per-machine disk IOPS and latency samples when DiskUtilization is enabled.
        /// Payloads are matched to machines by workerSid with one query, and unknown SIDs are
        /// skipped and not counted. All rows are bulk-inserted after the loop, even when the outer
        /// try caught an exception.
        /// </summary>
        public int ProcessVdaDiskMetrics(IList<VdaDiskOperationData> diskMetricsPayloads)
        {
            var addDiskMetricsPayloadCount = 0;
            List<MachineMetricBulkInsertModel> machineMetricList = new List<MachineMetricBulkInsertModel>();

            if (!FeatureCheck.CheckCurrentSupport("DiskUtilization", _context.VirtualSiteContext as IVirtualSiteFeatureCheck))
            {
                return 0;
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Process VdaDiskMetrics {0}", diskMetricsPayloads.Count);

            try
            {
                var workerSids = new List<string>();
                foreach (var vdaDiskMetric in diskMetricsPayloads)
                {
                    workerSids.Add(vdaDiskMetric.workerSid);
                }
                var machineMap =
                    _context.Machines.Where(m => workerSids.Contains(m.Sid))
                    .Select(m => new
                    {
                        m.Sid,
                        m.Id
                    }).ToLookup(key => key.Sid, key => key);

                foreach (var diskMetric in diskMetricsPayloads)
                {
                    if (null != diskMetric && machineMap.Contains(diskMetric.workerSid))
                    {
                        var machine = machineMap[diskMetric.workerSid].First();
                        var machineId = machine.Id;
                        try
                        {
                            // Latency is AverageDiskSecsPerTransfer times 1000, rounded to two
                            // decimals with Math.Round's default to-even midpoint rule: 0.0123456
                            // becomes 12.35.
                            machineMetricList.Add(new MachineMetricBulkInsertModel
                            {
                                MachineId = machineId,
                                CollectedDate = diskMetric.Now,
                                Iops = diskMetric.DiskOperationsPerSecond,
                                Latency = Math.Round(diskMetric.AverageDiskSecsPerTransfer * 1000, 2)
                            });

                            addDiskMetricsPayloadCount++;
                        }
                        catch
                        {
                            //Log error only
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to add VdaDiskOperationData payload. Machine: {0}", diskMetric.workerSid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //Log error only
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to add VdaDiskOperationData payload. Exception: {0}", ex.Message);
            }

            if (machineMetricList.Count > 0)
            {
                DatabaseBulkOperations.BulkInsert(machineMetricList, false,
                    false, _context.VirtualSiteContext);
            }

            return addDiskMetricsPayloadCount;
        }

        /// <summary>
        /// Stores application faults and errors reported by VDA machines in separate tables and,
        /// when VDA data ingestion is on, sends each one to the event hub. The count is of machine
        /// payloads that have a known machine and a non-null failure list, not of individual
        /// failures. There is no outer try here, so an exception from the SID loop or the machine
        /// query leaves the method.
        /// </summary>
        public int ProcessApplicationLaunchFailureData(IList<ApplicationLaunchFailureData> appFaults)
        {
            var addAppErrFaultCount = 0;
            var featureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
            // This gate goes through the IMonitorFeatureCheck resolved from UnityDependencies
            // rather than the static FeatureCheck used elsewhere.
            if (!featureCheck.FeatureEnabled("ApplicationLaunchFailureTracking", _context.VirtualSiteContext as IVirtualSiteFeatureCheck))
            {
                return 0;
            }

            List<ApplicationFaultBulkInsertModel> appFaultList = new List<ApplicationFaultBulkInsertModel>();
            List<ApplicationErrorBulkInsertModel> appErrorList = new List<ApplicationErrorBulkInsertModel>();

            var siteId = FeatureCheck.GetSiteId(_context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
            var siteName = FeatureCheck.GetSiteName(_context.VirtualSiteContext as IVirtualSiteFeatureCheck);

            var workerSids = new List<string>();
            foreach (var fault in appFaults)
            {
                workerSids.Add(fault.workerSid);
            }

            // The projection includes the DesktopGroup entity, so its id and name are available
            // without a later query. A machine without one gets Guid.Empty and an empty name in
            // the events.
            var machineMap =
                _context.Machines.Where(m => workerSids.Contains(m.Sid))
                .Select(x => new { x.Sid, x.Id, x.Name, x.DesktopGroup }).ToLookup(key => key.Sid, key => key);

            foreach (var machineFaults in appFaults)
            {
                if (null != machineFaults && machineFaults.FailuresData != null && machineMap.Contains(machineFaults.workerSid))
                {
                    var machine = machineMap[machineFaults.workerSid].First();
                    var machineId = machine.Id;
                    var machineName = machine.Name;
                    var desktopGroup = machine.DesktopGroup;
                    // Counted before the failures are examined, so a payload whose entries are all
                    // null or of another type still counts.
                    addAppErrFaultCount++;
                    //Now we send fault/error payloads to both old DB schema and new Cloud Schema
                    foreach (var applicationFault in machineFaults.FailuresData)
                    {
                        if (null != applicationFault)
                        {
                            // Only Fault and Error types are stored; any other FailureType is
                            // ignored without logging.
                            if (applicationFault.FailureType.Equals(EventType.Fault))
                            {
                                // A null BrowserNames becomes an empty string in the stored row.
                                appFaultList.Add(new ApplicationFaultBulkInsertModel
                                {
                                    ProcessName = applicationFault.FaultingApplicationName,
                                    FaultingApplicationPath = applicationFault.FaultingApplicationPath,
                                    FaultReportedDate = applicationFault.EventLoggedTime,
                                    Version = applicationFault.Version.ToString(),
                                    Description = applicationFault.EventDescription,
                                    SessionKey = applicationFault.SessionKey,
                                    BrowserNames = applicationFault.BrowserNames == null ? string.Empty : applicationFault.BrowserNames,
                                    MachineId = machineId
                                });
                                try
                                {
                                    // The event is built only when VDA data ingestion is on. A
                                    // send failure is logged with the machine id, and the row
                                    // queued above is kept.
                                    if (CasEventSenderHelper.VdaDataIngestionFeatureCheck(_context.VirtualSiteContext))
                                    {
                                        ApplicationFailuresPayload apfaults = new ApplicationFailuresPayload
                                        {
                                            SiteId = siteId,
                                            SiteName = siteName,
                                            MachineId = machineId,
                                            MachineName = machineName,
                                            DesktopGroupId = desktopGroup != null ? desktopGroup.Id : Guid.Empty,
                                            DesktopGroupName = desktopGroup != null ? desktopGroup.Name : string.Empty,
                                            ProcessName = applicationFault.FaultingApplicationName,
                                            ApplicationPath = applicationFault.FaultingApplicationPath,
                                            EventReportedDate = applicationFault.EventLoggedTime.ToString("s", CultureInfo.InvariantCulture),
                                            Version = applicationFault.Version.ToString(),
                                            FailureType = applicationFault.FailureType.ToString()
                                        };
                                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Application Faults payloads to EventHub");
                                        CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.ApplicationLaunchFailureData, JObject.FromObject(apfaults));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("ERROR : Failed to Send Application Faults payloads to EventHub for Machine: {0}. Error Details : {1}.", machineId, ex.ToString());
                                }
                            }
                            else if (applicationFault.FailureType.Equals(EventType.Error))
                            {
                                // Error entries follow the same path as faults, but they go to the
                                // error list and store the logged time as ErrorReportedDate.
                                appErrorList.Add(new ApplicationErrorBulkInsertModel
                                {
                                    ProcessName = applicationFault.FaultingApplicationName,
                                    FaultingApplicationPath = applicationFault.FaultingApplicationPath,
                                    ErrorReportedDate = applicationFault.EventLoggedTime,
                                    Version = applicationFault.Version.ToString(),
                                    Description = applicationFault.EventDescription,
                                    SessionKey = applicationFault.SessionKey,
                                    BrowserNames = applicationFault.BrowserNames == null ? string.Empty : applicationFault.BrowserNames,
                                    MachineId = machineId
                                });
                                try
                                {
                                    if (CasEventSenderHelper.VdaDataIngestionFeatureCheck(_context.VirtualSiteContext))
                                    {
                                        ApplicationFailuresPayload apErrs = new ApplicationFailuresPayload
                                        {
                                            SiteId = siteId,
                                            SiteName = siteName,
                                            MachineId = machineId,
                                            MachineName = machineName,
                                            DesktopGroupId = desktopGroup != null ? desktopGroup.Id : Guid.Empty,
                                            DesktopGroupName = desktopGroup != null ? desktopGroup.Name : string.Empty,
                                            ProcessName = applicationFault.FaultingApplicationName,
                                            ApplicationPath = applicationFault.FaultingApplicationPath,
                                            EventReportedDate = applicationFault.EventLoggedTime.ToString("s", CultureInfo.InvariantCulture),
                                            Version = applicationFault.Version.ToString(),
                                            FailureType = applicationFault.FailureType.ToString()
                                        };
                                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Application Error payloads to EventHub");
                                        CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.ApplicationLaunchFailureData, JObject.FromObject(apErrs));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("ERROR : Failed to Send Application Error payloads to EventHub for Machine: {0}. Error Details : {1}.", machineId, ex.ToString());
                                }
                            }
                        }
                    }
                }
            }

            // Faults and errors are written by separate bulk inserts after all machines are
            // processed.
            if (appFaultList.Count > 0)
            {
                DatabaseBulkOperations.BulkInsert(appFaultList, false,
                    false, _context.VirtualSiteContext);
            }

            if (appErrorList.Count > 0)
            {
                DatabaseBulkOperations.BulkInsert(appErrorList, false,
                    false, _context.VirtualSiteContext);
            }

            // Logs the number of rows of each kind, which can differ from the returned
            // machine-payload count.
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("[Application Failure Data] Processed:: Faults: {0}, Errors: {1}", appFaultList.Count, appErrorList.Count);

            return addAppErrFaultCount;
        }

        /// <summary>
        /// Stores auto-reconnect counts per session and mirrors each one to the event hub when VDA
        /// data ingestion is on; the whole method is gated by AutoReconnectBreakdown. Each entry
        /// costs one Sessions query by SessionKey. Entries whose session is unknown produce no row
        /// and no event but are still counted, so the result is the number of non-null entries.
        /// </summary>
        public int ProcessSessionAutoReconnects(IList<VdaEuemAutoReconnectsContainer> autoReconnects)
        {
            var featureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
            if (!featureCheck.FeatureEnabled("AutoReconnectBreakdown", _context.VirtualSiteContext as IVirtualSiteFeatureCheck))
            {
                return 0;
            }
            var addAutoReconnectionPayloadCount = 0;
            List<SessionAutoReconnectBulkInsert> sessionAutoReconnectsList = new List<SessionAutoReconnectBulkInsert>();
            foreach (var machineAutoReconnects in autoReconnects)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Processing session autoreconnects");

                foreach (var autoreconnect in machineAutoReconnects.sessionAutoReconnects)
                {
                    if (null != autoreconnect)
                    {
                        var sessionDetails = _context.Sessions.Where(a => a.SessionKey == autoreconnect.SessionKey).FirstOrDefault();
                        if (null != sessionDetails)
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Adding the session autoreconnect record");
                            // ConnectionId is the session's CurrentConnectionId, or 0 when it has
                            // none.
                            sessionAutoReconnectsList.Add(new SessionAutoReconnect
                            {
                                SessionKey = sessionDetails.SessionKey,
                                ConnectionId = sessionDetails.CurrentConnectionId ?? 0L,
                                AutoReconnectCount = (int)autoreconnect.AutoReconnectCount,
                                AutoReconnectType = (int)autoreconnect.AutoReconnectType,
                                EventTimestamp = autoreconnect.EventTime,
                                CreatedDate = DateTime.UtcNow
                            });
                            // Site id and name are looked up again for each entry inside this
                            // block. A failed lookup or send is logged and the queued row is kept.
                            try
                            {
                                if (CasEventSenderHelper.VdaDataIngestionFeatureCheck(_context.VirtualSiteContext))
                                {
                                    string siteId = FeatureCheck.GetSiteId(_context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                                    string siteName = FeatureCheck.GetSiteName(_context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                                    SessionAutoReconnectPayload sarp = new SessionAutoReconnectPayload
                                    {
                                        SiteId = siteId,
                                        SiteName = siteName,
                                        SessionKey = sessionDetails.SessionKey,
                                        UserSid = sessionDetails.User.Sid,
                                        UserName = sessionDetails.User.UserName,
                                        ConnectionId = sessionDetails.CurrentConnectionId ?? 0L,
                                        AutoReconnectCount = (int)autoreconnect.AutoReconnectCount,
                                        AutoReconnectType = (int)autoreconnect.AutoReconnectType,
                                        EventTime = autoreconnect.EventTime.ToString("s", CultureInfo.InvariantCulture)
                                    };
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Session Reconnects payloads to EventHub");
                                    CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.VdaEuemAutoReconnectsPayload, JObject.FromObject(sarp));
                                }
                            }
                            catch (Exception ex)
                            {
                                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("ERROR : Failed to Send Session Reconnects payloads to EventHub for SessionKey: {0}. Error Details : {1}.", sessionDetails.SessionKey, ex.ToString());
                            }
                        }
                        addAutoReconnectionPayloadCount++;
                    }
                }
            }

            // All reconnect rows for the batch are written in one bulk insert.
            if (sessionAutoReconnectsList.Count > 0)
            {
                DatabaseBulkOperations.BulkInsert(sessionAutoReconnectsList, false,
                    false, _context.VirtualSiteContext);
            }
            return addAutoReconnectionPayloadCount;
        }
        /// <summary>
        /// Forwards generic VDA event payloads to the event hub, keyed by each object's runtime
        /// class name; nothing is written to the database. Site id and name come from the
        /// IMonitorFeatureCheck resolved from UnityDependencies and are added to every message. The
        /// count is of messages sent.
        /// </summary>
        public int ProcessVdaPayloadData(IList<VdaEventPayload> vdaPayloadData)
        {
            var featureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
            if (!CasEventSenderHelper.VdaDataIngestionFeatureCheck(_context.VirtualSiteContext))
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("UX Vda Payload Data Ingestion toggle not enabled. Not processing the payload");
                return 0;
            }
            var vdaPayloadDataCount = 0;
            string siteId = featureCheck.GetSiteId(_context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
            string siteName = featureCheck.GetSiteName(_context.VirtualSiteContext as IVirtualSiteFeatureCheck);
            foreach (var item in vdaPayloadData)
            {
                if (null != item)
                {
                    // Takes the text after the last '.' of the runtime type name, so an object of
                    // type A.B.Foo yields 'Foo'.
                    var itemClassName = item.GetType().ToString().Split('.').Last();
                    // Enum.IsDefined with a string is case-sensitive, so only classes whose names
                    // exactly match a VdaEventsToEventHub member are sent. All others are skipped
                    // silently.
                    if (Enum.IsDefined(typeof(VdaEventsToEventHub), itemClassName))
                    {
                        JObject jobj = JObject.FromObject(item);
                        // JObject.Add rejects a name that is already present, so payload classes
                        // must not serialize their own siteId or siteName property.
                        jobj.Add("siteId", siteId);
                        jobj.Add("siteName", siteName);
                        // The same class name is parsed, ignoring case, into
                        // MonitorEventPayloadType, so every name listed in VdaEventsToEventHub
                        // also needs a member there.
                        CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, (MonitorEventPayloadType)(Enum.Parse(typeof(MonitorEventPayloadType), itemClassName, true)), jobj);
                        vdaPayloadDataCount++;
                    }
                }
            }
            return vdaPayloadDataCount;
        }
        /// <summary>
        /// Normalizes placeholder timestamps. It returns null for null or for any value in year 1,
        /// not just DateTime.MinValue itself, and otherwise returns the input unchanged.
        /// </summary>
        private static DateTime? CheckForMinDate(DateTime? date)
        {
            DateTime? returnDate = null;
            if (null != date && date.Value.Year != DateTime.MinValue.Year)
            {
                returnDate = date;
            }

            return returnDate;
        }
    }
}
