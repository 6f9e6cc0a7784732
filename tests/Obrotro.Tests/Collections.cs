namespace Obrotro.Tests
{
    using Xunit;

    /// <summary>
    /// Tests that change process-wide state (Mono's registry, MONO_EVENTLOG_TYPE, the plug-in queues) or create and
    /// unload AppDomains run one at a time, after the others: under Mono, unloading a domain can abort a thread that
    /// another test is starting at that moment.
    /// </summary>
    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }

    [CollectionDefinition("EventLog", DisableParallelization = true)]
    public class EventLogCollection
    {
    }
}
