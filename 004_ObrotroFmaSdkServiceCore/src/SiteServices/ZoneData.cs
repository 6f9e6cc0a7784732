namespace Obrotro.Fma.Sdk.SiteServices
{
    using System;

    /// <summary>
    /// The zones a site service manager works in, read when asked from the Inter-Service Manager that the caller names.
    /// </summary>
    public class ZoneData
    {
        private readonly Func<Guid> localZoneUid;
        private readonly Func<Guid> primaryZoneUid;
        private readonly Func<string, Guid> zoneForController;

        public ZoneData(Func<Guid> localZoneUid, Func<Guid> primaryZoneUid, Func<string, Guid> zoneForController)
        {
            this.localZoneUid = localZoneUid;
            this.primaryZoneUid = primaryZoneUid;
            this.zoneForController = zoneForController;
        }

        public Guid LocalZoneUid => this.localZoneUid();

        public Guid PrimaryZoneUid => this.primaryZoneUid();

        public Guid GetZoneForController(string controllerSid) => this.zoneForController(controllerSid);
    }
}
