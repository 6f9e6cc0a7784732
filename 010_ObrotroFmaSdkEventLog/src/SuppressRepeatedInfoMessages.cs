using System;
using System.Diagnostics;

namespace Obrotro.Fma.Sdk.EventLog
{
   /// <summary>
    ///Registers that the information event group which has this behavior should be
    ///suppressed with repeated message
    /// </summary>
    public class SuppressRepeatedInfoMessages : SuppressRepeatedMessage
    {
        /// <summary>                                                                                       
        /// Creates the behavior object with default settings for event comparison.                       
        /// </summary>                                                                                      
        /// <remarks>                                                                                       
        /// For this method, the logger will by default will              .                                 
        /// determines if the event has repeated by comparing all event ip and event args.                 
        /// </remarks>                                                                                      
        public SuppressRepeatedInfoMessages():base()
        {}

        /// <summary>                                                                                       
        /// Creates the behavior object with user supplied criteria for detecting identical repeated event.               
        /// </summary>                                                                                      
        /// <remarks>                                                                                       
        /// This overloaded method will allow the user to supply the event comparison criteria     .                                 
        /// Valid event comparison criteria are EventId, EventArgs, All. The All achieves the same effect 
        /// as the a parameterless default constructor                                                                          
        /// </remarks>
        /// <param name="criteria">                                                                          
        /// Repeated event detection criteria to be set for this behavior                                   
        /// </param>
        public SuppressRepeatedInfoMessages(EventComparisonCriteria criteria) : base(criteria)
        {}

        /// <summary>
        /// Any other event types bypass the repeat check entirely and do not update the remembered
        /// last event, so an intervening warning does not break an information repeat run.
        /// </summary>
        public override bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            // The manager null check is left to the base method, which runs only on this branch.
            if (detectedEvent.EventType == EventLogEntryType.Information)
            {
                // Information events go through the shared repeat comparison, which both decides
                // and records the last logged event.
                return base.ShouldLogDetectedEvent(manager, eventGroupId, detectedEvent);
            }
            // we don't suppress anything other than info messages
            return true;
        }
    }
}
