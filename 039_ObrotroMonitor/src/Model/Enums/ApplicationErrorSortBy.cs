/*
 * Sort keys for application errors: Unknown 0, Timestamp 1, Id 2.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum ApplicationErrorSortBy
    {
        Unknown,
        Timestamp,
        Id,
    }
}
