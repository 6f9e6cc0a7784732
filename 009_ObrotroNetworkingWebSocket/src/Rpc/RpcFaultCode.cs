/*
 * Categories of RPC faults: other, invalid service id, invalid operation id, or a fault raised by
 * the application.
 */
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    // Keep values in sync between projects
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public enum RpcFaultCode
    {
        /// <summary>
        /// Zero is the enum default, so an unset fault code reads as Other.
        /// </summary>
        [EnumMember]
        Other = 0,

        [EnumMember]
        InvalidServiceId = 1,

        [EnumMember]
        InvalidOperationId = 2,

        [EnumMember]
        ApplicationFault = 3,
    }
}
