/*
 * Holds one event group's state for EventLogManager: its ID, the throttling behaviours asked
 * before an event is written, when it was last used, and whether it was made dynamically, which
 * lets the stale sweep remove it.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Fma.Sdk.EventLog
{
    internal class EventLogGroup
    {
        string m_id;
        public string Id { get { return m_id; } }

        DateTime m_lastUsage;
        bool m_isDynamic;
        IThrottlingBehaviour[] m_throttlingBehaviours;

        internal IList<IThrottlingBehaviour> ThrottlingBehaviours
        {
            get { return m_throttlingBehaviours; }
        }

        internal EventLogGroup(string id, IThrottlingBehaviour[] throttlingBehaviours)
        {
            m_id = id;
            m_throttlingBehaviours = throttlingBehaviours;
            // Starts at creation time, so a group not yet logged against still counts as recently
            // used.
            m_lastUsage = DateTime.UtcNow;
        }

        internal DateTime LastLogUsage
        {
            set { m_lastUsage = value; }
            get { return m_lastUsage; }
        }

        internal bool IsDynamic
        {
            set { m_isDynamic = value; }
            get { return m_isDynamic; }
        }
    }
}
