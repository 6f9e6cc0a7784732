namespace Obrotro.Tests.Part068
{
    using System.Collections.Generic;
    using Obrotro.InterService.BrokerApi;
    using Obrotro.InterService.Ccs;
    using Obrotro.Tests.Part044;
    using Xunit;

    /// <summary>The Monitor's Broker and feature-check clients, reaching the stand-ins through the Inter-Service Manager.</summary>
    [Collection("Controller")]
    public class InterServiceClientsTests
    {
        private readonly ConfigurationServiceFixture fixture;

        public InterServiceClientsTests(ConfigurationServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void BrokerClientGetsTheVisibleObjectsOfTheFilter()
        {
            using (var ism = this.fixture.NewIsm())
            {
                var broker = new BrokerAdminQueryClient(ism);
                var arguments = new Dictionary<string, object> { { "Filter", "BrowserName -eq 'VDA1' -or BrowserName -eq 'VDA3' -and Uid -gt 1" }, { "SortBy", "Uid" } };

                var machines = broker.GetVisibleObjects("GetMachine", arguments, new[] { "MachineName", "Uid" }, 0, 100, true, null);

                Assert.Equal(1, machines.TotalAvailableResultCount);
                Assert.Equal(new Dictionary<string, object> { { "Uid", "3" }, { "MachineName", @"CORP\VDA3" } }, machines.Objects[0]);
                Assert.Single(broker.GetVisibleObjectIds(new[] { "S-1-5-21-9-9-9-513" }).DesktopGroups);
                Assert.Equal(2, broker.GetVisibleObjectIds(new[] { "S-1-5-21-1-2-3-513" }).DesktopGroups.Length);
            }
        }

        [Fact]
        public void FeatureChecksAnswerFromTheConfigurationService()
        {
            using (var ism = this.fixture.NewIsm())
            {
                var featureChecks = new FeatureChecksApiClient(ism);

                Assert.True(featureChecks.IsFeatureEnabled("MonitorHistory"));
                Assert.False(featureChecks.IsFeatureEnabled("MonitorPrediction"));
                Assert.Equal("XDT", featureChecks.GetLicenseInfo(out string edition, out _, out _, out string model, out _, out int port));
                Assert.Equal(new object[] { "STD", "Concurrent", 27000 }, new object[] { edition, model, port });
            }
        }
    }
}
