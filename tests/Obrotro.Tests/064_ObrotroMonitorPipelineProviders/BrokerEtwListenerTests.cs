namespace Obrotro.Tests.Part064
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Pipeline.Providers;
    using Xunit;

    /// <summary>
    /// The broker's operational events, read through the event-log stand-in from the file that the appSettings key of
    /// the broker channel names, with the Monitor's events written to Mono's local event log.
    /// </summary>
    [Collection("EventLog")] // it points MONO_EVENTLOG_TYPE at its own store for the process
    public class BrokerEtwListenerTests
    {
        private const string LogOn = "2\t{0}\tdatetime:2026-12-13T10:00:00.0000000Z\tguid:6f1c2a3e-0000-4000-8000-000000000001\tstring:S-1-5-21-1-2-3-1001"
            + "\tstring:10.0.0.5\tstring:client1\tstring:19.0\tstring:10.0.0.1\tbool:true\tstring:HDX\tstring:S-1-5-21-1-2-3-500\tstring:alice"
            + "\tstring:DOM\tstring:alice@dom\tstring:Alice\tbool:false\n";

        private const string PowerStateUpdated = "16\t1\tdatetime:2026-12-13T10:01:00.0000000Z\tstring:S-1-5-21-1-2-3-1001\tint:3\tstring:hv1\tstring:vm1\n";

        [Fact]
        public void Records_BecomePayloads_AndAnUnknownVersion_RaisesTheVersionFailure()
        {
            string work = Path.Combine(Path.GetTempPath(), "broker064-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string events = Path.Combine(work, "broker-events.txt");
            File.WriteAllText(events, string.Format(LogOn, 1) + PowerStateUpdated + string.Format(LogOn, 3));
            string config = Path.Combine(work, "test.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"Obrotro-RalveVan-BrokerMonitor/Operational\" value=\"" + events + "\" /></appSettings></configuration>");

            var domain = AppDomain.CreateDomain("broker064", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.SetData("work", work);
                domain.DoCallBack(Listen);
                Assert.Equal(string.Empty, (string)domain.GetData("errors"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }

            // Only the logon of version 3 fails: BrokerSessionLogOn is mapped at version 1 (event 2002 of the Monitor).
            string log = string.Join("\n", Directory.GetFiles(work, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Single(log.Split(new[] { "InstanceID: 2002" }, StringSplitOptions.None).Skip(1));
            Assert.Contains("BrokerSessionLogOn", log);
            Directory.Delete(work, true);
        }

        // In the domain whose config names the channel's file: the Monitor's events as the service sets them up, then
        // the listener, whose error logger reports each record that its payload's FromEvent cannot read.
        private static void Listen()
        {
            string work = (string)AppDomain.CurrentDomain.GetData("work");
            string eventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE"); // the process's, for the other tests
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + work);
            TypeResolver<IMonitorEvents>.Instance = new MonitorEvents(new EventLogSettings().GetRegistry(), null);
            var errors = new List<string>();
            using (var listener = new BrokerEtwListener(null) { ErrorLogger = (format, args) => errors.Add(string.Format(format, args)) })
            {
                listener.StartListener();
                // The last record's version failure is the listener's last event.
                SpinWait.SpinUntil(() => Directory.GetFiles(work, "*.log", SearchOption.AllDirectories).Any(file => File.ReadAllText(file).Contains("InstanceID: 2002")), 30000);
                listener.StopListener();
            }

            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
            AppDomain.CurrentDomain.SetData("errors", string.Join("\n", errors));
        }
    }
}
