/*
 * Obtains an in-session virtual smart card handle for a requesting process by calling the
 * federated authentication server registered for the session's UCS address. It maps each outcome
 * to a RequestSmartcardHandleMessage error code. SessionTracker supplies the address, the session
 * handle passed to the server and the user name used in the log entries. The channel factory is
 * closed after every attempt, whether it succeeds or fails.
 */
using System;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using Obrotro.Diagnostics;

namespace Obrotro.Authentication.IdentityAssertion
{
    public class ObrotroCertificateHandleFactory
    {
        public ObrotroCertificateHandleFactory(SessionTracker sessionTracker)
        {
            SecurityLoggingBase<CdfModule>.TraceInformation("ObrotroCertificateHandleFactory::ObrotroCertificateHandleFactory()");
            _sessionTracker = sessionTracker;
        }

        /// <summary>
        /// Returns Success, ServerNotFound, AccessDenied or ServerError. ucsAddress is set before
        /// any work, so callers get it even on failure. inSessionHandle stays null unless the
        /// service call assigns it.
        /// </summary>
        public RequestSmartcardHandleMessage.ErrorCode RequestInSessionHandle(string thumbprint, int processId, string processName,
            out string ucsAddress, out string inSessionHandle)
        {
            inSessionHandle = null;

            ucsAddress = _sessionTracker.UcsAddress;

            try
            {
                // A null lookup means no server is known for this address, and the method returns
                // ServerNotFound without making any remote call.
                var credentialMapping = FederatedAuthenticationServer.Get(ucsAddress);
                if (credentialMapping == null)
                {
                    SecurityLoggingBase<CdfModule>.TraceError("ObrotroCertificateHandleFactory::RequestSmartcardHandle() -- could not locate [UCSAddress: {0}]", ucsAddress);
                    return RequestSmartcardHandleMessage.ErrorCode.ServerNotFound;
                }

                // The factory that creates channels for the call. It is closed in the finally
                // block below regardless of the outcome.
                var factory = credentialMapping.GetCredentialMapping();

                try
                {
                    var channel = factory.CreateChannel();
                    // Makes this channel the current operation context for the duration of the
                    // call.
                    using (new System.ServiceModel.OperationContextScope((System.ServiceModel.IContextChannel)channel))
                    {
                        channel.ObtainVirtualSmartcardAccess(_sessionTracker.UcsHandle, processName, out inSessionHandle);
                    }

                    // Used only for logging here. An empty or whitespace thumbprint is recorded as
                    // "<ALL>", so "" logs "<ALL>" while "AB12" logs "AB12".
                    var certificate = string.IsNullOrWhiteSpace(thumbprint) ? "<ALL>" : thumbprint;
                    // A non-zero process id produces security event 201, while a process id of 0
                    // produces only an informational trace.
                    if (processId != 0)
                        SecurityLoggingBase<CdfModule>.TraceSecurity(201, "Virtual smart card access authorized by [{0}] for [PID: {1} Program Name: {2}][Certificate thumbprint: {3}]", _sessionTracker.UserName, processId, processName, certificate);
                    else
                        SecurityLoggingBase<CdfModule>.TraceInformation("Virtual smart card access authorized by [{0}] for [PID: {1} Program Name: {2}][Certificate thumbprint: {3}]", _sessionTracker.UserName, processId, processName, certificate);

                    return RequestSmartcardHandleMessage.ErrorCode.Success;
                }
                finally
                {
                    // Errors from Close are swallowed so they cannot replace the Success return or
                    // an exception that is already propagating to the catches below.
                    try { factory.Close(); }
                    catch (Exception) { }
                }
            }
            catch (System.ServiceModel.FaultException<FederatedAuthenticationServerFault> ex)
            {
                SecurityLoggingBase<CdfModule>.TraceError("ObrotroCertificateHandleFactory::RequestSmartcardHandle() [UCSAddress: {0}][Error: {1}]", ucsAddress, ex.Message);

                // Only AccessDenied has its own code. UnknownHandle, NotSet and any other reason
                // all become ServerError.
                switch (ex.Detail.Reason)
                {
                    case BusinessError.AccessDenied:
                        return RequestSmartcardHandleMessage.ErrorCode.AccessDenied;
                    case BusinessError.UnknownHandle:
                    case BusinessError.NotSet:
                    default:
                        return RequestSmartcardHandleMessage.ErrorCode.ServerError;
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a communication error or a failed lookup, is reported
                // as ServerError.
                SecurityLoggingBase<CdfModule>.TraceError("ObrotroCertificateHandleFactory::RequestSmartcardHandle() [UCSAddress: {0}][Error: {1}]", ucsAddress, ex.Message);
                return RequestSmartcardHandleMessage.ErrorCode.ServerError;
            }
        }

        private readonly SessionTracker _sessionTracker;
    }
}
