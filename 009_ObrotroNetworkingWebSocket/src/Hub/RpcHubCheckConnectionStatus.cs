/*
 * Result of a hub connection check, serialized by data contract as Ok or Reset.
 */
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Hub;

[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
public enum RpcHubCheckConnectionStatus
{
    [EnumMember]
    Ok = 0,

    [EnumMember]
    Reset = -1,
}
