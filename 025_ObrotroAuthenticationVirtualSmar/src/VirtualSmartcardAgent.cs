using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Obrotro.Authentication.UserCredentialServices;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    /// <summary>
    /// The agent of one user session: it serves the session's CSP pipe and keeps the user's FAS certificates
    /// in CurrentUser\My. Its FAS handles come from the identity assertion service's in-session pipe, which
    /// knows the FAS server and logon cookie of the session's user.
    /// </summary>
    public class VirtualSmartcardAgent
    {
        private const int ConnectTimeoutMilliseconds = 5000;

        private readonly CspPipeService _cspPipeService;

        public VirtualSmartcardAgent()
        {
            _cspPipeService = new CspPipeService();
            _cspPipeService.Start();
        }

        /// <summary>
        /// Installs the certificates that the FAS server holds for the user and deletes the managed ones it
        /// no longer holds. Returns true when the store changed.
        /// </summary>
        public bool SyncCertificates()
        {
            string fasAddress;
            string fasHandle;
            string processName = Process.GetCurrentProcess().ProcessName;
            var errorCode = RequestInSessionCertificateHandle(null, 0, processName, out fasAddress, out fasHandle);
            if (errorCode != RequestSmartcardHandleMessage.ErrorCode.Success)
            {
                Logging.TraceError("VirtualSmartcardAgent::SyncCertificates no in-session handle [FAS: {0}][Error: {1}]", fasAddress, errorCode);
                return false;
            }

            FederatedAuthenticationServer userCredentialService = FederatedAuthenticationServer.Get(fasAddress);
            if (userCredentialService == null)
            {
                Logging.TraceError("VirtualSmartcardAgent::SyncCertificates unknown FAS server [{0}]", fasAddress);
                return false;
            }

            var certificates = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
            var factory = userCredentialService.GetVirtualSmartcard();
            try
            {
                IVirtualSmartcard proxy = factory.CreateChannel();
                using (new OperationContextScope((IContextChannel)proxy))
                {
                    proxy.GetVirtualSmartcardVersionNumber(1);
                    foreach (byte[] certificate in proxy.VirtualSmartcardGetCertificates(fasHandle))
                    {
                        var x509 = new X509Certificate2(certificate);
                        certificates[x509.Thumbprint] = x509;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.TraceError("VirtualSmartcardAgent::SyncCertificates FAS call failed [{0}]", e.Message);
                return false;
            }
            finally
            {
                try { factory.Close(); }
                catch (Exception) { factory.Abort(); }
            }

            bool changed = false;
            var managed = new HashSet<string>(ManagedCertificates.List(), StringComparer.OrdinalIgnoreCase);
            foreach (string thumbprint in managed)
            {
                if (!certificates.ContainsKey(thumbprint))
                {
                    ManagedCertificates.DeleteCertificate(thumbprint);
                    changed = true;
                }
            }
            foreach (var certificate in certificates.Values)
            {
                if (managed.Contains(certificate.Thumbprint))
                {
                    continue;
                }
                changed = true;
                try
                {
                    ManagedCertificates.InstallCertificate(certificate);
                    Logging.TraceInformation("VirtualSmartcardAgent::SyncCertificates installed [{0}]", certificate.Subject);
                }
                catch (Exception e)
                {
                    // The store entry is made and listed before the key is linked to the CSP, so a failed
                    // link leaves a certificate that ShutDown still removes.
                    Logging.TraceError("VirtualSmartcardAgent::SyncCertificates install of [{0}] failed [{1}]", certificate.Thumbprint, e.Message);
                }
            }
            return changed;
        }

        public void Shutdown()
        {
            _cspPipeService.Stop();
            ManagedCertificates.ShutDown();
        }

        /// <summary>
        /// Asks the identity assertion service, over its in-session pipe, for an in-session FAS handle of the
        /// certificate (null for all of them) for the process.
        /// </summary>
        public static RequestSmartcardHandleMessage.ErrorCode RequestInSessionCertificateHandle(string thumbprint, int processId, string processName, out string fasAddress, out string fasHandle)
        {
            fasAddress = null;
            fasHandle = null;
            var request = new RequestSmartcardHandleMessage { CertificateThumbprint = thumbprint, ProcessId = processId, ProcessName = processName };
            NamedPipeMessage reply;
            try
            {
                using (var pipe = new NamedPipeClientStream(".", RequestSmartcardHandleMessage.PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(ConnectTimeoutMilliseconds);
                    request.Serialize(pipe);
                    pipe.Flush();
                    reply = NamedPipeMessage.Deserialize(pipe);
                }
            }
            catch (Exception e)
            {
                Logging.TraceError("VirtualSmartcardAgent::RequestInSessionCertificateHandle in-session pipe failed [{0}]", e.Message);
                return RequestSmartcardHandleMessage.ErrorCode.ServerNotFound;
            }

            var handleReply = reply as RequestSmartcardHandleMessage;
            if (handleReply == null)
            {
                return RequestSmartcardHandleMessage.ErrorCode.ServerError;
            }
            fasAddress = handleReply.UcsAddress;
            fasHandle = handleReply.InSessionHandle;
            return handleReply.Result;
        }
    }
}
