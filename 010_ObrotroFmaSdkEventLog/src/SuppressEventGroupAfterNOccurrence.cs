using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;


namespace Obrotro.Fma.Sdk.EventLog
{
using Obrotro.Fma.Sdk.Utilities;

/// <summary>                                                                                       
/// Registers that the event group which has this behavior should be                                
/// suppressed after the message is seen <emph>n</emph> times within                                
/// a specified time span.  Once the event is throttled, the supply                                 
/// of an idle reset period will cause the logger to log a configured message                       
/// and remove throttling from the event group task if the time elapsed since                       
/// the last recent instance of the message exceeds said idle reset period.                         
/// <p>The instance of the EventLogManager in question will automatically                           
/// throttle the event as soon as the number of instances of a registered                           
/// message in the messages queue reaches the value of 'n'.  It will also                           
/// write a configured message stating that the event group has been throttled.                     
/// </p>    
///                                                                                                
/// </summary>                                                                                      
public class SuppressEventGroupAfterNOccurrence:IThrottlingBehaviour
{
    /// <summary>
    /// Number of unexpired occurrences already in the history that triggers throttling on the next
    /// event; with n = 3 the fourth event inside the period is the one suppressed.
    /// </summary>
    private int               m_eventThreshold;
    private TimeSpan          m_idleResetPeriod;
    private long              m_idleResetMessage;
    private Enum              m_idleResetMessageEnum;
    private object[]          m_idleResetMessageArguments;
    private TimeSpan          m_throttleThresholdPeriod;
    private long              m_throttleThresholdReachedMessage;
    private Enum              m_throttleThresholdReachedMessageEnum;
    private object[]          m_throttleThresholdMessageArguments;
    /// <summary>
    /// Read and written under m_stateLock, since the timed reset runs on the work item manager
    /// thread while detections arrive on callers' threads.
    /// </summary>
    private bool              m_isThrottled;
    /// <summary>
    /// Kept in arrival order, oldest first; DiscardExpiredOccurrences depends on that order to stop
    /// at the first entry still inside the period.
    /// </summary>
    private List<DateTime>    m_occurrenceHistory;
  
    /// <summary>
    ///  Creates the behavior object with no arguments associated with the event/message
    ///  that is used for the throttling threshold message
    /// </summary>
    /// <param name="n">The number of occurrences that will throttle the event</param>
    /// <param name="throttleThresholdPeriod">The amount of it it will take to be throttled (below n instance occur)</param>
    /// <param name="throttleThresholdReachedMessage">The event message that will be output when the throttling occurs.
    ///                                               This message should subsequently not show up in the messages (i.e.,
    ///                                               throttled when the cause of the error message is removed.</param>
    /// <param name="idleResetPeriod">While the event is throttled, this is the timespan at which no instance of the
    ///                               event having been recently seen needs to elapse before the event has its throttling
    ///                               removed</param>
    /// <param name="idleResetMessage">When the event task has had its throttling removed, this is the event message
    ///                                that wil be logged to advise that the task is no longer throttled</param>
    public SuppressEventGroupAfterNOccurrence(int    n,
                                              TimeSpan throttleThresholdPeriod,
                                              Enum   throttleThresholdReachedMessage,
                                              TimeSpan idleResetPeriod,
                                              Enum   idleResetMessage):
        this(n,throttleThresholdPeriod,throttleThresholdReachedMessage,null,idleResetPeriod,idleResetMessage,null)
    { }

    /// <summary>
    /// Creates the behavior object with arguments for the throttling threshold message, but
    /// with no idle reset message, so thus no arguments for that message
    /// </summary>
    /// <param name="n">The number of occurrences that will throttle the event</param>
    /// <param name="throttleThresholdPeriod">The amount of it it will take to be throttled (below n instance occur)</param>
    /// <param name="throttleThresholdReachedMessage">The Event message that will be output when throttling occurs.
    ///                                                This Message isn't get subsequently logged when throttled (i.e.,
    ///                                                it is only output if there are no instances of it when throttling is removed</param>
    /// <param name="throttlingMessageArgs">The arguments suppied to the threshold message</param>
    /// <param name="idleResetPeriod"> While the event is throttled, this is the timespan at which no instance of the
    ///                               event having been recently seen needs to elapse before the event has its throttling
    ///                               removed</param>
    public SuppressEventGroupAfterNOccurrence(int     n,
                                              TimeSpan throttleThresholdPeriod,
                                              Enum    throttleThresholdReachedMessage,
                                              object[]    throttlingMessageArgs,
                                              TimeSpan idleResetPeriod):
        this(n,throttleThresholdPeriod,throttleThresholdReachedMessage,throttlingMessageArgs,idleResetPeriod,null,null)
    { }


