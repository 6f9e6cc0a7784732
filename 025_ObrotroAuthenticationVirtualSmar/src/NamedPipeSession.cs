/*
 * Handles one request message from a pipe client and writes the reply to the same stream.
 * CheckCaller stores the caller's process id and name and throws unless the impersonated caller is
 * in the agent's session; Process uses those stored values, so they are zero and null if
 * CheckCaller has not run. An initialize message creates a CspServer, gives it a random positive
 * secret and stores it in a static dictionary shared by all sessions. Later certificate, sign and
 * decrypt messages find that server by the secret. Results are written into the request message
 * itself, which is then serialized back; unknown numbers are answered with NopMessage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Tracing;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public class NamedPipeSession
    {
        /// <summary>
        /// agentSessionId is the session that CheckCallerSession compares against the caller
        /// token's session.
        /// </summary>
        public NamedPipeSession(Stream stream, NamedPipeMessage message, int agentSessionId)
        {
            _stream = stream;
            _message = message;
            _agentSessionId = agentSessionId;
        }

        public void CheckCaller(int processId, string processName)
        {
            _callingProcessId = processId;
            _callingProcessName = processName;
            
            // Throws on error
            CheckCallerSession();
        }

        public void Process()
        {
            try
            {
                SecurityLoggingBase<CdfModule>.TraceInformation("NamedPipeSession::Process [MessageId={0}]", _message.MessageNumber);

                switch (_message.MessageNumber)
                {
                    // Returns before serialization, so nothing is written to the stream.
                    case 0: // No useful response back
                        return;

                    case 2: // InitializeSmartcardSessionMessage
                        {
                            InitializeSmartcardSessionMessage initializeMessage = (InitializeSmartcardSessionMessage)_message;

                            CspServer cspServer = new CspServer();

                            // If Initialize throws, nothing is stored and no reply is written.
                            cspServer.Initialize(_callingProcessId, _callingProcessName, initializeMessage.CertificateThumbprint);

                            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                            initializeMessage.ProcessSecret = NewProcessSecret();

                            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                            if (CspContexts.ContainsKey(initializeMessage.ProcessSecret))
                            {
                                // NewProcessSecret already skips keys in use, so this only fires
                                // if another session stores the same secret in between.
                                throw new Exception("NamedPipeSession - no more handles are available");
                            }

                            // The secret goes back to the client in the serialized reply and must
                            // be sent with each later request.
                            CspContexts[initializeMessage.ProcessSecret] = cspServer;

                            break;
                        }

                    case 3: // GetSmartcardCertificateMessage
                        {
                            GetSmartcardCertificateMessage getCertMessage = (GetSmartcardCertificateMessage)_message;
                            
                            byte[] certificateBlob;

                            // An unknown secret makes the indexer throw KeyNotFoundException,
                            // which the catch swallows, so the client gets no reply.
                            CspContexts[getCertMessage.ProcessSecret].GetCertificate(_callingProcessId, out certificateBlob);

                            getCertMessage.Certificate = certificateBlob;

                            break;
                        }

                    case 5: // PerformSmartcardDecryptMessage
                        {
                            PerformSmartcardDecryptMessage decryptMessage = (PerformSmartcardDecryptMessage)_message;

                            byte[] decryptedData;

                            CspContexts[decryptMessage.ProcessSecret].PerformCertificateDecrypt(
                                _callingProcessId,
                                decryptMessage.EncryptedData,
                                decryptMessage.PaddingType,
                                decryptMessage.KeyAlgorithm,
                                out decryptedData);

                            decryptMessage.DecryptedBlock = decryptedData;

                            break;
                        }

                    case 4: // PerformSmartcardSignMessage
                        {
                            PerformSmartcardSignMessage signMessage = (PerformSmartcardSignMessage)_message;

                            byte[] signMessageBytes;
                            
                            CspContexts[signMessage.ProcessSecret].PerformCertificateHash(_callingProcessId, signMessage.HashToSign, signMessage.HashType, out signMessageBytes);

                            signMessage.SignedData = signMessageBytes;

                            break;
                        }

                    default:
                        {
                            // Replacing _message makes the serialized reply a NopMessage instead
                            // of echoing the request.
                            _message = new NopMessage();
                            break;
                        }
                }

                // Serializes the request object, which now carries the outputs set in the case
                // above.
                _message.Serialize(_stream);
                _stream.Flush();
            }
            catch (Exception)
            {
                // This is an internal error on this message so just drop this message
            }
        }

        /// <summary>
        /// Draws 4 random bytes and clears the sign bit, giving 1 to int.MaxValue. For example, the
        /// bytes FB FF FF FF read as -5, and masking gives 2147483643. Zero and secrets already in
        /// use are drawn again.
        /// </summary>
        private static int NewProcessSecret()
        {
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                int secret;
                do
                {
                    rng.GetBytes(bytes);
                    secret = BitConverter.ToInt32(bytes, 0) & int.MaxValue;
                } while (secret == 0 || CspContexts.ContainsKey(secret));
                return secret;
            }
        }

        /// <summary>
        /// GetCurrent(true) returns the thread's impersonation token, or null when the thread is
        /// not impersonating. So this has to run while impersonating the pipe client.
        /// </summary>
        private void CheckCallerSession()
        {
            string message = "";
            bool accessGranted = false;
            try
            {
                // Check that the calling process belongs to the same session as the current process and access is not anonymous
                WindowsIdentity identity = WindowsIdentity.GetCurrent(true);
                if (identity == null)
                {
                    // message is still empty here, so both this text and the security log in
                    // finally carry no details.
                    throw new VirtualSmartcardException("Access Denied: " + message);
                }

                SecurityIdentifier callerSid = identity.User;
                message = "CheckCaller() [caller: " + identity.Name + ", sid: " + callerSid + ", impersonationLevel: " + identity.ImpersonationLevel + "]";
                // An identification-only token (None or Anonymous) is rejected, even if its
                // session would match.
                if (identity.ImpersonationLevel == TokenImpersonationLevel.None || identity.ImpersonationLevel == TokenImpersonationLevel.Anonymous)
                {
                    throw new VirtualSmartcardException("Access Denied: " + message);
                }

                // Utils.GetSessionId can throw its own access-denied exception, which propagates
                // after finally logs the failure.
                int uitSessionId = Utils.GetSessionId(identity);
                message = message + "[Session: " + uitSessionId + "][User Session ID: " + _agentSessionId + "]";

                if (_agentSessionId == uitSessionId)
                {
                    accessGranted = true;
                }
                else
                {
                    accessGranted = false;
                }
            }
            finally
            {
                // Runs on every path, so each rejection, whether thrown above or a session
                // mismatch, writes security event 304 once.
                if (accessGranted)
                {
                    SecurityLoggingBase<CdfModule>.TraceInformation("Obrotro_VirtualSmartcard_Agent::CheckCaller() ok: [{0}]", message);
                }
                else
                {
                    SecurityLoggingBase<CdfModule>.TraceSecurity(304, "Virtual Smart Card: Private Key operation failed [{0}]", message);
                }
            }

            // A session mismatch raises its exception here, carrying both session ids in the
            // message.
            if (!accessGranted)
            {
                throw new VirtualSmartcardException("Access Denied: " + message);
            }
        }

        #region Implementation
        private readonly Stream _stream;
        private NamedPipeMessage _message; // Original _message sent by client; will be replaced with response message
        private readonly int _agentSessionId;

        private int _callingProcessId;
        private string _callingProcessName;

        /// <summary>
        /// Static, so every session shares it; keys come from NewProcessSecret.
        /// </summary>
        private static readonly IDictionary<int, CspServer> CspContexts = new ConcurrentDictionary<int, CspServer>();
        #endregion
    }
}
