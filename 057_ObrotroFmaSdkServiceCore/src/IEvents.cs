#pragma warning disable 1591

namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using Obrotro.Fma.Sdk.EventLog;

    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "only relevant to custom tracing.")]
    [GeneratedCodeAttribute("EventLogTool", "7.24.10000.0")]
    public interface IEvents
    {
        IEventLogManager EventLogManager { get; }

        void RaiseServiceStarted();
        void RaiseServiceStopped();
        void RaiseStartWorkflowError(String message);
        void RaiseEncryptionError(String message);
        void RaiseCheckedCallError(String message);
        void RaiseTracingInitializationError(String message);
        void RaiseServiceInitializationError(String message);
        void RaiseStartWorkflowHostError(String message);
        void RaiseStartDalError(String message);
        void RaiseRestartDalError(String message);
        void RaiseAfterStartDalError(String message);
        void RaiseKeyUpdateError(String message);
        void RaiseSecurityKeysDataInvalid(String message);
        void RaiseServiceShutdown();
        void RaiseSecurityKeyInvalid(String keyGuid, String message);
        void RaisePermissionDeniedError(String message);
        void RaiseConfigFileError(String message);
        void RaiseMachineIsNotDomainJoinedWarning();
        void RaiseSetDBConnectionError(String message);
        void RaiseServiceStartupError(Int32 estimateRetryInMinutes, String message, Type type);
        void RaiseInvalidUserAccountError(String message);
        void RaiseDatabaseConnectivityRestored();
        void RaiseDatabaseConnectivityLost(String message, Type type);
    }
}
#pragma warning restore 1591
