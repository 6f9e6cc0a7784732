/*
 * Checks that VirtualDesktopAgentAccessors, built over PolicyValues.Session, reads a user-scope
 * condition value and the machine policy's controller list, with both values set in one
 * PolicyValues scope that the using block disposes.
 */
namespace Obrotro.Tests.Part007
{
    using Obrotro.RalveVan;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class VirtualDesktopAgentAccessorsTests
    {
        [Fact]
        public void ReadsSessionThenMachinePolicy()
        {
            using (new PolicyValues()
                .Set(PolicyValues.User(@"VirtualDesktopAgent\Conditions"), "CPU_ThresholdPercent", 80)
                .Set(@"Software\Policies\Obrotro\VirtualDesktopAgent", "ListOfDDCs", "ddc1.example ddc2.example"))
            {
                var settings = new VirtualDesktopAgentAccessors(PolicyValues.Session);
                Assert.Equal(80, settings.CPUUsageMonitoring_Threshold);
                Assert.Equal("ddc1.example ddc2.example", settings.Controllers);
                // No registration port is set in either place, so the accessor returns 80.
                Assert.Equal(80, settings.ControllerRegistrationPort);
            }
        }
    }
}
