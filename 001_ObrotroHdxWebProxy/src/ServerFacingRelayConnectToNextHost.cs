using System;
using System.Net.Sockets;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Opens the connection to the next host (the SOCKS5 proxy) and hands over to
    /// "ConverseWithNextHost". A direct route connects to the final host instead and goes
    /// straight to "ProxyData", answering a CONNECT with 200 or forwarding the request.
    /// </summary>
    public class ServerFacingRelayConnectToNextHost : ServerFacingRelayState
    {
        public override void onEnter()
        {
            RequestRoute route = m_context.m_requestRoute;
            try
            {
                m_context.m_tcpClient = new TcpClient();
                if (route.NextHost != null)
                {
                    m_context.m_tcpClient.Connect(route.nextHostName, route.nextHostPort);
                    m_context.setNextStateName("ConverseWithNextHost");
                    return;
                }
                m_context.m_tcpClient.Connect(route.finalHostName, route.finalHostPort);
            }
            catch (Exception e)
            {
                m_context.emitEvent(new EventTunnelError("Cannot connect to " + (route.NextHost ?? route.finalHostName + ":" + route.finalHostPort) + ": " + e.Message));
                m_context.setNextStateName(null);
                return;
            }
            if (m_context.m_overlayFacingRelay.m_httpRequestHeader.getMethod() == "CONNECT")
            {
                m_context.emitEvent(new EventTunnelFormed("200 OK"));
            }
            else
            {
                m_context.forwardHttpRequestToNextServer();
                m_context.emitEvent(new EventTunnelFormed(null));
            }
            m_context.setNextStateName("ProxyData");
        }
    }
}
