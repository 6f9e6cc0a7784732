namespace Obrotro.Tests.Part061
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using Obrotro.Monitor.Logic;
    using Obrotro.Tests.Part044;
    using Xunit;

    /// <summary>
    /// The Monitor service exe: FMA's command line and service runner over the Monitor's service class, run from a copy
    /// of its folder whose settings name the Configuration Service stand-in of the fixture (which registers the Broker
    /// and Delegated Admin stand-ins). The SDK endpoint is the one of the service's configuration.
    /// </summary>
    [Collection("Controller")]
    public class MonitorServiceTests
    {
        private const string Endpoint = "http://localhost:8741/Obrotro/Monitor/SDK";
        private const string Alice = "alice-7f3c2a"; // Monitor Administrator over All in delegated-admin.xml
        private const string Bob = "bob-91d4e0"; // Help Desk over Office
        private const string Connections = @"Software\Obrotro\XDservices\Monitor\DataStore\Connections";
        private static readonly string Folder = Path.Combine(RepositoryRoot(), "061_ObrotroMonitorLogic", "Service", "bin", "Debug", "net48");
        private readonly ConfigurationServiceFixture fixture;

        public MonitorServiceTests(ConfigurationServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void CommandLine_ShowsTheSdkPortOfTheEndpoint_AndRefusesAnUnknownSwitch()
        {
            string exe = Path.Combine(Folder, "Obrotro.Monitor.Service.exe");
            Assert.Equal(0, Run("mono", "\"" + exe + "\" /Show", null, out string shown));
            Assert.Contains("SDKPort 8741", shown);

            Assert.Equal(1, Run("mono", "\"" + exe + "\" /Bogus", null, out string refused));
            Assert.Contains("Unknown option: /Bogus", refused);
        }

        /// <summary>
        /// Under mono-service the runner opens its WCF host and initializes the Monitor: the five pipelines of its
        /// configuration and the workers start; a stop request ends them with the service.
        /// </summary>
        [Fact]
        public void Service_StartsItsPipelinesAndWorkers_AndStops()
        {
            using (var service = new ServiceRun(this.fixture))
            {
                service.Start();
                Assert.Contains("InstanceID: 2000", service.Events()); // MonitorInitialized
                Assert.True(Connects(8741), "the SDK endpoint is not open");
                Assert.Contains("Loaded a total of 5 pipelines.", service.Trace());
                Assert.Contains("Async name resolution worker started.", service.Trace());
                Assert.Contains("Starting the grooming service", service.Trace());
                service.Stop();
                Assert.Contains("InstanceID: 1001", service.Events()); // ServiceStopped
                Assert.Contains("Async name resolution worker stopped.", service.Trace());
                Assert.False(Connects(8741));
            }
        }

        /// <summary>
        /// The Delegated Admin stand-in decides from its file: its Monitor Administrator gets the code's answers (the
        /// site store unconfigured, the Monitor's settings, the database error of a read of the Monitor database); its
        /// Help Desk administrator may read but not configure; a caller with no token (no administrator) is refused.
        /// </summary>
        [Fact]
        public void AdministratorsOfTheFile_GetTheCodesAnswers_OthersAreRefused()
        {
            using (var service = new ServiceRun(this.fixture))
            {
                service.Start();

                var status = Call(Alice, c => Tuple.Create(c.GetServiceStatus(out ServiceStatus s, out _), s));
                Assert.True(status.Item1.IsSuccess, status.Item1.ReturnValue);
                Assert.Equal(ServiceStatus.Unconfigured, status.Item2);

                var settings = Call(Alice, c => Tuple.Create(c.GetConfigurationSettings(out var config), config));
                Assert.True(settings.Item1.IsSuccess, settings.Item1.ReturnValue);
                Assert.Equal(90, settings.Item2.GroomSessionsRetentionDays);

                Assert.Equal("NoAdminDatabase", Call(Alice, c => c.GetMonitorNotificationRule(out _, null, null, null, null, null)).ReturnValue);
                Assert.True(Call(Bob, c => c.GetConfigurationSettings(out _)).IsSuccess);
                Assert.Equal("UnauthorizedUser", Call(Bob, c => c.SetConfigurationSettings(new Dictionary<string, string> { { "GroomSessionsRetentionDays", "30" } }, null)).ReturnValue);
                Assert.Equal("UnauthorizedUser", Call(null, c => c.GetServiceStatus(out _, out _)).ReturnValue);
                Assert.Contains("InstanceID: 1030", service.Events()); // PermissionDeniedError
            }
        }

        /// <summary>
        /// SetDBConnection by an administrator: the Site store's connection string goes to the service's registry
        /// settings and the service tries that database (none answers here); the Monitor store's is kept in the site
        /// database, so without one it is refused with the code's database error.
        /// </summary>
        [Fact]
        public void SetDBConnection_StoresTheSiteConnection_AndTheMonitorStoreNeedsTheSiteDatabase()
        {
            const string connection = "Data Source=127.0.0.1,1;Initial Catalog=Monitor;Integrated Security=True;Connect Timeout=2";
            // The first key of the path that is not there yet is the one to remove afterwards.
            string created = Enumerable.Range(1, Connections.Split('\\').Length).Select(n => string.Join("\\", Connections.Split('\\').Take(n)))
                .FirstOrDefault(k => Registry.LocalMachine.OpenSubKey(k) == null);
            Registry.LocalMachine.CreateSubKey(Connections).Dispose(); // as the service's installer does
            try
            {
                using (var service = new ServiceRun(this.fixture))
                {
                    service.Start();

                    Assert.Equal("DatabaseOperationFailed", Call(Alice, c => c.SetDBConnection(connection, "Monitor", false, null, out _, out _)).ReturnValue);
                    var set = Call(Alice, c => Tuple.Create(c.SetDBConnection(connection, null, false, null, out ServiceStatus s, out _), s));
                    Assert.True(set.Item1.IsSuccess, set.Item1.ReturnValue);
                    Assert.NotEqual(ServiceStatus.Operational, set.Item2);
                    Assert.Equal("SiteDatabaseConnectionStringIsAlreadySet", Call(Alice, c => c.SetDBConnection(connection, null, false, null, out _, out _)).ReturnValue);
                }

                Assert.Equal(connection, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Connections, "ConnectionString", null));
            }
            finally
            {
                if (created != null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(created, false);
                }
                else
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(Connections, true))
                    {
                        key.DeleteValue("ConnectionString", false);
                    }
                }
            }
        }

        /// <summary>
        /// /Install rewrites the .config (keeping its sections) and ends at Mono's ServiceController; the service then
        /// starts with its SDK endpoint.
        /// </summary>
        [Fact]
        public void Install_ThenStart_KeepsTheEndpoint()
        {
            using (var service = new ServiceRun(this.fixture))
            {
                Assert.NotEqual(0, Run("mono", "\"" + service.Exe + "\" /Install", service.Work, out string installed));
                Assert.Contains("ServiceController", installed);
                Assert.Contains("8741", File.ReadAllText(service.Exe + ".config"));

                service.Start();
                Assert.True(Call(Alice, c => c.GetServiceStatus(out _, out _)).IsSuccess);
            }
        }

        private static T Call<T>(string token, Func<IMonitor, T> call)
        {
            var factory = new ChannelFactory<IMonitor>(new BasicHttpBinding(), Endpoint);
            try
            {
                var channel = factory.CreateChannel();
                using (new OperationContextScope((IContextChannel)channel))
                {
                    if (token != null)
                    {
                        OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("BearerToken", "http://obrotro.poshsdk.namespace/", token));
                    }

                    return call(channel);
                }
            }
            finally
            {
                factory.Abort();
            }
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

        private static int Run(string program, string arguments, string folder, out string output)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder ?? Environment.CurrentDirectory };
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

        /// <summary>The service from a copy of its folder, its settings naming the fixture's Configuration Service; its event log in that folder.</summary>
        private sealed class ServiceRun : IDisposable
        {
            private int pid;

            public ServiceRun(ConfigurationServiceFixture fixture)
            {
                this.Work = Path.Combine(Path.GetTempPath(), "monitor-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(this.Work);
                foreach (string file in Directory.GetFiles(Folder))
                {
                    File.Copy(file, Path.Combine(this.Work, Path.GetFileName(file)));
                }

                var config = XDocument.Load(this.Exe + ".config");
                config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == "ConfigurationServiceAddress").SetAttributeValue("value", fixture.Address);
                config.Save(this.Exe + ".config");
            }

            public string Work { get; }

            public string Exe => Path.Combine(this.Work, "Obrotro.Monitor.Service.exe");

            public string Events()
            {
                string folder = Path.Combine(this.Work, "events", "Application");
                return Directory.Exists(folder) ? string.Join("\n", Directory.GetFiles(folder, "*.log").Select(File.ReadAllText)) : string.Empty;
            }

            public string Trace() => File.Exists(Path.Combine(this.Work, "trace.log")) ? File.ReadAllText(Path.Combine(this.Work, "trace.log")) : string.Empty;

            public void Start()
            {
                string lockFile = Path.Combine(this.Work, "service.lock");
                var start = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:\"" + this.Work + "\" -m:" + Path.GetFileName(this.Work) + " \"" + this.Exe + "\"") { UseShellExecute = false };
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(this.Work, "events");
                start.EnvironmentVariables["MONO_TRACE_LISTENER"] = Path.Combine(this.Work, "trace.log");
                Process.Start(start).WaitForExit();
                Assert.True(Poll(() => this.Events().Contains("InstanceID: 1000")), "the service did not start: " + this.Events()); // ServiceStarted
                this.pid = int.Parse(File.ReadAllText(lockFile).Trim());

                // OnStart returns within a second of the start (it polls once a second); mono-service honours a stop only after it.
                Thread.Sleep(3000);
            }

            public void Stop()
            {
                if (this.pid != 0)
                {
                    Run("kill", "-TERM " + this.pid, null, out _);
                    Assert.True(Poll(() => !Process.GetProcesses().Any(p => p.Id == this.pid)), "the service did not stop");
                    this.pid = 0;
                }
            }

            public void Dispose()
            {
                this.Stop();
                Directory.Delete(this.Work, true);
            }
        }
    }
}
