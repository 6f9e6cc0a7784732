namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Defines the interface for the SiteServicesLeaseState
    /// </summary>
    public interface ISiteServicesLeaseState
    {
        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for DataSync
        /// </summary>
        bool DataSyncLease { get; }

        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for Grooming
        /// </summary>
        bool GroomingLease { get; }

        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for Resolution
        /// </summary>
        bool ResolutionLease { get; }

        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for Consolidation
        /// </summary>
        bool ConsolidationLease { get; }

        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for Full data polling
        /// </summary>
        bool FullDataPollLease { get; }

        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for notification engine
        /// </summary>
        bool NotificationEngineLease { get; }

        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for site name resolution
        /// </summary>
        bool NameResolutionLease { get; }

        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for predictor engine
        /// </summary>
        bool PredictionLease { get; }

        /// <summary>
        /// Gets a value indicating whether this monitor has the lease for operational event engine
        /// </summary>
        bool OperationalEventLease { get; }
    }
}
