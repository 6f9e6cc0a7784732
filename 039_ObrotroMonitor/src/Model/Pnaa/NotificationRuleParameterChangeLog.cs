/*
 * Groups the rule parameters recorded at one ChangeTime for one rule. Each parameter points back
 * through its nullable NotificationRuleParameterChangeLogId, and new entries start with Id 0.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationRuleParameterChangeLog : EntityBase
    {
        #region Constructors

        public NotificationRuleParameterChangeLog()
            : base()
        {
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }
        public DateTime ChangeTime { get; set; }
        public NotificationRule NotificationRule { get; set; }
        public long NotificationRuleId { get; set; }
        public virtual IList<NotificationRuleParameter> NotificationRuleParameters { get; set; }
    }
}
