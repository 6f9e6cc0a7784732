/*
 * Declares one raise method per service event log entry: data access layer start and restart
 * failures, database connectivity loss and recovery, permission, configuration, tracing and
 * account errors, and the service lifecycle from start to stop. Most take a message text, and some
 * also take a Type.
 */
using System;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public interface IEventLog
    {
        void RaiseStartDalError(string message);
        void RaiseAfterStartDalError(string message);
        void RaiseRestartDalError(string message);
        void RaiseDatabaseConnectivityRestored();
        void RaiseDatabaseConnectivityLost(string message, Type type);
        void RaisePermissionDeniedError(string message);
        void RaiseCheckedCallError(string message);
        void RaiseTracingInitializationError(string message);
        void RaiseServiceInitializationError(string message);
        /// <summary>
        /// Besides the message and Type, the startup error carries the estimated retry delay in
        /// minutes.
        /// </summary>
        void RaiseServiceStartupError(int estimateRetryInMinutes, string message, Type type);
        void RaiseServiceStarted();
        void RaiseServiceShutdown();
        void RaiseServiceStopped();
        void RaiseConfigFileError(string message);
        void RaiseInvalidUserAccountError(string message);
        void RaiseMachineIsNotDomainJoinedWarning();
    }
}
