using System.Security.Principal;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>A controller's registrar endpoint as resolved: host name, IP address and SID.</summary>
    public class RegistrarHostEntry
    {
        public RegistrarHostEntry()
        {
        }

        public RegistrarHostEntry(string endpointAddress)
        {
            EndpointAddress = endpointAddress;
        }

        public string EndpointAddress { get; private set; }

        public string HostName { get; set; }

        public string IPAddress { get; set; }

        public SecurityIdentifier Sid { get; set; }
    }
}
