/*
 * Registration outcomes carried by RegistrationNotification; RegisteredHard is zero, so it is the
 * default.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public enum RegistrationEvent
    {
        RegisteredHard,
        RegisteredSoft,
        PreRegistered,
        NotRegistered,
        FailedRegistration,
        InHighAvailabilityMode
    }
}
