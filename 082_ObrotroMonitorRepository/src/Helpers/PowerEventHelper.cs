/*
 * Applies broker power events to the tracked Machine entity in a DatabaseContext and, when an
 * ingestion feature check passes, forwards a summary of each event through CasEventSenderHelper.
 * Every public method first obtains the machine by SID through
 * EventUploadHelper.FindOrCreateMachine, updates its fields in memory and returns 1. SaveChanges
 * is called here only once, before the deregister procedure. The PoweredOnDate written when a
 * start action begins is read later by the power-state handler to back-fill VM start times on
 * older sessions. Forwarding errors are logged and swallowed, so they never undo the entity
 * updates made before them.
 */
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Pipeline.Payloads;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;

namespace Obrotro.Monitor.Repository.Helpers
{
    public static class PowerEventHelper
    {
        public static int ProcessBrokerPowerActionStarted(DatabaseContext context,
            BrokerPowerActionStartedPayload payload)
        {
            // The result is used below without a null check, so this call is relied on to return a
            // machine.
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, null, null, payload.EventTime, MachineRole.NA);

            // Only a StartVm action changes the machine here; other action types are just
            // forwarded.
            if (payload.ActionType == PowerActionTypeCode.StartVm)
            {
                // if we're starting the machine, assume the starting state at least
                machine.CurrentPowerState = Convert.ToInt32(PowerStateCode.Starting, CultureInfo.InvariantCulture);
                machine.PowerStateChangeDate = payload.EventTime;
                machine.PoweredOnDate = payload.EventTime;
            }

            // Everything from here to the return only forwards data; any exception is logged and
            // swallowed, so the machine changes above stand and the method still returns 1.
            try
            {
                StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg(
                    "Sending BrokerPowerActionStarted opEvent data to CAS ");
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                {
                    string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                    string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                    var brokerMachinePowerActionStartedPayload = new BrokerMachinePowerActionStartedPayload
                    {
                        DeliveryGroupId = machine.DesktopGroupId.ToString(),
                        DeliveryGroupName = machine.DesktopGroup?.Name,
                        MachineId = machine.Id.ToString(),
                        MachineName = machine.Name,
                        SessionSupport = machine.DesktopGroup?.SessionSupport,
                        MachineSid = payload.MachineSid,
                        ActionType = (int)payload.ActionType,
                        EventTime = payload.EventTime.ToString("s", CultureInfo.InvariantCulture),
                        SiteId = siteId,
                        SiteName = siteName,
                        ActionId = payload.ActionId,
                        ActionReason = (int)payload.ActionReason
                    };
                    // JObject.FromObject serializes the payload's public properties; EventTime was
                    // already formatted with the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss with no
                    // offset.
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerMachinePowerActionStarted, JObject.FromObject(brokerMachinePowerActionStartedPayload));
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceErr(
                   "Failed to Send BrokerPowerActionStarted payloads to EventHub for machine: {0}. Error Details : {1}.",
                   payload.MachineSid, ex.ToString());
            }

            return 1;
        }

        public static int ProcessBrokerPowerStateUpdated(DatabaseContext context,
            BrokerPowerStateUpdatedPayload payload)
        {
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, null, null, payload.EventTime, MachineRole.NA);

            // A machine that powers off while not in the Failure fault state has its sessions
            // closed by the deregister procedure and its load reset; with FaultState.Failure this
            // branch is skipped and the failure record is kept.
            if (payload.PowerState == PowerStateCode.Off &&
                machine.FaultState != FaultState.Failure)
            {
                // Pending changes are written first because the stored procedure runs directly on
                // the database and sees only saved rows.
                context.SaveChanges();

                // call the deregister by sid stored proc to clean up the sessions as well
                ImplicitEventHelper.ProcessMachineDeregisterBySid(
                    context,
                    payload.MachineSid,
                    payload.EventTime,
                    DeregistrationReasonCode.ConnectionLost);

                // refresh local session objects
                foreach (Session session in context.Sessions.Local.Where(s => s.Machine.Id == machine.Id).ToList())
                {
                    // Reload discards in-memory values and refetches each session, so it reflects
                    // what the procedure changed; only sessions already in Local are refreshed,
                    // and ToList takes a copy first so the loop does not enumerate Local while
                    // reloads touch the context.
                    context.Entry(session).Reload();
                }

                // zero out the load index since we're not in a state where the VDA should be reporting it anyway
                ZeroOutLoadIndex(context, machine);
            }

            // set the power attributes on the machine
            machine.CurrentPowerState = (int)payload.PowerState;
            machine.PowerStateChangeDate = payload.EventTime;
            // Null or empty names in the payload keep the stored value, so an event with an empty
            // HostedMachineName leaves the old name in place.
            machine.HostedMachineName = !String.IsNullOrEmpty(payload.HostedMachineName) ? payload.HostedMachineName : machine.HostedMachineName;
            machine.HostingServerName = !String.IsNullOrEmpty(payload.HostingServerName) ? payload.HostingServerName : machine.HostingServerName;
            
            // Because && binds tighter than ||, the fault is cleared for Off with any non-Failure
            // state or On with Failure; Off with Failure keeps it. For example, a failed machine
            // reporting On gets FaultState.None and a null FailureDate.
            if ((payload.PowerState == PowerStateCode.Off && machine.FaultState != FaultState.Failure) ||
                payload.PowerState == PowerStateCode.On && machine.FaultState == FaultState.Failure)
            {
                // make sure these get cleared
                machine.FaultState = FaultState.None;
                machine.FailureDate = null;

                // clear the failed state if we're now powered off
                EventUploadHelper.EndMachineFaultState(context, payload.EventTime, machine);
            }

