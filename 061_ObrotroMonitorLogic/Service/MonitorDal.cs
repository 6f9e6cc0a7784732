namespace Obrotro.Monitor.Service
{
    using Obrotro.Fma.Sdk.ServiceCore;

    /// <summary>The Monitor's data access layer: FMA's service core DAL over the site's data stores.</summary>
    public sealed class MonitorDal : ServiceCoreDal
    {
    }
}
