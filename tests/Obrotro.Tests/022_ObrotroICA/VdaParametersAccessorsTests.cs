/*
 * Reads VDA agent state through VdaParametersAccessors: values under the agent's PvdStatus and
 * State keys, and how each CacheSetting decides whether a value is read when the accessor is
 * built, on first use, or on every use.
 */
namespace Obrotro.Tests.Part022
{
    using Obrotro.GroupPolicy.Accessors;
    using Obrotro.ICA;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class VdaParametersAccessorsTests
    {
        private const string Pvd = @"SOFTWARE\Obrotro\VirtualDesktopAgent\PvdStatus";

        [Fact]
        public void ReadsAgentStateUnderBasePath()
        {
            using (new PolicyValues()
                .Set(Pvd, "Status", (int)PvdStatus.Failed)
                .Set(@"SOFTWARE\Obrotro\VirtualDesktopAgent\State", "DesktopTags", new[] { "gold", "lab" }))
            {
                var settings = new VdaParametersAccessors(PolicyValues.Session);
                Assert.Equal(PvdStatus.Failed, settings.PvdStatus);
                Assert.Equal(new[] { "gold", "lab" }, settings.DesktopTags);
                // No error text is set, so it reads as an empty string rather than null.
                Assert.Equal("", settings.PvdErrorText);
            }
        }

        [Fact]
        public void CachingDecidesWhenValuesAreRead()
        {
            using (var values = new PolicyValues().Set(Pvd, "PercentDone", 10))
            {
                // Force reads the value when the accessor is built, so it keeps 10.
                var preloaded = new VdaParametersAccessors(LockSetting.Registry, CacheSetting.Force);
                // Cache reads on first use, which is after the value becomes 20, and keeps that
                // value afterwards.
                var lazy = new VdaParametersAccessors(LockSetting.Registry, CacheSetting.Cache);
                // DISABLED reads the registry on every use, so it sees the final 30.
                var uncached = new VdaParametersAccessors(LockSetting.Registry, CacheSetting.DISABLED);
                values.Set(Pvd, "PercentDone", 20);
                Assert.Equal(20, lazy.PvdPercentDone);
                values.Set(Pvd, "PercentDone", 30);
                Assert.Equal(10, preloaded.PvdPercentDone);
                Assert.Equal(20, lazy.PvdPercentDone);
                Assert.Equal(30, uncached.PvdPercentDone);
            }
        }
    }
}
