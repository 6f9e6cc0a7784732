using System;
using System.Linq;
using System.Net;

namespace Obrotro.Console.Common
{
    public static class NetworkHelper
    {
        // See http://msdn.microsoft.com/en-us/library/aa385343(v=vs.85).aspx
        public static string ConvertIPv6AddressToUncForm(IPAddress ipAddress)
        {
            // Non-IPv6 addresses are returned in their normal text form.
            if (ipAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return ipAddress.ToString();

            // A colon is not valid in a UNC host name. Example: "fe80::1%4" becomes
            // "fe80--1s4.ipv6-literal.net", with the '%' before the scope id turned into 's'.
            return ipAddress.ToString().Replace(':', '-').Replace('%', 's') + ".ipv6-literal.net";
        }

        public static bool IsAddressLocal(string address)
        {
            try
            {
                // key off of the local machine's ip addresses, these will be called with the machine's
                // current hostname, but we should also consider any hosts file mappings since someone
                // might be putting "localhost" as the machine name
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());
                // Lookup failures, including unknown names, land in the catch and count as not
                // local.
                IPAddress[] addresses = Dns.GetHostAddresses(address);

                if (addresses.Any(addr => IPAddress.IsLoopback(addr) || localIPs.Contains(addr)))
                    return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
