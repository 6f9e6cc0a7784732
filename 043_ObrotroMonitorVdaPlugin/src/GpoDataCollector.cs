/*
 * Builds per-extension Group Policy processing results for one user from the Windows
 * "Microsoft-Windows-GroupPolicy/Operational" event log. GetGPOLoadData first finds that user's
 * GpoStartEventId events and takes the newest one's activity ID. It then reads every processing
 * and completion event sharing that ID. One GPORecord is made per CseProcessingInterval event, and
 * each is completed from the matching completion event. ExecuteEtwQuery does each log read, and
 * any exception is logged and ends collection, returning whatever records were already
 * consolidated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Threading;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    static internal class GpoDataCollector
    {
        private const int GpoStartEventId = 4001;
        private const int CseProcessingInterval = 4016;
        private const int CseCompletedMin = 5016;
        private const int AsyncCseCompletedMin = 6016;
        private const int CseRetryToCompMin = 7016;
        private const string GpoLogSource = "Microsoft-Windows-GroupPolicy/Operational";

        /// <summary>
        /// Collects the GPO data since the last GPO Refresh
        /// </summary>
        /// <param name="sessionPayload">Session Identifier</param>
        /// <param name="userName">User Name associated with the Session</param>
        /// <returns>Returns the list of GPO Records</returns>
        public static List<GPORecord> GetGPOLoadData(Guid sessionPayload, string userName)
        {
            Guid? activityIdOfLatestGPOUpdate = null;
            List<EventRecord> activityIdEvent = new List<EventRecord>();
            Collection<GPORecord> gpoDataCollection = new Collection<GPORecord>();
            // The state is written only to the trace log below; callers never see it.
            GPODataState gpoDataState = GPODataState.Present;
            PluginLog.TraceMsg("Collecting gpo data for user :{0}", userName);

            List<GPORecord> consolidateGPOData = new List<GPORecord>();
            try
            {
                //Query to fetch the Roll UP GPO start event
                activityIdEvent = ExecuteEtwQuery(String.Format(CultureInfo.InvariantCulture,
                        "*[System/EventID={0}] and *[EventData/Data/@Name='PrincipalSamName' and EventData/Data ='{1}']",
                        GpoStartEventId, userName),
                    GpoLogSource).ToList();

                // When the user has no start event, nothing is added and an empty list is
                // returned.
                if (activityIdEvent != null && activityIdEvent.Count() > 0)
                {
                    // Sorts newest first so index 0 is the latest refresh. An event with no
                    // TimeCreated throws here, and the catch below turns that into an empty
                    // result.
                    activityIdEvent.Sort(
                        (event1, event2) => event2.TimeCreated.Value.CompareTo(event1.TimeCreated.Value));
                    // If the newest event has no ActivityId, the list still holds only start
                    // events, so no CseProcessingInterval record can be built from it.
                    activityIdOfLatestGPOUpdate = activityIdEvent[0]?.ActivityId;
                    if (activityIdOfLatestGPOUpdate.HasValue)
                    {
                        //Change the state to Refresh if we have roll up GPO start event and update the upcoming queries
                        gpoDataState = GPODataState.Present;
                        // The doubled braces in the format emit literal braces, so the GUID is
                        // matched in its "{...}" form.
                        activityIdEvent = ExecuteEtwQuery(
                            String.Format(CultureInfo.InvariantCulture,
                                    "*[System/Correlation/@ActivityID='{{{0}}}'] and *[(System/EventID={1} or System/EventID={2} or System/EventID ={3} or System/EventID ={4})]",
                                    activityIdOfLatestGPOUpdate, CseProcessingInterval, CseCompletedMin,
                                    AsyncCseCompletedMin, CseRetryToCompMin),
                            GpoLogSource).ToList();
                    }

                    // Records are numbered 1, 2, 3 in the order the log returned the processing
                    // events.
                    uint recordId = 1;
                    foreach (var eventInstance in activityIdEvent)
                    {
                        if (eventInstance.Id == CseProcessingInterval)
                        {
                            List<string> description = new List<string>();
                            // Property 5 holds the description text, split into one entry per
                            // line; property 1 is the extension name used to pair with completion
                            // events.
                            description =
                                new List<string>(eventInstance.Properties[5].Value.ToString().Split(new[] {'\n'}));
                            var gpoCseRecord = new GPORecord()
                            {
                                Id = recordId,
                                CseName = eventInstance.Properties[1].Value.ToString(),
                                Description = description
                            };
                            gpoDataCollection.Add(gpoCseRecord);
                            recordId++;
                        }
                    }

                    foreach (GPORecord record in gpoDataCollection)
                    {
                        // Completion events carry the extension name in property 2. When several
                        // match, the first one in read order is used.
                        EventRecord finalEvent = activityIdEvent.Where(eventInstance =>
                                                                            record.CseName ==
                                                                            eventInstance.Properties[2].Value
                                                                                .ToString() &&
                                                                            (eventInstance.Id == CseCompletedMin ||
                                                                            eventInstance.Id == AsyncCseCompletedMin ||
                                                                            eventInstance.Id == CseRetryToCompMin))
                                                                        .FirstOrDefault();
                        // If an extension has no completion event yet, it is skipped and the
                        // remaining extensions are still collected.
                        if (finalEvent == null)
                        {
                            continue;
                        }
                        // Both properties are unboxed directly as uint, so any other stored type
                        // throws. Records already added to consolidateGPOData are still returned
                        // after the catch.
                        record.ErrorCode = (uint)finalEvent.Properties[1].Value;
                        record.Time = (uint)finalEvent.Properties[0].Value;
                        // Event 5016 maps to Passed, 6016 to Error, and anything else, which can
                        // only be 7016, to Warning.
                        record.State = (finalEvent.Id == CseCompletedMin)
                                        ? CSEState.Passed
                                        : (finalEvent.Id == AsyncCseCompletedMin) ? CSEState.Error : CSEState.Warning;
                        // Only records that found a completion event reach the result, so it can
                        // be shorter than gpoDataCollection.
                        consolidateGPOData.Add(record);
                    }
                }
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("This error occurred  while retrieving GPO Data records{0}", e.Message);
                // Marks the failure for the trace below; the partially filled list is still
                // returned.
                gpoDataState = GPODataState.Exception;
            }

            PluginLog.TraceMsg("GPO DATA State: {0}", gpoDataState);

            return consolidateGPOData;
        }

        /// <summary>
        /// Executes the query and returns the Result event collections
        /// </summary>
        /// <param name="query">Query to execute</param>
        /// <param name="logSource">Log source</param>
        /// <returns> Collection of event records</returns>
        private static IEnumerable<EventRecord> ExecuteEtwQuery(string query, string logSource)
        {
            List<EventRecord> eventCollection = new List<EventRecord>();
            // Reads the named log with the XPath query; ReadEvent returns null once no more events
            // match.
            EventLogReader reader = new EventLogReader(new EventLogQuery(logSource, PathType.LogName, query));
            EventRecord eventInstance = reader.ReadEvent();
            // Reads every match into memory before returning, so the caller can sort and scan the
            // list more than once.
            while (eventInstance != null)
            {
                eventCollection.Add(eventInstance);
                eventInstance = reader.ReadEvent();
            }

            return eventCollection;
        }
    }
}
