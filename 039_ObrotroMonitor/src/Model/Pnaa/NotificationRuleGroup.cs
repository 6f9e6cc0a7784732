using System.Collections.Generic;
using System.ComponentModel;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.Pnaa
{
    /// <summary>
    /// A named group of rules with an optional webhook and SNMP switch.
    /// </summary>
    public class NotificationRuleGroup : EntityBase
    {
        #region Constructors

        public NotificationRuleGroup()
            : base()
        {
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Webhook { get; set; }

        /// <summary>
        /// True if sending of notifications via SNMP is enabled for this group, false if not.
        /// </summary>
        public bool? IsSnmpEnabled { get; set; }

        /// <summary>
        /// The backing enum for NotificationGroupState. Its default of 0 is Enabled.
        /// </summary>
        private NotificationGroupState notificationGroupState { get; set; }

        /// <summary>
        /// Notification-group-state of this instance.
        /// </summary>
        public int NotificationGroupState
        {
            get
            {
                return (int) this.notificationGroupState;
            }
            set
            {
                // Enabled is 0, Disabled 1 and Deleted 2. Out-of-range ints are stored without
                // checks.
                this.notificationGroupState = (NotificationGroupState) value;
            }
        }

        public virtual IList<NotificationRule> NotificationRules { get; set; }
    }
}
