/*
 * Applies broker registration events to a stored machine record. Each public handler looks the
 * machine up, or creates it, by the payload's machine SID at the event time. It then sets the
 * registration state and its dates, and opens or closes a fault state through EventUploadHelper.
 * When a feature check on the virtual site passes, the updated machine is sent to an event hub
 * tagged with an event type. Every handler returns the constant 1, whatever fields actually
 * changed.
 */
using System;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Pipeline.Payloads;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Provides helper methods for registration related event success processing.
    /// </summary>
    public static class RegistrationEventHelper
    {
        /// <summary>
        /// Processes an Broker Deregistered event
        /// </summary>
        /// <param name="context">Database context to be used.</param>
        /// <param name="payload">Information about the event that occurred.</param>
        /// <returns>Number of changes saved to database.</returns>
        public static int ProcessBrokerDeregistered(DatabaseContext context, BrokerDeregisteredPayload payload)
        {
            // Passing the event time lets a newly created record carry the time of the event that
            // first reported it.
            var machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // The registration state is stored as an int; converting with the invariant culture
            // yields the enum's numeric value.
            machine.CurrentRegistrationState = Convert.ToInt32(RegistrationState.Unregistered, System.Globalization.CultureInfo.InvariantCulture);
            machine.RegistrationStateChangeDate = payload.EventTime;
            // The deregistration reason is kept as an int code alongside its date, so the latest
            // failure cause can be read without the event.
            machine.LastDeregisteredCode = Convert.ToInt32(payload.DeregistrationReason, System.Globalization.CultureInfo.InvariantCulture);
            machine.LastDeregisteredDate = payload.EventTime;

            // The address is dropped on deregistration; a later registration-ended event fills it
            // again if its payload carries a non-empty address.
            machine.IPAddress = null;

            // A non-None fault state opens a fault with the deregistration reason as cause; None
            // closes any fault that is open, so a clean deregistration never leaves a stale fault.
            if (payload.FaultState != Obrotro.Fma.Monitor.BrokerCodes.MachineFaultStateCode.None)
            {
                EventUploadHelper.StartMachineFaultState(context, payload.FaultState, payload.DeregistrationReason, payload.EventTime, machine);
            }
            else
            {
                EventUploadHelper.EndMachineFaultState(context, payload.EventTime, machine);
            }

            // This runs after every field change, so the modified date covers all of this event's
            // updates.
            EventUploadHelper.UpdateModifiedDate(context, machine);

            // This send is not inside a try block, so any exception it throws reaches the caller.
            if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
            {
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext,
                                                        MonitorEventPayloadType.MachineDeRegistrationEvent,
                                                        machine);
            }

            // The constant is returned whether or not the analytics send happened.
            return 1;
        }

        /// <summary>
        /// Processes an Broker Hard Registration event
        /// </summary>
        /// <param name="context">Database context to be used.</param>
        /// <param name="payload">Information about the event that occurred.</param>
        /// <returns>Number of changes saved to database.</returns>
        public static int ProcessBrokerHardRegistration(DatabaseContext context, BrokerHardRegistrationPayload payload)
        {
            var machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            machine.CurrentRegistrationState = Convert.ToInt32(RegistrationState.Registered, System.Globalization.CultureInfo.InvariantCulture);
            machine.RegistrationStateChangeDate = payload.EventTime;
            
            // A hard registration always ends an open fault, whatever the payload says.
            EventUploadHelper.EndMachineFaultState(context, payload.EventTime, machine);

            if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
            {
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext,
                                                        MonitorEventPayloadType.MachineHardRegistrationEvent,
                                                        machine);
            }
            return 1;
        }

        /// <summary>
        /// Processes an Broker Registration Started event
        /// </summary>
        /// <param name="context">Database context to be used.</param>
        /// <param name="payload">Information about the event that occurred.</param>
        /// <returns>Number of changes saved to database.</returns>
        public static int ProcessBrokerRegistrationStarted(DatabaseContext context, BrokerRegistrationStartedPayload payload)
        {
            // A registration start leaves CurrentRegistrationState unchanged and only resets the
            // fault fields.
            var machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // The fault fields are cleared before EndMachineFaultState, so the record shows no
            // fault even if no open fault is found to end.
            machine.FaultState = (int)Obrotro.Fma.Monitor.BrokerCodes.MachineFaultStateCode.None;
            machine.FailureDate = null; // 'Null' is also passed by ListBroker for fresh registration attempt, so following logically.

            EventUploadHelper.EndMachineFaultState(context, payload.EventTime, machine);

            EventUploadHelper.UpdateModifiedDate(context, machine);

            // Only this handler catches send failures. It logs the SID and the exception text and
            // still returns 1, so a failed send cannot undo the field changes above.
            try
            {
                // The trace is written before the feature check, so it appears even when nothing
                // is sent.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerRegistrationStarted opEvent data to CAS ");
                // This gate is the op-data ingestion check, not the infrastructure analytics check
                // the other handlers use.
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                {
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerRegistrationStarted, machine);
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr<string, string>("Failed to Send BrokerRegistrationStarted payload to EventHub for machine-Sid: {0}. Error Details : {1}.",
                    payload.MachineSid,
                    ex.ToString());
            }
            return 1;
        }

        /// <summary>
        /// Processes an Broker Registration Ended event
        /// </summary>
        /// <param name="context">Database context to be used.</param>
        /// <param name="payload">Information about the event that occurred.</param>
        /// <returns>Number of changes saved to database.</returns>
        public static int ProcessBrokerRegistrationEnded(DatabaseContext context, BrokerRegistrationEndedPayload payload)
        {
            var machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // The reason code decides success. For example, TemporaryUnregistration counts as
            // registered, while any other non-success code takes the unregistered branch.
            if (IsRegistrationSuccessful(payload.DeregistrationReason))
            {
                machine.CurrentRegistrationState = Convert.ToInt32(RegistrationState.Registered, System.Globalization.CultureInfo.InvariantCulture);
                machine.RegistrationStateChangeDate = payload.EventTime;
                EventUploadHelper.EndMachineFaultState(context, payload.EventTime, machine);
            }
            else
            {
                machine.CurrentRegistrationState = Convert.ToInt32(RegistrationState.Unregistered, System.Globalization.CultureInfo.InvariantCulture);
                machine.RegistrationStateChangeDate = payload.EventTime;
                // A direct cast gives the same number as Convert.ToInt32 does for an enum value.
                machine.LastDeregisteredCode = (int)payload.DeregistrationReason;
                machine.LastDeregisteredDate = payload.EventTime;

                // When the fault state is None, this branch neither starts nor ends a fault, so an
                // existing fault stays as it is.
                if (payload.FaultState != Obrotro.Fma.Monitor.BrokerCodes.MachineFaultStateCode.None)
                {
                    EventUploadHelper.StartMachineFaultState(context, payload.FaultState, payload.DeregistrationReason, payload.EventTime, machine);
                }
            }

            // The functional level is always overwritten, in both branches, unlike the text fields
            // below.
            machine.FunctionalLevel = (int)payload.FunctionalLevel;
            // Each text field keeps its stored value when the payload's value is null or empty.
            // For example, an AgentVersion of "" keeps the old version, while "7.1" replaces it.
            machine.AgentVersion = !string.IsNullOrEmpty(payload.AgentVersion) ? payload.AgentVersion : machine.AgentVersion;
            machine.DnsName = !string.IsNullOrEmpty(payload.MachineDnsName) ? payload.MachineDnsName : machine.DnsName;
            machine.IPAddress = !string.IsNullOrEmpty(payload.MachineIpAddress) ? payload.MachineIpAddress : machine.IPAddress;
            machine.Name = !string.IsNullOrEmpty(payload.MachineName) ? payload.MachineName : machine.Name;
            machine.OSType = !string.IsNullOrEmpty(payload.OSType) ? payload.OSType : machine.OSType;
            // The broker host name from the payload is stored as the machine's controller DNS
            // name.
            machine.ControllerDnsName = !string.IsNullOrEmpty(payload.BrokerHostName) ? payload.BrokerHostName : machine.ControllerDnsName;

            EventUploadHelper.UpdateModifiedDate(context, machine);

            if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
            {
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext,
                                                        MonitorEventPayloadType.MachineRegistrationEndedEvent,
                                                        machine);
            }
            return 1;
        }

        /// <summary>
        /// Checks if Machine has registered successfully
        /// </summary>
        /// <param name="registrationCode">Registration status of Machine</param>
        /// <returns>bool value true/false</returns> 
        private static bool IsRegistrationSuccessful(DeregistrationReasonCode registrationCode)
        {
            // Only these two codes count as success. Every other value, including one outside the
            // named members, is treated as a failed registration.
            if (registrationCode == DeregistrationReasonCode.NoDeregistration || registrationCode == DeregistrationReasonCode.TemporaryUnregistration)
            {
                return true;
            }
            return false;
        }

    }
}
