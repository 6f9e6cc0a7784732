/*
 * Summarises one notification for a policy and source, keyed by NotificationId, with its state
 * held in a private NotificationSummaryState field and exposed as an int.
 */
using System;
using System.Data.Services.Common;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("NotificationId")]
    public class NotificationSummary
    {
        #region Variables
        
        private NotificationSummaryState notificationStateType;

        #endregion

        #region Constructor

        public NotificationSummary()
        {
            // Date is set to DateTime.MinValue explicitly, the same value a DateTime has by
            // default.
            this.Date = DateTime.MinValue;
        }

        #endregion

        #region Properties

        public Guid NotificationId { get; set; }

        public DateTime Date { get; set; }

        public int NotificationState 
        {
            get
            {
                return (int)notificationStateType;
            }

            set
            {
                // The cast accepts any int, including values outside the enum's members, and the
                // getter returns it unchanged.
                this.notificationStateType = (NotificationSummaryState)value;
            } 
        }

        public long PolicyId { get; set; }

        public string PolicyName { get; set; }

        public string Scope { get; set; }

        public string SourceName { get; set; }

        public string SourceId { get; set; }

        public string SourceType { get; set; }

        public string Category { get; set; }

        public string Threshold { get; set; }

        #endregion
    }
}
