/*
 * Checks that the machine's own IP address appears among the addresses DNS returns for the
 * machine's host name. The address is taken from the first unicast address of the first network
 * interface. Verify parses that address, resolves the local host name, and sorts the results into
 * IPv4 and IPv6 lists. It then looks for the address in the list of its own family. The result is
 * a CheckDnsResponse with one formatted message: Pass on a match, Fail on no match, and Error for
 * an unparsable address or a lookup exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Contains the method which has the logic for the CheckDNS test
    /// </summary>
    public static class CheckDns
    {
        
        /// <summary>
        /// Method containing the logic of the CheckDNS test
        /// </summary>
        public static CheckDnsResponse Verify()
        {
            string hostName = null;
            IPAddress machineIPAddress;
            List<string> v4MachineIPAddressList = new List<string>();
            List<string> v6MachineIPAddressList = new List<string>();
            // Called outside the try below, so if no interface or unicast address exists, the
            // exception leaves Verify instead of becoming an Error result.
            string firstAdapterIpAddress = GetIPAddress();
            // Starts as Fail; every branch below sets the result explicitly and adds exactly one
            // message.
            CheckDnsResponse cdResponse = new CheckDnsResponse(Result.Fail);

            if (IPAddress.TryParse(firstAdapterIpAddress, out machineIPAddress))
            {
                // Only IPv4 and IPv6 addresses are compared; any other family is reported as Error
                // before DNS is queried.
                if (machineIPAddress.AddressFamily != AddressFamily.InterNetwork && machineIPAddress.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    cdResponse.TestResult = Result.Error;
                    cdResponse.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckDns_InvalidIPAddressMessage, firstAdapterIpAddress));
                }
                else
                {
                    try
                    {
                        // hostName is assigned before the lookup so the catch message can name it;
                        // if GetHostName itself throws, the message is formatted with null.
                        hostName = Dns.GetHostName();  //get the machine's name
                        // Resolved addresses of any other family fall through the switch and are
                        // ignored.
                        foreach (var hostIP in Dns.GetHostEntry(hostName).AddressList)
                        {
                            switch (hostIP.AddressFamily)
                            {
                                case AddressFamily.InterNetwork:
                                    v4MachineIPAddressList.Add(hostIP.ToString());
                                    break;
                                case AddressFamily.InterNetworkV6:
                                    v6MachineIPAddressList.Add(hostIP.ToString());
                                    break;
                            }
                        }
                        switch (machineIPAddress.AddressFamily)
                        {
                            case AddressFamily.InterNetwork:
                                if (v4MachineIPAddressList.Contains(machineIPAddress.ToString()))
                                {
                                    cdResponse.TestResult = Result.Pass;
                                    cdResponse.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckDns_IPv4TestPassedMessage, machineIPAddress));
                                }
                                else
                                {
                                    cdResponse.TestResult = Result.Fail;
                                    cdResponse.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckDns_IPv4TestFailedMessage, machineIPAddress));
                                }
                                break;
                            case AddressFamily.InterNetworkV6:
                                if (v6MachineIPAddressList.Contains(machineIPAddress.ToString()))
                                {
                                    cdResponse.TestResult = Result.Pass;
                                    // Unlike the other messages, the IPv6 pass message is added
                                    // without formatting the address into it.
                                    cdResponse.AddToMessageList(Strings.CheckDns_IPv6TestPassedMessage2);
                                }
                                else
                                {
                                    cdResponse.TestResult = Result.Fail;
                                    cdResponse.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckDns_IPv6TestFailedMessage, machineIPAddress));
                                }
                                break;
                            default:
                                cdResponse.TestResult = Result.Error;
                                cdResponse.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckDns_InvalidIPAddressMessage, firstAdapterIpAddress));
                                break;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any exception from resolving the name or its addresses is reported as
                        // Error, together with the host name and the exception text.
                        cdResponse.TestResult = Result.Error;
                        cdResponse.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckDns_DNSLookupFailedMessage, hostName, exception.Message));
                    }
                }
            }
            else
            {
                cdResponse.TestResult = Result.Error;
                cdResponse.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckDns_InvalidIPAddressMessage, firstAdapterIpAddress));
            }
            return cdResponse;
        }

        /// <summary>
        /// Method to fetch IP address of the system
        /// </summary>
        /// <returns>A string value of the IP address</returns>
        internal static string GetIPAddress()
        {
            // Takes index 0 of the interfaces and index 0 of its unicast addresses, in the order
            // the system returns them; either index throws when the collection is empty.
            return NetworkInterface.GetAllNetworkInterfaces()[0].GetIPProperties().UnicastAddresses[0].Address.ToString();
        }
    }
}
