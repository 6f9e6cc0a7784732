namespace Obrotro.Tests.Part064
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Pipeline;
    using Obrotro.Monitor.Pipeline.Providers;
    using Obrotro.Monitor.VdaPlugin.VdaCommands;
    using Obrotro.Monitor.Repository;
    using Xunit;

    /// <summary>
    /// The Monitor service's pipelines, built from the service's own configuration (061's Service/ App.config) in a
    /// domain whose appSettings name the broker channel's file, with the database on 127.0.0.1 where none answers.
    /// </summary>
    [Collection("EventLog")] // it points MONO_EVENTLOG_TYPE at its own store for the process and writes hotfix keys
    public class MonitorPipelinesTests
    {
        private const string LogOn = "2\t{0}\tdatetime:2026-12-13T10:00:00.0000000Z\tguid:6f1c2a3e-0000-4000-8000-000000000001\tstring:S-1-5-21-1-2-3-1001"
            + "\tstring:10.0.0.5\tstring:client1\tstring:19.0\tstring:10.0.0.1\tbool:true\tstring:HDX\tstring:S-1-5-21-1-2-3-500\tstring:alice"
            + "\tstring:DOM\tstring:alice@dom\tstring:Alice\tbool:false\n";

        private const string Hotfixes = @"SOFTWARE\Obrotro\RalveVan\Hotfixes\";

        private const string PowerStateUpdated = "16\t1\tdatetime:2026-12-13T10:01:00.0000000Z\tstring:S-1-5-21-1-2-3-1001\tint:3\tstring:hv1\tstring:vm1\n";

        /// <summary>
        /// The broker, MCS, VDA and controller hotfix jobs run in one domain of the service's pipelines.
        /// </summary>
        [Fact]
        public void BrokerMcsVdaAndHotfixEvents_ReachTheUploadRepositories_TheMissingDatabaseIsLogged_AndAnUnknownVersionRaisesItsEvent()
        {
            string work = Path.Combine(Path.GetTempPath(), "pipelines064-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, "broker-events.txt"), string.Format(LogOn, 1) + PowerStateUpdated + string.Format(LogOn, 3));
            File.WriteAllText(Path.Combine(work, "mcs-events.txt"), "0\t1\tdatetime:2026-12-13T10:02:00.0000000Z\tguid:6f1c2a3e-0000-4000-8000-000000000002\n");
            var received = new[] { "Received 2 event records.", "Received 1 event records.", "Received 1 VDA resource event records.", "Processed 0 event records.",
                "HotfixsKeyChanged triggered", "Unexpected input parameters values to ProcessHotfix" };
            string trace = RunPipelines(work, received);

            // Both broker records of version 1 become BrokerEventData, go through AsyncDataQueue and are processed by
            // the upload repository, whose database step fails at the connection and is logged for each event. The
            // MCS record becomes BrokerEventData through McsEventProvider; the VDA resource sample given to
            // VdaEventProvider's listener becomes VdaEventData; the hotfix added under the hotfix key while the
            // pipelines run is seen by 048 and sent by HotfixDataEventProvider as ControllerEventData (each reaches its
            // upload repository).
            Assert.All(received, text => Assert.Contains(text, trace));
            Assert.Contains("Exception processing payload", trace);

            // The controller's hotfixes, with the hash of both, reach the upload helper, which refuses them: this
            // controller's SID is not known (no directory here).
            Assert.Contains(trace.Split('\n'), line => line.Contains("to ProcessHotfix: hashKey: '") && !line.Contains("hashKey: ''"));

            // The logon of version 3 is refused (BrokerSessionLogOn is mapped at version 1): event 2002 of the Monitor.
            string log = string.Join("\n", Directory.GetFiles(work, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Single(log.Split(new[] { "InstanceID: 2002" }, StringSplitOptions.None).Skip(1));
            Assert.Contains("BrokerSessionLogOn", log);
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Builds and starts the service's pipelines in a domain of their own until the trace holds the awaited texts,
        /// and returns the trace.
        /// </summary>
        internal static string RunPipelines(string work, string[] awaited)
        {
            string serviceConfig = Path.Combine(RepositoryRoot(), "061_ObrotroMonitorLogic", "Service", "bin", "Debug", "net48", "Obrotro.Monitor.Service.exe.config");
            var config = XDocument.Load(serviceConfig);
            config.Root.Element("appSettings").Add(
                new XElement("add", new XAttribute("key", "Obrotro-RalveVan-BrokerMonitor/Operational"), new XAttribute("value", Path.Combine(work, "broker-events.txt"))),
                new XElement("add", new XAttribute("key", "Obrotro-RalveVan-MCSMonitor/Operational"), new XAttribute("value", Path.Combine(work, "mcs-events.txt"))));
            string configFile = Path.Combine(work, "service.config");
            config.Save(configFile);

            // The domain is left loaded: the registry watcher threads that it starts would crash Mono when a later
            // domain is made after its unload.
            var domain = AppDomain.CreateDomain("pipelines064", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            domain.SetData("work", work);
            domain.SetData("config", configFile);
            domain.SetData("awaited", awaited);
            domain.DoCallBack(Run);
            return (string)domain.GetData("trace");
        }

        // In the domain: the Monitor's events in the work folder and the database's address as the service would
        // have them, then the pipelines of the configuration, with the trace caught until the awaited texts are in it.
        private static void Run()
        {
            string work = (string)AppDomain.CurrentDomain.GetData("work");
            string eventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE"); // the process's, for the other tests
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + work);
            TypeResolver<IMonitorEvents>.Instance = new MonitorEvents(new EventLogSettings().GetRegistry(), null);
            DatabaseContext.ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=Monitor;User ID=monitor;Password=none;Connect Timeout=2";
            var trace = new StringWriter();
            var writer = TextWriter.Synchronized(trace);
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                AddHotfix("{5C2E4A1B-7D3F-4B6E-9A2C-3E1F5D7B9C64}", "XD_Fix_0101");
                using (var pipelines = new PipelineManager())
                {
                    pipelines.Setup((string)AppDomain.CurrentDomain.GetData("config"), "unity");
                    pipelines.Start();
                    // The VDA's data arrives through the VDA event listener of the service's VdaEventProvider.
                    ((VdaEventProvider)pipelines.GetProviderByName("VdaEventProvider")).VdaListener.Add(
                        new VdaResourceData { workerSid = "S-1-5-21-1-2-3-1001", Now = DateTime.UtcNow, PercentCPU = 12, TotalSession = 1 });
                    Thread.Sleep(1500); // the hotfix watcher reads the key again every second
                    AddHotfix("{6D3F5B2C-8E4A-4C7F-8B3D-4F2A6E8C0D75}", "XD_Fix_0102");

                    var awaited = (string[])AppDomain.CurrentDomain.GetData("awaited");
                    for (int i = 0; i < 120 && !awaited.All(Text(trace, writer).Contains); i++)
                    {
                        Thread.Sleep(250);
                    }

                    pipelines.Stop();
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Hotfixes + "{5C2E4A1B-7D3F-4B6E-9A2C-3E1F5D7B9C64}", false);
                Registry.LocalMachine.DeleteSubKeyTree(Hotfixes + "{6D3F5B2C-8E4A-4C7F-8B3D-4F2A6E8C0D75}", false);
                Trace.Listeners.Remove(listener);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
            }

            AppDomain.CurrentDomain.SetData("trace", Text(trace, writer));
        }

        private static void AddHotfix(string product, string name)
        {
            using (var hotfix = Registry.LocalMachine.CreateSubKey(Hotfixes + product))
            {
                hotfix.SetValue("HotfixFileFormat", "MSP");
                hotfix.SetValue("HotfixName", name);
            }
        }

        // The listener writes through a synchronized writer, which locks itself; the text is read under that lock.
        private static string Text(StringWriter trace, TextWriter writer)
        {
            Trace.Flush();
            lock (writer)
            {
                return trace.ToString();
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
