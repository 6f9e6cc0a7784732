using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing;
 


namespace Obrotro.Fma.Sdk.EventLog
{
    using Obrotro.Fma.Sdk.Utilities;
    #region Delegates
    /// <summary>
    /// Defines handler for delegate for creating event log groups based on 
    /// incoming dynamic event groups.
    /// When the manager sees the event prefix tied to a dynamic event group
    /// for the first it will callback the creater supplied when the dynamic 
    /// event group was created so that the creator can create the necessary
    /// event log entry group for the event group
    /// (Note:  This is a delegate, but <emph>NOT MEANT TO BE CALLED</emph> by
    ///         client code)
    /// </summary>
    /// <param name="prefix">
    /// The value of the recognized dynamic event group prefix
    /// </param>
    /// <param name="instanceName">
    /// The instance name portion of the event group (e.g., "DDC") that 
    /// can be used to name an event group
    /// </param>
    /// <param name="manager">
    /// The event log manager object that can be used to create the event group
    /// </param>
   public delegate void CreateEventLogGroupHandler(string prefix,
                                                    string instanceName,
                                                    IEventLogManager manager);

    /// <summary>
    /// Defines the handler invoked when a timed event log work item fires
    /// </summary>
    /// <param name="timedWorkItemId">
    /// The key of the timed work item
    /// </param>
    /// <param name="eventLogManager">
    /// The event log manager the work item belongs to
    /// </param>
    public delegate void TimedEventLogWorkItemHandler(string timedWorkItemId,
                                                      IEventLogManager eventLogManager);

    #endregion Delegates
    #region Interfaces
    /// <summary>                                                                                       
    /// The public interface for the EventLogManager class.  Client interface.
    /// </summary>                                                                                      
    /// <p>                                                                                             
    /// The event logging system is driven to a large extent through event log manager                 
    /// session objects.  This objects allow the user to:                                              
    /// <ul>                                                                                            
    ///     <li> Identify event log task groups and add them to the it's internal                       
    ///          map of event groups via AddEventGroup() methods                                        
    ///          (These groups are related sets of events, for all of which a                           
    ///          given task should be run to dispose of the event)                                      
    ///     <li> Add event detection to x (Info, Warning, Error), where event detection                 
    ///          is a record of an NT Event Log entry consooed to foreign feed                          
    ///          to FMA usually but see IEventInterest class for a more generalized                     
    ///          notion of 'feed' and 'detection'                                                       
    ///     <li> When event is detected (peridocally), the controlling code will invioke                
    ///          the event managers 'Group event task'method to cause all tasks associate               
    ///          with an event group identified by a given id                                           
    ///     <li> Clean up or teardown (end create new session)                                          
    /// </ul>                                                                                           
    /// </p>
    /// <p>
    ///  In general, the integration of this model with the NT Event Log Service platform is
    ///  so that the event managers responsible for event group detection and then action
    ///  against detection in the form of event tasks; these tasks are the means by
    ///  which the code in an addin dlls can be invoked in response to detection. 
    ///  </p>
    ///  <p>The event log manager performs the following:
    /// <ul>                                                                                            
    ///     <li> Allows the addin code to specify an arbitrary event task for the given event
    ///  </ul>
    public interface IEventLogManager : IDisposable
    {
        /// <summary>                                                                                       
        /// Corfigures the intance to group a list of event detection text 
        /// into a given target group
        /// </summary>
        /// <param name="groupId">
        /// A string that identifies one or more event tasks, but also presumably a set of
        /// event detections
        /// </param>
        void AddEventGroup(string groupId, params IThrottlingBehaviour[] throttlingBehaviours);

        /// <summary>                                                                                       
        /// Corfigures the intance to group a list of event detection text 
        /// into a given target group, with this group falling into a category
        /// </summary>
        /// <param name="categoryId">
        /// Subdivision of the 'event detection name space' into a lexically scoped
        /// subset (e.g.,all event log detections from outside the main FMA system
        /// would be grouped in the categoryId FeedIssues-NonFMA)
        /// </param>
        /// <param name="groupId">
        /// A string that identifies one or more event tasks, but also presumably a set of
        /// event detections
        /// </param>
        void AddEventGroup(string categoryId, string groupId, params IThrottlingBehaviour[] throttlingBehaviours);

