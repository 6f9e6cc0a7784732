/*
 * Enumerations for a session's application state, connection mode and encryption level. Their
 * members take implicit values from 0 in declaration order, and the session accessors return them
 * as typed values.
 */
using Obrotro.GroupPolicy.Accessors;


namespace Obrotro.Ica
{
    public enum App_State
    {
        NoApps,
        Active,
        Lingering,
        Prelaunch
    }

    public enum Connection_Mode
    {
        Undefined,
        Brokered,
        Unbrokered,
        ThirdPartyBroker,
        ThirdPartyBrokerWithLicensing,
        LeasedConnection,
        VdaHighAvailabilityMode
    }
    public enum Encryption_Level
    {
        None,
        BasicNone,
        BasicBasic,
        RC5Login,
        RC540,
        RC556,
        RC5128
    }
}
