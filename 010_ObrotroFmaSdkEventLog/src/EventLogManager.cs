using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Events;

namespace Obrotro.Fma.Sdk.EventLog
{
    /// <summary>
    /// Manages event logging based on event groups and throttling settings.
    /// Events that may potentially be logged many times are assigned to event groups. Each event group
    /// may have an optional association to one or more throttling behaviours which determine whether the event is actually
    /// logged, based on the frequency at which that event group is being logged. The throttling behaviours service only directs whether to
    /// log the event, and will not actually log the event themselves or suppress that.
    /// </summary>
    public class EventLogManager : IEventLogManager, IDisposable
    {
        #region Delegates and Events

        /// <summary>
        /// Event thrown when a log event is raised without throttling
        /// involved.
        /// </summary>
        public event EventHandler<LogEventArgs> EventLogged;

        #endregion

        #region Fields

        /// <summary>
        /// Maps event group IDs to event groups. Fixed groups are added statically when this instance is
        /// constructed.
        /// </summary>
        Dictionary<String, EventLogGroup> m_eventLogGroups;

        /// <summary>
        /// Maps event group ID prefixes (such as "LIC.USERS?" or "INT.DATASTORE?") to user callbacks that saves the user
        /// from creating every event log group ahead of time. Dynamic groups
        /// are created when an event with a group ID with that prefix is logged.
        /// </summary>
        Dictionary<String, CreateEventLogGroupHandler> m_dynamicEventLogCreateHandlers;

        /// <summary>
        /// The component that takes charge of running the timed event log work items.
        /// </summary>
        ITimedEventLogWorkItemManager m_timedEventLogWorkItemManager;
        /// <summary>
        /// Every timestamp here comes from this factory, so tests can control the clock.
        /// </summary>
        ITimerFactory m_timerFactory;

        /// <summary>
        /// Event log instance.
        /// </summary>
        INTEventLog m_eventLog;

        /// <summary>
        /// Winddows latest event log
        /// </summary>
        static PayloadEventProvider m_provider;

        /// <summary>
        /// Guards both the group and dynamic-handler dictionaries.
        /// </summary>
        object m_eventLogGroupLock = new object();

        const string c_cleanUpEventLogWorkItemKey = "CLEAN UP STALE EVENT GROUP";

        /// <summary>
        /// Days between two sweeps of stale dynamic groups.
        /// </summary>
        const int c_staleDynamicGroupClearIntervalInDay = 1;

        #endregion


        #region Constructors

        /// <summary>
        /// Creates an event log manager that works with a single store. Relevant registry settings for
        /// event logging throttling will be applied per-store.
        /// </summary>
        public EventLogManager(String eventSource) : this(eventSource, new Guid()) { }

        /// <summary>
        /// Creates an event log manager that works with a single store. Relevant registry settings for
        /// event logging throttling will be applied per-store, and will use a different registry key than the default one.
        /// </summary>
        public EventLogManager(String eventSource, Guid guid)
        {            
            // The actual instance really used. This cannot be set in test code (it defaults to NTEventLog in non-test code)
            Initialize(new NTEventLog(eventSource), guid,
                       new TimedEventLogWorkItemManager(this), new Win32TimerFactory());
        }

        /// <summary>
        /// Test constructors take an INTEventLog so the classic log can be replaced.
        /// </summary>
        internal EventLogManager(INTEventLog eventLog, Guid guid)
        {
            Initialize(eventLog, guid, new TimedEventLogWorkItemManager(this), new Win32TimerFactory());
        }

        internal EventLogManager(INTEventLog eventLog, Guid guid, ITimerFactory timerFactory)
        {
            Initialize(eventLog, guid, new TimedEventLogWorkItemManager(this), timerFactory);
        }

        /// <summary>
        /// Creates an event log manager for testing purposes. To fully exercises tests, a mock NT event logging module
        /// must be supplied (see <see cref="INTEventLog"/>).
        /// </summary>
        internal EventLogManager(INTEventLog eventLog, Guid guid, ITimedEventLogWorkItemManager timedManager)
        {
            Initialize(eventLog, guid, timedManager, new Win32TimerFactory());
        }

        internal ITimedEventLogWorkItemManager TimedManager
        {
            get { return m_timedEventLogWorkItemManager; }
            set { m_timedEventLogWorkItemManager = value; }
        }

