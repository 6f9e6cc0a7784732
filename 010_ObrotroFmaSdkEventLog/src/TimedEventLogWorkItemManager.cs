using System;
using System.Collections.Generic;
using System.Threading;


namespace Obrotro.Fma.Sdk.EventLog
{
using Obrotro.Fma.Sdk.Utilities;

/// <summary>                                                                                       
/// This class provides a means to schedule timed work items.                                       
/// </summary>                                                                                      
public class TimedEventLogWorkItemManager 
: ITimedEventLogWorkItemManager ,IDisposable
{
    private Thread m_processWorkItemThread;
    
    /// <summary>
    /// Set by Dispose on another thread and read by the loop without a lock or volatile marking.
    /// </summary>
    private bool isTerminating;

    private IEventLogManager m_eventLogManager;

    private ITimerFactory m_timerFactory;

    /// <summary>
    /// Minimum time to allow the manager thread to sleep before
    /// checking to re-read the clock in the loop
    /// </summary>
    private static readonly TimeSpan minWakeupTimePeriod = TimeSpan.FromSeconds(1);

    public TimedEventLogWorkItemManager (IEventLogManager manager)
        : this(manager, new Win32TimerFactory ()) {}

    //object lock
    private Dictionary<Object, TimedEventLogWorkItem> m_workItems = new Dictionary<Object, TimedEventLogWorkItem>();
    private object m_syncLock = new object ();

    //signal events
    private ManualResetEvent m_workItemDueEvent = new ManualResetEvent (false);
    private ManualResetEvent m_threadSleepingEvent = new ManualResetEvent (false);
    private AutoResetEvent m_threadGated = new AutoResetEvent (false);
    /// <summary>
    /// Starts set, so the loop is not held until EnableThreadGate resets it.
    /// </summary>
    private ManualResetEvent m_threadGate = new ManualResetEvent (true);

    internal TimedEventLogWorkItemManager (IEventLogManager manager, ITimerFactory timerFactory)
    {
        m_eventLogManager = manager;
        // The thread starts in the constructor, so items can be added immediately; it is a
        // background thread and will not keep the process alive.
        m_processWorkItemThread = new Thread(ProcessWorkItemThreadBody);
        m_processWorkItemThread.Name = "TimeedEventLogWorkItemManager Processing Thread";
        m_processWorkItemThread.IsBackground = true;
        m_timerFactory = timerFactory;
        m_processWorkItemThread.Start ();
    }

    internal WaitHandle ThreadSleepingHandle
    {
        get {return m_threadSleepingEvent; }
    }

    /// <summary>
    /// Upper bound on how long a gated loop waits, so a gate that is never opened cannot stall
    /// processing forever.
    /// </summary>
    const int m_gatePanicTimeoutMs = 10000;
    private bool m_threadGateEnabled;

    internal void EnableThreadGate ()
    {
        m_threadGateEnabled = true;
        m_threadGate.Reset ();
    }
    /// <summary>
    /// Waits for the loop to reach the gate, then opens it and waits for the loop to report
    /// sleeping again, giving one controlled iteration.
    /// </summary>
    internal bool WaitGatedIteration (int timeoutMs)
    {
        // There is a race here but the risk is low impact.
        // It *may* be either the current iteration that sets
        // the event, or a subsequently queued work item.
        if (!m_threadGated.WaitOne (timeoutMs))
        {
            return false;
        }
        return WaitHandle.SignalAndWait (m_threadGate, m_threadSleepingEvent, 
                                        timeoutMs, false);
    }


    //Resets the thread gate, so a gated thread waits again before its next iteration.

    internal void ReleaseGate ()
    {
        m_threadGate.Reset ();
    }


    /// <summary>
    /// Used to add a new work item, or to update an existing work item with the same
    /// workItem.Key
    /// </summary>
    /// <param name="workItem">
    /// The work item to add or update
    /// </param>

    public void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem)
    {
        // Both paths store the item under its key, so only one pending item exists per key and the
        // newer fire time wins.
        lock (m_syncLock)
        {
            if (!m_workItems.ContainsKey(workItem.Key))
            {
                m_workItems.Add(workItem.Key, workItem);
            }
            else
            {
                m_workItems[workItem.Key] = workItem;
            }
        }
        // Set outside the lock to wake the sleeping loop so a new earlier fire time is honoured
        // without waiting out the old sleep.
        m_workItemDueEvent.Set();
    }

