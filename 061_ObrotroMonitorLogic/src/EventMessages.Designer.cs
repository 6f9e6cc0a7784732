#pragma warning disable 1591
extern alias eventlog;
namespace Obrotro.Monitor.Logic
{
    using System.Diagnostics;
    using System.Diagnostics.Eventing;
    using Obrotro.Fma.Sdk.EventLog;

    /// <summary>
    /// Public interface used by calling scope to raise instances of the
    /// event log messages described in this event log manifest file.
    /// </summary>
    public partial interface IMonitorEvents
    {
    }

    /// <summary>
    /// Class used by callers to raise instances of all of the event log messages
    /// described in this event log manifest file.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EventLogTool", "7.24.10000.0")]
    public sealed class MonitorEvents : IMonitorEvents
    {
        #region Category Names

        /// <summary>
        /// Category names supported by the service.
        /// </summary>
        public static class Categories
        {
            /// <summary>
            /// Service operation problems occurring while trying to
            /// acquire data from Broker.
            /// </summary>
            public const string DataAcquisition = "DataAcquisition";
            /// <summary>
            /// Environment test results displayed to the Obrotro administrator
            /// </summary>
            public const string EnvironmentTest = "EnvironmentTest";
            /// <summary>
            /// Service life-cycle status reporting
            /// </summary>
            public const string ServiceInitialization = "ServiceInitialization";
            /// <summary>
            /// Service operation problems occurring
            /// </summary>
            public const string ServiceOperation = "ServiceOperation";
        }

        #endregion Category Names

        #region Group Names

        /// <summary>
        /// Group names supported by the service.
        /// </summary>
        public static class Groups
        {
            /// <summary>
            /// Events related to querying Broker for informationg
            /// </summary>
            public const string BrokerQuery = "BrokerQuery";
            /// <summary>
            /// Events related to poor database performance
            /// </summary>
            public const string DataPersistence = "DataPersistence";
            /// <summary>
            /// Events related to Operational Event Versions
            /// </summary>
            public const string OperationalEventVersion = "OperationalEventVersion";
            /// <summary>
            /// Events related to polling issues
            /// </summary>
            public const string Polling = "Polling";
            /// <summary>
            /// Service life cycle related events
            /// </summary>
            public const string ServiceStatus = "ServiceStatus";
            /// <summary>
            /// Environment test result occurring while testing connectivity, etc.
            /// </summary>
            public const string Status = "Status";
        }

        #endregion Group Names

        #region Implementation

        /// <summary>
        /// Enum used internally to convert event ids to messages for use by the
        /// Event Log Manager.
        /// </summary>
        public enum MessageIds
        {
            /// <summary>
            /// Service initialized
            /// </summary>
            MonitorInitialized = 2000,
            /// <summary>
            /// Environment test faulted
            /// </summary>
            MonitorEnvironmentTestFault = 2001,
            /// <summary>
            /// Operational event failure
            /// </summary>
            BrokerOperationalEventVersionFailure = 2002,
            /// <summary>
            /// Operational event failure
            /// </summary>
            McsOperationalEventVersionFailure = 2003,
            /// <summary>
            /// Monitor has failed polling for some data from Broker
            /// </summary>
            MonitorPollingFailure = 2005,
            /// <summary>
            /// Monitor has encountered with an error persisting data into DB.
            /// </summary>
            DataPersistenceError = 2006,
            /// <summary>
            /// Monitor has encountered dependency issue on DB.
            /// </summary>
            DataNotFoundError = 2007,
            /// <summary>
            /// Monitor has encountered with an error while querying Broker.
            /// </summary>
            BrokerCallFailed = 2008
        }

