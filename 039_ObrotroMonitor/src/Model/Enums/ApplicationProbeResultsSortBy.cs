/*
 * Sort keys for probe result lists, numbered 0 (Unknown) to 4.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum ApplicationProbeResultsSortBy
    {
        Unknown,
        ProbeStartTime,
        ApplicationName,
        EndpointName,
        DesktopName
    }
}
