namespace Obrotro.Tests.Part034
{
    using System;
    using System.Threading;
    using Obrotro.Monitor.Common;
    using Xunit;

    public class MonitorSchedulerTests
    {
        /// <summary>A zero interval runs the task, and a task whose callback is a static method can be cancelled.</summary>
        [Fact]
        public void ZeroIntervalRuns_AndStaticCallbackIsCancelled()
        {
            using (var ran = new ManualResetEventSlim())
            {
                Assert.True(MonitorScheduler.Instance.Schedule(state => ran.Set(), null, TimeSpan.Zero) >= 0);
                Assert.True(ran.Wait(5000));
            }

            int token = MonitorScheduler.Instance.Schedule(Nothing, null, TimeSpan.FromHours(1));
            Assert.True(MonitorScheduler.Instance.Cancel(token));
        }

        private static void Nothing(object state)
        {
        }
    }
}
