/*
 * Checks the Monitor's Broker client and feature checks against the services reached through an
 * Inter-Service Manager from the shared fixture. SiteConfigured is the registration state handed
 * to FeatureCheck, and it always reports the site as configured.
 */
namespace Obrotro.Tests.Part068
{
    using System.Linq;
    using Obrotro.InterService.Ccs;
    using Obrotro.Monitor.InterService;
    using Obrotro.Tests.Part044;
    using Xunit;

    /// <summary>The Monitor service's registration state, as its logic reports it: the site is configured.</summary>
    internal sealed class SiteConfigured : IRegistrationStateCheck
    {
        public bool IsRegistrationStateSiteConfigured => true;
    }

    /// <summary>The Monitor's Broker client and feature checks, reaching the stand-ins through the Inter-Service Manager.</summary>
    [Collection("Controller")]
    public class InterServiceClientsTests
    {
        private readonly ConfigurationServiceFixture fixture;

        public InterServiceClientsTests(ConfigurationServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void BrokerClientGetsTheObjectsOfTheGivenIds()
        {
            var ism = this.fixture.NewIsm();
            // Init must succeed before the static GetBrokerObjects and GetVisibleObjectIds calls.
            Assert.True(BrokerClient.Init(ism));

            // Machines are matched by BrowserName against the given ids, and only MachineName is
            // requested; the results are expected in the order of the ids.
            var machines = BrokerClient.GetBrokerObjects("Machine", new[] { "VDA1", "VDA3" }, "BrowserName", new[] { "MachineName" }, true);

            Assert.Equal(new[] { @"CORP\VDA1", @"CORP\VDA3" }, machines.Select(m => (string)m["MachineName"]));
            Assert.Equal(2, BrokerClient.GetVisibleObjectIds(new[] { "S-1-5-21-1-2-3-513" }).DesktopGroups.Length);
        }

        [Fact]
        public void FeatureChecksAnswerFromTheConfigurationService()
        {
            using (var ism = this.fixture.NewIsm())
            {
                FeatureCheck.InitializeInterServiceManager(ism, new SiteConfigured());

                // Historical data is expected to be supported and resource data not.
                Assert.True(FeatureCheck.CheckCurrentSupport(FeatureCheck.HistoricalMonitorData));
                Assert.False(FeatureCheck.CheckCurrentSupport(FeatureCheck.ResourceMonitorData));
                // GetLicenseInfo returns XDT and gives the edition, STD, through its first out
                // parameter.
                Assert.Equal("XDT", new FeatureChecksApiClient(ism).GetLicenseInfo(out string edition, out _, out _, out _, out _, out _));
                Assert.Equal("STD", edition);
            }
        }
    }
}