    /// <summary>
    /// Guards m_isThrottled and m_occurrenceHistory across the detection path and the timed reset
    /// callback.
    /// </summary>
    private Object m_stateLock = new Object();

    /// <summary>
    ///  Full constructor to create an instance of this object.   This creator allows for the
    ///  supply of arguments for both the throttle threshold message and the idle reset message
    /// </summary>
    /// <param name="n">The number of occurrences that will throttle the event</param>
    /// <param name="throttleThresholdPeriod">The amount of it it will take to be throttled (below n instance occur)</param>
    /// <param name="throttleThresholdReachedMessage">The event message that will be output when the throttling occurs.
    ///                                               This message should subsequently not show up in the messages (i.e.,
    ///                                               throttled when the cause of the error message is removed.</param>
    /// <param name="throttlingMessageArgs">Arguments for the throttle threshold message, if any</param>
    /// <param name="idleResetPeriod">While the event is throttled, this is the timespan at which no instance of the
    ///                               event having been recently seen needs to elapse before the event has its throttling
     ///                             removed</param>
    /// <param name="idleResetMessage">When the event task has had its throttling removed, this is the event message
    ///                                that wil be logged to advise that the task is no longer throttled</param>
    /// <param name="idleResetMessageArgs">Arguments for the idle reset message, if any</param>
    public SuppressEventGroupAfterNOccurrence(int     n,
                                              TimeSpan throttleThresholdPeriod,
                                              Enum    throttleThresholdReachedMessage,
                                              object[]    throttlingMessageArgs,
                                              TimeSpan idleResetPeriod,
                                              Enum    idleResetMessage,
                                              object[]    idleResetMessageArgs)
    {
        m_eventThreshold = n;
        m_throttleThresholdPeriod = throttleThresholdPeriod;
        m_throttleThresholdReachedMessageEnum = throttleThresholdReachedMessage;
        // Both message ids are converted eagerly, so the constructor throws if the enum value does
        // not fit in a long.
        m_throttleThresholdReachedMessage = Convert.ToInt64(throttleThresholdReachedMessage,CultureInfo.InvariantCulture);
        if (throttlingMessageArgs == null)
        {
           // Replaced with an empty array so the warning logged on throttling never passes null
           // arguments.
           throttlingMessageArgs = new  object [0];
        }
        m_throttleThresholdMessageArguments = throttlingMessageArgs;

        m_idleResetPeriod = idleResetPeriod;
        m_idleResetMessageEnum = idleResetMessage;
        // Convert.ToInt64 of a null enum yields 0, so a missing idle reset message leaves an id of
        // 0 that is never logged because the enum field is checked first.
        m_idleResetMessage = Convert.ToInt64(idleResetMessage,CultureInfo.InvariantCulture);
        // Arguments are only defaulted when a reset message exists; with no message they stay null
        // and are never used.
        if (m_idleResetMessageEnum != null)
        {
           if(idleResetMessageArgs == null)
           {
              idleResetMessageArgs = new object[0] ;
           }
        }
        m_idleResetMessageArguments = idleResetMessageArgs;
        m_occurrenceHistory = new List<DateTime>();
    }

    /// <summary>
    /// Matches TimedEventLogWorkItemHandler and runs on the work item manager thread once the idle
    /// reset period passes with no new occurrence.
    /// </summary>
    internal void RemoveThrottleForEventGroup(string timedWorkItemId, IEventLogManager eventLogManager)
    {
        if (m_idleResetMessageEnum!=null)
        {
            // Logged outside the lock so a slow event log write does not hold up detections
            // waiting on m_stateLock.
            eventLogManager.LogEvent(EventLogEntryType.Information, m_idleResetMessage, m_idleResetMessageArguments);
        }
        lock (m_stateLock) 
        {
            m_isThrottled = false;
        }
    }

