using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Obrotro.MetaInstaller;
using Obrotro.Tests.Part081;
using Xunit;

namespace Obrotro.Tests.Part008
{
    /// <summary>
    /// The VDA setup program (RalveVanVdaSetup.exe) started as a user starts it, from the folder "setup" of the test
    /// media (the engine takes the parent of its own folder as the media root), under Xvfb (the quiet help is
    /// turned from RTF into text by a Windows Forms control). Its temporary folder is the test's work folder, so
    /// /LOGPATH ../LOGS (a path that starts with "/" reads as a switch) is the work folder's LOGS.
    /// </summary>
    [Collection("VdaSetup")]
    public class VdaSetupProgramTests : VdaSetup.Test
    {
        private const string Install = "/QUIET /NOREBOOT /DISABLEOSCHECK /NO_MEDIAFOUNDATION_ACK /COMPONENTS VDA /EXCLUDE ComponentBrokerAgent /REMOTEPC";
        private static readonly string Setup = Path.Combine(VdaSetup.Media, "setup");
        private static readonly string LogFolder = Path.Combine(VdaSetup.Work, "LOGS", @"Obrotro\RalveVan Installer\");

        private static string Exe
        {
            get
            {
                if (!Directory.Exists(Setup))
                {
                    Directory.CreateDirectory(Setup);
                    foreach (var file in Directory.GetFiles(Path.Combine(VdaSetup.Bin, "../../../../../008_ObrotroMetaInstallerVda/bin/Debug/net48")))
                    {
                        File.Copy(file, Path.Combine(Setup, Path.GetFileName(file)));
                    }
                }

                return "\"" + Path.Combine(Setup, "RalveVanVdaSetup.exe") + "\" ";
            }
        }

        private static int Run(string args, out string output)
        {
            var start = new ProcessStartInfo("xvfb-run", "-a mono " + Exe + args + " /LOGPATH ../LOGS")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["TMPDIR"] = VdaSetup.Work;
            using (var setup = Process.Start(start))
            {
                output = setup.StandardOutput.ReadToEnd();
                setup.WaitForExit();
                return setup.ExitCode;
            }
        }

        [Fact]
        public void QuietInstall_InstallsTheVdaWithItsSwitches_AndRemoveAllRemovesIt()
        {
            string output;
            try
            {
                Assert.Equal(0, Run(Install + " /CONTROLLERS ddc1.example.test;ddc2.example.test /PORTNUMBER 8080 /ENABLE_HDX_PORTS", out output));
                Assert.Contains("Main_Return_Success", output);
                Assert.NotNull(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
                Assert.Equal(0, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\MetaInstall", "ExitCode", null));
                string log = File.ReadAllText(Path.Combine(LogFolder, "RalveVan Installation.log"));
                Assert.Contains("ControllerNames = DDC1.EXAMPLE.TEST DDC2.EXAMPLE.TEST", log);
                Assert.Contains("WcfPort = 8080", log);
                Assert.Contains("Groups scheduled for action: 'ComponentGroupXds'", log);
            }
            catch
            {
                Run("/QUIET /NOREBOOT /DISABLEOSCHECK /REMOVEALL", out output);
                throw;
            }

            Assert.Equal(0, Run("/QUIET /NOREBOOT /DISABLEOSCHECK /REMOVEALL", out output));
            Assert.Null(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
        }

        [Theory]
        [InlineData("/CONTROLLERS ddc1 /SITE_GUID {00000000-0000-0000-0000-000000000001}", "MetaInstallerException' was thrown.")]
        [InlineData("/PORTNUMBER 70000", "CmdLineInvalidPort")]
        [InlineData("/NOWINRM /PORTNUMBER 70000", "CmdLineInvalidPort")] // NOWINRM is read, so the port is the error
        public void BadSwitch_PrintsTheErrorWithTheHelp_AndExitsWithTheBadCommandLineCode(string badSwitch, string error)
        {
            Assert.Equal(6, Run(Install + " " + badSwitch, out string output));
            Assert.Contains(error + "\n\n\nHelpText", output);
            Assert.Contains("Main_Return_BadCommandLine", output);
            Assert.Null(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
        }

        [Fact]
        public void TheLogOfTheQuietInstall_ReadsWithoutErrorsInTheLogAnalyzer()
        {
            string output;
            try
            {
                Assert.Equal(0, Run(Install, out output));

                // The analyzer's meta-installer route reads "<folder>\RalveVan Installation.log" (one file name here).
                string folder = Path.Combine(VdaSetup.Work, "mla");
                Directory.CreateDirectory(Path.Combine(folder, "logs"));
                File.Copy(Path.Combine(LogFolder, "RalveVan Installation.log"), Path.Combine(folder, @"logs\RalveVan Installation.log"));
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(VdaSetup.Bin, "MSILogAnalyzer.exe") + "\" -metainstallerlogfolder logs -upload no")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = folder
                };
                using (var analyzer = Process.Start(start))
                {
                    Assert.Contains("No Errors Detected", analyzer.StandardOutput.ReadToEnd());
                }
            }
            finally
            {
                Run("/QUIET /NOREBOOT /DISABLEOSCHECK /REMOVEALL", out output);
            }
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);

        [DllImport("libX11.so.6")]
        private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        private delegate int XErrorHandler(IntPtr display, IntPtr error);

        // A window that closes between the listing and the name query is an X error, which by default ends the process.
        private static readonly XErrorHandler IgnoreErrors = (display, error) => 0;

        [DllImport("libX11.so.6")]
        private static extern IntPtr XSetErrorHandler(XErrorHandler handler);

        [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")]
        private static extern IntPtr XRestoreErrorHandler(IntPtr handler);

        /// <summary>The names of the top-level windows on the display.</summary>
        private static string[] WindowNames(string display)
        {
            IntPtr x = XOpenDisplay(display);
            IntPtr previous = XSetErrorHandler(IgnoreErrors);
            try
            {
                XQueryTree(x, XDefaultRootWindow(x), out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
                return Enumerable.Range(0, count)
                    .Select(i => XFetchName(x, Marshal.ReadIntPtr(children, i * IntPtr.Size), out IntPtr name) != 0 ? Marshal.PtrToStringAnsi(name) : null)
                    .ToArray();
            }
            finally
            {
                XCloseDisplay(x);
                XRestoreErrorHandler(previous);
            }
        }

        [Fact]
        public void Help_ShowsTheHelpDialog()
        {
            // An Xvfb of this test (it picks a free display and prints its number once it answers); the dialog is
            // looked for among its windows, then the setup program is ended.
            using (var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -noreset") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                try
                {
                    string display = ":" + xvfb.StandardOutput.ReadLine();
                    var start = new ProcessStartInfo("mono", Exe + "/DISABLEOSCHECK /HELP") { UseShellExecute = false, RedirectStandardOutput = true };
                    start.EnvironmentVariables["DISPLAY"] = display;
                    start.EnvironmentVariables["TMPDIR"] = VdaSetup.Work;
                    using (var setup = Process.Start(start))
                    {
                        bool shown = SpinWait.SpinUntil(() => WindowNames(display).Contains("ShowHelp"), 30000);
                        bool waiting = !setup.HasExited;
                        if (waiting)
                        {
                            setup.Kill();
                        }

                        Assert.True(shown && waiting);
                    }
                }
                finally
                {
                    // Ended with SIGTERM, so that it removes its socket and lock file.
                    Process.Start("kill", xvfb.Id.ToString()).WaitForExit();
                }
            }
        }
    }
}
