using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>A matched encoder and decoder, made by an <see cref="IRpcEncodersFactory"/>.</summary>
    public sealed class RpcEncoders
    {
        public IRpcEncoder Encoder { get; set; }

        public IRpcDecoder Decoder { get; set; }
    }

    /// <summary>What an <see cref="IRpcEncodersFactory"/> makes its encoders for: the root type of each side.</summary>
    public sealed class RpcEncodersCreationParamters
    {
        public Type EncoderRootType { get; set; }

        public Type DecoderRootType { get; set; }
    }

    /// <summary>The head of an RPC item that a decoder could read from a packet it could not decode whole.</summary>
    public sealed class RpcDecoderRecoveryItem
    {
        /// <summary>Null for a request (whose item type is left out on the wire).</summary>
        public Rpc.RpcItemType? ItemType { get; set; }

        public string MessageId { get; set; }

        public string ServiceId { get; set; }

        public string OperationId { get; set; }
    }
}
