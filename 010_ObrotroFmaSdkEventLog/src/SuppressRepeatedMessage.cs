using System;
using System.Diagnostics;
using System.Globalization;
namespace Obrotro.Fma.Sdk.EventLog
{
    /// <summary>                                                                               
    /// the enums of various types of comparison                                                
    /// You can use the bitwise operation for these enum                                                 
    /// </summary>                    
    [Flags]
    public enum EventComparisonCriteria
    {
        /// <summary>
        /// None is 0 and EventId is 1, EventArgs 2, All 3, so All is exactly EventId | EventArgs
        /// and the criteria tests with &amp; work as flags.
        /// </summary>
        None,
        EventId,
        EventArgs,
        All
    }

    /// <summary>
    /// This enum is to choose which arguments the message logged
    /// after a repeated message is suppressed gets
    /// </summary>
    public enum SuppressEventArg
    {
        /// <summary>
        /// suppress should be logged with no Event args
        /// </summary>
        None,

        /// <summary>
        /// suppress should be logged with the Event args of the suppressed event
        /// </summary>
        SameAsSuppressedEvent
    };

    /// <summary>                                                                                       
    /// Registers that the event group which has this behavior should be                                
    /// suppressed with repeated message            
    /// </summary>                                                                                      
    public class SuppressRepeatedMessage : IThrottlingBehaviour
    {
        // Event Detail information for the last event
        private EventDetails m_previouslyLoggedEvent;

        // Criteria for event comparisons, that is, 
        // how to decide if an event needs to be suppressed
        private EventComparisonCriteria m_criteria;

        // SuppressEventID for repeated messages
        private long m_suppressEventId;

        // SuppressEventIDEnum for repeated messages
        private Enum m_suppressEventIdEnum;

        // SuppressEventArg for repeated messages
        private SuppressEventArg m_suppressEventArg;

        // it is logged or not
        private bool m_loggedSuppressEvent;

        /// <summary>                                                                                       
        /// Creates the behavior object with default settings for event comparison. 
        /// It defaults to All                      
        /// </summary>                                                                                      
        /// <remarks>                                                                                       
        /// For this method, the logger will by default will                                 
        /// determines if the event has repeated by comparing all their ids and event args.                 
        /// </remarks>                                                                                      
        public SuppressRepeatedMessage()
            : this(EventComparisonCriteria.All)
        { }

        /// <summary>                                                                                       
        /// Creates the behavior object with user supplied criteria for detecting identical repeated events.               
        /// </summary>                                                                                      
        /// <remarks>                                                                                       
        /// This overloaded method will allow the user to supply the event comparison criteria       .                                
        /// Valid event comparison criteria are EventId, EventArgs, All. The All, which is equal      
        /// to the full bitwise value, achieves the same effect as the paramterless default constructor  
        /// that defaults it to All
        /// The EventArgs should not be set standalone, because it can only be meaningful   
        /// when used in conjuction with EventID
        /// The criteria is a bitwise value of its enums                                                                          
        /// </remarks>
        /// <param name="criteria">                                                                          
        /// Repetitive event detection criteria to be set for this behavior                                   
        /// </param>
        public SuppressRepeatedMessage(EventComparisonCriteria criteria)
        {
            // when criteria is event args, we should just throw
            // an exception since args is meaningless without event id
            if (criteria == EventComparisonCriteria.EventArgs)
            {
                // Only the exact EventArgs value is rejected; comparing arguments alone would
                // treat different events with equal arguments as repeats.
                throw new ArgumentException("Event comparison criteria cannot be just EventArg", "criteria");
            }
            // With None no branch below matches, so every event after the first counts as a repeat
            // and is suppressed.
            this.m_criteria = criteria;
        }

