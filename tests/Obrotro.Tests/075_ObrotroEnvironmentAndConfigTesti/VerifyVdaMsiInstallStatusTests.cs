/*
 * Runs a quiet VDA install, then the VerifyVdaMsiInstallStatus tool, and checks its component
 * listing: an installed component with its version, absent ones as NotInstalled.
 */
using System.Diagnostics;
using System.IO;
using Obrotro.MetaInstaller;
using Obrotro.Tests.Part081;
using Xunit;

namespace Obrotro.Tests.Part075
{
    [Collection("VdaSetup")]
    public class VerifyVdaMsiInstallStatusTests : VdaSetup.Test
    {
        private static string Run()
        {
            // The tool runs under mono with its path quoted; standard output is redirected so the
            // listing can be read.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(VdaSetup.Bin, "VerifyVdaMsiInstallStatus.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // ReadToEnd returns only when the tool closes its output, so the whole listing is
                // read before the process is disposed.
                return process.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void AfterTheQuietInstall_ListsEachVdaComponentWithItsVersion()
        {
            try
            {
                Assert.Equal(InstallResult.Success, VdaSetup.Run(InstallMode.Install));
                string listing = Run();

                Assert.Contains("ComponentIcaWs 7.15.1000", listing);
                Assert.Contains("ComponentBrokerAgent NotInstalled", listing);
                Assert.Contains("ComponentIcaTs NotInstalled", listing);
            }
            finally
            {
                // Uninstalls even when the install or an assertion fails, so the install does not
                // outlast the test.
                VdaSetup.Run(InstallMode.Uninstall);
            }
        }
    }
}
