/*
 * Defines a notification rule with its parameters, targets and actions, an optional group and the
 * time it is next due. New rules start with Id 0 and IsAggregate true. Enabled stays false and
 * NextDueAt stays DateTime.MinValue until they are set.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationRule : EntityBase
    {
        #region Constructors

        public NotificationRule()
            : base()
        {
            Id = 0;
            IsAggregate = true;
        }

        #endregion Constructors

        public long Id { get; set; }

        public bool Enabled { get; set; }

        public bool IsAggregate { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string NotificationTemplateId { get; set; }

        public virtual IList<NotificationRuleParameter> NotificationRuleParameters { get; set; }

        public virtual IList<NotificationRuleTarget> NotificationRuleTargets { get; set; }

        public virtual IList<NotificationRuleAction> NotificationRuleActions { get; set; }

        public virtual NotificationRuleGroup NotificationRuleGroup { get; set; }

        /// <summary>
        /// Nullable, so a rule need not belong to a group.
        /// </summary>
        public long? NotificationRuleGroupId { get; set; }

        public DateTime NextDueAt { get; set; }
    }
}
