using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// The server-facing half of one browser connection: a state machine that connects to the
    /// next host, runs the states that subclasses register (first "ConverseWithNextHost"), and
    /// ends in "ProxyData", which pumps bytes both ways. A state sets the name of the next state
    /// (null ends the machine, closing both sockets); animateStateMachine() then moves to it.
    /// Events go straight to the browser-facing relay.
    /// </summary>
    public class ServerFacingRelay
    {
        public Guid m_sessionId;
        public TcpClient m_tcpClient;
        public readonly object m_stateMachineLock = new object();
        public RequestRoute m_requestRoute;
        public OverlayFacingRelay m_overlayFacingRelay;

        readonly Dictionary<string, ServerFacingRelayState> m_states = new Dictionary<string, ServerFacingRelayState>();
        ServerFacingRelayState m_currentState;
        string m_nextStateName;
        bool m_isNextStateSet;

        public ServerFacingRelay(Guid sessionId)
        {
            m_sessionId = sessionId;
            registerState("ConnectToNextHost", new ServerFacingRelayConnectToNextHost());
            registerState("ProxyData", new ServerFacingRelayProxyData());
        }

        public void registerState(string name, ServerFacingRelayState state)
        {
            state.m_context = this;
            m_states[name] = state;
        }

        public void start(OverlayFacingRelay overlayFacingRelay, RequestRoute requestRoute)
        {
            lock (m_stateMachineLock)
            {
                m_overlayFacingRelay = overlayFacingRelay;
                m_requestRoute = requestRoute;
                setNextStateName("ConnectToNextHost");
                animateStateMachine();
            }
        }

        public void setNextStateName(string name)
        {
            m_nextStateName = name;
            m_isNextStateSet = true;
        }

        public void emitEvent(IStateMachineEvent e)
        {
            m_overlayFacingRelay.onServerFacingRelayEvent(e);
        }

        public void animateStateMachine()
        {
            while (m_isNextStateSet)
            {
                m_isNextStateSet = false;
                if (m_currentState != null)
                {
                    m_currentState.m_isActive = false;
                    m_currentState = null;
                }
                if (m_nextStateName == null)
                {
                    DebugLogger.instance.Emit(m_sessionId, "Relay ended", CdfMsgType.MESSAGE);
                    m_tcpClient?.Close();
                    m_overlayFacingRelay.close();
                    return;
                }
                DebugLogger.instance.Emit(m_sessionId, "Entering state " + m_nextStateName, CdfMsgType.MESSAGE);
                m_currentState = m_states[m_nextStateName];
                m_currentState.m_isActive = true;
                m_currentState.onEnter();
            }
        }

        public void forwardHttpRequestToNextServer()
        {
            byte[] request = m_overlayFacingRelay.m_httpRequestHeader.getForwardBytes();
            m_tcpClient.GetStream().Write(request, 0, request.Length);
        }
    }
}
