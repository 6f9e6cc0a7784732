namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// This Enum represents the field (or column details) which can be used for filtering. This file defines the mapping from a string
    /// to the enum so that we can send text to the metadata API's, convert it to the Enum and then use that for lookups in this class.
    /// </summary>
    public enum ApplicationInstanceField
    {
        /// <summary>
        /// Members are looked up from text, so renaming one breaks any client that sends the old
        /// name.
        /// </summary>
        ApplicationName,
        PublishedName,
        ApplicationType,
        ApplicationState,
        ApplicationStartDate,
        ApplicationEndDate,
        Anonymous,
        SessionState,
        SessionLifecycleState,
        SessionType,
        SessionIdleTime,
        ClientName,
        ClientAddress,
        ClientVersion,
        Protocol,
        AssociatedUserName,
        AssociatedUserUpn,
        AssociatedUserFullName,
        MachineName,
        DnsName,
        IPAddress,
        AgentVersion,
        OSType,
        DeliveryGroupName,
        SessionSupport,
        ApplicationPublishedName,
        ApplicationLifecycleState,
        SessionStartDate,
        SessionEndDate,
        SessionConnectionState,
        SessionIdleSinceTime,
        SessionIsAnonymous,
        UserName,
        UserUpn,
        UserFullName,
        ClientPlatform,
        MachineDnsName,
        MachineIpAddress,
        MachineAgentVersion,
        MachineOsType,
        DesktopGroupName,
        DesktopGroupSessionSupport,
    };
}
