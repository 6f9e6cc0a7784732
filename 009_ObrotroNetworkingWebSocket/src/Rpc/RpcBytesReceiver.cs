/*
 * Defines the receive side of raw byte transfers: a receiver gets a stream for each transfer on a
 * connection, and RpcBytesService<TService> produces the receiver for a connection. The service
 * holds one factory taking the connection, accept data and accept tag; its constructors adapt
 * shorter factories to that shape, and the parameterless one compiles a factory from TService's
 * constructors. The non-generic base lets callers hold services of different types and ask each
 * for its target and service type.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using Microsoft.Win32.SafeHandles;

    public abstract class RpcBytesReceiver : IRpcBytesReceiver
    {
        public abstract void BytesReceived(RpcConnection rpcConnection, Stream stream);

        /// <summary>
        /// Rewinds to the start, so the stream must be seekable, then reads Length bytes with a
        /// single Read call; an empty stream gives an empty array.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] GetBlob(Stream stream)
        {
            stream.Position = 0L;

            byte[] blob = new byte[stream.Length];
            stream.Read(blob, 0, blob.Length);
            return blob;
        }
    }

    public sealed class RpcBytesService<TService> : RpcBytesService where TService : class, IRpcBytesReceiver
    {
        private readonly Func<RpcConnection, object, object, IRpcBytesReceiver> m_serviceInstanceFactory;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesService()
        {
            // Compiled once per service object; after that, each GetTarget call constructs a new
            // TService.
            m_serviceInstanceFactory = CompileServiceInstanceFactory(typeof(TService));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesService(Func<RpcConnection, IRpcBytesReceiver> serviceInstanceFactory)
        {
            // Adapts a factory that needs only the connection; accept data and tag are dropped.
            this.m_serviceInstanceFactory = delegate(RpcConnection connection, object acceptData, object acceptTag) {
                return serviceInstanceFactory(connection);
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesService(Func<RpcConnection, object, IRpcBytesReceiver> serviceInstanceFactory) {
            // Adapts a factory that takes the connection and accept data; the accept tag is
            // dropped.
            this.m_serviceInstanceFactory = delegate (RpcConnection connection, object acceptData, object acceptTag) {
                return serviceInstanceFactory(connection, acceptData);
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesService(Func<RpcConnection, object, object, IRpcBytesReceiver> serviceInstanceFactory)
        {
            this.m_serviceInstanceFactory = serviceInstanceFactory;
        }

        /// <summary>
        /// Whatever the stored factory returns for this connection, accept data and tag becomes the
        /// receiver.
        /// </summary>
        internal override IRpcBytesReceiver GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag)
        {
  
                return this.m_serviceInstanceFactory(rpcConnection, acceptData, acceptTag);
        }

        public override Type ServiceType
        {
            get
            {
                return typeof(TService);
            }
        }

        private static Func<RpcConnection, object, object, IRpcBytesReceiver> CompileServiceInstanceFactory(Type targetType)
        {
            // Owned by TService with visibility checks skipped, so non-public constructors can be
            // called.
            DynamicMethod dynamicMethod = new DynamicMethod(targetType.FullName + ".CreateInstance", typeof(IRpcBytesReceiver),  new Type[] { typeof(RpcConnection), typeof(object), typeof(object) }, targetType, true);
            ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
            // Constructors are tried in order: (RpcConnection, object, object), then
            // (RpcConnection), then parameterless. The IL loads as many leading arguments as the
            // chosen constructor takes.
            ConstructorInfo constructor = targetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[]
            {
                typeof(RpcConnection),
                typeof(object),
                typeof(object)
            }, null);
    
                if (constructor != null)
                {
                    ilGenerator.Emit(OpCodes.Ldarg_0);
                    ilGenerator.Emit(OpCodes.Ldarg_1);
                    ilGenerator.Emit(OpCodes.Ldarg_2);
                }
                else
                {
                    constructor = targetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[]
                    {
                        typeof(RpcConnection)
                    }, null);
                    if (constructor != null)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_0);
                    }
                    else
                    {
                        constructor = targetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[0],null);
                        if (constructor == null)

                        {
                            // Thrown when the service is constructed if none of the three
                            // constructors exists.
                            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Class: \"{0}\" should have either a default constructor or a constructor taking an RPC Connection as parameter", new object[]
                            {
                                targetType.FullName
                            }));
                        }
                    }
                }
                ilGenerator.Emit(OpCodes.Newobj, constructor);
                ilGenerator.Emit(OpCodes.Ret);
                Delegate @delegate = dynamicMethod.CreateDelegate(typeof(Func<RpcConnection, object, object, IRpcBytesReceiver>));
                Func<RpcConnection, object, object, IRpcBytesReceiver> result;
                if (@delegate != null)
                {
                    result = (@delegate as Func<RpcConnection, object, object, IRpcBytesReceiver>);
                }
                else
                {
                    result = null;
                }
                return result;
        }


    }

    public abstract class RpcBytesService
    {
        internal abstract IRpcBytesReceiver GetTarget(RpcConnection rpcConnection, object acceptData,object acceptTag);

        public abstract Type ServiceType { get; }
    }
}
