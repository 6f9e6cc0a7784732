/*
 * Describes an action a rule can run, named "NotificationRuleAction" unless renamed. Its type is
 * an int over NotificationRuleActionType, where 1 is Email and the unset default 0 is Unknown.
 */
using System.Collections.Generic;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationRuleAction : EntityBase
    {
        #region Constructors

        public NotificationRuleAction()
            : base()
        {
            Id = 0;
            Name = "NotificationRuleAction";
        }

        #endregion Constructors

        public long Id { get; set; }

        public string Name { get; set; }

        private NotificationRuleActionType notificationRuleActionType { get; set; }

        public int NotificationRuleActionType
        {
            get { return (int)this.notificationRuleActionType; }
            set { this.notificationRuleActionType = (NotificationRuleActionType)value; }
        }

        /// <summary>
        /// The link between rules and actions is held as lists on both sides.
        /// </summary>
        public virtual IList<NotificationRule> NotificationRules { get; set; }
    }
}
