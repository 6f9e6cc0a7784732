/*
 * Accepts browser connections on a loopback port and hands each to a thread-pool worker. The
 * worker drops the connection when the mode is DISABLED. Otherwise it reads the request header
 * through OverlayFacingRelay, picks a route from the current mode and passes the relay and route
 * to SocksProxyFacingRelay. The mode and proxy address are written by the policy callback and read
 * by many worker threads, hence the volatile fields. The listening port is reported to the parent
 * process through an anonymous pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Obrotro.GroupPolicy.GpfxObjects.Schemas;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Listens for browser connections on a local port and routes each one as the last loaded
    /// policy says: closed at once when the policy is DISABLED, else through a server-facing
    /// relay to the next host (the SOCKS5 proxy) or directly.
    /// </summary>
    public class HdxProxyListener : PortForwardingPolicy.Observer, PacRouteResolver.Observer
    {
        readonly int m_portForwardingServicePid;
        readonly TcpListener m_listener;
        volatile PortForwardingModeType m_portForwardingType = PortForwardingModeType.DISABLED;
        volatile string m_webBrowserRedirectionAddress;

        public HdxProxyListener(int portForwardingServicePid, int port)
        {
            m_portForwardingServicePid = portForwardingServicePid;
            // Bound to the loopback address, so connections can come only from this machine.
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
        }

        public int getListeningPort()
        {
            // Reads the bound endpoint, so when port 0 was passed this gives the port the system
            // picked.
            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Writes the port as one line of text to the pipe and closes the pipe.
        /// </summary>
        public void sendListeningPortNumberToParentProcess(string anonymousPipeWriteHandle)
        {
            // The writer is disposed before the pipe, which flushes the line before the handle
            // closes.
            using (var pipe = new AnonymousPipeClientStream(PipeDirection.Out, anonymousPipeWriteHandle))
            using (var writer = new StreamWriter(pipe))
            {
                writer.WriteLine(getListeningPort());
            }
            DebugLogger.instance.Emit(Guid.Empty, "Listening port " + getListeningPort() + " sent to process " + m_portForwardingServicePid, CdfMsgType.MESSAGE);
        }

        public void onPortForwardingPolicyLoaded()
        {
            var policy = PortForwardingPolicy.instance;
            m_webBrowserRedirectionAddress = policy.getPacFileAddress();
            // Both fields are replaced on each policy load; a connection that already has its
            // route keeps it.
            m_portForwardingType = policy.portForwardingType;
            DebugLogger.instance.Emit(Guid.Empty, "Policy loaded: " + m_portForwardingType + " " + m_webBrowserRedirectionAddress, CdfMsgType.MESSAGE);
        }

        public void onPacFileLoaded()
        {
            DebugLogger.instance.Emit(Guid.Empty, "PAC file loaded", CdfMsgType.MESSAGE);
        }

        public void acceptConnections()
        {
            while (true)
            {
                TcpClient browser = m_listener.AcceptTcpClient();
                // Each connection runs on the pool so a slow browser does not hold up this loop,
                // which does not return.
                ThreadPool.QueueUserWorkItem(_ => handleConnection(browser));
            }
        }

        void handleConnection(TcpClient browser)
        {
            if (m_portForwardingType == PortForwardingModeType.DISABLED)
            {
                DebugLogger.instance.Emit(Guid.Empty, "Proxy disabled by policy: connection closed", CdfMsgType.MESSAGE);
                browser.Close();
                return;
            }
            var overlayFacingRelay = new OverlayFacingRelay(browser);
            RequestRoute route = overlayFacingRelay.readHttpRequestHeader() ? resolveRoute(overlayFacingRelay.m_httpRequestHeader) : null;
            if (route == null)
            {
                DebugLogger.instance.Emit(overlayFacingRelay.m_sessionId, "No request or no route: connection closed", CdfMsgType.MESSAGE);
                browser.Close();
                return;
            }
            DebugLogger.instance.Emit(overlayFacingRelay.m_sessionId, overlayFacingRelay.m_httpRequestHeader.url + " via " + (route.NextHost ?? "DIRECT"), CdfMsgType.MESSAGE);
            new SocksProxyFacingRelay(overlayFacingRelay.m_sessionId).start(overlayFacingRelay, route);
        }

        RequestRoute resolveRoute(HttpRequestHeader request)
        {
            switch (m_portForwardingType)
            {
                case PortForwardingModeType.DIRECT:
                    return new RequestRoute(null, 0, request.host, request.port);
                case PortForwardingModeType.STATICCONFIGURATION:
                    var proxy = new Uri(m_webBrowserRedirectionAddress);
                    return new RequestRoute(proxy.Host, proxy.Port, request.host, request.port);
                case PortForwardingModeType.PACFILE:
                    return PacRouteResolver.instance().findRoute(request);
            }
            // Any other mode gives no route, so handleConnection closes the connection.
            return null;
        }
    }
}