        /// <summary>                                                                                       
        /// Creates the behavior object with specified Suppress Event ID and suppress event arg
        /// </summary>                                                                                      
        /// <remarks>  
        /// suppressEventId and suppressEventArg
        /// enable the repeated messege behavior to print a message saying the repeated messege is suppressed
        /// with a given suppressEventId and suppressEventArg                                                                       
        /// </remarks>
        /// <param name="suppressEventId">event ID for the suppression filter
        /// </param>
        /// <param name="suppressEventArg">
        /// The arguments for the suppression filter
        /// suppressEventArg = 1, the suppressed event arg will be the same as the current suppressed event
        /// suppressEventArg = 0,the suppress event arg will be empty when logged
        /// </param>
        public SuppressRepeatedMessage(EventComparisonCriteria criteria, Enum suppressEventId, SuppressEventArg suppressEventArg)
            : this(criteria)
        {
            // Without this constructor the enum stays null and repeats are dropped silently with
            // no suppression notice.
            this.m_suppressEventIdEnum = suppressEventId;
            // Converted once here so each logged notice reuses the numeric id; a value that does
            // not fit a long throws at construction.
            this.m_suppressEventId = Convert.ToInt64(suppressEventId, CultureInfo.InvariantCulture);
            this.m_suppressEventArg = suppressEventArg;

        }

        /// <summary>                                                                                       
        /// Registers that the event group which has this behavior should be                                
        /// suppressed after the message is seen with repeated message within                                
        /// a specified time span.                                                                          
        /// <p>The instance of the EventLogger will automatically suppress the event as soon               
        ///    as the message is repeated within the timespan                
        /// </p>    
        /// </summary>
        /// <param name="manager">the reference to the EventLogManager calling this method</param>
        /// <param name="eventGroupId">the event group getting this behavior added</param>
        /// <param name="detectedEvent">The event already detected</param>
        public virtual bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            bool eventShouldBeLogged = false;
            // The very first event is always logged and becomes the comparison baseline.
            if (m_previouslyLoggedEvent == null)
            {
                eventShouldBeLogged = true;
            }
            else if ((m_criteria & EventComparisonCriteria.EventId) != 0 && m_previouslyLoggedEvent.Id != detectedEvent.Id)
            {
                eventShouldBeLogged = true;
            }
            else if ((m_criteria & EventComparisonCriteria.EventArgs) != 0)
            {
                // Different argument counts mean different events without comparing elements; Args
                // is never null as EventDetails replaces null with an empty array.
                if (m_previouslyLoggedEvent.Args.Length != detectedEvent.Args.Length)
                {
                    eventShouldBeLogged = true;
                }
                else
                {
                    for (int k = 0; k < detectedEvent.Args.Length; k++)
                    {
                        if (!Same(m_previouslyLoggedEvent.Args[k], detectedEvent.Args[k]))
                        {
                            eventShouldBeLogged = true;
                            break;
                        }
                    }
                }
            }

            if (eventShouldBeLogged)
            {
                // update the saved event
                m_previouslyLoggedEvent = detectedEvent;
                // Rearms the notice so the next run of repeats gets its own single suppression
                // message.
                m_loggedSuppressEvent = false;
            }
            // this is a repeated message
            else
            {
                // log one repeated suppression message
                if (!m_loggedSuppressEvent && m_suppressEventIdEnum != null)
                {
                    switch (m_suppressEventArg)
                    {
                        case SuppressEventArg.SameAsSuppressedEvent:
                            manager.LogEvent(EventLogEntryType.Warning, m_suppressEventId, detectedEvent.Args);
                            break;
                        default:
                            // SuppressEventArg.None and any unknown value fall here and log with
                            // no arguments.
                            manager.LogEvent(EventLogEntryType.Warning, m_suppressEventId, Array.Empty<object>());
                            break;
                    }
                    m_loggedSuppressEvent = true;
                }
            }

            return eventShouldBeLogged;
        }


        // compares two objects and returns 
        // true if they are the same otherwise false
        private static bool Same(object o1, object o2)
        {
            bool result = false;
            // Reference equality also covers both being null, which Equals on o1 could not handle.
            if (o1 == o2)
            {
                result = true;
            }
            else if (o1 != null && o1.Equals(o2))
            {
                result = true;
            }
            return result;
        }
    }
}
