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

    /// <summary>
    /// Tests that start programs and wait for them (the AppDisk tools, the web proxy with its SOCKS server) run after
    /// the parallel ones too: while those start their own programs, such a wait here took over a minute.
    /// </summary>
    [CollectionDefinition("AppDisk programs", DisableParallelization = true)]
    public class AppDiskProgramsCollection
    {
    }

    [CollectionDefinition("HdxWebProxy registry", DisableParallelization = true)]
    public class HdxWebProxyCollection
    {
    }
}
