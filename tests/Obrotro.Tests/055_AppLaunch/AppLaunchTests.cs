using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Obrotro.Tests.Part055
{
    // AppLaunch.exe runs as its own process: the activation manager (stubs/ole32) is reached through Mono's
    // CoCreateInstance, found on LD_LIBRARY_PATH, and the seamless window (stubs/user32) keeps its record in a file.
    public class AppLaunchTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "applaunch055_" + Guid.NewGuid().ToString("N"));
        private readonly Process[] session = new Process[2];

        public AppLaunchTests()
        {
            // The published-app launcher that starts AppLaunch, and the session's shell, which it looks for.
            Directory.CreateDirectory(dir);
            string[] names = { "UWALauncher", "explorer" };
            for (int i = 0; i < 2; i++)
            {
                File.Copy("/bin/sleep", Path.Combine(dir, names[i]));
                Process.Start("chmod", "+x " + Path.Combine(dir, names[i])).WaitForExit();
                session[i] = Process.Start(Path.Combine(dir, names[i]), "60");
            }
        }

        public void Dispose()
        {
            foreach (var p in session)
                p.Kill();
            Directory.Delete(dir, true);
        }

        private string Record(string name) => File.Exists(Path.Combine(dir, name)) ? File.ReadAllText(Path.Combine(dir, name)) : "";

        private int Launch(params string[] args)
        {
            for (int attempt = 0; ; attempt++)
            {
                var start = new ProcessStartInfo("mono", Path.Combine(Bin, "AppLaunch.exe") + " " + string.Join(" ", args))
                { UseShellExecute = false, RedirectStandardError = true };
                start.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
                start.EnvironmentVariables["WINDOWSAPPS"] = Path.Combine(Bin, "072_UWACacheService", "WindowsApps");
                start.EnvironmentVariables["SEAMLESS_HOST_LOG"] = Path.Combine(dir, "seamless.log");
                start.EnvironmentVariables["ACTIVATION_LOG"] = Path.Combine(dir, "activation.log");
                using (var p = Process.Start(start))
                {
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // Under Mono, reading the name of a process that ends during the listing throws: run again.
                    if (p.ExitCode == 0 || attempt == 3 || !err.Contains("has exited"))
                        return p.ExitCode;
                }
            }
        }

        [Fact]
        public void AnInstalledAppIsSentToTheSeamlessWindowAndActivated()
        {
            Assert.Equal(0, Launch("'Fabrikam.Notes_m4vb1t0q3k2s8!App'"));
            Assert.Equal("activate Fabrikam.Notes_m4vb1t0q3k2s8!App\n", Record("activation.log"));
            // Before the activation and after it, with the process id.
            string sent = "WM_COPYDATA 0x1000b pid 0 len 33 Fabrikam.Notes_m4vb1t0q3k2s8!App\n";
            Assert.Equal(sent + sent, Record("seamless.log"));
        }

        // An app whose package is not installed, and one that the installed package's manifest does not declare.
        [Theory]
        [InlineData("Fabrikam.Other_m4vb1t0q3k2s8!App")]
        [InlineData("Fabrikam.Notes_m4vb1t0q3k2s8!NoSuchApp")]
        public void AnAppThatIsNotInstalledIsTriedFiveTimes(string app)
        {
            Assert.Equal(0, Launch("'" + app + "'"));
            Assert.Equal("", Record("activation.log"));
            Assert.Equal(5, Record("seamless.log").Split('\n').Length - 1);
        }

        [Theory]
        [InlineData("Fabrikam.Notes_m4vb1t0q3k2s8")]
        [InlineData("'a!b' 'c!d'")]
        public void AnythingButOneAppUserModelIdIsRefused(string args)
        {
            Assert.Equal(0, Launch(args));
            Assert.Equal("", Record("seamless.log") + Record("activation.log"));
        }
    }
}