        /// <summary>
        /// Default event source used by events in this manifest
        /// </summary>
        public const string DefaultEventSource = "Obrotro Monitor Service";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eventLogManager">Event Log Manager</param>
        /// <param name="registryAccess">Registry access interface</param>
        /// <param name="registryKey">Registry key containing event log settings</param>
        public MonitorEvents(Fma.Sdk.EventLog.IEventLogManager eventLogManager, Fma.Sdk.Registry.IRegistryAccess registryAccess, string registryKey)
        {
            if (registryKey != null)
            {
            	eventSource = registryKey;
            }
            
            // We do these out of the Initialize so we can manage the creation order
            // and therefore disposal order of these objects, e.g., if we set this up as an object initializer,
            //  the EventLogManger can't be disposed before the EventRegistryAccess since it is
            //  disposed in the first in / last out order.
            if (eventLogManager != null)
            {
                this.EventLogManager = eventLogManager;
            }
            if (registryAccess != null)
            {
                Initialize(registryAccess);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="registryAccess">Registry access interface</param>
        /// <param name="registryKey">Registry key containing event log settings</param>
        public MonitorEvents(Fma.Sdk.Registry.IRegistryAccess registryAccess, string registryKey)
            : this(null, registryAccess, registryKey)
        {
        }

        private void Initialize(Fma.Sdk.Registry.IRegistryAccess registryAccess)
        {
            if (this.EventLogManager == null)
            {
                this.EventLogManager = new Fma.Sdk.EventLog.EventLogManager(this.EventSource, new System.Guid("BC6740BD-CB9E-FD5A-C5DF-3A0D024C058C"));
            }

            if (this.TimerFactory == null)
            {
                this.TimerFactory = new Fma.Sdk.Utilities.Win32TimerFactory();
            }

            var eventRegistryAccess = new EventRegistryAccess(registryAccess);

            #region Category ServiceInitialization
            if (eventRegistryAccess.IsSectionToBeSuppressed(Categories.ServiceInitialization, true))
            {
                this.EventLogManager.AddEventGroup(Categories.ServiceInitialization, Groups.ServiceStatus);
                this.EventLogManager.AddEventGroup(
                        Categories.ServiceInitialization, 
                        Groups.OperationalEventVersion, 
                        new SuppressRepeatedMessage(EventComparisonCriteria.EventArgs | EventComparisonCriteria.EventId));
                this.EventLogManager.AddEventGroup(
                        Categories.ServiceInitialization, 
                        Groups.Polling,
                        new SuppressRepeatedMessage(EventComparisonCriteria.EventArgs | EventComparisonCriteria.EventId));
            }
            else
            {
                this.EventLogManager.AddEventGroup(Categories.ServiceInitialization, Groups.ServiceStatus);
                this.EventLogManager.AddEventGroup(Categories.ServiceInitialization, Groups.OperationalEventVersion);
                this.EventLogManager.AddEventGroup(Categories.ServiceInitialization, Groups.Polling);
            }
            #endregion Category ServiceInitialization
    
            #region Category ServiceOperation
            if (eventRegistryAccess.IsSectionToBeSuppressed(Categories.ServiceOperation, true))
            {
                this.EventLogManager.AddEventGroup(
                        Categories.ServiceOperation, 
                        Groups.DataPersistence,
                        new SuppressRepeatedMessage(EventComparisonCriteria.EventArgs | EventComparisonCriteria.EventId));
            }
            else
            {
                this.EventLogManager.AddEventGroup(Categories.ServiceOperation, Groups.DataPersistence);
            }
            #endregion Category ServiceOperation
    
            #region Category EnvironmentTest
            if (eventRegistryAccess.IsSectionToBeSuppressed(Categories.EnvironmentTest, true))
            {
                this.EventLogManager.AddEventGroup(
                        Categories.EnvironmentTest, 
                        Groups.Status,
                        new SuppressRepeatedMessage(EventComparisonCriteria.EventArgs | EventComparisonCriteria.EventId));
            }
            else
            {
                this.EventLogManager.AddEventGroup(Categories.EnvironmentTest, Groups.Status);
            }
            #endregion Category EnvironmentTest
    
            #region Category DataAcquisition
            if (eventRegistryAccess.IsSectionToBeSuppressed(Categories.DataAcquisition, true))
            {
                this.EventLogManager.AddEventGroup(
                        Categories.DataAcquisition, 
                        Groups.BrokerQuery,
                        new SuppressRepeatedMessage(EventComparisonCriteria.EventArgs | EventComparisonCriteria.EventId));
            }
            else
            {
                this.EventLogManager.AddEventGroup(Categories.DataAcquisition, Groups.BrokerQuery);
            }
            #endregion Category DataAcquisition
    
        }

        /// <summary>
        /// Raises <see cref="MonitorInitialized"/> event.
        /// </summary>
        public void RaiseMonitorInitialized()
        {
            this.EventLogManager.LogEvent(System.Diagnostics.EventLogEntryType.Information, new [] { new System.Collections.Generic.KeyValuePair<string, string>(Categories.ServiceInitialization, Groups.ServiceStatus)}, MessageIds.MonitorInitialized, MonitorInitialized);
        }

        /// <summary>
        /// Raises <see cref="MonitorEnvironmentTestFault"/> event.
        /// </summary>
        /// <param name="testId">ID of the test that encountered an error.</param>
        /// <param name="fault">Error encountered while running the test.</param>
        public void RaiseMonitorEnvironmentTestFault(string testId, string fault)
        {
            this.EventLogManager.LogEvent( System.Diagnostics.EventLogEntryType.Error, new [] { new System.Collections.Generic.KeyValuePair<string, string>(Categories.EnvironmentTest, Groups.Status)}, MessageIds.MonitorEnvironmentTestFault, MonitorEnvironmentTestFault, testId, fault);
        }

        /// <summary>
        /// Raises <see cref="BrokerOperationalEventVersionFailure"/> event.
        /// </summary>
        /// <param name="opEventName">Name of the Broker Operational Event whose version has expired.</param>
        public void RaiseBrokerOperationalEventVersionFailure(string opEventName)
        {
            this.EventLogManager.LogEvent( System.Diagnostics.EventLogEntryType.Error, new [] { new System.Collections.Generic.KeyValuePair<string, string>(Categories.ServiceInitialization, Groups.OperationalEventVersion)}, MessageIds.BrokerOperationalEventVersionFailure, BrokerOperationalEventVersionFailure, opEventName);
        }

        /// <summary>
        /// Raises <see cref="McsOperationalEventVersionFailure"/> event.
        /// </summary>
        /// <param name="opEventName">Name of the MCS Operational Event whose version has expired.</param>
        public void RaiseMcsOperationalEventVersionFailure(string opEventName)
        {
            this.EventLogManager.LogEvent( System.Diagnostics.EventLogEntryType.Error, new [] { new System.Collections.Generic.KeyValuePair<string, string>(Categories.ServiceInitialization, Groups.OperationalEventVersion)}, MessageIds.McsOperationalEventVersionFailure, McsOperationalEventVersionFailure, opEventName);
        }

        /// <summary>
        /// Raises <see cref="MonitorPollingFailure"/> event.
        /// </summary>
        public void RaiseMonitorPollingFailure()
        {
            this.EventLogManager.LogEvent( System.Diagnostics.EventLogEntryType.Error, new [] { new System.Collections.Generic.KeyValuePair<string, string>(Categories.ServiceInitialization, Groups.Polling)}, MessageIds.MonitorPollingFailure, MonitorPollingFailure);
        }

        /// <summary>
        /// Raises <see cref="DataPersistenceError"/> event.
        /// </summary>
        /// <param name="provider">Cmdlet provider name</param>
        /// <param name="pipeline">Cmdlet pipeline name</param>
        /// <param name="error">Exception details</param>
        public void RaiseDataPersistenceError(string provider, string pipeline, string error)
        {
            this.EventLogManager.LogEvent( System.Diagnostics.EventLogEntryType.Error, new [] { new System.Collections.Generic.KeyValuePair<string, string>(Categories.ServiceOperation, Groups.DataPersistence)}, MessageIds.DataPersistenceError, DataPersistenceError, provider, pipeline, error);
        }

        /// <summary>
        /// Raises <see cref="DataNotFoundError"/> event.
        /// </summary>
        /// <param name="dataObject">Name of the object on which the problem occurred.</param>
        /// <param name="identity">Identity of kthe object on which the problem occurred.</param>
        public void RaiseDataNotFoundError(string dataObject, string identity)
        {
            this.EventLogManager.LogEvent( System.Diagnostics.EventLogEntryType.Error, new [] { new System.Collections.Generic.KeyValuePair<string, string>(Categories.ServiceOperation, Groups.DataPersistence)}, MessageIds.DataNotFoundError, DataNotFoundError, dataObject, identity);
        }

        /// <summary>
        /// Raises <see cref="BrokerCallFailed"/> event.
        /// </summary>
        /// <param name="objectQueried">The object that was being pulled out of the Broker</param>
        public void RaiseBrokerCallFailed(string objectQueried)
        {
            this.EventLogManager.LogEvent( System.Diagnostics.EventLogEntryType.Error, new [] { new System.Collections.Generic.KeyValuePair<string, string>(Categories.DataAcquisition, Groups.BrokerQuery)}, MessageIds.BrokerCallFailed, BrokerCallFailed, objectQueried);
        }

        private static eventlog::System.Diagnostics.Eventing.EventDescriptor MonitorInitialized = MonitorInitialized = new eventlog::System.Diagnostics.Eventing.EventDescriptor((int)MessageIds.MonitorInitialized, (byte)0, (byte)9, (byte)4, (byte)0, 0, -9223372036854775808);
        private static eventlog::System.Diagnostics.Eventing.EventDescriptor MonitorEnvironmentTestFault = MonitorEnvironmentTestFault = new eventlog::System.Diagnostics.Eventing.EventDescriptor((int)MessageIds.MonitorEnvironmentTestFault, (byte)0, (byte)9, (byte)2, (byte)0, 0, -9223372036854775808);
        private static eventlog::System.Diagnostics.Eventing.EventDescriptor BrokerOperationalEventVersionFailure = BrokerOperationalEventVersionFailure = new eventlog::System.Diagnostics.Eventing.EventDescriptor((int)MessageIds.BrokerOperationalEventVersionFailure, (byte)0, (byte)9, (byte)2, (byte)0, 0, -9223372036854775808);
        private static eventlog::System.Diagnostics.Eventing.EventDescriptor McsOperationalEventVersionFailure = McsOperationalEventVersionFailure = new eventlog::System.Diagnostics.Eventing.EventDescriptor((int)MessageIds.McsOperationalEventVersionFailure, (byte)0, (byte)9, (byte)2, (byte)0, 0, -9223372036854775808);
        private static eventlog::System.Diagnostics.Eventing.EventDescriptor MonitorPollingFailure = MonitorPollingFailure = new eventlog::System.Diagnostics.Eventing.EventDescriptor((int)MessageIds.MonitorPollingFailure, (byte)0, (byte)9, (byte)2, (byte)0, 0, -9223372036854775808);
        private static eventlog::System.Diagnostics.Eventing.EventDescriptor DataPersistenceError = DataPersistenceError = new eventlog::System.Diagnostics.Eventing.EventDescriptor((int)MessageIds.DataPersistenceError, (byte)0, (byte)9, (byte)2, (byte)0, 0, -9223372036854775808);
        private static eventlog::System.Diagnostics.Eventing.EventDescriptor DataNotFoundError = DataNotFoundError = new eventlog::System.Diagnostics.Eventing.EventDescriptor((int)MessageIds.DataNotFoundError, (byte)0, (byte)9, (byte)2, (byte)0, 0, -9223372036854775808);
        private static eventlog::System.Diagnostics.Eventing.EventDescriptor BrokerCallFailed = BrokerCallFailed = new eventlog::System.Diagnostics.Eventing.EventDescriptor((int)MessageIds.BrokerCallFailed, (byte)0, (byte)9, (byte)2, (byte)0, 0, -9223372036854775808);

            /// <summary>
            /// Private variable to hold the event source value
            /// </summary>
            private string eventSource = "Obrotro Monitor Service";

        /// <summary>
        /// Gets the EventLogManager property.
        /// </summary>
        public Obrotro.Fma.Sdk.EventLog.IEventLogManager EventLogManager { get; private set; }

        /// <summary>
        /// Gets the TimerFactory property.
        /// </summary>
        public Obrotro.Fma.Sdk.Utilities.ITimerFactory TimerFactory { get; private set; }

        /// <summary>
        /// Gets the EventSource property.
        /// </summary>
        public string EventSource
        {
            get
            {
                return eventSource;
            }
        }
        #endregion Implementation
    }
}
#pragma warning restore 1591