            // PoweredOnDate is written by ProcessBrokerPowerActionStarted for StartVm; while it is
            // null the back-fill below is skipped.
            if (payload.PowerState == PowerStateCode.On && machine.PoweredOnDate != null)
            {
                int terminateState = Convert.ToInt32(ConnectionState.Terminated, CultureInfo.InvariantCulture);

                // Get the sessions for all connections with session object start before powered on time
                // This will include all group policies re-evaluation data
                foreach (var connection in context.Sessions.Where(s => s.Machine.Id == machine.Id && 
                        s.StartDate < machine.PoweredOnDate && 
                        s.ConnectionState != terminateState).
                            Select(s => s.CurrentConnection))
                {
                    // A connection is filled only if it is unvalidated or was validated after this
                    // event, and only when no VM start exists yet, so earlier values are kept.
                    // Example: PoweredOnDate 10:00, event at 10:02, an unvalidated session started
                    // at 09:59 gets VMStartStartDate 10:00 and VMStartEndDate 10:02.
                    if (connection.ServerSessionValidateDate == null || connection.ServerSessionValidateDate > payload.EventTime)
                    {
                        // Only fix the VM start end time
                        if (connection.VMStartStartDate == null)
                        {
                            connection.VMStartStartDate = machine.PoweredOnDate.Value;
                            connection.VMStartEndDate = payload.EventTime;
                        }
                    }
                }
            }

            // As in the start handler, a forwarding error is logged and swallowed, leaving the
            // power changes above in place.
            try
            {
                StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg(
                    "Sending BrokerPowerStateUpdated opEvent data to CAS ");
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                {
                    string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                    string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                    var brokerMachinePowerActionUpdatePayload = new BrokerMachinePowerActionUpdatePayload
                    {
                        DeliveryGroupId = machine.DesktopGroupId.ToString(),
                        DeliveryGroupName = machine.DesktopGroup?.Name,
                        MachineId = machine.Id.ToString(),
                        MachineName = machine.Name,
                        SessionSupport = machine.DesktopGroup?.SessionSupport,
                        MachineSid = payload.MachineSid,
                        PowerState = (int)payload.PowerState,
                        HostedMachineName = payload.HostedMachineName,
                        HostingServerName = payload.HostingServerName,
                        EventTime = payload.EventTime.ToString("s", CultureInfo.InvariantCulture),
                        SiteId = siteId,
                        SiteName = siteName
                    };
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerMachinePowerActionUpdate, JObject.FromObject(brokerMachinePowerActionUpdatePayload));
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceErr(
                   "Failed to Send BrokerPowerStateUpdated payloads to EventHub for machine: {0}. Error Details : {1}.",
                   payload.MachineSid, ex.ToString());
            }

            return 1;
        }

        public static int ProcessBrokerPowerActionCompleted(DatabaseContext context,
            BrokerPowerActionCompletedPayload payload)
        {
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, null, null, payload.EventTime, MachineRole.NA);
            // On every completion, whatever its outcome, the failure reason becomes the last
            // deregistration code and the event time its date.
            machine.LastDeregisteredCode = (int)payload.FailureReason;
            machine.LastDeregisteredDate = payload.EventTime;

            try
            {
                StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg(
                    "Sending BrokerPowerActionCompleted opEvent data to CAS ");
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                {
                    string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                    string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                    var brokerMachinePowerActionCompletedPayload = new BrokerMachinePowerActionCompletedPayload
                    {
                        DeliveryGroupId = machine.DesktopGroupId.ToString(),
                        DeliveryGroupName = machine.DesktopGroup?.Name,
                        MachineId = machine.Id.ToString(),
                        MachineName = machine.Name,
                        SessionSupport = machine.DesktopGroup?.SessionSupport,
                        MachineSid = payload.MachineSid,
                        ActionId = (int)payload.ActionId,
                        ErrorMessage = payload.ErrorMessage,
                        ExitCode = payload.ExitCode,
                        FailureReason = (int)payload.FailureReason,
                        EventTime = payload.EventTime.ToString("s", CultureInfo.InvariantCulture),
                        SiteId = siteId,
                        SiteName = siteName
                    };
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerMachinePowerActionComplete, JObject.FromObject(brokerMachinePowerActionCompletedPayload));
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceErr(
                   "Failed to Send BrokerPowerActionCompleted payloads to EventHub for machine: {0}. Error Details : {1}.",
                   payload.MachineSid, ex.ToString());
            }

            return 1;
        }

        /// <summary>
        /// Adds a new LoadIndex row with every measure at zero for the machine instead of editing
        /// an existing one; it is inserted only when the context is next saved.
        /// </summary>
        private static void ZeroOutLoadIndex(DatabaseContext context, Machine machine)
        {
            LoadIndex index = context.LoadIndexes.Create();
            index.EffectiveLoadIndex = 0;
            index.Memory = 0;
            index.Cpu = 0;
            index.Disk = 0;
            index.Network = 0;
            index.SessionCount = 0;
            index.Machine = machine;
            context.LoadIndexes.Add(index);
        }
    }
}
