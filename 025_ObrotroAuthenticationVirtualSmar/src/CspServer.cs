/*
 * Serves private-key requests for one certificate on behalf of one process. Initialize must run
 * first: it checks that the thumbprint resolves to a certificate and binds the instance to that
 * thumbprint and to the owning process id and name. Every later call rejects a caller whose
 * process id differs from the owner's. GetCertificate returns the certificate bytes, while the
 * sign and decrypt calls first obtain an authorization and then forward the work to the remote
 * virtual smartcard service over a channel from that authorization's factory, closing the factory
 * afterwards.
 */
using System;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Security;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using System.Diagnostics;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public class CspServer
    {
        /// <summary>
        /// All three fields are set together by Initialize. Before Initialize runs, the owning
        /// process id is 0 and the thumbprint is null.
        /// </summary>
        private string _thumbprint;
        private int _owningProcessId;
        private string _owningProcessName;

        public void Initialize(int processId, string processName, string thumbprint)
        {
            Logging.TraceInformation("CspServer::Initialize [Thumbprint: {0}][ProcessId: {1}][ProcessName: {2}]", thumbprint, processId, processName);
            // Only existence is checked here. The certificate is looked up again on each
            // GetCertificate call, so one removed later fails at that point with AccessDenied.
            if (ManagedCertificates.FindCertificate(thumbprint) == null)
            {
                Logging.TraceInformation("CspServer::Initialize Could not find certificate [Thumbprint: {0}]", thumbprint);
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::Initialize Could not find certificate [Thumbprint: {0}]", thumbprint);
            }

            _thumbprint = thumbprint;
            _owningProcessId = processId;
            _owningProcessName = processName;
        }

        public void GetCertificate(int callingProcessId, out byte[] certificateBytes)
        {
            Logging.TraceInformation("CspServer::GetCertificate");

            // Each operation compares against the process id captured by Initialize, so an
            // instance serves only the process it was initialized for.
            if (_owningProcessId != callingProcessId)
            {
                Logging.TraceInformation("CspServer::GetCertificate Incorrect ProcessId [CallingProcessId: {0}][OwningProcessId: {1}]", callingProcessId, _owningProcessId);
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::GetCertificate Incorrect CallingProcessId");
            }

            X509Certificate2 certificate = ManagedCertificates.FindCertificate(_thumbprint);
            if (certificate == null)
            {
                Logging.TraceInformation("CspServer::GetCertificate unknown certificate [Thumbprint: {0}]", _thumbprint);
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::GetCertificate unknown certificate [Thumbprint: {0}]", _thumbprint);
            }

            // RawData is the certificate's DER encoding, which carries the public key but no
            // private key.
            certificateBytes = certificate.RawData;
        }

        public void PerformCertificateHash(int callingProcessId, byte[] hash, int hashAlgorithm, out byte[] signatureOut)
        {
            Logging.TraceInformation("CspServer::PerformCertificateHash");

            if (_owningProcessId != callingProcessId)
            {
                Logging.TraceInformation("CspServer::PerformCertificateHash Incorrect ProcessId [CallingProcessId: {0}][OwningProcessId: {1}]", callingProcessId, _owningProcessId);
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::PerformCertificateHash Incorrect CallingProcessId");
            }

            // The returned object supplies both the channel factory and the InSessionFasHandle
            // used in the signing call. A null result ends the request with AccessDenied.
            CertificateAuthorization certificateAuthorization = CertificateAuthorization.PromptForAuthorization(_thumbprint, _owningProcessId, _owningProcessName);
            if (certificateAuthorization == null)
            {
                Logging.TraceInformation("CspServer::PerformCertificateHash Access Denied");
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::PerformCertificateHash Access Denied");
            }

            // Only failures from this point on are logged as a security event. The process-id and
            // authorization refusals above throw before this block and are only traced.
            try
            {
                // Send RPC message with hash to Virtual Smart Card Service, obtaining a signature
                var factory = certificateAuthorization.UserCredentialService.GetVirtualSmartcard();

                try
                {
                    IVirtualSmartcard proxy = factory.CreateChannel();
                    // The scope binds an operation context to the new channel for both service
                    // calls made inside it.
                    using(new OperationContextScope((IContextChannel)proxy))
                    {
                        proxy.GetVirtualSmartcardVersionNumber(1);
                        signatureOut = proxy.VirtualSmartcardSignHash(certificateAuthorization.InSessionFasHandle, _thumbprint, 0, hashAlgorithm, hash);
                    }
                }
                finally 
                {
                    // Close failures are only traced, so they never replace the signature or the
                    // exception coming from the signing call.
                    try {
                        factory.Close();
                    }
                    catch(Exception e)
                    {
                        Logging.TraceError("Factory.Close() failed [Error: {0}{1}]", e.Message, e.StackTrace);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.TraceSecurity((uint) Event.PermissionDenied, "Virtual Smart Card: Private Key operation {0} failed  [Exception: {1}{2}]", "SignHash", e.Message, e.StackTrace);
                // The bare throw rethrows the original exception with its stack intact once the
                // security event has been logged.
                throw;
            }
        }

        /// <summary>
        /// Follows PerformCertificateHash step for step, but calls VirtualSmartcardDecryptData
        /// instead of the sign call and logs failures under the Decrypt operation name.
        /// </summary>
        public void PerformCertificateDecrypt(int callingProcessId, byte[] encryptedData, int paddingType, int keyAlgorithm, out byte[] decryptedDataOut)
        {
            Logging.TraceInformation("CspServer::PerformCertificateDecrypt");

            if (_owningProcessId != callingProcessId)
            {
                Logging.TraceInformation("CspServer::PerformCertificateDecrypt Incorrect ProcessId [CallingProcessId: {0}][OwningProcessId: {1}]", callingProcessId, _owningProcessId);
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::PerformCertificateDecrypt Incorrect CallingProcessId");
            }

            CertificateAuthorization certificateAuthorization = CertificateAuthorization.PromptForAuthorization(_thumbprint, _owningProcessId, _owningProcessName);
            if (certificateAuthorization == null)
            {
                Logging.TraceInformation("CspServer::PerformCertificateDecrypt Access Denied");
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::PerformCertificateDecrypt Access Denied");
            }

            try
            {
                // Send RPC message with encrypted data to Virtual Smart Card Service, obtaining the decrypted data
                var factory = certificateAuthorization.UserCredentialService.GetVirtualSmartcard();

                try
                {
                    IVirtualSmartcard proxy = factory.CreateChannel();
                    using (new OperationContextScope((IContextChannel)proxy))
                    {
                        proxy.GetVirtualSmartcardVersionNumber(1);
                        decryptedDataOut = proxy.VirtualSmartcardDecryptData(certificateAuthorization.InSessionFasHandle, _thumbprint, 0, 0, paddingType, encryptedData);
                    }
                }
                finally 
                {
                    try {
                        factory.Close();
                    }
                    catch(Exception e)
                    {
                        Logging.TraceError("Factory.Close() failed [Error: {0}{1}]", e.Message, e.StackTrace);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.TraceSecurity((uint) Event.PermissionDenied, "Virtual Smart Card: Private Key operation {0} failed  [Exception: {1}{2}]", "Decrypt", e.Message, e.StackTrace);
                throw;
            }
        }
    }
}
