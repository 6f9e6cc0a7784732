using System;
using System.CodeDom.Compiler;
using Obrotro.Fma.Sdk.EventLog;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Provides raising operational and diagnostic events from Monitor service.
    /// </summary>
    [GeneratedCode("EventLogTool", "7.24.10000.0")]
    public partial interface IMonitorEvents
    {
        /// <summary>
        /// Gets the Event Log Manager
        /// </summary>
        IEventLogManager EventLogManager { get; }

        /// <summary>
        /// Service successfully initialized by platform.
        /// </summary>
        void RaiseMonitorInitialized();

        /// <summary>
        /// An environment test has failed, and Host registration will be halted. The Monitor service will actively refuse registration requests until the problem has been addressed. Please consult the event log, as at least one operational event should have been logged describing how to address the condition.### Cause ####An unrecoverable problem has occurred in the environment surrounding the Host, preventing registration from taking place.### Impact ####Controller and Host transition to IMPAIRED state, where they will stop registering with each other and sending registration heartbeats.### Ways to Resolve ####Consult the event log. At least one operational event should have been logged describing the nature of the problem and how to resolve it.
        /// </summary>
        /// <param name="testId">The identifier of the test that failed.</param>
        /// <param name="fault">
        /// The description of the environment problem.
        /// </param>
        void RaiseMonitorEnvironmentTestFault(
            string testId,
            string fault);

        /// <summary>
        /// Monitor attempted to determine the Desktop Studio Operational Event version of the Broker and could not obtain a positive and correct response. Version checking for database compatibility purposes cannot proceed, and therefore the configured database and/or the Broker service may not be compatible. Communications between Broker and Monitor may also be corrupt. To prevent unpredictable database behavior, Monitor ceased to update operational events in the database. Monitor will periodically re-check the Desktop Studio Operational Event version of the Broker, and resume normal operation when the check succeeds.### Cause ####Monitor may not be properly registered with the Broker, the Broker may be in an impaired state preventing it from responding to Monitor, there may be network disruptions between the servers, or Monitor may be trying to talk to an incompatible version of Broker.### Impact ####Monitor and Broker continue to operate, but operational events will not be recorded until the issue is resolved. The tools and services that depend on operational events will not lose their data, but will resume normal collection and presentation of data when operational events resume.### Ways to Resolve ####1. Correct the connectivity problems that have interfered with version responses. This may be between Monitor and Broker, or between Monitor and the database.2. Confirm that Broker is a supported version.3. Confirm that the Monitor registration has not been disabled in Studio. If it has been disabled, re-enable Monitor registration from Studio.
        /// </summary>
        /// <param name="opEventName">Name of the unavailable database function</param>
        void RaiseBrokerOperationalEventVersionFailure(string opEventName);

        /// <summary>
        /// Monitor attempted to determine the Desktop Studio Operational Event version of MCS and could not obtain a positive and correct response. Version checking for database compatibility purposes cannot proceed in its entirety, and therefore the configured database and/or the MCS service may not be compatible. Communications between MCS and Monitor may also be corrupt.To prevent unpredictable database behavior, Monitor will ceased to update MCS-related operational events in the database. Monitor will periodically re-check the Desktop Studio Operational Event version of MCS, and resume normal operation when the check succeeds.### Cause ####Monitor may not be properly registered with MCS, there may be network disruptions between the servers, or Monitor may be trying to talk to an incompatible version of MCS.### Impact ####Monitor and MCS continue to operate, but operational events will not be recorded until the issue is resolved. The tools and services that depend on operational events will not lose their data, but will resume normal collection and presentation of data when operational events resume.### Ways to Resolve ####1. Correct the connectivity problems that have interfered with version responses. This may be between Monitor and MCS, or between Monitor and the database.2. Confirm that MCS is a supported version.3. Confirm that the Monitor registration has not been disabled in Studio. If it has been disabled, re-enable Monitor registration from Studio.
        /// </summary>
        /// <param name="opEventName">Name of the unavailable database function</param>
        void RaiseMcsOperationalEventVersionFailure(string opEventName);

        /// <summary>
        /// The Monitoring service attempted to poll and update Monitor data.  This polling failed because of some underlying data access error.  It is retrying the polling operation automatically.  The error is not fatal by default, and service tolerance to several consecutive failures is expected.  However, if errors do persist, reported information may become stale.### Cause ####An error condition may have arisen from the underlying database resulting in an inability to SELECT the latest data.  Network or server down time may also result in Monitor being unable to retrieve data.### Impact ####Monitoring will continue to retry until it succeeds which will result in data sufficiently generating full monitoring information.  During the downtime, monitor information will be stale. If the issue was not resolved automatically, it may be due to network down time or server downtime.### Ways to Resolve ####1)Ensure that the server and database are reachable by the monitor service.2)Confirm that the database is upgraded to the correct version.
        /// </summary>
        void RaiseMonitorPollingFailure();

        /// <summary>
        /// Persisting monitor data has failed.  This may require user intervention.
        /// </summary>
        /// <param name="provider">Identifies the type of data being persisted.</param>
        /// <param name="pipeline">Identifies the stage of the pipeline.</param>
        /// <param name="error">The error message that identifies the failure.</param>
        void RaiseDataPersistenceError(
            string provider,
            string pipeline,
            string error);

        /// <summary>
        /// Monitor failed to find a matching database entry for the given object using it's identity.### Cause ####1)The site database is in an inconsistent state due to some unknown bug.2)A FMA module attempted to persist an older type of object due to an older version of a module.### Impact ####Monitor will not update telemetry information for this object until all database records are in a consistent state.### Ways to Resolve ####1)Report this issue to the support team for further analysis.2)Delete the records associated with the object being updated and monitor will soon regenerate new records.
        /// </summary>
        /// <param name="dataObject">The type of the data object we tried to get information about.</param>
        /// <param name="identity">The identity of the object we tried to get information about.</param>
        void RaiseDataNotFoundError(
            string dataObject,
            string identity);

        /// <summary>
        /// Monitor attempted to connect to the broker via a protocol call, but the call failed. Either the name resolution has failed, Broker service is not running/ unavailable, or there is some other issue.
        /// </summary>
        /// <param name="objectQueried">The name of the object being queried.</param>
        void RaiseBrokerCallFailed(
            string objectQueried);
    }
}
