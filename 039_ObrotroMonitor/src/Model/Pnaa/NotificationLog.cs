/*
 * Records one state change of a notification: when it happened, the state as an int over
 * NotificationState, the rule and priority, and whether the entry was a reannouncement.
 */
using System;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationLog : EntityBase
    {
        #region Constructors

        public NotificationLog()
            : base()
        {
            this.Id = Guid.NewGuid();
            this.IsReannouncement = false;
        }

        #endregion Constructors

        public Guid Id { get; set; }

        private NotificationState notificationState { get; set; }

        /// <summary>
        /// Values follow NotificationState order, e.g. 3 is NotificationTriggered and 7 is Begin.
        /// If never set, the value is 0, Unknown.
        /// </summary>
        public int NotificationState
        {
            get { return (int)notificationState; }
            set { this.notificationState = (NotificationState)value; }
        }

        public DateTime NotificationStateChangeDate { get; set; }
        public bool IsReannouncement { get; set; }
        public virtual NotificationRule NotificationRule { get; set; }
        public long NotificationRuleId { get; set; }
        public int NotificationPriority { get; set; }
        /// <summary>
        /// Nullable, so a log entry can exist without a notification.
        /// </summary>
        public Guid? NotificationId { get; set; }
        public virtual Notification Notification { get; set; }
        public virtual NotificationTarget NotificationTarget { get; set; }
    }
}
