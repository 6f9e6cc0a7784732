namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Not all tests are applicable for both controllers and VDAs.
    /// </summary>
    public enum Test
    {
        /// <summary>
        /// The members are unnumbered, so the values depend on declaration order; append new tests
        /// at the end.
        /// </summary>
        AdsidLookup,
        DDCDnsLookup,
        CheckIcaListener,
        CheckDns,
        PrintSpoolerTest,
        PrintManagerTest,
        RdsConnectionSettingTest,
        COMRegistrationTest,
        EnumerateRduGroup,
        VerifyVdaMsisInstalled,
        PingBrokerTest,
        PingVdaTest,
    }
}
