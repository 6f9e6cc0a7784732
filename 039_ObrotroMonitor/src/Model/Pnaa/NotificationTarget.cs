/*
 * Holds the concrete target of a raised notification, shaped like the rule-side target classes.
 * NotificationTarget carries a type code and a list of NotificationTargetValue strings, and each
 * value points back by NotificationTargetId. A target links to its notification through a nullable
 * Guid, while Notification holds a long NotificationTargetId, so the link is stored on both sides.
 */
using System;
using System.Collections.Generic;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationTargetValue : EntityBase
    {
        #region Constructors

        public NotificationTargetValue()
            : base()
        {
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }

        public string Value { get; set; }

        public long NotificationTargetId { get; set; }

        public NotificationTarget NotificationTarget { get; set; }
    }

    public class NotificationTarget : EntityBase
    {
        #region Constructors

        public NotificationTarget()
            : base()
        {
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }

        private NotificationRuleTargetType notificationRuleTargetType { get; set; }

        /// <summary>
        /// Uses the same codes as rule targets, e.g. 6 is Vdi.
        /// </summary>
        public int NotificationRuleTargetType
        {
            get { return (int)notificationRuleTargetType; }
            set { this.notificationRuleTargetType = (NotificationRuleTargetType)value; }
        }

        public Guid? NotificationId { get; set; }

        public Notification Notification { get; set; }

        public virtual IList<NotificationTargetValue> NotificationTargetValues { get; set; }
    }
}
