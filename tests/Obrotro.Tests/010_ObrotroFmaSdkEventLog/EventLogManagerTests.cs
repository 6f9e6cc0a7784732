namespace Obrotro.Tests.Part010
{
    using System.Linq;
    using Obrotro.Fma.Sdk.EventLog;
    using Xunit;

    [Collection("EventLog")]
    public class EventLogManagerTests
    {
        private enum Ids
        {
            DatabaseLost = 1201,
            WorkflowError = 1002,
        }

        /// <summary>
        /// Events that their groups' throttling lets through reach the event log: a repeat of the message last logged
        /// is dropped, a changed one is not; the first two events of a SuppressFirstNEvents(2) group are dropped. The ETW
        /// descriptor is left empty: no ETW session listens here, so the classic event log is written.
        /// </summary>
        [Fact]
        public void ThrottledEventsReachTheEventLog()
        {
            using (var store = new LocalEventLog())
            {
                var manager = new EventLogManager("Test010");
                manager.AddEventGroup("Connectivity", new SuppressRepeatedMessage());
                manager.AddEventGroup("Workflow", new SuppressFirstNEvents(2));

                manager.DetectedError("Connectivity", Ids.DatabaseLost, default, "db1");
                manager.DetectedError("Connectivity", Ids.DatabaseLost, default, "db1");
                manager.DetectedError("Connectivity", Ids.DatabaseLost, default, "db2");
                for (int i = 1; i <= 3; i++)
                {
                    manager.DetectedWarning("Workflow", Ids.WorkflowError, default, "run" + i);
                }

                var written = store.Entries("Test010").Select(e => e.InstanceId + ":" + string.Join(",", e.ReplacementStrings));
                Assert.Equal(new[] { "1201:db1", "1201:db2", "1002:run3" }, written.ToArray());
            }
        }
    }
}
