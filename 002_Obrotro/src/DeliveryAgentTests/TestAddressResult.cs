namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Indicates whether a given IP Address actually resolves to the intended target machine. We
    /// need this information for a number of common tests.
    /// </summary>
    public enum TestAddressResult
    {
        /// <summary>
        /// IPAddress is distinct from the failure members; it flags that the input was an address
        /// rather than a name.
        /// </summary>
        TargetFound,
        InvalidDomainName,
        UnknownTarget,
        NotTheTarget,
        UnknownError,
        Timeout,
        IPAddress
    }
}
