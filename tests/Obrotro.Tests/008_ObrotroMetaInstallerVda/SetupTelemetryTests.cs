using System.Diagnostics;
using System.IO;
using Obrotro.Tests.Part013;
using Obrotro.Tests.Part081;
using Xunit;

namespace Obrotro.Tests.Part008
{
    /// <summary>
    /// The telemetry of the VDA setup program as a user runs it from 008's output: when the run ends, the uploader
    /// beside the setup program posts its session to the test's collector.
    /// </summary>
    [Collection("VdaSetup")]
    public class SetupTelemetryTests : VdaSetup.Test
    {
        [Fact]
        public void QuietRemotePcRemovalWithABadSwitch_SendsTheSessionWithTheSwitchesOfTheRun()
        {
            string setup = Path.Combine(VdaSetup.Work, "telemetry", "setup");
            Directory.CreateDirectory(setup);
            foreach (var file in Directory.GetFiles(Path.Combine(VdaSetup.Bin, "../../../../../008_ObrotroMetaInstallerVda/bin/Debug/net48")))
            {
                File.Copy(file, Path.Combine(setup, Path.GetFileName(file)));
            }

            // The bad port stops the run before any package is touched, so the session has no package events.
            var start = new ProcessStartInfo("xvfb-run", "-a mono \"" + Path.Combine(setup, "RalveVanVdaSetup.exe") + "\" /QUIET /DISABLEOSCHECK /REMOTEPC /REMOVEALL /PORTNUMBER 70000") { UseShellExecute = false };
            start.EnvironmentVariables["TMPDIR"] = VdaSetup.Work;
            string posted = AnalyticsUploaderTests.Collect(setup, () => Process.Start(start).WaitForExit());

            Assert.Contains("\"res\":\"MissingCommandLineArgument\"", posted);
            Assert.Contains("\"mode\":\"Remove\"", posted);
            Assert.Contains("\"uiMode\":\"Quiet\"", posted);
            Assert.Contains("\"mImg\":false", posted);
        }
    }
}
