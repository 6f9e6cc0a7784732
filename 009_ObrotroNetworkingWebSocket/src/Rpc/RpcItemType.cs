/*
 * Kind of an RPC item: request, reply or fault.
 */
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    // Keep values in sync between projects
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public enum RpcItemType
    {
        /// <summary>
        /// Zero, so an unset RpcItemType reads as Request.
        /// </summary>
        [EnumMember]
        Request = 0,

        [EnumMember]
        Reply = 1,

        [EnumMember]
        Fault = 2
    }
}
