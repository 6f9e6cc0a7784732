namespace Obrotro.Dmc.Vda.Common
{
    /// <summary>The events that the Director VDA plug-in writes to the event log; the value is the event id.</summary>
    public enum EventLogEntry
    {
        VdaPluginLoadedSuccessfully = 1
    }
}
