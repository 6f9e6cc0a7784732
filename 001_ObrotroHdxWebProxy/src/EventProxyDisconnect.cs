/*
 * Event without data; OverlayFacingRelay closes the browser connection on it.
 */
namespace Obrotro.HdxWebProxy
{
    public class EventProxyDisconnect : IStateMachineEvent
    {
    }
}
