using System;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    /// <summary>
    /// Protocol types used with PluginProtocol
    /// </summary>
    public enum PluginProtocol
    {
        Protocol_Type_Console = 0,  // Console connections
        Protocol_Type_Ica = 1,  // HDX
        Protocol_Type_Rdp = 2,  // RDP
        /// <summary>
        /// This is implicitly 3.
        /// </summary>
        Unknown
    };

    /// <summary>
    /// Registration state of the plugin
    /// </summary>
    public enum PluginRegistrationEvent
    {
        /// <summary>
        /// Don't know what state the plugin is in
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Registered is always the first state after a plugin is first loaded. It cannot transition
        /// back into this state
        /// </summary>
        Registered = 1,
        /// <summary>
        /// DeRegistered is the state after a plugin's dll is unloaded
        /// </summary>
        Deregistered = 2,
        /// <summary>
        /// FailedRegistration indicates that registration has failed after initialization. No
        /// actions are allowed. This is typically caused by a version mismatch (Obrotro.dll version)
        /// </summary>
        FailedRegistration = 3,
        /// <summary>
        /// Indicates that a plugin is in high availability mode. This is triggered by a power
        /// event. Plugins will get this notification only after all users logoff the plugin.
        /// This event only calls the plugin's NotifyRegistrationEvent interface
        /// </summary>
        InHighAvailabilityMode = 4
    };

    /// <summary>
    /// Values run on from 0, so LogonComplete is 1, Terminate is 9 and Undefined is 10. Inserting a
    /// member shifts every later value.
    /// </summary>
    enum PluginSessionEvent
    {
        Logon = 0,
        LogonComplete,
        Disconnect,
        Reconnect,
        ShadowConnect,
        ShadowDisconnect,
        Linger,
        PreLogoff,
        Logoff,
        Terminate,
        Undefined
    };

    /// <summary>
    /// AppKilled is 1 and Undefined is 2.
    /// </summary>
    enum PluginAppEvent
    {
        AppLaunch = 0,
        AppKilled,
        Undefined
    };

    /// <summary>
    /// Value of the termination reason in PluginSessionEventNotification
    /// </summary>
    public enum PluginTerminateReasonCode
    {
        NoValue = 0, // used when the terminateEvent does not contain a DANE property Terminate_Reason_Code_Text
        /// <summary>
        /// The following values count up from 1, so Shell is 10 and Undefined is 11.
        /// </summary>
        Logoff,
        ConnectionFailure,
        ConnectionTimedOut,
        MinEncryptionLevelNotMet,
        Handshake,
        Ticketing,
        Policy,
        SwitchingToRemoteDisplay,
        Logon,
        Shell,
        Undefined
    };

    /// <summary>
    /// Allow/Deny/Unlicensed/Undefined determination of granting use for the session key
    /// </summary>
    public enum PluginValidateTicketExchangeResult
    {
        /// <summary>
        /// Because Allow is 0, it is the value of any unset field of this type.
        /// </summary>
        Allow = 0,
        Deny,
        Unlicensed,
        Undefined
    };

    /// <summary>
    /// Success value to be returned by plugins when a synchronous method was called.
    /// Connector will use this to determine whether a synchronous call is successful.
    /// </summary>
    public enum PluginSynchronousMessageSuccessStatus
    {
        /// <summary>
        /// Ok is 0, so a default value of this type reads as success.
        /// </summary>
        Ok = 0,
        Fail = 1,
        InvalidCommand = 2,

        // The names under which the plug-ins (036, 043, 050, 052) return these three.
        ERROR_SUCCESS = Ok, SUCCESS = Ok, success = Ok, SpecificSuccess = Ok,
        ERROR_INVALID_DATA = Fail, FAIL = Fail, failure = Fail,
        ERROR_INVALID_COMMAND = InvalidCommand, InvalidCommandForPlugin = InvalidCommand
    };
}
