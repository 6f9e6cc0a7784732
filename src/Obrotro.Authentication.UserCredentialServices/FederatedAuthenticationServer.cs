/*
 * Builds the FAS server list from the registry at call time and opens WCF channel factories to
 * each server's services. List stops at the first missing or non-string AddressN value, so a gap
 * ends the list. Get rescans the registry on each call. Every factory uses a default
 * BasicHttpBinding to the ServiceUri of the server's address.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.Win32;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// One FAS (user credential) server of the policy list HKLM\Software\Policies\Obrotro\Authentication\
    /// UserCredentialService\Addresses, values Address1, Address2, ... (host:port); the first has index 0.
    /// Its WCF services are at http://address/UserCredentialService/ConvertCredentials, /LogonCsp and
    /// /VirtualSmartcard. Only a server on the list is reached.
    /// </summary>
    public class FederatedAuthenticationServer
    {
        public const string AddressesKey = @"Software\Policies\Obrotro\Authentication\UserCredentialService\Addresses";

        /// <summary>
        /// Private, so servers come only from List, and Index always equals the position in that
        /// list.
        /// </summary>
        private FederatedAuthenticationServer(int index, string address)
        {
            Index = index;
            Address = address;
        }

        public int Index { get; private set; }

        public string Address { get; private set; }

        public static IList<FederatedAuthenticationServer> List()
        {
            var servers = new List<FederatedAuthenticationServer>();
            // A missing key gives null, and the loop's key != null test then yields an empty list.
            using (var key = Registry.LocalMachine.OpenSubKey(AddressesKey))
            {
                // Example: Address1 and Address2 set and Address3 absent gives two servers, with
                // indexes 0 and 1; if Address2 were absent, Address3 would be ignored.
                for (string address; key != null && (address = key.GetValue("Address" + (servers.Count + 1)) as string) != null;)
                {
                    servers.Add(new FederatedAuthenticationServer(servers.Count, address));
                }
            }
            return servers;
        }

        /// <summary>
        /// The listed server of that address, or null.
        /// </summary>
        public static FederatedAuthenticationServer Get(string address)
        {
            foreach (var server in List())
            {
                // Matches the whole host:port text; if a value repeats, the first listed server
                // wins.
                if (string.Equals(server.Address, address, StringComparison.OrdinalIgnoreCase))
                {
                    return server;
                }
            }
            return null;
        }

        public ChannelFactory<IConvertCredentials> GetCredentialMapping()
        {
            return CreateFactory<IConvertCredentials>("ConvertCredentials");
        }

        public ChannelFactory<ILogonCsp> GetLogonCsp()
        {
            return CreateFactory<ILogonCsp>("LogonCsp");
        }

        public ChannelFactory<IVirtualSmartcard> GetVirtualSmartcard()
        {
            return CreateFactory<IVirtualSmartcard>("VirtualSmartcard");
        }

        public static Uri ServiceUri(string address, string service)
        {
            // Plain concatenation with no escaping: the address must already be valid host:port
            // text, or the Uri constructor throws.
            return new Uri("http://" + address + "/UserCredentialService/" + service);
        }

        public override string ToString()
        {
            return Address;
        }

        private ChannelFactory<T> CreateFactory<T>(string service)
        {
            // Each call makes a new factory and binding, and the returned factory belongs to the
            // caller.
            return new ChannelFactory<T>(new BasicHttpBinding(), new EndpointAddress(ServiceUri(Address, service)));
        }
    }
}
