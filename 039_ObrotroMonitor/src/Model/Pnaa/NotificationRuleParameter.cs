/*
 * Stores one rule parameter value as a string, keyed by a template parameter id. A type code says
 * what kind of value it holds, and the row can be tied to a change-log entry.
 */
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationRuleParameter : EntityBase
    {
        #region Constructors

        public NotificationRuleParameter()
            : base()
        {
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }

        public string TemplateParameterId { get; set; }

        private NotificationRuleParameterType notificationRuleParameterType { get; set; }

        /// <summary>
        /// Codes follow NotificationRuleParameterType, e.g. 1 for Int32 or 8 for Uuid. Any other
        /// int is kept unchanged, because the cast does not check it.
        /// </summary>
        public int NotificationRuleParameterType
        {
            get { return (int)notificationRuleParameterType; }
            set { notificationRuleParameterType = (NotificationRuleParameterType)value; }
        }

        public string Value { get; set; }

        public long NotificationRuleId { get; set; }
        public NotificationRule NotificationRule { get; set; }

        public long? NotificationRuleParameterChangeLogId { get; set; }

        public NotificationRuleParameterChangeLog NotificationRuleParameterChangeLog { get; set; }
    }
}
