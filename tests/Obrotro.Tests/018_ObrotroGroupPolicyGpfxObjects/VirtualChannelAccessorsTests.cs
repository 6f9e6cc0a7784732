/*
 * Sets a DWORD and a multi-string under the user-scope VCPolicies key, then reads both through
 * VirtualChannelAccessors, along with one setting left unset.
 */
namespace Obrotro.Tests.Part018
{
    using Obrotro.GroupPolicy.GpfxObjects;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class VirtualChannelAccessorsTests
    {
        [Fact]
        public void ReadsVirtualChannelPolicies()
        {
            using (new PolicyValues()
                .Set(PolicyValues.User("VCPolicies"), "AllowUSBRedir", 1)
                .Set(PolicyValues.User("VCPolicies"), "VirtualChannelWhiteList", new[] { "CTXCAM,C:\\cam.exe", "CTXTW,C:\\tw.exe" }))
            {
                var settings = new VirtualChannelAccessors(PolicyValues.Session);
                Assert.True(settings.AllowUSBSupport);
                // A multi-string value comes back as an array in the same order it was written.
                Assert.Equal(new[] { "CTXCAM,C:\\cam.exe", "CTXTW,C:\\tw.exe" }, settings.VirtualChannelWhiteList);
                // No policy value sets this one, so true is its default.
                Assert.True(settings.AllowPNPRedirection);
            }
        }
    }
}