        private void Initialize(INTEventLog eventLog, Guid guid, ITimedEventLogWorkItemManager timedManager, ITimerFactory timerFactory)
        {
            m_eventLogGroups = new Dictionary<String, EventLogGroup>();
            m_dynamicEventLogCreateHandlers = new Dictionary<String, CreateEventLogGroupHandler>();

            m_eventLog = eventLog;

            //use guid to initialize windows latest event logging, if it not working, will use
            // windows classic event logging.
            try
            {
                // m_provider is static, so the latest constructed manager replaces the provider
                // that all instances share.
                m_provider = new PayloadEventProvider(guid);
            }
            catch(Exception ex)
            {
                // Other exceptions are caught and ignored, so m_provider may still hold an earlier
                // instance.
                if (ex is PlatformNotSupportedException || ex is TypeInitializationException)
                {
                    Log.TraceMsg("Switch to using the classic event log because EventProvider is only supported in Vista and above. An exception was thrown when initializing EventLogManager: {0}"
                        , ex);

                    m_provider = null;
                }
            }

            // The timer factory must be set before the sweep below, because
            // RemoveStaleDynamicGroup reads m_timerFactory.Now.
            m_timedEventLogWorkItemManager = timedManager;
            m_timerFactory = timerFactory;

            // Runs one sweep now, and that sweep schedules the next one a day later.
            RemoveStaleDynamicGroup(c_cleanUpEventLogWorkItemKey, this);
        }

        #endregion

        #region Event Group Handling

        /// <summary>
        /// Adds one or more throttling behaviours which are associated with a custom event group ID. Events which are logged against this group
        /// will be checked against the throttling behaviours. In this method no CreateEventLogGroupHandler is specified, so the event group has static
        /// membership.
        /// </summary>
        /// <param name="groupId"><see cref="EventLogManager"/> for more information.</param>
        /// <param name="throttlingBehaviours">One or more throttling behaviours to associate with events logged under this event group.</param>
        public void AddEventGroup(String groupId, params IThrottlingBehaviour[] throttlingBehaviours)
        {
            lock (m_eventLogGroupLock)
            {
                // Adding an existing id does nothing, so the behaviours registered first are kept.
                if (!HasEventGroup(groupId))
                {
                    m_eventLogGroups.Add(groupId, new EventLogGroup(groupId, throttlingBehaviours));
                }
            }
        }

        public void AddEventGroup(string categoryId, string groupId, params IThrottlingBehaviour[] throttlingBehaviours)
        {
            // The stored id is "category.group", for example "LIC" and "USERS" give "LIC.USERS".
            string subGroupId = categoryId + "." + groupId;
            AddEventGroup(subGroupId, throttlingBehaviours);
        }

        /// <summary>
        /// Determines whether or not an event group has been registered with this instance under the specified ID.
        /// </summary>
        /// <param name="groupId"><see cref="EventLogManager"/> for more information.</param>
        public Boolean HasEventGroup(String groupId)
        {
            lock (m_eventLogGroupLock)
            {
                return m_eventLogGroups.ContainsKey(groupId);
            }
        }

        /// <summary>
        /// Removes an existing event group. The group must have already been created via
        /// <see cref="AddEventGroup"/> or <see cref="AddDynamicEventGroup"/> and not removed since then.
        /// </summary>
        /// <param name="groupId"><see cref="EventLogManager"/> for more information.</param>
        public Boolean RemoveEventGroup(String groupId)
        {
            lock (m_eventLogGroupLock)
            {
                return m_eventLogGroups.Remove(groupId);
            }
        }

        /// <summary>
        ///  Adds an event group which is blank initially. When an event is logged under this groupId and it does not already exist,
        /// it will be automatically created using the state provided by createEventLogGroupHandler.
        /// </summary>
        /// <param name="groupPrefix"><see cref="EventLogManager"/> for more information.</param>
        /// <param name="createEventLogGroupHandler">A callback method which initialises the newly-created event group according to whatever logic it deems appropriate.</param>
        public void AddDynamicEventGroup(String groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler)
        {
            lock (m_eventLogGroupLock)
            {
                // The first handler registered for a prefix wins; later ones are ignored.
                if (!m_dynamicEventLogCreateHandlers.ContainsKey(groupPrefix))
                {
                    m_dynamicEventLogCreateHandlers.Add(groupPrefix, createEventLogGroupHandler);
                }
            }
        }

        public void AddDynamicEventGroup(string categoryId, string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler)
        {
            // The stored prefix is "category.prefix", matching how the group ids are built.
            string subGroupPrefx = categoryId + "." + groupPrefix;
            AddDynamicEventGroup(subGroupPrefx, createEventLogGroupHandler);
        }

