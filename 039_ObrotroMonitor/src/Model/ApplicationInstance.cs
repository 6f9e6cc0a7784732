/*
 * Records one run of an application inside a session, linked by ApplicationId and SessionKey, with
 * a required start date and a nullable EndDate, so a run can be stored without an end time.
 */
using System;

namespace Obrotro.Monitor.Model
{
    public class ApplicationInstance : EntityBase
    {
        #region Instantiation

        /// <summary>
        /// constructor for this object
        /// </summary>
        public ApplicationInstance()
        {
            Id = 0;
        }

        #endregion Instantiation

        #region Public Properties

        public long Id { get; set; }

        public Guid ApplicationId { get; set; }

        public Guid SessionKey { get; set; }

        public DateTime StartDate { get; set; }

        public Nullable<DateTime> EndDate { get; set; }

        public Application Application { get; set; }

        public Session Session { get; set; }

        #endregion Public Properties
    }
}
