using Obrotro.Fenvavel.Protocol.Cbp;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// This delegate is used to allow WCF or other clients of RegistrationManager to be
    /// informed whenever the registration process results in us obtaining any changes
    /// to how we must respond to commands. We need to know the protocol version as
    /// this has a direct bearing on what type of timeouts we should apply to commands.
    /// </summary>
    public delegate void RegistrationNotification(RegistrationEvent registrationEvent, SessionBrokeringMode sessionMode, CbpVersion cbpVersion, IList<ServiceReference> brokerServices, int registrationId);
}
