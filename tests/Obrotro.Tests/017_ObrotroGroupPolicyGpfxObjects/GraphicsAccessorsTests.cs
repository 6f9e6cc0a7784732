/*
 * Sets three user-scope policy values, reads them through GraphicsAccessors over the policy
 * session, and checks both those values and the defaults of two settings that were never set.
 */
namespace Obrotro.Tests.Part017
{
    using Obrotro.GroupPolicy.GpfxObjects;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class GraphicsAccessorsTests
    {
        [Fact]
        public void ReadsGraphicsPolicies()
        {
            using (new PolicyValues()
                .Set(PolicyValues.User("GraphicsPolicies"), "VideoCodec", 3)
                .Set(PolicyValues.User("GraphicsPolicies"), "EnableHeavyweightCompression", 1)
                .Set(PolicyValues.User("FramehawkPolicies"), "FramehawkDisplayChannelPortRange", "4000,4100"))
            {
                var settings = new GraphicsAccessors(PolicyValues.Session);
                // The stored integer 3 is read back as the ActivelyChangingRegions member.
                Assert.Equal(EnumVideoCodecUsage.ActivelyChangingRegions, settings.UseVideoCodecForCompression);
                Assert.True(settings.EnableHeavyweightCompression);
                Assert.Equal("4000,4100", settings.FramehawkDisplayChannelPortRange);
                // VisualQuality and WatermarkIncludeLogonUsername have no value set above, so
                // these two lines check their defaults.
                Assert.Equal(EnumVisualQuality.Medium, settings.VisualQuality);
                Assert.True(settings.WatermarkIncludeLogonUsername);
            }
        }
    }
}
