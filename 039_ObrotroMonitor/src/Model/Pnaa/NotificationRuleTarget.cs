/*
 * Names one target of a rule, with its kind as an int over NotificationRuleTargetType and its list
 * of values. For example, 3 means DesktopGroup, and 8, the implicit value after User = 7, means
 * Computer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationRuleTarget : EntityBase
    {
        #region Constructors

        public NotificationRuleTarget()
            : base()
        {
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }

        public string Name { get; set; }

        private NotificationRuleTargetType notificationRuleTargetType { get; set; }

        public int NotificationRuleTargetType
        {
            get { return (int)notificationRuleTargetType; }
            set { this.notificationRuleTargetType = (NotificationRuleTargetType)value; }
        }

        public long NotificationRuleId { get; set; }

        /// <summary>
        /// Serializers that honor IgnoreDataMember skip this back reference, so writing a target
        /// does not walk back into its rule.
        /// </summary>
        [IgnoreDataMember]
        public NotificationRule NotificationRule { get; set; }

        public virtual IList<NotificationRuleTargetValue> NotificationRuleTargetValues { get; set; }
    }
}