        /// <summary>                                                                                       
        /// Determines if EventLogManager has a particular event group                                      
        /// </summary>                                                                                      
        /// <remarks>                                                                                       
        /// This will not automatically return true for a dynamically creator
        /// event group filter, because this isn't a concrete event group                                                          
        /// <remarks>        
        /// <param name="groupId">
        /// Event Group to test for (Not Case Sensitive)
        /// </param>
        /// <returns>true if the event group is supported, otherwise false</returns>
        bool HasEventGroup(string groupId);

        /// <summary>                                                                                       
        /// Removes a previous registered event group                                                       
        /// </summary>
        /// <param name="groupId">
        /// Event Group to remove
        /// </param>
        /// <remarks>                                                                                       
        /// This MAY not work when called while events are being processed,
        /// hence should not be called live
        /// <remarks>                                                                                       
        /// <returns>true if the event group is removed</returns>
        bool RemoveEventGroup(string groupId);

        /// <summary>                                                                                       
        /// allows the addin code to specify an arbitrary event task for the given event  
        /// that is, if the specified prefix is seen in any event, it will be  
        /// grouped into the specified callback method
        /// </summary>
        /// <param name="groupPrefix">
        /// Event group prefix to watch for
        /// </param>
        /// <param name="createEventLogGroupHandler">
        /// callback handler that is called when FMA determines a DLL needs to create 
        /// an event group for an event associated with the given group (e.g., create a dynamic
        /// event group for a new Platform instance configured).
        /// </param>
        void AddDynamicEventGroup(string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler);

          /// <summary>                                                                                       
        /// allows the addin code to specify an arbitrary event task for the given event  
        /// that is, if the specified prefix is seen in any event, it will be  
        /// grouped into the specified callback method, with this grouo falling into a category
        /// </summary>
        /// <param name="categoryId">
        /// Subdivision of the 'event detection name space' into a lexically scoped
        /// subset (e.g.,all event log detections from outside the main FMA system
        /// would be grouped in the categoryId FeedIssues-NonFMA)
        /// </param>
        /// <param name="groupPrefix">
        /// Group prefix (e.g., PlatformIssues) for the dynamic event group,
        /// which has an instance suffix (e.g., DDC)
        /// </param>
        /// <param name="createEventLogGroupHandler">
        /// callback handler that is called when FMA determines a DLL needs to create 
        /// an event group for an event associated with the given group (e.g., create a dynamic
        /// event group for a new Platform instance configured).
        /// </param>
        void AddDynamicEventGroup(string categoryId, string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler);

        /// <summary>                                                                                       
        /// Determines if EventLogManager has a particular dynamic event group,
        /// where passing in the common group prefix determines whether the
        /// event log manager has such a dynamic event group                                      
        /// </summary>                                                                                      
        /// <param name="groupPrefix">
        /// Group prefix (e.g., PlatformIssues) for the dynamic event group,
        /// which has an instance suffix (e.g., DDC)
        /// </param>
        /// <remarks>                                                                                       
        /// <i>This isn't meant to ensure a concrete event group, since a dynamic
        /// event group has a running no instance suffix.  Rather it allows for checking whether
        /// the filter for a given dynamic event group exists</i>
        /// </remarks>
        /// <returns>true if the event group is supported, otherwise false</returns>
        bool HasDynamicEventGroup(string groupPrefix);



        /// <summary>                                                                                       
        /// detect an informational event log event by single group id        
        /// </summary>
        void DetectedInfo(string groupId,
            Enum eventId, EventDescriptor descriptor,params object[] args);


        /// <summary>                                                                                       
        /// detect an informational event log event by two group ids                                            
        /// </summary>
        void DetectedInfo(string groupId1,
            string groupId2,
            Enum eventId,
            EventDescriptor descriptor,
            params object[] args);

        /// <summary>                                                                                       
        /// detect an informational event log event by three group ids              
        /// </summary>
        void DetectedInfo(string groupId1,
            string groupId2,
            string groupId3,
            Enum eventId,
            EventDescriptor descriptor,
            params object[] args);

        /// <summary>                                                                                       
        /// detect an informational event log event by four group ids                     
        /// </summary>
        void DetectedInfo(string groupId1,
            string groupId2,
            string groupId3,
            string groupId4,
            Enum eventId,
            EventDescriptor descriptor, 
            params object[] args);


        /// <summary>                                                                                       
        /// detect a warning event log event by single group id       
        /// </summary>
        void DetectedWarning(string groupId,
            Enum eventId,
            EventDescriptor descriptor,
            params object[] args);

