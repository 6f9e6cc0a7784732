namespace Obrotro.Tests.Part061
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;
    using Xunit;

    /// <summary>The Monitor service exe: FMA's command line and service runner over the Monitor's service class.</summary>
    public class MonitorServiceTests
    {
        private static readonly string Folder = Path.Combine(RepositoryRoot(), "061_ObrotroMonitorLogic", "Service", "bin", "Debug", "net48");
        private static readonly string Exe = Path.Combine(Folder, "Obrotro.Monitor.Service.exe");

        [Fact]
        public void CommandLine_ShowsTheSettings_AndRefusesAnUnknownSwitch()
        {
            Assert.Equal(0, Run("mono", "\"" + Exe + "\" /Show", out string shown));
            Assert.Contains("SDKPort 80", shown);

            Assert.Equal(1, Run("mono", "\"" + Exe + "\" /Bogus", out string refused));
            Assert.Contains("Unknown option: /Bogus", refused);
        }

        /// <summary>Under mono-service the runner opens its WCF host, initializes the Monitor and stops on a stop request.</summary>
        [Fact]
        public void Service_OpensItsWcfHost_AndStops()
        {
            string work = Path.Combine(Path.GetTempPath(), "monitor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string lockFile = Path.Combine(work, "service.lock");
            var start = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:\"" + Folder + "\" -m:" + Path.GetFileName(work) + " \"" + Exe + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + work;
            Process.Start(start).WaitForExit();

            Func<string> events = () => Directory.Exists(Path.Combine(work, "Application"))
                ? string.Join("\n", Directory.GetFiles(Path.Combine(work, "Application"), "*.log").Select(File.ReadAllText)) : string.Empty;
            Assert.True(Poll(() => events().Contains("InstanceID: 1000")), "the service did not start: " + events()); // ServiceStarted
            Assert.True(events().Contains("InstanceID: 2000"), events()); // MonitorInitialized
            Assert.True(Connects(8741), "the SDK endpoint is not open");

            // OnStart returns within a second of the start (it polls once a second); mono-service honours a stop only after it.
            Thread.Sleep(3000);
            int pid = int.Parse(File.ReadAllText(lockFile).Trim());
            Run("kill", "-TERM " + pid, out _);
            Assert.True(Poll(() => !Process.GetProcesses().Any(p => p.Id == pid)), "the service did not stop");
            Assert.True(events().Contains("InstanceID: 1001"), events()); // ServiceStopped
            Assert.False(Connects(8741));
            Directory.Delete(work, true);
        }

        private static bool Connects(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static bool Poll(Func<bool> condition)
        {
            for (int i = 0; i < 60 && !condition(); i++)
            {
                Thread.Sleep(500);
            }

            return condition();
        }

        private static int Run(string program, string arguments, out string output)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string RepositoryRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Obrotro.sln")))
            {
                folder = folder.Parent;
            }

            return folder.FullName;
        }
    }
}
