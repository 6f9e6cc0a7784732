namespace Obrotro.Tests.Part082
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Repository;
    using Obrotro.Tests.Part044;
    using Obrotro.Tests.Part068;
    using Xunit;

    /// <summary>
    /// The data management workers, with the feature checks over an Inter-Service Manager from the Configuration Service
    /// stand-in, the leases held as the single-site service holds them and the least startup delay (a minute) in the
    /// Monitor's settings: each schedules its DataManagementTasks, which reach the database through DataManagementRepository
    /// and fail at the connection (on 127.0.0.1, where none answers), logged and retried.
    /// </summary>
    [Collection("Registry")] // the settings, the leases and the database's address are the process's
    public class DataManagementTests
    {
        private const string OpenFailed = "System.Data.Entity.Core.EntityException: The underlying provider failed on Open.";

        [Fact]
        public void GroomingConsolidationAndReaping_RunTheirTasksThroughTheRepository_ToTheDatabaseConnection()
        {
            var configuration = MonitorSystemConfiguration.GetInstance();
            var delays = configuration.GetType().GetProperties().Where(p => p.Name.Contains("StartupDelay") && p.PropertyType == typeof(int) && p.CanWrite).ToList();
            var saved = delays.ToDictionary(p => p, p => p.GetValue(configuration));
            var trace = new StringWriter();
            var writer = TextWriter.Synchronized(trace);
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            var leases = SiteServicesLeaseStateManager.Instance;
            var workers = new List<MonitorWorker>();
            using (var controller = new ConfigurationServiceFixture())
            using (var ism = IsmFactory.Create(FmaNullLog.Instance, ConfigurationServiceFixture.MachineSid, Guid.Empty))
            try
            {
                // As the service joins them (MonitorServiceRunner.RegisterServices): the feature checks that the repository
                // asks for its retention days go through the ISM, with the site configured as MonitorLogic reports it.
                IsmFactory.Initialize(ism, ConfigurationServiceFixture.ServiceGroupUid, new[] { new ServiceInstance { Address = controller.Address, ServiceGroupUid = ConfigurationServiceFixture.ServiceGroupUid } });
                FeatureCheck.InitializeInterServiceManager(ism, new SiteConfigured());
                delays.ForEach(p => p.SetValue(configuration, 1));
                DatabaseContext.ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=Monitor;User ID=monitor;Password=none;Connect Timeout=2";
                leases.SetGroomingLease(true);
                leases.SetConsolidationLease(true);
                leases.SetResolutionLease(true);
                workers.AddRange(new MonitorWorker[] { new GroomingWorker(), new ConsolidationWorker(), new ReapingWorker() });
                workers.ForEach(w => w.StartWorker());
                var awaited = new[] { "GroomSessionData", "ConsolidateSessionData", "ReapSessionData" }; // one task of each worker
                for (int i = 0; i < 400 && !awaited.All(task => Text(trace, writer).Contains("Error running " + task + ".")); i++)
                {
                    Thread.Sleep(250);
                }

                // Each task that ran failed at the database's connection, none before it: in DataManagementRepository
                // (RepositoryException), or, for the process-usage grooming, at the worker's count of machines before it.
                var failures = Regex.Matches(Text(trace, writer), @"Error running (\w+)\. (.*)").Cast<Match>().ToList();
                Assert.All(awaited, task => Assert.Contains(failures, f => f.Groups[1].Value == task
                    && f.Groups[2].Value.StartsWith("Obrotro.Monitor.Repository.RepositoryException: " + task + " failed. ---> " + OpenFailed)));
                Assert.All(failures, f => Assert.Matches(@"^(Obrotro\.Monitor\.Repository\.RepositoryException: \w+ failed\. ---> )?" + Regex.Escape(OpenFailed), f.Groups[2].Value));
            }
            finally
            {
                workers.ForEach(w => w.StopWorker());
                FeatureCheck.InitializeInterServiceManager(null, null);
                Trace.Listeners.Remove(listener);
                leases.SetGroomingLease(false);
                leases.SetConsolidationLease(false);
                leases.SetResolutionLease(false);
                DatabaseContext.ConnectionString = null;
                foreach (var delay in saved)
                {
                    delay.Key.SetValue(configuration, delay.Value);
                }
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
    }
}
