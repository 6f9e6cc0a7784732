namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold Process Utilization values.
    /// </summary>
    public class ProcessUtilization: ProcessUtilizationBulkInsertModel
    {
        /// <summary>
        /// Gets or sets Process Info associated with Process Utization.
        /// </summary>
        public virtual ProcessInfo ProcessInfo { get; set; }

        /// <summary>
        /// Gets or sets Machine in which Process Utilization had been monitored.
        /// </summary>
        public virtual Machine Machine { get; set; }
    }
}
