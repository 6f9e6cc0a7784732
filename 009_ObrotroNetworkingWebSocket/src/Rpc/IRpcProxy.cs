/*
 * Common view of a proxy: the connection it calls through, its service id, and an adjustable send
 * timeout.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.ServiceModel;

using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcProxy
    {
        RpcConnection Connection { get; }

        string ServiceId { get; }

        TimeSpan SendTimeout { get; set; }
    }
}
