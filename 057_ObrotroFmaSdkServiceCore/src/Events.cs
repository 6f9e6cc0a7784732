#pragma warning disable 1591
extern alias eventlog;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    
    using System.Diagnostics;
    using System.Diagnostics.Eventing;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.CodeDom.Compiler;
    using Obrotro.Fma.Sdk.EventLog;
    using Obrotro.Fma.Sdk.Registry;
    using Obrotro.Fma.Sdk.Utilities;
    using EventDescriptor = eventlog::System.Diagnostics.Eventing.EventDescriptor;

    [GeneratedCodeAttribute("EventLogTool", "7.24.10000.0")]
    public class Events : IEvents
    {
        public const String DefaultEventSource = "FMA Service SDK";

        String eventSource = DefaultEventSource;
        public IEventLogManager EventLogManager { get; private set; }
        public ITimerFactory TimerFactory { get; private set; }
        public String EventSource { get { return this.eventSource; } }

        public enum MessageIds
        {
            ServiceStarted = 1000,
            ServiceStopped = 1001,
            StartWorkflowError = 1002,
            EncryptionError = 1005,
            CheckedCallError = 1007,
            TracingInitializationError = 1008,
            ServiceInitializationError = 1009,
            StartWorkflowHostError = 1010,
            StartDalError = 1011,
            RestartDalError = 1012,
            AfterStartDalError = 1013,
            KeyUpdateError = 1015,
            SecurityKeysDataInvalid = 1027,
            ServiceShutdown = 1028,
            SecurityKeyInvalid = 1029,
            PermissionDeniedError = 1030,
            ConfigFileError = 1031,
            MachineIsNotDomainJoinedWarning = 1032,
            SetDBConnectionError = 1033,
            ServiceStartupError = 1034,
            InvalidUserAccountError = 1035,
            DatabaseConnectivityRestored = 1200,
            DatabaseConnectivityLost = 1201,
        }

        public static class Categories
        {
            public const String NormalOperation = "NormalOperation";
            public const String ServiceStartup = "ServiceStartup";
        }

        public static class Groups
        {
            public const String DatabaseConnectivity = "DatabaseConnectivity";
            public const String DatabaseInitialization = "DatabaseInitialization";
            public const String ServiceStatus = "ServiceStatus";
            public const String Status = "Status";
            public const String WorkflowStatus = "WorkflowStatus";
        }

        public Events(IEventLogManager eventLogManager, IRegistryAccess registryAccess, string registryKey)
        {
            if(registryKey != null)
            {
                this.eventSource = registryKey;
            }

            if(eventLogManager != null)
            {
                this.EventLogManager = eventLogManager;
            }

            if(registryAccess != null)
            {
                this.Initialize(registryAccess);
            }
        }

        public Events(IRegistryAccess registryAccess, String registryKey) : this(null, registryAccess, registryKey)
        {
        }

        void Initialize(IRegistryAccess registryAccess)
        {
            if(this.EventLogManager == null)
            {
                this.EventLogManager = new EventLogManager(EventSource, new Guid("FD9BDE6C-5D6D-49D2-92B5-7008B02B8CF7"));
            }

            if(this.TimerFactory == null)
            {
                this.TimerFactory = new Win32TimerFactory();
            }

            var registryConfig = new EventRegistryAccess(registryAccess);


            if(registryConfig.IsSectionToBeSuppressed("ServiceStartup", true))
            {
                this.EventLogManager.AddEventGroup(Categories.ServiceStartup, Groups.ServiceStatus);
                this.EventLogManager.AddEventGroup(Categories.ServiceStartup, Groups.DatabaseInitialization, new SuppressRepeatedMessage(EventComparisonCriteria.All));
                this.EventLogManager.AddEventGroup(Categories.ServiceStartup, Groups.DatabaseConnectivity, new SuppressRepeatedMessage(EventComparisonCriteria.All));
                this.EventLogManager.AddEventGroup(Categories.ServiceStartup, Groups.WorkflowStatus, new SuppressRepeatedMessage(EventComparisonCriteria.All));
            }
            else
            {
                this.EventLogManager.AddEventGroup(Categories.ServiceStartup, Groups.ServiceStatus);
                this.EventLogManager.AddEventGroup(Categories.ServiceStartup, Groups.DatabaseInitialization);
                this.EventLogManager.AddEventGroup(Categories.ServiceStartup, Groups.DatabaseConnectivity);
                this.EventLogManager.AddEventGroup(Categories.ServiceStartup, Groups.WorkflowStatus);
            }


            if(registryConfig.IsSectionToBeSuppressed("NormalOperation", true))
            {
                this.EventLogManager.AddEventGroup(Categories.NormalOperation, Groups.Status, new SuppressRepeatedMessage(EventComparisonCriteria.All));
            }
            else
            {
                this.EventLogManager.AddEventGroup(Categories.NormalOperation, Groups.Status);
            }

        }

        static EventDescriptor ServiceStarted = ServiceStarted = new EventDescriptor(0x3e8,0x0,0x9,0x4,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseServiceStarted()
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Information, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.ServiceStatus) }, (Enum)MessageIds.ServiceStarted, ServiceStarted);
        }

        static EventDescriptor ServiceStopped = ServiceStopped = new EventDescriptor(0x3e9,0x0,0x9,0x4,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseServiceStopped()
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Information, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.ServiceStatus) }, (Enum)MessageIds.ServiceStopped, ServiceStopped);
        }

        static EventDescriptor StartWorkflowError = StartWorkflowError = new EventDescriptor(0x3ea,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseStartWorkflowError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.WorkflowStatus) }, (Enum)MessageIds.StartWorkflowError, StartWorkflowError, message);
        }

        static EventDescriptor EncryptionError = EncryptionError = new EventDescriptor(0x3ed,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseEncryptionError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.NormalOperation, Groups.Status) }, (Enum)MessageIds.EncryptionError, EncryptionError, message);
        }

        static EventDescriptor CheckedCallError = CheckedCallError = new EventDescriptor(0x3ef,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseCheckedCallError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.NormalOperation, Groups.Status) }, (Enum)MessageIds.CheckedCallError, CheckedCallError, message);
        }

        static EventDescriptor TracingInitializationError = TracingInitializationError = new EventDescriptor(0x3f0,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseTracingInitializationError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.ServiceStatus) }, (Enum)MessageIds.TracingInitializationError, TracingInitializationError, message);
        }

        static EventDescriptor ServiceInitializationError = ServiceInitializationError = new EventDescriptor(0x3f1,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseServiceInitializationError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.ServiceStatus) }, (Enum)MessageIds.ServiceInitializationError, ServiceInitializationError, message);
        }

        static EventDescriptor StartWorkflowHostError = StartWorkflowHostError = new EventDescriptor(0x3f2,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseStartWorkflowHostError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.WorkflowStatus) }, (Enum)MessageIds.StartWorkflowHostError, StartWorkflowHostError, message);
        }

        static EventDescriptor StartDalError = StartDalError = new EventDescriptor(0x3f3,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseStartDalError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.DatabaseInitialization) }, (Enum)MessageIds.StartDalError, StartDalError, message);
        }

        static EventDescriptor RestartDalError = RestartDalError = new EventDescriptor(0x3f4,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseRestartDalError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.DatabaseInitialization) }, (Enum)MessageIds.RestartDalError, RestartDalError, message);
        }

        static EventDescriptor AfterStartDalError = AfterStartDalError = new EventDescriptor(0x3f5,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseAfterStartDalError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.DatabaseInitialization) }, (Enum)MessageIds.AfterStartDalError, AfterStartDalError, message);
        }

        static EventDescriptor KeyUpdateError = KeyUpdateError = new EventDescriptor(0x3f7,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseKeyUpdateError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.NormalOperation, Groups.Status) }, (Enum)MessageIds.KeyUpdateError, KeyUpdateError, message);
        }

        static EventDescriptor SecurityKeysDataInvalid = SecurityKeysDataInvalid = new EventDescriptor(0x403,0x0,0x9,0x3,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseSecurityKeysDataInvalid(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Warning, new[] { new KeyValuePair<string, string>(Categories.NormalOperation, Groups.Status) }, (Enum)MessageIds.SecurityKeysDataInvalid, SecurityKeysDataInvalid, message);
        }

        static EventDescriptor ServiceShutdown = ServiceShutdown = new EventDescriptor(0x404,0x0,0x9,0x4,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseServiceShutdown()
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Information, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.ServiceStatus) }, (Enum)MessageIds.ServiceShutdown, ServiceShutdown);
        }

        static EventDescriptor SecurityKeyInvalid = SecurityKeyInvalid = new EventDescriptor(0x405,0x0,0x9,0x3,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseSecurityKeyInvalid(String keyGuid, String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Warning, new[] { new KeyValuePair<string, string>(Categories.NormalOperation, Groups.Status) }, (Enum)MessageIds.SecurityKeyInvalid, SecurityKeyInvalid, keyGuid, message);
        }

        static EventDescriptor PermissionDeniedError = PermissionDeniedError = new EventDescriptor(0x406,0x0,0x9,0x3,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaisePermissionDeniedError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Warning, new[] { new KeyValuePair<string, string>(Categories.NormalOperation, Groups.Status) }, (Enum)MessageIds.PermissionDeniedError, PermissionDeniedError, message);
        }

        static EventDescriptor ConfigFileError = ConfigFileError = new EventDescriptor(0x407,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseConfigFileError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.NormalOperation, Groups.Status) }, (Enum)MessageIds.ConfigFileError, ConfigFileError, message);
        }

        static EventDescriptor MachineIsNotDomainJoinedWarning = MachineIsNotDomainJoinedWarning = new EventDescriptor(0x408,0x0,0x9,0x3,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseMachineIsNotDomainJoinedWarning()
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Warning, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.ServiceStatus) }, (Enum)MessageIds.MachineIsNotDomainJoinedWarning, MachineIsNotDomainJoinedWarning);
        }

        static EventDescriptor SetDBConnectionError = SetDBConnectionError = new EventDescriptor(0x409,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseSetDBConnectionError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.NormalOperation, Groups.Status) }, (Enum)MessageIds.SetDBConnectionError, SetDBConnectionError, message);
        }

        static EventDescriptor ServiceStartupError = ServiceStartupError = new EventDescriptor(0x40a,0x0,0x9,0x3,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseServiceStartupError(Int32 estimateRetryInMinutes, String message, Type type)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Warning, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.ServiceStatus) }, (Enum)MessageIds.ServiceStartupError, ServiceStartupError, estimateRetryInMinutes, message, type);
        }

        static EventDescriptor InvalidUserAccountError = InvalidUserAccountError = new EventDescriptor(0x40b,0x0,0x9,0x2,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseInvalidUserAccountError(String message)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Error, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.ServiceStatus) }, (Enum)MessageIds.InvalidUserAccountError, InvalidUserAccountError, message);
        }

        static EventDescriptor DatabaseConnectivityRestored = DatabaseConnectivityRestored = new EventDescriptor(0x4b0,0x0,0x9,0x4,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseDatabaseConnectivityRestored()
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Information, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.DatabaseConnectivity) }, (Enum)MessageIds.DatabaseConnectivityRestored, DatabaseConnectivityRestored);
        }

        static EventDescriptor DatabaseConnectivityLost = DatabaseConnectivityLost = new EventDescriptor(0x4b1,0x0,0x9,0x3,0x0,0x0,unchecked((long)0x8000000000000000));

        public void RaiseDatabaseConnectivityLost(String message, Type type)
        {
            this.EventLogManager.LogEvent(EventLogEntryType.Warning, new[] { new KeyValuePair<string, string>(Categories.ServiceStartup, Groups.DatabaseConnectivity) }, (Enum)MessageIds.DatabaseConnectivityLost, DatabaseConnectivityLost, message, type);
        }
    }
}
#pragma warning restore 1591