    /// <summary>
    /// Drops leading entries older than the threshold period. Example: period 10 s, now 12:00:15,
    /// history 12:00:01, 12:00:04, 12:00:08 keeps only 12:00:08.
    /// </summary>
    private void DiscardExpiredOccurrences(DateTime now)
    {
       List<DateTime> itemsToDiscard = new List<DateTime>();
       foreach (DateTime item in m_occurrenceHistory)
       {
           // An entry exactly one period old still counts; the loop stops at the first kept entry
           // because later ones are newer.
           if ((now - item) <= m_throttleThresholdPeriod) 
           {
              break;
           }
           itemsToDiscard.Add(item);
       }

       // Removal happens in a second pass because a List cannot be changed while it is being
       // enumerated.
       foreach (DateTime item in itemsToDiscard) 
       {
           m_occurrenceHistory.Remove(item);
       }
    }

    /// <summary>
    /// Called with m_stateLock held, from ShouldLogDetectedEvent only.
    /// </summary>
    private void LogEventOccurrence(EventDetails detectedEvent)
    {
        // Once we throttle, we discard the
        // occurrence history as, while the event remains 
        // throttled, only occurrences arriving within
        // the next idle reset period are of interest to us.
        if (m_isThrottled)
        {
            // While throttled the history keeps only the latest occurrence, so after the reset
            // counting starts again almost from zero.
            m_occurrenceHistory.Clear();
        }

        // Record this instance as an occurrence we're tracking.
        m_occurrenceHistory.Add(detectedEvent.Time);
    }

    /// <summary>
    ///Method employded by a given instance of the EventLogManager to tell it if the event in question
    ///should be logged. It is invoked by a DetectInfo, Warning or Error calls
    /// (Note:  This is a public method, but <emph>NOT MEANT TO BE CALLED</emph> by 
    ///         client code)
    /// </summary>
    /// <param name="manager">the reference to the EventLogManager calling this method</param>
    /// <param name="eventGroupId">the event group getting this behavior added</param>
    /// <param name="detectedEvent">event already detected</param>
     /// <returns>Boolean (true if event should be logged</returns>
    /// <exception cref="ArgumentNullException">if 'manager' or 'detectedEvent' are null</exception>
    public bool ShouldLogDetectedEvent(IEventLogManager manager,
                                       string eventGroupId,
                                       EventDetails detectedEvent)
    {
        if (detectedEvent == null)
        {
            throw new ArgumentNullException("detectedEvent");
        }
        if (manager == null)
        {
            throw new ArgumentNullException("manager");
        }

        // Defaults to suppress; only the below-threshold path sets it to true, so every event seen
        // while throttled is dropped.
        bool logEvent = false;
        lock (m_stateLock)
        {
            // If we are not already throttled, we need to determine
            // if the number of recent occurrences hits the threshold
            // with which we throttle.  

            // At the same time we record the occurrence history
            // and assuming the event isn't going to throttled, it
            // will be logged.
            if (!m_isThrottled)
            {
                // Remove any expired occurrences from our history.
                DiscardExpiredOccurrences(detectedEvent.Time);

                // Check to see if the current event instance would
                // bring our number of occurrences to the throttling
                // threshold.
                if (m_occurrenceHistory.Count < m_eventThreshold)
                {
                    logEvent = true;
                }
                else
                {
                    // If so, log the occurrence message, indicating we are
                    // treating the event group with throttling
                    Log.TraceMsg("Exceeded throttle limit, output throttling message {0}",m_throttleThresholdReachedMessageEnum);
                    // The throttle warning is written for the event that crosses the threshold,
                    // while that event itself is not logged.
                    manager.LogEvent(EventLogEntryType.Warning,
                                     m_throttleThresholdReachedMessage,
                                     m_throttleThresholdMessageArguments);

                    // Remember we've throttled this event group
                    m_isThrottled = true;
                }
            }

            // Runs for the event that just throttled and every later one, so each new occurrence
            // pushes the reset back by a full idle period.
            if (m_isThrottled)
            {
                // Ensure that we have a work item to eventually take us out of throttling
                // if no recent instances of the event group are seen within the time span
                // of the reset idle period.  

                // We always reschedule the work item, which replaces any
                // existing work item for this event group.
                TimedEventLogWorkItem item = new TimedEventLogWorkItem(eventGroupId,
                                                                      detectedEvent.Time+m_idleResetPeriod,
                                                                      RemoveThrottleForEventGroup);
                // The work item is keyed by event group id, so this replaces rather than adds to
                // any pending reset for the same group.
                manager.AddOrUpdateTimedWorkItem(item);
            }

            // Recorded after the threshold check, so the current event never counts toward its own
            // decision.
            LogEventOccurrence(detectedEvent);
        }
        return logEvent;
    }
  }
}
