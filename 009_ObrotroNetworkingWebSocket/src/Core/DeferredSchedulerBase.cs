using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Base of the deferred schedulers: work items wait, ordered by their start time, until they are due; the
    /// derived scheduler's invoker calls <see cref="InvokeDueItems"/> under <see cref="m_sync"/>, which hands each
    /// due item to <see cref="Enqueue"/>; its prioritizer then takes them with <see cref="PrioritizeNextRequest"/>
    /// and runs them through <see cref="InvokeWorkItem"/>.
    /// </summary>
    public abstract class DeferredScheduler : IDisposable
    {
        /// <summary>The longest the invoker sleeps when no item is due sooner.</summary>
        protected static readonly TimeSpan MaxSleep = TimeSpan.FromSeconds(30);

        /// <summary>Guards the requested items; the invoker waits on it.</summary>
        protected readonly object m_sync = new object();

        private readonly SortedSet<WorkItem> m_requested = new SortedSet<WorkItem>(WorkItem.StartTimeComparer);
        private readonly ConcurrentQueue<WorkItem> m_due = new ConcurrentQueue<WorkItem>();
        private long m_sequence;
        private TaskScheduler m_taskScheduler;

        /// <summary>A callback with its argument, due at its start time.</summary>
        internal sealed class WorkItem : IDeferredSchedulerWorkItem
        {
            internal static readonly IComparer<WorkItem> StartTimeComparer = Comparer<WorkItem>.Create((left, right) =>
            {
                int order = left.m_startTime.CompareTo(right.m_startTime);
                return order != 0 ? order : left.m_sequence.CompareTo(right.m_sequence);
            });

            internal WaitCallback m_callBack;
            internal object m_args;
            internal DateTime m_startTime;
            internal long m_sequence;
            internal int m_status;

            public DateTime StartTime => m_startTime;
            public WaitCallback CallBack => m_callBack;
            public object Args => m_args;
            public DeferredSchedulerWorkItemStatus Status => (DeferredSchedulerWorkItemStatus)m_status;
        }

        public abstract bool IsDisposed { get; }

        /// <summary>Schedules tasks onto this scheduler's threads.</summary>
        public TaskScheduler TaskScheduler => LazyInitializer.EnsureInitialized(ref m_taskScheduler, CreateTaskScheduler);

        protected virtual TaskScheduler CreateTaskScheduler()
        {
            return TaskScheduler.Default;
        }

        /// <summary>Runs the callback with its argument once the delay has passed.</summary>
        public IDeferredSchedulerWorkItem ScheduleIn(TimeSpan delay, WaitCallback callBack, object args = null)
        {
            if (callBack == null)
            {
                throw new ArgumentNullException(nameof(callBack));
            }

            var workItem = new WorkItem { m_callBack = callBack, m_args = args };
            Schedule(workItem, delay);
            return workItem;
        }

        /// <summary>A task that completes once the delay has passed, and is canceled by <see cref="TryCancel(Task)"/>.</summary>
        public Task Delay(TimeSpan delay)
        {
            var workItem = new WorkItem();
            var completion = new TaskCompletionSource<bool>(workItem);
            workItem.m_callBack = state => ((TaskCompletionSource<bool>)state).TrySetResult(true);
            workItem.m_args = completion;
            Schedule(workItem, delay);
            return completion.Task;
        }

        /// <summary>Cancels a task of <see cref="Delay"/> that has not completed yet.</summary>
        public bool TryCancel(Task delayTask)
        {
            var workItem = delayTask?.AsyncState as WorkItem;
            if (workItem == null || !TryCancel(workItem))
            {
                return false;
            }

            ((TaskCompletionSource<bool>)workItem.m_args).TrySetCanceled();
            return true;
        }

        /// <summary>Keeps a work item's callback from running; false once it ran, or when it was canceled before.</summary>
        public bool TryCancel(IDeferredSchedulerWorkItem deferredWorkItem)
        {
            var workItem = deferredWorkItem as WorkItem;
            if (workItem == null)
            {
                return false;
            }

            lock (m_sync)
            {
                if (workItem.m_status == (int)DeferredSchedulerWorkItemStatus.Requested && m_requested.Remove(workItem))
                {
                    workItem.m_status = (int)DeferredSchedulerWorkItemStatus.CanceledAfterRequested;
                    workItem.m_callBack = null;
                    return true;
                }
            }

            if (Interlocked.Exchange(ref workItem.m_callBack, null) == null)
            {
                return false;
            }

            workItem.m_status = (int)DeferredSchedulerWorkItemStatus.CanceledAfterActive;
            return true;
        }

        private void Schedule(WorkItem workItem, TimeSpan delay)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(ToString());
            }

            workItem.m_startTime = DateTime.UtcNow + (delay > TimeSpan.Zero ? delay : TimeSpan.Zero);
            lock (m_sync)
            {
                workItem.m_sequence = ++m_sequence;
                m_requested.Add(workItem);
                // Only a new first item changes how long the invoker has to sleep.
                if (ReferenceEquals(m_requested.Min, workItem))
                {
                    WakeUpInvoker();
                }
            }
        }

        /// <summary>
        /// Hands every due item to <see cref="Enqueue"/> and returns how long the invoker may sleep until the next
        /// one. The caller holds <see cref="m_sync"/>.
        /// </summary>
        internal TimeSpan InvokeDueItems()
        {
            while (m_requested.Count > 0)
            {
                var workItem = m_requested.Min;
                var wait = workItem.m_startTime - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    // Rounded up to whole milliseconds, so the invoker does not wake just before the item is due.
                    return wait < MaxSleep ? TimeSpan.FromMilliseconds(Math.Ceiling(wait.TotalMilliseconds)) : MaxSleep;
                }

                m_requested.Remove(workItem);
                workItem.m_status = (int)DeferredSchedulerWorkItemStatus.Active;
                Enqueue(workItem);
            }

            return MaxSleep;
        }

        /// <summary>Queues a due item for the prioritizer.</summary>
        internal void InternalEnqueue(WorkItem workItem)
        {
            m_due.Enqueue(workItem);
        }

        /// <summary>Runs the next due item; false when none is queued yet.</summary>
        internal bool PrioritizeNextRequest()
        {
            WorkItem workItem;
            if (!m_due.TryDequeue(out workItem))
            {
                return false;
            }

            if (workItem.m_callBack != null)
            {
                InvokeWorkItem(workItem);
                Interlocked.CompareExchange(ref workItem.m_status, (int)DeferredSchedulerWorkItemStatus.Invoked, (int)DeferredSchedulerWorkItemStatus.Active);
            }

            return true;
        }

        internal abstract void Enqueue(WorkItem workItem);

        internal abstract void WakeUpInvoker();

        internal abstract void InvokeWorkItem(WorkItem workItem);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }
}
