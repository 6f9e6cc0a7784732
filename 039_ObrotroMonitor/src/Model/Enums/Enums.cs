/*
 * Declares the enumerations that the monitor model uses for probe stages, sort keys and sort
 * orders, session and reconnect kinds, registration and provisioning states, event-hub event
 * kinds, and task outcomes and categories. No member is given an explicit value, so each member's
 * number is its position counting from zero. The first member of each enum is therefore what an
 * unset field of that type holds.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum ProbeStageName
    {

        /// <summary>
        /// All is 0 and the five stages run from 1 to 5, so Total, which follows them, is 6.
        /// </summary>
        All, StorefrontReachable, StorefrontAuthentication, StorefrontEnumeration, IcaFileDownload, ApplicationLaunch,
        Total,

    }
    public enum ResourceUsageSortBy
    {

        Unknown, MachineName, TotalSessionCount, AverageProcessorLoad, ProcessorLoadPeak, AverageMemoryUtilization, MemoryUtilizationPeak,
        NONE,

    }
    public enum ProcessUsageSortBy
    {

        Unknown, ProcessName, AverageProcessorLoad, ProcessorLoadPeak, AverageMemoryUtilization, MemoryUtilizationPeak

    }
    public enum SessionDetailsSortBy
    {

        Unknown, UserName, DeliveryGroupName, MachineName, SessionStart, SessionEnd, SessionAutoReconnectCount

    }
    public enum SessionAutoReconnectSortBy
    {

        Unknown, EventTimestamp, ClientIPAddress, ClientName

    }
    public enum SortOrderType
    {

        Unknown, Asc, Desc,
        /// <summary>
        /// ASC is a separate member from Asc, with value 3 rather than 1.
        /// </summary>
        ASC,

    }
    public enum SessionAutoReconnectType
    {
        None, CgpReconnect, AcrReconnect
    }
    public enum SessionType
    {

        /// <summary>
        /// Desktop comes first, so a default SessionType is Desktop and not None, which is 2.
        /// </summary>
        Desktop, Application,
        None,

    }
    public enum RegistrationState
    {

        Unknown, Registered, Unregistered

    }
    public enum VdaEventsToEventHub
    {
        VdaUpmLogon, VdaHashKey, VdaHotfixData, VdaDiskOperationData, LogonMetricsData, VdaAnalyticsData
    }
    public enum ProvisioningType
    {

        Unknown, MCS, PVS, Manual,
        Other,

    }
    public enum TaskResult
    {

        /// <summary>
        /// Unknown is 0, and Success through Skipped are 1 to 3; the later members continue from 4.
        /// </summary>
        Unknown, Success, Failure, Skipped,
        SuccessfulCompletion,
        Failed,
        NoRowsProcessed,
        Succeeded,

    }
    public enum TaskCategory
    {

        Unknown, Consolidation, Reaping, Grooming, Cas,
        CasSiteSync,
        SchedulerJob,
        Overall,

    }
}
