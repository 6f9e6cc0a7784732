using System;
using System.Collections.Generic;
using System.Timers;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using System.Runtime.InteropServices;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Static tracker that keeps per-session logon timings and turns a desktop ready event (id
    /// 1000) into a GPO load report. Several lock objects are used; when nested, the order is
    /// allTimings, then sessions, then incompleteTimings, and keeping that order avoids deadlock
    /// between AddSession and RemoveSession.
    /// </summary>
    public static class EventWatcher
    {
        /// <summary>
        /// Keyed by session ID string. Dictionary.Add throws on a duplicate key, so a session ID
        /// can only be registered once until RemoveSession drops it.
        /// </summary>
        private static IDictionary<string, WatcherSessionDetails> sessions = new Dictionary<string, WatcherSessionDetails>();
        /// <summary>
        /// Sessions still waiting for their desktop ready event. The UPM watcher runs only while
        /// this list is non-empty: enabled when the count goes from 0 to 1, disabled when it
        /// returns to 0.
        /// </summary>
        private static List<WatcherSessionDetails> incompleteTimings = new List<WatcherSessionDetails>();
        // Retired/completed sessions are immediately removed from incompleteTimings, this is used to detect
        // late arriving events that would otherwise leave an incomplete entry in incompleteTimings.
        private static List<WatcherSessionDetails> allTimings = new List<WatcherSessionDetails>();
        // Session numbers of sessions for which we have received a desktop ready event that we have not handled yet.
        // Used to avoid multiple threads possibly working off the same event.
        private static List<uint> desktopReadySessions = new List<uint>();
        /// <summary>
        /// Shared by the live watcher callback and the backward scan in ReadRecentEvents, so both
        /// paths go through the same handler.
        /// </summary>
        private delegate void LogonEventHandler(EventRecord eventRecord);

        /// <summary>
        /// Get/set time of Desktop Ready event for sessions that have had the DesktopReadyTime property updated.
        /// </summary>
        public static IDictionary<string, PrepareSessionDetails> preparedSessions = new Dictionary<string, PrepareSessionDetails>();

        // Timer for cleaning up the preparedSessions dictionary
        private static Timer removePreparedSessionsTimer;

        // Watchers (filters) for the logs
        private static EventLogWatcher upmWatcher;

        public static event LogonMetricsDataEventHandler LogonMetricsDataCollected;

        public static event UxEuemDataEventHandler UxEuemDataCollected;

        public static event ProfileLoadDataEventHandler ProfileLoadDataCollected;

        public static event ProfileLoadUPMEventHandler ProfileLoadUPMCollected;

        /// <summary>
        ///   Add session preparation data for a session (DesktopReadyTimeSet=true) if one doesn't already exist.
        ///   Called when receiving the PREPARE_SESSION command.
        /// </summary>
        /// <param name="sessionId">SessionID that uniquely identifies the session.</param>
        /// <param name="sessionDetails">Data sent with the PrepareSession command.</param>
        internal static void PrepareSession(string sessionId, PrepareSessionDetails sessionDetails)
        {
            // preparedSessions is public and also touched by the cleanup timer thread, so every
            // access here is under its lock.
            PluginLog.TraceEntryExit("EventWatcherTiming.PrepareSession {0} entry", sessionId);
            lock (preparedSessions)
            {
                try
                {
                    // The stamp is taken before Add, so on a duplicate the caller's object gets a
                    // new time even though the stored entry keeps its original one.
                    sessionDetails.time = DateTime.Now;
                    preparedSessions.Add(sessionId, sessionDetails);
                }
                catch (System.ArgumentException)
                {
                    // Duplicate preparation requests are possible and should not be considered a problem.
                    PluginLog.TraceMsg("Duplicate session preparation notifications received for {0}", sessionId);
                }
            }
                PluginLog.TraceEntryExit("EventWatcherTiming.PrepareSession exit");
        }

        /// <summary>
        /// Retrieves user session details for the particular session ID, and then updates the session
        /// details structure that VdaMetricsValues uses to report all data.
        /// This is all pretty ugly - the session data handling needs to be tidied up and refactored so
        /// the same session data structure is used in all the process steps - eventually reporting is done
        /// using whatever VdaMetricsValues structure is, so need to keep these aligned for now.
        /// </summary>
        /// <param name="sessionId"></param>
        internal static void UpdateSession(string sessionId)
        {
            // A null result means the session cannot be tracked at all, so nothing is added and no
            // watcher is started.
            LogonSessionDetails sessiondetails = LogonMetricsUtil.FindSessionDetails(sessionId);
            if (sessiondetails == null)
            {
                PluginLog.TraceMsg("Session id {0} failed to read from registry", sessionId);
                return;
            }
            AddSession(sessionId, sessiondetails);
        }

        /// <summary>
        ///      Update the timing details for the current sessionId
        ///      Step1: Search allTimings for an entry of the user that has no sessionID yet
        ///      Step2: If not found, add new record
        ///      Step3: Update sessionNumber to Match sessionID
        /// </summary>
        /// <param name="sessionId">SessionID for the session being updated/added.</param>
        /// <param name="sessiondetails">Session details for the session being updated/added.</param>
        /// 
        internal static void AddSession(string sessionId, LogonSessionDetails sessiondetails)
        {
            PluginLog.TraceEntryExit("EventWatcherTiming.AddSession {0} entry", sessionId);
            // allTimings is held for the whole method so that the search for an unassigned entry
            // and the assignment of the session ID happen as one step.
            lock (allTimings)
            {
                // Look for first entry for user that has sessionId == null
                WatcherSessionDetails timings = allTimings.Find(t => t.userSid == sessiondetails.userSid && t.sessionId == null);
                // A match is an entry for the same user SID whose sessionId is still null. Only
                // such an entry is reused; otherwise a fresh one is created and queued as
                // incomplete.
                if (timings == null)
                {
                    PluginLog.TraceMsg("Adding new logon timings object for session {0}", sessionId);
                    // userLogon metrics were not found
                    // Add all the logonMetrics details to session's cached timings
                    timings = new WatcherSessionDetails
                    {
                        sessionId = sessionId,
                        userSid = sessiondetails.userSid,
                        sessionNumber = sessiondetails.sessionNumber,
                        userName = sessiondetails.userName,
                        domainName = sessiondetails.domainName
                    };

                    allTimings.Add(timings);
                    lock (sessions)
                    {
                        // Throws ArgumentException if this session ID is already tracked. It is
                        // not caught here, so a repeated AddSession for the same ID fails.
                        sessions.Add(sessionId, timings);
                    }
                    AddToIncompleteList(timings);

                }
                else
                {
                    PluginLog.TraceMsg("Updating existing timings object with session ID {0}", sessionId);
                    // Update userLogon metrics only
                    timings.sessionId = sessionId;
                    timings.sessionNumber = sessiondetails.sessionNumber;

                    lock (sessions)
                    {
                        // The reused entry is not added to incompleteTimings again, so it will not
                        // restart the watcher.
                        sessions.Add(sessionId, timings);
                    }
                }

                // A session that was never prepared, or whose entry has already been removed, is
                // treated as not consumed. The entry is read under the preparedSessions lock.
                bool consumed;
                lock (preparedSessions)
                {
                    PrepareSessionDetails prepared;
                    consumed = preparedSessions.TryGetValue(sessionId, out prepared) && prepared.isConsumed == true;
                }
                if (consumed)
                {
                    RemovePreparationTime(sessionId);
                }
                else
                {
                    // The session has not yet been "prepared" by the more elaborate mechanism
                    PluginLog.TraceMsg("Skipped removing sessionId {0} from preparedSessions", sessionId);
                }
            }
            PluginLog.TraceEntryExit("EventWatcherTiming.AddSession exit");
        }

        /// <summary>
        /// Called with the allTimings lock held, so incompleteTimings is always taken second.
        /// </summary>
        private static void AddToIncompleteList(WatcherSessionDetails timings)
        {
            lock (incompleteTimings)
            {
                incompleteTimings.Add(timings);

                // If this is the first one in the list, start up filters to watch for GPO and Profile events.
                if (incompleteTimings.Count == 1)
                {
                    // Only the first incomplete session starts the watcher. Later arrivals rely on
                    // it already running, and any events they logged earlier are not rescanned.
                    StartWatchingEventLogs(timings);
                }
            }
        }

        /// <summary>
        /// Enable the watchers
        /// UPM - Application Profile watcher. 
        /// </summary>
        private static void StartWatchingEventLogs(WatcherSessionDetails timings)
        {
                // Get the earliest time to read 
                DateTime? timeToProcess = PreparationTime(timings.sessionId);
                // The preparation time marks how far back the log is replayed, so events logged
                // before the watcher was enabled are still handled.
                PluginLog.TraceMsg("Enabling Log watcher");

                // Watch Application Profile Events
                upmWatcher.Enabled = true;

            // Replay runs after the watcher is enabled, so an event written between the two steps
            // may be seen twice. The desktopReadySessions guard and session removal limit the
            // effect of that.
            ReadRecentEvents("Application", HandleLogonMetricsDataEvent, timeToProcess);
        }

        /// <summary>
        /// Reads newest-first and stops at the first record older than the cutoff. Records with a
        /// null TimeCreated make the comparison false, which also ends the scan.
        /// </summary>
        private static void ReadRecentEvents(String logName, LogonEventHandler handler, DateTime? earliestTimeToRead)
        {
            EventLogQuery eventLog = new EventLogQuery(logName, PathType.LogName);
            // Reverse order is what lets the loop stop early once it reaches older records instead
            // of scanning the whole log.
            eventLog.ReverseDirection = true;

            using (EventLogReader logReader = new EventLogReader(eventLog))
            {
                if (earliestTimeToRead == null)
                {
                    // No preparation time known, only read the most recent events
                    earliestTimeToRead = DateTime.Now.AddSeconds(-10);
                }

                // Read events in the log backwards from the newest, until we receive an event dated earlier 
                // than the earliest time to read
                for (EventRecord eventInstance = logReader.ReadEvent();
                        eventInstance != null
                    && eventInstance.TimeCreated >= earliestTimeToRead;
                        eventInstance = logReader.ReadEvent())
                {
                    // EventRecord objects are not disposed here, so each handler is left to deal
                    // with its own record.
                    handler(eventInstance);
                }
            }
        }

        /// <summary>
        ///   PreparedDesktopReadyTime is used to exclude events from being processed for
        ///   sessions that have been prepared prior to the events being logged.
        ///   This function returns the earliest time to accept events for the session.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        private static DateTime? PreparationTime(string sessionId)
        {
            // A null session ID, or one that was never prepared, yields null. The reader then
            // falls back to a 10 second window.
            PluginLog.TraceEntryExit("PreparationTime for session {0}", sessionId);
            if (sessionId != null)
            {
                lock (preparedSessions)
                {
                    PrepareSessionDetails prepareSession;
                    if (preparedSessions.TryGetValue(sessionId, out prepareSession))
                    {
                        PluginLog.TraceEntryExit("PreparationTime returning {0}", prepareSession.time);
                        return prepareSession.time;
                    }
                }
            }
            PluginLog.TraceEntryExit("PreparationTime returning null");
            return null;
        }

        private static void UpmEventWritten(object sender, EventRecordWrittenEventArgs args)
        {
            HandleLogonMetricsDataEvent(args.EventRecord);
        }

        /// <summary>
        /// The handler is invoked on the caller's thread, which may be an event log watcher or
        /// reader thread, so subscribers should return quickly.
        /// </summary>
        public static void OnLogonMetricsDataCollected(LogonMetricsDataEventArgs e)
        { 
            PluginLog.TraceMsg("LogonMetrics Data collection event with arguments {0}", e.gporecords);

            if(LogonMetricsDataCollected != null)
            {
                LogonMetricsDataCollected(e);
            }
        }

        public static void OnUxEuemDataCollected(UxEuemDataEventArgs e)
        {
            PluginLog.TraceMsg("Ux Euem Data collection event with sessionId {0}", e.sessionid);
            if (UxEuemDataCollected != null)
            {
                UxEuemDataCollected(e);
            }
        }

        public static void OnProfileLoadDataCollected(ProfileLoadDataEventArgs e)
        {
            PluginLog.TraceMsg("ProfileLoad Data collection event with arguments {0}", e.sessionid);

            if(ProfileLoadDataCollected != null)
            {
                ProfileLoadDataCollected(e);
            }
        }

        public static void OnProfileLoadUPMCollected(ProfileLoadUPMEventArgs e)
        {
            PluginLog.TraceMsg("ProfileLoad UPM collection event with arguments {0}", e.SessionId);

            if (ProfileLoadUPMCollected != null)
            {
                ProfileLoadUPMCollected(e);
            }
        }

        /// <summary>
        /// Entry point for both the watcher callback and the replay scan. Only id 1000 is acted on,
        /// and every other id falls through untouched.
        /// </summary>
        private static void HandleLogonMetricsDataEvent(EventRecord eventRecord)
        {
            PluginLog.TraceEntryExit("enter LogonMetricsDataEvent handler");
            EventLogRecord logRecord = eventRecord as EventLogRecord;

            if (logRecord == null)
            {
                PluginLog.TraceMsg("event not found in EventLogRecord");
                return;
            }

            try
            {
                // Find the Event id and process it
                int eventId = logRecord.Id;
                switch (eventId)
                {
                    // Desktop ready for a session. The session number is read from the event's
                    // binary data.
                    case 1000:
                        {
                            // Retrieve the session number from the event data
                            PluginLog.TraceMsg("Found a desktop ready event");
                            bool succeeded;
                            UInt32 sessionNumber;
                            GetSessionNumberFromEvent(logRecord, out sessionNumber, out succeeded);
                            if (succeeded)
                            {
                                // Claims the session number so that a concurrent watcher callback
                                // and replay do not both report it. A second arrival leaves the
                                // switch through this break.
                                lock (desktopReadySessions)
                                {
                                    if (desktopReadySessions.Contains(sessionNumber))
                                    {
                                        PluginLog.TraceMsg("DesktopReady event being processed for session {0}", sessionNumber);
                                        break;
                                    }
                                    desktopReadySessions.Add(sessionNumber);
                                }
                                PluginLog.TraceMsg("Updating DesktopReady time for session {0}", sessionNumber);
                                WatcherSessionDetails timings = null; // declare here as the code block is large.
                                // allTimings is searched under its lock here, as AddSession
                                // and RemoveSession change it under that lock.
                                lock (allTimings)
                                {
                                    timings = allTimings.Find(t => t.sessionNumber == sessionNumber);
                                }
                                if (timings != null)
                                {
                                    // The domain comes from this process's environment, not from
                                    // the session, so a user from another domain ends up paired
                                    // with the local domain name.
                                    string gpoUserName, UserName = timings.userName, UserDomainName = Environment.UserDomainName;

                                    // If username is null it is not possible to fetch GPO details for a session.
                                    if (string.IsNullOrEmpty(UserName))
                                    {
                                        PluginLog.TraceErr("Username not found.Cannot fetch GPO details");
                                        // These early returns skip the removal from
                                        // desktopReadySessions at the end. That session number
                                        // stays claimed, and later desktop ready events for it are
                                        // ignored.
                                        return;
                                    }

                                    if (string.IsNullOrEmpty(UserDomainName))
                                    {
                                        PluginLog.TraceErr("UserDomain not found.Cannot fetch GPO details");
                                        return;
                                    }

                                    // Convert to domain\username based on the following.
                                    // For logons done with username@domain, UseName Property - username@domain
                                    // For logons done with NetBIOS\username, Use NetBios\username
                                    // gpoUserName - getting username and domain details in the EUEM format.
                                    gpoUserName = GetGpoUserName(UserDomainName, UserName);

                                    LogonMetricsDataEventArgs e = new LogonMetricsDataEventArgs();

                                    e.eventTime = DateTime.UtcNow;
                                    // Guid.Parse throws FormatException if the session ID is not a
                                    // GUID. That exception is not caught by the EventLogException
                                    // handler below.
                                    e.sessionid = Guid.Parse(timings.sessionId);
                                    e.username = timings.userName;
                                    e.userSid = timings.userSid;
                                    e.gporecords = GpoDataCollector.GetGPOLoadData(Guid.Parse(timings.sessionId), gpoUserName);

                                    // Listeners are notified only when at least one GPO record
                                    // exists. Either way the session is retired, so it is reported
                                    // at most once.
                                    if (e.gporecords.Count() > 0)
                                    {
                                        OnLogonMetricsDataCollected(e);
                                    }

                                    // RemoveSession already empties the incomplete list for this
                                    // ID. The following call is then a no-op apart from possibly
                                    // stopping the watcher again.
                                    RemoveSession(timings.sessionId);
                                    RemoveFromIncompleteList(timings);
                                    PluginLog.TraceMsg("Updated DesktopReady time for session {0}", sessionNumber);

                                }
                                else
                                {
                                    PluginLog.TraceMsg("could not find session  {0}", sessionNumber);
                                }

                                lock (desktopReadySessions)
                                {
                                    desktopReadySessions.Remove(sessionNumber);
                                }
                            }
                        }
                        break;
                }
            }
            catch (EventLogException elEx)
            {
                PluginLog.TraceMsg("Exception in EventLogRecord: {0}", elEx.Message);
                logRecord.Dispose();
            }
            PluginLog.TraceEntryExit("exit LogonMetricsDataEvent handler");
        }
        private static string GetGpoUserName(string UserDomainName, string UserName)
        {
            PluginLog.TraceMsg("Extracting GPOUserName for user:{0}, Domain:{1}", UserName, UserDomainName);

            string gpoUserName = UserDomainName + "\\";
            string[] logonNameParsed = UserName.Split('\\');
            // Only the part after the first backslash is kept. Any extra backslash segments are
            // dropped.
            if (logonNameParsed.Length > 1)
            {
                gpoUserName += logonNameParsed[1];
            }
            else
            {
                logonNameParsed = UserName.Split('@');
                gpoUserName += logonNameParsed[0];
            }
            return gpoUserName;
        }
        
        private static void RemoveFromIncompleteList(WatcherSessionDetails timings)
        {
            lock (incompleteTimings)
            {
                incompleteTimings.Remove(timings);
                if (incompleteTimings.Count == 0)
                {
                    StopWatchingEventLogs();
                }
            }
        }
        /// Stop watchers 
        /// UPM
        private static void StopWatchingEventLogs()
        {
            upmWatcher.Enabled = false;
        }

        private static void GetSessionNumberFromEvent(EventLogRecord logRecord, out UInt32 sessionNumber, out bool succeeded)
        {
            succeeded = false;
            // The session number is in the Binary data section of the event
            String[] xpathsToFind = { "Event/EventData/Binary" };
            // Sentinel value, only returned alongside succeeded == false.
            sessionNumber = 0xFFFFFFFF;

            IList<object> eventData = null;
            using (EventLogPropertySelector logSelector = new EventLogPropertySelector(xpathsToFind))
            {
                eventData = logRecord.GetPropertyValues(logSelector);
            }

            // Exactly one Binary property is expected. Any other count leaves succeeded false.
            if (eventData.Count != 1)
            {
                PluginLog.TraceMsg("GetSessionNumberFromEvent found {0} event data entries instead of 1", eventData.Count);
                return;
            }

            try
            {
                byte[] dataSegment = (byte[])eventData[0];
                // Reads the first 4 bytes as a little-endian UInt32 on x86/x64. For example, bytes
                // 02 00 00 00 give session 2. Data shorter than 4 bytes, or data that is not a
                // byte array, lands in the catch.
                sessionNumber = BitConverter.ToUInt32(dataSegment, 0);
                succeeded = true;
            }

            catch (Exception ex)
            {
                PluginLog.TraceMsg("GetSessionNumberFromEvent failed, error{0}\n", ex);
            }
        }

        private static void RemovePreparationTime(string sessionId)
        {
            // Remove any session preparation time...prepared sessions may never log on...in which case
            // they will hang around in the list of preparedSessions until they naturally expire off the list.
            PluginLog.TraceEntryExit("RemovePreparationTime for session {0}", sessionId);
            lock (preparedSessions)
            {
                preparedSessions.Remove(sessionId);
            }
            PluginLog.TraceEntryExit("RemovePreparationTime exit");
        }

        /// <summary>
        /// Remove a sessionID from items being tracked for timings. Called when session end is detected.
        /// </summary>
        /// <param name="sessionId">sessionID key to use when removing</param>
        internal static void RemoveSession(string sessionId)
        {
            PluginLog.TraceEntryExit("EventWatcherTiming.RemoveSession for session {0} entry", sessionId);
            // Locks are taken in the same order as AddSession, allTimings then sessions, with
            // incompleteTimings nested inside.
            lock (allTimings)
            {
                RemoveSessionFromIncompleteList(sessionId);
                lock (sessions)
                {
                    // at this point we should be able to remove the entries
                    sessions.Remove(sessionId);
                }
                // Removes every entry carrying this ID. Entries whose sessionId is still null are
                // untouched.
                allTimings.RemoveAll(t => t.sessionId == sessionId);
            }

            PluginLog.TraceEntryExit("EventWatcherTiming.RemoveSession exit");
        }

        private static void RemoveSessionFromIncompleteList(string sessionId)
        {
            lock (incompleteTimings)
            {
                // in case this session is still in the incomplete list
                incompleteTimings.RemoveAll(t => t.sessionId == sessionId);
                // Stops the watcher whenever the list is empty, even if this session was not in
                // it.
                if (incompleteTimings.Count == 0)
                {
                    StopWatchingEventLogs();
                }
            }
        }

        /// <summary>
        /// Remove consumed prepared session entries that are older than 10 minutes.
        /// </summary>       
        private static void RemoveOldPreparedSessions(Object sender, ElapsedEventArgs args)
        {
            PluginLog.TraceEntryExit("RemoveOldPreparedSessions entry");
            lock (preparedSessions)
            {
                // Entries stamped 10 minutes or more before this run are removed. With a 10 minute
                // timer, a consumed entry can live for up to about 20 minutes.
                DateTime dateTarget = DateTime.Now.AddMinutes(-10);
                List<string> deleteKeys = new List<string>();
                foreach (KeyValuePair<string, PrepareSessionDetails> keyValuePair in preparedSessions)
                {
                    PluginLog.TraceMsg("Prepared session {0} time {1}", keyValuePair.Key, keyValuePair.Value.time);
                    if (keyValuePair.Value.time <= dateTarget && keyValuePair.Value.isConsumed)
                    {
                        // dateTarget is passed but has no placeholder in the format string, so it
                        // does not appear in the message.
                        PluginLog.TraceMsg("Prepared session {0} is too old - target time", keyValuePair.Key, dateTarget);
                        deleteKeys.Add(keyValuePair.Key);
                    }
                }

                foreach (string deleteKey in deleteKeys)
                {
                    PluginLog.TraceMsg("RemoveOldPreparedSessions removing old record for session {0}", deleteKey);
                    preparedSessions.Remove(deleteKey);
                }
            }
            PluginLog.TraceEntryExit("RemoveOldPreparedSessions exit");
        }

        static EventWatcher()
        {
            PluginLog.TraceMsg("EventWatcherTiming Static Constructor: Starting Desktop Ready event watcher");
            // Initialise the UPM log watcher
            string upmQuery = @"*[System/Provider/@Name='Obrotro Profile Management']";
            // The watcher is created disabled and is only switched on once the first incomplete
            // session exists.
            upmWatcher = new EventLogWatcher(
                new EventLogQuery("Application", PathType.LogName, upmQuery));
            upmWatcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(UpmEventWritten);

            // Initialise the timer for cleaning up the preparedSession list    
            // check 10 minute chunks (10 mins = 60000 * 10 milliseconds)
            removePreparedSessionsTimer = new Timer(TimeSpan.FromMinutes(10).TotalMilliseconds);
            removePreparedSessionsTimer.Elapsed += new ElapsedEventHandler(RemoveOldPreparedSessions);
            // The timer is never stopped or disposed, so it runs for the life of the process.
            removePreparedSessionsTimer.Enabled = true; // do it!

        }
    }
}
