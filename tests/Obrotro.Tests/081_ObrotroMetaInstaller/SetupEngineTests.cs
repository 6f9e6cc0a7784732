/*
 * These tests cover the meta installer. They parse a command line into the static
 * InstallationEnvironment preferences, run quiet installs and uninstalls through VdaSetup.Run and
 * check installed products by their upgrade codes, and install with packages taken off the media.
 * They also check that the MSI log reads cleanly in the log analyzer, build the test report XML,
 * and set the remote desktop deny flag. SetupEngineTests share the VdaSetup fixture and derive
 * from VdaSetup.Test, which puts the touched keys back after each test. Every install path ends in
 * an uninstall so the next test starts from a machine without the products.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;
using Obrotro.MetaInstaller;
using Obrotro.Tests.Accessors;
using Xunit;

namespace Obrotro.Tests.Part081
{
    [Collection("VdaSetup")]
    public class SetupEngineTests : VdaSetup.Test
    {
        [Fact]
        public void CommandLine_QuietNoRebootRemoveAll_SetsTheRunsPreferences()
        {
            // Parse writes into this static object, so a fresh one keeps other tests' preferences
            // from showing up in the asserts.
            InstallationEnvironment.UserPrefs = new UserPreferences();

            // A value that starts with "/" reads as a switch, so the log folder is given relative; values come back upper case.
            new ArgumentParser(new[] { "/quiet", "/NOREBOOT", "/LOGPATH", "logs", "/REMOVEALL" }).Parse(null);

            Assert.Equal(InstallUIMode.Quiet, InstallationEnvironment.UserPrefs.UIMode);
            Assert.True(InstallationEnvironment.UserPrefs.NoReboot);
            Assert.Equal("LOGS", InstallationEnvironment.UserPrefs.LogPath);
            // With /REMOVEALL the underlying mode is Uninstall and the run's mode is Remove.
            Assert.Equal(InstallMode.Uninstall, InstallationEnvironment.UnderlyingInstallMode);
            Assert.Equal(InstallMode.Remove, InstallationEnvironment.InstallationMode);
        }

        [Fact]
        public void QuietInstall_InstallsTheVdaMsis_AndRemoveAllRemovesThem()
        {
            // On a failed check the catch uninstalls and rethrows; on success the uninstall itself
            // is tested below.
            try
            {
                Assert.Equal(InstallResult.Success, VdaSetup.Run(InstallMode.Install));
                Assert.NotNull(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
                // VdaSetup.Run excludes the broker agent, so no product carries its upgrade code.
                Assert.Null(Msi.EnumRelatedProducts(VdaSetup.BrokerAgentUpgradeCode, 0));
                Assert.Contains("Installation completed successfully", File.ReadAllText(VdaSetup.LogFile));
            }
            catch
            {
                VdaSetup.Run(InstallMode.Uninstall);
                throw;
            }

            Assert.Equal(InstallResult.Success, VdaSetup.Run(InstallMode.Uninstall));
            Assert.Null(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
        }

        [Fact]
        public void QuietInstall_WithAnMsiMissingFromTheMedia_InstallsNothing()
        {
            // Both the x86 and x64 packages are moved away so neither can be found; the finally
            // uninstalls whatever went in and moves them back for the later tests.
            string msi = Path.Combine(VdaSetup.Media, @"Virtual Desktop Components\WS\IcaWS_x86.msi");
            string msi64 = msi.Replace("_x86", "_x64");
            File.Move(msi, msi + ".away");
            File.Move(msi64, msi64 + ".away");
            try
            {
                Assert.Equal(InstallResult.Failed, VdaSetup.Run(InstallMode.Install));
                // A failed run leaves no IcaWs product behind.
                Assert.Null(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
            }
            finally
            {
                VdaSetup.Run(InstallMode.Uninstall);
                File.Move(msi + ".away", msi);
                File.Move(msi64 + ".away", msi64);
            }
        }
    
        [Fact]
        public void TheMsiLogOfTheInstall_ReadsWithoutErrorsInTheLogAnalyzer()
        {
            try
            {
                Assert.Equal(InstallResult.Success, VdaSetup.Run(InstallMode.Install));

                // The analyzer lower-cases the path it is given, so the log is read from a lower-case copy. The folder
                // also keeps the logs of the other tests' installs (some with the package missing) and of the uninstalls.
                string log = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(VdaSetup.LogFile), @"MSI Log Files\"), @"Virtual Desktop Components\WS\IcaWS_*")
                    .Where(file => !file.Contains("_uninstall")).OrderBy(File.GetLastWriteTimeUtc).Last();
                // The copy keeps the analyzer away from the original log's mixed-case path.
                string copy = Path.Combine(VdaSetup.Work, "icaws.log");
                File.Copy(log, copy);
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(VdaSetup.Bin, "MSILogAnalyzer.exe") + "\" -msilogfile \"" + copy + "\" -upload no")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                start.EnvironmentVariables["TMPDIR"] = VdaSetup.Work; // where it writes its own log
                using (var analyzer = Process.Start(start))
                {
                    Assert.Contains("No Errors Detected", analyzer.StandardOutput.ReadToEnd());
                }
            }
            finally
            {
                // The uninstall runs even when an assertion fails, so later tests find nothing
                // installed.
                VdaSetup.Run(InstallMode.Uninstall);
            }
        }
    }

    public class SiteTestReportTests
    {
        [Fact]
        public void ReportXml_ShowsATestThatWasNotRun()
        {
            // One definition with a single NotRun result, the case the report has to show.
            var results = new Dictionary<TestDefinition, List<TestResult>>
            {
                { new TestDefinition { TestId = "Test_A", Description = "A" }, new List<TestResult> { new TestResult { TestId = "Test_A", ResultStatus = TestResultStatus.NotRun } } }
            };
            // CreateReportXml is private and static, so it is reached by reflection with the
            // results as its one argument.
            var doc = (XmlDocument)typeof(EnvTestHtmlReportHelper).GetMethod("CreateReportXml", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { results });

            // The ?. turns a missing Test element into null, which fails the Equal instead of
            // throwing.
            Assert.Equal("Test_A", ((XmlElement)doc.SelectSingleNode("/TestResultData/Test"))?.GetAttribute("shortName"));
        }
    }

    [Collection("Registry")]
    public class RemoteDesktopTests
    {
        private const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        private const string DenyFlag = "fDenyTSConnections"; // the value that RdpComponents reads

        [Fact]
        public void ConfigureRemoteDesktop_EnableClearsTheDenyFlag_AndTheStateReadsItBack()
        {
            // The using block covers both toggles, so the Terminal Server key is put back
            // afterwards.
            using (new PolicyValues().Keep(TerminalServerKey))
            {
                // The key must exist before ConfigureRemoteDesktop writes into it; the handle from
                // CreateSubKey is not needed and is closed at once.
                Registry.LocalMachine.CreateSubKey(TerminalServerKey).Dispose();

                ConfigUtilities.ConfigureRemoteDesktop(true);
                Assert.Equal(0, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + TerminalServerKey, DenyFlag, null));
                Assert.True(ConfigUtilities.IsRemoteDesktopEnabled);

                // Disabling sets the deny flag to 1, which IsRemoteDesktopEnabled then reads as
                // false.
                ConfigUtilities.ConfigureRemoteDesktop(false);
                Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + TerminalServerKey, DenyFlag, null));
                Assert.False(ConfigUtilities.IsRemoteDesktopEnabled);
            }
        }
    }
}
