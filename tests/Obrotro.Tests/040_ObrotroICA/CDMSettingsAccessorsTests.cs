/*
 * CDMSettingsAccessors reads RequestTimeout and DisableAsyncWrite from the CDMSettings policy key;
 * MaxNetCmds, which is never written, comes back as 16.
 */
namespace Obrotro.Tests.Part040
{
    using Obrotro.ICA;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class CDMSettingsAccessorsTests
    {
        [Fact]
        public void ReadsCdmSettings()
        {
            // Set returns the PolicyValues, so calls chain, and the using removes every value
            // written here at the end of the block.
            using (new PolicyValues()
                .Set(PolicyValues.User("CDMSettings"), "RequestTimeout", 90)
                .Set(PolicyValues.User("CDMSettings"), "DisableAsyncWrite", 1))
            {
                var settings = new CDMSettingsAccessors(PolicyValues.Session);
                Assert.Equal(90, settings.RequestTimeout);
                Assert.True(settings.DisableAsyncWrite);
                Assert.Equal(16, settings.MaxNetCmds);
            }
        }
    }
}
