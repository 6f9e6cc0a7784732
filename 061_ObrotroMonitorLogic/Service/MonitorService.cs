namespace Obrotro.Monitor.Service
{
    using Obrotro.Fma.Sdk.ServiceCore;

    /// <summary>
    /// The Monitor service's WCF service: the FMA SDK's common cmdlets of ServiceCore. IMonitor's own operations
    /// join it once the Monitor repository (082) that they call is in the build.
    /// </summary>
    public sealed class MonitorService : ServiceCore
    {
    }
}
