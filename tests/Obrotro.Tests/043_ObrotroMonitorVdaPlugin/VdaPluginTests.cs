namespace Obrotro.Tests.Part043
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Obrotro.Fenvavel.CommandQueueInterface;
    using Obrotro.Monitor.Diagnostics.Exceptions;
    using Obrotro.Monitor.VdaPlugin;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class VdaPluginTests
    {
        private const string Hotfix = @"SOFTWARE\Obrotro\RalveVan\Hotfixes\{5C2E0B1A-7D43-4F0E-9A61-2B8C3D4E5F60}";

        /// <summary>The plug-in's trace (PluginLog writes through System.Diagnostics.Trace).</summary>
        private sealed class TraceLines : TraceListener
        {
            private readonly StringBuilder text = new StringBuilder();

            public TraceLines() { Trace.Listeners.Add(this); }

            public override void Write(string message) { lock (text) text.Append(message); }

            public override void WriteLine(string message) { lock (text) text.AppendLine(message); }

            public override string ToString() { lock (text) return text.ToString(); }

            public bool WaitFor(params string[] lines)
            {
                for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(40); Thread.Sleep(200))
                {
                    lock (text) if (lines.All(text.ToString().Contains)) return true;
                }
                return false;
            }

            protected override void Dispose(bool disposing) { Trace.Listeners.Remove(this); base.Dispose(disposing); }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(100);
            return condition();
        }

        private static PluginSynchronousMessageResponse CollectHotfixInformation()
        {
            var list = new PluginSynchronousMessageList();
            list.MessageList.Add(new PluginSynchronousMessage("CollectHotfixInformation", new byte[0]));
            return new VdaCommandReceiver().OnSynchronousCommand(list).ResponseList.Single();
        }

        /// <summary>
        /// Before the pipelines run the hotfix command fails as the code says; StartPlugin builds them from
        /// VdaPlugin.config and the command then lists the registry's hotfixes as VdaHotfixData.
        /// </summary>
        [Fact]
        public void StartPlugin_StartsThePipelines_AndTheHotfixCommandListsTheHotfixes()
        {
            using (new PolicyValues().Set(Hotfix, "HotfixName", "XD_Fix_0043").Set(Hotfix, "HotfixFileFormat", "MSP"))
            using (var plugin = new MonitorVdaPlugin())
            {
                var before = CollectHotfixInformation();
                Assert.Equal(PluginSynchronousMessageSuccessStatus.Fail, before.Status);
                Assert.Equal("Hotfix provider not initialized", before.ErrorMessage);

                plugin.StartPlugin();
                var after = CollectHotfixInformation();
                Assert.Equal(PluginSynchronousMessageSuccessStatus.Ok, after.Status);
                string xml = Encoding.UTF8.GetString(after.Message);
                Assert.Contains("xsi:type=\"VdaHotfixData\"", xml);
                Assert.Contains("<HotfixName>XD_Fix_0043</HotfixName>", xml);
            }
            Assert.Null(HotfixDataProvider.hotfixAnalysis);
        }

        /// <summary>An appSettings entry of VdaPlugin.config is read as the plug-in's own: IsSimulationMode skips the policy's accessors.</summary>
        [Fact]
        public void StartPlugin_ReadsTheAppSettingsOfItsOwnConfig()
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MonitorVdaPlugin.PluginConfigName);
            string shipped = File.ReadAllText(config);
            try
            {
                File.WriteAllText(config, shipped.Replace("<appSettings />", "<appSettings><add key=\"IsSimulationMode\" value=\"true\" /></appSettings>"));
                using (var trace = new TraceLines())
                using (var plugin = new MonitorVdaPlugin())
                {
                    plugin.StartPlugin();
                    Assert.Contains("MonitorVdaPlugin started", trace.ToString());
                    Assert.DoesNotContain("Initializing the data collection accessor", trace.ToString());
                }
            }
            finally
            {
                File.WriteAllText(config, shipped);
            }
        }

        /// <summary>At the end of its input the host disposes the plug-in, which has no StopPlugin, and so stops its pipelines.</summary>
        [Fact]
        public void TheHostDisposesThePlugin_AtTheEndOfItsInput()
        {
            using (var trace = new TraceLines())
            {
                FenvavelVdaPluginHost.Program.Run(new[] { typeof(MonitorVdaPlugin).Assembly.Location }, new StringReader(""), new StringWriter());
                Assert.Contains("MonitorVdaPlugin terminated", trace.ToString());
            }
        }

        /// <summary>A failure restarts the pipelines (a new hotfix provider); bad configuration stops them.</summary>
        [Fact]
        public void AFailureRestartsThePipelines_BadConfigurationStopsThem()
        {
            // The hotfix inventory needs the installed product's RalveVan key.
            using (new PolicyValues().Set(Hotfix, "HotfixName", "XD_Fix_0043"))
            using (var plugin = new MonitorVdaPlugin())
            {
                plugin.StartPlugin();
                var first = HotfixDataProvider.hotfixAnalysis;
                Assert.NotNull(first);

                plugin.HandlePluginException(this, new InvalidOperationException("failed"));
                Assert.True(WaitFor(() => HotfixDataProvider.hotfixAnalysis != null && HotfixDataProvider.hotfixAnalysis != first));

                plugin.HandlePluginException(this, new BadConfigurationException("bad"));
                Assert.True(WaitFor(() => HotfixDataProvider.hotfixAnalysis == null));
            }
        }

        /// <summary>
        /// In simulation mode the Machine and Process providers replay the files made for the run; their
        /// VdaResourceData and VdaProcessData payloads leave CommandQueueSink for the broker.
        /// </summary>
        [Fact]
        public void SimulationMode_ReplaysTheProviderFiles_IntoPayloadsSentToTheBroker()
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MonitorVdaPlugin.PluginConfigName);
            string shipped = File.ReadAllText(config);
            string folder = Path.Combine(Path.GetTempPath(), "vda043-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "MachineDataProvider.xml"),
                "<VdaResourceData><UsedMemory>6000</UsedMemory><TotalMemory>16000</TotalMemory><PercentCPU>12.5</PercentCPU></VdaResourceData>");
            File.WriteAllText(Path.Combine(folder, "ProcessDataProvider.xml"),
                "<ArrayOfProcessData><ProcessData><ProcessID>42</ProcessID><Name>notepad.exe</Name><PercentCPU>3</PercentCPU></ProcessData></ArrayOfProcessData>");
            try
            {
                File.WriteAllText(config, shipped.Replace("SimulationMode=\"0\"\n", "SimulationMode=\"1\" SimulationFilePath=\"" + folder + "\"\n"));
                using (new PolicyValues().Set(@"Software\Policies\Obrotro\VirtualDesktopAgent\Monitoring", "EnableProcessMonitoring", 1))
                using (var trace = new TraceLines())
                using (var plugin = new MonitorVdaPlugin())
                {
                    plugin.StartPlugin();
                    Assert.True(trace.WaitFor("CommandQueueSink sent VdaResourceData payload", "CommandQueueSink sent VdaProcessData payload"));
                }
            }
            finally
            {
                File.WriteAllText(config, shipped);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The broker's registration, session-validation and logon notifications, through the plug-in host, reach
        /// VdaSessionEventListener and set CommandQueueSink's registration and validation time; the logon of a
        /// prepared session with its ICA session details starts the event-log watcher (an empty log here).
        /// </summary>
        [Fact]
        public void SessionEventsThroughTheHost_ReachTheListenerAndTheSink()
        {
            Guid key = Guid.NewGuid();
            const string Sessions = @"Software\Obrotro\ICA\Session";
            var sessions = new PolicyValues().Set(Sessions + @"\CtxSessions", "{" + key + "}", "919").Set(Sessions + @"\919\Connection", "UserSid", "S-1-5-21-919");
            using (var trace = new TraceLines())
            using (var plugin = new MonitorVdaPlugin())
            {
                try
                {
                    plugin.StartPlugin();
                    CommandQueueSink.VdaRegistered = false;
                    // The host plays the broker only: the assembly it loads has no plug-in of its own.
                    FenvavelVdaPluginHost.Program.Run(new[] { typeof(Obrotro.Monitor.VdaPlugin.VdaCommands.VdaHotfixData).Assembly.Location },
                        new StringReader("registration Registered\nvalidate " + key + " Allow true\nprepare " + key + " false DOM user token true\nsession Logon " + key + "\n"), new StringWriter());

                    Assert.True(CommandQueueSink.VdaRegistered);
                    Assert.True(CommandQueueSink.SessionValidationTimestamp[key].Item2);
                    Assert.True(trace.WaitFor("OnVdaRegistration: [RegistrationEvent=Registered]", "OnLogon: [SessionKey=" + key + "]",
                        "Enabling Log watcher", "Skipped removing sessionId " + key));
                }
                finally
                {
                    sessions.Dispose();
                }
            }
        }

        /// <summary>The logon of a session that no prepare notification announced is tracked all the same.</summary>
        [Fact]
        public void TheLogonOfASessionNotPrepared_IsTracked()
        {
            Guid key = Guid.NewGuid();
            const string Sessions = @"Software\Obrotro\ICA\Session";
            using (new PolicyValues().Set(Sessions + @"\CtxSessions", "{" + key + "}", "920").Set(Sessions + @"\920\Connection", "UserSid", "S-1-5-21-920"))
            using (var trace = new TraceLines())
            {
                try
                {
                    new VdaSessionEventListener().OnLogon(new PluginSessionEventNotification { SessionKey = key });
                    Assert.Contains("Skipped removing sessionId " + key, trace.ToString());
                }
                finally
                {
                    // The session ends, as at its logoff, so the next logon starts the event-log watcher again.
                    typeof(EventWatcher).GetMethod("RemoveSession", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                        .Invoke(null, new object[] { key.ToString() });
                }
            }
        }

        private sealed class WmiProbe : WmiDataProvider
        {
            public WmiProbe() : base("WmiProbe", "EuemConfigSection") { }

            public override void OnWmiEventData(object sender, System.Management.EventArrivedEventArgs eventArgs) { }
        }

        /// <summary>A feature switched off in the registry before a WMI provider is built is off from the start.</summary>
        [Fact]
        public void AFeatureSwitchedOffBeforehand_IsOffFromTheStart()
        {
            using (new PolicyValues().Set(@"SOFTWARE\Obrotro\VirtualDesktopAgent\FeatureToggle", "SessionAutoReconnect", 0))
            {
                var probe = new WmiProbe();
                probe.Dispose();
                Assert.False(probe.SessionAutoReconnectFeatureEnabled);
            }
        }
    }
}
