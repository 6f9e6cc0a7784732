/*
 * Holds one notification with its policy, scope, target and threshold, keyed by Id, and keeps its
 * state and target type in private enum fields behind int properties.
 */
using System;
using System.Data.Services.Common;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class NotificationDetails
    {
        #region Variables

        private NotificationSummaryState NotificationStateType;

        private NotificationRuleTargetType NotificaitonTargetType;

        #endregion

        #region Properties
        public Guid Id { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// The setter casts without a range check, so any int is stored and read back unchanged,
        /// even one that names no NotificationSummaryState member.
        /// </summary>
        public int NotificationState { get { return (int)NotificationStateType; } set { NotificationStateType = (NotificationSummaryState)value; } }
        public long PolicyId { get; set; }
        public string PolicyName { get; set; }
        public string ScopeName { get; set; }
        public string TargetName { get; set; }
        public string TargetId { get; set; }
        /// <summary>
        /// TargetType works the same way over NotificationRuleTargetType.
        /// </summary>
        public int TargetType { get { return (int)NotificaitonTargetType; } set { NotificaitonTargetType = (NotificationRuleTargetType)value; } }
        public string Category { get; set; }
        public string Threshold { get; set; }

        #endregion
    }
}
