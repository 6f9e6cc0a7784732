/*
 * Tests the ICA configuration console's command-line handling in two ways. Model builds a
 * CommandLine over a Unity container that holds a FileLogger, parses the switches and copies the
 * result into a MainDataModel, so the parsed values can be checked directly. The other tests call
 * Program.Main end to end and check its exit code, its console output or its log file. Every log
 * path sits in its own new folder under a per-instance temp directory, and Dispose removes that
 * directory through NewFolders.Delete.
 */
using System;
using System.IO;
using IcaConfigurationConsole;
using Obrotro.Ica.Tools;
using Obrotro.Ica.Tools.IcaConfiguration;
using Obrotro.Ica.Tools.IcaConfiguration.Logging;
using Unity;
using Xunit;

namespace Obrotro.Tests.Part027
{
    public class IcaConfigConsoleTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits with no dashes, and xUnit creates a new instance
        /// for each test, so every test gets its own root folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ica027_" + Guid.NewGuid().ToString("N"));

        public void Dispose() => NewFolders.Delete(dir);

        /// <summary>
        /// Only a path is returned here; each call names a different subfolder, so two Main runs
        /// share a log only when a test passes the same path twice.
        /// </summary>
        private string NewLog() => Path.Combine(dir, Guid.NewGuid().ToString("N"), "run.log");

        private MainDataModel Model(params string[] args)
        {
            var container = new UnityContainer();
            // The logger is registered before the container is handed to CommandLine, so anything
            // CommandLine resolves from it finds a FileLogger.
            container.RegisterInstance<ILogger>(new FileLogger(NewLog()));
            var commandLine = new CommandLine(container);
            // The parse must report Successful; a failed parse stops the test here instead of
            // going on with a half-filled model.
            Assert.Equal(CommandlineResult.Successful, commandLine.Parse(args));
            var model = new MainDataModel();
            // The model reflects none of the switches until UpdateDataModel copies them in.
            commandLine.UpdateDataModel(model);
            return model;
        }

        [Theory]
        [InlineData("/?")]
        [InlineData("/Help")]
        public void HelpIsShownInsteadOfARun(string help)
        {
            var output = new StringWriter();
            // The current writer is kept so the finally block can put it back; otherwise later
            // tests would write into this StringWriter.
            var console = global::System.Console.Out;
            global::System.Console.SetOut(output);
            try
            {
                // The refused port switch would exit 3 if the run went on past the help.
                Assert.Equal(0, Program.Main(new[] { "/ExecutionMode:Upgrade", "/ENABLE_SSL_PORT", help, "/Log:" + NewLog() }));
            }
            finally
            {
                global::System.Console.SetOut(console);
            }

            // "Return Codes:" is part of the help text, so finding it shows the help was printed.
            Assert.Contains("Return Codes:", output.ToString());
        }

        [Theory]
        [InlineData("/ExecutionMode:configure", ExecutionMode.Configure)]
        [InlineData("/ExecutionMode:Reconfigure", ExecutionMode.Reconfigure)]
        [InlineData("/NotStrict", ExecutionMode.Configure)]
        public void ConfigureModesTakePortAndGroupSwitches(string mode, ExecutionMode expected)
        {
            // A switch with no value, such as ENABLE_HDX_UDP_PORT, counts as true, and values are
            // read without regard to case ("TRUE", "false"); "/NotStrict" alone yields Configure
            // mode.
            var model = Model(mode, "/ENABLE_FIREWALL_PORT:TRUE", "/ENABLE_HDX_UDP_PORT", "/ENABLE_SSL_PORT:FALSE",
                "/AddUsersGroupToRemoteDesktopUserGroup:false", "/AddAuthenticatedUsersToRemoteDesktopUserGroup:TRUE");
            Assert.Equal(expected, model.ExecutionMode);
            Assert.True(model.IsCommandLineExecution);
            Assert.True(model.ConfigurationData.EnableFirewallPorts && model.ConfigurationData.EnableUDPPorts);
            Assert.False(model.ConfigurationData.EnableSSLPort);
            // Real-time transport comes out true although no switch names it.
            Assert.True(model.ConfigurationData.EnableRealTimeTransport);
            Assert.False(model.AddUsersGroupToRemoteDesktopUserGroup);
            Assert.True(model.AddAuthenticatedUsersToRemoteDesktopUserGroup);
        }