    private void ProcessWorkItemThreadBody ()
    {  
        while(! isTerminating)
        {
            List<TimedEventLogWorkItem> workItemsToExecute = new List<TimedEventLogWorkItem> ();
            
            //Need to process the earliest time that any event needs to fire in order to sleep for an appropriate amount of time
            DateTime nextStopTime = DateTime.MaxValue;
            DateTime now = m_timerFactory.Now;

            lock (m_syncLock)
            {
                // Due items are collected and removed under the lock, but invoked after it is
                // released so a handler can add a new item without deadlock.
                foreach (Object key in m_workItems.Keys)
                {
                    TimedEventLogWorkItem item = m_workItems [key];
                    if (now >= item.FireTime)
                    {
                        workItemsToExecute.Add(item);
                    }
                    else if (nextStopTime > item.FireTime)
                    {
                        // Tracks the earliest fire time still pending; stays MaxValue when nothing
                        // is pending.
                        nextStopTime = item.FireTime;
                    }
                }

                foreach (TimedEventLogWorkItem item in workItemsToExecute)
                {
                    m_workItems.Remove(item.Key);
                }
            }

            //Handle execution of the timed event log work item


            foreach (TimedEventLogWorkItem item in workItemsToExecute)
            {

                // One failing handler is traced and the rest still run, so the thread keeps going.
                try
                {
                    //Invoke the work item
                    item.Action.Invoke(item.Key, m_eventLogManager);
                }
                catch (Exception e)
                {
                    Log.TraceErr(
                        "An error has occured while processing timed event log message event {0}, {1}",
                        item, e);
                }
            }


            //Compute the sleep time, then signal that the thread is sleeping

            TimeSpan timeToSleep = nextStopTime - now;

            //some time will almost surely have elapsed since we determined now.
            if (timeToSleep < minWakeupTimePeriod)
            {
                timeToSleep = minWakeupTimePeriod;
            }

            int msTimeToSleep;
            // Spans beyond Int32.MaxValue milliseconds (about 24.8 days) cannot be passed as a
            // timeout, so the wait becomes infinite until woken.
            if (timeToSleep.TotalMilliseconds > Int32.MaxValue)
            {
                msTimeToSleep = Timeout.Infinite;
            }
            else
            {
                msTimeToSleep = (int)timeToSleep.TotalMilliseconds;
            }

            // Signals that the thread is asleep while beginning the wait, letting observers of
            // ThreadSleepingHandle know the iteration finished.
            m_timerFactory.SignalAndWait(m_threadSleepingEvent, m_workItemDueEvent,
                               msTimeToSleep);
            // Both events are manual reset, so they must be reset here or the next wait would
            // return immediately.
            m_workItemDueEvent.Reset();
            m_threadSleepingEvent.Reset();
            // If gating is enabled, we won't wake until it's explicitly opened
            // again, or until we've been terminated
            if (m_threadGateEnabled && !isTerminating)
            {
                 // Signals that this iteration is gated and waits for the gate, giving up after
                 // the panic timeout.
                 if (!WaitHandle.SignalAndWait (m_threadGated, m_threadGate, m_gatePanicTimeoutMs, false))
                 {
                    Log.TraceErr ("ProcessWorkItemThreadBody: Gate wait timed out");
                 }
            }
        }
    
    }

    /// <summary>
    /// Release managed resources.
    /// </summary>
    public void Dispose ()
    {
        Dispose (true);
        GC.SuppressFinalize (this);
    }

    /// <summary>
    /// Dispose pattern.
    /// </summary>
    /// <param name="disposing">
    /// Whether or not the method call is due to explicit disposing
    /// as opposed to during garbage collection
    /// </param>

    protected virtual void Dispose (bool disposing)
    {
        if (disposing)
        {
            //Join the work item processing thread
            isTerminating = true;
            if (m_processWorkItemThread != null)
            {
                //Wake it up if necessary and kill the thread
                m_workItemDueEvent.Set ();
                // Blocks until any handler still running completes; a handler that never returns
                // would hang Dispose.
                m_processWorkItemThread.Join ();
                m_processWorkItemThread = null;
            }

            //Release the underlying event handle resources if they are not disposed, but are non-null
            if (m_workItemDueEvent != null)
            {
                // Set before Close so any thread still waiting on these handles is released rather
                // than left blocked.
                m_workItemDueEvent.Set ();
                m_workItemDueEvent.Close ();
                m_workItemDueEvent = null;
            }
            if (m_threadSleepingEvent != null)
            {
                m_threadSleepingEvent.Set ();
                m_threadSleepingEvent.Close ();
                m_threadSleepingEvent = null;
            }
            if (m_threadGated != null)
            {
                m_threadGated.Set ();
                m_threadGated.Close ();
                m_threadGated = null;
            }
            if (m_threadGate != null)
            {
                m_threadGate.Set ();
                m_threadGate.Close ();
                m_threadGate = null;
            }
        }
    }
  }
}
