namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// An event that a server-facing state emits to the browser-facing relay.
    /// </summary>
    public interface IStateMachineEvent
    {
    }
}
