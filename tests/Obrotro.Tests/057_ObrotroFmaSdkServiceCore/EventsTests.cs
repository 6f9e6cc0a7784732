/*
 * Checks that Events, given a RegistryAccess opened on a test key, writes service events into a
 * local event log under the source Test057, and that a repeated connectivity-lost event is written
 * only once.
 */
namespace Obrotro.Tests.Part057
{
    using System;
    using System.Linq;
    using Obrotro.Fma.Sdk.Registry;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Tests.Accessors;
    using Obrotro.Tests.Part010;
    using Xunit;

    [Collection("EventLog")]
    public class EventsTests
    {
        /// <summary>
        /// The service's events reach the event log under its source; with no EventLogControl values in the
        /// registry, repeats in the service-startup groups are suppressed.
        /// </summary>
        [Fact]
        public void ServiceEventsReachTheEventLog()
        {
            using (var store = new LocalEventLog())
            using (var registry = new RegistryAccess())
            using (new PolicyValues().Keep(@"Software\Obrotro\XDservices\Test057"))
            {
                registry.Initialize(@"Software\Obrotro\XDservices\Test057", null, false);
                var events = new Events(registry, "Test057");

                events.RaiseServiceStarted();
                events.RaiseDatabaseConnectivityLost("db1", typeof(TimeoutException));
                events.RaiseDatabaseConnectivityLost("db1", typeof(TimeoutException));

                // Each entry becomes its instance id, a colon and its replacement strings joined
                // by commas, so an event with no strings ends in a bare colon.
                var written = store.Entries("Test057").Select(e => e.InstanceId + ":" + string.Join(",", e.ReplacementStrings));
                // Three raises give two entries, because the second identical connectivity-lost
                // call writes nothing.
                Assert.Equal(new[] { "1000:", "1201:db1,System.TimeoutException" }, written.ToArray());
            }
        }
    }
}
