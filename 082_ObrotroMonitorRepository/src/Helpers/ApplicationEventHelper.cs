/*
 * Reconciles a session's open application instances with the instance count the broker reports,
 * and handles broker reports of failed application starts. Both paths look up or create the
 * session and application, change entities in the context without saving, and then may forward a
 * payload to the event hub. The count path first flags sessions with no machine or user for
 * hierarchy discovery. It then compares only the open instances of the reported application and
 * ends or creates exactly the difference. Event-hub failures are logged and swallowed, so the
 * database changes and the returned count do not depend on the send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Pipeline.Payloads;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Newtonsoft.Json.Linq;
using SessionLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Helper for application event handling.  In general, this should not need to know about anything from the Data Processing side.  It also
    /// does not call save (that is up to the calling class).
    /// </summary>
    public static class ApplicationEventHelper
    {
        /// <summary>
        /// This function updates the session given with the given application
        /// </summary>
        /// <returns>The number of new instances that were added (count difference)
        /// </returns>
        public static int ProcessBrokerApplicationCountChanged(DatabaseContext context, BrokerApplicationCountChangedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Application count changed received for App Id: {0}, SessionKey {1}, new instance count {2}.", payload.ApplicationId, payload.SessionKey, payload.InstanceCount);
            DateTime eventTime = payload.EventTime;
            // The session may be created here, so it can have no machine, no user and no instance
            // collection yet; the next two checks cover those cases.
            Session session = EventUploadHelper.FindOrCreateSession(context, payload.SessionKey, null, eventTime);

            //We found an application instance for a session that we do not have full information on.  At this point we must flag this session for full refresh.
            //We can do this by setting the session's LifeCycleState to heiarchy discovery.  This is the same flow as the move from a broker to a new one
            if (session.MachineId == null || session.UserId == null)
            {
                session.LifecycleState = (int)SessionLifecycleState.HierarchyDiscovery;
            }

            // A newly created session can have a null collection, and the Where query below would
            // throw on it.
            if (session.ApplicationInstances == null)
            {
                session.ApplicationInstances = new List<ApplicationInstance>();
            }

            //Get the current application instances and compare
            List<ApplicationInstance> currentInstances = session.ApplicationInstances.Where(ai => !ai.EndDate.HasValue && ai.ApplicationId == payload.ApplicationId).ToList();

            // currentInstances is a snapshot taken before any change, so later edits do not alter
            // its Count. Instances already ended, or belonging to other applications, never take
            // part in the comparison.
            if (currentInstances.Count != payload.InstanceCount)
            {
                // The application is looked up or created only when counts differ, so a matching
                // report adds no rows.
                Application app = EventUploadHelper.FindOrCreateApplication(context, payload.ApplicationId, eventTime);
                int diff;
                // Example: 3 open instances and a reported count of 1 give diff = 2, so the first
                // two in collection order get EndDate = eventTime.
                if (currentInstances.Count > payload.InstanceCount)
                {
                    diff = currentInstances.Count - payload.InstanceCount;

                    //End some instances
                    currentInstances.Take(diff).ToList().ForEach(x => x.EndDate = eventTime);
                }
                else
                {
                    // Example: 1 open instance and a reported count of 4 give diff = 3, so three
                    // new instances are created, each starting at eventTime.
                    diff = payload.InstanceCount - currentInstances.Count;
                    //Need more instances so make some up
                    for (int i = 0; i < diff; i++)
                    {
                        // Each new instance is linked through its Session and Application
                        // navigation properties and added to the context set; it is not appended
                        // to currentInstances.
                        ApplicationInstance newInstance = context.ApplicationInstances.Create();

                        newInstance.Session = session;
                        newInstance.Application = app;

                        newInstance.StartDate = eventTime;

                        context.ApplicationInstances.Add(newInstance);
                    }
                }
                // The "old count" argument is the snapshot count from before the change, which the
                // snapshot keeps.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Application count updated for App Id: {0}, SessionKey {1}, new instance count {2}, old count {3}, updated {4} records.", payload.ApplicationId, payload.SessionKey, payload.InstanceCount, currentInstances.Count, diff);
                // Only the event-hub send is guarded, so an exception here cannot undo the
                // instance changes above or change the returned diff.
                try
                {
                    if (CasEventSenderHelper.DataIngestionFeatureCheck(context.VirtualSiteContext))
                    {
                        string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                        string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                        // Machine and User are read without null checks on this path. If either is
                        // missing, the exception goes to the catch below, and only the send is
                        // skipped.
                        DesktopGroup desktopgroup = session.Machine.DesktopGroup;
                        ApplicationInstancePayload applicationInstancePayload = new ApplicationInstancePayload
                        {
                            SiteId = siteId,
                            SiteName = siteName,
                            MachineId = session.Machine.Id,
                            MachineName = session.Machine.Name,
                            DesktopGroupId = desktopgroup != null ? desktopgroup.Id : Guid.Empty,
                            DesktopGroupName = desktopgroup != null ? desktopgroup.Name : String.Empty,
                            UserSid = session.User.Sid,
                            UserName = session.User.UserName,
                            ApplicationId = payload.ApplicationId,
                            ApplicationName = app.Name,
                            SessionKey = payload.SessionKey,
                            InstanceCount = payload.InstanceCount,
                            EventTime = payload.EventTime.ToString("s", CultureInfo.InvariantCulture),
                        };
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerApplicationCountChanged opEvent data to CAS ");                        
                        CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerApplicationCountChanged, JObject.FromObject(applicationInstancePayload));
                    }
                }
                catch (Exception e)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send ApplicationInstanceCountChanged payloads to EventHub for Application: {0}. Error Details : {1}.", payload.ApplicationId, e.ToString());
                }
                // diff is always positive here: it is the number of instances ended or created.
                return diff;

            }
            else
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Application count already matched broker application instance count, {2}.  Nothing has been done for this event.  App Id: {0}, SessionKey {1}.", payload.ApplicationId, payload.SessionKey, payload.InstanceCount);
                // Zero means the counts already matched and no entity was touched.
                return 0;
            }
        }

        /// <summary>
        /// Ensures the session and application exist, possibly creating them, and forwards the
        /// failure to the event hub when ingestion is enabled. It does not change any application
        /// instance, and, unlike the count path, it does not flag sessions for hierarchy discovery.
        /// </summary>
        public static void ProcessBrokerApplicationStartFailed(DatabaseContext context, BrokerApplicationStartFailedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Application start failed received for App Id: {0}, SessionKey {1}, and failure reason {2}.", payload.ApplicationId, payload.SessionKey, payload.FailureReason);
            Session session = EventUploadHelper.FindOrCreateSession(context, payload.SessionKey, null, payload.EventTime);
            Application application = EventUploadHelper.FindOrCreateApplication(context, payload.ApplicationId, payload.EventTime);

            // Send data to CAS
            try
            {
                if (CasEventSenderHelper.DataIngestionFeatureCheck(context.VirtualSiteContext))
                {
                    string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                    string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                    // The session may have just been created, so machine, desktop group and user
                    // are each null-guarded. Missing values become Guid.Empty or an empty string
                    // in the payload.
                    Machine machine = session.Machine;                    
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("machine Name: {0}", machine?.Name);
                    DesktopGroup desktopgroup = machine != null ? session.Machine.DesktopGroup : null;
                    User user = session.User;
                    ApplicationStartFailedPayload applicationStartFailedPayload = new ApplicationStartFailedPayload()
                    {
                        SiteId = siteId,
                        SiteName = siteName,
                        MachineId = machine != null ? machine.Id : Guid.Empty,
                        MachineName = machine != null ? machine.Name : string.Empty,
                        DesktopGroupId = desktopgroup != null ? desktopgroup.Id : Guid.Empty,
                        DesktopGroupName = desktopgroup != null ? desktopgroup.Name : string.Empty,
                        UserSid = user != null ? user.Sid : string.Empty,
                        UserName = user != null ? user.UserName : string.Empty,
                        ApplicationId = payload.ApplicationId,
                        ApplicationName = application.Name,
                        SessionKey = payload.SessionKey,
                        FailureReason = payload.FailureReason.ToString(),
                        EventTime = payload.EventTime.ToString("s", CultureInfo.InvariantCulture)
                    };
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Application Start Failed payloads to EventHub");
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerApplicationStartFailed, JObject.FromObject(applicationStartFailedPayload));
                }
            }
            catch (Exception e)
            {
                // Send errors are logged and not rethrown, so the session and application created
                // above stay in the context for the caller to save.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("ERROR : Failed to Send Application Start Failed payloads to EventHub for ApplicationId: {0}. Error Details : {1}.", payload.ApplicationId, e.ToString());
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("BrokerApplicationStartFailed payload processed for appId: {0}, sessionKey: {1}.", payload.ApplicationId, payload.SessionKey);
        }
    }
}
