/*
 * Sort keys for application usage lists, numbered 0 to 7 in order, with Unknown at 0 as the
 * default.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum ApplicationUsageSortBy
    {
        Unknown,
        ApplicationName,
        PeakConcurrentApplicationInstances,
        TotalApplicationInstances,
        TotalApplicationLaunches,
        ApplicationUsageDurationInHours,
        DistinctUsers,
        ApplicationFolder
    }
}
