using System;
using System.IO;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>A file that an <see cref="RpcFileStreamer"/> offers, as its <see cref="RpcStreamingSource"/> properties.</summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    public class RpcFileStreamerFileInfo : DataContract
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string DirectoryName { get; set; }

        [DataMember(Order = 3)]
        public long Length { get; set; }

        [DataMember(Order = 4)]
        public FileAttributes Attributes { get; set; }

        [DataMember(Order = 5)]
        public DateTime CreationTimeUtc { get; set; }

        [DataMember(Order = 6)]
        public DateTime LastAccessTimeUtc { get; set; }

        [DataMember(Order = 7)]
        public DateTime LastWriteTimeUtc { get; set; }
    }

    /// <summary>Which files an <see cref="RpcFileStreamer"/> lists: those of a folder that match a pattern.</summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    public class RpcFileStreamerCriteria : DataContract
    {
        [DataMember(Order = 1)]
        public string SourcePath { get; set; }

        /// <summary>The file name pattern; null matches every file.</summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string SearchPattern { get; set; }

        [DataMember(Order = 3)]
        public SearchOption SearchOption { get; set; }
    }

    /// <summary>Where the files that an <see cref="RpcFileStreamer"/> is asked to send are.</summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    public class RpcFileStreamerSendStreamsProperties : DataContract
    {
        [DataMember(Order = 1)]
        public string SourcePath { get; set; }
    }

    /// <summary>Bytes read from a source stream of an <see cref="RpcStreamer"/>.</summary>
    public class BytesReadEventArgs : EventArgs
    {
        public BytesReadEventArgs(IRpcBytesSourceStream rpcBytesSourceStream, int byteCount)
        {
            RpcBytesSourceStream = rpcBytesSourceStream;
            ByteCount = byteCount;
        }

        public IRpcBytesSourceStream RpcBytesSourceStream { get; }

        public int ByteCount { get; }
    }

    /// <summary>Bytes written to a target stream of an <see cref="RpcStreamer"/>.</summary>
    public class BytesWrittenEventArgs : EventArgs
    {
        public BytesWrittenEventArgs(IRpcBytesTargetStream rpcBytesTargetStream, int byteCount)
        {
            RpcBytesTargetStream = rpcBytesTargetStream;
            ByteCount = byteCount;
        }

        public IRpcBytesTargetStream RpcBytesTargetStream { get; }

        public int ByteCount { get; }
    }
}
