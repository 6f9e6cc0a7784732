using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Options of one WebSocket connect: the proxy, request headers and sub-protocols that are applied to the
    /// client socket before it connects.
    /// </summary>
    public sealed class ConnectOptions
    {
        private readonly Dictionary<string, string> m_requestHeaders = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>The proxy to connect through; null leaves the socket's default.</summary>
        public IWebProxy Proxy { get; set; }

        /// <summary>Whether a failed connect is traced by the connecting client.</summary>
        public bool TraceExceptions { get; set; } = true;

        public IList<string> SubProtocols { get; } = new List<string>();

        public ConnectOptions SetRequestHeader(string name, string value)
        {
            m_requestHeaders[name] = value;
            return this;
        }

        public void Apply(ClientWebSocket webSocket)
        {
            if (Proxy != null)
            {
                webSocket.Options.Proxy = Proxy;
            }

            foreach (var header in m_requestHeaders)
            {
                webSocket.Options.SetRequestHeader(header.Key, header.Value);
            }

            foreach (var subProtocol in SubProtocols)
            {
                webSocket.Options.AddSubProtocol(subProtocol);
            }
        }
    }
}
