/*
 * Holds the browser side of one proxied connection, with a per-connection id that tags its log
 * entries. readHttpRequestHeader runs first, blocking, and keeps the parsed header. The router and
 * the reply sent when the tunnel forms both use that header. Later events from the server-facing
 * relay become a status line, a 502 page or a close.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// The browser-facing half of one connection: reads the browser's request header and answers
    /// the browser on the server-facing relay's events.
    /// </summary>
    public class OverlayFacingRelay
    {
        const int MaxHeaderBytes = 64 * 1024;
        public readonly Guid m_sessionId = Guid.NewGuid();
        public readonly TcpClient m_tcpClient;
        public HttpRequestHeader m_httpRequestHeader;

        public OverlayFacingRelay(TcpClient tcpClient)
        {
            m_tcpClient = tcpClient;
        }

        /// <summary>
        /// Returns false when the browser closes, is silent for 10 s, or sends no proxy request.
        /// </summary>
        public bool readHttpRequestHeader()
        {
            var buffer = new byte[MaxHeaderBytes];
            int count = 0;
            try
            {
                // Makes a blocking Read throw after 10 s of silence; the catch below logs it and
                // the method returns false.
                m_tcpClient.ReceiveTimeout = 10000;
                var stream = m_tcpClient.GetStream();
                // The whole buffer is parsed again after every read, until a header parses or 64
                // KiB arrive without one, which ends the loop with no header.
                while (m_httpRequestHeader == null && count < buffer.Length)
                {
                    int read = stream.Read(buffer, count, buffer.Length - count);
                    if (read == 0)
                    {
                        return false;
                    }
                    count += read;
                    m_httpRequestHeader = HttpRequestHeader.parse(buffer, count);
                }
                // Back to no timeout, so later reads on this socket are not cut off after 10 s.
                m_tcpClient.ReceiveTimeout = 0;
            }
            catch (Exception e)
            {
                DebugLogger.instance.Emit(m_sessionId, "Reading the request failed: " + e.Message, CdfMsgType.MESSAGE);
            }
            return m_httpRequestHeader != null;
        }

        public void onServerFacingRelayEvent(IStateMachineEvent e)
        {
            var tunnelFormed = e as EventTunnelFormed;
            var tunnelError = e as EventTunnelError;
            if (tunnelFormed != null)
            {
                if (tunnelFormed.m_successMessage != null)
                {
                    // Example: version HTTP/1.1 and message 200 Connection established send that
                    // status line and a blank line; with no message nothing is written.
                    write(m_httpRequestHeader.getVersion() + " " + tunnelFormed.m_successMessage + "\r\n\r\n");
                }
            }
            else if (tunnelError != null)
            {
                DebugLogger.instance.Emit(m_sessionId, tunnelError.m_errorMessage, CdfMsgType.ERROR);
                // Content-Length counts characters, which equals the byte count because write
                // encodes ASCII at one byte per character.
                write("HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\nContent-Length: " + tunnelError.m_errorMessage.Length + "\r\n\r\n" + tunnelError.m_errorMessage);
                close();
            }
            else if (e is EventProxyDisconnect)
            {
                close();
            }
        }

        /// <summary>
        /// Errors are only logged, so a failed reply still lets the caller go on to close the
        /// socket.
        /// </summary>
        void write(string text)
        {
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                m_tcpClient.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                DebugLogger.instance.Emit(m_sessionId, "Writing to the browser failed: " + ex.Message, CdfMsgType.MESSAGE);
            }
        }

        public void close()
        {
            m_tcpClient.Close();
        }
    }
}