        /// <summary>
        /// Determines whether or not a dynamic event group has been registered for the given prefix.
        /// </summary>
        /// <param name="groupPrefix"><see cref="EventLogManager"/> for more information.</param>
        /// <returns>True if the event log manager has dynamic event group set, otherwise false.</returns>
        public Boolean HasDynamicEventGroup(String groupPrefix)
        {
            lock (m_eventLogGroupLock)
            {
                return m_dynamicEventLogCreateHandlers.ContainsKey(groupPrefix);
            }
        }

        #endregion

        #region Event Detection Methods


        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedInfo(String groupId, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Information, new[] { groupId }, eventId, descriptor, args);
        }

        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedInfo(String groupId1, String groupId2, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Information, new[] { groupId1, groupId2 }, eventId, descriptor, args);
        }


        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedInfo(String groupId1, String groupId2, String groupId3, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Information, new[] { groupId1, groupId2, groupId3 }, eventId, descriptor, args);
        }


        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedInfo(String groupId1, String groupId2, String groupId3, String groupId4, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Information, new[] { groupId1, groupId2, groupId3, groupId4 }, eventId, descriptor, args);
        }


        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedWarning(String groupId, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Warning, new[] { groupId }, eventId, descriptor, args);
        }

        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedWarning(String groupId1, String groupId2, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Warning, new[] { groupId1, groupId2 }, eventId, descriptor, args);
        }

        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedWarning(String groupId1, String groupId2, String groupId3, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Warning, new[] { groupId1, groupId2, groupId3 }, eventId, descriptor, args);
        }


        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedError(String groupId, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Error, new[] { groupId }, eventId, descriptor, args);
        }

        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedError(String groupId1, String groupId2, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Error, new[] { groupId1, groupId2 }, eventId, descriptor, args);
        }

        /// <summary>
        /// Methods to detect events and (optionally) deem them for logging. This method should be customised for each type of event. 
        /// For convenience, events are coded via an enum, but the IDs still need to be generated as the literal semantics behind
        /// the need to find the event easily from a message catalog or string file. 
        /// Each specific event detected, along with the string parameters associated with that event are supplied in the arguments.
        /// At this point the events are checked for throttling by the event groups to which they
        /// are linked before being written to the event log.
        /// </summary>
        /// <param name="eventId">An event ID - this comes from an enum. The actual passing of enums is called via those
        /// methods as a polymorphic call.</param>
        /// <param name="args">Zero or more event arguments, which should correspond with the parameters that message takes in the string file. If the correct number
        /// of parameters are not provided, the Windows Logging subsystem interprets that as an error.</param>
        public void DetectedError(String groupId1, String groupId2, String groupId3, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(EventLogEntryType.Error, new[] { groupId1, groupId2, groupId3 }, eventId, descriptor, args);
        }

        #endregion

        #region Timed Event Methods

        /// <summary>
        /// Adds a time based work item to the work item manager, potentially replacing an existing timer callback. The work item manager
        /// ensures that timed based work items each have a unique ID (they can be replaced by addying new ones with the same ID), and
        /// may assume that they internally sorted into time due order.
        /// </summary>
        /// <param name="workItem"><see cref="TimedEventLogWorkItem"/>.</param>
        public void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem)
        {
            // An item with the same id replaces the existing one.
            m_timedEventLogWorkItemManager.AddOrUpdateTimedWorkItem(workItem);
        }

        #endregion

        #region Writing events without detecting them

        /// <summary>
        /// Logs the given event using the supplied arguments. The event cannot be logged under any event group.
        /// </summary>
        /// <param name="type"><see cref="EventLogEntryType"/></param>
        /// <param name="eventId">Event id.</param>
        /// <param name="args">Argument to the specific event id.</param>
        public void LogEvent(EventLogEntryType type, Int64 eventId, params Object[] args)
        {
            // Skips both the groups and the modern provider, and writes straight to the classic
            // log.
            m_eventLog.LogEvent(type, eventId, args);

            Extensions.Fire(EventLogged, this, new LogEventArgs() { EventType = type, EventId = eventId, Args = args });
        }

        /// <summary>
        /// Logs the given event using the supplied arguments. This method takes in a list of event group ids in which to track the event.
        /// </summary>
        /// <param name="type">Event type to be logged.</param>
        /// <param name="groupIds">The group ids to add the event to be tracked.</param>
        /// <param name="eventId">Event id.</param>
        /// <param name="descriptor">Event descriptor.</param>
        /// <param name="args">Argument to the specific event id.</param>
        public void LogEvent(EventLogEntryType type, String[] groupIds, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            DetectedEvent(type, groupIds, eventId, descriptor, args);
        }

        /// <summary>
        /// Logs the given event using the specified arguments.  This method takes in a list of event group ids in which to track the event.
        /// </summary>
        /// <param name="type">Event type to be logged.</param>
        /// <param name="categoryGroups">A list of key value pairs to associate the event with, the format of which should be categoryid.groupid.</param>
        /// <param name="eventId">Event id.</param>
        /// <param name="descriptor">Event descriptor.</param>
        /// <param name="args">Argument to the specific event id.</param>
        public void LogEvent(EventLogEntryType type, KeyValuePair<String, String>[] categoryGroups, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            // Each pair becomes "Key.Value", the same form AddEventGroup(category, group) stores.
            String[] ids = Array.ConvertAll(categoryGroups, cg => cg.Key + "." + cg.Value);
            DetectedEvent(type, ids, eventId, descriptor, args);
        }

        #endregion

        #region Private Helper methods

        /// <summary>
        /// Detects and logs an event, subject to throttling behaviour rules of all of the groups specified. 
        /// </summary>
        /// <param name="eventType">The type of event to log.</param>
        /// <param name="groupIds">The event groups to map the event with.</param>
        /// <param name="eventId">The event enum representing the nature of the event.</param>
        /// <param name="args">The arguments corresponding to placeholders present in an event string file.</param>
        private void DetectedEvent(EventLogEntryType eventType, String[] groupIds, Enum eventId, EventDescriptor descriptor, params Object[] args)
        {
            try
            {
                Boolean shouldLog = true;
                // The time is taken once, so every throttle sees the same detection time.
                EventDetails evDetails = new EventDetails(eventId, eventType, args, m_timerFactory.Now);

                foreach (String groupId in groupIds)
                {
                    EventLogGroup matchingGroup;
                    lock (m_eventLogGroupLock)
                    {
                        // A group id that is not registered may still match a dynamic prefix,
                        // which creates the group here.
                        if (!m_eventLogGroups.TryGetValue(groupId, out matchingGroup))
                        {
                            matchingGroup = CheckAndGenerateDynamicEventLogGroup(groupId);
                        }
                    }


                    // An unknown group does not block logging; it is only traced.
                    if (matchingGroup != null)
                    {
                        // Record the time that the event group was last used.
                        matchingGroup.LastLogUsage = m_timerFactory.Now;

                        // Check the throttling behaviours associated with this group. If ANY vote no, it is not logged.
                        foreach (IThrottlingBehaviour throttle in matchingGroup.ThrottlingBehaviours)
                        {
                            // Stops at the first throttle that votes no; the throttles after it,
                            // and the groups after this one, are not consulted for this event.
                            if (throttle.ShouldLogDetectedEvent(this, groupId, evDetails) == false)
                            {
                                shouldLog = false;
                                break;
                            }
                        }

                        if (!shouldLog)
                        {
                            break;
                        }
                    }
                    else
                    {
                        Log.TraceErr("Event log group {0} has not been defined", groupId);
                    }

                }


                // Finally, check if this message should be logged at all, then log or discard the event accordingly
                if (shouldLog)
                {
                    StringBuilder builder = new StringBuilder();

                    // only append the args if event contain the args.
                    if (evDetails.Args.Length > 0)
                    {
                        builder.Append("with arguments:");
                        foreach (object arg in evDetails.Args)
                        {
                            builder.AppendFormat(CultureInfo.InvariantCulture, " '{0}'", arg);
                        }
                    }
                    else
                    {
                        builder.Append("with no arguments");
                    }

                    Log.TraceMsg("EventLogManager decided to log event {0} of type {1} {2}."
                        + "This is based on event log groups {3}",
                    evDetails.EnumVal, evDetails.EventType, builder.ToString(), String.Join(", ", groupIds));

                    // Log the message finally...
                    if (m_provider!= null && m_provider.IsEnabled())
                    {
                        // The modern path writes the raw args through the descriptor; the classic
                        // path uses the numeric enum id instead.
                        m_provider.TemplateWriteEvent(ref descriptor, args);
                    }
                    else
                    {
                        //if the event logg only enable windows classic event logging,
                        m_eventLog.LogEvent(evDetails.EventType, evDetails.Id, evDetails.Args);
                    }

                    // Fires only when the event was let through, after it has been written.
                    Extensions.Fire(EventLogged, this, new LogEventArgs()
                    {
                        EventType = eventType,
                        EventIdEnum = eventId,
                        EventId = TryGetEventIdFromEnum(eventId),
                        GroupIds = groupIds,
                        Descriptor = descriptor,
                        Args = args
                    });
                }


            }
            catch (Exception exception)
            {
                // Every failure, from throttles, writes or listeners, is swallowed so logging
                // never throws to the caller.
                Log.TraceMsg("EventLogManager generated an exception during an attempt to log event ID {0} of type {1}: {2}", eventId, eventType, exception);
            }
        }

        /// <summary>
        /// Gets the enum as a long, or 0 if the event can't be extracted.
        /// </summary>
        private static Int64 TryGetEventIdFromEnum(Enum eventIdEnum)
        {
            try
            {
                // Reads the enum's underlying value through its value__ field; any failure gives
                // 0.
                return Convert.ToInt64(eventIdEnum.GetType().GetField("value__").GetValue(eventIdEnum), CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Finds a dynamic group to apply to the event, generates it, then return the resultant group that has been associated with an event log.
        /// If no event log is found, returns null.
        /// </summary>
        /// <param name="groupId">The event group associated with the event.</param>
        /// <returns>An event log group with the associated id, or null.</returns>
        private EventLogGroup CheckAndGenerateDynamicEventLogGroup(String groupId)
        {
            EventLogGroup group = null;
            // Taken again while the caller already holds it; a Monitor lock can be re-entered by
            // the same thread.
            lock (m_eventLogGroupLock)
            {
                if (groupId == null)
                {
                    return null;
                }

                // Guards against a group created after the caller's lookup.
                if (!m_eventLogGroups.ContainsKey(groupId))
                {
                    foreach (KeyValuePair<String, CreateEventLogGroupHandler> prefix in m_dynamicEventLogCreateHandlers)
                    {

                        // If this matches a pattern for which we have auto generation logic, the dynamic group is created
                        // and the calls back to configure it.
                        if (groupId.StartsWith(prefix.Key, StringComparison.Ordinal))
                        {
                            try
                            {
                                if (prefix.Value != null)
                                {
                                    // The handler gets the prefix and the rest of the id, for
                                    // example "LIC.USERS?" and "LIC.USERS?bob" give "bob", and is
                                    // expected to add the group itself.
                                    prefix.Value(prefix.Key, groupId.Substring(prefix.Key.Length), this);
                                }
                                break;
                            }
                            catch (Exception exception)
                            {
                                Log.TraceErr("Failed to dynamically generate event log group {0}, details: {1}", groupId, exception);
                                break;
                            }
                        }
                    }

                    // If the handler did not register the group, the event has no group and null
                    // is returned.
                    if (!m_eventLogGroups.TryGetValue(groupId, out group))
                    {
                        return null;
                    }
                    // Only groups created through a prefix are marked dynamic, so only those can
                    // be swept.
                    group.IsDynamic = true;
                }
            }
            return group;
        }

        /// <summary>
        /// Used to clear the dynamic groups which do not used for a certain period
        /// </summary>
        /// <param name="timedWorkItemId">the id of this timed work item launched by the event log manager itself</param>
        /// <param name="manager">an event log manager in which  this timed work item launched</param>
        private void RemoveStaleDynamicGroup(String timedWorkItemId, IEventLogManager manager)
        {

            List<String> groupsToDelete = new List<string>();
            DateTime now = m_timerFactory.Now;
            lock (m_eventLogGroupLock)
            {
                foreach (EventLogGroup eventLogGroup in m_eventLogGroups.Values)
                {
                    // A group is removed only after more than a full day with no use.
                    if (eventLogGroup.IsDynamic == true && now - eventLogGroup.LastLogUsage > TimeSpan.FromDays(1))
                    {
                        groupsToDelete.Add(eventLogGroup.Id);
                    }
                }

                foreach (String groupId in groupsToDelete)
                {
                    m_eventLogGroups.Remove(groupId);
                }
            }

            // The only thing remains to do is to generate our next scheduled
            // work item.
            TimedEventLogWorkItem workItem =
                new TimedEventLogWorkItem(c_cleanUpEventLogWorkItemKey,
                    now + TimeSpan.FromDays(c_staleDynamicGroupClearIntervalInDay), RemoveStaleDynamicGroup);

            manager.AddOrUpdateTimedWorkItem(workItem);

        }

        #endregion


        #region dispose implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_timedEventLogWorkItemManager != null)
                {
                    m_timedEventLogWorkItemManager.Dispose();
                    m_timedEventLogWorkItemManager = null;
                }

                if (m_provider != null)
                {
                    m_provider.Dispose();
                    // Clearing the static provider sends other instances to the classic log too.
                    m_provider = null;
                }
            }
        }
        #endregion
    }
}
