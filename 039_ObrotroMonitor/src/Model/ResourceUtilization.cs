namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Represents the model class for table ResourceUtilization.
    /// </summary>
    public class ResourceUtilization : ResourceUtilizationBulkInsertModel
    {
        /// <summary>
        /// Gets or sets Machine for which Resource Utilization is Monitoring.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or sets Desktop Group within which Resource Utilization is Monitoring.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }
    }
}
