/*
 * Checks that AgentParametersAccessors reads a trace switch from the policy values that
 * PolicyValues writes for the session, and that a switch never written reads as false. The
 * Registry collection keeps it from running alongside other tests that use the same store.
 */
namespace Obrotro.Tests.Part037
{
    using Obrotro.Ica;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class AgentParametersAccessorsTests
    {
        [Fact]
        public void ReadsTraceSwitchesByPropertyName()
        {
            // The value is written under the user policy root, which is what the empty subkey name
            // selects here, and the using removes it at the end of the block.
            using (new PolicyValues().Set(PolicyValues.User(""), "TraceLoadBalancing", 1))
            {
                var settings = new AgentParametersAccessors(PolicyValues.Session);
                Assert.True(settings.TraceLoadBalancing);
                Assert.False(settings.TraceNotifications);
            }
        }
    }
}
