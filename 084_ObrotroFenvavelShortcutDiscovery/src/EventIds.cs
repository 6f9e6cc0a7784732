namespace Obrotro.BrokerAgent.EventLog
{
    /// <summary>
    /// The broker agent's event-log ids that the shortcut enumerator writes.
    /// </summary>
    public enum EventIds
    {
        ShortcutDirectoryAccessError,
    }
}
