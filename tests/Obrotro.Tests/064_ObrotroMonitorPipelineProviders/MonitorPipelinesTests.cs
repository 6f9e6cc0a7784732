namespace Obrotro.Tests.Part064
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Pipeline;
    using Obrotro.Monitor.Pipeline.Providers;
    using Obrotro.Monitor.VdaPlugin.VdaCommands;
    using Obrotro.Monitor.Repository;
    using Obrotro.Tests.Part044;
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
            string trace;
            try
            {
                AddHotfix("{5C2E4A1B-7D3F-4B6E-9A2C-3E1F5D7B9C64}", "XD_Fix_0101");
                trace = RunPipelines(work, received, FeedEvents);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Hotfixes + "{5C2E4A1B-7D3F-4B6E-9A2C-3E1F5D7B9C64}", false);
                Registry.LocalMachine.DeleteSubKeyTree(Hotfixes + "{6D3F5B2C-8E4A-4C7F-8B3D-4F2A6E8C0D75}", false);
                Accessors.PolicyValues.Prune(Hotfixes.TrimEnd('\\'));
            }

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
        /// The full and sync poll workers queue their polls; the service's RalveVanPolledProvider asks the Broker stand-in
        /// (which the Configuration Service stand-in registers) through 068's BrokerClient over the Inter-Service
        /// Manager; the poll definitions take the objects of its data file, and RalveVanCollectedData carries them to
        /// 082's upload repository, which converts them to the model and fails at the connection to the database.
        /// </summary>
        [Fact]
        public void FullAndSyncPolls_AskTheBroker_AndCarryItsObjectsToTheUploadRepository()
        {
            string work = Path.Combine(Path.GetTempPath(), "polls064-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var polls = new Dictionary<string, int>
            {
                { "FullDesktopGroupPoll", 2 }, { "CatalogPoll", 2 }, { "HypervisorPoll", 0 }, { "MachinePoll", 2 }, { "SessionPoll", 2 },
                { "ApplicationPoll", 1 }, { "ApplicationInstancePoll", 1 }, { "SessionSyncPoll", 2 }, { "MachineSyncPoll", 2 },
            };
            string trace;
            using (var controller = new ConfigurationServiceFixture())
            {
                trace = RunPipelines(work, Enumerable.Repeat("Save changes complete", polls.Count).ToArray(), StartPolls, controller.Address);
            }

            // Each poll that the workers queued, with the number of objects that the Broker stand-in gave for it.
            var retrieved = Regex.Matches(trace, @"Poll request received for item of type: (\w+)\s[\s\S]*?Retrieved (\d+) entities").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
            Assert.Equal(polls, retrieved);

            // Each poll's data reaches the upload repository, which converts its objects to the model (every value of
            // the file is taken) and fails at the database's connection; the hypervisor poll has nothing to store.
            Assert.Equal(polls.Count, Count(trace, "Received RalveVan collection data."));
            Assert.Equal(polls.Count - 1, Count(trace, "Database access failed with entity exception error."));
            Assert.DoesNotContain("Unable to convert enum from Broker", trace);
            Assert.DoesNotContain("[UNEXPECTED EXCEPTION]", trace);
            Directory.Delete(work, true);
        }

        // As the service joins them: its Inter-Service Manager from the Configuration Service of its settings, with the
        // Broker client and the feature checks over it (MonitorServiceRunner.RegisterServices), then the leases, the
        // pipelines and the workers (MonitorLogic.Initialize). Each worker's poll runs as the scheduler calls it after
        // the worker's delay (a minute for the first full poll, SyncPollTimeHours for the sync poll), and the Broker is
        // polled with no wait between polls (MinSecsBetweenBrokerPolls).
        private static void StartPolls(PipelineManager pipelines)
        {
            var ism = IsmFactory.Create(FmaNullLog.Instance, ConfigurationManager.AppSettings["ComputerSid"], Guid.Empty);
            var serviceGroupUid = new Guid(ConfigurationManager.AppSettings["ServiceGroupUid"]);
            IsmFactory.Initialize(ism, serviceGroupUid, new[] { new ServiceInstance { Address = ConfigurationManager.AppSettings["ConfigurationServiceAddress"], ServiceGroupUid = serviceGroupUid } });
            MonitorSystemConfiguration.GetInstance().MinSecsBetweenBrokerPolls = 0;
            BrokerClient.Init(ism);
            FeatureCheck.InitializeInterServiceManager(ism, null);
            SiteServicesLeaseStateManager.Instance.SetFullDataPollLease(true);
            SiteServicesLeaseStateManager.Instance.SetDataSyncLease(true);
            pipelines.Start();
            foreach (var worker in new MonitorWorker[] { new FullPollWorker(), new SyncPollWorker() })
            {
                worker.StartWorker();
                worker.GetType().GetMethod("PollData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, new object[] { worker is FullPollWorker ? (object)true : null });
                worker.StopWorker();
            }
        }

        // The pipelines started; the VDA's data arrives through the VDA event listener of the service's
        // VdaEventProvider, a hotfix is added while they run.
        private static void FeedEvents(PipelineManager pipelines)
        {
            pipelines.Start();
            ((VdaEventProvider)pipelines.GetProviderByName("VdaEventProvider")).VdaListener.Add(
                new VdaResourceData { workerSid = "S-1-5-21-1-2-3-1001", Now = DateTime.UtcNow, PercentCPU = 12, TotalSession = 1 });
            Thread.Sleep(1500); // the hotfix watcher reads the key again every second
            AddHotfix("{6D3F5B2C-8E4A-4C7F-8B3D-4F2A6E8C0D75}", "XD_Fix_0102");
        }

        /// <summary>
        /// Builds the service's pipelines in a domain of their own (its settings naming the given Configuration Service),
        /// has them started and fed, waits until the trace holds the awaited texts (as often as each is given), and
        /// returns the trace.
        /// </summary>
        internal static string RunPipelines(string work, string[] awaited, Action<PipelineManager> drive, string configurationService = null)
        {
            string serviceConfig = Path.Combine(RepositoryRoot(), "061_ObrotroMonitorLogic", "Service", "bin", "Debug", "net48", "Obrotro.Monitor.Service.exe.config");
            var config = XDocument.Load(serviceConfig);
            if (configurationService != null)
            {
                config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == "ConfigurationServiceAddress").SetAttributeValue("value", configurationService);
            }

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
            domain.SetData("drive", drive);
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
                using (var pipelines = new PipelineManager())
                {
                    pipelines.Setup((string)AppDomain.CurrentDomain.GetData("config"), "unity");
                    ((Action<PipelineManager>)AppDomain.CurrentDomain.GetData("drive"))(pipelines);

                    var awaited = (string[])AppDomain.CurrentDomain.GetData("awaited");
                    for (int i = 0; i < 120 && !awaited.GroupBy(text => text).All(text => Count(Text(trace, writer), text.Key) >= text.Count()); i++)
                    {
                        Thread.Sleep(250);
                    }

                    pipelines.Stop();
                }
            }
            finally
            {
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

        private static int Count(string trace, string text) => Regex.Matches(trace, Regex.Escape(text)).Count;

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