        /// <summary>                                                                                       
        /// detect a warning event log  event by two group id       
        /// </summary>
        void DetectedWarning(string groupId1,
            string groupId2,
            Enum eventId,
            EventDescriptor descriptor,
            params object[] args);

        /// <summary>                                                                                       
        /// detect a warning event log  event by three group id                
        /// </summary>
        void DetectedWarning(string groupId1,
            string groupId2,
            string groupId3,
            Enum eventId,
            EventDescriptor descriptor,
            params object[] args);


        /// <summary>                                                                                       
        /// detect a error event log event by single group id        
        /// </summary>
        void DetectedError(string groupId,
            Enum eventId,
            EventDescriptor descriptor,
            params object[] args);


        /// <summary>                                                                                       
        /// detect a error event log event by two group id      
        /// </summary>
        void DetectedError(string groupId1,
            string groupId2,
            Enum eventId,
            EventDescriptor descriptor,
                            params object[] args);

        /// <summary>                                                                                       
        /// detect a error event log event by three group id             
        /// </summary>
        void DetectedError(string groupId1,
            string groupId2,
            string groupId3,
            Enum eventId,
            EventDescriptor descriptor,
                            params object[] args);

        /// <summary>
        /// Causes the manager to either create a timed event log work item register with
        /// the work item manager for later invocation, or to change the fire time of an
        /// event group associated with the event group (so that that only one timed work item
        /// exists per event group).  This operation can be used to an event group that
        /// seeks to check for some time since start time as opposed to time since last event
        /// seen. (Event classed in question would throttle before the timed event)
        /// </summary>

        void AddOrUpdateTimedWorkItem (TimedEventLogWorkItem workItem);

        /// <summary>
        /// Used by throttling behaviours to write notices directly by numeric id; these bypass
        /// group throttling.
        /// </summary>
        void LogEvent (EventLogEntryType type, long eventId, params object [] args);

        void LogEvent(EventLogEntryType type, string[] groupIds, Enum eventId, EventDescriptor descriptor, params object[] args);

        void LogEvent(EventLogEntryType type, KeyValuePair<string, string>[] categoryGroups, Enum eventId, EventDescriptor descriptor, params object[] args);

        /// <summary>
        /// A notification event fired after the event log manager finishes
        /// a log operation.
        /// </summary>
        event EventHandler<LogEventArgs> EventLogged;
    }

    /// <summary>                                                                                       
    /// The public interface for the messages that should be logged to the event log mapped                                              
    /// </summary>                                                                                      
    public interface INTEventLog
    {
        void LogEvent(EventLogEntryType type, long id, params object [] args);
    }

    /// <summary>
    /// The public, client interface for the throttling behaviour classes
    /// </summary>
    public interface IThrottlingBehaviour
    {
        /// <summary>
        /// Called for each detected event in a group; returning false suppresses it.
        /// Implementations may log notices and schedule timed work through the manager and keep
        /// per-group state.
        /// </summary>
        bool ShouldLogDetectedEvent(IEventLogManager manager,
                                       string eventGroupId, 
                                       EventDetails detectedEvent);
    }

    /// <summary>
    /// The public interface for posting of delayed event work items
    /// </summary>
    public interface ITimedEventLogWorkItemManager : IDisposable
    {

        /// <summary>
        /// add a work item to manager or update an existing one with the same key
        /// </summary>
        /// <param name="workItem">the work item to add or update</param>
        void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem);
    }
    #endregion Interfaces

    #region Classes

    /// <summary>
    /// Names of the registry values that control event logging
    /// </summary>
    internal static class EventRegistryNames
    {
        public const string EventLogControl = "EventLogControl";
        public const string SuppressRepeatedMessage = "SuppressRepeatedMessage";
        public const string SuppressThresholdCount = "SuppressThresholdCount";
        public const string ThresholdWindowDurationMinutes = "ThresholdWindowDurationMinutes";
        /// <summary>
        /// The constant name and the stored value name differ; the registry value read is
        /// UnsuppressQuietDurationMinutes.
        /// </summary>
        public const string RemoveSuppressQuietDurationMinutes = "UnsuppressQuietDurationMinutes";
        public const string MachineSampleSize = "MachineSampleSize";
        public const string SuppressionSummaryIntervalMinutes = "SuppressionSummaryIntervalMinutes";
        public const string StaleSuppressionDataCheckInterval = "StaleSuppressionDataCheckInterval";
    }

    #endregion Classes
}
