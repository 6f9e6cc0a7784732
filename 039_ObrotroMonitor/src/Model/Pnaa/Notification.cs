/*
 * Holds one raised notification. It has a Guid identity created at construction and times for the
 * first and last true condition, the first trigger and the last reannouncement. It links to the
 * rule, the target and the log entries behind it. LifecycleState is an int view over a private
 * NotificationLifecycle value, so 2 reads and writes as NotificationDismissed.
 */
using System;
using System.Collections.Generic;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class Notification : EntityBase
    {
        #region Constructors

        public Notification()
            : base()
        {
            this.Id = Guid.NewGuid();
        }

        #endregion Constructors

        public Guid Id { get; set; }

        public DateTime? FirstTimeConditionTrue { get; set; }
        public DateTime? FirstTimeNotificationTriggered { get; set; }

        public DateTime? LastReannouncementTime { get; set; }

        public DateTime? LastTimeConditionTrue { get; set; }

        /// <summary>
        /// Never set by the constructor, so a new notification reads 0, Unknown.
        /// </summary>
        private NotificationLifecycle lifecycleState { get; set; }

        public int LifecycleState
        {
            get { return (int)this.lifecycleState; }
            set { this.lifecycleState = (NotificationLifecycle)value; }
        }

        public long NotificationRuleId { get; set; }
        public virtual NotificationRule NotificationRule { get; set; }
        public virtual NotificationTarget NotificationTarget { get; set; }
        public long NotificationTargetId { get; set; }
        public int NotificationPriority { get; set; }
        public virtual IList<NotificationLog> NotificationLogs { get; set; }
    }
}
