using System;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// This is the Socks server facing relay state machine.  This layer
    /// finds an available Socks server, adapts the socket from the browser,
    /// and presents it to the server as if the browser has connected directly.
    /// The overall logic is mostly hard coded since there is a single fixed
    /// order of states.
    /// </summary>
    public class SocksProxyFacingRelay : ServerFacingRelay
    {
        /// <summary>
        /// The greeting must run first under the state name "ConverseWithNextHost". After it
        /// succeeds, it moves to "SocksFacingRelayConnect", which must match the name registered
        /// here.
        /// </summary>
        public SocksProxyFacingRelay(Guid sessionId) : base(sessionId)
        {
            DebugLogger.instance.Emit(m_sessionId, CdfMsgType.ENTRY);
            registerState("ConverseWithNextHost", new SocksFacingRelayExchangeGreeting());
            registerState("SocksFacingRelayConnect", new SocksFacingRelayConnect());
        }
    }
}
