namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// One state of a server-facing relay. m_isActive is true from onEnter until the relay moves
    /// on to another state.
    /// </summary>
    public abstract class ServerFacingRelayState
    {
        public ServerFacingRelay m_context;
        public bool m_isActive;

        public abstract void onEnter();

        public virtual void onOverlayDisconnect()
        {
        }
    }
}
