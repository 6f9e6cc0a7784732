/*
 * Carries one connection failure with its user, connected machine, failure phase and category
 * codes, times, session, application details and desktop group. Most fields are nullable, and only
 * FailureLogId, FailureCode and Category always hold a value.
 */
using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// One connection failure with its user, machine, phase, category and application.
    /// </summary>
    public class ConnectionFailureDetail
    {
        public long FailureLogId { get; set; }

        public long? UserId { get; set; }

        public string UserSid { get; set; }

        public Guid? ConnectedMachineId { get; set; }

        public bool? ConnectedWithHCD { get; set; }

        public bool? AutoLaunchDesktop { get; set; }

        /// <summary>
        /// The phase and category enums are held as nullable ints, separate from the non-nullable
        /// Category below.
        /// </summary>
        public int? FailurePhaseEnum { get; set; }

        public int? FailureCategoryEnum { get; set; }

        public int FailureCode { get; set; }

        public int Category { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public Guid? SessionId { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationInstance { get; set; }

        public string ApplicationOwner { get; set; }

        public string ProcessNames { get; set; }

        public Guid? DesktopGroup { get; set; }
    }
}
