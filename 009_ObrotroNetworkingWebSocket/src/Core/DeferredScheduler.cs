using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
	/// <seealso cref="ThreadPoolDeferredScheduler"/>
	public static class StaticIndependentDeferredScheduler
	{
		public static readonly IndependentDeferredScheduler Instance = new IndependentDeferredScheduler();
	}



	/// <seealso cref="IndependentDeferredScheduler"/>
	public static class StaticThreadPoolDeferredScheduler
	{
		public static readonly ThreadPoolDeferredScheduler Instance = new ThreadPoolDeferredScheduler();
	}



	/// <summary>
	/// Runs work items on threads it creates itself, capped at MaxThreads, with idle threads
	/// retiring after MaxThreadIdleTime.
	/// </summary>
	public sealed class IndependentDeferredScheduler : DeferredScheduler
	{
		/// <summary>
		/// Worker threads are recognized by this name, which includes the instance hash code.
		/// </summary>
		private readonly String WorkerThreadName;

		/// <summary>
		/// Use <see cref="m_newRequestEvent"/> to test if the app is disposed or not.
		/// </summary>
		private int m_requestedCount;

		private AutoResetEvent m_newRequestEvent;

		private readonly Queue<WorkItem> m_pendingUserWorkItems = new Queue<WorkItem>();

		public static readonly TimeSpan DefaultMaxWorkerThreadIdleTime = TimeSpan.FromSeconds(10);

		public static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(10);

		public static Int32 DefaultMaxThreadPoolSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// For example, 4 processors allow 100 worker threads.
				return Environment.ProcessorCount * 25;
			}
		}

		private Int32 m_maxThreads = DefaultMaxThreadPoolSize;

		public Int32 MaxThreads
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_maxThreads;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				// Values below 1 become 1, so at least one worker can always start.
				m_maxThreads = Math.Max(1, value);
			}
		}

		private TimeSpan m_maxThreadIdleTime = DefaultMaxWorkerThreadIdleTime;

		public TimeSpan MaxThreadIdleTime
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_maxThreadIdleTime;
			}
		}

		/// <summary>
		/// 	This wouts to reflect the total size of the thread pool.
		/// 	Always protect reading this field by "lock (m_pendingUserWorkItems) { ... }".
		/// </summary>
		private Int32 m_totalThreads;

		public Int32 TotalThreads
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_totalThreads;
			}
		}

		/// <summary>
		/// 	This should reflect the number of threads that are sitting idle in WorkerThread().
		/// 	Always protect reading this field by "lock (m_pendingUserWorkItems) { ... }".
		/// </summary>
		private Int32 m_availableThreads;

		public Int32 AvailableThreads
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_availableThreads;
			}
		}

		private Thread m_invokerThread;
		private Thread m_prioritizerThread;

		public IndependentDeferredScheduler
		(
			Boolean start = true
		)
		{
			WorkerThreadName = String.Concat("IndependentDeferredScheduler.WorkerThread:", GetHashCode());
			if (start)
			{
				Start();
			}
		}

		public Boolean Start()
		{
			if (m_newRequestEvent != null)
				return false;
			AutoResetEvent newRequestEvent = new AutoResetEvent(false);
			// only throw this "new" away if there's a race between two threads in "Start()"
			if (Interlocked.CompareExchange(ref m_newRequestEvent, newRequestEvent, null) != null)
			{
				newRequestEvent.Close();
				return false;
			}

			m_invokerThread = new Thread(InvokerLoop)
			{
				IsBackground = true,
				Name = "IndependentDeferredScheduler.InvokerLoop",
			};
			m_invokerThread.Start();
			// Blocks until InvokerLoop holds m_sync and has signalled, so the invoker is in place
			// before the prioritizer starts.
			m_newRequestEvent.WaitOne();

			m_prioritizerThread = new Thread(PrioritizerLoop)
			{
				IsBackground = true,
				Name = "IndependentDeferredScheduler.PrioritizerLoop",
			};
			m_prioritizerThread.Start();

			return true;
		}

		/// <exception cref="ObjectDisposedException">'this' has already been Disposed</exception>
		internal sealed override void Enqueue
		(
			WorkItem workItem
		)
		{
			InternalEnqueue(workItem);

			// Only the 0-to-1 transition wakes the prioritizer; later items are drained by its
			// decrement loop.
			if (Interlocked.Increment(ref m_requestedCount) == 1)
			{
				try
				{
					m_newRequestEvent.Set();
				}
				catch (Exception ex)
				{
					// A closed or cleared event after Stop becomes ObjectDisposedException; other
					// exceptions are dropped.
					if (ex is ObjectDisposedException || (ex is NullReferenceException && m_newRequestEvent == null))
					{
						throw new ObjectDisposedException(ToString());
					}
				}
			}
		}

		// wakes up the Invoker thread that sleeps in InvokerLoop()
		internal sealed override void WakeUpInvoker()
		{
			// The caller is expected to hold m_sync, since Pulse throws otherwise.
			Monitor.Pulse(m_sync);
		}

		// if we can't find a spare thread to work on this item then queue the request to be serviced later
		// so prioritizing user work over server work is "best effort <g>"
		internal sealed override void InvokeWorkItem(WorkItem workItem)
		{
			lock (m_pendingUserWorkItems)
			{
				// Queued when idle workers outnumber waiting items, or when the cap is reached;
				// otherwise a new thread is started.
				if (m_availableThreads > m_pendingUserWorkItems.Count || m_totalThreads >= m_maxThreads)
				{
					m_pendingUserWorkItems.Enqueue(workItem);
					Monitor.Pulse(m_pendingUserWorkItems);
					return;
				}
				// Counted under the lock before the thread starts, so concurrent callers cannot go
				// past MaxThreads.
				++m_totalThreads;
			}
			new Thread(WorkerThread)
			{
				IsBackground = true,
				Name = WorkerThreadName,
			}.Start(workItem);
		}

		private void PrioritizerLoop()
		{
			try
			{
				while (true)
				{
					try
					{
						m_newRequestEvent.WaitOne();
					}
					catch (NullReferenceException)
					{
						if (m_newRequestEvent == null)
							return;
						throw;
					}
					catch (ObjectDisposedException)
					{
						return;
					}

					do
					{
						// assert: at least one request has been queued for immediate servicing
						if (!PrioritizeNextRequest())
						{
							// Need to spin around this m_queueQueue.TryDequeue() call to handle this race condition
							//	Thread1							Thread2
							//	--------						--------
							//	Interlocked.Increment()
							//	.									m_queueQueue.TryDequeue()
							//	WaitOne(continue)					spin...
							//	m_queueQueue.TryDequeue(true)		spin...
							//	Execute()							spin...
							//	.									m_queueQueue.TryDequeue(true)
							//	.									Execute()
							SpinWait sw = new SpinWait();
							const Int32 loops = 100 * 1000;
							// For example, 100,000 spins without finding the counted request end
							// the loop with a TimeoutException.
							for (Int32 i = loops; m_newRequestEvent != null; )
							{
								sw.SpinOnce();
								if (PrioritizeNextRequest())
									break;
								if (i-- == 0)
									throw new TimeoutException("UNEXPECTED!!!");
							}
						}
					} while (Interlocked.Decrement(ref m_requestedCount) > 0);
				}
			}
			catch (Exception e)
			{
				if (IsDisposed)
					return;
				Log.Core.TraceError(e.ToString());
			}
		}

		private void InvokerLoop()
		{
			try
			{
				lock (m_sync)
				{
					// Signalled while m_sync is held, so Start continues only after the invoker
					// owns the monitor.
					m_newRequestEvent.Set();
					Monitor.Wait(m_sync, MaxSleep);
					while (m_newRequestEvent != null)
					{
						// sleep until we have work to invoke (and then sleep again)
						// see comments in Enqueue
						Monitor.Wait(m_sync, InvokeDueItems());
					}
				}
			}
			catch (Exception e)
			{
				if (IsDisposed)
					return;
				Log.Core.TraceError(e.ToString());
			}
		}

		protected override TaskScheduler CreateTaskScheduler()
		{
			return new IndependentTaskScheduler(this);
		}

		private sealed class IndependentTaskScheduler : TaskScheduler
		{
			private readonly WaitCallback ExecuteTask;

			private readonly IndependentDeferredScheduler m_threadPool;

			public IndependentTaskScheduler
			(
				IndependentDeferredScheduler threadPool
			)
			{
				m_threadPool = threadPool;
				ExecuteTask = ExecuteTaskImpl;
			}

			[System.Security.SecurityCritical]
			protected override void QueueTask
			(
				Task task
			)
			{
				// "LongRunning" tasks get their own thread because otherwise they would take
				// up an entire worker thread from our small thread pool for an unbounded period of time
				if ((task.CreationOptions & TaskCreationOptions.LongRunning) != 0)
				{
					// Long-running tasks bypass the thread cap and the pending queue.
					new Thread(ExecuteTaskImpl)
					{
						IsBackground = true,
						Name = m_threadPool.WorkerThreadName + ":LongRunning",
					}.Start(task);
					return;
				}

				WorkItem workItem = new WorkItem();
				workItem.m_callBack = ExecuteTask;
				workItem.m_args = task;
				m_threadPool.InvokeWorkItem(workItem);
			}

			[System.Security.SecurityCritical]
			protected override Boolean TryExecuteTaskInline
			(
				Task task,
				Boolean taskWasPreviouslyQueued
			)
			{
				if (taskWasPreviouslyQueued)
					return false; // we can't remove from the queue so return false
				return TryExecuteTask(task);
			}

			protected override IEnumerable<Task> GetScheduledTasks()
			{
				throw new NotSupportedException();
			}

			[System.Security.SecurityCritical]
			private void ExecuteTaskImpl(object state)
			{
				TryExecuteTask((Task)state);
			}
		}

		// From http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx
		//"If you call the Dispose method, any exceptions that are thrown by the Dispose method of a member object are propagated back to the caller."

		///	A more pragmatic implementation (where everything that you could do was done), wouldn't call it "Dispose" but "Close" or something.
		///	But here we're obligated to Dispose of our members, some of them are "IDispose".
		///	Unfortunatlety "IDispose" allows for implementations to propagate exceptions to the caller.
		///	Of course in practice this will probably never occur but you never know
		///	So I've left this warning so if "Dispose" chokes in unfortunate situations you can still see why.

		public override Boolean IsDisposed
		{
			get
			{
				// Stop clears the event, so this becomes true at the start of Stop.
				return m_newRequestEvent == null;
			}
		}

		protected sealed override void Dispose
		(
			Boolean disposing
		)
		{
			try
			{
				if (!disposing)
				{
					return;
				}
				if (IsDisposed)
				{
					return;
				}
				Stop(TimeSpan.FromSeconds(10));
			}
			catch (Exception e)
			{
				Log.Core.TraceError(e.ToString());
			}
		}

		public void Stop()
		{
			Stop(DefaultStopTimeout);
		}

		public void Stop(TimeSpan timeout)
		{
			TimeoutTracker timeoutTracker = new TimeoutTracker(timeout);

			// Clears the event atomically so only one Stop call closes it and joins the threads.
			AutoResetEvent newRequestEvent = Interlocked.CompareExchange(ref m_newRequestEvent, null, m_newRequestEvent);
			if (newRequestEvent != null)
			{
				// Closing the event makes the prioritizer's WaitOne throw ObjectDisposedException,
				// which ends its loop; Interrupt covers other blocking points.
				newRequestEvent.Close();

				m_prioritizerThread.Interrupt();
				m_prioritizerThread.Join(timeoutTracker.TimeLeft);

				lock (m_sync)
				{
					// Wakes the invoker so it sees the null event and leaves its loop.
					Monitor.Pulse(m_sync);
				}
				m_invokerThread.Join(timeoutTracker.TimeLeft);
			}

			Int32 avaialbleThreadCountToTarget;
			// A worker calling Stop cannot wait for itself, so it runs the pending items inline
			// and expects one thread to stay alive.
			if (IsInWorkerThread())
			{
				// if you are calling "Stop" from *within* the threadpool
				// the number of available threads is 1 * the one you are using to execute the stop code!
				avaialbleThreadCountToTarget = 1;
				while (timeoutTracker.HaveTime)
				{
					WorkItem workItem;
					lock (m_pendingUserWorkItems)
					{
						if (m_pendingUserWorkItems.Count <= 0)
						{
							break;
						}
						workItem = m_pendingUserWorkItems.Dequeue();
					}
					ExecuteWorkItem(workItem);
				}
			}
			else
			{
				avaialbleThreadCountToTarget = 0;

				Int32 workItemCountWatchdogMillisecondsDelay = 1;
				while (timeoutTracker.HaveTime)
				{
					lock (m_pendingUserWorkItems)
					{
						if (m_pendingUserWorkItems.Count <= 0)
						{
							break;
						}
					}
					Thread.Sleep(workItemCountWatchdogMillisecondsDelay);
					// The back-off doubles 1, 2, 4 ms and stops growing after 512 ms.
					if (workItemCountWatchdogMillisecondsDelay < 0x200)
					{
						workItemCountWatchdogMillisecondsDelay *= 2;
					}
				}
			}

			Int32 totalThreadWatchdogMillisecondsDelay = 1;
			TimeSpan maxThreadIdleTimeSave = m_maxThreadIdleTime;
			// A zero idle time makes woken idle workers time out and exit, so the thread count
			// falls.
			m_maxThreadIdleTime = TimeSpan.Zero;
			while (timeoutTracker.HaveTime && m_totalThreads > avaialbleThreadCountToTarget)
			{
				lock (m_pendingUserWorkItems)
				{
					Monitor.PulseAll(m_pendingUserWorkItems);
				}
				Thread.Sleep(totalThreadWatchdogMillisecondsDelay);
				if (totalThreadWatchdogMillisecondsDelay < 0x200)
				{
					totalThreadWatchdogMillisecondsDelay *= 2;
				}
			}
			// Restored so the scheduler can be used again after Stop.
			m_maxThreadIdleTime = maxThreadIdleTimeSave;
		}

		internal Boolean IsInWorkerThread()
		{
			return Thread.CurrentThread.Name == WorkerThreadName;
		}

		private void WorkerThread(object obj)
		{
			// start our loop with the workItem we were given
			WorkItem workItem = (WorkItem)obj;

			try
			{
				// loop executing and/or fetching more work
				while (true)
				{
					// execute the workItem
					ExecuteWorkItem(workItem);
					// Cleared so a finished item and its arguments are not kept alive while the
					// thread waits.
					obj = workItem = null;

					// try to get another workItem off the queue
					lock (m_pendingUserWorkItems)
					{
						if (m_pendingUserWorkItems.Count == 0)
						{
							do
							{
								try
								{
									// Counted as available only while waiting, and always
									// uncounted in finally, even on interrupt.
									++m_availableThreads;
									if (!Monitor.Wait(m_pendingUserWorkItems, m_maxThreadIdleTime))
									{
										if (m_availableThreads > m_pendingUserWorkItems.Count)
										{
											// timeout - any time we wait for any amount of time with nothing to do
											// we should look at killing ourselves safely
											// safely means we should kill oursevles only if there are enough Available
											// that there won't be any user-code waiting on new threads
											// that will result in deadlock!!! (wait for thread x + available = 0)
											// recall if we aren't immediately available then we might place the work
											// on the queue and an already busy thread will get it and if this thread is
											// truly necessary the prioritizer loop will take care of it!
											return;
										}
									}
								}
								finally
								{
									--m_availableThreads;
								}
							} while (m_pendingUserWorkItems.Count == 0);
						}
						workItem = m_pendingUserWorkItems.Dequeue();
					}
				}
			}
			catch (Exception e)
			{
				Log.Core.TraceError(e.ToString());
			}
			finally
			{
				lock (m_pendingUserWorkItems)
				{
					// Runs on every exit path, including idle retirement, so TotalThreads stays
					// accurate.
					--m_totalThreads;
				}
			}
		}

		private static void ExecuteWorkItem(WorkItem workItem)
		{
			try
			{
				// The exchange lets a work item run at most once, even if two threads reach it.
				WaitCallback callBack = Interlocked.Exchange(ref workItem.m_callBack, null);
				if (callBack != null) callBack(workItem.m_args);
			}
			catch (Exception e)
			{
				Log.Core.TraceError(e.ToString());
			}
		}
	}



	/// <summary>
	/// Runs deferred work on the system thread pool and keeps no threads of its own.
	/// </summary>
	public sealed class ThreadPoolDeferredScheduler : DeferredScheduler
	{
		/// <summary>
		/// Use <see cref="m_prioritizerLoop"/> or <see cref="m_invokerLoop"/> to test if the app is disposed or not.
		/// </summary>
		private int m_requestedCount;

		/// <summary>
		/// Use <see cref="m_prioritizerLoop"/> to test if the object is disposed or not.
		/// </summary>
		private WaitCallback m_prioritizerLoop;

		/// <summary>
		/// Use <see cref="m_invokerLoop"/> to test if the object is disposed or not.
		/// </summary>
		private WaitOrTimerCallback m_invokerLoop;

		private RegisteredWaitHandle m_registeredWaitHandle;

		private AutoResetEvent m_invokerEvent = new AutoResetEvent(false);

		public ThreadPoolDeferredScheduler()
		{
			m_prioritizerLoop = new WaitCallback(PrioritizerLoop);
			m_invokerLoop = new WaitOrTimerCallback(InvokerLoop);
			// With executeOnlyOnce set to true each registration fires once, so InvokerLoop has to
			// register again itself.
			m_registeredWaitHandle = ThreadPool.UnsafeRegisterWaitForSingleObject(m_invokerEvent, m_invokerLoop, null, MaxSleep, true);
		}

		/// <exception cref="ObjectDisposedException">'this' has already been Disposed</exception>
		internal sealed override void Enqueue
		(
			WorkItem workItem
		)
		{
			InternalEnqueue(workItem);

			if (Interlocked.Increment(ref m_requestedCount) == 1)
			{
				WaitCallback prioritizerLoop = m_prioritizerLoop;
				if (prioritizerLoop == null)
				{
					throw new ObjectDisposedException(ToString());
				}
				// One prioritizer pass is queued per 0-to-1 transition of the request count.
				ThreadPool.UnsafeQueueUserWorkItem(prioritizerLoop, null);
			}
		}

		// wakes up the Invoker thread that sleeps in InvokerLoop()
		internal sealed override void WakeUpInvoker()
		{
			m_invokerEvent.Set();
		}

		// always defer to ThreadPool - you will never have a chance to run it on the prioritizer thread
		internal sealed override void InvokeWorkItem(WorkItem workItem)
		{
			WaitCallback callBack = Interlocked.Exchange(ref workItem.m_callBack, null);
			// The exchange lets an item go to the pool at most once.
			if (callBack != null) ThreadPool.UnsafeQueueUserWorkItem(callBack, workItem.m_args);
		}

		private void PrioritizerLoop(object state)
		{
			try
			{
				do
				{
					// assert: at least one request has been queued for immediate servicing
					if (!PrioritizeNextRequest())
					{
						// Need to spin around this m_queueQueue.TryDequeue() call to handle this race condition
						//	Thread1							Thread2
						//	--------						--------
						//	Interlocked.Increment()
						//	.									m_queueQueue.TryDequeue()
						//	WaitOne(continue)					spin...
						//	m_queueQueue.TryDequeue(true)		spin...
						//	Execute()							spin...
						//	.									m_queueQueue.TryDequeue(true)
						//	.									Execute()
						SpinWait sw = new SpinWait();
						const Int32 loops = 100 * 1000;
						for (Int32 i = loops; m_prioritizerLoop != null; )
						{
							sw.SpinOnce();
							if (PrioritizeNextRequest())
								break;
							if (i-- == 0)
								throw new TimeoutException("UNEXPECTED!!!");
						}
					}
				} while (Interlocked.Decrement(ref m_requestedCount) > 0);
			}
			catch (Exception e)
			{
				if (IsDisposed)
					return;
				Log.Core.TraceError(e.ToString());
			}
		}

		private void InvokerLoop(object state, Boolean timedOut)
		{
			try
			{
				lock (m_sync)
				{
					TimeSpan waitSpan = InvokeDueItems();
					WaitOrTimerCallback invokerLoop = m_invokerLoop;
					if (invokerLoop != null)
					{
						// Registers again with the wait until the next due item; after Dispose
						// clears the callback this stops.
						m_registeredWaitHandle = ThreadPool.UnsafeRegisterWaitForSingleObject(m_invokerEvent, invokerLoop, null/*not used*/, waitSpan, true);
					}
				}
			}
			catch (Exception e)
			{
				if (IsDisposed)
					return;
				Log.Core.TraceError(e.ToString());
			}
		}

		// From http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx
		//"If you call the Dispose method, any exceptions that are thrown by the Dispose method of a member object are propagated back to the caller."

		///	A more pragmatic implementation (where everything that you could do was done), wouldn't call it "Dispose" but "Close" or something.
		///	But here we're obligated to Dispose of our members, some of them are "IDispose".
		///	Unfortunatlety "IDispose" allows for implementations to propagate exceptions to the caller.
		///	Of course in practice this will probably never occur but you never know
		///	So I've left this warning so if "Dispose" chokes in unfortunate situations you can still see why.

		public override Boolean IsDisposed
		{
			get
			{
				return m_prioritizerLoop == null;
			}
		}

		protected sealed override void Dispose
		(
			Boolean disposing
		)
		{
			try
			{
				if (!disposing)
				{
					return;
				}
				// The lock keeps Dispose from overlapping InvokerLoop registering again.
				lock (m_sync)
				{
					if (IsDisposed)
					{
						return;
					}
					if (m_registeredWaitHandle != null)
					{
						m_registeredWaitHandle.Unregister(m_invokerEvent);
					}
					m_prioritizerLoop = null;
					m_invokerLoop = null;
					// Starting from -1, the next Enqueue increments to 0 instead of 1 and never
					// queues the prioritizer.
					m_requestedCount = -1; // to get exceptions earlier if "something wrong"
					if (m_invokerEvent != null)
					{
						m_invokerEvent.Close();
						m_invokerEvent = null;
					}
				}
			}
			catch (Exception e)
			{
				Log.Core.TraceError(e.ToString());
			}
		}
	}
}
