/*
 * Exercises how PollingQueue merges requests. Requests queued for the same type combine their id
 * lists, and a request with a null list (all items) absorbs the others. PollingQueue is static and
 * shared, so Next skips requests of other types that other tests may have queued, and bounds its
 * wait with a 5-second cancellation token.
 */
namespace Obrotro.Tests.Part034
{
    using System.Threading;
    using Obrotro.Monitor.Common;
    using Xunit;

    public class PollingQueueTests
    {
        /// <summary>Requests for one type merge their ids while queued, and a request for all of them wins.</summary>
        [Fact]
        public void QueuedRequestsOfOneType_MergeTheirIds_AndAllWins()
        {
            PollingQueue.AddToQueue<PollingQueueTests>(new[] { "a", "b" });
            PollingQueue.AddToQueue<PollingQueueTests>(new[] { "b", "c" });
            // The shared "b" appears once, and ids keep the order they were first added.
            Assert.Equal(new[] { "a", "b", "c" }, Next().ItemIds);

            PollingQueue.AddToQueue<PollingQueueTests>(new[] { "a" });
            PollingQueue.AddToQueue<PollingQueueTests>(null);
            PollingQueue.AddToQueue<PollingQueueTests>(new[] { "d" });
            // The null request wins even over "d", which was queued after it.
            Assert.Null(Next().ItemIds);
        }

        private static PollingRequestItem Next()
        {
            using (var timeout = new CancellationTokenSource(5000))
            {
                PollingRequestItem item;
                // Requests of other types are taken off the queue and dropped; the loop ends at
                // the first request for this test's type.
                while ((item = PollingQueue.GetNextRequest(timeout.Token)).ItemType != typeof(PollingQueueTests))
                {
                }

                return item;
            }
        }
    }
}
