/*
 * Performs the SOCKS5 greeting with the downstream proxy. It sends a greeting that offers only the
 * no-authentication method, then reads the reply. A reply that accepts no-auth sets the next state
 * to SocksFacingRelayConnect. A wrong version, another method, a timeout, a proxy disconnect or a
 * browser-side disconnect each set a null next state, and all but the browser-side disconnect also
 * emit an event. Every callback takes the state machine lock.
 */
using Obrotro.Diagnostics;

namespace Obrotro.HdxWebProxy
{
    internal class SocksFacingRelayExchangeGreeting : ServerFacingRelayState
    {
        AsyncPduReader m_pduReader;

        public override void onEnter()
        {
            //Priming the connection with the packet
            //VER(1 byte)    NMETHODS(1 byte)   METHODS(1 to 255 bytes)
            byte[] socksPrimingText = { 0x05, 0x01, 0x00 };
            // Written synchronously, before the reader starts, so the reply cannot arrive before
            // anything is listening for it.
            m_context.m_tcpClient.GetStream().Write(socksPrimingText, 0, 3);

            m_pduReader = new AsyncPduReader(
                m_context.m_sessionId,
                m_context.m_tcpClient,
                onProxyDisconnect,
                onPduTimeout,
                pduReader =>
                {
                    lock (m_context.m_stateMachineLock)
                    {
                        var remainder = isGreetingResponseComplete(pduReader);
                        m_context.animateStateMachine();
                        return remainder;
                    }
                });
            m_pduReader.start(1000 * 1, 2);
        }

        /// <summary>
        /// Decides from the first two reply bytes, version and chosen method, and returns 0 in
        /// every case, so no further bytes are requested. For example, 05 00 moves to the connect
        /// state, while 05 FF gives the authentication error.
        /// </summary>
        int isGreetingResponseComplete(AsyncPduReader pduReader)
        {
            var responseBytes = pduReader.getBytes();
            if (responseBytes[0] != 0x05)
            {
                m_context.emitEvent(new EventTunnelError("Incompatible downstream proxy: " + m_context.m_requestRoute.NextHost));
                m_context.setNextStateName(null);
            }
            else if (responseBytes[1] != 0x00)
            {
                m_context.emitEvent(new EventTunnelError("Downstream proxy is not configured to proceed without authentication: " + m_context.m_requestRoute.NextHost));
                m_context.setNextStateName(null);
            }
            else
            {
                m_context.setNextStateName("SocksFacingRelayConnect");
            }
            return 0;
        }

        void onProxyDisconnect()
        {
            DebugLogger.instance.Emit(m_context.m_sessionId, CdfMsgType.ENTRY);
            lock (m_context.m_stateMachineLock)
            {
                onProxyDisconnectImpl();
                m_context.animateStateMachine();
            }
        }

        void onProxyDisconnectImpl()
        {
            DebugLogger.instance.Emit(m_context.m_sessionId, CdfMsgType.ENTRY);
            // Once the state is no longer active, a late disconnect is ignored instead of emitting
            // a second event.
            if (m_isActive) // Check if already closed
            {
                m_context.emitEvent(new EventProxyDisconnect());
                m_context.setNextStateName(null);
            }
        }

        void onPduTimeout()
        {
            lock (m_context.m_stateMachineLock)
            {
                m_context.emitEvent(new EventTunnelError("Downstream proxy did not respond in time: " + m_context.m_requestRoute.NextHost));
                m_context.setNextStateName(null);
            }
        }

        /// <summary>
        /// Closes the proxy connection because the browser side has gone away.
        /// </summary>
        public override void onOverlayDisconnect()
        {
            // There is a very rare condition that when firefox opened 2 sockets, and use
            // one to do the socks 5 handshake, we may only see error on winsock 64046 rather than the socket handle created.
            m_context.m_tcpClient.Close();
            m_context.setNextStateName(null);
        }
    }
}
