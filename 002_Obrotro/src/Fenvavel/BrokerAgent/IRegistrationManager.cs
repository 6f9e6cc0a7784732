/*
 * Declares the registration lifecycle: start and stop, suspend and resume, and re-registration
 * with a reason, a full-deregister flag and a registration id, plus read-only state such as
 * IsRegistered, RegisteredMode, CbpVersion and StackSessionMode. Callers subscribe a
 * RegistrationNotification delegate to receive registration events with the session mode, CBP
 * version, broker services and registration id.
 */
using Obrotro.Fenvavel.Protocol.Cbp;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface IRegistrationManager : IDisposable
    {
        void StartRegistrationManager();
        void StopRegistrationManager();
        void SuspendRegistration();
        void ResumeRegistration();
        void ReRegisterWithAnyDdc(string reRegisterReason, bool doFullDeregister, int registrationId);

        /// <summary>
        /// DDCs arrive as a list of string lists, SIDs as one flat list of strings.
        /// </summary>
        void PersistListOfDDCsListOfSids(IList<IList<string>> listOfDDCs, IList<string> listIfSids);

        void SubscribeForRegistrationNotifications(RegistrationNotification callersNotifyMethod);
        void UnsubscribeForRegistrationNotifications(RegistrationNotification callersNotifyMethod);

        ServiceAuthorizationManager AuthorizationManager { get; }
        bool IsRegistered { get; }
        Guid SiteGuid { get; }
        CbpVersion CbpVersion { get; }
        SessionBrokeringMode StackSessionMode { get; }
        string RegisteredDdcFqdn { get; }
        RegisteredModeValue RegisteredMode { get; }
        bool LhcActive { get; }
        bool UserNotifyLogonComplete { get; }
        void SendImmediateHeartbeat();
        void ResetDelayForAnyActiveRegistrations();
        void VdaIsTainted();
        void TransitionToHardRegistered();
        void AddCapabilities( IList<string> capabilities );
    }
}
