/*
 * Defines the data-contract shapes of RPC traffic, serialized through
 * System.Runtime.Serialization. An RpcPacket carries an optional RpcConnectReply and a list of
 * RpcItem entries. Each item names its kind, message, service and operation, and carries headers,
 * arguments or a result, and two timings. Every type derives from one base class, so members the
 * serializer does not recognize are kept and written back.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public abstract class DataContract : IExtensibleDataObject
    {
        /// <summary>
        /// The serializer stores members it cannot map here, so an older reader keeps newer fields
        /// when it re-serializes the object.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcFault : DataContract
    {
        /// <summary>
        /// With EmitDefaultValue false, a Code equal to the enum's default value is left out of the
        /// output entirely.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public RpcFaultCode Code { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string Message { get; set; }
    }

    /// <summary>
    /// Args and Result are typed as object, so these KnownType entries let RpcFaultCode, RpcFault
    /// and DateTimeOffset values be written and read back inside them.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    [KnownType(typeof(RpcFaultCode))]
    [KnownType(typeof(RpcFault))]
    [KnownType(typeof(System.DateTimeOffset))]
    public class RpcItem : DataContract
    {
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public RpcItemType ItemType { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string MessageId { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        public string ServiceId { get; set; }
        
        [DataMember(EmitDefaultValue = false, Order = 4)]
        public string OperationId { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        public IDictionary<string, string> Headers;

        [DataMember(EmitDefaultValue = false, Order = 6)]
        public object[] Args { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 7)]
        public object Result { get; set; }

        /// <summary>
        /// These two timings are public fields. With EmitDefaultValue false, TimeSpan.Zero is
        /// omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        public System.TimeSpan MethodTime;

        [DataMember(EmitDefaultValue = false, Order = 9)]
        public System.TimeSpan DispatchTime;

    }

    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcPacket : DataContract
    {
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public RpcConnectReply ConnectReply { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public List<RpcItem> Items { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcConnectReply : DataContract
    {
        /// <summary>
        /// With EmitDefaultValue left at true, ConnectionId is written even when it is null.
        /// </summary>
        [DataMember(Order = 1)]
        public string ConnectionId { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 2, IsRequired = false)]
        public object AcceptData { get; set; }
    }
}
