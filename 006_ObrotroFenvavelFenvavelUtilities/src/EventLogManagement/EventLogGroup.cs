using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.FenvavelUtilities.EventLogManagement
{
    /// <summary>
    /// Allows rules to be applied to a set of events.
    /// </summary>
    internal class EventLogGroup
    {
        private readonly string m_Id;
        private readonly IThrottlingBehaviour[] m_ThrottlingBehaviours;

        /// <summary>
        /// The ID of the group.
        /// </summary>
        public string Id
        {
            get
            {
                return this.m_Id;
            }
        }

        /// <summary>
        /// Contains the rules determining how to log within the group.
        /// </summary>
        internal IList<IThrottlingBehaviour> ThrottlingBehaviours
        {
            get
            {
                // Returns the array itself as an IList, so elements can be replaced but Add and
                // Remove throw.
                return this.m_ThrottlingBehaviours;
            }
        }

        internal EventLogGroup(string id, IThrottlingBehaviour[] throttlingBehaviours)
        {
            m_Id = id;
            m_ThrottlingBehaviours = throttlingBehaviours;
            // Starts at the time of construction, so a new group counts as recently used.
            LastLogUsage = DateTime.UtcNow;
        }

        /// <summary>
        /// Indicates when last throttled log was processed.
        /// </summary>
        internal DateTime LastLogUsage {
            get; set;
        }

        /// <summary>
        /// Incidates if group was defined through code, or will change over time.
        /// </summary>
        internal bool IsDynamic { get; set; }
    }
}
