/*
 * One string value of a rule target, linked to it by NotificationRuleTargetId. New values start
 * with Id 0.
 */
namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationRuleTargetValue : EntityBase
    {
        #region Constructors

        public NotificationRuleTargetValue()
            : base()
        {
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }
        public string Value { get; set; }
        public long NotificationRuleTargetId { get; set; }
        public NotificationRuleTarget NotificationRuleTarget { get; set; }
    }
}
