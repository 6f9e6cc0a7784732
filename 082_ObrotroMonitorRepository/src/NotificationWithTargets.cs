/*
 * Describes a notification with its rule, priority, target list and the times its condition first
 * and last held, it first fired and it was last re-announced; the derived
 * NotificationWithTargetsAndLogs adds a list of logs. Both are keyed by Id, which the derived
 * class inherits.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Common;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class NotificationWithTargetsAndLogs : NotificationWithTargets
    {
        /// <summary>
        /// Gets or sets notification logs.
        /// </summary>
        public List<NotificationLog> NotificationLogs { get; set; }
    }

    [DataServiceKey("Id")]
    public class NotificationWithTargets
    {
        
        public Guid Id { get; set; }

        public DateTime? FirstTimeConditionTrue { get; set; }

        public DateTime? FirstTimeNotificationTriggered { get; set; }

        public DateTime? LastReannouncementTime { get; set; }

        public DateTime? LastTimeConditionTrue { get; set; }

        /// <summary>
        /// The lifecycle is held as a private LifecycleState and exposed only as the int
        /// NotificationLifecycleState, whose setter casts any int without checks.
        /// </summary>
        private LifecycleState lifecycleState { get; set; }
        public int NotificationLifecycleState 
        {
            get
            {
                return (int)lifecycleState;
            }

            set
            {
                this.lifecycleState = (LifecycleState)value;
            }
        }

        public NotificationRule NotificationRule { get; set; }

        public int NotificationPriority { get; set; }

        public List<string> NotificationTargets { get; set; }

        public int NotificationTargetType { get; set; }
    }
}
