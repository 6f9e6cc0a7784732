using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Represents the model class for table ApplicationFault.
    /// </summary>
    [TableInfo(Name = "ApplicationFault")]
    public class ApplicationFaultBulkInsertModel
    {
        #region Instantiation

        /// <summary>
        /// Default constructor of the ApplicationFaultBulkInsertModel class
        /// This class is a ghost class model for bulk inserts
        /// </summary>
        public ApplicationFaultBulkInsertModel()
        {
            // Default constructor
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Represents the identity column from database.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Represents the faulting application path column from database.
        /// </summary>
        public string FaultingApplicationPath { get; set; }

        /// <summary>
        /// Represents the process name column from database.
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// Represents the session key column from database.
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Represents the version column from database.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Represents the error description column from database.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Represents the error reported date column from database.
        /// </summary>
        public DateTime FaultReportedDate { get; set; }

        /// <summary>
        /// Represents the browser names of the associated machine column from database.
        /// </summary>
        public string BrowserNames { get; set; }

        /// <summary>
        /// Represents the Machine Id.
        /// </summary>
        public Guid MachineId { get; set; }

        #endregion Public Properties
    }
}
