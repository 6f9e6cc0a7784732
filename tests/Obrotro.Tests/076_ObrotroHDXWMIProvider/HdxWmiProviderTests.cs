/*
 * Queries each class of the HDX provider host with a WQL select and checks the single row it
 * prints. Before the query, the test writes machine policy, a per-user policy for the test
 * session, and a CtxSessions entry that lists that session.
 */
namespace Obrotro.Tests.Part076
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Obrotro.HDX.WMI.Provider.Host;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class HdxWmiProviderTests
    {
        /// <summary>
        /// The host serves each class of root\obrotro\hdx from the policy in the registry: machine policy for
        /// the current session, the session's own user policy for a session the ICA stack lists; the driver
        /// pieces this machine lacks leave the channel not present, with LastError set.
        /// </summary>
        [Theory]
        [InlineData("Obrotro_Client", "", "Policy_AutoConnectClientComPorts=True")]
        [InlineData("Obrotro_VirtualChannel_Thinwire", "", "Policy_FramesPerSecond=17")]
        [InlineData("Obrotro_VirtualChannel_Thinwire_Enum", " where sessionid=N", "Policy_FramesPerSecond=23")]
        [InlineData("Obrotro_VirtualChannel_Flash", "", "Policy_LatencyThreshold=41")]
        [InlineData("Obrotro_VirtualChannel_Flash_Enum", " where sessionid=N", "Policy_LatencyThreshold=41")]
        [InlineData("Obrotro_VirtualChannel_Framehawk", "", "Policy_Priority=3")]
        [InlineData("Obrotro_VirtualChannel_Framehawk_Enum", " where sessionid=N", "Policy_Priority=3")]
        [InlineData("Obrotro_VirtualChannel_CDM_Enum", " where sessionid=N", "Policy_AllowDriveRedir=False")]
        [InlineData("Obrotro_BranchRepeater", "", "Settings_WanScalerPresent=True")]
        public void ServesThePolicyOfEachClass(string wmiClass, string where, string expected)
        {
            // session is the test's policy session; current is the session this process runs in,
            // which the non-enumeration classes report.
            int session = PolicyValues.Session;
            int current = Process.GetCurrentProcess().SessionId;
            using (new PolicyValues().Keep(PolicyValues.FirewallService)
                .Set(@"Software\Obrotro\Ica\Session\CtxSessions", "{" + Guid.NewGuid() + "}", session.ToString())
                .Set(@"Software\Obrotro\Ica\Session\" + current + @"\Connection", "WanScalersPresent", 1)
                .Set(@"Software\Policies\Obrotro\GraphicsPolicies", "FramesPerSecond", 17)
                .Set(PolicyValues.User("GraphicsPolicies"), "FramesPerSecond", 23)
                .Set(@"Software\Policies\Obrotro\MultimediaPolicies", "HDXFlashLatencyThreshold", 41)
                .Set(@"Software\Policies\Obrotro\WDSettings", "VirtualChannelPriority", new[] { "CTXLFP,3" })
                .Set(@"Software\Policies\Obrotro\VCPolicies", "AllowDriveRedir", 0)
                .Set(@"Software\Policies\Obrotro\IO", "AutoConnectClientComPorts", 1))
            {
                var output = new StringWriter();
                // Every N in the where clause becomes the session number, e.g. session 5 gives "
                // where sessionid=5"; the lowercase sessionid contains no N.
                Program.Run(new StringReader("select * from " + wmiClass + where.Replace("N", session.ToString())), output);

                string row = output.ToString().Trim();
                Assert.Single(row.Split('\n'));
                // Padding both sides with spaces matches whole fields, so Policy_Priority=3 cannot
                // match Policy_Priority=30.
                Assert.Contains(" " + expected + " ", " " + row + " ");
                // Enumeration rows carry the queried session; other rows carry the current one.
                Assert.Contains("SessionID=" + (where.Length > 0 ? session : current) + " ", row + " ");
                // Only channel rows have IsPresent; where a row has it, the channel must be absent
                // and LastError must not be empty before the next field.
                if (row.Contains("IsPresent="))
                {
                    Assert.Contains("IsPresent=False", row);
                    Assert.DoesNotContain("LastError= ", row);
                }
            }
        }
    }
}
