/*
 * Address kind with explicit values; None is zero and the default.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public enum IpAddressType
    {
        None = 0,
        Ipv4 = 1,
        Ipv6 = 2,
        FQDN = 3
    }
}
