/*
 * Runs a named pipe server that answers smart card handle requests. Each message is read, and the
 * caller is identified while the service impersonates it. Only a caller whose executable path
 * matches the configured agent and whose SID has a tracked session gets a handle from
 * ObrotroCertificateHandleFactory. Any other message type gets a NopMessage, and a refused request
 * is answered with AccessDenied. The request object itself is filled in and written back as the
 * reply.
 */
using System;
using System.IO;
using System.Security.Principal;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Pipes;
using Obrotro.Authentication.UserCredentialServices.Tracing;

namespace Obrotro.Authentication.IdentityAssertion
{
    /// <summary>
    /// Serves the virtual smart card agents of the user sessions: a RequestSmartcardHandleMessage from the
    /// trusted agent of a user whose logon QueryLogonMethod recorded is answered with an in-session FAS handle.
    /// </summary>
    public class InSessionPipeService : NamedPipeService
    {
        /// <summary>
        /// Passed to every NativeNamedPipeServerStream as its instance limit.
        /// </summary>
        private const int MaxConcurrentInstances = 10;
        private const string TracingTag = "IASP";

        // Local System and the interactive users may connect.
        private const string PipeSddl = "D:(A;;0x1f019f;;;SY)(A;;0x1f019f;;;IU)";

        public InSessionPipeService() : base(TracingTag, RequestSmartcardHandleMessage.PipeName, 1)
        {
        }

        protected override IPipeInstance CreatePipeInstance()
        {
            return new NativeNamedPipeServerStream(PipeName, MaxConcurrentInstances, PipeSddl);
        }

        protected override void HandleMessage(IPipeInstance pipeInstance)
        {
            var pipeStream = (NativeNamedPipeServerStream)pipeInstance;
            var request = NamedPipeMessage.Deserialize(pipeStream) as RequestSmartcardHandleMessage;
            if (request == null)
            {
                SendNoOp(pipeStream);
                return;
            }

            SecurityIdentifier callerSid = null;
            string callerPath = null;
            // Path and SID are captured inside RunAsClient, and GetCurrent(true) returns the
            // impersonation identity, or null when not impersonating, hence the ?. check.
            pipeStream.RunAsClient((processId, processName) =>
            {
                callerPath = processName;
                using (var identity = WindowsIdentity.GetCurrent(true))
                {
                    callerSid = identity?.User;
                }
            });

            string ucsAddress = null;
            string inSessionHandle = null;
            var sessionTracker = SessionTracker.Find(callerSid);
            // All three checks must pass, and a refusal still sends a reply.
            if (!Configuration.IsVirtualSmartcardEnabled() || !IsTrustedAgent(callerPath) || sessionTracker == null)
            {
                SecurityLoggingBase<CdfModule>.TraceError("InSessionPipeService: virtual smart card access refused [Caller: {0} {1}][Logon known: {2}]", callerSid, callerPath, sessionTracker != null);
                request.Result = RequestSmartcardHandleMessage.ErrorCode.AccessDenied;
            }
            else
            {
                request.Result = new ObrotroCertificateHandleFactory(sessionTracker).RequestInSessionHandle(
                    request.CertificateThumbprint, request.ProcessId, request.ProcessName, out ucsAddress, out inSessionHandle);
            }

            // Set on both paths; on refusal both stay null.
            request.UcsAddress = ucsAddress;
            request.InSessionHandle = inSessionHandle;
            request.Serialize(pipeStream);
            pipeStream.Flush();
        }

        protected override void SendNoOp(Stream stream)
        {
            new NopMessage().Serialize(stream);
        }

        private static bool IsTrustedAgent(string callerPath)
        {
            try
            {
                // The compare is ordinal and case-insensitive, and an empty or null caller path
                // never matches.
                return !string.IsNullOrEmpty(callerPath) && string.Equals(callerPath, Configuration.VirtualSmartcardAgentLocation(), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                // A throw while reading the configured location counts as no trusted agent, so the
                // request is refused.
                SecurityLoggingBase<CdfModule>.TraceError("InSessionPipeService: no trusted smart card agent is set [{0}]", e.Message);
                return false;
            }
        }
    }
}
