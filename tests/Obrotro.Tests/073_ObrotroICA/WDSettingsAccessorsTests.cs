/*
 * Checks that WDSettingsAccessors reads ReducerDLL from the user's WDSettings policy and WDName
 * from the session's WDSettings key.
 */
namespace Obrotro.Tests.Part073
{
    using System.Linq;
    using Obrotro.ICA;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class WDSettingsAccessorsTests
    {
        [Fact]
        public void ReadsWdSettings()
        {
            using (new PolicyValues()
                .Set(PolicyValues.User("WDSettings"), "ReducerDLL", "MyReduc")
                .Set(@"Software\Obrotro\Ica\Session\WDSettings", "WDName", "Test WD"))
            {
                var settings = new WDSettingsAccessors(PolicyValues.Session);
                Assert.Equal("MyReduc", settings.ReducerDLL);
                Assert.Equal("Test WD", settings.WDName);
                // VirtualChannelPriority is not set here, yet its list must hold the CTXCAM entry,
                // including the space before the comma.
                Assert.Contains("CTXCAM ,0", settings.VirtualChannelPriority.ToList());
            }
        }
    }
}
