/*
 * Keeps a per-process cache of a user's consent to use a certificate's private key, along with an
 * in-session FAS handle for that certificate. PromptForAuthorization builds a cache key from the
 * thumbprint, and from the process id too unless consent is per session, then looks it up through
 * CheckForAuthorization. A cached entry younger than thirty minutes is returned as is. If there is
 * no usable entry, the user may be asked to consent; then a fresh handle is requested from
 * VirtualSmartcardAgent, its server is resolved, and a new entry is stored under the key. Expiry
 * limits how long consent lasts, while Creation limits how long a handle is reused.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Tracing;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public class CertificateAuthorization
    {
        #region Implementation
        /// <summary>
        /// Measured from Creation, not Expiry. An entry whose consent is still valid but is older
        /// than this gets a new FAS handle without the user being asked again.
        /// </summary>
        private static readonly TimeSpan MaxInSessionHandleLifetime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Static, so every caller in the process shares it. Keys are either the thumbprint or the
        /// thumbprint followed by "-" and a process id. Expired entries are never removed here;
        /// they are only overwritten when a new entry is stored under the same key.
        /// </summary>
        private static readonly IDictionary<string, CertificateAuthorization> AuthorizationList = new ConcurrentDictionary<string, CertificateAuthorization>();
        #endregion

        public FederatedAuthenticationServer UserCredentialService { get; private set; }
        public string InSessionFasHandle { get; private set; }

        public DateTime Expiry { get; private set; }

        public DateTime Creation { get; private set; }

        /// <summary>
        /// Every instance, including the ones built in PromptForAuthorization, gets its Expiry from
        /// the configured consent timeout at construction.
        /// </summary>
        public CertificateAuthorization()
        {
            // Set Expiry date according to config
            int inSessionConsentTimeout = Configuration.ReadConsentTimeoutSeconds();
            // A negative timeout means consent never expires (MaxValue). A timeout of 300 expires
            // five minutes after construction. A timeout of 0 sets Expiry to now, so any later
            // check counts the entry as expired.
            Expiry = inSessionConsentTimeout >= 0 ? DateTime.Now.AddSeconds(inSessionConsentTimeout) : DateTime.MaxValue;
            Creation = DateTime.Now;
        }

        private static void LogInSessionHandleError(string ucsAddress, RequestSmartcardHandleMessage.ErrorCode errorCode)
        {
            // A null server address gives the variant of the message that names no server.
            if (ucsAddress == null)
            {
                SecurityLoggingBase<CdfModule>.TraceSecurity(303, "Virtual Smart Card: Unable to grant in-session certificate access [error: {0}]", errorCode);
            }
            else
            {
                SecurityLoggingBase<CdfModule>.TraceSecurity(303, "Virtual Smart Card: Unable to grant in-session certificate access for FAS server {0} [error: {1}]", ucsAddress, errorCode);
            }
        }

        public static CertificateAuthorization PromptForAuthorization(string thumbprint, int processId, string processName)
        {
            Configuration.ConsentScope consentScope = Configuration.ReadConsentScope();

            string authKey = thumbprint;
            // Both PerProcess and NoConsentRequired add the process id. For example, thumbprint
            // "AB12" and process 4321 give the key "AB12-4321", so each process has its own entry;
            // per-session scope keeps just "AB12".
            if (consentScope != Configuration.ConsentScope.PerSession)
            {
                authKey += "-" + processId;
            }

            // The result is null both when there is no entry and when the entry's consent has
            // expired. In either case the user is prompted below, unless no consent is required.
            CertificateAuthorization certAuth = CheckForAuthorization(authKey);

            // If there is an existing cert authorization in the cache, make sure that it is not expired
            // before using it. Return if we have a valid one, 
            if (certAuth != null && DateTime.Now - certAuth.Creation < MaxInSessionHandleLifetime)
            {
                return certAuth;
            }

            // Otherwise, prompt the user for a conscent to the private key operation
            if (certAuth == null && consentScope != Configuration.ConsentScope.NoConsentRequired)
            {
                SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Requesting Authorization for '{0}'", authKey);
                SynchronizationContext context = SynchronizationContext.Current;
                SecurityPrompt securityPrompt = new SecurityPrompt(processName, thumbprint);
                // ShowDialog blocks this thread until the prompt closes; IsClickOk is read only
                // after that.
                securityPrompt.ShowDialog();

                // The prompt leaves Windows Forms' context on this thread, which runs no message loop after it: the
                // FAS replies below would be posted to it and never run.
                SynchronizationContext.SetSynchronizationContext(context);
                if (!securityPrompt.IsClickOk)
                {
                    SecurityLoggingBase<CdfModule>.TraceSecurity(301, "Virtual Smart Card: The user denied access to '{0}'.", authKey);
                    return null;
                }
            }

            // Only reached for a new authorization. With NoConsentRequired this is logged even
            // though no prompt was shown.
            if (certAuth == null)
            {
                SecurityLoggingBase<CdfModule>.TraceSecurity(302, "Virtual Smart Card: The user permitted access to {0}.", authKey);
            }

            // User consented
            string fasAddress;
            string fasHandle;
            // fasAddress can be set even when this fails, so it is passed to the error log.
            RequestSmartcardHandleMessage.ErrorCode errorCode = VirtualSmartcardAgent.RequestInSessionCertificateHandle(thumbprint, processId, processName, out fasAddress, out fasHandle);

            if (errorCode != RequestSmartcardHandleMessage.ErrorCode.Success)
            {
                LogInSessionHandleError(fasAddress, errorCode);
                return null;
            }

            // A handle with no matching known server counts as a failure, and nothing is cached.
            FederatedAuthenticationServer userCredentialService = FederatedAuthenticationServer.Get(fasAddress);
            if (userCredentialService == null)
            {
                errorCode = RequestSmartcardHandleMessage.ErrorCode.UserCredentialServiceNotFound;
                LogInSessionHandleError(fasAddress, errorCode);
                return null;
            }
            
            // The constructor runs before the initializer, so this object already has a fresh
            // Creation and a config-based Expiry.
            CertificateAuthorization certificateAuthorization = new CertificateAuthorization
            {
                UserCredentialService = userCredentialService,
                InSessionFasHandle = fasHandle
            };

            // If there is a current authorization, then update its _inSessionHandle only, and use its existing expiry date rather than updating it.
            if (certAuth != null)
            {
                // Keeping the old Expiry means refreshing the handle does not extend consent.
                // Creation stays new, so the thirty-minute handle window starts again.
                certificateAuthorization.Expiry = certAuth.Expiry;
                SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Updating in-session handle of Authorization for '{0}'", authKey);
            }
            else
            {
                SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Adding Authorization for '{0}'", authKey);
            }

            // Cache the cert authorizationx
            AuthorizationList[authKey] = certificateAuthorization;
            return certificateAuthorization;
        }

        private static CertificateAuthorization CheckForAuthorization(string key)
        {
            // If we have an existing authorization, use it unless it has expired
            CertificateAuthorization certificateAuthorization;
            if (AuthorizationList.TryGetValue(key, out certificateAuthorization))
            {
                // Only a time strictly after Expiry is rejected; a time exactly equal to Expiry
                // still counts as valid.
                if (DateTime.Now.CompareTo(certificateAuthorization.Expiry) > 0)
                {
                    SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Existing Authorization for '{0}' cannot be used [Expiry: {1}]", key, certificateAuthorization.Expiry);
                    return null;
                }

                SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Found existing Authorization for '{0}'", key);
                return certificateAuthorization;
            }

            return null;
        }
    }
}
