namespace Obrotro.Monitor.DataModel
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines the service-specific state of the monitor service.
    /// </summary>
    [DataContract]
    public enum MonitorStatus
    {
        /// <summary>
        /// Marked EnumMember so the value is kept when serialized in data contracts.
        /// </summary>
        [EnumMember]
        Success = 0,

        /// <summary>
        /// Values from here up are service-specific states.
        /// </summary>
        [EnumMember]
        FirstServiceSpecificState = 1,
    }
}
