namespace Obrotro.Fma.Sdk.SiteServices
{
    using System;
    using Obrotro.Fma.Sdk.Dal;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>
    /// The site services of a virtual site: created by a service's SQL context over its site database connection,
    /// with the stored-procedure prefix of its site schema and the zones of its Inter-Service Manager.
    /// </summary>
    public class SiteServiceManager : ISiteServiceManager
    {
        private SiteServiceManager(Guid virtualSiteId, int serviceUniqueIdentifier, DALConnection dalConnection, string storedProcedureNamePrefix, ZoneData zones, IFmaLog log)
        {
            this.VirtualSiteId = virtualSiteId;
            this.ServiceUniqueIdentifier = serviceUniqueIdentifier;
            this.DalConnection = dalConnection;
            this.StoredProcedureNamePrefix = storedProcedureNamePrefix;
            this.Zones = zones;
            this.Log = log;
        }

        public Guid VirtualSiteId { get; }

        public int ServiceUniqueIdentifier { get; }

        public DALConnection DalConnection { get; }

        public string StoredProcedureNamePrefix { get; }

        public ZoneData Zones { get; }

        public IFmaLog Log { get; }

        public static ISiteServiceManager Create(Guid virtualSiteId, int serviceUniqueIdentifier, DALConnection dalConnection, string storedProcedureNamePrefix, ZoneData zones, IFmaLog log)
        {
            return new SiteServiceManager(virtualSiteId, serviceUniqueIdentifier, dalConnection, storedProcedureNamePrefix, zones, log);
        }
    }
}
