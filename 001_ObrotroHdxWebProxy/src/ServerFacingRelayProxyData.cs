using System.Threading;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Pumps bytes between the browser and the server, one RelayCircuit each way. When both
    /// circuits have ended, the relay ends.
    /// </summary>
    public class ServerFacingRelayProxyData : ServerFacingRelayState
    {
        int m_openCircuitCount;

        public override void onEnter()
        {
            string sessionId = m_context.m_sessionId.ToString();
            var browser = m_context.m_overlayFacingRelay.m_tcpClient;
            m_openCircuitCount = 2;
            new RelayCircuit(sessionId, browser, m_context.m_tcpClient, onCircuitDisconnect).start();
            new RelayCircuit(sessionId, m_context.m_tcpClient, browser, onCircuitDisconnect).start();
        }

        void onCircuitDisconnect()
        {
            // The circuit calls this under its own lock, so the state machine lock is taken on
            // another thread.
            if (Interlocked.Decrement(ref m_openCircuitCount) == 0)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    lock (m_context.m_stateMachineLock)
                    {
                        if (m_isActive)
                        {
                            m_context.setNextStateName(null);
                            m_context.animateStateMachine();
                        }
                    }
                });
            }
        }
    }
}
