/*
 * Builds the encoder and decoder pair that turns RPC packets into stream bytes and back. The
 * constructor computes the known types once from the service and proxy contracts. Each Create call
 * then makes one serializer per root type through the overridable CreateSerializer, and wraps both
 * with the stream hook current at that moment. With a hook set, reads and writes go through the
 * hook's wrapper stream, and only that wrapper is disposed afterwards. The JSON subclass changes
 * nothing but the serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Encoders that write RPC packets with the DataContractSerializer (XML); the types that the contracts'
    /// operations carry, and the additional ones, are its known types.
    /// </summary>
    public class DataContractRpcEncodersFactory : IRpcEncodersFactory
    {
        private readonly Type[] m_encoderKnownTypes;
        private readonly Type[] m_decoderKnownTypes;

        public DataContractRpcEncodersFactory(IEnumerable<Type> serviceContracts, IEnumerable<Type> proxyContracts, IEnumerable<Type> additionalEncoderKnownTypes, IEnumerable<Type> additionalDecoderKnownTypes)
        {
            // Null contract lists count as empty. Service and proxy contracts share one list,
            // while the encoder and decoder each get their own additional types.
            var contracts = (serviceContracts ?? Enumerable.Empty<Type>()).Concat(proxyContracts ?? Enumerable.Empty<Type>()).ToArray();
            m_encoderKnownTypes = KnownTypesHelper.GetKnownTypes(contracts, additionalEncoderKnownTypes);
            m_decoderKnownTypes = KnownTypesHelper.GetKnownTypes(contracts, additionalDecoderKnownTypes);
        }

        /// <summary>
        /// Read when Create runs, so changing it later affects only pairs created afterwards; null
        /// means no hook.
        /// </summary>
        public IRpcEncoderStreamHook StreamHook { get; set; }

        public RpcEncoders Create(RpcEncodersCreationParamters parameters)
        {
            return new RpcEncoders
            {
                Encoder = new Encoder(CreateSerializer(parameters.EncoderRootType, m_encoderKnownTypes), StreamHook),
                Decoder = new Decoder(CreateSerializer(parameters.DecoderRootType, m_decoderKnownTypes), StreamHook)
            };
        }

        /// <summary>
        /// The single point that picks the wire format; the JSON subclass overrides only this.
        /// </summary>
        protected virtual XmlObjectSerializer CreateSerializer(Type rootType, IEnumerable<Type> knownTypes)
        {
            return new DataContractSerializer(rootType, knownTypes);
        }

        private sealed class Encoder : IRpcEncoder
        {
            private readonly XmlObjectSerializer m_serializer;
            private readonly IRpcEncoderStreamHook m_streamHook;

            public Encoder(XmlObjectSerializer serializer, IRpcEncoderStreamHook streamHook)
            {
                m_serializer = serializer;
                m_streamHook = streamHook;
            }

            public void Encode<T>(Stream stream, T packet)
            {
                // With no hook, the packet goes straight to the caller's stream.
                var target = m_streamHook == null ? stream : m_streamHook.InsertWriterStream(stream);
                m_serializer.WriteObject(target, packet);
                if (!ReferenceEquals(target, stream))
                {
                    // Ends the hook's stream (a compressor writes its last block); the packet's stream stays open.
                    target.Dispose();
                }
            }

            /// <summary>
            /// Serializes without the hook, so the text is the plain serializer output decoded as
            /// UTF-8, whatever the hook does on the wire.
            /// </summary>
            public string ToText<T>(T packet)
            {
                using (var stream = new MemoryStream())
                {
                    m_serializer.WriteObject(stream, packet);
                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
        }

        private sealed class Decoder : IRpcDecoder
        {
            private readonly XmlObjectSerializer m_serializer;
            private readonly IRpcEncoderStreamHook m_streamHook;

            public Decoder(XmlObjectSerializer serializer, IRpcEncoderStreamHook streamHook)
            {
                m_serializer = serializer;
                m_streamHook = streamHook;
            }

            public T Decode<T>(Stream stream)
            {
                var source = m_streamHook == null ? stream : m_streamHook.InsertReaderStream(stream);
                try
                {
                    // The cast throws InvalidCastException when the object read is not a T.
                    return (T)m_serializer.ReadObject(source);
                }
                finally
                {
                    // The hook's wrapper is disposed even when reading throws; the caller's stream
                    // is not disposed directly here.
                    if (!ReferenceEquals(source, stream))
                    {
                        source.Dispose();
                    }
                }
            }

            /// <summary>The packet's text as it was received (decompressed by the hook), also traced.</summary>
            public string ToText<T>(Stream stream)
            {
                var source = m_streamHook == null ? stream : m_streamHook.InsertReaderStream(stream);
                // The last argument leaves the caller's stream open when there is no hook, while a
                // hook's wrapper closes with the reader. Encoding detection is off and the buffer
                // is 1024 bytes.
                using (var reader = new StreamReader(source, Encoding.UTF8, false, 1024, ReferenceEquals(source, stream)))
                {
                    string text = reader.ReadToEnd();
                    Log.Rpc.TraceVerbose("{0}: {1}", typeof(T).Name, text);
                    return text;
                }
            }
        }
    }

    /// <summary>Encoders that write RPC packets as JSON with the DataContractJsonSerializer.</summary>
    public class DataContractJsonRpcEncodersFactory : DataContractRpcEncodersFactory
    {
        public DataContractJsonRpcEncodersFactory(IEnumerable<Type> serviceContracts, IEnumerable<Type> proxyContracts, IEnumerable<Type> additionalEncoderKnownTypes, IEnumerable<Type> additionalDecoderKnownTypes)
            : base(serviceContracts, proxyContracts, additionalEncoderKnownTypes, additionalDecoderKnownTypes)
        {
        }

        protected override XmlObjectSerializer CreateSerializer(Type rootType, IEnumerable<Type> knownTypes)
        {
            // Same root types and known types as the base class, written as JSON.
            return new DataContractJsonSerializer(rootType, knownTypes);
        }
    }
}