        [Theory]
        [InlineData("/ExecutionMode:configure")]
        [InlineData("/ExecutionMode:Reconfigure")]
        public void PortsWithoutSwitchesTakeTheHelpTextsDefaults(string mode)
        {
            var data = Model(mode).ConfigurationData;
            // With no port switches, firewall, UDP, real-time transport, SSL and DTLS are all on,
            // while FrameHawk and the UPS server port stay off.
            Assert.True(data.EnableFirewallPorts && data.EnableUDPPorts && data.EnableRealTimeTransport && data.EnableSSLPort && data.EnableDTLSPort);
            Assert.False(data.EnableFrameHawkPort || data.EnableUpsServerPort);
        }

        [Fact]
        public void UpsServerModeTakesOnlyTheUpsServerPort()
        {
            var model = Model("/ExecutionMode:ConfigureUpsServer", "/ENABLE_UPSSERVER_PORT:TRUE");
            Assert.Equal(ExecutionMode.ConfigureUpsServer, model.ExecutionMode);
            Assert.True(model.ConfigurationData.EnableUpsServerPort);
            // In ConfigureUpsServer mode, any port switch other than the UPS server one makes
            // Parse throw InvalidParamUsageException instead of returning a result code.
            Assert.Throws<InvalidParamUsageException>(() => Model("/ExecutionMode:ConfigureUpsServer", "/ENABLE_SSL_PORT:TRUE"));
        }

        [Theory]
        [InlineData("DumpConfiguration", "/ENABLE_FIREWALL_PORT:FALSE")]
        [InlineData("Upgrade", "/ENABLE_UPSSERVER_PORT")]
        [InlineData("CleanUp", "/AddUsersGroupToRemoteDesktopUserGroup:TRUE")]
        [InlineData("PreCleanUp", "/ENABLE_DTLS_PORT:TRUE")]
        public void OtherModesRefuseSwitchesUnlessNotStrict(string mode, string refused)
        {
            var log = NewLog();
            // Strict handling refuses a switch that the mode does not use, and exits 3.
            Assert.Equal(3, Program.Main(new[] { "/ExecutionMode:" + mode, refused, "/Log:" + log }));
            // The same log path is reused, so this run's output is added to the same file the
            // checks below read.
            Assert.Equal(0, Program.Main(new[] { "/ExecutionMode:" + mode, refused, "/NotStrict", "/Log:" + log }));
            Assert.Contains("Warning: ShouldNotBeDefined", File.ReadAllText(log));
            // The comparison ignores case, so the log's spelling of the mode need not match the
            // switch's spelling.
            Assert.Contains("ExecutionMode " + mode, File.ReadAllText(log), StringComparison.OrdinalIgnoreCase);
        }

        [Theory]
        [InlineData("/NoSuchSwitch", 2)]
        [InlineData("/ENABLE_SSL_PORT:maybe", 1)]
        public void BadSwitchesExitWithTheirCode(string arg, int code)
        {
            var log = NewLog();
            // An unknown switch exits 2 and a boolean switch with a value that is not a boolean
            // exits 1; in both cases the log names the offending argument.
            Assert.Equal(code, Program.Main(new[] { "/ExecutionMode:configure", arg, "/Log:" + log }));
            Assert.Contains(arg, File.ReadAllText(log));
        }

        [Fact]
        public void LogFilenameIsExpandedAndUsed()
        {
            // Only the folder of a fresh log path is used; the file name is given in the switch
            // below.
            var dir = Path.GetDirectoryName(NewLog());
            // The variable is set for the whole process, and Main expands the %ICA027_LOG_DIR%
            // reference in the LogFilename switch from it.
            Environment.SetEnvironmentVariable("ICA027_LOG_DIR", dir);
            Assert.Equal(0, Program.Main(new[] { "/ExecutionMode:configure", "/LogFilename:%ICA027_LOG_DIR%/given.log" }));
            // LoggerFiles.Instance still holds Main's logging choice after the run, so the test
            // can read back which file was picked and that it was given explicitly.
            Assert.True(LoggerFiles.Instance.LogFileSpecified);
            Assert.Equal(Path.Combine(dir, "given.log"), LoggerFiles.Instance.LogFilename);
            Assert.Contains("ExecutionMode Configure", File.ReadAllText(LoggerFiles.Instance.LogFilename));
        }
    }
}
