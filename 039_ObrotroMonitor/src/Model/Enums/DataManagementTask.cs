namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Task ids are implicit positions. ConnectionFailureCategory and TaskLog store them as ints,
    /// so new tasks must be appended at the end to keep old logs readable.
    /// </summary>
    public enum DataManagementTask
    {
        /// <summary>
        /// Unknown is 0, which is also the default of an unset TaskLog.Task.
        /// </summary>
        Unknown,
        ConsolidateSessionActivity,
        ConsolidateLoadIndexes,
        ConsolidateFailureLogs,
        GroomSessions,
        GroomLoadIndexes,
        GroomSummaries,
        ReapMachines,
        ReapSessions,
        ReapCatalogs,
        ReapDesktopGroups,
        ReapHypervisors,
        GroomFailureLogs,
        GroomDeleted,
        GroomTaskLog,
        GroomMachineHotfixLog,
        ConsolidateMachineSessionCount,
        GroomApplicationInstances,
        ConsolidateApplicationActivity,
        GroomDesktopUsageData,
        ConsolidateDesktopUsageActivity,
        GroomNotificationLog,
        ConsolidateResourceUsageActivity,
        ConsolidateProcessUsageActivity,
        GroomResourceUtilizationData,
        GroomResourceUtilizationSummaryData,
        GroomProcessUtilizationData,
        GroomProcessUtilizationMinuteData,
        GroomSessionMetricsData,
        ReapApplications,
        GroomProcessUtilizationHourData,
        GroomProcessUtilizationDayData,
        ConsolidateMachineMetric,
        GroomMachineMetricData,
        GroomMachineMetricDaySummaryData,
        GroomApplicationFaults,
        GroomApplicationErrors,
        ApplicationDataToEventHub,
        GroomSessionActivitySummary,
        GroomFailureLogSummary,
        GroomLoadIndexSummary,
        GroomApplicationInstanceSummary,
        GroomServerOSDesktopSummary,
        GroomDesktopOSDesktopSummary,
        GroomApplicationProbeLogs,
        ReapProbeEndpoint,
        ConsolidateMachines,
        GroomMachineSummary,
        SyncMonitorDataToCasEventHub,
        SyncInfrastructureDataToCasEventHub,
        UpdateProbeDesktops,
        GroomSessionAutoReconnects,
        SyncSessionDataToCas,
        SyncMachineDataToCas,
        SyncApplicationDataToCas,
        SyncHypervisorDataToCas,
        /// <summary>
        /// The last member, currently 56. Add new members after it.
        /// </summary>
        SyncCatalogDataToCas
    }
}
