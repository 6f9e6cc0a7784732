/*
 * PrintingAccessors reads the PrintingPolicies key: the UPClientOutputBandwidthLimit value comes
 * back through a property with a different name, the enum stored as an int returns as the enum,
 * and UpsCgpPort, never written, comes back as the string "7229".
 */
namespace Obrotro.Tests.Part041
{
    using Obrotro.GroupPolicy.GpfxObjects;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class PrintingAccessorsTests
    {
        [Fact]
        public void ReadsPrintingPolicies()
        {
            using (new PolicyValues()
                .Set(PolicyValues.User("PrintingPolicies"), "UPClientOutputBandwidthLimit", 512)
                .Set(PolicyValues.User("PrintingPolicies"), "AutoCreateClientPrinters", (int)AutoCreateClientPrintersEnum.DefaultOnly))
            {
                var settings = new PrintingAccessors(PolicyValues.Session);
                // The value named UPClientOutputBandwidthLimit is the one surfaced as
                // UpsPrintStreamInputBandwidthLimit.
                Assert.Equal(512, settings.UpsPrintStreamInputBandwidthLimit);
                Assert.Equal(AutoCreateClientPrintersEnum.DefaultOnly, settings.AutoCreateClientPrinters);
                Assert.Equal("7229", settings.UpsCgpPort);
            }
        }
    }
}
