using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>What a controller discovery found: the registrar endpoints and how they were found.</summary>
    public class SiteInformation
    {
        public IList<EndpointReference> ControllerList { get; set; }

        public FarmDiscoveryMethod FarmDiscoveryMethod { get; set; }

        public string ListOfDdcs { get; set; }

        public string ListOfSids { get; set; }

        public string WebSocketHostAddress { get; set; }
    }
}
