using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// A session with its user, desktop, delivery group, client and controller, and how long it took to establish.
    /// </summary>
    public class SessionJobDetailInfo
    {
        public Guid SessionKey { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public TimeSpan? EstablishmentDuration { get; set; }

        public string UserName { get; set; }

        public string UserDomain { get; set; }

        public string UserSid { get; set; }

        public string DesktopFullName { get; set; }

        public string DeliveryGroup { get; set; }

        public string ClientIPAddress { get; set; }

        public string ConnectionType { get; set; }

        public string ControllerName { get; set; }
    }
}
