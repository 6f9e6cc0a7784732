namespace Obrotro.Tests.Part082
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Repository;
    using Xunit;

    /// <summary>
    /// The data management workers, with the leases held as the single-site service holds them and the least startup
    /// delay (a minute) in the Monitor's settings: each schedules its DataManagementTasks, whose DataManagementRepository step fails at
    /// the connection to the database (on 127.0.0.1, where none answers) and is logged and retried.
    /// </summary>
    [Collection("Registry")] // the settings, the leases and the database's address are the process's
    public class DataManagementTests
    {
        [Fact]
        public void GroomingConsolidationAndReaping_RunTheirTasks_AndRetryThemWhenTheDatabaseFails()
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
            try
            {
                delays.ForEach(p => p.SetValue(configuration, 1));
                DatabaseContext.ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=Monitor;User ID=monitor;Password=none;Connect Timeout=2";
                leases.SetGroomingLease(true);
                leases.SetConsolidationLease(true);
                leases.SetResolutionLease(true);
                workers.AddRange(new MonitorWorker[] { new GroomingWorker(), new ConsolidationWorker(), new ReapingWorker() });
                workers.ForEach(w => w.StartWorker());
                var awaited = new[] { "Error running GroomSessionData", "Error running Consolidate", "Error running Reap" };
                for (int i = 0; i < 400 && !awaited.All(Text(trace, writer).Contains); i++)
                {
                    Thread.Sleep(250);
                }

                Assert.All(awaited, text => Assert.Contains(text, Text(trace, writer)));
            }
            finally
            {
                workers.ForEach(w => w.StopWorker());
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
