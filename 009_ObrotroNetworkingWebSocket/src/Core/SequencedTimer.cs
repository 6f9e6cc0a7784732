using System;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Raises <see cref="DispatchAsync"/> again and again, one run at a time, each run after the next interval of
    /// its <see cref="IIntervalSequencer"/>; <see cref="ScheduleInAsync"/> brings the next run forward.
    /// </summary>
    public sealed class SequencedTimer : IDisposable
    {
        private readonly IIntervalSequencer m_sequencer;
        private readonly string m_tcms;
        private readonly object m_lock = new object();
        private IDeferredSchedulerWorkItem m_workItem;
        private TaskCompletionSource<object> m_nextRun = NewRun();
        private TimeSpan m_lastInterval;
        private bool m_running;
        private bool m_runAgain;
        private bool m_disposed;

        public SequencedTimer(IIntervalSequencer sequencer, string tcms)
        {
            m_sequencer = sequencer ?? throw new ArgumentNullException(nameof(sequencer));
            m_tcms = tcms;
        }

        public event AsyncEventHandler<SequencedTimerEventArgs> DispatchAsync;

        /// <summary>
        /// Schedules the next run in <paramref name="delay"/>, in place of the one scheduled. With
        /// <paramref name="run"/> the interval sequence starts again from its first interval after that run. With
        /// <paramref name="waitForInitialRun"/> the task completes once that run is done (it is canceled when the
        /// timer is disposed first), else at once.
        /// </summary>
        public Task ScheduleInAsync(TimeSpan delay, bool waitForInitialRun, bool run)
        {
            Task nextRun;
            lock (m_lock)
            {
                if (m_disposed)
                {
                    return Tasks.CompletedTask;
                }

                if (run)
                {
                    m_sequencer.Reset();
                    m_lastInterval = TimeSpan.Zero;
                }

                if (m_workItem != null)
                {
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                }

                m_workItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(delay, Tick);
                nextRun = m_nextRun.Task;
            }

            return waitForInitialRun ? nextRun : Tasks.CompletedTask;
        }

        /// <summary>Whoever waits for a run goes on off the timer's thread, which may be a connection's receive pump.</summary>
        private static TaskCompletionSource<object> NewRun()
        {
            return new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private void Tick(object state)
        {
            Task.Run(RunAsync);
        }

        private async Task RunAsync()
        {
            TaskCompletionSource<object> thisRun;
            SequencedTimerEventArgs eventArgs;
            lock (m_lock)
            {
                if (m_disposed)
                {
                    return;
                }

                if (m_running)
                {
                    m_runAgain = true;
                    return;
                }

                m_running = true;
                m_workItem = null;
                thisRun = m_nextRun;
                m_nextRun = NewRun();
                eventArgs = new SequencedTimerEventArgs(m_lastInterval >= m_sequencer.MaxInterval, m_sequencer.MaxInterval);
            }

            try
            {
                var handler = DispatchAsync;
                if (handler != null)
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                Log.Core.TraceError((TC)m_tcms, "SequencedTimer.RunAsync - Error: {0}", exception);
            }
            finally
            {
                lock (m_lock)
                {
                    m_running = false;
                    if (eventArgs.ResetDelay > TimeSpan.Zero)
                    {
                        m_sequencer.Reset();
                    }

                    m_lastInterval = eventArgs.ResetDelay > TimeSpan.Zero ? eventArgs.ResetDelay : m_sequencer.GetNext();
                    // A run scheduled while this one ran stays as it is.
                    if (!m_disposed && m_workItem == null)
                    {
                        m_workItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(m_runAgain ? TimeSpan.Zero : m_lastInterval, Tick);
                    }

                    m_runAgain = false;
                }

                thisRun.TrySetResult(null);
            }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                if (m_disposed)
                {
                    return;
                }

                m_disposed = true;
                if (m_workItem != null)
                {
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                    m_workItem = null;
                }

                m_nextRun.TrySetCanceled();
            }
        }
    }

    /// <summary>One run of a <see cref="SequencedTimer"/>.</summary>
    public class SequencedTimerEventArgs : EventArgs
    {
        public SequencedTimerEventArgs(bool isLongInterval, TimeSpan maxTimeToNextLongIntervalRun)
        {
            IsLongInterval = isLongInterval;
            MaxTimeToNextLongIntervalRun = maxTimeToNextLongIntervalRun;
        }

        /// <summary>True when the run came after the sequencer's longest interval.</summary>
        public bool IsLongInterval { get; }

        /// <summary>The longest interval of the sequence: no later than that the next long-interval run follows.</summary>
        public TimeSpan MaxTimeToNextLongIntervalRun { get; }

        /// <summary>Set by a handler: the sequence starts again from its first interval, and the next run comes after this delay.</summary>
        public TimeSpan ResetDelay { get; set; }
    }
}
