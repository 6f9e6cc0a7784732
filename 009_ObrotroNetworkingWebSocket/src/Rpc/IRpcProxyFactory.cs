/*
 * Factory contracts for proxies. The base interface reports the owning RpcClient, the service id,
 * the contract type, the default send timeout and the overloading mode; the generic interface
 * gives typed or dynamic proxies for a connection.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

using Obrotro.Networking.WebSocket.Core;

using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcProxyFactory
    {
        RpcClient Owner { get; }

        string ServiceId { get; }

        Type ContractType { get; }
        
        TimeSpan SendTimeout { get; }
        
        bool FullMethodOverloading { get; }
    }

    /// <summary>
    /// Covariant in TContract, so a factory for a derived contract can stand where a factory for a
    /// base contract is expected.
    /// </summary>
    public interface IRpcProxyFactory<out TContract> : IRpcProxyFactory
    {
        TContract GetProxy(RpcConnection rpcConnection);
        object GetDynamicProxy(RpcConnection rpcConnection);
        TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout);
        TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading);
        object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout);
    }
}
