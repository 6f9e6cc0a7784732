/*
 * Sort keys for app probe lists; Unknown is 0, ModifiedDate 3.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum AppProbesSortBy
    {
        Unknown,
        Name,
        EndPointCount,
        ModifiedDate
    }
}
