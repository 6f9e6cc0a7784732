/*
 * Sort keys for app details lists, numbered 0 (Unknown) to 2.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum AppDetailsSortBy
    {
        Unknown,
        SessionCount,
        FailedProbeRuns
    }
}
