/*
 * Sort keys for desktop usage lists, numbered 0 to 9 in order, with Unknown at 0 as the default.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum DesktopUsageSortBy
    {
        Unknown,
        DeliveryGroupName,
        MachineName,
        UserName,
        PeakConcurrentDesktopInstances,
        TotalDesktopInstances,
        TotalDesktopLaunches,
        DesktopUsageDurationInHours,
        AverageDesktopUsageInHours,
        DistinctUsers
    }
}
