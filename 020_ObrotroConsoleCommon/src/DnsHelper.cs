using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Unity;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Provides methods to work with a DNS system.
    /// </summary>
    public class DnsHelper : CommonObject
    {
        public DnsHelper(IUnityContainer container) : 
         base (container, false) { }

        /// <summary>
        /// Checks the server parameter to see if it is a local server
        /// that can be resolved. If it is then its host name will be returned.
        /// </summary>
        /// <param name="address">Name of the remote server</param>
        /// <returns>Fully specified DNS name</returns>
        public string NormalizeAddress(string address)
        {
            try
            {
                // If a local machine name is specified then retrieve the actual hostname
                if (IsLocal(address))
                {
                    // Only local names are replaced by the resolved host name; others are returned
                    // unchanged. On any failure the exception is logged and the address is
                    // returned as given.
                    address = Dns.GetHostEntry(address).HostName;
                }
            }
            catch (Exception exc)
            {
                TraceMsg("Error occurred - NormalizeAddress\\n{0}", exc);
            }

            return address;
        }


        /// <summary>
        /// Checks the hostnames for matches and compares the addresses
        /// </summary>
        /// <param name="hostNameA">Host Name A</param>
        /// <param name="hostNameB">Host Name B</param>
        /// <returns>return true if HostNameA is local to HostNameB</returns>
        public bool IsALocalToB(string hostNameA, string hostNameB)
        {
            // Names that match case-insensitively are treated as local to each other without any
            // DNS lookup.
            if (hostNameA.Equals(hostNameB, StringComparison.OrdinalIgnoreCase))
                return true;

            bool aIsLocal = IsLocal(hostNameA);
            bool bIsLocal = IsLocal(hostNameB);
            if (aIsLocal && bIsLocal) return true;
            // If exactly one name is local, the answer is false without comparing addresses.
            if (aIsLocal ^ bIsLocal) return false;

            // When both names are remote, they match if they share at least one resolved IP
            // address.
            return AddressesAreEquivalent(hostNameA, hostNameB);
        }

        /// <summary>
        /// Compares host name against all known aliases that evaluate to the local machine.
        /// 
        /// Note: "." will return true. Please call NormalizeAddress first.
        /// </summary>
        /// <param name="hostName">Host Name to be checked. Please call NormalizeAddress first if using 8.3 representation</param>
        /// <returns>returns true if this is the local machine</returns>
        public bool IsLocal(string hostName)
        {
            //check for references to local computer
            if (hostName.Equals(".", StringComparison.OrdinalIgnoreCase))
                return true;
            // Each check resolves hostName through DNS. Lookup failures are rethrown, so IsLocal
            // can throw for an unresolvable name.
            if (AddressesAreEquivalent("localhost", hostName))
                return true;
            if (AddressesAreEquivalent(Dns.GetHostName(), hostName))
                return true;

            return false;
        }

        /* ---[ private helper function ]------------------ */
        private bool AddressesAreEquivalent(string addressA, string addressB)
        {
            try
            {
                var hostAddressA = Dns.GetHostAddresses(RemovePortValue(addressA));
                var hostAddressB = Dns.GetHostAddresses(RemovePortValue(addressB));
                // One shared address is enough for the names to count as equivalent.
                return hostAddressA.Intersect(hostAddressB).Any();
            }
            catch (Exception exc)
            {
                TraceMsg("Error occurred checking address equivalence\\n{0}", exc);
                // Rethrown after logging so that callers see the DNS failure.
                throw;
            }
        }

        private string RemovePortValue(string address)
        {
            try
            {
                return
                    new Uri(address.Contains(Uri.SchemeDelimiter)
                                ? address
                                : string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", Uri.UriSchemeHttp, Uri.SchemeDelimiter, address))
                        .DnsSafeHost;
            }
            catch (Exception exception)
            {
                TraceMsg("Unable to check the address {0} for ports \\n {1}", address, exception);
                // An address Uri cannot parse is passed to DNS unchanged.
                return address;
            }
        }
    }
}
