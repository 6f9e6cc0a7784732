namespace Obrotro.Monitor.Service
{
    using Obrotro.Fma.Sdk.ServiceCore;

    /// <summary>The Monitor service exe's command line (install, uninstall, ports, settings, schema), as FMA's.</summary>
    public sealed class MonitorCommandLineHandler : CommandLineHandler<MonitorService>
    {
        public MonitorCommandLineHandler() : base(typeof(MonitorService).Assembly)
        {
        }
    }
}
